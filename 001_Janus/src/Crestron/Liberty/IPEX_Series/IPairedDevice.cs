/*
 * Describes a device paired behind a gateway: it exposes its paired-device information and accepts
 * updates of its connection status.
 */
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.SimplSharp;
using Janus.Debug;

using Janus.Comms;
using Janus.MessageHandler;

namespace Janus.Crestron.Liberty.IPEX_Series { 
    public interface IPairedDevice
    {
        GatewayPairedDeviceInformation PairedDeviceInformation { get;  }
        void SetConnectionStatus(bool connected);
    }

}
