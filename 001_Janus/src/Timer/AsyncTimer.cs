using System;
using System.Threading;
using Janus.Debug;

namespace Janus.Timer
{
    /// <summary>
    /// Given the timer that fired, so one callback can serve several timers.
    /// </summary>
    public delegate void TimerCallback(AsyncTimer firedBy);

    /// <summary>
    /// A named one-shot timer that calls Callback once, CreateTimer's time after it was set.
    /// </summary>
    public class AsyncTimer : IDisposable
    {
        static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(AsyncTimer).FullName);

        readonly string _name;
        System.Threading.Timer _timer;

        public AsyncTimer(string name)
        {
            _name = name;
        }

        public TimerCallback Callback { get; set; }

        public void CreateTimer(int milliseconds)
        {
            Stop();
            // This constructor hands the timer itself to fire as its state.
            var timer = new System.Threading.Timer(fire);
            _timer = timer;
            timer.Change(milliseconds, Timeout.Infinite);
        }

        void fire(object timer)
        {
            var callback = Callback;
            // A timer stopped or set again after it fired is not reported.
            if (timer != _timer || callback == null)
                return;
            try
            {
                callback(this);
            }
            catch (Exception ex)
            {
                DBG.e("timer " + _name + " callback failed: " + ex);
                Janus.Debug.Debug.LogException(ex);
            }
        }

        public void Stop()
        {
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
