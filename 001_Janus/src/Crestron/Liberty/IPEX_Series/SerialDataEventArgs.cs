/*
 * Carries one serial data event, a numeric id, a direction string and the data text, set either
 * after construction or through the three-argument constructor.
 */
using System;
namespace Janus.Crestron.Liberty.IPEX_Series
{
    public class SerialDataEventArgs : EventArgs
    {
        public ushort Id { get; set; }
        public string Direction { get; set; }
        public string Data { get; set; }


        public SerialDataEventArgs()
        {
        }

        public SerialDataEventArgs(ushort id, string direction, string data)
        {
            Id = id;
            Direction = direction;
            Data = data;
        }

    }
}
