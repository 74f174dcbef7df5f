using System.Collections.Generic;
using Janus.MessageHandler;

namespace Janus.Poller
{
    public class PollMessageItem
    {
        public MessageItem Msg { get; set; }
        public string Tag { get; set; }
        public int Priority { get; set; }
        public int Type { get; set; }
    }

    /// <summary>
    /// A rotation of poll messages: GetNextPollMessage takes the first; a POLL_REPEAT item goes to
    /// the back of its priority to come round again.
    /// </summary>
    public class Poller
    {
        public const int PRIORITY_LOW = 0;
        public const int POLL_REPEAT = 1;

        readonly List<PollMessageItem> _items = new List<PollMessageItem>();

        /// <summary>
        /// Adds a poll behind those of the same or higher priority; one with the same tag is
        /// replaced.
        /// </summary>
        public void Add(MessageItem msg, string tag, int priority, int type)
        {
            lock (_items)
            {
                _items.RemoveAll(p => p.Tag == tag);
                insert(new PollMessageItem { Msg = msg, Tag = tag, Priority = priority, Type = type });
            }
        }

        public PollMessageItem GetNextPollMessage()
        {
            lock (_items)
            {
                if (_items.Count == 0)
                    return null;
                PollMessageItem item = _items[0];
                _items.RemoveAt(0);
                if (item.Type == POLL_REPEAT)
                    insert(item);
                return item;
            }
        }

        void insert(PollMessageItem item)
        {
            int index = _items.FindIndex(p => p.Priority < item.Priority);
            _items.Insert(index < 0 ? _items.Count : index, item);
        }
    }
}
