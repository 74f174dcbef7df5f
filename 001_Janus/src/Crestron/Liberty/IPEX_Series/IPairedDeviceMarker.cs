using Crestron.SimplSharp;

namespace Janus.Crestron.Liberty.IPEX_Series {
    /// <summary>
    /// Interface for paired devices
    /// Defines how they communicate with the gateway
    /// </summary>
    internal interface IPairedDeviceMarker
    {
    }

}
