using System.Data.SqlClient;

namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// This class provides a simple way to read or update Univers number series table.
    /// </summary>
    public class NumberSeries
    {
        private int ID;
        public IUniClientConnection Connection { get; set; }
        public string TableName { get; set; }

        public int GroupID { get; set; }
        public int RegistryID { get; set; }
        public int TaskID { get; set; }

        public NumberSeries() { }

        public NumberSeries(IUniClientConnection connection, string tableName, int groupId = 0, int registryId = 0, int taskId = 0)
            : this()
        {
            Connection = connection;
            TableName = tableName;
            GroupID = groupId;
            RegistryID = registryId;
            TaskID = taskId;
            Setup();
        }
        /// <summary>
        /// Sets the row to be used by the rest of the implementation. Thereby, primarily the method GetNext is used after the setup.
        /// </summary>
        public void Setup()
        {
            // Only the default series (StandardSerie non-zero) for the given group, registry and
            // task is chosen.
            string sql = string.Format("SELECT ID FROM {0} WHERE GruppeID = @1 AND RegisterID = @2 AND OppgaveID = @3", TableName);
            int id = Connection.GetSQLDefault<int>(sql + " AND ISNULL(StandardSerie,0) <> 0", -1, GroupID, RegistryID, TaskID);
            // If no row matches, ID stays at its previous value, 0 for a new instance, and later
            // calls work against that ID.
            if (id > 0)
            {
                ID = id;
            }
        }
        /// <summary>
        /// Gives a preview of the next number in the series without updating.
        /// </summary>
        /// <returns>-1 if no number exist</returns>
        public int PeekNext()
        {
            // The value is returned as is; -1 is only returned when the row is missing or Neste is
            // NULL.
            return Connection.GetSQLDefault<int>("SELECT Neste FROM " + TableName + " WHERE ID = @1", -1, ID);
        }

        /// <summary>
        /// Gets the next number in the series. Thereby the number is incremented.
        /// </summary>
        /// <returns>-1 if no number exist</returns>
        public int GetNext()
        {
            // The update only takes effect while Neste still holds the number read, so two callers
            // never get the same number: the one whose update comes second gets -1. A missing row
            // or a NULL Neste gives -1, which no row holds, so -1 is returned.
            int next = PeekNext();
            if (Connection.Execute("UPDATE " + TableName + " SET Neste = @2 WHERE ID = @1 AND Neste = @3", ID, next + 1, next) > 0)
            {
                return next;
            }
            return -1;
        }
    }
}
