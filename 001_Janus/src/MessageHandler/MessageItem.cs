/*
 * Describes a message waiting to be sent: its payload, tag, position in a block, timeout, retry
 * count, priority and response handler. Every shorter constructor funnels into the seven-argument
 * one, filling gaps with tag null, position NONE, timeout -1, handler null, retries -1 and
 * priority 0. Clone and the copy constructor share the same payload and handler references but
 * reset the priority to 0 and start with no queue time. markAsQueued stamps the moment of
 * queueing, and getQueueAge reports whole seconds since then.
 */
using System;
using System.Collections.Generic;

using Janus.Comms;


namespace Janus.MessageHandler
{
    /// <summary>
    /// Position of a message within a block of tagged messages
    /// </summary>
    public enum BlockTagsType
    {
        SINGLE = 0,
        BLOCKSTART = 1,
        BLOCKEND = 2,
        INBLOCK = 3,
        NONE = 4,
    }

    /// <summary>
    /// A message queued for sending, with its tag, timeout, retries and response handling
    /// </summary>
    public class MessageItem : ICloneable
    {
        public bool InhibitTimer;

        public object Message { get; set; }
        public string Tag { get; set; }
        public int Timeout { get; set; }
        public BlockTagsType TagBlock { get; set; }
        /// <summary>
        /// Any object may be stored; ResponseExpectedWithFunction reads it back only when it is the
        /// pattern-to-action map.
        /// </summary>
        public object ResponseHandler { get; set; }

        /// <summary>
        /// Map of response patterns to the functions that handle them
        /// </summary>
        public Dictionary<string, Action<string>> ResponseExpectedWithFunction
        {
            // Yields null when the stored handler is of another type, since the cast uses as.
            get { return ResponseHandler as Dictionary<string, Action<string>>; }
            set { ResponseHandler = value; }
        }

        public int Priority { get; set; }

        /// <summary>
        /// -1 is what every constructor without a retry argument stores.
        /// </summary>
        public int Retries = -1;

        /// <summary>
        /// -1 marks a message never queued, which getQueueAge reports as age 0.
        /// </summary>
        long _queueTimestamp = -1;

        public MessageItem()
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler, int retries, int priority)
        {
            Message = message;
            Tag = tag;
            TagBlock = position;
            ResponseHandler = responseHandler;
            Retries = retries;
            Priority = priority;
            Timeout = timeout;
        }

        /// <summary>
        /// Priority is not copied and becomes 0; InhibitTimer and the queue time start at their
        /// defaults.
        /// </summary>
        public MessageItem(MessageItem messageItem)
            : this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseHandler, messageItem.Retries, 0)
        {
        }

        public MessageItem(object message)
            : this(message, null, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        public MessageItem(object message, int timeout)
            : this(message, null, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, int timeout, int retries)
            : this(message, null, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag)
            : this(message, tag, BlockTagsType.NONE, -1, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, int timeout)
            : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, int timeout, int retries)
            : this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout)
            : this(message, tag, position, timeout, null, -1, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries)
            : this(message, tag, position, timeout, null, retries, 0)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries, int priority)
            : this(message, tag, position, timeout, null, retries, priority)
        {
        }

        public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler)
            : this(message, tag, position, timeout, responseHandler, -1, 0)
        {
        }

        public MessageItem(object message, object responseHandler)
            : this(message, null, BlockTagsType.NONE, -1, responseHandler, -1, 0)
        {
        }

        /// <summary>
        /// Builds a base MessageItem through the copy constructor, so it has the same limits as
        /// that copy.
        /// </summary>
        public virtual object Clone()
        {
            return new MessageItem(this);
        }

        /// <summary>
        /// Records the time the message was put in the queue
        /// </summary>
        public void markAsQueued()
        {
            // Calling this again restarts the age from the new moment.
            _queueTimestamp = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Time in seconds since the message was queued, or 0 if never queued
        /// </summary>
        public long getQueueAge()
        {
            if (_queueTimestamp < 0)
                return 0;

            // Integer division truncates: a 2.9 s wait is 29,000,000 ticks, and 29,000,000 /
            // 10,000,000 gives 2.
            return (DateTime.Now.Ticks - _queueTimestamp) / TimeSpan.TicksPerSecond;
        }
    }
}
