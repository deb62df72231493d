/*
 * Runs a full SQL Server backup of the event log database into a file through SMO, reports
 * progress to a callback that may cancel it, and can afterwards delete entries. A static string
 * flag, guarded by a lock, lets one backup run per process at a time, and a second call is
 * refused. Start gets its server from a wrapper built over the backup lock, and every failure
 * leaves Start as a DBBackupExc. The progress handlers share the cancel flag and the callback with
 * Start through instance fields.
 */
using System;
using System.Data.SqlClient;
using Bis.Core;
using EventlogWcfServer;
using Microsoft.SqlServer.Management.Smo;

namespace EventLogManager
{
    internal class DBBackup
    {
        #region private field

        private Backup _backup;
        /// <summary>
        /// Set by the progress or delete handler when the callback asks to stop; Start reads it to
        /// tell a cancel from a real failure and to keep cancels out of the log.
        /// </summary>
        private bool _backupCanceledByUser;
        private EventLogServerBackupCallbacks _progressCallback;

        // "False" and "True".
        private static string _backupInProgress = Boolean.FalseString;

        #endregion private field

        #region public field
        /// <summary>
        /// Set to true after a backup that deleted entries; nothing in this class resets it.
        /// </summary>
        public static bool IsBackupAndDelete = false;
        #endregion

        #region public function

        /// <summary>
        /// Do database backup.
        /// </summary>
        /// <param name="callbacks">callback.</param>
        /// <param name="path">Path to backup-file.</param>
        /// <param name="deleteEntries">true, if entries must be deleted with timestamp == now.</param>
        /// <exception cref="DBBackupExc"></exception>
        public void Start(EventLogServerBackupCallbacks callbacks, string path, bool deleteEntries)
        {
            // Stays false until this call owns the in-progress flag, so a refused call never
            // deletes the file of the backup that is running.
            var deleteBackupFileOnError = false;
            var ownsBackupFlag = false;

            try
            {
                // If there is another backup, it returns an error.

                lock (_backupInProgress)
                {
                    if (_backupInProgress == Boolean.TrueString)
                    {
                        throw new DBBackupExc("Backup is in progress! Try again later.");
                    }

                    _backupInProgress = Boolean.TrueString;
                    ownsBackupFlag = true;
                }

                // Reset for each run because the instance may be reused; a stale true would turn a
                // later failure into a cancel message.
                _backupCanceledByUser = false;
                deleteBackupFileOnError = true;

                // callback
                _progressCallback = callbacks;

                // prepare 'now'
                var nowDt = DateTime.Now;

                // nowDt is taken before the backup starts and is what DBEntryDelete.Delete gets
                // later; the server wrapper lives only for the backup itself.
                using (var wrp = EventLogDBMgr.Instance.GetEventLogServerForBackup())
                {
                    BisLogger.Instance.WriteNormal("Start backup {0} to {1}.", EventLogDBMgr.Instance.ConnectionInfo.DatabaseName, path);

                    _backup = new Backup
                    {
                        Action = BackupActionType.Database,
                        Database = EventLogDBMgr.Instance.ConnectionInfo.DatabaseName,
                        Incremental = false, // Differential backup will not work.
                        Initialize = false, // Append backup in existing file.
                        LogTruncation = BackupTruncateLogType.NoTruncate,
                        PercentCompleteNotification = 1
                    };
                    // With PercentCompleteNotification = 1 this fires at every percent step, and
                    // each step asks the callback whether to go on.
                    _backup.PercentComplete += PercentCompleteEventHandler;
                    _backup.Devices.Add(new BackupDeviceItem(path, DeviceType.File));
                    // Blocks until the backup ends; an Abort from the handler ends it early,
                    // either by an exception caught below or by a return that the cancel check
                    // after the block sees.
                    _backup.SqlBackup(wrp.EventLogServer);
                }

                // The file is complete here, so a later failure such as a false OnBackupFinished
                // or a cancel during deletion keeps it; only the cancel check just below still
                // deletes it.
                deleteBackupFileOnError = false;

                if (_backupCanceledByUser)
                {
                    deleteBackupFileOnError = true;

                    throw new DBBackupExc("Backup cancelled by user!");
                }

                if (!_progressCallback.OnBackupFinished())
                {
                    throw new DBBackupExc("Error in OnBackupFinished! Backup is not completely finishied.");
                }

                // Example: OnDeletingEntries returns false, so OnEntriesDeleted throws a
                // DBBackupExc with the cancel flag set; it is rethrown without a log line, the
                // file is kept and IsBackupAndDelete is not set.
                if (deleteEntries)
                {
                    var onDeletingEntries = new DBEntryDelete.OnEntriesDeletedHandler(OnEntriesDeleted);
                    DBEntryDelete.Delete(nowDt, onDeletingEntries);
                    IsBackupAndDelete = true;
                }
            }
            catch (EventLogDBConnectionExc exc)
            {
                MainStorage.Instance.WriteLine("DBBackup:", exc);
                throw new DBBackupExc(exc);
            }
            catch (SqlException exc)
            {
                MainStorage.Instance.WriteLine("DBBackup:", exc);
                throw new DBBackupExc(exc);
            }
            catch (FailedOperationException exc)
            {
                // Checked first so that a user cancel is reported with a plain message rather than
                // as an SMO failure.
                if (_backupCanceledByUser)
                {
                    throw new DBBackupExc("Backup cancelled by user!");
                }
                
                MainStorage.Instance.WriteLine("DBBackup:", exc);
                throw new DBBackupExc(exc);
            }
            catch (DBBackupExc ex)
            {
                // Covers the refusal, cancels and callback failures thrown above; cancels are
                // rethrown without a log line.
                if (!_backupCanceledByUser)
                {
                    MainStorage.Instance.WriteLine("DBBackup:", ex);
                }

                throw;
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteExceptionLine(exc);
                throw new DBBackupExc(exc);
            }
            finally
            {
                // Runs on both success and failure; the in-progress flag is cleared only by the
                // call that set it, not by one that was refused because another backup was running.
                if (deleteBackupFileOnError)
                {
                    DeleteBackupFile(path);
                }

                // reset back up flag
                if (ownsBackupFlag)
                lock (_backupInProgress)
                {
                    _backupInProgress = Boolean.FalseString;
                }
            }
        }
        
        #endregion public function

        #region private function

        /// <summary>
        /// If the backup-file exists, it deletes the file.
        /// </summary>
        /// <param name="path">Path to backup-file for deleting.</param>
        private static void DeleteBackupFile(string path)
        {
            // Errors are logged and swallowed because this runs in finally, where a throw would
            // replace the exception already leaving Start.
            try
            {
                BisLogger.Instance.WriteNormal("DBBackup: check if backup file is to be deleted {0}.", path);

                if (System.IO.File.Exists(path))
                {
                    BisLogger.Instance.WriteNormal("DBBackup: delete backup file {0}.", path);

                    System.IO.File.Delete(path);
                }
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteLine("DBBackup: error to delete backup file.", exc);
            }
        }

        /// <summary>
        /// Runs while SqlBackup still blocks Start; on a false answer the flag is set before Abort,
        /// so Start sees it when the abort comes back.
        /// </summary>
        private void PercentCompleteEventHandler(object sender, PercentCompleteEventArgs e)
        {
            if (_progressCallback != null && !_progressCallback.OnBackupPercentComplete(e.Percent))
            {
                _backupCanceledByUser = true;

                BisLogger.Instance.WriteNormal("Backup cancelled by user!");
                _backup.Abort();
            }
        }

        /// <summary>
        /// Passed to DBEntryDelete.Delete as its progress check; it never returns false but ends
        /// the deletion by throwing.
        /// </summary>
        private bool OnEntriesDeleted()
        {
            if (_progressCallback != null && !_progressCallback.OnDeletingEntries())
            {
                _backupCanceledByUser = true;

                BisLogger.Instance.WriteNormal("Backup: delete items cancelled by user!");

                throw new DBBackupExc("Backup: delete items cancelled by user!");
            }
            return true;
        }

        #endregion private function
    }
}
