/*
 * Adds one application and a device collection to the inherited device details.
 */
using Mdm.Models;

namespace GoKart.Models
{
    public class ApplicationDeviceOverviewVM : DeviceDetailsDto
    {
        public ICollection<Device> AvailableDevices { get; set; }
        public Application Application { get; set; }
    }
}
