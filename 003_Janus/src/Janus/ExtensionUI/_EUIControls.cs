namespace Janus.ExtensionUI
{
    // Controls that a control group may hold. No screen here uses them, so each is only what the
    // XML reader needs, with a plain enabled control behind it.
    public class _EUISegmentedSlider<T> : _EUIEnabledControl where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
    {
        public _EUISegmentedSlider()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIRaiseLowerWithText<T> : _EUIEnabledControl where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
    {
        public _EUIRaiseLowerWithText()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIRadialGauge<T> : _EUIEnabledControl where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
    {
        public _EUIRadialGauge()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUISelectorButton<T> : _EUIEnabledControl where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
    {
        public _EUISelectorButton()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIThermostat<T> : _EUIEnabledControl where T : struct, System.IComparable, System.IComparable<T>, System.IConvertible, System.IEquatable<T>, System.IFormattable
    {
        public _EUIThermostat()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIToggle : _EUIEnabledControl
    {
        public _EUIToggle()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIStatusAndButton : _EUIEnabledControl
    {
        public _EUIStatusAndButton()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIStatusAndNavigation : _EUIEnabledControl
    {
        public _EUIStatusAndNavigation()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIButtonGroup : _EUIEnabledControl
    {
        public _EUIButtonGroup()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUISelectorButtonString : _EUIEnabledControl
    {
        public _EUISelectorButtonString()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIListButton : _EUIEnabledControl
    {
        public _EUIListButton()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIDPad : _EUIEnabledControl
    {
        public _EUIDPad()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUIKeypad : _EUIEnabledControl
    {
        public _EUIKeypad()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUITextEntry : _EUIEnabledControl
    {
        public _EUITextEntry()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUITextDisplay : _EUIEnabledControl
    {
        public _EUITextDisplay()
        {
            _uiObj = new EUIEnabledControl();
        }
    }

    public class _EUICheckbox : _EUIEnabledControl
    {
        public _EUICheckbox()
        {
            _uiObj = new EUIEnabledControl();
        }
    }
}
