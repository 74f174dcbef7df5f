/*
 * Holds one discovered device's details, mostly as strings plus a max-age number, with a one-line
 * summary for display and a check that the fields needed to use the device are present.
 */
namespace Janus.Discovery
{
    public class SDDPDevice
    {
        public string Ip { get; set; }
        public string HostName { get; set; }
        public uint MaxAge { get; set; }
        public string ProductType { get; set; }
        public string PrimaryProxy { get; set; }
        public string Proxies { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Driver { get; set; }
        public string ConfigURL { get; set; }

        public override string ToString()
        {
            return string.Format("{0}: {1} {2} {3} {4}", Ip, HostName, Manufacturer, Model, ProductType);
        }

        public bool IsValid
        {
            get
            {
                // Valid only when address, host name, product type and driver are all non-null;
                // manufacturer, model, proxies and config URL may be missing.
                return Ip != null && HostName != null && ProductType != null && Driver != null;
            }
        }
    }
   
}
