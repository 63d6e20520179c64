/*
 * Stores uploaded package and image files in content-root folders, records them through the file
 * data provider, and serves them back as streams. CreateApplication registers each file first to
 * obtain an id, writes its bytes through UploadFile, which asks the provider for that id's path,
 * and registers the application last with its file and media links. GetFile returns the stored
 * stream and file name, falling back to a fixed stub package when lookup or opening fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Mdm.DatabaseProvider;
using Mdm.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace GoKart.Services
{
    public class StubWebserverFileService :IFileService
    {
        private readonly IHostEnvironment hostEnvironment;
        private readonly IFileControlDataProvider fileControlDataProvider;

        public StubWebserverFileService(IHostEnvironment hostEnvironment, IFileControlDataProvider fileControlDataProvider)
        {
            this.hostEnvironment = hostEnvironment;
            this.fileControlDataProvider = fileControlDataProvider;
        }

        public Task<(Stream, string)> GetFile(Guid id)
        {
            var file = fileControlDataProvider.GetFile(id).Result;
            try
            {
                // A null record or a missing file throws inside the try, so both reach the
                // fallback.
                return Task.FromResult((hostEnvironment.ContentRootFileProvider.GetFileInfo(file.FilePath).CreateReadStream(),file.FileName));
            }
            catch
            {
                // The fallback always reports the name stubapp.apk.
                return Task.FromResult((hostEnvironment.ContentRootFileProvider.GetFileInfo("/ServerFiles/Apks/9f27c09e-4a4f-4cfe-b78b-c6f560105121").CreateReadStream(), "stubapp.apk"));
            }
        }

        public Task CreateApplication(string title, string description, string category, string packageName, string versionNumber,
            IFormFile applicationFile,
            IEnumerable<IFormFile> mediaFiles)
        {
            var application = new Application()
            {
                Category = category,
                Description = description,
                Title = title,
                ApkPackageName = packageName
            };
            // process application files
            if (applicationFile != null && applicationFile.Length > 0)
            {
                // The check ignores case, so "Game.APK" passes; anything else returns a faulted
                // task before any file is registered.
                if (Path.GetExtension(applicationFile.FileName).ToLowerInvariant() != ".apk")
                {
                    return Task.FromException(new Exception("Invalid File type upload"));
                }
                // Only the folder is set here; UploadFile writes wherever the provider's path for
                // the registered id points.
                var toUpload = new Mdm.Models.File()
                {
                    FileName = applicationFile.FileName,
                    FilePath = "ServerFiles/Apks"
                };
                var uploadID = fileControlDataProvider.RegisterFile(toUpload).Result;
                application.ApplicationFile = new ApplicationFile()
                {
                    File = toUpload, // This is the reference to the file table containing filePath and Name
                    Version = versionNumber
                };
                // UploadFile is synchronous, so the bytes are on disk before the code continues
                // and an I/O error throws here directly.
                UploadFile(uploadID, applicationFile);
            }

            //process media files
            foreach (var mediaFile in mediaFiles)
            {
                // Null or empty entries are skipped, and media files get no extension check,
                // unlike the package file.
                if (mediaFile != null && mediaFile.Length > 0)
                {
                    var toUpload = new Mdm.Models.File()
                    {
                        FileName = mediaFile.FileName,
                        FilePath = "ServerFiles/Images"
                    };
                    var uploadID = fileControlDataProvider.RegisterFile(toUpload).Result;
                    // Every accepted media file is recorded as an image.
                    var media = new Media()
                    {
                        MediaType = MediaType.Image,
                        File = toUpload
                    };
                application.ApplicationMedia.Add(media);
                UploadFile(uploadID, mediaFile);
                }

                
            }

            return fileControlDataProvider.RegisterApplication(application);
        }

        public Task UploadFile(Guid id, IFormFile file)
        {
            // Path.Combine returns the provider's path unchanged if it is already rooted;
            // otherwise it is placed under the content root.
            var pathAndFileName = fileControlDataProvider.GetFilePath(id);
            pathAndFileName = Path.Combine(hostEnvironment.ContentRootPath, pathAndFileName);
            // FileMode.Create overwrites any existing file at that path.
            using var stream = new FileStream(pathAndFileName, FileMode.Create);
            file.CopyTo(stream);
            stream.Flush();
            return Task.CompletedTask;
        }

        public Task DeleteFile(Guid id)
        {
            throw new NotImplementedException();
        }        

        public Task UploadFile(Guid id, IFormFile file, FileStream stream)
        {
            throw new NotImplementedException();
        }
    }
}
