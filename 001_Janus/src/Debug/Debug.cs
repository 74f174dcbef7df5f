using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.WebScripting;
using Janus.Comms;
using Janus.Utils;

namespace Janus.Debug
{
    /// <summary>
    /// Named logger writing to the processor console. One level, set with the "debug" console
    /// command, decides what every logger prints; lines can also be copied to a UDP listener set up
    /// through the web route ".../debug?address=a.b.c.d&amp;port=n".
    /// </summary>
    public class Debug
    {
        public static readonly Debug DBG = new Debug("Janus");

        /// <summary>Levels from most to least detail; "off" prints nothing.</summary>
        static readonly string[] LEVELS = { "v", "d", "i", "w", "e", "off" };
        const int MAX_EXCEPTIONS = 10;

        static int _level = 2;
        static readonly Queue<ExceptionLogEntry> _exceptions = new Queue<ExceptionLogEntry>();
        static readonly object _lock = new object();
        static UDPBroadcast _broadcast;
        [ThreadStatic] static bool _broadcasting;

        readonly string _name;

        public Debug(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Names the logger after its owner's type; with withObjectId the owner's id is added, so
        /// several instances can be told apart.
        /// </summary>
        public Debug(object owner, bool withObjectId)
        {
            _name = owner.GetType().FullName + (withObjectId ? "#" + ObjectID(owner) : "");
        }

        public void v(string message) { Print(0, message); }
        public void d(string message) { Print(1, message); }
        public void i(string message) { Print(2, message); }
        public void w(string message) { Print(3, message); }
        public void e(string message) { Print(4, message); }
        public void e(string format, params object[] args) { Print(4, string.Format(format, args)); }

        void Print(int level, string message)
        {
            if (level < _level)
                return;
            string line = string.Format("{0:HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, LEVELS[level].ToUpper(), _name, message);
            CrestronConsole.PrintLine(line);

            UDPBroadcast broadcast = _broadcast;
            // The broadcast socket logs its own sends, which must not be broadcast again.
            if (broadcast != null && !_broadcasting)
            {
                _broadcasting = true;
                try
                {
                    broadcast.SendData(Comms.Comms.BYTE_ENCODING.GetBytes(line + "\r\n"));
                }
                finally
                {
                    _broadcasting = false;
                }
            }
        }

        /// <summary>
        /// Handles the console command whose first word contains "debug": "debug" prints the current
        /// level, "debug v|d|i|w|e|off" sets it.
        /// </summary>
        public static void ConsoleCommand(string[] args)
        {
            if (args.Length > 1 && Array.IndexOf(LEVELS, args[1].ToLower()) >= 0)
            {
                _level = Array.IndexOf(LEVELS, args[1].ToLower());
            }
            else if (args.Length > 1)
            {
                CrestronConsole.PrintLine("usage: debug [" + string.Join("|", LEVELS) + "]");
            }
            CrestronConsole.PrintLine("debug level: " + LEVELS[_level]);
        }

        public static void LogException(Exception ex)
        {
            var entry = new ExceptionLogEntry(ex);
            lock (_lock)
            {
                _exceptions.Enqueue(entry);
                if (_exceptions.Count > MAX_EXCEPTIONS)
                    _exceptions.Dequeue();
            }
            DBG.e(entry.ToString());
        }

        public static string ObjectID(object obj)
        {
            return obj == null ? "null" : RuntimeHelpers.GetHashCode(obj).ToString("X8");
        }

        /// <summary>
        /// Hex of at most max bytes, with the separator between bytes: "AB" with "\x" gives "41\x42".
        /// </summary>
        public static string hexify(byte[] data, uint max, string separator)
        {
            return string.Join(separator, data.Take((int)Math.Min(max, (uint)data.Length)).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Sends a copy of every debug line to the UDP listener at the request's "address" and
        /// "port"; without a usable pair it answers 400 and changes nothing.
        /// </summary>
        public void BroadcastSetupFromContext(HttpCwsContext context)
        {
            var query = new QueryString(context.Request.Url.Query.TrimStart('?'));
            string address = query["address"];
            int port;
            if (!IP.validateIPv4Address(address) || !int.TryParse(query["port"], out port) || port < 1 || port > 65535)
            {
                context.Response.StatusCode = 400;
                context.Response.Write("debug needs ?address=<IPv4 address>&port=<1-65535>", true);
                return;
            }

            var broadcast = new UDPBroadcast();
            broadcast.ConnectTo(address, port);
            UDPBroadcast old;
            lock (_lock)
            {
                old = _broadcast;
                _broadcast = broadcast;
            }
            if (old != null)
                old.Dispose();

            i("debug lines copied to " + address + ":" + port);
            context.Response.StatusCode = 200;
            context.Response.Write("debug lines copied to " + address + ":" + port, true);
        }
    }
}
