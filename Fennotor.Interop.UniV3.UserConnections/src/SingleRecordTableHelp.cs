/*
 * Reads single values from the first row of a named table through a client connection, with Get<T>
 * selecting one column by name via GetSQL.
 */
using System;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public class SingleRecordTableHelp : IDisposable
    {
        public IClientConnection Connection { get; protected set; }
        public string TableName { get; protected set; }

        public SingleRecordTableHelp(IClientConnection connection, string tableName)
        {
            Connection = connection;
            TableName = tableName;
        }
        public T Get<T>(string fieldname)
        {
            return Connection.GetSQL<T>("SELECT TOP 1 " + fieldname + " FROM " + TableName);
        }

        public void Dispose()
        {
        }
    }
}
