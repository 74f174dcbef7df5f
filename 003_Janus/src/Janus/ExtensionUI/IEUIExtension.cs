/*
 * Declares a factory for extension-device class definitions, lists, objects and typed properties,
 * and an internal binder contract exposing dictionaries keyed by CLR type or string.
 */
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using System.Collections.Generic;
using Janus.ExtensionUI;

namespace Janus.ExtensionUI {
    public interface IEUIExtension{
        ClassDefinition CreateClassDefinition(string className);
        ObjectList CreateList(PropertyDefinition listDefinition);
        ObjectValue CreateObject(ClassDefinition classDefinition);
        PropertyValue<T> CreateProperty<T>(PropertyDefinition propertyDefinition);
    }
    internal interface _IEUIBinder {
        Dictionary<System.Type, ClassDefinition> Classes { get; }
        /// <summary>
        /// Values are lists, so one key can map to several actions.
        /// </summary>
        Dictionary<string, List<IEUIAction>> Commands { get; }
        Dictionary<string, PropertyValue> Properties { get; }
        Dictionary<string, List<object>> Attributes { get;}
    }
}
