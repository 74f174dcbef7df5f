using System.Collections.Generic;
using System.Xml.Serialization;

namespace Janus.ExtensionUI
{
    /// <summary>
    /// Root of a screen definition: the extension's tile and its pages.
    /// </summary>
    [XmlRoot("uidefinition")]
    public class _EUIDefinition : _EUIElement
    {
        [XmlElement("tile")]
        public _EUITile tile;

        [XmlElement("layout")]
        public _EUILayout[] layouts;

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);
            tile.initialise(owner, itemsById);
            tile.uiObj.initialise(owner, itemsById);
            foreach (_EUILayout layout in layouts)
            {
                layout.initialise(owner, itemsById);
                layout.uiObj.initialise(owner, itemsById);
            }
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);
            tile.bind(binder);
            foreach (_EUILayout layout in layouts)
                layout.bind(binder);
        }
    }

    public class _EUITile : _EUIElement
    {
        protected const string ICON_ATTR = "icon";
        protected const string STATUS_ATTR = "status";

        [XmlAttribute(ICON_ATTR)]
        public string icon;
        [XmlAttribute(STATUS_ATTR)]
        public string status;

        public _EUITile()
        {
            _uiObj = new EUITile();
        }

        internal new EUITile uiObj { get { return _uiObj as EUITile; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            uiObj.Icon.bind(uiObj, binder, ICON_ATTR, icon);
            uiObj.Status.bind(uiObj, binder, STATUS_ATTR, status);
        }
    }

    /// <summary>
    /// A page: sub-headers and control groups, initialised and bound in order.
    /// </summary>
    public class _EUILayout : _EUIControl
    {
        [XmlElement("subheader", typeof(_EUISubHeader))]
        [XmlElement("controlgroup", typeof(_EUIControlGroup))]
        public _EUILayoutItem[] items;

        public _EUILayout()
        {
            _uiObj = new EUILayout();
        }

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);

            foreach (_EUILayoutItem item in items ?? new _EUILayoutItem[0])
            {
                item.initialise(owner, itemsById);
                item.uiObj.initialise(owner, itemsById);
            }
        }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            foreach (_EUILayoutItem item in items ?? new _EUILayoutItem[0])
                item.bind(binder);
        }
    }

    public class _EUISubHeader : _EUIControl
    {
        protected const string LABEL_ATTR = "label";

        [XmlAttribute(LABEL_ATTR)]
        public string label;

        public _EUISubHeader()
        {
            _uiObj = new EUISubHeader();
        }

        internal new EUISubHeader uiObj { get { return _uiObj as EUISubHeader; } }

        internal override void bind(_IEUIBinder binder)
        {
            base.bind(binder);

            uiObj.Label.bind(uiObj, binder, LABEL_ATTR, label);
        }
    }
}
