/*
 * Extension methods that build SQL text from table, column and key names and run it through an
 * IInstanceConnection's GetCommand, ExecuteEx and GetSQLDefault helpers. UpdateOrInsert writes one
 * row from a dictionary of column values. GetListOf reads a query into objects by mapping result
 * columns onto members named in expression trees. MassInsert and MassUpdate write one statement
 * per source object from compiled column mappings. MassUpdateOrInsert first queries which keys
 * exist, then splits the sources between those two.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Data;
using System.Reflection;
using System.Data.SqlClient;
using System.Linq;

namespace Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions
{
    public static class ConnectionExtensions
    {
        /// <summary>
        /// Updates the specified table or inserts a new row gevin the fields given
        /// </summary>
        /// <param name="connection">The connection to be used by the method</param>
        /// <param name="tableName">The name of the table</param>
        /// <param name="primaryKeyName">The name of the primary key column</param>
        /// <param name="pkId">The value of the primary key, if this value is defined the row with this value in persed will be updatet, if it defines an unused key a new row will be inserted with this value, if not defined the primary key wil be set to maximum key + 1</param>
        /// <param name="fields">The fields to be used for updating/setting the key in the specified table</param>
        /// <param name="newFields">If the source is to be inserted this is used. Thereby newFields will be overwrited by fields.</param>
        /// <returns>The value of the primary key, negative number if no changes is made</returns>
        public static int UpdateOrInsert(this IInstanceConnection connection, string tableName, string primaryKeyName, int pkId, IDictionary<string, object> fields, IDictionary<string, object> newFields)
        {
            // An empty fields dictionary returns -1 before any query, even when newFields holds
            // entries.
            if (fields.Count < 1)
            {
                return -1;
            }

            // check ends as the key of the row written; -1 means no existing row was found. A pkId
            // of zero or below skips the lookup and goes straight to the insert branch.
            int check = -1;
            if (pkId > 0)
            {
                // Reads the key back only if a row with pkId exists; otherwise the default -1
                // stays and the call inserts a new row under pkId.
                check = connection.GetSQLDefault<int>("SELECT TOP 1 " + primaryKeyName + " FROM " + tableName + " WHERE " + primaryKeyName + " = @1", -1, pkId);
            }

            if (check > 0)
            {
                var fieldsProcessed = new Dictionary<string, object>(); 
                var fieldNames = new List<string>();
                foreach (var field in fields)
                {
                    // Each column gets a parameter named @_F plus the column name, so field Name
                    // gives SET Name = @_FName, next to @ID for the key.
                    var fieldName = "@_F" + field.Key;
                    fieldNames.Add(field.Key + " = " + fieldName);
                    fieldsProcessed.Add(fieldName, field.Value);
                }

                // Only the fields dictionary is written on update; newFields is used only when
                // inserting.
                using (var cmd = connection.GetCommand("UPDATE " + tableName + " SET " + string.Join(", ", fieldNames) + " WHERE " + primaryKeyName + " = @ID"))
                {
                    cmd.Parameters.AddWithValue("@ID", check);
                    foreach (var field in fieldsProcessed)
                    {
                        cmd.Parameters.AddWithValue(field.Key, field.Value);
                    }
                    // Returns the key only when the update touched a row; zero rows falls through
                    // to -1.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return check;
                    }
                }
            }
            else
            {
                var fieldsProcessed = new Dictionary<string, object>();
                var fieldNames = new Dictionary<string, string>();
                IEnumerable<KeyValuePair<string, object>> fieldList;
                
                if (newFields != null)
                {
                    // fields come last, so for a key in both, fields' value overrides newFields'.
                    fieldList = newFields.Concat(fields);
                }
                else
                {
                    fieldList = fields;
                }
                foreach (var field in fieldList)
                {
                    var fieldName = "@_F" + field.Key;
                    // Assigning through the indexer instead of Add lets a later duplicate key
                    // replace the earlier value without throwing.
                    fieldsProcessed[fieldName] = field.Value;
                    fieldNames[field.Key] = fieldName;
                }

                // A positive pkId is inserted as given. Otherwise the key is MAX + 1, with 0 as
                // the default for an empty table, so the first row gets 1 and a table holding keys
                // 3 and 7 gets 8.
                if (pkId > 0)
                {
                    check = pkId;
                }
                else
                {
                    check = connection.GetSQLDefault<int>("SELECT MAX(" + primaryKeyName + ") FROM " + tableName, 0) + 1;
                }

                // The key column comes first with @ID, then the columns in dictionary order, e.g.
                // INSERT INTO T (Id,Name) VALUES (@ID,@_FName).
                using (var cmd = connection.GetCommand("INSERT INTO " + tableName + " (" + primaryKeyName + "," + string.Join(",", fieldNames.Keys) + ") VALUES (@ID," + string.Join(",", fieldNames.Values) + ")"))
                {
                    cmd.Parameters.AddWithValue("@ID", check);
                    foreach (var field in fieldsProcessed)
                    {
                        cmd.Parameters.AddWithValue(field.Key, field.Value);
                    }
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return check;
                    }
                }
            }
            // Reached when the chosen branch's statement affected no rows.
            return -1;
        }

        #region Extensions for Univers Kontrollen
        /// <summary>
        /// Runs the query without parameters and turns every mapping into a setter once, before any
        /// row is read, so the expression analysis happens per mapping and not per row. Each row
        /// then becomes an item from generateItem, filled by all setters and added to the list from
        /// generateList.
        /// </summary>
        public static IList<T> GetListOf<T>(this IInstanceConnection connection, string query, IDictionary<string, System.Linq.Expressions.Expression<Func<T, object>>> mappings, Func<T> generateItem = null, Func<IList<T>> generateList = null)
        {
            var dt = connection.ExecuteDataTable(query);
            var sets = new List<Action<T, DataRow>>();

            foreach (var map in mappings)
            {
                // The dictionary key, not the member name, picks the result column that is read.
                var mapName = map.Key;
                Expression exp = map.Value.Body;
                // A lambda such as x => x.Age on a value-type member is wrapped in a conversion to
                // object; unwrapping it reaches the member access. A mapping that is not a plain
                // property or field access adds no setter and is ignored.
                if (exp is UnaryExpression)
                {
                    exp = (exp as UnaryExpression).Operand;
                }
                if (exp is MemberExpression)
                {
                    var member = exp as MemberExpression;
                    var info = member.Member;
                    if (info is PropertyInfo)
                    {
                        var pi = member.Member as PropertyInfo;
                        // A NULL cell sets null, a value-type member's default. Other cells are
                        // assigned without conversion, so a column type that differs from the
                        // member type throws at set time.
                        sets.Add(new Action<T, DataRow>((T t, DataRow dr) => pi.SetValue(t, dr.IsNull(mapName) ? null : dr[mapName], null)));
                    }
                    else if (info is FieldInfo)
                    {
                        var fi = member.Member as FieldInfo;
                        sets.Add(new Action<T, DataRow>((T t, DataRow dr) => fi.SetValue(t, dr.IsNull(mapName) ? null : dr[mapName])));
                    }
                }
            }
            if (generateItem == null)
            {
                // Default items come from T's parameterless constructor, called once per row, so a
                // T without one fails only when the result has at least one row.
                generateItem = () => (T)Activator.CreateInstance(typeof(T));
            }
            if (generateList == null)
            {
                generateList = () => new List<T>();
            }
            var list = generateList();
            // An empty result returns the empty list produced by generateList.
            foreach (DataRow dr in dt.Rows)
            {
                 var it = generateItem();
                 foreach (var action in sets)
                 {
                    action(it, dr);
                 }
                 list.Add(it);
            }
            return list;
        }
        /// <summary>
        /// Pairs a column name with the compiled getter that reads that column's value from a
        /// source object.
        /// </summary>
        private class Mapping<T>
        {
            public string Name { get; protected set; }
            public Func<T, object> Map { get; protected set; }
            public Mapping(string name, Func<T, object> map)
            {
                Name = name;
                Map = map;
            }
        }

        /// <summary>
        /// Compiles each mapping expression once, then inserts the sources one at a time, each in
        /// its own transaction, so sources already committed stay in the table if a later one
        /// throws. Returns the sum of the affected row counts.
        /// </summary>
        public static int MassInsert<T>(this IInstanceConnection connection, string table, string key, IDictionary<string, System.Linq.Expressions.Expression<Func<T, object>>> mappings
            , IEnumerable<T> sources
            , Func<T, IInstanceConnection, object> getNextId = null
            )
        {
            var maps = new List<Mapping<T>>();
            foreach (var map in mappings)
            {
                maps.Add(new Mapping<T>(map.Key, map.Value.Compile()));
            }
            int affected = 0;
            foreach (T source in sources)
            {
                var tran = connection.BeginTransaction();
                // The savepoint is never rolled back to; an insert that throws rolls the source's
                // transaction back, and the exception still propagates.
                tran.Save("MassInsert");
                try
                {
                    var names = new List<string>();
                    var variables = new List<string>();
                    var values = new List<object>();
                    // The key column is sent only when getNextId is given and returns a non-null
                    // value; otherwise no key value is part of the insert.
                    if (getNextId != null)
                    { 
                        var id = getNextId(source, connection);
                        if (id != null)
                        {
                            names.Add(key);
                            values.Add(id);
                        }
                    }
                    foreach (var map in maps)
                    {
                        var val = map.Map(source);
                        // A null value leaves its column out of the statement rather than setting
                        // it to NULL.
                        if (val != null)
                        {
                            names.Add(map.Name);
                            values.Add(val);
                        }
                    }
                    // Parameters are numbered @1 to @n in the order the values were added, the
                    // same numbering the connection's ExecuteEx gives the value array; a key plus
                    // two columns gives VALUES (@1,@2,@3).
                    for (var i = 1; i <= values.Count(); i++)
                    {
                        variables.Add(string.Format("@{0}", i));
                    }
                    string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(",", names), string.Join(",", variables));
                    affected += connection.ExecuteEx(sql, values.ToArray());
                    // Commit ends this source's transaction before the next source begins its own.
                    tran.Commit();
                }
                catch
                {
                    tran.Rollback();
                    throw;
                }
            }
            return affected;
        }

        /// <summary>
        /// Issues one UPDATE per source whose getKey result is non-null, setting only mapped
        /// columns whose values are non-null. Sources with a null key are skipped. No transaction
        /// is started here. Returns the summed affected row counts.
        /// </summary>
        public static int MassUpdate<T>(this IInstanceConnection connection, string table, string key, IDictionary<string, System.Linq.Expressions.Expression<Func<T, object>>> mappings
            , IEnumerable<T> sources
            , Func<T, object> getKey
            )
        {
            var maps = new List<Mapping<T>>();
            foreach (var map in mappings)
            {
                maps.Add(new Mapping<T>(map.Key, map.Value.Compile()));
            }
            int affected = 0;
            foreach (T source in sources)
            {
                var names = new List<string>();
                var values = new List<KeyValuePair<string, object>>();

                var id = getKey(source);
                if (id != null)
                {
                    string where = string.Format("{0} = @ID", key);
                    int parameterNumber = 0;
                    foreach (var map in maps)
                    {
                        var val = map.Map(source);
                        if (val != null)
                        {
                            // Column parameters count up from @1 for each source, so two non-null
                            // values give SET A = @1, B = @2 WHERE Id = @ID.
                            string name = string.Format("@{0}", ++parameterNumber);
                            names.Add(string.Format("{0} = {1}", map.Name, name));
                            values.Add(new KeyValuePair<string, object>(name, val));
                        }
                    }
                    string sql = string.Format("UPDATE {0} SET {1} WHERE {2}", table, string.Join(", ", names), where);
                    using (var cmd = connection.GetCommand(sql))
                    {
                        cmd.Parameters.AddWithValue("@ID", id);
                        foreach (var val in values)
                        {
                            cmd.Parameters.AddWithValue(val.Key, val.Value);
                        }
                        affected += cmd.ExecuteNonQuery();
                    }
                }
            }
            return affected;
        }

        /// <summary>
        /// Looks up which of the sources' keys already exist with a single IN query, then passes
        /// those sources to MassUpdate and the rest to MassInsert. sources is enumerated twice,
        /// once to collect keys and once to split them.
        /// </summary>
        public static int MassUpdateOrInsert<T>(this IInstanceConnection connection, string table, string key, IDictionary<string, System.Linq.Expressions.Expression<Func<T, object>>> mappings
            , IEnumerable<T> sources
            , Func<T, object> getKey
            , Func<T, IInstanceConnection, object> getNextId = null
            )
        {
            var keys = new List<KeyValuePair<string, object>>();
            var ikeys = 1;
            foreach (var source in sources)
            {
                // The parameter number advances only for non-null keys, so keys 5, null, 9 give IN
                // (@1,@2) bound to 5 and 9.
                string name = string.Format("@{0}", ikeys);
                var val = getKey(source);
                if (val != null)
                {
                    keys.Add(new KeyValuePair<string, object>(name, val));
                    ikeys++;
                }
            }
            string sql;
            IList<object> exist;
            if (keys.Count > 0)
            {
                sql = string.Format("SELECT {0} FROM {1} WHERE {0} IN ({2})", key, table, string.Join(",", keys.ConvertAll(x => x.Key)));
                exist = connection.GetListEx<object>(sql, keys.ConvertAll(x => x.Value).ToArray());
            }
            else
            {
                // With no non-null keys nothing is queried and every source goes to inserts.
                exist = new List<object>();
            }
            var updates = new List<T>();
            var inserts = new List<T>();
            foreach (var source in sources)
            {
                // Matching uses object equality on the boxed values read back, so a key of another
                // type than the column (a long for an int column, say) is not found and its source
                // is inserted. A source with a null key never matches and is also inserted.
                if (exist.Contains(getKey(source)))
                {
                    updates.Add(source);
                }
                else
                {
                    inserts.Add(source);
                }
            }
            int affected = 0;
            // Updates run before inserts, and the result is the sum of both counts.
            affected += connection.MassUpdate(table, key, mappings, updates, getKey);
            affected += connection.MassInsert(table, key, mappings, inserts, getNextId);
            return affected;
        }

        #endregion
    }
}
