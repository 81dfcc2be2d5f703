/*
 * Fetches each value by putting the key into the query text at {Key} and running it through
 * GetSQL.
 */
using System;
using Fennotor.Common.Utils;

namespace Fennotor.Interop.UniV3.UserConnections
{
   public class SqlSettingsCache : Cache<string, object>
   {
      protected IUniClientConnection DNUS;
      protected string Query;

      public SqlSettingsCache(IUniClientConnection dnus, string query, TimeSpan ttl):base(ttl)
      {
         DNUS = dnus;
         Query = query;
      }

      protected override object FetchNewValue(string key)
      {
         // Each single quote is doubled, so a'b becomes a''b; a null key stays null.
         string safeKey = key == null ? null : key.Replace("'", "''");
         return DNUS.GetSQL(Query.Replace("{Key}", safeKey));
      }
   }
}
