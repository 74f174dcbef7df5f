/*
 * Exposes the shared Arranger to callers that work through ushort values, SimplSharpString text
 * and assignable delegates. Commands go one way: each public method hands its arguments to
 * Arranger.Instance() with no checks of its own, except that CreateTCPConnection runs once per
 * instance and SetModel casts its number to Arranger.ModelID. Feedback goes the other way: the
 * constructor subscribes private handlers to twelve Arranger events, and each handler passes an
 * event on to its matching delegate or event only when one is assigned and the event holds the
 * values it reads. Dispose must run to detach those handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Net.Sockets;
using System.Security;
using Crestron;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.WebScripting;
using Newtonsoft.Json;

using Janus.Crestron.Liberty;
using Janus.Crestron.Liberty.IPEX_Series;
using Janus.Debug;
using Janus.Discovery;
using Janus.Utils;
using SimplPlusEvent = Janus.Crestron.Liberty.IPEX6000.SimplPlusEvent;
using VideoSettings = Janus.Crestron.Liberty.IPEX6000.VideoSettings;

namespace Janus.Crestron.Liberty.IPEX_Series
{
    public class ArrangerComms
    {
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(ArrangerComms).FullName);
        /// <summary>
        /// Raised with this instance as sender, carrying the first integer and both strings of a
        /// serial feedback event.
        /// </summary>
        public event ReceiveDataHandler ReceiveSerialData;
        /// <summary>
        /// Re-raised per instance with a fresh args object built from the Arranger's values, so
        /// subscribers see this ArrangerComms as sender rather than the Arranger.
        /// </summary>
        public event VolumeHandler OutputVolumeChanged;

        /// <summary>
        /// Read from the shared Arranger, so every instance reports the same route.
        /// </summary>
        public string CwsPath { get { return Arranger.Instance().CwsPath; } }

        // This reads the shared Arranger's state, so all instances report the same value;
        // a link that has not reported yet is not connected.
        public bool Connected { get { return Arranger.Instance().Connected.GetValueOrDefault(); } }

        public delegate void IntAndStringDelegate(ushort int1, SimplSharpString str);
        public delegate void TwoIntParamDelegate(ushort int1, ushort value2);
        public delegate void ThreeIntParamDelegate(ushort int1, ushort int2, ushort int3);
        public delegate void FiveIntParamDelegate(ushort value1, ushort value2, ushort value3, ushort value4, ushort value5);
        public delegate void StringDelegate(SimplSharpString str);
        public delegate void ReceiveDataHandler(object o, SerialDataEventArgs e);
        public delegate void VolumeHandler(object o, OutputVolumeAttributesEventArgs e);

        /// <summary>
        /// Each slot holds one callback, and assigning a new one replaces the old. An unassigned
        /// slot means the matching Arranger event is ignored.
        /// </summary>
        public IntAndStringDelegate AliasExtractInDelegate { get; set; }
        public IntAndStringDelegate AliasExtractOutDelegate { get; set; }
        /// <summary>
        /// Receives the three integers of a switch event in the order they arrive. What each one
        /// means is set by the Arranger.
        /// </summary>
        public ThreeIntParamDelegate SwitchFeedbackDelegate { get; set; }
        public TwoIntParamDelegate InputDetectFeedbackDelegate { get; set; }
        public TwoIntParamDelegate OutputDetectFeedbackDelegate { get; set; }
        public TwoIntParamDelegate InputOnlineFeedbackDelegate { get; set; }
        public TwoIntParamDelegate OutputOnlineFeedbackDelegate { get; set; }
        public TwoIntParamDelegate MuteFeedbackDelegate { get; set; }
        public IntAndStringDelegate ConnectionStateDelegate { get; set; }
        public StringDelegate ConfigurationStateDelegate { get; set; }

        /// <summary>
        /// Each instance subscribes to the shared singleton until it is disposed, so several
        /// instances all receive every event.
        /// </summary>
        public ArrangerComms()
        {
            // Subscribing here means feedback reaches this instance as soon as it exists, before
            // any model or connection is set. Dispose removes the same twelve handlers; without it
            // the singleton keeps referring to this instance.
            Arranger.Instance().ConfigurationStatus += ArrangerComms_ConfigurationStatus;
            Arranger.Instance().ConnectionStatus += ArrangerComms_ConnectionStatus;
            Arranger.Instance().InputAdded += ArrangerComms_InputAdded;
            Arranger.Instance().OutputAdded += ArrangerComms_OutputAdded;
            Arranger.Instance().SwitchFeedback += ArrangerComms_SwitchFeedback;
            Arranger.Instance().InputHotplug += ArrangerComms_InputHotplug;
            Arranger.Instance().OutputHotplug += ArrangerComms_OutputHotplug;
            Arranger.Instance().InputOnlineState += ArrangerComms_InputOnlineState;
            Arranger.Instance().OutputOnlineState += ArrangerComms_OutputOnlineState;
            Arranger.Instance().SerialDataFeedback += ArrangerComms_SerialDataFeedback;
            Arranger.Instance().OutputVolumeChanged += ArrangerComms_OutputVolumeChanged;
            Arranger.Instance().MuteFeedback += ArrangerComms_MuteFeedback;

        }

        /// <summary>
        /// All the SimplPlusEvent handlers follow one pattern. Nothing happens when the callback is
        /// unassigned. An event that fails ExpectIntegers or ExpectStrings for the counts used is
        /// dropped silently. Integers and Strings are indexed only after that check passes.
        /// </summary>
        private void ArrangerComms_MuteFeedback(object sender, SimplPlusEvent e)
        {
            if(MuteFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    MuteFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_OutputVolumeChanged(object sender, OutputVolumeAttributesEventArgs e)
        {
            if(OutputVolumeChanged != null)
            {
                // The Arranger's args are not passed on as they are. A copy is made with output,
                // percent, analog and native in that order.
                OutputVolumeChanged(this, new OutputVolumeAttributesEventArgs(e.Output, e.Percent, e.Analog, e.Native));
            }
        }

        private void ArrangerComms_SerialDataFeedback(object sender, SimplPlusEvent e)
        {
            if(ReceiveSerialData != null)
            {
                // Both checks must pass. The event then carries Integers[0] first and the two
                // strings in their order.
                if(e.ExpectStrings(2) && e.ExpectIntegers(1))
                {
                    ReceiveSerialData(this, new SerialDataEventArgs(e.Integers[0], e.Strings[0], e.Strings[1]));
                }
            }
        }

        private void ArrangerComms_OutputHotplug(object sender, SimplPlusEvent e)
        {
            if(OutputDetectFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    OutputDetectFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_InputHotplug(object sender, SimplPlusEvent e)
        {
            if(InputDetectFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    InputDetectFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_OutputOnlineState(object sender, SimplPlusEvent e)
        {
            if(OutputOnlineFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    OutputOnlineFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_InputOnlineState(object sender, SimplPlusEvent e)
        {
            if(InputOnlineFeedbackDelegate != null)
            {
                if(e.ExpectIntegers(2))
                {
                    InputOnlineFeedbackDelegate(e.Integers[0], e.Integers[1]);
                }
            }
        }

        private void ArrangerComms_SwitchFeedback(object sender, SimplPlusEvent e)
        {
            if(SwitchFeedbackDelegate != null)
            {
                // This handler needs three integers, one more than the hotplug, online and mute
                // handlers.
                if(e.ExpectIntegers(3))
                {
                    SwitchFeedbackDelegate(e.Integers[0], e.Integers[1], e.Integers[2]);
                }
            }
        }

        private void ArrangerComms_OutputAdded(object sender, SimplPlusEvent e)
        {
            // Because the null check comes first, the event's contents are not examined when no
            // callback is set. First() takes the leading integer and the leading string.
            if(AliasExtractOutDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                AliasExtractOutDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_InputAdded(object sender, SimplPlusEvent e)
        {
            if(AliasExtractInDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                AliasExtractInDelegate(e.Integers.First(), e.Strings.First());
            }
        }

        private void ArrangerComms_ConnectionStatus(object sender, SimplPlusEvent e)
        {
            if(ConnectionStateDelegate != null && e.ExpectStrings(1) && e.ExpectIntegers(1))
            {
                ConnectionStateDelegate(e.Integers.First(), e.Strings.First());
            }
        }
        private void ArrangerComms_ConfigurationStatus(object sender, SimplPlusEvent e)
        {
            // Configuration status needs only a string; no integer is read.
            if(ConfigurationStateDelegate != null && e.ExpectStrings(1))
            {
                ConfigurationStateDelegate(e.Strings.First());
            }
        }

        public void ConsoleCommand(SimplSharpString cmdString)
        {
            Arranger.Instance().ConsoleCommand(cmdString);
        }

        public void SetModel(ushort model)
        {
            // The number is cast straight to Arranger.ModelID, and a value with no named member
            // still casts without error.
            Arranger.Instance().SetModel((Arranger.ModelID)model);
        }

        /// <summary>
        /// _tcpCreated belongs to each instance, so another instance can still ask the shared
        /// Arranger to create a connection. Within one instance, later calls with other addresses
        /// are ignored.
        /// </summary>
        bool _tcpCreated = false;
        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            if(!_tcpCreated)
            {
                Arranger.Instance().CreateTCPConnection(Ip_Address, Port);
                // The flag is set only after the call returns. If CreateTCPConnection throws, the
                // next call tries again.
                _tcpCreated = true;
            }
        }

        public void SingleSwitch(ushort output, ushort input, ushort switchType)
        {
            Arranger.Instance().SingleSwitch(output, input, switchType);
        }

        public void SetOutputVolume(ushort output, ushort volume)
        {
            Arranger.Instance().SetOutputVolume(output, volume);
        }

        public void SetFastConfig(ushort aspect, ushort format, ushort output)
        {
            Arranger.Instance().SetFastConfig(aspect, format, output);
        }

        public void SetSyncScaleConfig(ushort format, ushort output)
        {
            Arranger.Instance().SetSyncScaleConfig(format, output);
        }

        public void SetSyncConfig(ushort output)
        {
            Arranger.Instance().SetSyncConfig(output);
        }

        public void SetHdmiConfig(ushort mode, ushort output)
        {
            Arranger.Instance().SetHdmiConfig(mode, output);
        }

        public void SetResolutionConfig(ushort mode, ushort output)
        {
            Arranger.Instance().SetResolutionConfig(mode, output);
        }

        /// <summary>
        /// direction and id are passed through unchanged, and the Arranger decides which values it
        /// accepts.
        /// </summary>
        public void SendSerialData(string direction, ushort id, string data)
        {
            Arranger.Instance().SendSerialData(direction, id, data);
        }

        public void SendIRData(string direction, ushort id, string data)
        {
            Arranger.Instance().SendIRData(direction, id, data);
        }

        public void LoadPreset(string presetName)
        {
            Arranger.Instance().LoadPreset(presetName);
        }

        public void SendCEC(ushort id, string cmd)
        {
            Arranger.Instance().SendCEC(id, cmd);
        }

        public void CustomCommand(string cmd)
        {
            Arranger.Instance().CustomCommand(cmd);
        }
        
        /// <summary>
        /// Guards Dispose(bool), so repeated calls on one instance dispose the Arranger and detach
        /// the handlers only once.
        /// </summary>
        bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void IncreaseOutputVolume(ushort output, ushort step)
        {
            // step is handed through unchanged; the Arranger decides how far the volume moves.
            Arranger.Instance().IncreaseOutputVolume(output, step);
        }

        public void DecreaseOutputVolume(ushort output, ushort step)
        {
            Arranger.Instance().DecreaseOutputVolume(output, step);
        }

        public void SetOutputAnalogVolume(ushort output, ushort vol)
        {
            Arranger.Instance().SetOutputAnalogVolume(output, vol);
        }

        public void rebootAllDevices()
        {
            Arranger.Instance().rebootAllDevices();
        }

        public void rebootAllOutputs()
        {
            Arranger.Instance().rebootAllOutputs();
        }

        public void rebootAllInputs()
        {
            Arranger.Instance().rebootAllInputs();
        }

        public void rebootTX(ushort index)
        {
            Arranger.Instance().rebootTX(index);
        }

        public void rebootRX(ushort index)
        {
            Arranger.Instance().rebootRX(index);
        }

        public void EncoderAudioSourceHDMI(ushort index)
        {
            Arranger.Instance().EncoderAudioSourceHDMI(index);
        }

        public void EncoderAudioSourceAuto(ushort index)
        {
            Arranger.Instance().EncoderAudioSourceAuto(index);
        }

        public void EncoderAudioSourceAnalog(ushort index)
        {
            Arranger.Instance().EncoderAudioSourceAnalog(index);
        }

        public void DecoderAudioSourceHDMISync(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceHDMISync(index);
        }

        public void DecoderAudioSourceHDMIDownmixAudio(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceHDMIDownmixAudio(index);
        }

        public void DecoderAudioSourceHDMIMultichannelAudio(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceHDMIMultichannelAudio(index);
        }

        public void DecoderAudioSourceAnalog(ushort index)
        {
            Arranger.Instance().DecoderAudioSourceAnalog(index);
        }

        public void MuteOn(ushort index)
        {
            Arranger.Instance().MuteOn(index);
        }

        public void MuteOff(ushort index)
        {
            Arranger.Instance().MuteOff(index);
        }

        /// <summary>
        /// The shared Arranger is disposed, which closes its link, and this instance's handlers
        /// leave it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (! _disposed)
            {
                // Note disposing has been done
                _disposed = true;
                // Every instance's Dispose disposes the same shared Arranger. The first instance
                // disposed therefore closes the link for any others still subscribed. The
                // unsubscribes that follow call Arranger.Instance() again after that.
                Arranger.Instance().Dispose();
                Arranger.Instance().ConfigurationStatus -= ArrangerComms_ConfigurationStatus;
                Arranger.Instance().ConnectionStatus -= ArrangerComms_ConnectionStatus;
                Arranger.Instance().InputAdded -= ArrangerComms_InputAdded;
                Arranger.Instance().OutputAdded -= ArrangerComms_OutputAdded;
                Arranger.Instance().SwitchFeedback -= ArrangerComms_SwitchFeedback;
                Arranger.Instance().InputHotplug -= ArrangerComms_InputHotplug;
                Arranger.Instance().OutputHotplug -= ArrangerComms_OutputHotplug;
                Arranger.Instance().InputOnlineState -= ArrangerComms_InputOnlineState;
                Arranger.Instance().OutputOnlineState -= ArrangerComms_OutputOnlineState;
                Arranger.Instance().SerialDataFeedback -= ArrangerComms_SerialDataFeedback;
                Arranger.Instance().OutputVolumeChanged -= ArrangerComms_OutputVolumeChanged;
                Arranger.Instance().MuteFeedback -= ArrangerComms_MuteFeedback;
            }
        }

        /// <summary>
        /// Stored on the shared Arranger, so the last instance to call this sets the path for all
        /// of them.
        /// </summary>
        public void SetDriverPath(string driverPath)
        {
            Arranger.Instance().DriverPath = driverPath;
        }
    }
}
