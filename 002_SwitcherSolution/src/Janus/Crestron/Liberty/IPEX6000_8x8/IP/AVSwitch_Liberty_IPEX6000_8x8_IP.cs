/*
 * Exposes an 8x8 switcher driver built on the shared Switcher base, with an explicit ITcp.Port
 * that returns the port stored by that base.
 */
using System;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using Crestron.RAD.Common.Interfaces;


namespace Janus.Crestron.Liberty.IPEX6000_8x8.IP
{
    public class AVSwitch_Liberty_IPEX6000_8x8_IP : SwitcherSolution.Switcher, ITcp, ISerial, IDisposable
    {
        public AVSwitch_Liberty_IPEX6000_8x8_IP()
        {

        }
        int ITcp.Port
        {
            get { return base.Port; }
        }
    }

}
