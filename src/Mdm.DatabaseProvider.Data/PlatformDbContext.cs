/*
 * Keeps users, devices, applications and files in one Entity Framework context, with the Identity
 * tables coming from the base class. Every asynchronous save first records which devices and
 * applications are being added, changed or deleted. It then lets the base save write them, and
 * only after that save succeeds passes each one with its status to the shared
 * DatabaseChangesHandler. A save that throws raises nothing.
 */
using Mdm.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using static Mdm.DatabaseProvider.DatabaseChangesHandler;

namespace Mdm.DatabaseProvider.Data
{
    /// <summary>
    /// The users, devices, applications and files; each save tells the changes handler which
    /// devices and applications it added, changed or deleted.
    /// </summary>
    public class PlatformDbContext : IdentityDbContext<PlatformUser>
    {
        /// <summary>
        /// Program registers the handler as a singleton, so every context instance raises through
        /// the same handler.
        /// </summary>
        private readonly DatabaseChangesHandler databaseChangesHandler;

        public PlatformDbContext(DbContextOptions<PlatformDbContext> options, DatabaseChangesHandler databaseChangesHandler)
            : base(options)
        {
            this.databaseChangesHandler = databaseChangesHandler;
        }

        public DbSet<Device> Devices { get; set; }
        public DbSet<Application> Applications { get; set; }
        public DbSet<Mdm.Models.File> Files { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // The base call builds the Identity tables; without it the user tables would be
            // missing from the model.
            base.OnModelCreating(builder);
            // Application has no navigation back to devices, so WithMany() is left empty and
            // Entity Framework keeps the device and package pairs in a join table of its own.
            builder.Entity<Device>().HasMany(device => device.Packages).WithMany();
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            // The states must be read before the base save, because accepting the changes turns
            // entries Unchanged and detaches deleted ones, and the status would then be lost.
            var changes = ChangeTracker.Entries()
                .Where(entry => entry.Entity is Device or Application && entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .Select(entry => (entry.Entity, Status: StatusOf(entry)))
                .ToList();
            var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            foreach (var (entity, status) in changes)
            {
                databaseChangesHandler.Raise(entity, status);
            }
            return result;
        }

        /// <summary>
        /// A device or an application whose record is marked deleted counts as deleted.
        /// </summary>
        private static DbChangeStatus StatusOf(EntityEntry entry) => entry.State switch
        {
            EntityState.Added => DbChangeStatus.Created,
            EntityState.Deleted => DbChangeStatus.Deleted,
            _ when entry.Entity is Device { DeletedOn: var deletedOn } && deletedOn != DateTime.MinValue => DbChangeStatus.Deleted,
            _ when entry.Entity is Application { ApplicationFile.File.DeletedOn: var deletedOn } && deletedOn != DateTime.MinValue => DbChangeStatus.Deleted,
            _ => DbChangeStatus.Modified
        };
    }
}
