// Plain stand-in for the driver host's extension devices (namespace Crestron.RAD.DeviceTypes.
// ExtensionDevice): the extension base class with its screen properties, which the host shows when
// the extension commits them, and the definitions the screen is built from.
using System;
using System.Collections.Generic;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public abstract class AExtensionDevice : IDisposable
    {
        readonly List<PropertyValue> _properties = new List<PropertyValue>();
        bool _connected;

        public byte Id { get; set; }
        public object DriverData { get; set; }
        protected ISerialTransport ConnectionTransport { get; set; }
        protected ABaseDriverProtocol DeviceProtocol { get; set; }

        /// <summary>What the host shows of the extension's connection.</summary>
        public event Action<bool> ConnectedChanged;
        /// <summary>A screen property the extension committed, with its value.</summary>
        public event Action<string, object> Committed;

        public bool Connected
        {
            get { return _connected; }
            protected set
            {
                if (_connected == value)
                    return;
                _connected = value;
                var handler = ConnectedChanged;
                if (handler != null)
                    handler(value);
            }
        }

        public ClassDefinition CreateClassDefinition(string className)
        {
            return new ClassDefinition(className);
        }

        public ObjectList CreateList(PropertyDefinition listDefinition)
        {
            return new ObjectList(listDefinition);
        }

        public ObjectValue CreateObject(ClassDefinition classDefinition)
        {
            return new ObjectValue(classDefinition);
        }

        public PropertyValue<T> CreateProperty<T>(PropertyDefinition propertyDefinition)
        {
            var property = new PropertyValue<T>(propertyDefinition.Key);
            _properties.Add(property);
            return property;
        }

        /// <summary>Hands the properties changed since the last commit to the host's screen.</summary>
        protected void Commit()
        {
            foreach (PropertyValue property in _properties.FindAll(p => p.Changed))
            {
                property.Changed = false;
                var handler = Committed;
                if (handler != null)
                    handler(property.Key, property.Boxed);
            }
        }

        public void SetUserAttribute(string attributeId, string attributeValue)
        {
            DeviceProtocol.SetUserAttribute(attributeId, attributeValue);
        }

        /// <summary>A screen command the host runs, by name.</summary>
        public virtual IOperationResult DoCommand(string command)
        {
            return new OperationResult(OperationResultCode.Error);
        }

        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        public virtual void Dispose()
        {
        }
    }

    public class PropertyDefinition
    {
        public PropertyDefinition(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }

    public abstract class PropertyValue
    {
        protected PropertyValue(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
        internal bool Changed { get; set; }
        internal abstract object Boxed { get; }
    }

    public class PropertyValue<T> : PropertyValue
    {
        T _value;

        public PropertyValue(string key)
            : base(key)
        {
        }

        public T Value
        {
            get { return _value; }
            set { _value = value; Changed = true; }
        }

        internal override object Boxed
        {
            get { return _value; }
        }
    }

    public class ClassDefinition
    {
        public ClassDefinition(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    public class ObjectList
    {
        public ObjectList(PropertyDefinition listDefinition)
        {
            Definition = listDefinition;
        }

        public PropertyDefinition Definition { get; private set; }
    }

    public class ObjectValue
    {
        public ObjectValue(ClassDefinition classDefinition)
        {
            Definition = classDefinition;
        }

        public ClassDefinition Definition { get; private set; }
    }
}
