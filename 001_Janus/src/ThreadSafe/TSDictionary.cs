using System;
using System.Collections.Generic;
using System.Threading;

namespace Janus.ThreadSafe
{
    /// <summary>
    /// A dictionary shared between threads: a writer holds Acquire() in a using block. It
    /// serialises to and from JSON as a plain object.
    /// </summary>
    public class TSDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        readonly object _lock = new object();

        public IDisposable Acquire()
        {
            Monitor.Enter(_lock);
            return new Releaser(_lock);
        }

        class Releaser : IDisposable
        {
            object _lock;

            public Releaser(object lockObject)
            {
                _lock = lockObject;
            }

            public void Dispose()
            {
                if (_lock != null)
                    Monitor.Exit(_lock);
                _lock = null;
            }
        }
    }
}
