/*
 * Declares the file operations used by the web layer; Program registers StubWebserverFileService
 * for this interface.
 */
namespace GoKart.Services
{
    /// <summary>
    /// Stores, serves and removes application files.
    /// </summary>
    public interface IFileService
    {
        Task<(Stream, string)> GetFile(Guid id);
        /// <summary>
        /// One package file and any number of media files arrive in a single call.
        /// </summary>
        Task CreateApplication(string title, string description, string category, string packageName,
            string versionNumber, IFormFile applicationFile, IEnumerable<IFormFile> mediaFiles);
        Task UploadFile(Guid id, IFormFile file, FileStream stream);
        Task DeleteFile(Guid id);
    }
}
