/*
 * Declares the device operations. Most lookups and updates take a serial number, while
 * disconnecting and registering an installation take the SignalR connection id, so those act on
 * whichever device holds that connection.
 */
using Mdm.Models;

namespace Mdm.DatabaseProvider
{
    /// <summary>
    /// Reads and changes the devices; a serial number names every device registered with it.
    /// </summary>
    public interface IDeviceControlDataProvider
    {
        Task<List<Device>> GetAllDevices();
        Task<Device> GetDevice(Guid id);
        Task<Guid> AddDeviceToDB(Device device);
        Task DeleteDeviceRecord(Guid id);
        Task<List<string>> GetAllSerialNo();
        Task<string> GetSignalRConnectionId(string serial);
        Task UpdateSignalRConnectionId(string serial, string connectionId);
        Task ClientDisconnected(string connectionId);
        Task AdjustBatteryLevel(string serial, int batteryLevel);
        Task ChangeDeviceStatus(string serial, DeviceStatusEnum status);
        Task<List<Application>> GetRequiredPackages(string serial);
        Task RegisterInstallation(string connectionId, Guid appId);
    }
}
