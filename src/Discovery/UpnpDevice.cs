/*
 * Holds the text fields of one device's description, plus Ip, as plain settable strings; nothing
 * here parses or checks them, so any of them may stay null.
 */
namespace Janus.Discovery
{
    /// <summary>
    /// A device found by UpnpDiscoverer, from its description.
    /// </summary>
    public class UpnpDevice
    {
        public string DeviceType { get; set; }
        public string FriendlyName { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerUrl { get; set; }
        public string ModelDescription { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string Udn { get; set; }
        public string Ip { get; set; }
    }
}
