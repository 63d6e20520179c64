/*
 * Device statuses; the hub tests expect any other status name to be refused.
 */
namespace Mdm.Models
{
    public enum DeviceStatusEnum
    {
        Installing,
        Streaming
    }
}
