/*
 * Extension methods on object for membership tests, null and DBNull handling, type conversion,
 * turning a list of objects into DataTable rows, and copying same-named members between objects.
 * The To overloads form the conversion path that TryTo and other callers rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Linq.Expressions;
using System.Drawing;

namespace Fennotor.Common.Utils.ObjectExtensions
{
    public static class ObjectExtensions
    {
        #region Generic helpers

        /// <summary>
        /// Compares with obj.Equals, so matching follows obj's own equality.
        /// </summary>
        public static bool In(this object obj, IEnumerable<Object> values)
        {
            foreach (var val in values)
            {
                if (obj.Equals(val)) return true;
            }
            return false;
        }

        public static bool In(this object obj, params Object[] values)
        {
            return In(obj, (IEnumerable<Object>)values);
        }
        
        public static T Default<T>(this object obj, T defaultvalue)
        {
            // Returns default value if object is null or DBNull

            if (obj == null || obj == DBNull.Value) return defaultvalue;
            // The cast is an unboxing cast, so the boxed value must already be exactly T.
            return (T)obj;
        }

        public static bool IsNull(this object obj)
        {
            return (obj == null || obj == DBNull.Value);
        }

        public static object To(this object obj, Type type)
        {
            // Checks run in order: null, identical type, DBNull, then string-specific parsing,
            // enum, and finally Convert.ChangeType.
            if (obj == null) return obj;
            
            var srctype = obj.GetType();

            if (srctype == type)
                // Types are identical
                return obj;

            // DBNull is returned as null, which To<T> turns into default(T).
            if (srctype == typeof(System.DBNull))
                return null;

            // Handle nullable <int> (int?) etc
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                type = Nullable.GetUnderlyingType(type);

            if (srctype == typeof(string))
            {
                // Source is string
                var val = (string)obj;

                // Example: "5".To<int?>() reaches here with type unwrapped to int and ends in
                // ChangeType, giving 5.
                if (type.IsEnum)
                {
                    // StringToEnum
                    if (type == typeof(SqlDbType))
                        return Enum.Parse(type, val, true);
                    else
                        return Enum.Parse(type, val);
                }

                // Color Name -> Value
                if (type == typeof(Color))
                {
                    // Known names such as "Red" resolve here; other text such as "#FF0000" is
                    // parsed as an HTML color.
                    var color = Color.FromName(val);
                    if (!color.IsKnownColor)
                    {
                        color = ColorTranslator.FromHtml(val);
                    }

                    return color;
                }

            }

            // Numeric values become enum members with no check that the value is defined.
            if (type.IsEnum)
            {
                // IntToEnum
                return Enum.ToObject(type, obj);
            }

            // Try converting
            return Convert.ChangeType(obj, type);
        }

        public static T To<T>(this object obj)
        {
            var to = To(obj, typeof(T));
            // Example: DBNull.Value.To<int>() gives 0.
            if (to == null) return default(T);
            return (T)to;
        }
        /// <summary>
        /// Only FormatException is caught; errors such as InvalidCastException, OverflowException
        /// or ArgumentException from Enum.Parse still reach the caller.
        /// </summary>
        public static object TryTo(this object obj, Type type, object defaultvalue)
        {
            object retval;
            try
            {
                retval = To(obj, type);
            }
            catch (FormatException)
            {
                return defaultvalue;
            }
            // A null result, from null or DBNull input, also yields the default value.
            if (retval == null) return defaultvalue;
            return retval;
        }
        public static T TryTo<T>(this object obj, T defaultvalue)
        {
            return (T)ObjectExtensions.TryTo(obj, typeof(T), defaultvalue);
        }

        /// <summary>
        /// Writes one row per object, setting a column for each public property by name. Without
        /// autoGenerateColumns the table must already have a column named after every property.
        /// </summary>
        public static void ToDataTable<T>(this IEnumerable<T> objs, DataTable dataTable, bool autoGenerateColumns=false)
        {
            var properties = typeof(T).GetProperties();

            if (autoGenerateColumns)
            {
                foreach (var property in properties)
                {
                    if (!dataTable.Columns.Contains(property.Name))
                    {
                        Type columntype = property.PropertyType;
                        // DataTable columns do not accept Nullable<T>, so the underlying type is
                        // used.
                        if (columntype.IsGenericType && (columntype.GetGenericTypeDefinition() == typeof(Nullable<>)))
                            columntype = Nullable.GetUnderlyingType(property.PropertyType);
                        dataTable.Columns.Add(property.Name, columntype);
                    }
                }
            }

            foreach (var obj in objs)
            {
                var row = dataTable.NewRow();
                foreach (var property in properties)
                {
                    // DataTable stores missing values as DBNull, not null.
                    row[property.Name] = property.GetValue(obj, null) ?? DBNull.Value;
                }
                dataTable.Rows.Add(row);
            }
        }

        public static DataTable ToDataTable<T>(this IEnumerable<T> objs)
        {
            var dataTable = new DataTable();
            objs.ToDataTable(dataTable, true);
            return dataTable;
        }

        /// <summary>
        /// Returns the destination object for chaining. Destination members are found with the
        /// default public lookup, so copyNonPublic only widens which source members are read.
        /// </summary>
        public static object CopyMembersTo(this object obj, object destinationObject, IEnumerable<string> includeMembers = null, IEnumerable<string> excludeMembers = null, bool copyNonPublic = false)
        {
            var srctype = obj.GetType();
            var dsttype = destinationObject.GetType();
           
            var flags = BindingFlags.Instance | BindingFlags.Public;
            if (copyNonPublic) flags |= BindingFlags.NonPublic;
            
            var members = srctype.GetMembers(flags)
                .Where(x => (includeMembers == null || includeMembers.Contains(x.Name))
                        && (excludeMembers == null || !excludeMembers.Contains(x.Name)));

            // A member is copied only when the destination has a member of the same name and the
            // source member is a field here or a property below.
            var fieldMembers = members.Select(x => new { x, x2 = dsttype.GetField(x.Name) })
                .Where(r => r.x2 != null && r.x.MemberType == MemberTypes.Field)
                .Select(r => new Tuple<FieldInfo, FieldInfo>(r.x as FieldInfo, r.x2));

            var propertyMembers = members.Select(x => new { x, x2 = dsttype.GetProperty(x.Name) })
                .Where(r => r.x2 != null && r.x.MemberType == MemberTypes.Property)
                .Select(r => new Tuple<PropertyInfo, PropertyInfo>(r.x as PropertyInfo, r.x2));

            foreach (var fm in fieldMembers)
            {
                // Fields are copied before properties, and a failing field assignment is not
                // caught.
                fm.Item2.SetValue(destinationObject, fm.Item1.GetValue(obj));
            }

            foreach (var pm in propertyMembers)
            {
                try
                {
                    pm.Item2.SetValue(destinationObject, pm.Item1.GetValue(obj, null), null);
                }
                catch (System.ArgumentException)
                {
                    // Properties that cannot be set, for example with no setter or an incompatible
                    // type, are skipped.
                    continue;
                }
            }       
            return destinationObject;
        }

        #endregion
    }
}
