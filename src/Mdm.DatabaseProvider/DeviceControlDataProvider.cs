/*
 * Reads and changes device rows, each call working through the PlatformDbContext that Use hands to
 * its lambda. Field updates go through Update, which loads every device matching a filter, applies
 * the change in memory and saves once. The context's save then reports each changed device to the
 * changes handler as Modified.
 */
using System.Linq.Expressions;
using Mdm.Models;
using Microsoft.EntityFrameworkCore;

namespace Mdm.DatabaseProvider
{
    public class DeviceControlDataProvider : PlatformDataProvider, IDeviceControlDataProvider
    {
        public DeviceControlDataProvider(IServiceScopeFactory scopeFactory) : base(scopeFactory)
        {
        }

        public Task<List<Device>> GetAllDevices() =>
            Use(context => context.Devices.Include(d => d.Packages).ToListAsync());

        /// <summary>
        /// Returns null when no device has the id.
        /// </summary>
        public Task<Device> GetDevice(Guid id) =>
            Use(context => context.Devices.Include(d => d.Packages).FirstOrDefaultAsync(d => d.Id == id));

        public Task<Guid> AddDeviceToDB(Device device) => Use(async context =>
        {
            context.Devices.Add(device);
            await context.SaveChangesAsync();
            // The Guid key is generated when the device is added, so the id is already set here;
            // the save also raises Created for this device.
            return device.Id;
        });

        /// <summary>
        /// Only DeletedOn is stamped and the row stays; because DeletedOn is then no longer
        /// DateTime.MinValue, the context reports the device as Deleted.
        /// </summary>
        public Task DeleteDeviceRecord(Guid id) => Update(d => d.Id == id, d => d.DeletedOn = DateTime.Now);

        public Task<List<string>> GetAllSerialNo() =>
            Use(context => context.Devices.Select(d => d.SerialNo).ToListAsync());

        /// <summary>
        /// Null when no device has the serial or when its connection id has been cleared.
        /// </summary>
        public Task<string> GetSignalRConnectionId(string serial) =>
            Use(context => context.Devices.Where(d => d.SerialNo == serial).Select(d => d.SignalRConnectionId).FirstOrDefaultAsync());

        public Task UpdateSignalRConnectionId(string serial, string connectionId) =>
            Update(d => d.SerialNo == serial, d => d.SignalRConnectionId = connectionId);

        /// <summary>
        /// Matches on the connection id, so only the device that held that connection loses it.
        /// </summary>
        public Task ClientDisconnected(string connectionId) =>
            Update(d => d.SignalRConnectionId == connectionId, d => d.SignalRConnectionId = null);

        public Task AdjustBatteryLevel(string serial, int batteryLevel) =>
            Update(d => d.SerialNo == serial, d => d.BatteryLevel = batteryLevel);

        public Task ChangeDeviceStatus(string serial, DeviceStatusEnum status) =>
            Update(d => d.SerialNo == serial, d => d.Status = status);

        /// <summary>
        /// The applications assigned to the device, with their file.
        /// </summary>
        public Task<List<Application>> GetRequiredPackages(string serial) =>
            Use(context => context.Devices.Where(d => d.SerialNo == serial).SelectMany(d => d.Packages)
                .Include(a => a.ApplicationFile).ThenInclude(f => f.File).ToListAsync());

        public Task RegisterInstallation(string connectionId, Guid appId) =>
            AddPackage(d => d.SignalRConnectionId == connectionId, appId);

        /// <summary>
        /// The filter is an expression so the query runs in the database. With no match nothing
        /// changes and the save writes nothing, and a serial held by several devices changes all of
        /// them.
        /// </summary>
        private Task Update(Expression<Func<Device, bool>> devices, Action<Device> change) => Use(async context =>
        {
            foreach (var device in await context.Devices.Where(devices).ToListAsync())
            {
                change(device);
            }
            await context.SaveChangesAsync();
        });
    }
}
