using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.EntityClient;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Fennotor.Common.Utils;

namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// Provides a connection to a Unicontrol instance/universe. This is mainly used to query the tables, which are in the instance. The connection has two extra features, a replacer, and reader methods.
    /// </summary>
    public class InstanceConnection : IInstanceConnection
    {
        /// <summary>
        /// The name used to describe the application in the SQL Server. Different naming convention can be used.
        /// </summary>
        public virtual string ApplicationName { get; set; }
        /// <summary>
        /// The current ConnectionString is field is filled when the connect function is called. If no connect it not called, no connection string will be in this field.
        /// </summary>
        public virtual string ConnectionString { get; protected set; }
        /// <summary>
        /// The sql sever connection.
        /// </summary>
        public virtual SqlConnection Connection { get; protected set; }
        /// <summary>
        /// A replacer used to parse SQL statements given to the connection.
        /// </summary>
        public virtual Replacer Replacer { get; protected set; }

        public virtual string DataSource { get; set; }
        public virtual string UserID { get; set; }
        public virtual string Password { get; set; }

        public SqlTransaction Transaction { get; protected set; }

        public InstanceConnection()
        {
            Replacer = new Replacer();
            try
            {
                // GetEntryAssembly is null when hosted from unmanaged code. Dereferencing it
                // throws, and then the process file name is used instead.
                ApplicationName = Assembly.GetEntryAssembly().GetName().Name;
            }
            catch (System.NullReferenceException)
            {
                ApplicationName = Path.GetFileName(System.Environment.GetCommandLineArgs()[0]);
            }
        }
        public InstanceConnection(string dataSource, string userId, string password, string applicationName = null)
            : this()
        {
            DataSource = dataSource;
            UserID = userId;
            Password = password;
            if (applicationName != null)
            {
                ApplicationName = applicationName;
            }
        }

        public virtual bool IsConnected
        {
            get
            {
                if (Connection == null)
                {
                    return false;
                }
                return Connection.State == ConnectionState.Open;
            }
        }

        public virtual bool IsWorking
        {
            get
            {
                if (!IsConnected)
                {
                    return false;
                }
                // A round trip to check that the open connection still answers; any value other
                // than 42 counts as not working.
                return this.GetSQLDefault<int>("SELECT 42", 0) == 42;
            }
        }

        public virtual bool Connect()
        {
            var builder = new SqlConnectionStringBuilder();
            builder.ApplicationName = ApplicationName;
            builder.DataSource = DataSource;
            // MARS allows ExecuteReaderEx readers to stay open while other commands run on the
            // same connection.
            builder.MultipleActiveResultSets = true;
            builder.UserID = UserID;
            builder.Password = Password;
            string cs = builder.ToString();
            try
            {
                Connection = new SqlConnection(cs);
                Connection.Open();
            }
            catch
            {
                builder.IntegratedSecurity = true;
                cs = builder.ToString();
                Connection = new SqlConnection(cs);
                Connection.Open();
            }
            ConnectionString = cs;
            // These session settings make date literals day-month-year and Monday the first
            // weekday. They only last for this connection, not for connections from
            // GetDbConnection.
            this.Execute("SET DATEFORMAT DMY");
            this.Execute("SET DATEFIRST 1");
            return true;
        }

        public virtual void Close()
        {
            if (Connection == null) return;
            if (Connection.State == ConnectionState.Closed) return;
            Connection.Close();
        }

        public virtual DbConnection GetDbConnection(string initialCatalog)
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString);
            // The catalog goes through the replacer, so prefixed names like c.. work here, unlike
            // GetEntityConnectionString.
            builder.InitialCatalog = Replacer.ReplaceString(initialCatalog);
            return new SqlConnection(builder.ToString());
        }

        public virtual string GetEntityConnectionString(string initialCatalog, string dataModelName)
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString);
            var entityBuilder = new EntityConnectionStringBuilder();
            builder.InitialCatalog = initialCatalog;
            entityBuilder.Provider = "System.Data.SqlClient";
            entityBuilder.ProviderConnectionString = builder.ToString();
            entityBuilder.Metadata = string.Format("res://*/{0}.csdl|res://*/{0}.ssdl|res://*/{0}.msl", dataModelName);
            return entityBuilder.ToString();
        }

        public virtual SqlCommand GetCommand(string text, CommandType commandType = CommandType.Text)
        {
            // Every command's text is rewritten by the replacer and joins the current transaction
            // if there is one.
            var cmd = new SqlCommand(Replacer.ReplaceString(text), Connection);
            cmd.CommandType = commandType;
            if (Transaction != null)
            {
                cmd.Transaction = Transaction;
            }
            return cmd;
        }

        private void GenerateParametersFromObjectArray(SqlParameterCollection sqlParameterCollection, object[] parameters)
        {
            if (parameters != null)
            {
                int i = 0;
                foreach (object p in parameters)
                {
                    // Parameters are numbered from @1 in array order, matching the @1, @2 style in
                    // callers' SQL.
                    sqlParameterCollection.AddWithValue("@" + (++i).ToString(), p);
                }
            }

        }

        public virtual int ExecuteEx(string text, object[] parameters = null)
        {
            using (var cmd = GetCommand(text))
            {
                GenerateParametersFromObjectArray(cmd.Parameters, parameters);
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Executes a SQL statement, extra parameters can be given to be used in the SQL statement.
        /// </summary>
        /// <param name="text">SQL statement, using @1, for the first extra parameter, @2 for the second etc.</param>
        /// <param name="parameters">Extra parameters to be used in the SQL statement. They are numbered according to their order in the array.</param>
        /// <returns>The number of affected rows.</returns>
        public virtual int Execute(string text, params object[] parameters)
        {
            return ExecuteEx(text, parameters);
        }
        /// <summary>
        /// Executes a SQL statement, extra parameters can be given to be used in the SQL statement.
        /// </summary>
        /// <param name="text">SQL statement, using @1, for the first extra parameter, @2 for the second etc.</param>
        /// <param name="parameters">Extra parameters to be used in the SQL statement. They are numbered according to their order in the array.</param>
        /// <returns>The first cell of the first row in the result of the SQL statement.</returns>
        public virtual object GetSQLEx(string text, object defaultValue, object[] parameters = null)
        {
            // GetCommand rewrites the text again, so the replacer is applied twice here.
            using (var cmd = GetCommand(Replacer.ReplaceString(text)))
            {
                GenerateParametersFromObjectArray(cmd.Parameters, parameters);
                object o = cmd.ExecuteScalar();
                // A missing row or a NULL gives defaultValue. The generic overload casts by
                // unboxing, so the column type must match T exactly, e.g. a SQL int cannot come
                // back as short.
                if (o == null || o == DBNull.Value)
                    return defaultValue;
                return o;
            }
        }
        public virtual T GetSQLEx<T>(string text, T defaultValue, object[] parameters = null)
        {
            return (T)GetSQLEx(text, (object)defaultValue, parameters);
        }
        public virtual object GetSQL(string text, params object[] parameters)
        {
            return GetSQLEx(text, null, parameters);
        }
        public virtual T GetSQL<T>(string text, params object[] parameters)
        {
            return GetSQLEx<T>(text, default(T), parameters);
        }
        public virtual object GetSQLDefault(string text, object defaultValue, params object[] parameters)
        {
            return GetSQLEx(text, defaultValue, parameters);
        }
        public virtual T GetSQLDefault<T>(string text, T defaultValue, params object[] parameters)
        {
            return GetSQLEx<T>(text, defaultValue, parameters);
        }

        public virtual IList<T> GetListEx<T>(string text, object[] parameters = null)
        {
            using (var reader = ExecuteReaderEx(text, parameters))
            {
                var list = new List<T>();
                while (reader.Read())
                {
                    // Only the first column is read, with an unboxing cast; a NULL cell throws for
                    // value types.
                    list.Add((T)reader[0]);
                }
                return list;
            }
        }
        public virtual IList<T> GetList<T>(string text, params object[] parameters)
        {
            return GetListEx<T>(text, parameters);
        }
        public IDictionary<string, object> GetDictEx(string text, object[] parameters = null)
        {
            using (var reader = ExecuteReaderEx(text, parameters))
            {
                if (reader.Read())
                {
                    var dictionary = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        dictionary.Add(reader.GetName(i), reader.GetValue(i));
                    }
                    return dictionary;
                }
                else
                {
                    // Returns null, not an empty dictionary, when the query returns no rows.
                    return null;
                }
            }
        }
        public IDictionary<string, object> GetDict(string text, params object[] parameters)
        {
            return GetDictEx(text, parameters);
        }
        public virtual SqlDataReader ExecuteReaderEx(string text, object[] parameters = null)
        {
            // The command is not disposed; the caller owns the returned reader and must close it.
            var cmd = GetCommand(text);
            GenerateParametersFromObjectArray(cmd.Parameters, parameters);
            return cmd.ExecuteReader();
        }
        public virtual SqlDataReader ExecuteReader(string text, params object[] parameters)
        {
            return ExecuteReaderEx(text, parameters);
        }
        public virtual DataTable ExecuteDataTable(string text, params object[] parameters)
        {
            using (var reader = ExecuteReaderEx(text, parameters))
            {
                var table = new DataTable();
                table.Load(reader);
                reader.Close();
                return table;
            }
        }

        /// <summary>
        /// Sets the database to be used on the SQL Server. Same as exceting "USE [DATABASENAME]" with Execute method.
        /// </summary>
        /// <param name="databaseName"></param>
        public void SetDB(string databaseName)
        {
            this.Execute("USE " + databaseName);
        }
        public SqlTransaction BeginTransaction()
        {
            // Transaction is overwritten and never cleared after commit or rollback, so later
            // commands still get the finished transaction. SqlClient then rejects them.
            Transaction = Connection.BeginTransaction();
            return Transaction;
        }
        public void CommitTransaction()
        {
            Transaction.Commit();
        }
        public void RollbackTransaction()
        {
            Transaction.Rollback();
        }
    }
}
