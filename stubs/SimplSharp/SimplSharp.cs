// Stand-in for the control processor's runtime (namespace Crestron.SimplSharp): the console, the
// SIMPL+ string type, the Ethernet helper and the settings that point the stand-ins at this machine.
using System;
using System.IO;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// Settings read from the environment: CRESTRON_IP_ADDRESS (default 127.0.0.1), CRESTRON_WEB_PORT
    /// (default 8080) and CRESTRON_FILES_DIR (default ./processor), the local folder that holds the
    /// processor's file system.
    /// </summary>
    public static class StandInSettings
    {
        public static string IpAddress { get { return Get("CRESTRON_IP_ADDRESS", "127.0.0.1"); } }
        public static int WebPort { get { return int.Parse(Get("CRESTRON_WEB_PORT", "8080")); } }
        public static string FilesDir { get { return Path.GetFullPath(Get("CRESTRON_FILES_DIR", "processor")); } }

        /// <summary>Maps a processor path such as /user/x to the local folder.</summary>
        public static string MapPath(string processorPath)
        {
            return Path.Combine(FilesDir, processorPath.TrimStart('/', '\\'));
        }

        static string Get(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    public static class CrestronConsole
    {
        static readonly object _lock = new object();

        public static void PrintLine(string message)
        {
            lock (_lock)
                Console.Out.WriteLine(message);
        }
    }

    public class SimplSharpString
    {
        readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value ?? "";
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_CURRENT_IP_ADDRESS
        }

        /// <summary>
        /// The address this processor's web server answers on; the port is added when it is not 80,
        /// so links built from it open on this machine.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            int port = StandInSettings.WebPort;
            return port == 80 ? StandInSettings.IpAddress : StandInSettings.IpAddress + ":" + port;
        }
    }
}
