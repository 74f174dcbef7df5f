/*
 * Two plain data holders for receiver and transmitter devices, each identified by alias, name and
 * MAC address. Only RxDevice also carries Online and Display flags, and the constructor starts
 * both at false until other code changes them.
 */
namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000
      {
        public class RxDevice
        {
          public string DeviceAlias { get; set;}
          public string Name { get; set; }
          public string Mac { get; set; }
          public bool Online { get; set; }
          public bool Display { get; set; }

          /// <summary>
          /// Online and Display begin false for every new receiver.
          /// </summary>
          public RxDevice(string deviceAlias, string name, string mac)
          {
            Name = name;
            DeviceAlias = deviceAlias;
            Mac = mac;
            Online = false;
            Display = false;
          }
        }

        /// <summary>
        /// TxDevice is internal, while RxDevice is public.
        /// </summary>
        class TxDevice
        {
          public string DeviceAlias { get; set;}
          public string Name { get; set; }
          public string Mac { get; set; }

          public TxDevice(string deviceAlias, string name, string mac)
          {
            Name = name;
            DeviceAlias = deviceAlias;
            Mac = mac;
          }
        }

      }
    }
  }
}
