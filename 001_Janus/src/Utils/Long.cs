/*
 * Parses a string to a long, returning null instead of throwing.
 */
using System;
using System.Text.RegularExpressions;

using Janus.Debug;

namespace Janus.Utils
{
    class Long
    {
        public static long? ParseOrNull(string value)
        {
            if (value != null)
            {
                Regex pattern = new Regex("^-?\\d+$");
                var matches = pattern.Matches(value);
                // Only an optional minus sign followed by digits passes; text that still fails,
                // such as a value beyond the long range, is logged and gives null.
                if (matches.Count == 1)
                {
                    try {
                        return long.Parse(value);
                    } catch(Exception ex) {
                        Debug.Debug.LogException(ex);
                    }
                }
            }
            return null;
        }
    }
}
