using Mdm.Models;

namespace GoKart.Services
{
    /// <summary>
    /// Tracks the headsets connected to the hub and talks to them; GoKartConnectionId is the
    /// console's connection.
    /// </summary>
    public interface IMdmDeviceService
    {
        string GoKartConnectionId { get; set; }
        string GetConnectionId(string serial);
        Task OnConnectedAsync(string connectionId);
        Task OnDisconnectedAsync(string connectionId);
        Task OnBatteryLevelChange(string connectionID, int batteryLevel);
        Task ChangeDeviceStatus(string connectionID, DeviceStatusEnum deviceStatusEnum);
        void RunAppOnDevice(string serial, Guid applicationId);
        Task RegisterInstallation(string connectionId, Guid appId);
        Task SynchronizeApps();
        void UpdateMissingSerialNumbersFromClients();
    }
}
