using Microsoft.Data.SqlClient;

namespace EventLogManager.Common
{
    /// <summary>
    /// Collects the entries of one queued file and writes them to the log database in one flush.
    /// </summary>
    public interface IEventLogWriter
    {
        void SetAdditionalConnection(IAdditionalConnection connection);
        void ClearCache(bool written);
        void Init(string collation);
        void Flush(SqlConnection connection, SqlTransaction transaction);
        void CollectEvent(BisEventLogEntry entry);
        void ClearCacheForDBBackupAndDelete();
    }

    /// <summary>
    /// Gives the writer a connection to the filter database; the caller owns and disposes it.
    /// </summary>
    public interface IAdditionalConnection
    {
        SqlConnection GetConnection();
    }
}
