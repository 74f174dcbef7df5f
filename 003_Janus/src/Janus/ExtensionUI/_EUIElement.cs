/*
 * Describes extension user-interface elements as classes that XmlSerializer fills from markup,
 * each wrapping a runtime EUI object created in the concrete class's constructor. Two passes walk
 * the tree: initialise copies plain values such as ids and navigation targets and assembles child
 * arrays, and bind attaches each attribute string to the matching runtime property through the
 * binder. Every override calls its base first, so inherited settings are applied before a
 * subclass's own. A control group picks the wrapper class for each child from its element name,
 * and a type suffix selects the generic value type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// Root wrapper: it keeps the runtime object in _uiObj, and each subclass hides uiObj with a
    /// property cast to its narrower runtime type, which gives null if _uiObj holds another type.
    /// </summary>
    public class _EUIElement
    {
        protected readonly Janus.Debug.Debug DBG;

        public _EUIElement()
        {
            // Each wrapper instance gets its own Debug logger, built from the instance itself.
            DBG = new Janus.Debug.Debug(this, true);
        }

        /// <summary>
        /// Assigned in the constructors of concrete subclasses such as _EUIButton; it stays null
        /// for a class whose constructor sets nothing.
        /// </summary>
        protected EUIElement _uiObj;
        public EUIElement uiObj { get { return _uiObj; } }

        /// <summary>
        /// Plain-value pass: the base does nothing, and overrides call it first, then copy values
        /// that need no binding onto the runtime object.
        /// </summary>
        internal virtual void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
        }

        /// <summary>
        /// If the runtime object can hold classes, it receives the binder's class collection;
        /// because overrides call base.bind first, this happens before any attribute of the element
        /// is bound.
        /// </summary>
        internal virtual void bind(_IEUIBinder binder)
        {
            if (_uiObj is IEUIClassHolder)
            {
                ((IEUIClassHolder)_uiObj).knownClasses = binder.Classes;
            }
        }
    }

    public class _EUILayoutItem : _EUIElement
    {
        /// <summary>
        /// One constant serves as both the XML attribute name and the name handed to bind, so the
        /// two cannot drift apart.
        /// </summary>
        protected const string VISIBLE_ATTR = "visible";

        [XmlAttribute(VISIBLE_ATTR)]
        public string visible;

        internal new EUILayoutItem uiObj { get { return _uiObj as EUILayoutItem; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            // Hands the raw attribute text, its attribute name, the owning runtime object and the
            // binder to the Visible property; a missing attribute arrives as null.
            uiObj.Visible.bind(uiObj, binder, VISIBLE_ATTR, visible);
        }
    }

    public class _EUIControl : _EUILayoutItem
    {
        /// <summary>
        /// Read from the id attribute and copied as plain text in initialise rather than bound
        /// through the binder.
        /// </summary>
        [XmlAttribute]
        public string id;

        internal new EUIControl uiObj { get { return _uiObj as EUIControl; } }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            uiObj.Id = id;
        }
    }

    public class _EUIEnabledControl : _EUIControl
    {
        protected const string ENABLED_ATTR = "enabled";

        [XmlAttribute(ENABLED_ATTR)]
        public string enabled;

        internal new EUIEnabledControl uiObj { get { return _uiObj as EUIEnabledControl; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            // Bound the same way as visible, after the inherited visible binding.
            uiObj.Enabled.bind(uiObj, binder, ENABLED_ATTR, enabled);
        }
    }

    /// <summary>
    /// The constraints limit T to primitive-like value types; the control group uses it with short,
    /// int, long, ushort, uint, ulong, float and double.
    /// </summary>
    public class _EUIToggleSlider<T> : _EUIEnabledControl where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
    {

        protected const string LABEL_ATTR = "label";
        protected const string SECONDARYLABEL_ATTR = "secondarylabel";
        protected const string TOGGLEVALUE_ATTR = "togglevalue";
        protected const string SLIDERVALUE_ATTR = "slidervalue";

        [XmlAttribute(LABEL_ATTR)]
        public string label;
        [XmlAttribute(SECONDARYLABEL_ATTR)]
        public string secondarylabel;
        [XmlAttribute(TOGGLEVALUE_ATTR)]
        public string togglevalue;
        [XmlAttribute(SLIDERVALUE_ATTR)]
        public string slidervalue;

        public _EUIToggleSlider()
        {
            // Creates the runtime object with the same T, so the hiding uiObj cast below succeeds.
            _uiObj = new EUIToggleSlider<T>();
        }

        internal new EUIToggleSlider<T> uiObj { get { return _uiObj as EUIToggleSlider<T>; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            // The four value attributes are bound in turn after the inherited visible and enabled
            // bindings.
            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.SecondaryLabel.bind(uiObj, binder, SECONDARYLABEL_ATTR, secondarylabel);
            uiObj.ToggleValue.bind(uiObj, binder, TOGGLEVALUE_ATTR, togglevalue);
            uiObj.SliderValue.bind(uiObj, binder, SLIDERVALUE_ATTR, slidervalue);
        }
    }

    public class _EUIControlGroup : _EUILayoutItem
    {
        // Element choices that are valid child elements for this element
        [XmlIgnore]
        public GroupControlChoice[] _controlChoices;
        /// <summary>
        /// XmlChoiceIdentifier matches these member names against the element names below, so each
        /// must be spelled exactly as its XmlElement name; IncludeInSchema = false keeps the enum
        /// out of generated schemas.
        /// </summary>
        [XmlType(IncludeInSchema = false)]
        public enum GroupControlChoice
        {
            None,
            segmentedslider_short,
            segmentedslider_int,
            segmentedslider_long,
            segmentedslider_ushort,
            segmentedslider_uint,
            segmentedslider_ulong,
            segmentedslider_float,
            segmentedslider_double,
            segmentedslider,
            toggle,
            statusandbutton,
            statusandnavigation,
            toggleslider_short,
            toggleslider_int,
            toggleslider_long,
            toggleslider_ushort,
            toggleslider_uint,
            toggleslider_ulong,
            toggleslider_float,
            toggleslider_double,
            toggleslider,
            raiselowerwithtext_short,
            raiselowerwithtext_int,
            raiselowerwithtext_long,
            raiselowerwithtext_ushort,
            raiselowerwithtext_uint,
            raiselowerwithtext_ulong,
            raiselowerwithtext_float,
            raiselowerwithtext_double,
            raiselowerwithtext,
            radialgauge_short,
            radialgauge_int,
            radialgauge_long,
            radialgauge_ushort,
            radialgauge_uint,
            radialgauge_ulong,
            radialgauge_float,
            radialgauge_double,
            radialgauge,
            buttongroup,
            button,
            selectorbutton_short,
            selectorbutton_int,
            selectorbutton_long,
            selectorbutton_ushort,
            selectorbutton_uint,
            selectorbutton_ulong,
            selectorbutton_float,
            selectorbutton_double,
            selectorbutton_string,
            selectorbutton,
            listbutton,
            dpad,
            keypad,
            thermostat_short,
            thermostat_int,
            thermostat_long,
            thermostat_ushort,
            thermostat_uint,
            thermostat_ulong,
            thermostat_float,
            thermostat_double,
            thermostat,
            textentry,
            textdisplay,
            checkbox
        };

        /// <summary>
        /// The element name chooses the wrapper class and its type argument: toggleslider_float
        /// yields _EUIToggleSlider&lt;float&gt;, while an unsuffixed toggleslider falls back to
        /// _EUIToggleSlider&lt;int&gt;, and an unsuffixed selectorbutton maps to the string
        /// variant.
        /// </summary>
        [XmlElement("segmentedslider_short", typeof(_EUISegmentedSlider<short>))]
        [XmlElement("segmentedslider_int", typeof(_EUISegmentedSlider<int>))]
        [XmlElement("segmentedslider_long", typeof(_EUISegmentedSlider<long>))]
        [XmlElement("segmentedslider_ushort", typeof(_EUISegmentedSlider<ushort>))]
        [XmlElement("segmentedslider_uint", typeof(_EUISegmentedSlider<uint>))]
        [XmlElement("segmentedslider_ulong", typeof(_EUISegmentedSlider<ulong>))]
        [XmlElement("segmentedslider_float", typeof(_EUISegmentedSlider<float>))]
        [XmlElement("segmentedslider_double", typeof(_EUISegmentedSlider<double>))]
        [XmlElement("segmentedslider", typeof(_EUISegmentedSlider<int>))]

        [XmlElement("toggle", typeof(_EUIToggle))]
        [XmlElement("statusandbutton", typeof(_EUIStatusAndButton))]
        [XmlElement("statusandnavigation", typeof(_EUIStatusAndNavigation))]

        [XmlElement("toggleslider_short", typeof(_EUIToggleSlider<short>))]
        [XmlElement("toggleslider_int", typeof(_EUIToggleSlider<int>))]
        [XmlElement("toggleslider_long", typeof(_EUIToggleSlider<long>))]
        [XmlElement("toggleslider_ushort", typeof(_EUIToggleSlider<ushort>))]
        [XmlElement("toggleslider_uint", typeof(_EUIToggleSlider<uint>))]
        [XmlElement("toggleslider_ulong", typeof(_EUIToggleSlider<ulong>))]
        [XmlElement("toggleslider_float", typeof(_EUIToggleSlider<float>))]
        [XmlElement("toggleslider_double", typeof(_EUIToggleSlider<double>))]
        [XmlElement("toggleslider", typeof(_EUIToggleSlider<int>))]

        [XmlElement("raiselowerwithtext_short", typeof(_EUIRaiseLowerWithText<short>))]
        [XmlElement("raiselowerwithtext_int", typeof(_EUIRaiseLowerWithText<int>))]
        [XmlElement("raiselowerwithtext_long", typeof(_EUIRaiseLowerWithText<long>))]
        [XmlElement("raiselowerwithtext_ushort", typeof(_EUIRaiseLowerWithText<ushort>))]
        [XmlElement("raiselowerwithtext_uint", typeof(_EUIRaiseLowerWithText<uint>))]
        [XmlElement("raiselowerwithtext_ulong", typeof(_EUIRaiseLowerWithText<ulong>))]
        [XmlElement("raiselowerwithtext_float", typeof(_EUIRaiseLowerWithText<float>))]
        [XmlElement("raiselowerwithtext_double", typeof(_EUIRaiseLowerWithText<double>))]
        [XmlElement("raiselowerwithtext", typeof(_EUIRaiseLowerWithText<int>))]

        [XmlElement("radialgauge_short", typeof(_EUIRadialGauge<short>))]
        [XmlElement("radialgauge_int", typeof(_EUIRadialGauge<int>))]
        [XmlElement("radialgauge_long", typeof(_EUIRadialGauge<long>))]
        [XmlElement("radialgauge_ushort", typeof(_EUIRadialGauge<ushort>))]
        [XmlElement("radialgauge_uint", typeof(_EUIRadialGauge<uint>))]
        [XmlElement("radialgauge_ulong", typeof(_EUIRadialGauge<ulong>))]
        [XmlElement("radialgauge_float", typeof(_EUIRadialGauge<float>))]
        [XmlElement("radialgauge_double", typeof(_EUIRadialGauge<double>))]
        [XmlElement("radialgauge", typeof(_EUIRadialGauge<int>))]

        [XmlElement("buttongroup", typeof(_EUIButtonGroup))]
        [XmlElement("button", typeof(_EUIButton))]

        [XmlElement("selectorbutton_short", typeof(_EUISelectorButton<short>))]
        [XmlElement("selectorbutton_int", typeof(_EUISelectorButton<int>))]
        [XmlElement("selectorbutton_long", typeof(_EUISelectorButton<long>))]
        [XmlElement("selectorbutton_ushort", typeof(_EUISelectorButton<ushort>))]
        [XmlElement("selectorbutton_uint", typeof(_EUISelectorButton<uint>))]
        [XmlElement("selectorbutton_ulong", typeof(_EUISelectorButton<ulong>))]
        [XmlElement("selectorbutton_float", typeof(_EUISelectorButton<float>))]
        [XmlElement("selectorbutton_double", typeof(_EUISelectorButton<double>))]
        [XmlElement("selectorbutton_string", typeof(_EUISelectorButtonString))]
        // Provided for legacy support
        [XmlElement("selectorbutton", typeof(_EUISelectorButtonString))]
        [XmlElement("listbutton", typeof(_EUIListButton))]

        [XmlElement("dpad", typeof(_EUIDPad))]
        [XmlElement("keypad", typeof(_EUIKeypad))]

        [XmlElement("thermostat_short", typeof(_EUIThermostat<short>))]
        [XmlElement("thermostat_int", typeof(_EUIThermostat<int>))]
        [XmlElement("thermostat_long", typeof(_EUIThermostat<long>))]
        [XmlElement("thermostat_ushort", typeof(_EUIThermostat<ushort>))]
        [XmlElement("thermostat_uint", typeof(_EUIThermostat<uint>))]
        [XmlElement("thermostat_ulong", typeof(_EUIThermostat<ulong>))]
        [XmlElement("thermostat_float", typeof(_EUIThermostat<float>))]
        [XmlElement("thermostat_double", typeof(_EUIThermostat<double>))]
        [XmlElement("thermostat", typeof(_EUIThermostat<int>))]

        [XmlElement("textentry", typeof(_EUITextEntry))]
        [XmlElement("textdisplay", typeof(_EUITextDisplay))]

        [XmlElement("checkbox", typeof(_EUICheckbox))]
        [XmlChoiceIdentifier("_controlChoices")]
        public _EUILayoutItem[] controls;

        public _EUIControlGroup()
        {
            // Created here so the children's runtime controls can be attached to it during
            // initialise.
            _uiObj = new EUIControlGroup();
        }

        internal new EUIControlGroup uiObj { get { return _uiObj as EUIControlGroup; } }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);

            // A group with no child elements leaves controls null, and the runtime Controls is
            // then left unassigned.
            if (controls != null)
            {
                // Builds a runtime array parallel to controls, so a group holding a button and
                // then a toggle yields a two-element array in that same order.
                EUILayoutItem[] controlUIs = new EUILayoutItem[controls.Length];

                for (int i = 0; i < controls.Length; i++)
                {
                    // The child's runtime object is taken first, then the wrapper initialises it,
                    // and last the runtime object initialises itself with the same owner and
                    // lookup table.
                    controlUIs[i] = controls[i].uiObj;
                    controls[i].initialise(owner, itemsById);
                    controlUIs[i].initialise(owner, itemsById);
                }

                // Assigned only after every child is initialised, so the group receives a fully
                // built array.
                uiObj.Controls = controlUIs;
            }
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            if (controls != null)
            {
                // Children are bound after the group's own visible attribute, in markup order.
                foreach (_EUILayoutItem control in controls)
                {
                    control.bind(binder);
                }
            }
        }
    }

    /// <summary>
    /// Button wrapper: its label, icon, action and parameter attributes are bound, while navigation
    /// is copied during initialise.
    /// </summary>
    public class _EUIButton : _EUIEnabledControl
    {
        protected const string LABEL_ATTR = "label";
        protected const string ICON_ATTR = "icon";
        protected const string ACTIONPARAMETERS_ATTR = "actionparameters";
        protected const string NAVIGATIONPARAMETERS_ATTR = "navigationparameters";

        [XmlAttribute(LABEL_ATTR)]
        public string label;
        [XmlAttribute(ICON_ATTR)]
        public string icon;
        /// <summary>
        /// action has no attribute-name constant; it is bound through an overload that takes no
        /// name.
        /// </summary>
        [XmlAttribute]
        public string action;
        [XmlAttribute(ACTIONPARAMETERS_ATTR)]
        public string actionparameters;
        [XmlAttribute]
        public string navigation;
        [XmlAttribute(NAVIGATIONPARAMETERS_ATTR)]
        public string navigationparameters;

        public _EUIButton()
        {
            _uiObj = new EUIButton();
        }

        internal new EUIButton uiObj { get { return _uiObj as EUIButton; } }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);

            // The navigation target is copied as plain text, not bound.
            uiObj.Navigation = navigation;
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
            uiObj.Icon.bind(uiObj, binder, ICON_ATTR, icon);
            uiObj.Action.bind(uiObj, binder, action);

            uiObj.ActionParameters.bind(uiObj, binder, ACTIONPARAMETERS_ATTR, actionparameters);
            uiObj.NavigationParameters.bind(uiObj, binder, NAVIGATIONPARAMETERS_ATTR, navigationparameters);
        }
    }
}
