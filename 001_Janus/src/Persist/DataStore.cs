/*
 * Loads a JSON object of string pairs from the named file when it is constructed, then serves
 * GetString and SetString from that dictionary in memory. On Dispose it writes the whole
 * dictionary back, but only if a value was set since loading or since the last write.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;

namespace Janus.Persist
{
    /// <summary>
    /// Named string values kept in the processor's file /user/JanusData/&lt;name&gt;.json, so they
    /// survive a restart. Values set are written when the store is disposed.
    /// </summary>
    public class DataStore : IDisposable
    {
        /// <summary>
        /// Every store shares this lock, so the file reads and writes of two stores never overlap.
        /// </summary>
        static readonly object _lock = new object();

        readonly string _path;
        readonly Dictionary<string, string> _values;
        bool _changed;

        public DataStore(string name)
        {
            _path = "/user/JanusData/" + name + ".json";
            lock (_lock)
                _values = File.Exists(_path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadToEnd(_path, Encoding.UTF8))
                    : new Dictionary<string, string>();
        }

        public bool GetString(string key, out string value)
        {
            return _values.TryGetValue(key, out value);
        }

        public void SetString(string key, string value)
        {
            _values[key] = value;
            _changed = true;
        }

        public void Dispose()
        {
            // A store that was only read from leaves its file untouched.
            if (!_changed)
                return;
            lock (_lock)
                File.WriteAllText(_path, JsonConvert.SerializeObject(_values), Encoding.UTF8);
            _changed = false;
        }
    }
}
