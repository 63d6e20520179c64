namespace Mdm.Models
{
    /// <summary>
    /// A headset, known by its serial number; SignalRConnectionId is null while it is offline.
    /// </summary>
    public class Device
    {
        public Guid Id { get; set; }
        public string SerialNo { get; set; }
        public string SignalRConnectionId { get; set; }
        public int BatteryLevel { get; set; }
        public DeviceStatusEnum Status { get; set; }
        public DateTime DeletedOn { get; set; }
        public ICollection<Application> Packages { get; set; } = new List<Application>();
    }
}
