// Stand-in for Microsoft.Data.SqlClient: the members the program calls, handing the work to
// PostgreSQL through Npgsql. SQL Server is not on this machine and its client talks to nothing else.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Opens a PostgreSQL connection from a SQL Server connection string: Data Source is
    /// "host,port" as SQL Server writes it, Initial Catalog the database. Encrypt and
    /// TrustServerCertificate are not used: the cluster listens on 127.0.0.1 without TLS.
    /// </summary>
    public class SqlConnection : IDisposable
    {
        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
            var sql = new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            string[] server = sql.DataSource.Split(',');
            var pg = new NpgsqlConnectionStringBuilder
            {
                Host = server[0],
                Port = server.Length > 1 ? int.Parse(server[1]) : 5432,
                Database = string.IsNullOrEmpty(sql.InitialCatalog) ? "postgres" : sql.InitialCatalog,
                Username = sql.UserID,
                Pooling = sql.Pooling
            };
            if (!string.IsNullOrEmpty(sql.Password))
            {
                pg.Password = sql.Password;
            }
            Inner = new NpgsqlConnection(pg.ConnectionString);
            // Npgsql raises it also when the server drops the connection.
            Inner.StateChange += (sender, e) => StateChange?.Invoke(this, e);
        }

        public event StateChangeEventHandler StateChange;

        public string ConnectionString { get; private set; }

        internal NpgsqlConnection Inner { get; private set; }

        public ConnectionState State { get { return Inner.State; } }

        public string Database { get { return Inner.Database; } }

        public void Open()
        {
            SqlException.Translate(() => { Inner.Open(); return 0; });
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    /// <summary>
    /// A StoredProcedure command calls the PostgreSQL function of that name with its input
    /// parameters, and fills its Output and ReturnValue parameters from the columns of the
    /// function's row (the ReturnValue from the column return_value).
    /// </summary>
    public class SqlCommand
    {
        private readonly SqlConnection _connection;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            _connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public int CommandTimeout { get; set; } = 30;
        public List<SqlParameter> Parameters { get; } = new List<SqlParameter>();

        public int ExecuteNonQuery()
        {
            if (CommandType != CommandType.StoredProcedure)
                return Run(cmd => cmd.ExecuteNonQuery());
            CallProcedure();
            return -1;
        }

        public object ExecuteScalar()
        {
            return CommandType == CommandType.StoredProcedure ? CallProcedure() : Run(cmd => cmd.ExecuteScalar());
        }

        /// <summary>
        /// Gives the first column of the function's row, or null when it returns none.
        /// </summary>
        private object CallProcedure()
        {
            return Run(cmd =>
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    foreach (SqlParameter param in Parameters.Where(p => p.Direction != ParameterDirection.Input))
                    {
                        string column = param.Direction == ParameterDirection.ReturnValue ? "return_value" : param.ParameterName.TrimStart('@');
                        param.Value = reader.GetValue(reader.GetOrdinal(column));
                    }
                    return reader.GetValue(0);
                }
            });
        }

        private T Run<T>(Func<NpgsqlCommand, T> execute)
        {
            var inputs = Parameters.Where(p => p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput).ToList();
            string text = CommandType == CommandType.StoredProcedure
                ? string.Format("select * from {0}({1})", CommandText, string.Join(", ", inputs.Select(p => p.ParameterName)))
                : CommandText;
            using (var cmd = new NpgsqlCommand(text, _connection.Inner) { CommandTimeout = CommandTimeout })
            {
                foreach (SqlParameter param in inputs)
                {
                    cmd.Parameters.AddWithValue(param.ParameterName.TrimStart('@'), param.Value ?? DBNull.Value);
                }
                return SqlException.Translate(() => execute(cmd));
            }
        }
    }

    public class SqlParameter
    {
        public SqlParameter() { }

        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    public class SqlTransaction
    {
        internal NpgsqlTransaction Inner { get; set; }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    /// <summary>
    /// Writes a DataTable whose column names are those of the destination table, in one binary
    /// COPY.
    /// </summary>
    public class SqlBulkCopy
    {
        private readonly SqlConnection _connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            _connection = connection;
        }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable table)
        {
            string columns = string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            SqlException.Translate(() =>
            {
                using (NpgsqlBinaryImporter importer = _connection.Inner.BeginBinaryImport(
                    string.Format("COPY {0} ({1}) FROM STDIN (FORMAT BINARY)", DestinationTableName, columns)))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        importer.WriteRow(row.ItemArray);
                    }
                    importer.Complete();
                    return 0;
                }
            });
        }
    }

    /// <summary>
    /// Every database error becomes one. Number is -2 for a timeout and 229 for a denied
    /// permission, as SQL Server numbers them.
    /// </summary>
    public sealed class SqlException : DbException
    {
        public const int Timeout = -2;
        public const int PermissionDenied = 229;

        private SqlException(string message, int number, Exception inner) : base(message, inner)
        {
            Number = number;
        }

        public int Number { get; private set; }

        internal static T Translate<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (PostgresException ex)
            {
                int number = ex.SqlState == "42501" ? PermissionDenied : ex.SqlState == "57014" ? Timeout : 0;
                throw new SqlException(ex.Message, number, ex);
            }
            catch (NpgsqlException ex)
            {
                throw new SqlException(ex.Message, ex.InnerException is TimeoutException ? Timeout : 0, ex);
            }
        }
    }
}
