// Stand-in for SQL Server Management Objects (Microsoft.SqlServer.Management.Common and .Smo):
// the members the program calls, on PostgreSQL. A database's primary "file" has the size of the
// database setting elm.file_size_mb (100 MB when unset); its used space is pg_database_size.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class SqlConnectionInfo
    {
        public SqlConnectionInfo(string serverName, string userName, string password)
        {
            ServerName = serverName;
            UserName = userName;
            Password = password;
        }

        public string ServerName { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public bool EncryptConnection { get; set; }
        public bool TrustServerCertificate { get; set; }
    }

    public class ServerConnection
    {
        /// <summary>
        /// A server connection, on PostgreSQL's maintenance database.
        /// </summary>
        public ServerConnection(SqlConnectionInfo info)
        {
            Settings = new System.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = info.ServerName, UserID = info.UserName, Password = info.Password, Pooling = false
            };
            SqlConnectionObject = new SqlConnection(Settings.ConnectionString);
        }

        public ServerConnection(SqlConnection connection)
        {
            Settings = new System.Data.SqlClient.SqlConnectionStringBuilder(connection.ConnectionString);
            SqlConnectionObject = connection;
        }

        public SqlConnection SqlConnectionObject { get; private set; }

        /// <summary>
        /// In seconds; 0 means no limit.
        /// </summary>
        public int StatementTimeout { get; set; } = 600;

        public bool IsOpen { get { return SqlConnectionObject.State == ConnectionState.Open; } }

        internal System.Data.SqlClient.SqlConnectionStringBuilder Settings { get; private set; }

        public void Connect()
        {
            if (!IsOpen)
            {
                SqlConnectionObject.Open();
            }
        }

        public void Disconnect()
        {
            SqlConnectionObject.Close();
        }

        /// <summary>
        /// A query that names its database as [name].dbo.Table runs on that database, with the
        /// brackets as double quotes.
        /// </summary>
        public object ExecuteScalar(string sqlCommand)
        {
            var bracketed = new Regex(@"\[((?:[^\]]|\]\])*)\]");
            Match database = bracketed.Match(sqlCommand);
            if (!database.Success)
            {
                return Execute(sqlCommand).ExecuteScalar();
            }

            string text = bracketed.Replace(sqlCommand, m => QuoteName(m.Groups[1].Value.Replace("]]", "]")));
            using (SqlConnection connection = ConnectTo(database.Groups[1].Value.Replace("]]", "]")))
            {
                connection.Open();
                return new SqlCommand(text, connection) { CommandTimeout = StatementTimeout }.ExecuteScalar();
            }
        }

        /// <summary>
        /// A name in double quotes, as PostgreSQL takes it in SQL text.
        /// </summary>
        internal static string QuoteName(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// A command on this connection, which SMO opens on first use.
        /// </summary>
        internal SqlCommand Execute(string sqlCommand, params SqlParameter[] parameters)
        {
            Connect();
            var command = new SqlCommand(sqlCommand, SqlConnectionObject) { CommandTimeout = StatementTimeout };
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// A new, unopened connection to another database of the same server, with the same user.
        /// </summary>
        internal SqlConnection ConnectTo(string database)
        {
            return new SqlConnection(new System.Data.SqlClient.SqlConnectionStringBuilder(Settings.ConnectionString)
            {
                InitialCatalog = database, Pooling = false
            }.ConnectionString);
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class FailedOperationException : Exception
    {
        public FailedOperationException(string message) : base(message) { }
    }

    public class Server
    {
        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
            Databases = new DatabaseCollection(this);
        }

        public ServerConnection ConnectionContext { get; private set; }

        public DatabaseCollection Databases { get; private set; }

        /// <summary>
        /// Ends every other session on the database.
        /// </summary>
        public void KillAllProcesses(string databaseName)
        {
            ConnectionContext.Execute("select pg_terminate_backend(pid) from pg_stat_activity where datname = @name and pid <> pg_backend_pid()",
                new SqlParameter("@name", databaseName)).ExecuteNonQuery();
        }
    }

    public class DatabaseCollection
    {
        private readonly Server _server;

        internal DatabaseCollection(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Null when the database is missing.
        /// </summary>
        public Database this[string name]
        {
            get
            {
                object collation = _server.ConnectionContext.Execute("select datcollate from pg_database where datname = @name",
                    new SqlParameter("@name", name)).ExecuteScalar();
                return collation == null ? null : new Database(_server, name, (string)collation);
            }
        }
    }

    public class Database
    {
        private readonly Server _server;

        internal Database(Server server, string name, string collation)
        {
            _server = server;
            Name = name;
            Collation = collation;
        }

        public string Name { get; private set; }
        public string Collation { get; private set; }
        /// <summary>
        /// Its sizes are read when it is asked for.
        /// </summary>
        public List<FileGroup> FileGroups
        {
            get { return new List<FileGroup> { new FileGroup(new DataFile(_server, Name)) }; }
        }

        /// <summary>
        /// PostgreSQL keeps its sizes current, and FileGroups reads them anew each time.
        /// </summary>
        public void RecalculateSpaceUsage()
        {
        }

        public void Drop()
        {
            _server.ConnectionContext.Execute("drop database " + ServerConnection.QuoteName(Name)).ExecuteNonQuery();
        }
    }

    public class FileGroup
    {
        internal FileGroup(params DataFile[] files)
        {
            Files = files.ToList();
        }

        public List<DataFile> Files { get; private set; }
    }

    public enum ShrinkMethod
    {
        Default,
        NoTruncate,
        TruncateOnly,
        EmptyFile
    }

    /// <summary>
    /// The database's primary data file: its size is the setting elm.file_size_mb of the database
    /// (100 MB when unset), its used space pg_database_size.
    /// </summary>
    public class DataFile
    {
        private const string FileSizeQuery =
            "select coalesce((select substr(s, length('elm.file_size_mb=') + 1)::float8 from pg_db_role_setting r, unnest(r.setconfig) s " +
            "where r.setdatabase = d.oid and r.setrole = 0 and s like 'elm.file_size_mb=%'), 100) * 1024 from pg_database d where d.datname = @name";

        private readonly Server _server;
        private readonly string _database;

        internal DataFile(Server server, string database)
        {
            _server = server;
            _database = database;
            Refresh();
        }

        public bool IsPrimaryFile { get { return true; } }

        /// <summary>
        /// In KB.
        /// </summary>
        public double UsedSpace { get; private set; }

        /// <summary>
        /// In KB, never below 0.
        /// </summary>
        public double AvailableSpace { get; private set; }

        public void Refresh()
        {
            UsedSpace = (double)_server.ConnectionContext.Execute("select pg_database_size(@name)::float8 / 1024", new SqlParameter("@name", _database)).ExecuteScalar();
            double fileSize = (double)_server.ConnectionContext.Execute(FileSizeQuery, new SqlParameter("@name", _database)).ExecuteScalar();
            AvailableSpace = Math.Max(0, fileSize - UsedSpace);
        }

        /// <summary>
        /// Gives the space freed by deletions back (VACUUM FULL); the file's set size stays.
        /// </summary>
        public void Shrink(int newSizeInMB, ShrinkMethod shrinkMethod)
        {
            using (SqlConnection connection = _server.ConnectionContext.ConnectTo(_database))
            {
                connection.Open();
                new SqlCommand("vacuum full", connection) { CommandTimeout = _server.ConnectionContext.StatementTimeout }.ExecuteNonQuery();
            }
            Refresh();
        }
    }
}
