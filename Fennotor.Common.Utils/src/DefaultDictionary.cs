/*
 * Dictionary whose reads fall back to a second dictionary of defaults when the main store lacks
 * the key. Writes, ContainsKey, TryGetValue and enumeration all use only the main store.
 */
using System.Collections.Generic;

namespace Fennotor.Common.Utils
{
    public class DefaultDictionary<TKey,TValue> : VirtualDictionary<TKey, TValue>
    {
        /// <summary>
        /// Reads and replaces the base class's store, so assigning here swaps the storage used by
        /// all inherited members.
        /// </summary>
        public IDictionary<TKey, TValue> Dictionary { get { return this.c; } set { this.c = value; } }
        public IDictionary<TKey, TValue> Defaults { get; set; }

        public DefaultDictionary(IDictionary<TKey, TValue> dictionary = null, IDictionary<TKey, TValue> defaults=null)
        {
            Dictionary = dictionary ?? new Dictionary<TKey, TValue>();
            Defaults = defaults ?? new Dictionary<TKey, TValue>();
        }

        public override TValue this[TKey key]
        {
            get
            {
                try
                {
                    return base[key];
                }
                catch (KeyNotFoundException)
                {
                    // When Defaults also lacks the key, the exception from Defaults reaches the
                    // caller.
                    return Defaults[key];
                }
            }
            set
            {
                base[key] = value;
            }
        }
    }
}
