/*
 * Deletes event log database entries older than a cutoff, then shrinks the database and removes
 * stored document files created before that cutoff. Delete(bool) takes the holdback days from
 * HoldbackTimeReader, and DeleteToMakeDBFree derives them from the oldest entry. Both go through
 * the private Delete, which turns days into a cutoff; when asked to check the database, it moves
 * the cutoff one day forward per round while the primary file's free share stays below
 * EventLogDBSizeWatcher.DB_KAPAZITAET_FREI. The public DateTime overload does the removal in
 * rounds of stored procedure calls, each on its own connection, and checks
 * MainStorage.Instance.IsStoped between rounds.
 */
using Bis.Core;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Threading;

namespace EventLogManager
{
    internal class DBEntryDelete
    {
        /// <summary>
        /// CommandTimeout counts seconds, so each call of the delete stored procedure may run up to
        /// five minutes before SqlClient raises a timeout.
        /// </summary>
        private const int DBDeleteCommandTimeout = 300;                                 // timeout for request to delete database items

        /// <summary>
        /// Returning false ends the DateTime overload of Delete after the current round. That
        /// overload then returns false and skips the shrink and the stored document cleanup.
        /// </summary>
        public delegate bool OnEntriesDeletedHandler();

        /// <summary>
        /// bCheckDBFile decides whether rounds repeat with one day less holdback while free space
        /// is short. With false, exactly one cutoff is tried.
        /// </summary>
        public static void Delete(bool bCheckDBFile)
        {
            int iHoldbackDays = HoldbackTimeReader.Read();
            Delete(bCheckDBFile, iHoldbackDays);
        }

        /// <summary>
        /// Frees space regardless of the configured holdback. It starts with a cutoff just older
        /// than the oldest stored entry and lets the checked Delete move that cutoff one day
        /// forward per round while free space stays below the target.
        /// </summary>
        public static void DeleteToMakeDBFree()
        {
            BisLogger.Instance.WriteNormal($"DBEntryDelete: Delete the entries beginning from the oldest to get the {EventLogDBSizeWatcher.DB_KAPAZITAET_FREI}% free space!");

            //Get the oldest entry
            if (GetOldestEntry(out DateTime oldestDate)==false) {
                // Without an oldest date no cutoff can be computed, so nothing is removed.
                // GetOldestEntry reports false when the stored procedure returns zero or less.
                BisLogger.Instance.WriteNormal($"DBEntryDelete: Can not get the oldest item from database! Stop to delete.");
                return;
            }

            //Create a time span value starting from the oldest date through the current date
            TimeSpan timeSpan = DateTime.Now - oldestDate;

            //Get the days of time span value (consider the day remains of time span)
            int days = timeSpan.Days +1;

            // Adding one day puts the first cutoff before the oldest entry. An entry 10 days and 5
            // hours old gives Days = 10 and days = 11, so the cutoff falls near midnight eleven
            // days back. The first round may therefore remove nothing, and each later round moves
            // one day closer to today.
            Delete(true, days);
        }

        /// <summary>
        /// Every cutoff is computed from the same start time, so later rounds don't drift with the
        /// time that earlier rounds took.
        /// </summary>
        private static void Delete(bool bCheckDB, int iHoldbackDays)
        {
            // Zero is allowed and means everything up to the start time. Only negative values are
            // refused here, before any round runs.
            if (iHoldbackDays < 0) {
                BisLogger.Instance.WriteNormal($"DBEntryDelete: Calender days are invalid!");
                return;
            }
            // current date: take note of the current timestamp for this round of deletion
            DateTime dtSystemTimeAtStart = DateTime.Now;

            BisLogger.Instance.WriteNormal($"DBEntryDelete: Checking whether entries older than {iHoldbackDays} days should be deleted. [current date: '{dtSystemTimeAtStart.ToString()}']");

            // Kept across rounds, so RebuildIndexes is called at most once, after the loop, and
            // only if some round removed entries.
            bool bNeedToCleanUpDBFiles = false;
            bool bDeleteAgainBecauseDBNearlyFull;
            do {
                bDeleteAgainBecauseDBNearlyFull = false;
                DateTime dtLimit;
                // With zero days the cutoff is the start time itself, not a midnight, and no
                // second is subtracted.
                if (iHoldbackDays == 0)
                {
                    dtLimit = dtSystemTimeAtStart;
                }
                else
                {
                    // Subtracting the start's hour, minute and second aligns the cutoff to
                    // midnight. A start at 14:30:15 with 3 days gives midnight three days back,
                    // keeping only the start's fraction of a second, so whole calendar days are
                    // kept.
                    dtLimit = dtSystemTimeAtStart - new TimeSpan(iHoldbackDays, dtSystemTimeAtStart.Hour, dtSystemTimeAtStart.Minute, dtSystemTimeAtStart.Second);      // all entries older than this date and time must be deleted.

                    TimeSpan ts = new TimeSpan(0, 0, 0, 1);     // the limit is calculated 1 second earlier
                    dtLimit = dtLimit.Subtract(ts);
                }

                // do basic sanity check
                if (dtLimit > DateTime.Now + new TimeSpan(1, 0, 0, 0)) {// a future date is definitely invalid!
                    // Leaves the loop instead of returning, so RebuildIndexes still runs if an
                    // earlier round deleted entries.
                    BisLogger.Instance.WriteNormal($"DBEntryDelete: can not delete entries in the future! Stop to delete!");
                    break;
                }

                // delete
                if (Delete(dtLimit, null))
                    bNeedToCleanUpDBFiles = true;

                // finished
                BisLogger.Instance.WriteNormal($"DBEntryDelete: all entries older than {iHoldbackDays} days successfully deleted.");

                // if DB full, try to delete items with reduced hold back. Successful if more than 10% DB file free.
                if (bCheckDB) {
                    // If the free share can't be read, the loop ends after this round. A share
                    // below the target repeats the round.
                    if (EventLogDBAdmin.GetPercentFreeSpace(out double freeSpace)) {
                        if (freeSpace < EventLogDBSizeWatcher.DB_KAPAZITAET_FREI) {
                            // GetPercentFreeSpace gives a percentage, so dividing by 100 suits the
                            // P02 format: 7.5 is shown as 7.50 %.
                            BisLogger.Instance.WriteNormal($"DBEntryDelete - {(freeSpace / 100).ToString("P02")} free space available -> continue to delete...");
                            bDeleteAgainBecauseDBNearlyFull = true;
                            // One day less holdback moves the next cutoff a day closer to the
                            // start time, so the next round takes the next oldest day.
                            --iHoldbackDays;
                        }
                    }
                }
            } while (bDeleteAgainBecauseDBNearlyFull && !MainStorage.Instance.IsStoped);
            if (bNeedToCleanUpDBFiles)
                EventLogDBAdmin.RebuildIndexes();
        }

        // callback is used to check if there are more events to delete
        public static bool Delete(DateTime searchTime, OnEntriesDeletedHandler callback)
        {
            // Returns true only when a round deleted entries and the loop then ended because none
            // older than searchTime were left. A stop request or a callback returning false yields
            // false and skips ShrinkDB, RecalculateSpaceUsage and DeleteStoredDocuments, even if
            // rounds already deleted data.
            BisLogger.Instance.WriteNormal($"DBEntryDelete: Start deleting from database beginning with all prior to date {searchTime.ToString()}");
            bool bDBCleanUpNeeded = false;
            do // one entry could have two or three related 'children' - do several single DELETE instead of only at sigle DELETE with joined entries...
            {
                // Each round opens a fresh connection and disposes it before the callback and the
                // stop check, so no connection is held between rounds.
                using (var connectionWrp = EventLogDBMgr.Instance.GetEventLogDBConnection()) {
                    if (!ExistsItemOlderThan(connectionWrp.Connection, searchTime))
                        break;

                    bDBCleanUpNeeded = true;
                    DeleteEntries(connectionWrp.Connection, searchTime);
                }
                // Sleep(0) gives up the rest of the time slice so other ready threads can run
                // between rounds.
                Thread.Sleep(0);
                if (callback != null) {
                    if (!callback()) //call callback after each deletion round - otherwise too much RAM is used for large number of entries
                        return false;
                }
                // The stop request is seen only between rounds; a running delete call finishes
                // first.
                if (MainStorage.Instance.IsStoped)
                    return false;
            }
            while (true);

            if (bDBCleanUpNeeded) {
                EventLogDBAdmin.ShrinkDB();
                EventLogDBAdmin.RecalculateSpaceUsage();
                DeleteStoredDocuments(searchTime); // as of here there is no DB connection anymore!            
            }

            return bDBCleanUpNeeded;
        }

        /*===========================================================
          Private methods
        ===========================================================*/
        private static bool ExistsItemOlderThan(SqlConnection connection, DateTime searchTime)
        {
            // Calls the existsItemOlderThan procedure and treats a RETURN value above zero as
            // older entries still existing.
            BisLogger.Instance.WriteDebug($"DBEntryDelete: check if there are entries older than {searchTime}.");

            SqlCommand command = new SqlCommand("existsItemOlderThan", connection) { CommandType = CommandType.StoredProcedure };
            SqlParameter dateLimit = new SqlParameter("@dateLimit", SqlDbType.DateTime)
            { Value = searchTime };
            command.Parameters.Add(dateLimit);
            SqlParameter result = new SqlParameter() { Direction = ParameterDirection.ReturnValue };
            command.Parameters.Add(result);

            command.ExecuteNonQuery();

            BisLogger.Instance.WriteDebug($"DBEntryDelete: check if there are entries older than {searchTime} - finished.");

            return (int)result.Value > 0;
        }

        public static bool GetOldestEntry(out DateTime oldestDate)
        {
            using (var connectionWrp = EventLogDBMgr.Instance.GetEventLogDBConnection()) {
                BisLogger.Instance.WriteDebug($"DBEntryDelete: get the oldest entry.");

                SqlCommand command = new SqlCommand("getOldestItem", connectionWrp.Connection) { CommandType = CommandType.StoredProcedure };
                
                // output parameters
                oldestDate = DateTime.MinValue;
                SqlParameter oldestDateOut = new SqlParameter("@OldestDate", SqlDbType.DateTime)
                { Value = oldestDate, Direction = ParameterDirection.Output };
                command.Parameters.Add(oldestDateOut);

                // return parameter: If compatibility level < 90 throws parameter result, that has not been declared explicitly as input or output
                SqlParameter result = new SqlParameter() { Direction = ParameterDirection.ReturnValue };
                command.Parameters.Add(result);

                command.ExecuteNonQuery();
                if ((int)result.Value > 0) // something read?
                {
                    oldestDate = (DateTime)oldestDateOut.Value; // get the read oldest date
                }

                BisLogger.Instance.WriteDebug($"DBEntryDelete: get the oldest entry - finished.");

                return (int)result.Value > 0;
            }
        }

        /// <summary>
        /// Runs deleteItemsOlderThan once with the longer timeout. Its RETURN value is taken as the
        /// count of removed items and is used only for the debug timing line.
        /// </summary>
        private static void DeleteEntries(SqlConnection connection, DateTime searchTime)
        {
            BisLogger.Instance.WriteDebug($"DBEntryDelete: delete entries older than {searchTime} from database.");

            SqlCommand command = new SqlCommand("deleteItemsOlderThan", connection)
            {   CommandType = CommandType.StoredProcedure,
                CommandTimeout = DBDeleteCommandTimeout
            };

            SqlParameter dateLimit = new SqlParameter("@dateLimit", SqlDbType.DateTime)
            { Value = searchTime };
            command.Parameters.Add(dateLimit);

            SqlParameter result = new SqlParameter()
            {
                Direction = ParameterDirection.ReturnValue
            };
            command.Parameters.Add(result);

            DateTime dtExecutionStart = DateTime.Now;
            command.ExecuteNonQuery();
            int iDeletedItemsCount = (int)result.Value;
            TimeSpan deleteTime = DateTime.Now - dtExecutionStart;

            // The rate is items divided by elapsed seconds: 2000 items in 500 ms give 2000 / 0.5 =
            // 4000 per second.
            int eventsPerSecond = (int)(iDeletedItemsCount / (deleteTime.TotalMilliseconds / 1000));
            BisLogger.Instance.WriteDebug("\t{0} items deleted! {1} per second! Needed {2} ms.", 
                iDeletedItemsCount,
                eventsPerSecond,
                deleteTime.TotalMilliseconds);
        }

        /// <summary>
        /// Walks every file under the stored documents folder, subfolders included, and deletes
        /// those created before searchTime in batches of up to 500 paths. It then removes folders
        /// left empty. A missing folder is only logged.
        /// </summary>
        private static void DeleteStoredDocuments(DateTime searchTime)
        {
            DirectoryInfo info = new DirectoryInfo(MainStorage.Instance.StoredDocumentsFolder);
            if (!info.Exists)
            {
                BisLogger.Instance.WriteNormal("DeleteStoredDocuments: invalid directory {0}!", MainStorage.Instance.StoredDocumentsFolder);
                return;
            }

            BisLogger.Instance.WriteNormal($"DeleteStoredDocuments: Deleting files older as {searchTime.ToString()}!");

            ArrayList filesToDelete = new ArrayList(500);

            FileInfo[] files = info.GetFiles("*.*", SearchOption.AllDirectories);
            foreach (FileInfo file in files)
            {
                BisLogger.Instance.WriteNormal($"DeleteStoredDocuments: creation time of current file '{file.CreationTime}'!");
                // Creation time decides, not last write time. Files created exactly at searchTime
                // are kept.
                if (file.CreationTime < searchTime)
                {
                    filesToDelete.Add(file.FullName);
                }

                if (500 == filesToDelete.Count)
                {
                    DeleteFiles(filesToDelete);
                    filesToDelete.Clear();
                }
            }

            // Deletes the remaining paths, fewer than 500 and possibly none.
            DeleteFiles(filesToDelete);
            DeleteAllEmptyDirectories(MainStorage.Instance.StoredDocumentsFolder);
        }

        /// <summary>
        /// Removes empty subfolders depth first, so a folder holding only empty subfolders is
        /// emptied before its own check and then removed too. The start folder itself is never
        /// deleted.
        /// </summary>
        private static void DeleteAllEmptyDirectories(string startDirectory)
        {
            foreach (string sub in Directory.GetDirectories(startDirectory)) {
                DeleteAllEmptyDirectories(sub);
                if (Directory.GetFileSystemEntries(sub).Length == 0) {
                        Directory.Delete(sub, false);
                }
            }
        }

        /// <summary>
        /// A file that can't be deleted is logged and skipped, and the other paths are still tried.
        /// </summary>
        private static void DeleteFiles(ArrayList filesToDelete)
        {
            foreach (string file in filesToDelete) {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    MainStorage.Instance.WriteLine($"DeleteStoredDocuments: Can not delete file {file}!", ex);
                }
            }
        }
    }
}
