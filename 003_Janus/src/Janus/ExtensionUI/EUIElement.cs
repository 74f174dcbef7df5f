/*
 * Builds the screen's model from its definition and ties it to the host extension. EUIProperty<T>
 * keeps a local value and, once bound to a "{Name}" attribute, mirrors every assignment into a
 * host PropertyValue<T>; all elements naming the same property share that PropertyValue through
 * the binder's Properties map. EUIAction adds itself to the binder's Commands list for its command
 * name and raises OnCommand when invoked. During initialise each control with an Id registers
 * itself in itemsById, which EUIDefinition then looks up by id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// A value shown on the screen. Its attribute in the screen definition may be left out, give a
    /// plain value, or name a property as "{Name}": the property is created on the extension and
    /// every value assigned from then on (element.Label = "x") reaches the host on Commit().
    /// </summary>
    public class EUIProperty<T>
    {
        /// <summary>
        /// Matches only a whole attribute that is one word in braces: "{Volume}" gives the name
        /// "Volume", while "{a b}" and "x{Volume}" do not match and are taken as plain values.
        /// </summary>
        static readonly Regex REFERENCE = new Regex(@"^\{(\w+)\}$");

        T _value;
        PropertyValue<T> _property;

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Before binding, or for a plain value, only the local copy changes.
                if (_property != null)
                    _property.Value = value;
            }
        }

        /// <summary>
        /// The result is never bound; element setters take only its Value, so an element keeps its
        /// own bound instance.
        /// </summary>
        public static implicit operator EUIProperty<T>(T value)
        {
            return new EUIProperty<T> { _value = value };
        }

        internal void bind(EUIElement owner, _IEUIBinder binder, string attributeName, string xmlValue)
        {
            // A missing attribute leaves the property unbound, with whatever value it already had.
            if (xmlValue == null)
                return;
            Match reference = REFERENCE.Match(xmlValue);
            if (!reference.Success)
            {
                // The text is converted with the invariant culture, so "0.5" becomes a double
                // regardless of the processor's locale; text that cannot convert throws.
                Value = (T)Convert.ChangeType(xmlValue, typeof(T), CultureInfo.InvariantCulture);
                return;
            }
            string name = reference.Groups[1].Value;
            PropertyValue property;
            // The first element to name a property creates it and seeds it with the value set
            // before binding; later elements find it here and share it.
            if (!binder.Properties.TryGetValue(name, out property))
            {
                property = owner.Extension.CreateProperty<T>(new PropertyDefinition(name));
                binder.Properties[name] = property;
                ((PropertyValue<T>)property).Value = _value;
            }
            _property = (PropertyValue<T>)property;
            // An element that binds to an existing property takes on that property's current
            // value, which replaces anything it had set before binding.
            _value = _property.Value;
        }
    }

    public interface IEUIAction
    {
        void Invoke();
    }

    /// <summary>The command a control runs; bound to its name, it raises OnCommand when the host runs it.</summary>
    public class EUIAction : IEUIAction
    {
        public event EventHandler OnCommand;

        internal void bind(EUIElement owner, _IEUIBinder binder, string command)
        {
            // A control with no command attribute registers no action.
            if (command == null)
                return;
            List<IEUIAction> actions;
            // Several controls can share one command name; each bound action is added to that
            // name's list.
            if (!binder.Commands.TryGetValue(command, out actions))
                binder.Commands[command] = actions = new List<IEUIAction>();
            actions.Add(this);
        }

        public void Invoke()
        {
            // Copying the handler first means an unsubscribe on another thread cannot turn it null
            // between the check and the call.
            var handler = OnCommand;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    public interface IEUIClassHolder
    {
        Dictionary<Type, ClassDefinition> knownClasses { set; }
    }

    /// <summary>The screen as built from its definition: its elements by id, and the tile.</summary>
    public class EUIDefinition
    {
        readonly Dictionary<string, EUIElement> _itemsById;

        internal EUIDefinition(Dictionary<string, EUIElement> itemsById, EUITile tile)
        {
            _itemsById = itemsById;
            Tile = tile;
        }

        public EUIElement this[string id]
        {
            // An unknown id gives null rather than throwing.
            get { EUIElement item; return _itemsById.TryGetValue(id, out item) ? item : null; }
        }

        public EUITile Tile { get; private set; }
    }

    public class EUIElement
    {
        internal IEUIExtension Extension { get; private set; }

        internal virtual void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            Extension = owner;
        }
    }

    public class EUITile : EUIElement
    {
        readonly EUIProperty<string> _icon = new EUIProperty<string>();
        readonly EUIProperty<string> _status = new EUIProperty<string>();

        /// <summary>
        /// element.Icon = "x" turns "x" into a new EUIProperty and copies only its value into the
        /// existing one, so the host binding survives the assignment.
        /// </summary>
        public EUIProperty<string> Icon { get { return _icon; } set { _icon.Value = value.Value; } }
        public EUIProperty<string> Status { get { return _status; } set { _status.Value = value.Value; } }
    }

    public class EUILayoutItem : EUIElement
    {
        readonly EUIProperty<bool> _visible = new EUIProperty<bool>();

        public EUIProperty<bool> Visible { get { return _visible; } set { _visible.Value = value.Value; } }
    }

    public class EUIControl : EUILayoutItem
    {
        public string Id { get; set; }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            // Controls without an Id are not registered; a later control with the same Id replaces
            // the earlier one in the map.
            if (Id != null)
                itemsById[Id] = this;
        }
    }

    public class EUIEnabledControl : EUIControl
    {
        readonly EUIProperty<bool> _enabled = new EUIProperty<bool>();

        public EUIProperty<bool> Enabled { get { return _enabled; } set { _enabled.Value = value.Value; } }
    }

    public class EUIControlGroup : EUILayoutItem
    {
        public EUILayoutItem[] Controls { get; set; }
    }

    /// <summary>A page of the screen.</summary>
    public class EUILayout : EUIControl
    {
    }

    public class EUISubHeader : EUIControl
    {
        readonly EUIProperty<string> _label = new EUIProperty<string>();

        public EUIProperty<string> Label { get { return _label; } set { _label.Value = value.Value; } }
    }

    public class EUIButton : EUIEnabledControl
    {
        readonly EUIProperty<string> _label = new EUIProperty<string>();
        readonly EUIProperty<string> _icon = new EUIProperty<string>();
        readonly EUIProperty<string> _actionParameters = new EUIProperty<string>();
        readonly EUIProperty<string> _navigationParameters = new EUIProperty<string>();

        /// <summary>
        /// Action is created here and has only a private setter, so one instance lasts for the
        /// button's life and OnCommand handlers stay attached.
        /// </summary>
        public EUIButton()
        {
            Action = new EUIAction();
        }

        public EUIProperty<string> Label { get { return _label; } set { _label.Value = value.Value; } }
        public EUIProperty<string> Icon { get { return _icon; } set { _icon.Value = value.Value; } }
        public EUIAction Action { get; private set; }
        public EUIProperty<string> ActionParameters { get { return _actionParameters; } set { _actionParameters.Value = value.Value; } }
        public EUIProperty<string> NavigationParameters { get { return _navigationParameters; } set { _navigationParameters.Value = value.Value; } }
        public string Navigation { get; set; }
    }

    /// <summary>
    /// The constraints admit value types such as int or double; a plain slider attribute is
    /// converted to T by EUIProperty.bind.
    /// </summary>
    public class EUIToggleSlider<T> : EUIEnabledControl where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
    {
        readonly EUIProperty<string> _label = new EUIProperty<string>();
        readonly EUIProperty<string> _secondaryLabel = new EUIProperty<string>();
        readonly EUIProperty<bool> _toggleValue = new EUIProperty<bool>();
        readonly EUIProperty<T> _sliderValue = new EUIProperty<T>();

        public EUIProperty<string> Label { get { return _label; } set { _label.Value = value.Value; } }
        public EUIProperty<string> SecondaryLabel { get { return _secondaryLabel; } set { _secondaryLabel.Value = value.Value; } }
        public EUIProperty<bool> ToggleValue { get { return _toggleValue; } set { _toggleValue.Value = value.Value; } }
        public EUIProperty<T> SliderValue { get { return _sliderValue; } set { _sliderValue.Value = value.Value; } }
    }
}
