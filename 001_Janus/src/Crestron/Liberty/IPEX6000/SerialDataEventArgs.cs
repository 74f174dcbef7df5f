/*
 * Event payload carrying a UInt16 id, a direction string and a data string.
 */
using System;

namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000
      {
        public class SerialDataEventArgs: EventArgs
        {
          public UInt16 Id { get; set; }
          public string Direction { get; set; }
          public string Data { get; set; }

          /// <summary>
          /// Leaves Id at 0 and both strings null, so fields must be set through the properties
          /// afterwards.
          /// </summary>
          public SerialDataEventArgs() {}

          public SerialDataEventArgs(UInt16 id, string direction, string data)
          {
            Id = id;
            Direction = direction;
            Data = data;
          }
        }
      }
    }
  }
}
