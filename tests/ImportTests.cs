/*
 * Tests for layout loading and the two import flows, MessageImport and TransImport, against the
 * same SQL Server, with a UniSession set as the connection's US that supplies module_id 2 and the
 * TimTransImport list layout. Each test resets its tables with Server.Run before connecting.
 */
using System;
using System.Linq;
using Fennotor.Common.Utils;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Fennotor.Timereg.Data.UniT;
using Stubs;
using Xunit;

public class ImportTests
{
    /// <summary>
    /// The layout text mixes \r\n and \n line ends and uses both "Name=Caption" and a bare name,
    /// and is stored with branch type 0 so GetLayout finds it.
    /// </summary>
    static UniClientConnection Connect()
    {
        var session = new UniSession();
        session.Properties["module_id"] = 2;
        session.stdLib.AddLayout("TimTransImport", "latList", 2, 0, "EmployeeNumber=Ansatt\r\nDate=Dato\nHours\n");
        return Server.Connect(new UniClientConnection { ClientNo = 1, ClientYear = -1, US = session });
    }

    [Fact]
    public void LayoutBecomesTableColumns()
    {
        // Column names come from the left of "=", captions from the right, a bare name serves as
        // both, and the table starts empty.
        var table = UniLayout.Load(Connect(), "TimTransImport", "latList").ToDataTable();
        Assert.Equal(new[] { "EmployeeNumber", "Date", "Hours" }, table.Columns.Cast<System.Data.DataColumn>().Select(x => x.ColumnName));
        Assert.Equal(new[] { "Ansatt", "Dato", "Hours" }, table.Columns.Cast<System.Data.DataColumn>().Select(x => x.Caption));
        Assert.Equal(0, table.Rows.Count);
    }

    [Fact]
    public void MessageImportTurnsGoodMessagesIntoHoursAndKeepsBadOnes()
    {
        // The message's own ID 99 is not kept: the test expects the imported row to get 5, after
        // the existing Import_TransMain row 4.
        var hours = SerializeUtils.ToXmlString(new Import_TransMain { ID = 99, EmployeeNumber = 7, Date = new DateTime(2026, 12, 1), Hours = 7.5m, Text = "from message" });
        var blank = SerializeUtils.ToXmlString(new Import_TransMain { EmployeeNumber = 7, Date = new DateTime(2026, 12, 2) });
        Server.Run("DELETE FROM unit_1..Import_Message", "DELETE FROM unit_1..Import_TransMain", "INSERT INTO unit_1..Import_TransMain (ID) VALUES (4)",
            "DELETE FROM uni_1..tl_Employee", "INSERT INTO uni_1..tl_Employee VALUES (7, 1, 0)");
        var connection = Connect();
        // Message 1 is valid, 2 is not XML, 3 lacks Hours and 4 is NULL.
        connection.Execute("INSERT INTO t..Import_Message VALUES (1, 1, @1), (2, 1, 'not xml'), (3, 1, @2), (4, 1, NULL)", hours, blank);
        var import = new MessageImport(connection);
        import.ReloadData();
        Assert.Equal(4, import.CurrentData.Count);
        import.Import();

        // The two failing messages stay, both loaded and in the table, with their exceptions kept;
        // imported messages 1 and 3 are deleted.
        Assert.Equal(new[] { 2, 4 }, import.CurrentData.Select(x => x.ID));
        Assert.IsType<System.IO.InvalidDataException>(import.CurrentData[0].ImportException);
        Assert.NotNull(import.CurrentData[1].ImportException);
        Assert.Equal(new[] { 2, 4 }, connection.GetList<int>("SELECT ID FROM t..Import_Message ORDER BY ID"));
        var row = connection.GetDict("SELECT * FROM t..Import_TransMain WHERE Text = 'from message'");
        Assert.Equal(new object[] { 5, 7, new DateTime(2026, 12, 1), 7.5m }, new[] { row["ID"], row["EmployeeNumber"], row["Date"], row["Hours"] });

        // Rows with NULL cells load; the one without Hours stays, as does the empty row 4.
        var trans = new TransImport(connection);
        // Message 3's row arrives as ID 6 without Hours and fails that cell, so it stays after
        // Import together with the empty row 4.
        trans.ReloadData();
        var withoutHours = trans.CurrentData.Single(x => x.ID == 6);
        Assert.Null(withoutHours.Text);
        Assert.False(trans.ValidateCell("Hours", withoutHours));
        trans.Import();
        Assert.Equal(new[] { 4, 6 }, trans.CurrentData.Select(x => x.ID));
        Assert.Equal(new[] { 4, 6 }, connection.GetList<int>("SELECT ID FROM t..Import_TransMain ORDER BY ID"));
    }

    [Fact]
    public void TransImportValidatesCellsAndMovesOnlyValidRows()
    {
        // Only employee 7 exists, so rows 2 and 3 fail the employee check and tl_TransMain starts
        // at ID 10.
        Server.Run("DELETE FROM uni_1..tl_Employee", "INSERT INTO uni_1..tl_Employee VALUES (7, 1, 0)",
            "DELETE FROM uni_1..tl_TransMain", "INSERT INTO uni_1..tl_TransMain (ID) VALUES (10)",
            "DELETE FROM unit_1..Import_TransMain",
            "INSERT INTO unit_1..Import_TransMain VALUES (1, 7, '2026-12-01', 7.5, 'valid'), (2, 8, '2026-12-02', 1, 'edited'), (3, 9, '2026-12-03', 2, 'invalid')");
        var connection = Connect();
        var import = new TransImport(connection);
        import.ReloadData();
        var rows = import.CurrentData.ToArray();
        Assert.True(import.ValidateCell("EmployeeNumber", rows[0]));
        Assert.False(import.ValidateCell("EmployeeNumber", rows[1]));
        // An empty row fails EmployeeNumber, Date and Hours, while Text may be empty.
        Assert.False(import.ValidateCell("EmployeeNumber", new Import_TransMain()));
        Assert.False(import.ValidateCell("Date", new Import_TransMain()));
        Assert.False(import.ValidateCell("Hours", new Import_TransMain()));
        Assert.True(import.ValidateCell("Text", new Import_TransMain()));

        // Edits to loaded rows are what Import validates and moves, so row 2 now passes.
        rows[1].EmployeeNumber = 7;
        rows[1].Hours = 3m;
        import.Import();
        // Moved rows leave both CurrentData and Import_TransMain, taking IDs 11 and 12 after the
        // existing 10; only row 3 stays.
        Assert.Equal(new[] { rows[2] }, import.CurrentData);
        Assert.Equal(new[] { 3 }, connection.GetList<int>("SELECT ID FROM t..Import_TransMain"));
        var moved = connection.ExecuteDataTable("SELECT ID, EmployeeNumber, Hours, Text FROM c..tl_TransMain WHERE ID > 10 ORDER BY ID");
        Assert.Equal(new object[] { 11, 7, 7.5m, "valid" }, moved.Rows[0].ItemArray);
        Assert.Equal(new object[] { 12, 7, 3m, "edited" }, moved.Rows[1].ItemArray);
    }

    [Fact]
    public void MessageTypesHaveDescriptions()
    {
        Server.Run("DELETE FROM unit_1..MessageTypes", "INSERT INTO unit_1..MessageTypes VALUES (1, 'Hours')");
        // Points the EF context at unit_1 by copying the connection's string and replacing the
        // catalog.
        var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(Connect().ConnectionString) { InitialCatalog = "unit_1" };
        using (var uniT = new UniTDbContext(new System.Data.SqlClient.SqlConnection(builder.ToString())))
        {
            Assert.Equal("Hours", uniT.MessageTypes.Where(x => x.ID == 1).Select(x => x.Description).FirstOrDefault());
        }
    }
}
