using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

// The Arrangers and the debug level are process-wide, so the tests of a project run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Support
    {
        /// <summary>Points the processor stand-ins at a folder and a web port of this test run.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("CRESTRON_FILES_DIR", Path.Combine(Path.GetTempPath(), "janus-tests-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("CRESTRON_WEB_PORT", FreePort().ToString());
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A GET to the processor's web server; the path starts after the host.</summary>
        public static (int status, string body) Get(string path)
        {
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var response = client.GetAsync("http://127.0.0.1:" + Environment.GetEnvironmentVariable("CRESTRON_WEB_PORT") + path).Result;
                return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>What the console printed while the action ran; the debug level is set back to i.</summary>
        public static string Console(Action action)
        {
            TextWriter console = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
                Janus.Debug.Debug.ConsoleCommand(new[] { "debug", "i" });
            }
            return output.ToString();
        }

        /// <summary>Puts the settings page into a driver folder on the processor, as the host does.</summary>
        public static void InstallPage(string driverFolder)
        {
            string folder = Crestron.SimplSharp.StandInSettings.MapPath(driverFolder + "/webview");
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "webview", "index.html"), Path.Combine(folder, "index.html"), true);
        }

        /// <summary>
        /// Gives a switcher driver its extenders as the host does from the driver's definition, and
        /// records what arrives on their COM ports and their volume and mute.
        /// </summary>
        public static void AddExtenders(AAudioVideoSwitcher driver, int count, Recorder seen)
        {
            for (int i = 1; i <= count; i++)
            {
                driver.Extenders.Add(Extender("INPUT#" + i, seen, new AudioVideoExtenderComPort("COMM_IN#" + i)));
                driver.Extenders.Add(Extender("OUTPUT#" + i, seen, new AudioVideoExtenderComPort("COMM_OUT#" + i), new AudioVideoExtenderCecPort("cecOutput" + i)));
            }
        }

        static AudioVideoExtender Extender(string id, Recorder seen, params AudioVideoExtenderPort[] ports)
        {
            var extender = new AudioVideoExtender(id);
            extender.Ports.AddRange(ports);
            foreach (var port in ports.OfType<AudioVideoExtenderComPort>())
                port.IncomingData += (p, data) => seen.Add(p.Id + " got " + data);
            return extender;
        }

        public static AudioVideoExtenderPort Port(this AAudioVideoSwitcher driver, string id)
        {
            return driver.Extenders.SelectMany(e => e.Ports).First(p => p.Id == id);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>What a test has seen arrive, one line a report.</summary>
    public class Recorder
    {
        readonly List<string> _seen = new List<string>();

        public void Add(string report)
        {
            lock (_seen)
                _seen.Add(report);
        }

        public bool Has(string report)
        {
            lock (_seen)
                return _seen.Contains(report);
        }

        public bool WaitFor(string report, int milliseconds = 3000)
        {
            return Support.WaitFor(() => Has(report), milliseconds);
        }
    }

    static class BoxExtensions
    {
        /// <summary>Whether the box got the line, waiting for it a while.</summary>
        public static bool Got(this ControllerBox box, string line, int milliseconds = 3000)
        {
            return Support.WaitFor(() => { lock (box.Received) return box.Received.Contains(line); }, milliseconds);
        }
    }

    /// <summary>A line peer in the controller's place: the test reads what it gets and sends what it wants.</summary>
    class LinePeer : IDisposable
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        TcpClient _client;
        readonly StringBuilder _pending = new StringBuilder();

        public LinePeer()
        {
            _listener.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Accept(int milliseconds = 5000)
        {
            var accept = _listener.AcceptTcpClientAsync();
            if (!accept.Wait(milliseconds))
                throw new TimeoutException("no connection");
            _client = accept.Result;
            _pending.Clear();
        }

        public void Send(string line)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(line + "\r");
            _client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>The next line received, or null when none came in time.</summary>
        public string ReadLine(int milliseconds = 3000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            var buffer = new byte[1];
            while (true)
            {
                string text = _pending.ToString();
                int end = text.IndexOf('\r');
                if (end >= 0)
                {
                    _pending.Remove(0, end + 1);
                    return text.Substring(0, end);
                }
                int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                    return null;
                _client.ReceiveTimeout = left;
                try
                {
                    if (_client.GetStream().Read(buffer, 0, 1) == 0)
                        return null;
                }
                catch (IOException)
                {
                    return null;
                }
                _pending.Append((char)buffer[0]);
            }
        }

        public void Drop()
        {
            _client.Close();
        }

        public void Dispose()
        {
            if (_client != null)
                _client.Close();
            _listener.Stop();
        }
    }
}
