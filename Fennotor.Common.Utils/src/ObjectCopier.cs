/*
 * Copies public property values from one type to another through a member map built once in the
 * constructor and reused by every Copy call. Include and exclude lists filter by source name, with
 * exclusion winning when a name is in both. A mapping can rename a source property to a different
 * destination property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Fennotor.Common.Utils
{
    public class ObjectCopier<TSource, TDestination>
    {
        private Dictionary<MemberInfo, MemberInfo> Members;
        public ObjectCopier(IEnumerable<string> includeMembers=null, IEnumerable<string> excludeMembers=null, IDictionary<string,string> memberMapping=null)
        {
            var srctype = typeof(TSource);
            var dsttype = typeof(TDestination);

            Members = new Dictionary<MemberInfo,MemberInfo>();
            foreach (var m in srctype.GetProperties())
            {
                if (includeMembers != null && !includeMembers.Contains(m.Name)) continue;
                if (excludeMembers != null && excludeMembers.Contains(m.Name)) continue;

                string dstName;
                if (memberMapping != null && memberMapping.ContainsKey(m.Name))
                {
                    // The mapping is looked up by source name after filtering, so include and
                    // exclude lists always use source names.
                    dstName = memberMapping[m.Name];
                }
                else dstName = m.Name;

                var dstProperty = dsttype.GetProperty(dstName);

                Members.Add(m, dstProperty);
            }
        }

        public void Copy(TSource sourceObject, TDestination destinationObject, bool skipNull=false)
        {
            // Get properties and loop through
            foreach (var pair in Members)
            {
                var src = pair.Key as PropertyInfo;
                var dst = pair.Value as PropertyInfo;

                var val = src.GetValue(sourceObject, null);
                // With skipNull set, null source values leave the destination property unchanged.
                if (val != null || !skipNull)
                {
                    dst.SetValue(destinationObject, val, null);
                }
            }
        }
    }
}
