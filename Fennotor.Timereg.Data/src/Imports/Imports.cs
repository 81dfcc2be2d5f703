/*
 * Moves hours in two stages: MessageImport turns each t..Import_Message row's XML into an
 * Import_TransMain row in t..Import_TransMain, and TransImport moves the staged rows that pass
 * ValidateCell into c..tl_TransMain. Each class reads its table into CurrentData with ReloadData,
 * and Import works only on CurrentData, so ReloadData comes first. A moved row is inserted, then
 * deleted from its source by ID, then removed from CurrentData. Both inserts use TransImport's
 * column map and NextId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Fennotor.Common.Utils;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using Fennotor.Timereg.Data.UniT;

namespace Fennotor.Timereg.Data.Imports
{
    /// <summary>
    /// The messages of t..Import_Message. Import turns each message into a row of
    /// t..Import_TransMain; a message that fails stays, with the exception in ImportException.
    /// </summary>
    public class MessageImport
    {
        public IUniClientConnection Connection { get; set; }
        public ObservableCollection<Import_Message> CurrentData { get; private set; }

        private static Dictionary<string, Expression<Func<Import_Message, object>>> Columns = new Dictionary<string, Expression<Func<Import_Message, object>>>
        {
            { "ID", x => x.ID }, { "Type", x => x.Type }, { "Data", x => x.Data }
        };

        public MessageImport(IUniClientConnection connection)
        {
            Connection = connection;
            CurrentData = new ObservableCollection<Import_Message>();
        }

        public void ReloadData()
        {
            // CurrentData becomes the new collection the factory builds, so code holding the old
            // collection keeps the old rows; the cast relies on GetListOf returning that
            // collection.
            CurrentData = (ObservableCollection<Import_Message>)Connection.GetListOf("SELECT ID, Type, Data FROM t..Import_Message ORDER BY ID", Columns, null, () => new ObservableCollection<Import_Message>());
        }

        public void Import()
        {
            // Iterates a copy because the loop removes imported messages from CurrentData, and
            // removing from it during a direct enumeration would throw an
            // InvalidOperationException.
            foreach (var message in CurrentData.ToList())
            {
                try
                {
                    var row = SerializeUtils.FromXmlString<Import_TransMain>(message.Data);
                    // A null result is turned into an exception so that it takes the same path as
                    // a parse error: the message stays, with the reason kept.
                    if (row == null)
                    {
                        throw new InvalidDataException("The message's data is not an hours row.");
                    }
                    // The insert comes before the delete, so a message whose insert fails is not
                    // deleted; Columns has no ID, so the new row's ID comes from NextId on the
                    // staging table.
                    Connection.MassInsert("t..Import_TransMain", "ID", TransImport.Columns, new[] { row }, TransImport.NextId("t..Import_TransMain"));
                    Connection.Execute("DELETE FROM t..Import_Message WHERE ID = @1", message.ID);
                    CurrentData.Remove(message);
                }
                catch (Exception e)
                {
                    message.ImportException = e;
                }
            }
        }
    }

    /// <summary>
    /// The hours of t..Import_TransMain. Import moves each row whose cells are all valid, as
    /// CurrentData holds it, to c..tl_TransMain with a new ID.
    /// </summary>
    public class TransImport
    {
        public IUniClientConnection Connection { get; set; }
        public ObservableCollection<Import_TransMain> CurrentData { get; private set; }

        /// <summary>
        /// Holds no ID, so an insert never copies a staging ID; these four keys are also the cells
        /// Import validates, and ValidateCell always accepts Text.
        /// </summary>
        internal static Dictionary<string, Expression<Func<Import_TransMain, object>>> Columns = new Dictionary<string, Expression<Func<Import_TransMain, object>>>
        {
            { "EmployeeNumber", x => x.EmployeeNumber }, { "Date", x => x.Date }, { "Hours", x => x.Hours }, { "Text", x => x.Text }
        };

        internal static Func<Import_TransMain, IInstanceConnection, object> NextId(string table)
        {
            // Reads the target table through the connection it is handed and ignores the row: a
            // largest ID of 41 gives 42, and the default 0 gives 1 when the query yields no value.
            return (row, connection) => connection.GetSQLDefault<int>("SELECT MAX(ID) FROM " + table, 0) + 1;
        }

        public TransImport(IUniClientConnection connection)
        {
            Connection = connection;
            CurrentData = new ObservableCollection<Import_TransMain>();
        }

        public void ReloadData()
        {
            var columns = new Dictionary<string, Expression<Func<Import_TransMain, object>>>(Columns) { { "ID", x => x.ID } };
            CurrentData = (ObservableCollection<Import_TransMain>)Connection.GetListOf("SELECT ID, EmployeeNumber, Date, Hours, Text FROM t..Import_TransMain ORDER BY ID", columns, null, () => new ObservableCollection<Import_TransMain>());
        }

        /// <summary>
        /// EmployeeNumber must be an employee in c..tl_Employee, Date and Hours must be set; other
        /// columns are valid.
        /// </summary>
        public bool ValidateCell(string columnName, Import_TransMain row)
        {
            switch (columnName)
            {
                case "EmployeeNumber":
                    // Queries c..tl_Employee only when EmployeeNumber is set, once for each call.
                    return row.EmployeeNumber != null && Connection.GetSQL("SELECT EmployeeNumber FROM c..tl_Employee WHERE EmployeeNumber = @1", row.EmployeeNumber) != null;
                case "Date":
                    return row.Date != null;
                case "Hours":
                    return row.Hours != null;
                default:
                    return true;
            }
        }

        public void Import()
        {
            // All rows are validated before the first insert; a row with any invalid cell stays
            // both in the staging table and in CurrentData.
            foreach (var row in CurrentData.Where(x => Columns.Keys.All(column => ValidateCell(column, x))).ToList())
            {
                // Inserts the values as CurrentData holds them, so edits not written back to
                // t..Import_TransMain are imported too.
                Connection.MassInsert("c..tl_TransMain", "ID", Columns, new[] { row }, NextId("c..tl_TransMain"));
                Connection.Execute("DELETE FROM t..Import_TransMain WHERE ID = @1", row.ID);
                CurrentData.Remove(row);
            }
        }
    }
}
