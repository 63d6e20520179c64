using System.Linq.Expressions;
using Mdm.DatabaseProvider.Data;
using Mdm.Models;
using Microsoft.EntityFrameworkCore;

namespace Mdm.DatabaseProvider
{
    /// <summary>
    /// Opens a scope and a PlatformDbContext for each call, so that one provider serves requests,
    /// hub calls and the background thread at the same time.
    /// </summary>
    public abstract class PlatformDataProvider
    {
        private readonly IServiceScopeFactory scopeFactory;

        protected PlatformDataProvider(IServiceScopeFactory scopeFactory)
        {
            this.scopeFactory = scopeFactory;
        }

        protected async Task<T> Use<T>(Func<PlatformDbContext, Task<T>> work)
        {
            using var scope = scopeFactory.CreateScope();
            return await work(scope.ServiceProvider.GetRequiredService<PlatformDbContext>());
        }

        protected Task Use(Func<PlatformDbContext, Task> work) => Use(async context =>
        {
            await work(context);
            return true;
        });

        /// <summary>
        /// Adds the application to the packages of each matching device that does not hold it yet.
        /// </summary>
        protected Task AddPackage(Expression<Func<Device, bool>> devices, Guid applicationId) => Use(async context =>
        {
            var application = await context.Applications.FindAsync(applicationId);
            foreach (var device in await context.Devices.Include(d => d.Packages).Where(devices).ToListAsync())
            {
                if (device.Packages.Contains(application)) continue;
                device.Packages.Add(application);
                context.Entry(device).State = EntityState.Modified;
            }
            await context.SaveChangesAsync();
        });
    }
}
