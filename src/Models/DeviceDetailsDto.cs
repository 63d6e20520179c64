/*
 * Bundles a list of devices with a list of package name strings.
 */
using System.Collections.Generic;
using Mdm.Models;

namespace GoKart.Models
{
    public class DeviceDetailsDto
    {
        public List<Device> DeviceDtos{ get; set; }
        public List<string> PackageNames { get; set; }
    }
}
