/*
 * Event payload naming one attribute by attributeId, with separate string, bool and UInt16 slots
 * for its value.
 */
using System;

namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000
      {
        public class UserAttributesEventArgs: EventArgs
        {
          public string attributeId {get; set;}
          public string stringAttributeValue {get; set;}
          public bool boolAttributeValue {get; set;}
          public UInt16 intAttributeValue {get; set;}

          /// <summary>
          /// All slots start at their defaults: null strings, false and 0.
          /// </summary>
          public UserAttributesEventArgs() {}
        }
      }
    }
  }
}
