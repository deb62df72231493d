using System;
using System.Collections.Generic;
using System.Data;
using Bis.Core;
using EventLogManager.Common;
using Microsoft.Data.SqlClient;

namespace EventLogManager.BulkWriter
{
    /// <summary>
    /// Collects the entries of one queued file in a table shaped like the events table and writes
    /// them in one bulk copy. Each source not yet written goes into the filter database.
    /// </summary>
    internal class EventLogBulkWriter : IEventLogWriter
    {
        private const int SqlPermissionDenied = 229;
        private const string EventsTable = "dbo.Events";
        private const string InsertSource = "insert into dbo.Sources (Name) select @name where not exists (select 1 from dbo.Sources where Name = @name)";

        private readonly DataTable _events = new DataTable();
        private HashSet<string> _writtenSources = new HashSet<string>(StringComparer.Ordinal);
        private IAdditionalConnection _additionalConnection;

        public EventLogBulkWriter()
        {
            _events.Columns.Add("EventTime", typeof(DateTime));
            _events.Columns.Add("Source", typeof(string));
            _events.Columns.Add("EventText", typeof(string));
        }

        public void SetAdditionalConnection(IAdditionalConnection connection)
        {
            _additionalConnection = connection;
        }

        /// <summary>
        /// The written sources are compared as the database collation compares them:
        /// case-insensitively for a _CI_ collation.
        /// </summary>
        public void Init(string collation)
        {
            bool caseInsensitive = collation != null && collation.IndexOf("_CI_", StringComparison.OrdinalIgnoreCase) >= 0;
            _writtenSources = new HashSet<string>(caseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }

        public void CollectEvent(BisEventLogEntry entry)
        {
            _events.Rows.Add(entry.Time, entry.Source, entry.Text);
        }

        public void Flush(SqlConnection connection, SqlTransaction transaction)
        {
            try
            {
                new SqlBulkCopy(connection) { DestinationTableName = EventsTable }.WriteToServer(_events);
                WriteSources();
            }
            catch (SqlException ex) when (ex.Number == SqlPermissionDenied)
            {
                throw new EventWriterExc(EventWriterExc.EXC_TYPE.eve_no_permission, "EventLogBulkWriter: no permission to write the events! " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The insert runs only when the source is missing in the filter database.
        /// </summary>
        private void WriteSources()
        {
            var newSources = new HashSet<string>(_writtenSources.Comparer);
            foreach (DataRow row in _events.Rows)
            {
                if (!_writtenSources.Contains((string)row["Source"]))
                    newSources.Add((string)row["Source"]);
            }
            if (newSources.Count == 0)
                return;

            using (SqlConnection filterConnection = _additionalConnection.GetConnection())
            {
                filterConnection.Open();
                foreach (string source in newSources)
                {
                    var command = new SqlCommand(InsertSource, filterConnection);
                    command.Parameters.Add(new SqlParameter("@name", source));
                    command.ExecuteNonQuery();
                    _writtenSources.Add(source);
                }
            }
        }

        /// <summary>
        /// Empties the collected entries; when they were not written, it logs how many are dropped.
        /// </summary>
        public void ClearCache(bool written)
        {
            if (!written && _events.Rows.Count > 0)
            {
                BisLogger.Instance.WriteWarning("EventLogBulkWriter: {0} events were not written and are dropped!", _events.Rows.Count);
            }
            _events.Clear();
        }

        public void ClearCacheForDBBackupAndDelete()
        {
            _writtenSources.Clear();
        }
    }
}
