using System;
using System.Collections.Generic;

namespace Janus
{
  namespace Crestron
  {
    namespace Liberty
    {
      namespace IPEX6000
      {
        /// <summary>
        /// Event carrying any number of strings and UInt16 values.
        /// </summary>
        public class SimplPlusEvent : EventArgs
        {
          // variable length strings and integers
          public List<string> Strings = new List<string>();
          /// <summary>
          /// Both lists start empty, so a constructor that sets only one leaves the other empty,
          /// not null. A null argument would make the Expect checks throw.
          /// </summary>
          public List<UInt16> Integers = new List<UInt16>();

          /// <summary>
          /// Constructor with strings
          /// </summary>
          /// <param name="strings">List of strings</param>
          public SimplPlusEvent(List<string> strings)
          {
            Strings = strings;
          }

          /// <summary>
          /// Constructor with integers
          /// </summary>
          /// <param name="integers">List of UInt16 integers</param>
          public SimplPlusEvent(List<UInt16> integers)
          {
            Integers = integers;
          }

          /// <summary>
          /// Constructor with both strings and integers
          /// </summary>
          /// <param name="strings">List of strings</param>
          /// <param name="integers">List of UInt16 integers</param>
          public SimplPlusEvent(List<string> strings, List<UInt16> integers)
          {
            Strings = strings;
            Integers = integers;
          }

          /// <summary>
          /// Requires an exact count, not a minimum, so an extra value fails the check.
          /// </summary>
          public bool ExpectIntegers(UInt16 noIntegers)
          {
            return Integers.Count == noIntegers;
          }

          public bool ExpectStrings(UInt16 noStrings)
          {
            return Strings.Count == noStrings;
          }
        }
      }
    }
  }
}
