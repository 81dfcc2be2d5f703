using System;
using System.Data.Common;
using System.Data.Entity;

namespace Fennotor.Timereg.Data.UniT
{
    /// <summary>
    /// A row of t..Import_Message: Data holds one hours row (Import_TransMain) as XML.
    /// ImportException is not stored; it keeps why the last import of the message failed.
    /// </summary>
    public class Import_Message
    {
        public int ID { get; set; }
        public int Type { get; set; }
        public string Data { get; set; }
        public Exception ImportException { get; set; }
    }

    /// <summary>
    /// A row of t..Import_TransMain, the hours waiting for import to c..tl_TransMain. The
    /// nullable members are those whose grid cell can be blanked.
    /// </summary>
    public class Import_TransMain
    {
        public int ID { get; set; }
        public int? EmployeeNumber { get; set; }
        public DateTime? Date { get; set; }
        public decimal? Hours { get; set; }
        public string Text { get; set; }
    }

    public class MessageType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The client's t.. database through Entity Framework; it owns the connection it is given.
    /// </summary>
    public class UniTDbContext : DbContext
    {
        static UniTDbContext()
        {
            // The host's database exists already: no creation or model check.
            Database.SetInitializer<UniTDbContext>(null);
        }

        public UniTDbContext(DbConnection connection)
            : base(connection, true)
        {
        }

        public DbSet<MessageType> MessageTypes { get; set; }
    }
}
