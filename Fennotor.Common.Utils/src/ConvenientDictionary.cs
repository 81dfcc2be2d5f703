/*
 * Dictionary wrapper whose indexer setter falls back to Add when the base setter raises
 * KeyNotFoundException; reading a missing key still throws as in the base class.
 */
using System.Collections.Generic;

namespace Fennotor.Common.Utils
{
    public class ConvenientDictionary<TKey, TValue> : VirtualDictionary<TKey, TValue>
    {
        public bool AutoAdd { get; set; }

        public ConvenientDictionary()
        {
            this.AutoAdd = false;
        }

        public override TValue this[TKey key]
        {
            get
            {
                return base[key];
            }
            set
            {
                try
                {
                    base[key] = value;
                }
                catch (KeyNotFoundException)
                {
                    base.Add(key, value);
                }
            }
        }
    }
}
