using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Newtonsoft.Json;

namespace Janus.Crestron.Liberty.IPEX_Series
{
	/// <summary>
	/// The IPEX doesn't have a control protocol so this transport sends nothing and only
	/// reports connection changes when started or stopped.
	/// </summary>
	public class GenericTransport : global::Crestron.RAD.Common.Transports.ATransportDriver
	{
		/// <summary>
		/// Does nothing, because the device has no control protocol to send messages over.
		/// </summary>
		public override void SendMethod(String message, object[] paramaters)
		{
		}


		public override void Start()
		{
			// The delegate is copied to a local first so that a subscriber removed on another
			// thread cannot cause a null call between the check and the invoke.
			var evt = ConnectionChanged;
			if (evt != null)
			{ evt(true); }
		}

		public override void Stop()
		{
			var evt = ConnectionChanged;
			if (evt != null)
			{ evt(false); }
		}
	}//End of GenericTransport class
}//End of Namespace
