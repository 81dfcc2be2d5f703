using System;
using Fennotor.Interop.UniV3.UserConnections;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The SQL Server stand-in that stubs/SqlServer/start.sh starts; SQLSERVER, SQLSERVER_USER and
/// SQLSERVER_PASSWORD point the tests elsewhere.
/// </summary>
static class Server
{
    public static readonly string Address = Environment.GetEnvironmentVariable("SQLSERVER") ?? "127.0.0.1,1433";
    public static readonly string User = Environment.GetEnvironmentVariable("SQLSERVER_USER") ?? "uni";
    public static readonly string Password = Environment.GetEnvironmentVariable("SQLSERVER_PASSWORD") ?? "uni";

    public static T Connect<T>(T connection) where T : InstanceConnection
    {
        connection.DataSource = Address;
        connection.UserID = User;
        connection.Password = Password;
        connection.Connect();
        return connection;
    }

    public static ClientConnection Client()
    {
        return Connect(new ClientConnection { ClientNo = 1, ClientYear = -1, SubModuleID = -1 });
    }

    /// <summary>
    /// Runs each statement on a connection of its own, so tests start from known rows.
    /// </summary>
    public static void Run(params string[] statements)
    {
        var connection = Connect(new InstanceConnection());
        foreach (var sql in statements) connection.Execute(sql);
        connection.Close();
    }
}
