/*
 * Builds a device's screen from an XML definition embedded in the assembly of the concrete
 * subclass, then routes the host's commands to the actions that definition bound. BindToUI
 * deserialises the definition and has it create its elements into an id map. It then has the
 * definition bind against this instance, calling OnUICreated between those two steps and OnUIBound
 * after both. DoCommand looks a command up in the shared command table and runs its actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// An extension device with a screen. BindToUI reads the screen definition that ships with the
    /// extension (the embedded resource "&lt;class name&gt;.xml"), builds its elements, and binds their
    /// values to properties and their actions to commands; a command the host runs reaches the
    /// actions bound to it.
    /// </summary>
    public abstract class EUIExtensionDevice : AExtensionDevice, IEUIExtension, _IEUIBinder
    {
        /// <summary>
        /// These four tables are reachable only through the explicit _IEUIBinder properties, which
        /// is how the definition, given this instance, gets at them.
        /// </summary>
        readonly Dictionary<Type, ClassDefinition> _classes = new Dictionary<Type, ClassDefinition>();
        readonly Dictionary<string, List<IEUIAction>> _commands = new Dictionary<string, List<IEUIAction>>();
        readonly Dictionary<string, PropertyValue> _properties = new Dictionary<string, PropertyValue>();
        readonly Dictionary<string, List<object>> _attributes = new Dictionary<string, List<object>>();

        Dictionary<Type, ClassDefinition> _IEUIBinder.Classes { get { return _classes; } }
        Dictionary<string, List<IEUIAction>> _IEUIBinder.Commands { get { return _commands; } }
        Dictionary<string, PropertyValue> _IEUIBinder.Properties { get { return _properties; } }
        Dictionary<string, List<object>> _IEUIBinder.Attributes { get { return _attributes; } }

        protected void BindToUI()
        {
            _EUIDefinition definition;
            // The resource is searched in the subclass's assembly under its short type name plus
            // ".xml", which must equal the manifest name exactly; GetManifestResourceStream
            // returns null when nothing matches.
            using (Stream xml = GetType().Assembly.GetManifestResourceStream(GetType().Name + ".xml"))
                definition = (_EUIDefinition)new XmlSerializer(typeof(_EUIDefinition)).Deserialize(xml);

            var itemsById = new Dictionary<string, EUIElement>();
            definition.initialise(this, itemsById);
            var ui = new EUIDefinition(itemsById, definition.tile.uiObj);
            // OnUICreated runs before bind, so an override sees built elements whose values and
            // actions are not yet attached; OnUIBound sees them attached.
            OnUICreated(ui);
            definition.bind(this);
            OnUIBound(ui);
        }

        protected virtual void OnUICreated(EUIDefinition ui)
        {
        }

        protected virtual void OnUIBound(EUIDefinition ui)
        {
        }

        public override IOperationResult DoCommand(string command)
        {
            List<IEUIAction> actions;
            // A command with no entry gives Error and runs nothing; otherwise every action runs in
            // list order and Success is returned whatever they did, unless one throws.
            if (!_commands.TryGetValue(command, out actions))
                return new OperationResult(OperationResultCode.Error);
            foreach (IEUIAction action in actions)
                action.Invoke();
            return new OperationResult(OperationResultCode.Success);
        }
    }
}
