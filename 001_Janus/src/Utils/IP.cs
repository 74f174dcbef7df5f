using System;
using System.Text.RegularExpressions;
namespace Janus.Utils {
    public class IP {
        /// <summary>
        /// Matches a plain dotted quad with one to three digits per part; the 0..255 range check is
        /// done by the callers.
        /// </summary>
        private static readonly Regex IPV4_ADDRESS_PATTERN = new Regex("^(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})$");
        private static readonly string HEXPAIR = "[0-9a-fA-F]{2}";
        private static readonly Regex HEXPAIR_PATTERN = new Regex(HEXPAIR);
        private static readonly Regex NOT_HEXCHAR = new Regex("[^0-9a-fA-F]");

        /// <summary>
        /// Determine if an address, which should be a String representation of a IPv4 network node address,
        /// is a valid IPv4 address (but not whether it is a valid routable or usable address)
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static bool validateIPv4Address(string address) {
            // A null address is invalid; parts such as 999 pass the pattern but fail the range
            // check.
            bool isValid = address != null;

            if (isValid) {
                Match m = IPV4_ADDRESS_PATTERN.Match(address);

                if (!m.Success) {
                    isValid = false;
                } else {
                    // The loop stops at the first octet that is out of range.
                    for (int i = 1; isValid && i <= 4; i++) {
                        int octet = Int32.Parse(m.Groups[i].Value);
                        isValid = octet >= 0 && octet <= 255;
                    }
                }
            }

            return isValid;
        }
        public static bool validateMacAddress(string macAddress) {
            // The default separator is an optional dash or colon, so 001122334455,
            // 00-11-22-33-44-55 and 00:11:22:33:44:55 are all accepted.
            return validateMacAddress(macAddress, "[-:]?");
        }
        
        /// <summary>
        /// Validates a MAC address is valid according to IEEE EUI-48 format and separator given 
        /// the regex input. This is not intended to verify whether the MAC is assigned or otherwise usable.
        /// It only checks that the characters are hex where they should be and that they are placed in the
        /// correct position. Lowercase and uppercase hex are both valid.
        /// </summary>
        /// <param name="macAddress"></param>
        /// <param name="sep"></param>
        /// <returns></returns>
        public static bool validateMacAddress(string macAddress, string sep) {
            // sep is inserted as a regular expression, so a caller passing a literal character
            // that has meaning in regex must escape it.
            string formatPairsWithSep = HEXPAIR + sep;
            Regex pattern =
                new Regex("^" + formatPairsWithSep + formatPairsWithSep + formatPairsWithSep + formatPairsWithSep + formatPairsWithSep +
                    HEXPAIR + "$");
            return macAddress != null && pattern.IsMatch(macAddress);
        }

        /// <summary>
        /// Strip all non hex characters and, where exactly 12 remain, return them in uppercase
        /// as colon separated pairs.
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns>A normalised MAC address, otherwise the original string where the cleaned
        /// MAC doesn't contain 12 characters!</returns>
        public static string normaliseMacAddress(string macAddress) {
            string cleanMac = null;
            if (macAddress != null) {
                cleanMac = NOT_HEXCHAR.Replace(macAddress, "");
                if (cleanMac.Length == 12) {
                    // Adds a colon after every hex pair and trims the trailing one, for example
                    // aabbccddeeff becomes AA:BB:CC:DD:EE:FF.
                    macAddress = HEXPAIR_PATTERN.Replace(cleanMac.ToUpper(), "$&:").TrimEnd(
                        new char[] { ':' });
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Validate a net mask
        /// </summary>
        /// <param name="netMask"></param>
        /// <returns></returns>
        public static bool validateNetMask(string netMask) {
            bool isValid = netMask != null;

            if (isValid) {
                Match m;

                m = IPV4_ADDRESS_PATTERN.Match(netMask);

                // a flag to indicate whether an octet below 255 has been seen yet
                bool belowTwoFiftyFive = false;

                if (!m.Success) {
                    isValid = false;
                } else {
                    for (int i = 1; isValid && i <= 4; i++) {
                        int octet = Int32.Parse(m.Groups[i].Value);

                        // check if we already moved below 255. Then every octet for the rest of
                        // the way should be 0
                        if (belowTwoFiftyFive && octet != 0) {
                            isValid = false;
                        }

                        // if 255, continue
                        // if less, check this...
                        else if (octet != 255) {
                            belowTwoFiftyFive = true;

                            // these are all the valid octets for an IPV4 mask
                            isValid = octet == 254 ||  // binary 11111110
                                      octet == 252 ||  // binary 11111100
                                      octet == 248 ||  // binary 11111000
                                      octet == 240 ||  // binary 11110000
                                      octet == 224 ||  // binary 11100000
                                      octet == 192 ||  // binary 11000000
                                      octet == 128 ||  // binary 10000000
                                      octet == 0;      // binary 00000000
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// returns the default subnet for a specific address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string defaultSubnet(string address) {
            string subnet = null;

            if (address != null) {
                Match m;

                m = IPV4_ADDRESS_PATTERN.Match(address);
                if (m.Success) {
                    // Uses the legacy classful rule: a first octet of 192 or more gives /24, 128
                    // or more gives /16, and anything lower gives /8. Returns null for a null or
                    // malformed address.
                    int firstOctet = Int32.Parse(m.Groups[1].Captures[0].Value);

                    if (firstOctet >= 192) {
                        subnet = "255.255.255.0";
                    } else if (firstOctet >= 128) {
                        subnet = "255.255.0.0";
                    } else {
                        subnet = "255.0.0.0";
                    }
                }
            }

            return subnet;
        }
    }
}
