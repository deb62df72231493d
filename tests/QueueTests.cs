/*
 * Tests for the event writer: each test queues event files or events, runs a bulk
 * EventLogEntryWriter over them, then checks which queued files are gone and which rows reached
 * dbo.Events or the dbo.Sources table of the BISEventLogFilter database. The tests share these
 * tables and the queue directories, so each one first deletes rows and files under its own name
 * prefix.
 */
using System.IO;
using EventlogFilesHandler;
using EventlogWcfServer;
using EventLogManager.Common;
using Xunit;

namespace EventLogManager.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, never in parallel.
    /// </summary>
    [Collection("Manager")]
    public class QueueTests
    {
        private static EventLogEntryWriter NewEntryWriter()
        {
            return new EventLogEntryWriter(EventWriterFactory.CreateWriter(WRITER_TYPE.wt_bulk));
        }

        /// <summary>
        /// Counts exact-name rows in the filter database; the scalar is cast to long to match a
        /// 64-bit count(*).
        /// </summary>
        private static long Sources(string name)
        {
            return (long)Manager.Sql("select count(*) from dbo.Sources where Name = '" + name + "'", "BISEventLogFilter");
        }

        [Fact]
        public void QueuedFilesGoIntoTheLogAndTheirSourcesIntoTheFilterDatabase()
        {
            Manager.Sql("delete from dbo.Events where Source like 'Queue%'");
            Manager.Sql("delete from dbo.Sources where Name like 'Queue%'", "BISEventLogFilter");
            string first = Manager.QueueFile("first.evt", "2026-12-14 10:00:00\tQueueDoor\tOpened", "2026-12-14 10:00:01\tQueueDoor\tClosed");
            // The text after the source holds a tab, which must stay inside EventText rather than
            // split the line.
            string second = Manager.QueueFile("second.evt", "2026-12-14 10:00:02\tQueueCamera\tMotion\twith a tab");

            NewEntryWriter().Run();

            Assert.False(File.Exists(first));
            Assert.False(File.Exists(second));
            Assert.Equal(2, Manager.Count("Source = 'QueueDoor' and EventTime >= '2026-12-14 10:00:00'"));
            // The C# string "\\t" yields \t, which the E'' escape string turns back into a tab.
            Assert.Equal(1, Manager.Count("Source = 'QueueCamera' and EventText = E'Motion\\twith a tab'"));
            // QueueDoor comes from two lines yet must appear as one source row.
            Assert.Equal(1, Sources("QueueDoor"));
            Assert.Equal(1, Sources("QueueCamera"));
        }

        [Fact]
        public void FileWithABadLineIsSetAsideAndPutBackAtTheNextStart()
        {
            Manager.Sql("delete from dbo.Events where Source like 'Bad%'");
            string bad = Manager.QueueFile("bad.evt", "2026-12-14 11:00:00\tBadFile\tfine", "no time here");
            string setAside = Path.Combine(EventlogFilesHandler.Common.EventlogEntriesDirectory + EventLogFilesDeclares.BackupDirectoryNameSuffix, "2026_12_14", "bad.evt");
            // Removes any copy left by an earlier run, so the later File.Exists check proves this
            // run set the file aside.
            File.Delete(setAside);

            EventLogEntryWriter writer = NewEntryWriter();
            writer.Run();

            Assert.False(File.Exists(bad));
            Assert.True(File.Exists(setAside));
            // The reason file sits beside the set-aside file and names the line that could not be
            // read.
            Assert.Contains("no time here", File.ReadAllText(setAside + EventLogFilesDeclares.BackupReasonFileExtention));
            // The valid first line is not written either, so the whole file is held back.
            Assert.Equal(0, Manager.Count("Source = 'BadFile'"));

            EventLogDirectoryMgr.MoveFilesFromBackupedFolder();
            Assert.True(File.Exists(bad));
            Assert.False(File.Exists(setAside + EventLogFilesDeclares.BackupReasonFileExtention));
            File.Delete(bad);
        }

        [Fact]
        public void MissingWritePermissionKeepsTheFileUntilItIsGranted()
        {
            string file = Manager.QueueFile("permission.evt", "2026-12-14 12:00:00\tPermissionTest\tkept");
            EventLogEntryWriter writer = NewEntryWriter();
            Manager.Sql("revoke insert on dbo.Events from \"LogbuchWriter\"");
            // The finally block restores the grant even when an assertion fails, so later tests
            // can still insert.
            try
            {
                writer.Run();
                Assert.Equal((int)LogBookState.ELM_NO_WRITE_PERMISSION, EventLogServerStateCallbacks.LastState);
                Assert.True(File.Exists(file));
            }
            finally
            {
                Manager.Sql("grant insert on dbo.Events to \"LogbuchWriter\"");
            }

            // The same writer instance, run again, picks up the file it kept.
            writer.Run();
            Assert.Equal((int)LogBookState.ELM_PROCESSING, EventLogServerStateCallbacks.LastState);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SourcesCacheComparesAsTheCollation()
        {
            Manager.Sql("delete from dbo.Sources where Name ilike 'casetest%'", "BISEventLogFilter");
            // The source names get collation.Length as suffix: 20 for Latin1_General_CI_AS and 7
            // for C.UTF-8.
            foreach (string collation in new[] { "Latin1_General_CI_AS", "C.UTF-8" })
            {
                IEventLogWriter writer = EventWriterFactory.CreateWriter(WRITER_TYPE.wt_bulk);
                new EventLogEntryWriter(writer);
                writer.Init(collation);
                writer.CollectEvent(new BisEventLogEntry(System.DateTime.Now, "CaseTest" + collation.Length, "a"));
                writer.CollectEvent(new BisEventLogEntry(System.DateTime.Now, "CASETEST" + collation.Length, "b"));
                using (EventLogConnectionWrp connection = EventLogDBMgr.Instance.GetEventLogDBConnection())
                {
                    writer.Flush(connection.Connection, null);
                }
            }

            // Under the case-insensitive collation, CaseTest20 and CASETEST20 count as one source,
            // so one row.
            Assert.Equal(1, (long)Manager.Sql("select count(*) from dbo.Sources where Name ilike 'casetest20'", "BISEventLogFilter"));
            // Under C.UTF-8 the two spellings differ, so both rows are stored.
            Assert.Equal(2, (long)Manager.Sql("select count(*) from dbo.Sources where Name ilike 'casetest7'", "BISEventLogFilter"));
        }
    }
}
