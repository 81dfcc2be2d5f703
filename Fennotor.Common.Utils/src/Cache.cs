/*
 * Stores values by key together with the local time each was stored, and serves them through an
 * indexer that treats an entry older than TTL as missing. A missing or expired key is loaded
 * through FetchNewValue and stored again. The base FetchNewValue throws KeyNotFoundException, so
 * reading an absent key only succeeds in a subclass that overrides it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Fennotor.Common.Utils
{
    public class CacheItem<TKey, TValue>
    {
        public TKey Key;
        public TValue Value;
        public DateTime Cached;

        public CacheItem(TKey key, TValue value)
        {
            this.Key = key;
            this.Value = value;
            this.Cached = DateTime.Now;
        }
    }

    /// <summary>
    /// The key of each item is taken from the item itself, so lookups and removals in Items go by
    /// key.
    /// </summary>
    public class CacheItemCollection<TKey, TValue> : KeyedCollection<TKey, CacheItem<TKey, TValue>>
    {
        protected override TKey GetKeyForItem(CacheItem<TKey, TValue> item)
        {
            return item.Key;
        }
    }

    public class Cache<TKey, TValue>
    {
        protected CacheItemCollection<TKey, TValue> Items = new CacheItemCollection<TKey, TValue>();

        /// <summary>
        /// Expiry is computed on every read, so changing TTL also affects entries that are already
        /// stored.
        /// </summary>
        public TimeSpan TTL = TimeSpan.FromDays(1);

        public Cache()
        {
        }
        public Cache(TimeSpan ttl) : this()
        {
            TTL = ttl;
        }

        public void Add(TKey key, TValue value)
        {
            // Removing first avoids the duplicate-key exception from the collection and restarts
            // the entry's age.
            if (Items.Contains(key)) Items.Remove(key);
            Items.Add(new CacheItem<TKey, TValue>(key, value));
        }

        public void Remove(TKey key)
        {
            Items.Remove(key);
        }

        public TValue this[TKey key]
        {
            get
            {
                if (Items.Contains(key))
                {
                    // Example: with TTL of one day, an entry stored Monday 10:00 and read Tuesday
                    // 10:01 is removed here and then fetched again below.
                    if (Items[key].Cached + TTL < DateTime.Now)
                    {
                        Items.Remove(key);
                    }
                }

                if (!Items.Contains(key))
                {
                    Add(key, FetchNewValue(key));
                }
                
                return Items[key].Value;
            }
            set
            {
                Add(key, value);
            }
        }

        protected virtual TValue FetchNewValue(TKey key)
        {
            throw new KeyNotFoundException();
        }
    }
}
