// Plain stand-in for the driver host's common types (namespaces Crestron.RAD.Common...): transports,
// interfaces, enums, attributes and the basic driver protocol, with only the members that are called.
using System;
using System.Net;

namespace Crestron.RAD.Common
{
    public interface IOperationResult
    {
        Enums.OperationResultCode Code { get; }
    }

    public class OperationResult : IOperationResult
    {
        public OperationResult(Enums.OperationResultCode code)
        {
            Code = code;
        }

        public Enums.OperationResultCode Code { get; private set; }

        public override string ToString()
        {
            return Code.ToString();
        }
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum OperationResultCode
    {
        Success,
        Error
    }

    public enum PortType
    {
        COM,
        ComPort = COM,
        Cec
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    /// <summary>Marks a driver method that the host offers as a programmable operation.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ProgrammableOperationAttribute : Attribute
    {
        public ProgrammableOperationAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    /// <summary>A driver reached over TCP: the host hands it the device's address and port.</summary>
    public interface ITcp
    {
        int Port { get; }
        void Initialize(IPAddress ipAddress, int port);
    }

    public interface ISerial
    {
    }
}

namespace Crestron.RAD.Common.ExtensionMethods
{
    public static class StringExtensions
    {
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface IComPort
    {
    }

    public interface ISerialTransport
    {
        void Start();
        void Stop();
    }

    public abstract class ATransportDriver : ISerialTransport
    {
        /// <summary>Called by the transport when its connection goes up or down.</summary>
        public Action<bool> ConnectionChanged;

        public abstract void SendMethod(string message, object[] paramaters);
        public abstract void Start();
        public abstract void Stop();
    }

    /// <summary>The host's TCP transport; these drivers stop it and talk through their own link.</summary>
    public class TcpTransport : ATransportDriver
    {
        /// <summary>
        /// SendMethod, Start and Stop do nothing in this stub, unlike the host's TCP transport,
        /// which connects to the device and writes the message to it.
        /// </summary>
        public override void SendMethod(string message, object[] paramaters)
        {
        }

        public override void Start()
        {
        }

        public override void Stop()
        {
        }
    }

    public class SimplTransport : TcpTransport
    {
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    using Crestron.RAD.Common.Transports;

    public class ValidatedRxData
    {
    }

    public abstract class ABaseDriverProtocol : IDisposable
    {
        protected ABaseDriverProtocol(ISerialTransport transport, byte id)
        {
            Transport = transport;
            Id = id;
        }

        public ISerialTransport Transport { get; private set; }
        public byte Id { get; private set; }
        public bool EnableLogging { get; set; }
        public bool IsConnected { get; private set; }

        /// <summary>What the host shows of the driver's connection.</summary>
        public event Action<bool> ConnectedChanged;

        protected void ConnectionChanged(bool connection)
        {
            IsConnected = connection;
            ConnectionChangedEvent(connection);
            var handler = ConnectedChanged;
            if (handler != null)
                handler(connection);
        }

        protected virtual void ConnectionChangedEvent(bool connection)
        {
        }

        protected virtual void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }

        protected void Log(string message)
        {
            Console.WriteLine(message);
        }

        public virtual void Initialize(object driverData)
        {
        }

        public virtual void SetUserAttribute(string attributeId, string attributeValue)
        {
        }

        public virtual void SetUserAttribute(string attributeId, bool attributeValue)
        {
        }

        public virtual void SetUserAttribute(string attributeId, ushort attributeValue)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}

namespace Crestron.RAD.DeviceTypes.Gateway
{
    public class GatewayPairedDeviceInformation
    {
    }
}
