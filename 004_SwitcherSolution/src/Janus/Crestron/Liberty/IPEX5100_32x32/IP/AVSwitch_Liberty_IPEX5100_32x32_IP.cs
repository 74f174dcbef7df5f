/*
 * Specializes the base switcher for a 32 by 32 model over TCP. It overrides only the size and
 * model identifier, which the base Initialize passes to the protocol it builds.
 */
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Janus.Crestron.Liberty.IPEX_Series;
using static Janus.Crestron.Liberty.IPEX_Series.Arranger;
using SwitcherSolution;

namespace Janus.Crestron.Liberty.IPEX5100_32x32.IP
{
	/// <summary>
	/// Defines <see cref="AVSwitch_Liberty_IPEX5100_32x32_IP" />.
	/// </summary>
	public class AVSwitch_Liberty_IPEX5100_32x32_IP : Switcher, ITcp
	{
        public AVSwitch_Liberty_IPEX5100_32x32_IP()
        {

        }

        public override int SwitcherSize
        {
            get
            {
                // Replaces the base default of 8, and becomes the protocol's switch size.
                return 32;
            }
        }

        public override ModelID Model
        {
            get
            {
                return ModelID.IPEX5100_32x32_IP;
            }
        }
	}
}
