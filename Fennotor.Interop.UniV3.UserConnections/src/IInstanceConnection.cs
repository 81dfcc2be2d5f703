/*
 * Declares the SQL calls a connection offers: commands, statements, single values with or without
 * a default, lists, tables and transactions. The import classes run their deletes through Execute,
 * look up employees through GetSQL and get the next ID through GetSQLDefault.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// The members of InstanceConnection that callers use through the interface.
    /// </summary>
    public interface IInstanceConnection
    {
        string ConnectionString { get; }
        SqlCommand GetCommand(string text, CommandType commandType = CommandType.Text);
        int ExecuteEx(string text, object[] parameters = null);
        int Execute(string text, params object[] parameters);
        object GetSQL(string text, params object[] parameters);
        T GetSQL<T>(string text, params object[] parameters);
        T GetSQLDefault<T>(string text, T defaultValue, params object[] parameters);
        IList<T> GetListEx<T>(string text, object[] parameters = null);
        DataTable ExecuteDataTable(string text, params object[] parameters);
        SqlTransaction BeginTransaction();
    }
}
