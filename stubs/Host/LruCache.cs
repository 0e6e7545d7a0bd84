// Stand-in for the host program's LRU cache: least recently used entries go past the capacity, entries expire after the duration.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
    public class LruCache<TKey, TValue>
    {
        private readonly object _lock = new object();
        private readonly int? _capacity;
        private readonly TimeSpan? _duration;
        private readonly Dictionary<TKey, LinkedListNode<Entry>> _entries = new Dictionary<TKey, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> _order = new LinkedList<Entry>();

        public LruCache(int capacity, TimeSpan duration) : this(capacity, duration, null, null, null, false)
        {
        }

        public LruCache(int? capacity, TimeSpan? duration, IEqualityComparer<TKey> comparer, Action<TKey, TValue> onRemoved, Func<DateTime> now, bool slidingExpiration)
        {
            _capacity = capacity;
            _duration = duration;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_lock)
                {
                    Remove(key);
                    _entries[key] = _order.AddFirst(new Entry { Key = key, Value = value, Expires = _duration == null ? DateTime.MaxValue : DateTime.UtcNow + _duration.Value });
                    if (_order.Count > _capacity) Remove(_order.Last!.Value.Key);
                }
            }
        }

        /// <summary>The value of a live entry, which becomes the most recently used; default for a null key.</summary>
        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null) return default!;
            lock (_lock)
            {
                if (!_entries.TryGetValue(key, out var node)) return default!;
                if (node.Value.Expires <= DateTime.UtcNow)
                {
                    Remove(key);
                    return default!;
                }
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        private void Remove(TKey key)
        {
            if (!_entries.Remove(key, out var node)) return;
            _order.Remove(node);
        }

        private sealed class Entry
        {
            public TKey Key;
            public TValue Value;
            public DateTime Expires;
        }
    }
}
