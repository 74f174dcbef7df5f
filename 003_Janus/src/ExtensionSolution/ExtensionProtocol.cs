/*
 * Protocol for a driver with no device traffic of its own: connection changes and received data
 * are ignored, and each user-attribute setting is turned into a UserAttributeChanged event.
 */
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Janus.Crestron.Liberty.IPEX6000;

namespace ExtensionSolution
{
    public class ExtensionProtocol : ABaseDriverProtocol
    {

        /// <summary>
        /// Extension subscribes to this in Initialize to learn preset names, preset commands and
        /// Support console commands.
        /// </summary>
        public event EventHandler<UserAttributesEventArgs> UserAttributeChanged;
        public ExtensionProtocol(ISerialTransport transport, byte id) : base(transport, id)
        {
        }

        protected override void ConnectionChangedEvent(bool connection)
        {
        }

        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {

            // The value goes in the field that matches this overload's type, string here; the
            // other value fields are not set.
            UserAttributesEventArgs e = new UserAttributesEventArgs();
            e.attributeId = attributeId;
            e.stringAttributeValue = attributeValue;

            UserAttributeChanged(this, e);


        }

        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {
            UserAttributesEventArgs e = new UserAttributesEventArgs();
            e.attributeId = attributeId;
            e.boolAttributeValue = attributeValue;

            UserAttributeChanged(this, e);
        }

        public override void SetUserAttribute(string attributeId, ushort attributeValue)
        {
            UserAttributesEventArgs e = new UserAttributesEventArgs();
            e.attributeId = attributeId;
            e.intAttributeValue = attributeValue;
            UserAttributeChanged(this, e);
        }
    }
}
