/*
 * Plain carrier pairing a device's firmware version with its UID string.
 */
namespace ObriNor.Model
{
    public class DeviceDescriptor
    {
        public string FirmwareVersion { get;set; }
        public string DeviceUID { get; set; }
    }
}
