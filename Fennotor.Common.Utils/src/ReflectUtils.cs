/*
 * Follows a dot-separated path of property or field names from an object to read a nested value,
 * and sets the last property on such a path after converting the value with To.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Common.Utils
{
    public static class ReflectUtils
    {
        public static object GetRelativeObject(object obj, IEnumerable<string> nodes)
        {
            var curnode = obj;
            foreach (var node in nodes)
            {
                // Public and non-public instance members are both searched, and a property wins
                // over a field of the same name.
                var p = curnode.GetType().GetProperty(node, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                var f = curnode.GetType().GetField(node, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                object nextNode;

                if (p != null)
                {
                    nextNode = p.GetValue(curnode, null);
                }
                else if (f != null)
                {
                    nextNode = f.GetValue(curnode);
                }
                else
                {
                    // A missing member or a null value on the way ends the walk with null instead
                    // of throwing.
                    return null;
                }

                if (nextNode == null)
                {
                    return null;
                }
                curnode = nextNode;
            }
            // An empty path returns the starting object.
            return curnode;
        }

        public static object GetRelativeObject(object obj, string path)
        {
            var nodes = path.Split(new[] { '.' });
            return GetRelativeObject(obj, nodes);
        }

        public static void SetRelativeProperty(object obj, string path, object value)
        {
            var nodes = path.Split(new[] { '.' });
            // Walks all nodes except the last; for a one-node path Take(0) leaves the starting
            // object as the parent.
            var preNode = GetRelativeObject(obj, nodes.Take(nodes.Length - 1));
            if (preNode == null) return;

            // Only public properties are settable here, even though the walk above also reaches
            // non-public members.
            var p = preNode.GetType().GetProperty(nodes.Last());
            if (p == null) return;

            // Example: setting "Order.Quantity" to the string "3" converts it to the property's
            // int type before assignment.
            value = value.To(p.PropertyType);

            p.SetValue(preNode, value, null);
        }
    }
}
