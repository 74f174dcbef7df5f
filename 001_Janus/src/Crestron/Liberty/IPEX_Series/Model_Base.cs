/*
 * Base class for matrix models: every feature flag defaults to false, the resolution and format
 * tables and GetVideoSettings return null, and several query commands are built as space-separated
 * text ending in a carriage return. Switching, USB and analog and digital audio builders log a
 * "Not Supported" error and output an empty string, so a model supports one only by overriding it.
 * ProcessDeviceList by default yields empty device dictionaries, reports through the feedback
 * callback and returns true.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VideoSettings = Janus.Crestron.Liberty.IPEX6000.VideoSettings;

namespace Janus.Crestron.Liberty.IPEX_Series
{
	internal abstract class Model_Base
	{
		/// <summary>
		/// Every model shares the single static Debug instance rather than creating its own.
		/// </summary>
		protected readonly Debug.Debug DBG = Debug.Debug.DBG;

		public abstract string Name { get; }

		public abstract int OutputCount { get; }
		public abstract int InputCount { get; }
		public virtual bool AudioOutFeature
		{
			get { return false; }
		}
		public virtual bool DigitalSwitchFeature
		{
			get { return false; }
		}

		public virtual bool VolumeFeature
		{
			get { return false; }
		}
		public virtual bool NonAsync
		{
			get { return false; }
		}
		public virtual bool FastConfigFeature
		{
			get { return false; }
		}
		public virtual bool SyncScaleFeature
		{
			get { return false; }
		}
		public virtual bool ResolutionSetFeature
		{
			get { return false; }
		}
		/// <summary>
		/// These tables are null in the base, so callers must check the matching feature flag or
		/// test for null before indexing them.
		/// </summary>
		public virtual Dictionary<int, string> Resolutions
		{
			get { return null; }
		}
		public virtual VideoFormat[] FastVideoFormats
		{
			get { return null; }
		}
		public virtual VideoFormat[] SyncScaleVideoFormats
		{
			get { return null; }
		}

		public virtual VideoSettings GetVideoSettings()
		{
			return null;
		}
		
		/// <summary>
		/// Commands are returned through out parameters, and each ends in "\r" as the line
		/// terminator for the device's text protocol.
		/// </summary>
		public virtual void GetAllDevicesCmd(out string cmd)
		{
			cmd = "get devices all\r";
		}

		public virtual void GetAllUSBREXDevicesCmd(out string cmd)
		{
			cmd = "get devices all_rex\r";
		}

		public virtual void GetAllUSBLEXDevicesCmd(out string cmd)
		{
			cmd = "get devices all_lex\r";
		}

		/// <summary>
		/// Unlike the other get commands, there is no default status query: it logs an error and
		/// yields an empty command.
		/// </summary>
		public virtual void GetStatusCmd(string name, out string cmd)
		{
			DBG.e("GetStatusCmd");
			cmd = "";
		}

		public virtual void GetDisplayStatusCmd(string name, out string cmd)
		{
			cmd = string.Format("get display_status {0}\r", name);
		}

		public virtual void GetVideoStatusCmd(string name, out string cmd)
		{
			cmd = string.Format("get video_status {0}\r", name);
		}

		public virtual void GetAudioOutCmd(string name, out string cmd)
		{
			cmd = string.Format("get audio_out {0}\r", name);
		}

		public virtual void GetAudioSourceCmd(string device, string audioSource, out string cmd)
		{
			cmd = string.Format("set audio_source {0} {1}\r", device, audioSource);
		}

		public virtual void GetSendSerialCmd(string device, string data, out string cmd)
		{
			// The data is wrapped in double quotes so that spaces inside it stay part of a single
			// argument.
			cmd = string.Format("send serial {0} \"{1}\"\r", device, data);
		}

		public virtual void GetSendIRCmd(string device, string data, out string cmd)
		{
			// All whitespace in the IR data is removed, so "12 34\n56" is sent as "123456".
			cmd = string.Format("send ir {0} {1}\r", device, Regex.Replace(data, @"\s+", ""));
		}

		public virtual void GetSendCECCmd(string device, string data, out string cmd)
		{
			cmd = string.Format("send cec {0} {1}\r", device, data);
		}

		public virtual void GetLoadPresetCmd(string presetName, out string cmd)
		{
			cmd = string.Format("preset load {0}\r", presetName);
		}

		/// <summary>
		/// An empty cmd is what marks these operations as unavailable for a model that does not
		/// override them.
		/// </summary>
		public virtual void GetAnalogAudioInputCmd(string txDevice, string rxDevice, out string cmd)
		{
			DBG.e("GetAnalogAudioInputCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetAnalogAudioLeaveCmd(string rxDevice, out string cmd)
		{
			DBG.e("GetAnalogAudioInputCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetDigitalAudioInputCmd(string txDevice, string rxDevice, out string cmd)
		{
			DBG.e("GetDigitalAudioInputCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetDigitalAudioLeaveCmd(string rxDevice, out string cmd)
		{
			DBG.e("GetDigitalAudioInputCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetUSBSwitchCmd(string txDevice, string rxDevice, out string cmd)
		{
			DBG.e("GetUSBSwitchCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetUSBLeaveCmd(string rxDevice, out string cmd)
		{
			DBG.e("GetUSBLeaveCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetUSBEXTSwitchCmd(string txDevice, string rxDevice, out string cmd)
		{
			DBG.e("GetUSBEXTSwitchCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetUSBEXTLeaveCmd(string rxDevice, out string cmd)
		{
			DBG.e("GetUSBEXTLeaveCmd - Not Supported");
			cmd = "";
		}

		/// <summary>
		/// The base ignores settings; only overriding models read the output settings when building
		/// a switch command.
		/// </summary>
		public virtual void GetVideoSwitchCmd(string txDevice, string rxDevice, OutputSetting settings, out string cmd)
		{
			DBG.e("GetVideoSwitchCmd - Not Supported");
			cmd = "";
		}

		public virtual void GetVideoLeaveCmd(string rxDevice, out string cmd)
		{
			DBG.e("GetVideoSwitchCmd - Not Supported");
			cmd = "";
		}

		/// <summary>
		/// configurationFeedback is invoked unconditionally, so callers must pass a non-null
		/// delegate; the true return comes with empty dictionaries, not parsed devices.
		/// </summary>
		public virtual bool ProcessDeviceList(string data, Action<string> configurationFeedback, out Dictionary<ushort, TxDevice> txDevices, out Dictionary<ushort, RxDevice> rxDevices)
		{
			DBG.e(string.Format("ProcessDeviceList - Not Implmented for {0}", Name));
			txDevices = new Dictionary<ushort, TxDevice>();
			rxDevices = new Dictionary<ushort, RxDevice>();
			configurationFeedback(String.Format("ProcessDeviceList - Not Implmented for {0}", Name));
			return true;
		}

	}
}
