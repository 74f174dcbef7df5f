using System.Threading;
using Janus.Debug;

namespace Janus.Timer 
{
    /// <summary>
    /// Given the timer that fired, so one callback can serve several timers.
    /// </summary>
    public delegate void TimerCallback(AsyncTimer firedBy);

}
