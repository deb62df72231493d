/*
 * Drives the backup and restore entry points of WcfActions, handing each one a callbacks object
 * that wraps a StringWriter, so every progress line the server sends can be checked as plain text.
 * Backups go to a temporary folder, and restores read those files back into the restore database,
 * which Restored queries. The Client's OnLine hook runs before each line is recorded. That lets a
 * test start a second backup or restore while the first is still running, or make the client fail
 * partway through. Every test shares the Manager collection fixture, so all of them run one after
 * another against one live database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EventlogWcfServer;
using Xunit;

namespace EventLogManager.Tests
{
    [Collection("Manager")]
    public class ClientInterfaceTests
    {
        /// <summary>
        /// Holds every backup file these tests write; Backup creates the folder when it is first
        /// needed.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "EventLogManagerTests");

        /// <summary>
        /// A client whose every line runs an action first.
        /// </summary>
        private class Client : StringWriter
        {
            /// <summary>
            /// The default does nothing, so a plain client just records what it receives.
            /// </summary>
            public Action OnLine = () => { };

            public override void WriteLine(string value)
            {
                // Runs before the base write, so an action that throws keeps the line out of the
                // recorded output.
                OnLine();
                base.WriteLine(value);
            }
        }

        /// <summary>
        /// Deletes any earlier file of that name first, so a file found afterwards can only come
        /// from this call; returns all text the client received.
        /// </summary>
        private static string Backup(string name, bool deleteEntries, Client client = null)
        {
            client = client ?? new Client();
            Directory.CreateDirectory(Folder);
            File.Delete(Path.Combine(Folder, name));
            new WcfActions().OnStartBackup(new EventLogServerBackupCallbacks(client), Path.Combine(Folder, name), deleteEntries);
            return client.ToString();
        }

        private static void Restore(string name, Client client = null)
        {
            new WcfActions().OnStartRestore(new EventLogServerRestoreCallbacks(client ?? new Client()), Path.Combine(Folder, name));
        }

        private static long Restored(string sql)
        {
            // count(*) comes back from PostgreSQL as bigint, hence the cast to long.
            return (long)Manager.Sql(sql, CommonDeclares.BisEventLogRestoreDB);
        }

        [Fact]
        public void BackupReportsProgressAndWritesTheFile()
        {
            string output = Backup("plain.backup", false);

            Assert.Contains("Backup 100 %", output);
            Assert.Contains("Backup finished", output);
            Assert.True(new FileInfo(Path.Combine(Folder, "plain.backup")).Length > 0);
        }

        [Fact]
        public void BackupWithDeleteRemovesOlderEntriesAndDocuments()
        {
            // One entry a minute in the past and one an hour ahead; only the older one falls
            // before the backup's start.
            Manager.Sql("insert into dbo.Events (EventTime, Source, EventText) values " +
                        "(now() - interval '1 minute', 'BackupOld', 'goes'), (now() + interval '1 hour', 'BackupNew', 'stays')");
            // The yyyy/MM/dd folder matches the date in the name, 14.12.2026 08:00:00 in
            // ddMMyyyyHHmmss, the layout in which stored documents are kept.
            string document = Path.Combine(MainStorage.Instance.StoredDocumentsFolder, "2026/12/14/old_14122026080000_1.png");
            Directory.CreateDirectory(Path.GetDirectoryName(document));
            File.WriteAllText(document, "");
            // Waits past a full second, so the backup begins in a later second than the rows and
            // the file written above.
            Thread.Sleep(1100);

            string output = Backup("delete.backup", true);

            Assert.Contains("Deleting entries", output);
            Assert.Equal(0, Manager.Count("Source = 'BackupOld'"));
            Assert.Equal(1, Manager.Count("Source = 'BackupNew'"));
            Assert.False(File.Exists(document));
            // The flag must still read true after the call returns.
            Assert.True(DBBackup.IsBackupAndDelete);
            // The future entry would otherwise stay in the shared database and count in later
            // tests.
            Manager.Sql("delete from dbo.Events where Source = 'BackupNew'");
        }

        [Fact]
        public void BackupsWaitForTheOneInProgress()
        {
            var refusals = new List<string>();
            var client = new Client();
            // The first line the server writes triggers two more attempts while the first backup
            // is still running; once both are refused, later lines pass straight through. Each
            // attempt must throw at once rather than wait.
            client.OnLine = () =>
            {
                while (refusals.Count < 2)
                    refusals.Add(Assert.Throws<DBBackupExc>(() => Backup("second.backup", false)).Message);
            };

            Backup("first.backup", false, client);

            Assert.Equal(new[] { "Backup is in progress! Try again later.", "Backup is in progress! Try again later." }, refusals);
            Assert.True(File.Exists(Path.Combine(Folder, "first.backup")));
            Assert.False(File.Exists(Path.Combine(Folder, "second.backup")));
        }

        [Fact]
        public void BackupThatCannotFinishLeavesNoFile()
        {
            // Every write fails, and the backup must report this as a cancellation and leave no
            // partial file.
            var goneClient = new Client { OnLine = () => throw new IOException("the client is gone") };
            Assert.Contains("cancelled by user", Assert.Throws<DBBackupExc>(() => Backup("cancelled.backup", false, goneClient)).Message);
            Assert.False(File.Exists(Path.Combine(Folder, "cancelled.backup")));

            // A target folder that does not exist must also fail with DBBackupExc.
            Assert.Throws<DBBackupExc>(() => Backup("missing/folder.backup", false));
            Assert.False(File.Exists(Path.Combine(Folder, "missing/folder.backup")));
        }

        [Fact]
        public void RestoreCreatesTheRestoreDatabaseAndUpgradesItsDocumentsFolder()
        {
            Manager.Sql("insert into dbo.Events (EventTime, Source, EventText) values (now(), 'RestoreTest', 'kept')");
            // A document in the old flat layout; the restore is expected to move it into the dated
            // folder from its name, 01022025 giving 2025/02/01.
            string document = Path.Combine(MainStorage.Instance.RestoredDocumentsFolder, "restored_01022025120000_1.png");
            string upgraded = Path.Combine(MainStorage.Instance.RestoredDocumentsFolder, "2025/02/01/restored_01022025120000_1.png");
            // Removing the target first means its presence afterwards can only come from this
            // restore.
            File.Delete(upgraded);
            File.WriteAllText(document, "");
            Backup("restore.backup", false);
            // Deleted after the backup, so the row exists only in the backup file and, once
            // restored, in the restore database.
            Manager.Sql("delete from dbo.Events where Source = 'RestoreTest'");
            var refusals = new List<string>();
            var client = new Client();
            client.OnLine = () =>
            {
                while (refusals.Count < 2)
                    refusals.Add(Assert.Throws<DBRestoreExc>(() => Restore("restore.backup")).Message);
            };

            Restore("restore.backup", client);

            Assert.Equal(new[] { "Restore is in progress! Try again later.", "Restore is in progress! Try again later." }, refusals);
            Assert.Equal(1, Restored("select count(*) from dbo.Events where Source = 'RestoreTest'"));
            // The restore must not write the row back into the live database.
            Assert.Equal(0, Manager.Count("Source = 'RestoreTest'"));
            Assert.False(File.Exists(document));
            Assert.True(File.Exists(upgraded));
        }

        [Fact]
        public void RestoreOfAnotherSchemaVersionIsDroppedAgain()
        {
            Backup("schema.backup", false);
            // Raises the live schema version after the backup was taken, so the backup no longer
            // matches it and the restore must refuse it.
            Manager.Sql("update dbo.MetaAttributes set Value = '99' where Name = 'SchemaVersion'");
            try
            {
                Assert.Contains("not up-to-date", Assert.Throws<DBRestoreExc>(() => Restore("schema.backup")).Message);
            }
            finally
            {
                // Runs even when the assertion fails, so later tests work against version 1 again.
                Manager.Sql("update dbo.MetaAttributes set Value = '1' where Name = 'SchemaVersion'");
            }
            // A refused restore must not leave the restore database behind.
            Assert.Equal(0, (long)Manager.Sql("select count(*) from pg_database where datname = '" + CommonDeclares.BisEventLogRestoreDB + "'"));
        }
    }
}
