/*
 * Integration tests against a live SQL Server reached through the Server helper, covering
 * InstanceConnection, ClientConnection and UniClientConnection and the helpers built on them:
 * numbered parameters, transactions, catalog prefixes, number series, SQL-backed caches, WHERE
 * building and single or bulk writes. Each test first deletes and reinserts the rows it reads with
 * Server.Run, then opens its own connection, so it does not rely on rows left by another test.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using Xunit;

public class ConnectionTests
{
    /// <summary>
    /// ID is a field while the rest are nullable properties, so the mapping helpers must handle
    /// both member kinds and NULL cells.
    /// </summary>
    public class Row
    {
        public int ID;
        public int? EmployeeNumber { get; set; }
        public decimal? Hours { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Maps column names to member selectors; WithId adds ID for calls that read or write the key
    /// from the row, while MassInsert gets its key from a callback instead.
    /// </summary>
    static Dictionary<string, Expression<Func<Row, object>>> Columns = new Dictionary<string, Expression<Func<Row, object>>>
    {
        { "EmployeeNumber", x => x.EmployeeNumber }, { "Hours", x => x.Hours }, { "Text", x => x.Text }
    };
    static Dictionary<string, Expression<Func<Row, object>>> WithId = new Dictionary<string, Expression<Func<Row, object>>>(Columns) { { "ID", x => x.ID } };

    [Fact]
    public void InstanceConnectionConnectsWorksAndCloses()
    {
        var connection = new InstanceConnection(Server.Address, Server.User, Server.Password, "Tests");
        // A new connection reports not working until Connect is called, and Close drops
        // IsConnected again.
        Assert.False(connection.IsWorking);
        connection.Connect();
        Assert.True(connection.IsConnected);
        Assert.True(connection.IsWorking);
        Assert.Contains("Tests", connection.ConnectionString);
        Assert.Equal(new DateTime(2026, 12, 31), connection.GetSQL<DateTime>("SELECT CAST('31.12.2026' AS datetime)"));
        connection.Close();
        Assert.False(connection.IsConnected);
    }

    [Fact]
    public void RefusedLoginAndFailedStatementThrow()
    {
        // A refused login must throw on Connect, while a failed statement throws SqlException yet
        // leaves the connection working.
        Assert.ThrowsAny<Exception>(() => new InstanceConnection(Server.Address, Server.User, "wrong").Connect());
        var connection = Server.Connect(new InstanceConnection());
        Assert.Throws<SqlException>(() => connection.Execute("SELECT * FROM uni_1..NoSuchTable"));
        Assert.True(connection.IsWorking);
    }

    [Fact]
    public void SqlRunsWithNumberedParameters()
    {
        Server.Run("DELETE FROM uniadmin..adm_User", "INSERT INTO uniadmin..adm_User VALUES (1, 'Ann'), (2, 'Bo')");
        var connection = Server.Connect(new InstanceConnection());
        connection.SetDB("uniadmin");
        // Parameters are numbered @1, @2 in the order of the trailing arguments, so this sets ID
        // 2's name to "Bob" and returns one affected row.
        Assert.Equal(1, connection.Execute("UPDATE adm_User SET Name = @2 WHERE ID = @1", 2, "Bob"));
        Assert.Equal("Bob", connection.GetSQL("SELECT Name FROM adm_User WHERE ID = @1", 2));
        Assert.Equal(2, connection.GetSQL<int>("SELECT ID FROM adm_User WHERE Name = @1", "Bob"));
        Assert.Equal(2, connection.GetSQL<int>("SELECT COUNT(*) FROM adm_User"));
        // The default comes back when there is no row (ID 9) and, on the next line, when the value
        // is NULL.
        Assert.Equal(-1, connection.GetSQLDefault<int>("SELECT ID FROM adm_User WHERE ID = @1", -1, 9));
        Assert.Equal("x", connection.GetSQLDefault("SELECT NULL", "x"));
        Assert.Equal(new[] { 1, 2 }, connection.GetList<int>("SELECT ID FROM adm_User WHERE ID >= @1 ORDER BY ID", 1));
        Assert.Equal("Ann", connection.GetDict("SELECT ID, Name FROM adm_User WHERE ID = @1", 1)["Name"]);
        // GetDict returns null, not an empty dictionary, when no row matches.
        Assert.Null(connection.GetDict("SELECT ID FROM adm_User WHERE ID = @1", 9));
        using (var reader = connection.ExecuteReaderEx("SELECT Name FROM adm_User WHERE ID = @1", new object[] { 1 }))
        {
            Assert.True(reader.Read());
            Assert.Equal("Ann", reader.GetString(0));
        }
        var table = connection.ExecuteDataTable("SELECT ID, Name FROM adm_User ORDER BY ID");
        Assert.Equal(typeof(int), table.Columns["ID"].DataType);
        Assert.Equal("Bob", table.Rows[1]["Name"]);
    }

    [Fact]
    public void TransactionsCommitAndRollBackAndLaterCommandsRun()
    {
        Server.Run("DELETE FROM uniadmin..adm_User");
        var connection = Server.Connect(new InstanceConnection());
        connection.BeginTransaction();
        connection.Execute("INSERT INTO uniadmin..adm_User VALUES (1, 'Ann')");
        // The rollback discards the insert, so the read below finds no row and gets null; the
        // committed insert afterwards is visible.
        connection.RollbackTransaction();
        Assert.Null(connection.GetSQL("SELECT Name FROM uniadmin..adm_User"));
        connection.BeginTransaction();
        connection.Execute("INSERT INTO uniadmin..adm_User VALUES (2, 'Bo')");
        connection.CommitTransaction();
        Assert.Equal("Bo", connection.GetSQL("SELECT Name FROM uniadmin..adm_User"));
    }

    [Fact]
    public void DbConnectionsAndEntityStringsNameTheCatalog()
    {
        Server.Run("DELETE FROM uni_1..tl_Employee", "INSERT INTO uni_1..tl_Employee VALUES (7, 1, 0)");
        var client = Server.Client();
        // The "c.." prefix resolves to client 1's database uni_1.
        using (var db = client.GetDbConnection("c.."))
        {
            db.Open();
            Assert.Equal("uni_1", db.Database);
            var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT EmployeeNumber FROM tl_Employee";
            Assert.Equal(7, cmd.ExecuteScalar());
        }
        // The entity string must carry the three metadata resources named after the model, the
        // catalog and the SqlClient provider.
        var entity = client.GetEntityConnectionString("unit_1", "UniT");
        Assert.Contains("res://*/UniT.csdl|res://*/UniT.ssdl|res://*/UniT.msl", entity);
        Assert.Contains("Initial Catalog=unit_1", entity);
        Assert.Contains("provider=System.Data.SqlClient", entity);
    }

    [Fact]
    public void ClientConnectionFindsYearRewritesPrefixesAndUsesClientDatabase()
    {
        // Client 1 has years 2025 and 2026; the later, 2026, must be chosen, and 2030 belongs to
        // client 2. The Company row supplies SubModuleID 5.
        Server.Run("DELETE FROM uniadmin..adm_Client", "INSERT INTO uniadmin..adm_Client VALUES (1, 2025), (1, 2026), (2, 2030)",
            "DELETE FROM unit_1..Company", "INSERT INTO unit_1..Company VALUES (5)");
        var client = Server.Client();
        Assert.Equal(2026, client.ClientYear);
        Assert.Equal(5, client.SubModuleID);
        Assert.Equal("uni_1", client.GetSQL("SELECT DATABASE()"));
        // Prefixes rewrite as c to uni_1, y to uni_1_2026, t to unit_1 and ty to unit_1_2026,
        // inside parentheses too.
        Assert.Equal("SELECT * FROM uni_1.a.x JOIN uni_1_2026.b.y JOIN (unit_1.c.z) JOIN unit_1_2026..w",
            client.Replacer.ReplaceString("SELECT * FROM c.a.x JOIN y.b.y JOIN (t.c.z) JOIN ty..w"));
        // SetDB takes a prefix and switches the current database to what it resolves to.
        client.SetDB("ty..");
        Assert.Equal("unit_1_2026", client.GetSQL("SELECT DATABASE()"));
        client.ClientYear = 2025;
        // Changing ClientYear only shows in the replacer after Connect rebuilds it, giving
        // uni_1_2025.
        client.Connect();
        Assert.Equal("SELECT * FROM uni_1_2025.b.y", client.Replacer.ReplaceString("SELECT * FROM y.b.y"));
        // Client 0 with submodule 0 connects to the utool database.
        var tool = Server.Connect(new ClientConnection { ClientNo = 0, SubModuleID = 0 });
        Assert.Equal("utool", tool.GetSQL("SELECT DATABASE()"));
    }

    [Fact]
    public void ClientConnectionWithoutYearOrCompanyRowKeepsMinusOne()
    {
        Server.Run("DELETE FROM uniadmin..adm_Client", "DELETE FROM unit_1..Company");
        var client = Server.Client();
        // With no adm_Client or Company rows both values stay -1, while values given before
        // connecting are kept as set.
        Assert.Equal(-1, client.ClientYear);
        Assert.Equal(-1, client.SubModuleID);
        var given = Server.Connect(new ClientConnection { ClientNo = 1, ClientYear = 2025, SubModuleID = 3 });
        Assert.Equal(2025, given.ClientYear);
        Assert.Equal(3, given.SubModuleID);
    }

    [Fact]
    public void NumberSeriesPeeksAndTakesTheDefaultSeries()
    {
        // Two series share type 4; the test expects the row with 1 in its fifth column, starting
        // at 100, to be used.
        Server.Run("DELETE FROM uni_1..NumberSeries", "INSERT INTO uni_1..NumberSeries VALUES (1, 4, 0, 0, 0, 500), (2, 4, 0, 0, 1, 100)");
        var connection = Server.Connect(new UniClientConnection { ClientNo = 1, ClientYear = -1 });
        var series = new NumberSeries(connection, "c..NumberSeries", 4);
        // PeekNext does not advance, GetNext returns the value and advances, so the next peek sees
        // 101.
        Assert.Equal(100, series.PeekNext());
        Assert.Equal(100, series.GetNext());
        Assert.Equal(101, series.PeekNext());
        var other = Server.Connect(new UniClientConnection { ClientNo = 1, ClientYear = -1 });
        other.BeginTransaction();
        // The other connection takes 101 inside an open transaction; the task's GetNext runs
        // meanwhile and must not also return 101 once that transaction commits.
        Assert.Equal(101, new NumberSeries(other, "c..NumberSeries", 4).GetNext());
        var racing = System.Threading.Tasks.Task.Run(() => series.GetNext());
        System.Threading.Thread.Sleep(1000);
        other.CommitTransaction();
        Assert.NotEqual(101, racing.Result);
        // A type with no series row gives -1 from both peek and take.
        var missing = new NumberSeries(connection, "NumberSeries", 9);
        Assert.Equal(-1, missing.PeekNext());
        Assert.Equal(-1, missing.GetNext());
    }

    [Fact]
    public void SingleRecordTableGivesItsField()
    {
        Server.Run("DELETE FROM unit_1..Company", "INSERT INTO unit_1..Company VALUES (8)");
        // Reads a field from the table's only row; the helper is disposable, hence the using.
        using (var help = new SingleRecordTableHelp(Server.Client(), "t..Company"))
        {
            Assert.Equal(8, help.Get<int>("BranchTypesRef"));
        }
    }

    [Fact]
    public void CachesKeepFetchedValuesAndQuoteTheKey()
    {
        Server.Run("DELETE FROM uniadmin..adm_User", "INSERT INTO uniadmin..adm_User VALUES (1, 'Ann'), (2, 'O''Hara')");
        var connection = Server.Connect(new UniClientConnection { ClientNo = 1, ClientYear = -1 });
        // SqlCache binds the key as the @Key parameter, while SqlSettingsCache puts it into the
        // text at {Key}, so "O'Hara" must come through with its quote doubled.
        var names = new SqlCache<int, string>(connection, "SELECT Name FROM uniadmin..adm_User WHERE ID = @Key", TimeSpan.FromHours(1));
        var ids = new SqlSettingsCache(connection, "SELECT ID FROM uniadmin..adm_User WHERE Name = '{Key}'", TimeSpan.FromHours(1));
        Assert.Equal("Ann", names[1]);
        Assert.Equal(2, ids["O'Hara"]);
        Server.Run("UPDATE uniadmin..adm_User SET Name = 'Changed'");
        // Still "Ann" after the update because ID 1 was cached; ID 2 was never fetched, so it
        // reads the new "Changed".
        Assert.Equal("Ann", names[1]);
        Assert.Equal("Changed", names[2]);
        // A key with no row caches null, as does a name that no longer exists.
        Assert.Null(names[3]);
        Assert.Null(ids["Ann"]);
    }

    [Fact]
    public void SqlWhereChainsConditions()
    {
        var where = SqlWhere.Where("a = 1", "b = 2").Or("c = 3").And("d = 4");
        // Where joins its arguments with AND, each Or or And wraps everything before it in
        // parentheses, and ToString(true) prefixes WHERE.
        Assert.Equal("WHERE (((a = 1 AND b = 2)) OR (c = 3)) AND (d = 4)", where.ToString(true));
        Assert.Equal("(a = 1)", SqlWhere.Where("a = 1").ToString(false));
    }

    [Fact]
    public void UpdateOrInsertUpdatesAndInsertsWithKeys()
    {
        Server.Run("DELETE FROM uni_1..tl_TransMain", "INSERT INTO uni_1..tl_TransMain (ID, Text) VALUES (41, 'a')");
        var client = Server.Client();
        var fields = new Dictionary<string, object> { { "Text", "b" } };
        // Row 41 exists, so only the common fields are updated and the insert-only Hours is
        // ignored, leaving it NULL.
        Assert.Equal(41, client.UpdateOrInsert("tl_TransMain", "ID", 41, fields, new Dictionary<string, object> { { "Hours", 2m } }));
        // Key 0 inserts with the next ID, 42 after the current maximum 41, and includes Hours.
        Assert.Equal(42, client.UpdateOrInsert("tl_TransMain", "ID", 0, fields, new Dictionary<string, object> { { "Hours", 2m } }));
        // A nonzero key with no row is inserted under that key.
        Assert.Equal(50, client.UpdateOrInsert("tl_TransMain", "ID", 50, fields, null));
        // With no common fields there is nothing to write, and -1 is returned.
        Assert.Equal(-1, client.UpdateOrInsert("tl_TransMain", "ID", 41, new Dictionary<string, object>(), fields));
        Assert.Equal(new object[] { null, 2m }, client.GetList<object>("SELECT Hours FROM tl_TransMain WHERE ID IN (41, 42) ORDER BY ID").Select(x => x is DBNull ? null : x));
        // Rows 41, 42 and 50 all got Text "b".
        Assert.Equal(3, client.GetList<string>("SELECT Text FROM tl_TransMain WHERE Text = 'b'").Count);
        // Where both field sets name Text, the common value "b" is the one stored.
        Assert.Equal(51, client.UpdateOrInsert("tl_TransMain", "ID", 51, fields, new Dictionary<string, object> { { "Text", "n" }, { "Hours", 3m } }));
        Assert.Equal("b", client.GetSQL("SELECT Text FROM tl_TransMain WHERE ID = 51"));
    }

    [Fact]
    public void GetListOfMapsColumnsToMembers()
    {
        Server.Run("DELETE FROM uni_1..tl_TransMain", "INSERT INTO uni_1..tl_TransMain (ID, EmployeeNumber, Hours, Text) VALUES (1, 7, 1.5, 'x'), (2, NULL, NULL, NULL)");
        // NULL cells map to null members, as the second row shows.
        var items = Server.Client().GetListOf("SELECT ID, EmployeeNumber, Hours, Text FROM tl_TransMain ORDER BY ID", WithId);
        Assert.Equal(new object[] { 1, 7, 1.5m, "x" }, new object[] { items[0].ID, items[0].EmployeeNumber, items[0].Hours, items[0].Text });
        Assert.Equal(new object[] { 2, null, null, null }, new object[] { items[1].ID, items[1].EmployeeNumber, items[1].Hours, items[1].Text });
    }

    [Fact]
    public void MassInsertUpdateAndUpdateOrInsert()
    {
        Server.Run("DELETE FROM uni_1..tl_TransMain");
        var client = Server.Client();
        // Called once per row with the connection, so each insert sees the previous one's ID and
        // the rows get 1 and 2.
        Func<Row, IInstanceConnection, object> nextId = (h, c) => c.GetSQLDefault<int>("SELECT MAX(ID) FROM tl_TransMain", 0) + 1;
        var rows = new[] { new Row { EmployeeNumber = 7, Hours = 1m }, new Row { EmployeeNumber = 8, Text = "t" } };
        Assert.Equal(2, client.MassInsert("tl_TransMain", "ID", Columns, rows, nextId));
        Assert.Equal(new[] { 1, 2 }, client.GetList<int>("SELECT ID FROM tl_TransMain ORDER BY ID"));

        // A row whose key selector gives null (the empty Row) is skipped, so one row is updated;
        // the null Text of the updated row leaves "t" in place.
        Assert.Equal(1, client.MassUpdate("tl_TransMain", "ID", Columns, new[] { new Row { ID = 2, Hours = 3m }, new Row() }, h => h.ID == 0 ? null : (object)h.ID));
        Assert.Equal("t", client.GetSQL("SELECT Text FROM tl_TransMain WHERE ID = 2"));

        var mixed = new[] { new Row { ID = 1, Text = "u" }, new Row { ID = 9, Text = "n" } };
        // ID 1 exists and is updated, ID 9 does not and is inserted, and both count; Hours of row
        // 2 stays 3.
        Assert.Equal(2, client.MassUpdateOrInsert("tl_TransMain", "ID", WithId, mixed, h => h.ID));
        Assert.Equal(new[] { "u", "t", "n" }, client.GetList<string>("SELECT Text FROM tl_TransMain ORDER BY ID"));
        Assert.Equal(3m, client.GetSQL("SELECT Hours FROM tl_TransMain WHERE ID = 2"));
    }
}
