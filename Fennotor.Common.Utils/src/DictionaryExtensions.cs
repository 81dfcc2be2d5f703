/*
 * Copies all entries of one dictionary into another, adding new keys and overwriting existing ones
 * unless onlyNew is set.
 */
using System.Collections.Generic;

namespace Fennotor.Common.Utils
{
    public static class DictionaryExtensions
    {
        public static void MergeFrom<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> fromDictionary, bool onlyNew=false)
        {
            foreach (var item in fromDictionary)
            {
                if (dictionary.ContainsKey(item.Key))
                {
                    // Example: with onlyNew true, merging {a:9, b:2} into {a:1} gives {a:1, b:2}.
                    if (!onlyNew)
                    {
                        dictionary[item.Key] = item.Value;
                    }
                }
                else
                {
                    dictionary.Add(item.Key, item.Value);
                }
            }
        }
    }
}
