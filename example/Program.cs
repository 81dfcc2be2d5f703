// The host's part, played against the stand-ins: a client session (stubs/UniSession) and a
// UniClientConnection for client 1 of stubs/SqlServer/schema.sql, then the import as the dialog's
// Import button runs it. Settings: arguments [data source] [user] [password], else the variables
// SQLSERVER, SQLSERVER_USER and SQLSERVER_PASSWORD, else the stand-in on 127.0.0.1.
using System;
using System.Data;
using System.Linq;
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Stubs;

class Program
{
    static string Setting(string[] args, int index, string variable, string fallback)
    {
        // The argument comes first, then the variable, then the fallback: with one argument, the
        // data source comes from that argument and the user from SQLSERVER_USER, or else "uni".
        return args.Length > index ? args[index] : Environment.GetEnvironmentVariable(variable) ?? fallback;
    }

    static void Main(string[] args)
    {
        var session = new UniSession();
        session.Properties["User_ID"] = 1;
        session.Properties["module_id"] = 2;
        session.Properties["submodule_id"] = 5;
        session.stdLib.AddLayout("TimTransImport", "latList", 2, 0, "EmployeeNumber=Ansatt\nDate=Dato\nHours=Timer\nText=Tekst");
        session.stdLib.AddLayout("TimTransImportMessages", "latList", 2, 0, "ID=ID\nType=Type\nData=Data");

        var connection = new UniClientConnection
        {
            DataSource = Setting(args, 0, "SQLSERVER", "127.0.0.1,1433"),
            UserID = Setting(args, 1, "SQLSERVER_USER", "uni"),
            Password = Setting(args, 2, "SQLSERVER_PASSWORD", "uni"),
            ClientNo = 1,
            ClientYear = -1,
            US = session
        };
        connection.Connect();
        Console.WriteLine("Client year: " + connection.ClientYear);
        Console.WriteLine("Sub-module: " + connection.SubModuleID);
        Console.WriteLine("User: " + connection.UniUserName);
        Console.WriteLine("Employee: " + connection.EmployeeRef);
        Console.WriteLine("Next number: " + new NumberSeries(connection, "NumberSeries").GetNext());

        // A lazy Cast over the table's columns, enumerated again at each use below.
        var columns = UniLayout.Load(connection, "TimTransImport", "latList").ToDataTable().Columns.Cast<DataColumn>();
        Console.WriteLine("TimTransImport columns: " + string.Join(", ", columns.Select(x => x.ColumnName + " (" + x.Caption + ")")));

        var messages = new MessageImport(connection);
        var hours = new TransImport(connection);
        // Both lists load before either import runs, so rows that messages.Import adds to
        // t..Import_TransMain are not in hours.CurrentData and wait for a later run.
        messages.ReloadData();
        hours.ReloadData();
        // Copies taken before Import, which removes what it moves; Contains on CurrentData then
        // tells which rows moved and which stayed.
        var messagesBefore = messages.CurrentData.ToList();
        var hoursBefore = hours.CurrentData.ToList();
        messages.Import();
        hours.Import();

        foreach (var message in messagesBefore)
        {
            // A message still in CurrentData always has ImportException set, because Import
            // removes a message only on success and sets the exception on every failure.
            Console.WriteLine("Message " + message.ID + (messages.CurrentData.Contains(message) ? " stayed: " + message.ImportException.Message : " imported as an hours row"));
        }
        foreach (var row in hoursBefore)
        {
            // Lazy, so the ValidateCell queries run only when string.Join enumerates it, which
            // happens only for rows that stayed; Text never shows, since ValidateCell accepts it.
            var invalid = columns.Select(x => x.ColumnName).Where(x => !hours.ValidateCell(x, row));
            Console.WriteLine("Hours row " + row.ID + " (" + row.Text + ")" + (hours.CurrentData.Contains(row) ? " stayed, invalid: " + string.Join(", ", invalid) : " imported"));
        }
        connection.Close();
    }
}
