/*
 * Reads and writes applications and their files through the context that Use provides. Files are
 * registered first, each getting a storage path built from its new id. An application is then
 * added that points at those stored files. Deleting an application only stamps its package file,
 * and the application itself is marked Modified so that the context reports it as Deleted.
 */
using Mdm.DatabaseProvider.Data;
using Mdm.Models;
using Microsoft.EntityFrameworkCore;

namespace Mdm.DatabaseProvider
{
    public class FileControlDataProvider : PlatformDataProvider, IFileControlDataProvider
    {
        public FileControlDataProvider(IServiceScopeFactory scopeFactory) : base(scopeFactory)
        {
        }

        public Task<List<Application>> GetAllApplication() => Use(context => WithFiles(context).ToListAsync());

        /// <summary>
        /// Null when no application has the id.
        /// </summary>
        public Task<Application> GetApplication(Guid id) =>
            Use(context => WithFiles(context).FirstOrDefaultAsync(a => a.Id == id));

        public Task<string> GetApplicationPackageName(Guid appId) =>
            Use(context => context.Applications.Where(a => a.Id == appId).Select(a => a.ApkPackageName).FirstOrDefaultAsync());

        /// <summary>
        /// FindAsync looks at tracked entities before the database and yields null for an unknown
        /// id; AsTask turns its ValueTask into a Task.
        /// </summary>
        public Task<Mdm.Models.File> GetFile(Guid id) => Use(context => context.Files.FindAsync(id).AsTask());

        public string GetFilePath(Guid id) => GetFile(id).Result.FilePath;

        /// <summary>
        /// The file's FilePath names its folder; the file is stored there under its new id.
        /// </summary>
        public Task<Guid> RegisterFile(Mdm.Models.File file) => Use(async context =>
        {
            context.Files.Add(file);
            // Add comes first because that is where the Guid key is assigned; combining before it
            // would put an empty id in the path. For example, a FilePath of ServerFiles/Apks
            // becomes ServerFiles/Apks/<id>, and that path is saved with the row.
            file.FilePath = Path.Combine(file.FilePath, file.Id.ToString());
            await context.SaveChangesAsync();
            return file.Id;
        });

        /// <summary>
        /// The application's files are registered already and are not stored again.
        /// </summary>
        public Task RegisterApplication(Application application) => Use(async context =>
        {
            context.Applications.Add(application);
            foreach (var file in context.ChangeTracker.Entries<Mdm.Models.File>())
            {
                // Adding the application marks its whole graph Added, File rows included. Setting
                // those entries to Unchanged stops a second insert, while the ApplicationFile and
                // Media rows are still inserted.
                file.State = EntityState.Unchanged;
            }
            await context.SaveChangesAsync();
        });

        public Task AddApplicationToDevice(string serialNo, Guid applicationId) =>
            AddPackage(d => d.SerialNo == serialNo, applicationId);

        /// <summary>
        /// Marks the application's package file deleted, which the application list filters on.
        /// </summary>
        public Task DeleteApplicationRecord(Guid id) => Use(async context =>
        {
            // FirstAsync throws for an unknown id instead of returning null.
            var application = await WithFiles(context).FirstAsync(a => a.Id == id);
            application.ApplicationFile.File.DeletedOn = DateTime.Now;
            // Only the File changed, so without this line the application would not be among the
            // save's changed entries and no Deleted status would be raised for it.
            context.Entry(application).State = EntityState.Modified;
            await context.SaveChangesAsync();
        });

        private static IQueryable<Application> WithFiles(PlatformDbContext context) =>
            context.Applications
                .Include(a => a.ApplicationFile).ThenInclude(f => f.File)
                .Include(a => a.ApplicationMedia).ThenInclude(m => m.File);
    }
}
