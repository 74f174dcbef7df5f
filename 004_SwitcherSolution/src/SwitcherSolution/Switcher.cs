/*
 * Host-facing driver that builds a TCP transport and a SwitcherProtocol from the controller's
 * address and port, this class's size and model, and a driver folder, then hands the protocol the
 * driver data. When the protocol reports a connection, the handler publishes a web configuration
 * link built from the processor's current IP address and the comm object's CWS path. Subclasses
 * choose size and model by overriding the two virtual properties.
 */
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.Common.ExtensionMethods;
using System;
using System.Net;
using Crestron.SimplSharp;
using static Janus.Crestron.Liberty.IPEX_Series.Arranger;
using Janus.Crestron.Liberty.IPEX_Series;

namespace SwitcherSolution
{
    public class Switcher : AAudioVideoSwitcher, ITcp
    {
        public virtual int SwitcherSize
        {
            get
            {
                return 8;
            }
        }

        public virtual ModelID Model
        {
            get
            {
                return ModelID.VMA2100_VMA3000;
            }
        }

        /// <summary>
        /// Called by the host with the controller's address and port. The protocol connects a
        /// moment later with this driver's model; once it has, the web configuration link is set.
        /// The driver path is the driver's folder on the processor.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new TcpTransport();
            Port = port;
            ConnectionTransport = transport;
            // The driver path ends in the runtime class name, so each subclass gets its own
            // folder; for AVSwitch_Liberty_IPEX5100_32x32_IP it is
            // /user/Data/UsedThirdPartyDrivers/AVSwitch_Liberty_IPEX5100_32x32_IP.
            var protocol = new SwitcherProtocol(transport, Id, ipAddress.ToString(), port, SwitcherSize, Model, "/user/Data/UsedThirdPartyDrivers/" + GetType().Name);
            protocol.OnStarted += switcherProtocol_OnStarted;
            DeviceProtocol = protocol;
            DeviceProtocol.Initialize(DriverData);
        }

        private void switcherProtocol_OnStarted(object sender, EventArgs e)
        {
            SwitcherProtocol protocol = (SwitcherProtocol)sender;

            var address = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, 0);

            var webViewLink = string.Format("http://{0}/cws/{1}/webview", address, protocol.instance.CwsPath.Trim('/'));
            ModifyUserAttribute("WebConfiguration", "Click here to configure the integration with the Liberty.", webViewLink);
        }


        int ITcp.Port
        {
            get
            {
                return this.Port;
            }
        }
    }
}
