namespace SwitcherSolution
{
    using System;
    using System.Net;
    using Crestron.RAD.Common;
    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.Common.Transports;
    using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
    using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
    using Janus.Crestron.Liberty.IPEX6000;
    using Crestron.SimplSharp;

    public class Switcher : AAudioVideoSwitcher
    {
        /// <summary>
        /// Called by the host with the controller's address and port: the protocol links to the
        /// controller through an ArrangerComms of its own, and the web configuration link is set.
        /// The driver path is the driver's folder under the processor's UsedThirdPartyDrivers.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new TcpTransport();
            Port = port;
            ConnectionTransport = transport;
            DeviceProtocol = new SwitcherProtocol(transport, Id, ipAddress.ToString(), port, 8, GetType().Name);
            DeviceProtocol.Initialize(DriverData);
            _setConfigUrl();
        }

        public void _setConfigUrl()
        {
            // Adapter 0 is read, so the URL uses the processor's first Ethernet interface.
            string ipAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, 0); // Gets the IP of Panel
            // Slashes are trimmed off the CwsPath so that "/x/" and "x" both build
            // ".../cws/x/webview" with no doubled slash.
            string url = string.Format("http://{0}/cws/{1}/webview", ipAddress, _arrangerComms.CwsPath.Trim(new char[] { '/' }));

            ModifyUserAttribute("WebConfiguration", String.Format("To configure advanced functionality in your driver system, navigate to: {0}", url));
        }
        /// <summary>
        /// This object is separate from the protocol's own instance; only CwsPath is read from it
        /// here.
        /// </summary>
        private ArrangerComms _arrangerComms = new ArrangerComms();
    }

}
