using Mdm.Models;

namespace Mdm.DatabaseProvider
{
    /// <summary>
    /// Reads and changes the applications and the records of their files.
    /// </summary>
    public interface IFileControlDataProvider
    {
        Task<List<Application>> GetAllApplication();
        Task<Application> GetApplication(Guid id);
        Task<string> GetApplicationPackageName(Guid appId);
        Task<Mdm.Models.File> GetFile(Guid id);
        string GetFilePath(Guid id);
        Task<Guid> RegisterFile(Mdm.Models.File file);
        Task RegisterApplication(Application application);
        Task AddApplicationToDevice(string serialNo, Guid applicationId);
        Task DeleteApplicationRecord(Guid id);
    }
}
