using Crestron.RAD.DeviceTypes.Gateway;

namespace Janus.Crestron.Liberty.IPEX6000
{
    /// <summary>
    /// A device shown through a gateway, with its pairing details and a connected flag for the app.
    /// </summary>
    public interface IPairedDevice
    {
        /// <summary>
        /// Get the Gateway PairedDeviceInformation object
        /// </summary>
        GatewayPairedDeviceInformation PairedDeviceInformation { get; }

        /// <summary>
        /// Change the connection status displayed on the phone app
        /// </summary>
        /// <param name="connected"></param>
        void SetConnectionStatus(bool connected);
    }
}
