using System;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Delegate for a message that timed out waiting for a response
    /// </summary>
    internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
