// Plain stand-in for the driver host's switcher types (namespaces Crestron.RAD.DeviceTypes.
// AudioVideoSwitcher...): the driver and protocol bases, extenders and their ports. The host creates
// the extenders, calls the operations below and shows what the driver reports through the events.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher
{
    public abstract class AAudioVideoSwitcher : IDisposable
    {
        AAudioVideoSwitcherProtocol _protocol;

        protected AAudioVideoSwitcher()
        {
            Extenders = new List<AudioVideoExtender>();
        }

        public byte Id { get; set; }
        public object DriverData { get; set; }
        public List<AudioVideoExtender> Extenders { get; private set; }
        protected int Port { get; set; }
        protected ISerialTransport ConnectionTransport { get; set; }

        public AAudioVideoSwitcherProtocol DeviceProtocol
        {
            get { return _protocol; }
            protected set
            {
                _protocol = value;
                _protocol.Extenders = Extenders;
                _protocol.ConnectedChanged += connected =>
                {
                    var handler = ConnectedChanged;
                    if (handler != null)
                        handler(connected);
                };
            }
        }

        /// <summary>What the host shows of the driver's connection.</summary>
        public event Action<bool> ConnectedChanged;

        /// <summary>What the host shows of the driver's user attributes (id, label, value).</summary>
        public event Action<string, string, string> UserAttributeChanged;

        protected void ModifyUserAttribute(string attributeId, string value)
        {
            ModifyUserAttribute(attributeId, null, value);
        }

        protected void ModifyUserAttribute(string attributeId, string label, string value)
        {
            var handler = UserAttributeChanged;
            if (handler != null)
                handler(attributeId, label, value);
        }

        public void RouteVideoInput(string inputId, string outputId)
        {
            DeviceProtocol.RouteVideoInput(inputId, outputId);
        }

        public void RouteAudioInput(string inputId, string outputId)
        {
            DeviceProtocol.RouteAudioInput(inputId, outputId);
        }

        public void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
            DeviceProtocol.ExtenderSetVolume(extender, volume);
        }

        public void SendToPort(AudioVideoExtenderPort port, string data)
        {
            DeviceProtocol.SendToPort(port, data);
        }

        public void SetUserAttribute(string attributeId, string attributeValue)
        {
            DeviceProtocol.SetUserAttribute(attributeId, attributeValue);
        }

        public virtual void Dispose()
        {
            if (DeviceProtocol != null)
                DeviceProtocol.Dispose();
        }
    }

    public abstract class AAudioVideoSwitcherProtocol : ABaseDriverProtocol
    {
        protected AAudioVideoSwitcherProtocol(ISerialTransport transport, byte id)
            : base(transport, id)
        {
            Extenders = new List<AudioVideoExtender>();
        }

        internal List<AudioVideoExtender> Extenders { get; set; }

        public virtual void RouteVideoInput(string inputId, string outputId)
        {
        }

        public virtual void RouteAudioInput(string inputId, string outputId)
        {
        }

        public virtual void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
        }

        protected virtual void SendDataToComPort(AudioVideoExtenderComPort port, string data, object[] parameters)
        {
        }

        protected virtual void SendDataToCecPort(AudioVideoExtenderCecPort port, string data, object[] parameters)
        {
        }

        internal void SendToPort(AudioVideoExtenderPort port, string data)
        {
            if (port is AudioVideoExtenderComPort)
                SendDataToComPort((AudioVideoExtenderComPort)port, data, new object[0]);
            else if (port is AudioVideoExtenderCecPort)
                SendDataToCecPort((AudioVideoExtenderCecPort)port, data, new object[0]);
        }

        protected AudioVideoExtender GetExtenderByApiIdentifier(string apiIdentifier)
        {
            return Extenders.FirstOrDefault(e => e.ApiIdentifier == apiIdentifier);
        }

        /// <summary>Sets an extender's volume from the level text a device reported.</summary>
        protected void DeConstructExtenderVolume(AudioVideoExtender extender, string response)
        {
            extender.Volume = uint.Parse(response);
        }
    }
}

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender
{
    public class AudioVideoExtender
    {
        bool _muted;
        uint _volume;

        public AudioVideoExtender(string apiIdentifier)
        {
            ApiIdentifier = apiIdentifier;
            Ports = new List<AudioVideoExtenderPort>();
        }

        public string ApiIdentifier { get; private set; }
        public List<AudioVideoExtenderPort> Ports { get; private set; }

        /// <summary>What the host shows of the extender's volume and mute.</summary>
        public event Action<AudioVideoExtender> StateChanged;

        public bool Muted
        {
            get { return _muted; }
            set { _muted = value; Changed(); }
        }

        public uint Volume
        {
            get { return _volume; }
            set { _volume = value; Changed(); }
        }

        void Changed()
        {
            var handler = StateChanged;
            if (handler != null)
                handler(this);
        }
    }

    public abstract class AudioVideoExtenderPort
    {
        protected AudioVideoExtenderPort(string id, PortType type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; private set; }
        public PortType Type { get; private set; }
    }

    public class AudioVideoExtenderComPort : AudioVideoExtenderPort
    {
        public AudioVideoExtenderComPort(string id)
            : base(id, PortType.COM)
        {
        }

        /// <summary>What the host shows of data arriving on the port.</summary>
        public event Action<AudioVideoExtenderComPort, string> IncomingData;

        public void OnIncomingData(string data)
        {
            var handler = IncomingData;
            if (handler != null)
                handler(this, data);
        }
    }

    public class AudioVideoExtenderCecPort : AudioVideoExtenderPort
    {
        public AudioVideoExtenderCecPort(string id)
            : base(id, PortType.Cec)
        {
        }
    }
}
