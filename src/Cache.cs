/*
 * Keeps recently added items by key in a list for a limited time and up to a size limit. Nothing
 * removes expired entries on a timer. Add and Get drop the expired entries they pass while
 * scanning, and Invalidate drops them along with the key it removes. Every lookup is a linear scan
 * that compares keys with Equals.
 */
using System;
using System.Collections.Generic;

namespace SelnoRa.Framework
{
    public class Cache<K, T> where K : IEquatable<K>
    {
        /// <summary>
        /// One cached item together with the UTC moment it was stored, which is what expiry is
        /// measured from.
        /// </summary>
        struct Entry
        {
            public K Key;
            public T Item;
            public DateTime Time;

            public Entry(K key, T item)
            {
                this.Key = key;
                this.Item = item;
                this.Time = DateTime.UtcNow;
            }
        }

        private readonly TimeSpan _expiry;
        private readonly int _maxSize;

        private List<Entry> _cache = new List<Entry>();

        public Cache(TimeSpan expiry, int maxSize)
        {
            _expiry = expiry;
            _maxSize = maxSize;
        }

        public void Add(K key, T item)
        {
            bool found = false;

            // Scanning from the end means RemoveAt only shifts entries that have already been
            // visited, so none is skipped. An entry exactly _expiry old is kept because the test
            // is strictly greater.
            for (int ix = _cache.Count - 1; ix >= 0; --ix)
            {
                Entry e = _cache[ix];

                if (DateTime.UtcNow.Subtract(e.Time) > _expiry)
                {
                    _cache.RemoveAt(ix);
                }
                else
                {
                    if (e.Key.Equals(key))
                    {
                        // Replacing an entry in place stamps a fresh time, so an update restarts
                        // its expiry. The entry keeps its position in the list, though.
                        _cache[ix] = new Entry(key, item);
                        found = true;
                    }
                }
            }

            if (!found)
            {
                // At capacity the entry at position 0 goes, which is the earliest still in the
                // list. An updated key stays where it was first added.
                if (_cache.Count >= _maxSize)
                {
                    _cache.RemoveAt(0);
                }

                _cache.Add(new Entry(key, item));
            }
        }

        public void Invalidate(K key)
        {
            for (int ix = _cache.Count - 1; ix >= 0; --ix)
            {
                Entry e = _cache[ix];
                // One pass removes every entry with this key, plus any entry that has expired.
                if (e.Key.Equals(key) || DateTime.UtcNow.Subtract(e.Time) > _expiry)
                {
                    _cache.RemoveAt(ix);
                }
            }
        }

        public T Get(K key)
        {
            for (int ix = _cache.Count - 1; ix >= 0; --ix)
            {
                Entry e = _cache[ix];

                if (DateTime.UtcNow.Subtract(e.Time) > _expiry)
                {
                    _cache.RemoveAt(ix);
                }
                else
                {
                    if (e.Key.Equals(key))
                        return e.Item;
                }
            }

            // A miss returns default(T), which looks the same to the caller as a stored default
            // value.
            return default(T);
        }

        public void Clear()
        {
            _cache.Clear();
        }

    }
}
