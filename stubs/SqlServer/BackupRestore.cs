// Stand-in for SMO's Backup and Restore (Microsoft.SqlServer.Management.Smo), with PostgreSQL's
// pg_dump and pg_restore. A backup file is a pg_dump archive (custom format) of one database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum DeviceType { File }
    public enum BackupActionType { Database }
    public enum BackupTruncateLogType { NoTruncate }
    public enum RestoreActionType { Database }

    public class BackupDeviceItem
    {
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; private set; }
        public DeviceType DeviceType { get; private set; }
    }

    public class RelocateFile
    {
        public RelocateFile(string logicalFileName, string physicalFileName)
        {
            LogicalFileName = logicalFileName;
            PhysicalFileName = physicalFileName;
        }

        public string LogicalFileName { get; private set; }
        public string PhysicalFileName { get; private set; }
    }

    public class PercentCompleteEventArgs : EventArgs
    {
        public PercentCompleteEventArgs(int percent)
        {
            Percent = percent;
        }

        public int Percent { get; private set; }
    }

    public delegate void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e);

    /// <summary>
    /// Runs pg_dump or pg_restore with verbose output. The percent rises with the tables whose
    /// data is done and ends with 100. After Abort, or when the tool fails, it throws
    /// FailedOperationException.
    /// </summary>
    public abstract class BackupRestoreBase
    {
        private Process _process;
        private bool _aborted;

        public string Database { get; set; }
        public int PercentCompleteNotification { get; set; } = 10;
        public List<BackupDeviceItem> Devices { get; } = new List<BackupDeviceItem>();

        public event PercentCompleteEventHandler PercentComplete;

        public void Abort()
        {
            _aborted = true;
            try
            {
                _process?.Kill();
            }
            catch (InvalidOperationException)
            {
                // it has ended already
            }
        }

        protected string FilePath { get { return Devices.Single().Name; } }

        /// <summary>
        /// Runs the tool and gives its standard output; tableDoneMarker starts each line of its
        /// verbose output that tells that one table of tableCount is done.
        /// </summary>
        protected string RunTool(Server server, string tool, string arguments, string tableDoneMarker = null, int tableCount = 0)
        {
            var settings = server.ConnectionContext.Settings;
            var postgres = server.ConnectionContext.SqlConnectionObject.Inner;
            var start = new ProcessStartInfo(tool, string.Format("-h {0} -p {1} -U \"{2}\" -w {3}", postgres.Host, postgres.Port, settings.UserID, arguments))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (!string.IsNullOrEmpty(settings.Password))
            {
                start.EnvironmentVariables["PGPASSWORD"] = settings.Password;
            }

            _aborted = false;
            var errors = new StringBuilder();
            int tablesDone = 0, lastPercent = 0;
            using (_process = Process.Start(start))
            {
                var output = _process.StandardOutput.ReadToEndAsync();
                string line;
                while ((line = _process.StandardError.ReadLine()) != null)
                {
                    errors.AppendLine(line);
                    if (tableDoneMarker == null || !line.Contains(tableDoneMarker))
                        continue;
                    int percent = Math.Min(99, 100 * ++tablesDone / Math.Max(1, tableCount));
                    if (percent >= lastPercent + PercentCompleteNotification)
                    {
                        lastPercent = percent;
                        PercentComplete?.Invoke(this, new PercentCompleteEventArgs(percent));
                    }
                }
                _process.WaitForExit();
                if (_aborted)
                    throw new FailedOperationException(tool + " aborted.");
                if (_process.ExitCode != 0)
                    throw new FailedOperationException(tool + " failed: " + errors);
                if (tableDoneMarker != null)
                    PercentComplete?.Invoke(this, new PercentCompleteEventArgs(100));
                return output.Result;
            }
        }

        protected static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }

    public class Backup : BackupRestoreBase
    {
        public BackupActionType Action { get; set; }
        public bool Incremental { get; set; }
        /// <summary>
        /// pg_dump writes a new file either way.
        /// </summary>
        public bool Initialize { get; set; }
        public BackupTruncateLogType LogTruncation { get; set; }

        public void SqlBackup(Server server)
        {
            // pg_dump would write to its standard output; SQL Server cannot open such a device.
            if (string.IsNullOrEmpty(FilePath))
                throw new FailedOperationException("Cannot open backup device ''.");
            int tables;
            using (var connection = server.ConnectionContext.ConnectTo(Database))
            {
                connection.Open();
                tables = Convert.ToInt32(new Microsoft.Data.SqlClient.SqlCommand(
                    "select count(*) from pg_tables where schemaname not in ('pg_catalog', 'information_schema')", connection).ExecuteScalar());
            }
            RunTool(server, "pg_dump", string.Format("-Fc -v -f {0} {1}", Quote(FilePath), Quote(Database)), "dumping contents of table", tables);
        }
    }

    public class Restore : BackupRestoreBase
    {
        public RestoreActionType Action { get; set; }
        public bool ReplaceDatabase { get; set; }
        /// <summary>
        /// PostgreSQL places a database's files itself; they are kept as asked.
        /// </summary>
        public List<RelocateFile> RelocateFiles { get; } = new List<RelocateFile>();

        /// <summary>
        /// The database of the backup file: LogicalName is its name, and PhysicalName too, as a
        /// dump names no data files.
        /// </summary>
        public DataTable ReadFileList(Server server)
        {
            var list = new DataTable();
            list.Columns.Add("LogicalName");
            list.Columns.Add("PhysicalName");
            string database = Regex.Match(TableOfContents(server), @"^;\s+dbname: (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;
            list.Rows.Add(database, database);
            return list;
        }

        /// <summary>
        /// Creates the target database again and restores the backup file into it.
        /// </summary>
        public void SqlRestore(Server server)
        {
            int tables = TableOfContents(server).Split('\n').Count(l => l.Contains(" TABLE DATA "));
            string name = ServerConnection.QuoteName(Database);
            if (ReplaceDatabase)
            {
                server.ConnectionContext.Execute("drop database if exists " + name).ExecuteNonQuery();
            }
            server.ConnectionContext.Execute("create database " + name).ExecuteNonQuery();
            RunTool(server, "pg_restore", string.Format("-v --no-owner -d {0} {1}", Quote(Database), Quote(FilePath)), "processing data for table", tables);
        }

        private string TableOfContents(Server server)
        {
            return RunTool(server, "pg_restore", "-l " + Quote(FilePath));
        }
    }
}
