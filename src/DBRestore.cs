/*
 * Restores a backup file into a separate restore database and drops it again when its schema
 * version differs from that of the live event log database. A lock-guarded static string flag lets
 * one restore run per process at a time. Start opens its own SMO server connection rather than one
 * of the lock wrappers, and it moves every file in the backup to a prefixed name so the restore
 * does not use the paths recorded in the backup. Progress events go to a callback that can abort,
 * and every failure leaves Start as a DBRestoreExc.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Bis.Core;
using EventlogWcfServer;
using Microsoft.SqlServer.Management.Smo;

namespace EventLogManager
{
    internal class DBRestore
    {
        /// <summary>
        /// Put in front of each file name taken from the backup; example: C:\Data\Log_log.ldf
        /// becomes C:\Data\restored_Log_log.ldf.
        /// </summary>
        private const string BisEventLogRestorePrefix = "restored_";

        private EventLogServerRestoreCallbacks _progressCallback;
        private Restore _restore;
        /// <summary>
        /// Set by the progress handler before Abort, so the resulting FailedOperationException is
        /// reported as a user cancel.
        /// </summary>
        private bool _restoreCanceledByUser;

        // "False" and "True".
        private static string _restoreInProgress = Boolean.FalseString;

        public void Start(EventLogServerRestoreCallbacks callbacks, string path)
        {
            var ownsRestoreFlag = false;
            try
            {
                // If there is another restore, it returns an error.

                lock (_restoreInProgress)
                {
                    if (_restoreInProgress == Boolean.TrueString)
                    {
                        throw new DBRestoreExc("Restore is in progress! Try again later.");
                    }

                    _restoreInProgress = Boolean.TrueString;
                    ownsRestoreFlag = true;
                }

                _progressCallback = callbacks;
                // Cleared for each run because the instance may be reused.
                _restoreCanceledByUser = false;

                // update EventLog Documents folder structure
                EventLogStoredDocumentsMgr.UpgradeStructure(MainStorage.Instance.RestoredDocumentsFolder);

                // Sessions on the restore database are ended first, because a restore with replace
                // cannot overwrite a database that is in use; the connection closes when the block
                // ends, on error too.
                using (var wrp = new DBServerConnectionWrp())
                {
                    // Kill  previous restored DB processes
                    wrp.Server.KillAllProcesses(CommonDeclares.BisEventLogRestoreDB);

                    BisLogger.Instance.WriteNormal("Start restore from {0}.", path);

                    _restore = new Restore();
                    _restore.Database = CommonDeclares.BisEventLogRestoreDB;
                    _restore.Action = RestoreActionType.Database;
                    _restore.PercentCompleteNotification = 1;
                    _restore.Devices.Add(new BackupDeviceItem(path, DeviceType.File));

                    // Get file info for "BisEventDB" and move it to another place.
                    var restoreDetails = _restore.ReadFileList(wrp.Server);
                    // ReadFileList gives one row per file in the backup, data and log alike, and
                    // each one gets a RelocateFile to the prefixed name in the same directory.
                    foreach (DataRow rdetailsRow in restoreDetails.Select())
                    {
                        // logical name
                        var logicalFileName = rdetailsRow["LogicalName"].ToString();

                        // physical name e.g. d:\...\BisEventLog.mdf 
                        var databaseFileInfo = new FileInfo(rdetailsRow["PhysicalName"].ToString());
                        var physicalFileName = databaseFileInfo.DirectoryName + "\\" + BisEventLogRestorePrefix + databaseFileInfo.Name;

                        _restore.RelocateFiles.Add(new RelocateFile(logicalFileName, physicalFileName));
                    }

                    // Lets an earlier restore database of the same name be overwritten instead of
                    // making the restore fail.
                    _restore.ReplaceDatabase = true;
                    _restore.PercentComplete += PercentCompleteEventHandler;
                    _restore.SqlRestore(wrp.Server);

                    // check schema version of the restored DB
                    int currentSchemaVersion;
                    // The comparison runs only when the live version can be read; otherwise the
                    // restored database is kept unchecked.
                    if (GetSchemaVersion(wrp.Server.ConnectionContext, EventLogDBMgr.Instance.ConnectionInfo.DatabaseName, out currentSchemaVersion))
                    {
                        int restoredSchemaVersion;
                        // On failure restoredSchemaVersion stays 0, so unless the live version is
                        // also 0 the mismatch branch drops the database.
                        if (!GetSchemaVersion(wrp.Server.ConnectionContext, CommonDeclares.BisEventLogRestoreDB, out restoredSchemaVersion))
                        {
                            BisLogger.Instance.WriteNormal(
                                "DBRestore: can not read the schema version for restored DB! Delete database!!");
                        }

                        // Example: live version 7 and restored version 5 give a mismatch, so the
                        // restored database is dropped and the call fails with the migration
                        // message.
                        if (currentSchemaVersion != restoredSchemaVersion)
                        {
                            DeleteRestoredDatabase(wrp.Server);

                            throw new DBRestoreExc(
                                "The version of the restored database is not up-to-date, or BISEventLog backup file is not from the current SQL Server. Please use the tool \"DB Migration\" to convert the DB backup file. After upgrade DB backup file can be used for restoring.");
                        }
                    }
                }

            }
            catch (EventLogDBConnectionExc exc)
            {
                // Connection errors are wrapped without a log line, unlike the other cases.
                throw new DBRestoreExc(exc);
            }
            catch (SqlException exc)
            {
                MainStorage.Instance.WriteLine("DBRestore:", exc);
                throw new DBRestoreExc(exc);
            }
            catch (FailedOperationException exc)
            {
                // Checked first so that a user cancel is reported with a plain message rather than
                // as an SMO failure.
                if (_restoreCanceledByUser)
                {
                    throw new DBRestoreExc("Restore cancelled by user!");
                }
                
                MainStorage.Instance.WriteLine("DBRestore:", exc);
                throw new DBRestoreExc(exc);
            }
            catch (DBRestoreExc exc)
            {
                // Logs the refusal and the version mismatch, then rethrows the exception
                // unchanged.
                MainStorage.Instance.WriteLine("DBRestore:", exc);
                throw;
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteExceptionLine(exc);
                throw new DBRestoreExc(exc);
            }
            finally
            {
                // reset restore flag, only by the call that set it
                if (ownsRestoreFlag)
                lock (_restoreInProgress)
                {
                    _restoreInProgress = Boolean.FalseString;
                }
            }
        }

        /// <summary>
        /// With PercentCompleteNotification = 1 this runs at each percent step; a false answer sets
        /// the cancel flag and aborts the restore.
        /// </summary>
        private void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e)
        {
            if (_progressCallback != null && !_progressCallback.OnRestorePercentComplete(e.Percent))
            {
                _restoreCanceledByUser = true;

                BisLogger.Instance.WriteNormal("Restore is canceled!");

                _restore.Abort();
            }
        }

        /// <summary>
        /// Reads the SchemaVersion row of MetaAttributes through three-part names, so one server
        /// connection can query both the live and the restored database; any error is logged and
        /// gives false with 0.
        /// </summary>
        private static bool GetSchemaVersion(Microsoft.SqlServer.Management.Common.ServerConnection conn, string dbName, out int schemaVersion)
        {
            schemaVersion = 0;

            try
            {
                // Makes a bracketed identifier by doubling each closing bracket: a]b becomes
                // [a]]b].
                var quotedDbName = "[" + dbName.Replace("]", "]]") + "]";
                var strSql = $"select {quotedDbName}.dbo.MetaAttributes.value from {quotedDbName}.dbo.MetaAttributes where name='SchemaVersion'";
                // With no matching row the scalar is null, which Convert.ToInt32 turns into 0 and
                // reports as success; a non-numeric value throws and gives false.
                schemaVersion = Convert.ToInt32(conn.ExecuteScalar(strSql));
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteLine(string.Format("DBRestore: can not read the schema version from database {0}!", dbName), exc);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The indexer gives null when there is no database of that name, and then nothing is
        /// dropped.
        /// </summary>
        private static void DeleteRestoredDatabase(Server server)
        {
            var restoredDatabase = server.Databases[CommonDeclares.BisEventLogRestoreDB];
            if (restoredDatabase != null)
            {
                restoredDatabase.Drop();
            }
        }
    }
}
