/*
 * Implements IDictionary by forwarding every member to a protected store, so subclasses can change
 * single members such as the indexer while the rest keep plain dictionary behavior. All members
 * are virtual, and a subclass may replace the store itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Common.Utils
{
    public class VirtualDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// The backing store that every member forwards to; subclasses can read or replace it.
        /// </summary>
        protected IDictionary<TKey, TValue> c;

        public VirtualDictionary()
        {
            // The default store; a subclass constructor can swap it after this runs.
            c = new Dictionary<TKey, TValue>();
        }

        #region IDictionary<TKey,TValue> Members

        public virtual void Add(TKey key, TValue value)
        {
            c.Add(key, value);
        }

        public virtual bool ContainsKey(TKey key)
        {
            return c.ContainsKey(key);
        }

        public virtual ICollection<TKey> Keys
        {
            get { return c.Keys; }
        }

        public virtual bool Remove(TKey key)
        {
            return c.Remove(key);
        }

        /// <summary>
        /// Goes straight to the store, so an overridden indexer is not consulted here.
        /// </summary>
        public virtual bool TryGetValue(TKey key, out TValue value)
        {
            return c.TryGetValue(key, out value);
        }

        public virtual ICollection<TValue> Values
        {
            get { return c.Values; }
        }

        public virtual TValue this[TKey key]
        {
            get
            {
                return c[key];
            }
            set
            {
                // For the default Dictionary store this adds missing keys and overwrites existing
                // ones.
                c[key] = value;
            }
        }

        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members

        public virtual void Add(KeyValuePair<TKey, TValue> item)
        {
            c.Add(item);
        }

        public virtual void Clear()
        {
            c.Clear();
        }

        public virtual bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // Matches both key and value, not only the key.
            return c.Contains(item);
        }

        public virtual void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            c.CopyTo(array, arrayIndex);
        }

        public virtual int Count
        {
            get { return c.Count; }
        }

        public virtual bool IsReadOnly
        {
            get { return c.IsReadOnly; }
        }

        public virtual bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return c.Remove(item);
        }

        #endregion

        public virtual IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return c.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Routes the non-generic enumerator through the virtual generic one so overrides apply
            // to both.
            return GetEnumerator();
        }
    }
}
