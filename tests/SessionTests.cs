/*
 * Tests UniClientConnection's session-backed properties with a UniSession stub, some without a
 * connection and some opened through Server.Connect. Tests that read tables first rewrite them
 * with Server.Run so the rows are known.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Stubs;
using Xunit;

public class SessionTests
{
    /// <summary>
    /// Opens a connection for client 1, bound to the given session and using the test server
    /// settings.
    /// </summary>
    static UniClientConnection Connect(UniSession session)
    {
        return Server.Connect(new UniClientConnection { ClientNo = 1, ClientYear = -1, US = session });
    }

    [Fact]
    public void SessionPropertiesAndDefaults()
    {
        var session = new UniSession();
        session.Properties["isadmin"] = 1;
        session.Properties["User_ID"] = "12";
        session.Properties["module_id"] = 3;
        var connection = new UniClientConnection { US = session };
        Assert.Equal("12", connection.GetProp("User_ID", null));
        Assert.Equal("none", connection.GetProp("missing", "none"));
        Assert.Equal(12, connection.UniUserID);
        Assert.True(connection.IsAdmin);
        Assert.Equal(3, connection.ModuleID);
        // Setting ModuleID does not change what is read back, because the value still comes from
        // the session's module_id.
        connection.ModuleID = 9;
        Assert.Equal(3, connection.ModuleID);
        Assert.Equal(-1, connection.SubModuleID);

        var plain = new UniClientConnection { US = new UniSession() };
        Assert.False(plain.IsAdmin);
        Assert.Equal(-1, plain.UniUserID);
        Assert.Equal(-1, new UniClientConnection { US = new object() }.ModuleID);
    }

    [Fact]
    public void UserNameComesFromSessionElseFromAdmUserAndIsWrittenBack()
    {
        Server.Run("DELETE FROM uniadmin..adm_User", "INSERT INTO uniadmin..adm_User VALUES (4, 'Ann')");
        var session = new UniSession();
        session.Properties["User_ID"] = 4;
        // An empty User_Name counts as missing, so the name is looked up in adm_User and written
        // back into the session.
        session.Properties["User_Name"] = "";
        var connection = Connect(session);
        Assert.Equal("Ann", connection.UniUserName);
        Assert.Equal("Ann", session.Properties["User_Name"]);
        session.Properties["User_Name"] = "Session name";
        Assert.Equal("Session name", connection.UniUserName);

        var unknown = new UniSession();
        unknown.Properties["User_ID"] = 5;
        Assert.Equal("", Connect(unknown).UniUserName);
        // When no adm_User row matches, an empty name is returned and nothing is written to the
        // session.
        Assert.False(unknown.Properties.ContainsKey("User_Name"));
    }

    [Fact]
    public void EmployeeOfTheUser()
    {
        Server.Run("DELETE FROM uni_1..tl_Employee", "INSERT INTO uni_1..tl_Employee VALUES (7, 4, 1), (8, 5, 0)");
        var session = new UniSession();
        session.Properties["User_ID"] = 4;
        var connection = Connect(session);
        Assert.Equal(7, connection.EmployeeRef);
        Assert.True(connection.IsEmployeeLocked);
        // The employee lookup follows the current User_ID on each read; a user with no tl_Employee
        // row gives ref 0 and not locked.
        session.Properties["User_ID"] = 6;
        Assert.Equal(0, connection.EmployeeRef);
        Assert.False(connection.IsEmployeeLocked);
    }

    [Fact]
    public void LayoutOfTheSubModuleElseOfTheModule()
    {
        var session = new UniSession();
        session.Properties["module_id"] = 2;
        session.Properties["submodule_id"] = 5;
        session.stdLib.AddLayout("L", "latList", 2, 0, "module");
        session.stdLib.AddLayout("L", "latList", 2, 5, "sub-module");
        IUniClientConnection connection = new UniClientConnection { US = session };
        Assert.Equal("sub-module", connection.GetLayout("L", "latList"));
        // With no layout for sub-module 6, the lookup falls back to the module-level layout.
        Assert.Equal("module", connection.GetLayout("L", "latList", -1, 6));
        Assert.Equal("module", connection.GetLayout("L", "latList", 2, 0));
        // Module 3 has no layout at all, so null is returned.
        Assert.Null(connection.GetLayout("L", "latList", 3));
    }
}
