/*
 * Holds the description fields reported by a discovered UPnP device, plus its IP address, as plain
 * settable strings; ToString shows the manufacturer, the model name and the friendly name in
 * parentheses.
 */
namespace Janus.Discovery
{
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

        public override string ToString()
        {
            // Null fields print as empty text, so a device with only ModelName set prints as "
            // ModelName ()".
            return string.Format("{0} {1} ({2})", Manufacturer, ModelName, FriendlyName);
        }
    }
}
