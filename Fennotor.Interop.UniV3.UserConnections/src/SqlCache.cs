/*
 * Fetches cache values by running one SQL scalar query, prepared once in the constructor, with the
 * requested key bound to its @Key parameter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Fennotor.Common.Utils;

namespace Fennotor.Interop.UniV3.UserConnections
{
   public class SqlCache<TKey, TValue> : Cache<TKey, TValue>
   {
      protected SqlCommand Command;

      public SqlCache(IUniClientConnection dnus, string query, TimeSpan ttl):base(ttl)
      {
         Command = dnus.GetCommand(query, CommandType.Text);
         Command.Parameters.AddWithValue("@Key", default(TKey));
             
      }

      protected override TValue FetchNewValue(TKey key)
      {
         Command.Parameters["@Key"].Value = key;
         object x = Command.ExecuteScalar();
         try
         {
            // A result of another type gives default(TValue) rather than an exception.
            return (TValue)x;
         }
         catch (InvalidCastException)
         {
            return default(TValue);
         }
      }
   }
}
