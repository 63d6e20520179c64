/*
 * Reads and deletes application files stored under the web host's content root, finding their
 * paths through the platform database. Each method opens its own service scope and database
 * context, which are disposed when the method returns. GetFile takes an application id and returns
 * a read stream for that application's package file; DeleteFile removes the package file and every
 * media file from disk. UploadFile only copies an uploaded form file into a stream the caller
 * supplies.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mdm.DatabaseProvider.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GoKart.Services
{
    public class LocalWebserverFileService : IFileService
    {
        private readonly IWebHostEnvironment hostEnvironment;
        private readonly IServiceScopeFactory scopeFactory;


        public LocalWebserverFileService(IWebHostEnvironment hostEnvironment, IServiceScopeFactory scopeFactory)
        {
            this.hostEnvironment = hostEnvironment;
            this.scopeFactory = scopeFactory;
        }

        public Task<Stream> GetFile(Guid id)
        {
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // The Include chain eagerly loads ApplicationFile and its File so the path is present;
            // an unknown application id yields a null file.
            var file = dbContext.Applications
                .Include(application => application.ApplicationFile)
                .ThenInclude(applicationFile => applicationFile.File)
                .FirstOrDefault(f => f.Id == id)?.ApplicationFile.File;
            
            var content = hostEnvironment.ContentRootFileProvider.GetFileInfo(file?.FilePath);
            // The returned stream belongs to the caller, who must dispose it.
            var fileReadStream = content.CreateReadStream();
            return Task.FromResult(fileReadStream);
        }

        public async Task UploadFile(Guid id, IFormFile file, FileStream stream)
        {
            await file.CopyToAsync(stream);
        }

        public Task CreateApplication(string title, string description, string category, string packageName,
            string versionNumber, IFormFile applicationFile, IEnumerable<IFormFile> mediaFiles)
        {
            throw new NotImplementedException();
        }

        public async Task DeleteFile(Guid id)
        {
            using var scope = scopeFactory.CreateScope();
            var fileUploadDbContext = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            var deleteEntry = fileUploadDbContext.Applications
                .Include(app => app.ApplicationFile)
                .ThenInclude(appFile => appFile.File)
                .Include(application => application.ApplicationMedia)
                .ThenInclude(media => media.File)
                .FirstOrDefault(a => a.Id == id);

            // Stored paths are relative to the content root; FileInfo.Delete does nothing if the
            // file is already gone, and the database rows are left in place.
            var path = Path.Combine(hostEnvironment.ContentRootPath, deleteEntry.ApplicationFile.File.FilePath);
            var fileInfo = new FileInfo(path);
            fileInfo.Delete();

            foreach (var image in deleteEntry.ApplicationMedia)
            {
                path = Path.Combine(hostEnvironment.ContentRootPath, image.File.FilePath);
                fileInfo = new FileInfo(path);
                fileInfo.Delete();
            }
        }

        Task<(Stream, string)> IFileService.GetFile(Guid id)
        {
            throw new NotImplementedException();
        }
    }
}
