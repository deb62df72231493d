using Bis.Core;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EventLogManager
{
    // Class for database administration operations 
    internal class EventLogDBAdmin
    {
        /// <summary>
        /// Shrinks only the primary data file of the configured database, to its current size in MB
        /// (used plus available), so the file keeps its size: DBEntryDelete reads its free share
        /// next, and a file shrunk to its used space would be under 10 % free and lose day after
        /// day. The server wrapper holds its lock until the using block ends.
        /// </summary>
        public static void ShrinkDB()
        {
            using (var eventLogServer = EventLogDBMgr.Instance.GetEventLogServerForBackup()) {

                BisLogger.Instance.WriteNormal($"EventLogDBAdmin: Start to shrink the database!");

                foreach (FileGroup fileGroup in eventLogServer.EventLogServer.Databases[EventLogDBMgr.Instance.ConnectionInfo.DatabaseName].FileGroups) {
                    foreach (DataFile dataFile in fileGroup.Files) {
                        if (dataFile.IsPrimaryFile == false)
                            continue;
                        dataFile.Refresh();
                        // AvailableSpace and UsedSpace are in KB, so dividing by 1024 gives MB;
                        // for example 4,000 KB free plus 6,240 KB used becomes a target of 10 MB.
                        dataFile.Shrink((int)((dataFile.AvailableSpace + dataFile.UsedSpace) / 1024), ShrinkMethod.Default);
                    }
                }

                BisLogger.Instance.WriteNormal($"EventLogDBAdmin: Shrink finished successfully!");
            }
        }

        /// <summary>
        /// Uses its own unlimited-timeout Server object on a pooled logbook connection, so that
        /// space figures are current after a shrink.
        /// </summary>
        public static void RecalculateSpaceUsage()
        {
            using (var connectionWrp = EventLogDBMgr.Instance.GetEventLogDBConnection()) {

                Server svr = GetServer(connectionWrp.Connection);

                BisLogger.Instance.WriteNormal($"EventLogDBAdmin: Start to recalculate of space usage for the database!");

                svr.Databases[EventLogDBMgr.Instance.ConnectionInfo.DatabaseName].RecalculateSpaceUsage();

                BisLogger.Instance.WriteNormal($"EventLogDBAdmin: Recalculate of space usage finished successfully!");
            }
        }

        public static void RebuildIndexes()
        {
        }

        /// <summary>
        /// Gives the same result as GetPercentFreeSpace, taken from 100; a free share of 12.5 gives
        /// 87.5.
        /// </summary>
        public static bool GetPercentUsedSpace(out double usedSpace)
        {
            bool ret = GetPercentFreeSpace(out usedSpace);
            usedSpace = 100.0 - usedSpace;
            return ret;
        }

        /// <summary>
        /// Returns true only if a primary data file was found. Otherwise freeSpace stays at 100, so
        /// callers that check the return value do not act on it.
        /// </summary>
        public static bool GetPercentFreeSpace(out double freeSpace)
        {
            freeSpace = 100;
            using (var eventLogServer = EventLogDBMgr.Instance.GetEventLogServerForDBOperations()) {
                foreach (FileGroup fileGroup in eventLogServer.EventLogServer.Databases[EventLogDBMgr.Instance.ConnectionInfo.DatabaseName].FileGroups) {
                    foreach (DataFile dataFile in fileGroup.Files) {
                        if (dataFile.IsPrimaryFile == false)
                            continue;
                        // Percentage of the primary file that is unallocated; 1,000 KB free out of
                        // 10,000 KB gives 10.
                        freeSpace = dataFile.AvailableSpace / (dataFile.AvailableSpace + dataFile.UsedSpace) * 100;
                        return true;
                    }
                }
            }
            return false;
        }

        private static Server GetServer(SqlConnection connection)
        {
            // both, server and connection should be declared 
            return new Server(new ServerConnection(connection) { StatementTimeout = 0 });
        }
    }
}
