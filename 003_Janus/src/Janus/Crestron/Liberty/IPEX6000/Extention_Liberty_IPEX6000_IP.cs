/*
 * Declares a type that takes all of Extension's behaviour unchanged and adds no members of its
 * own.
 */
using ExtensionSolution;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Enums;
using Crestron.SimplSharp;
using Janus.ExtensionUI;
using System.Xml.Serialization;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Janus.Crestron.Liberty.IPEX6000;
using Janus.Debug;

namespace Janus.Crestron.Liberty.IPEX6000
{
	public class Extention_Liberty_IPEX6000_IP : ExtensionSolution.Extension

	{
	
	}
}
