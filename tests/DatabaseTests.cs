/*
 * Puts the live log database into conditions the manager has to react to: a dropped connection, a
 * database near its size limit, and entries older than the retention period. It also checks how
 * the hold-back period read from dbo.HoldBackTime is worked out. The size limit is the database
 * setting elm.file_size_mb, which the tests set relative to the current size. WaitForState polls
 * the last state the manager reported through its state callbacks. Each test that changes a
 * setting restores it in a finally block, so the shared database stays usable for the tests after
 * it.
 */
using System;
using EventlogWcfServer;
using Xunit;

namespace EventLogManager.Tests
{
    [Collection("Manager")]
    public class DatabaseTests
    {
        private static void SetFileSizeMB(double size)
        {
            // Connects to the postgres database, not the log database. Invariant culture keeps the
            // decimal point a dot whatever the locale, and 0.000 gives three places, so 117.64706
            // becomes 117.647.
            Manager.Sql(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "alter database \"{0}\" set elm.file_size_mb = {1:0.000}", Manager.LogDB, size), "postgres");
        }

        private static double UsedMB()
        {
            // Bytes to MiB: 1048576 is 1024 × 1024.
            return (long)Manager.Sql("select pg_database_size(current_database())") / 1048576.0;
        }

        private static void WaitForState(LogBookState state)
        {
            // Polls every 100 ms for up to 30 seconds through Manager.Wait.
            Manager.Wait(() => EventLogServerStateCallbacks.LastState == (int)state);
        }

        [Fact]
        public void LostConnectionIsReportedAndReopened()
        {
            // Ends every other session on the log database, the manager's included, but not the
            // session running this statement.
            Manager.Sql("select pg_terminate_backend(pid) from pg_stat_activity where datname = 'BISEventLog' and pid <> pg_backend_pid()");

            WaitForState(LogBookState.DBOffline);
            // While the database is offline, asking for the connection must throw rather than hand
            // out a closed one.
            Assert.Throws<EventLogDBConnectionClosedExc>(() => EventLogDBMgr.Instance.GetEventLogDBConnection());
            WaitForState(LogBookState.NormalOperating);
            Assert.True(EventLogDBMgr.Instance.IsDBOpened);
        }

        [Fact]
        public void FillLevelIsReportedAndAFullDatabaseLosesItsOldestDays()
        {
            // Writes 100,000 rows of about 200 characters, spread by i % 10 over today and the
            // nine days before it.
            Manager.Sql("truncate dbo.Events; insert into dbo.Events (EventTime, Source, EventText) " +
                        "select now()::timestamp - (i % 10) * interval '1 day', 'SizeTest', repeat('x', 200) || i from generate_series(1, 100000) i");
            // Compacts the tables, so pg_database_size matches the rows actually present before
            // the limit is worked out from it.
            Manager.Sql("vacuum full");
            try
            {
                // Setting the limit to the used size divided by 0.85 makes the database 85 % full;
                // for example, 85 MB used gives a 100 MB limit.
                SetFileSizeMB(UsedMB() / 0.85);
                WaitForState(LogBookState.DBAlmostNearOverflow);

                // Now 97 % full, so the deletion must remove whole days until at least 10 % is
                // free again.
                SetFileSizeMB(UsedMB() / 0.97);
                DBEntryDelete.DeleteToMakeDBFree();

                Assert.True(EventLogDBAdmin.GetPercentFreeSpace(out double free));
                Assert.True(free >= 10, free + " % free");
                // The oldest days go first: nothing older than nine days is left, while today's
                // rows remain.
                Assert.Equal(0, Manager.Count("EventTime < now() - interval '9 days'"));
                Assert.True(Manager.Count("EventTime > now() - interval '1 day'") > 0);
            }
            finally
            {
                SetFileSizeMB(100);
            }
            WaitForState(LogBookState.NormalOperating);
        }

        [Fact]
        public void DailyRetentionDeletesWhatIsOlderThanTheHoldBackTime()
        {
            // Type 0 with length 10 keeps ten days, so the 20-day-old entry is past the limit and
            // the 5-day-old one is not.
            Manager.Sql("truncate dbo.Events; update dbo.HoldBackTime set PeriodType = 0, PeriodLength = 10; " +
                        "insert into dbo.Events (EventTime, Source, EventText) values " +
                        "(now() - interval '20 days', 'Old', 'goes'), (now() - interval '5 days', 'New', 'stays')");
            try
            {
                DBEntryDelete.Delete(true);
            }
            finally
            {
                // Puts back the setting of 120 months that the other tests rely on.
                Manager.Sql("update dbo.HoldBackTime set PeriodType = 2, PeriodLength = 120, ScheduleInfo = 0");
            }

            Assert.Equal(0, Manager.Count("Source = 'Old'"));
            Assert.Equal(1, Manager.Count("Source = 'New'"));
        }

        [Fact]
        public void HoldBackTimeRules()
        {
            // Writes one (PeriodType, PeriodLength, ScheduleInfo) triple and returns the hold-back
            // period in days that the reader works out from it.
            Func<string, int> days = values =>
            {
                Manager.Sql("update dbo.HoldBackTime set (PeriodType, PeriodLength, ScheduleInfo) = (" + values + ")");
                return HoldbackTimeReader.Read();
            };
            try
            {
                // days, clamped to 1..3650
                Assert.Equal(30, days("0, 30, 0"));
                Assert.Equal(1, days("0, 0, 0"));
                Assert.Equal(3650, days("0, 5000, 0"));
                // weeks, clamped to 1..530, back to the scheduled day
                Assert.Equal(7, days("1, 3, 2") - days("1, 2, 2"));
                Assert.Equal(days("1, 1, 2"), days("1, -4, 2"));
                Assert.Equal(days("1, 530, 2"), days("1, 900, 2"));
                Assert.InRange(days("1, 1, 2"), 7, 13);
                // (DayOfWeek + 6) % 7 counts Monday as 0 and Sunday as 6, so Wednesday (3) becomes
                // 2; scheduled for today, two weeks give exactly 14 days.
                Assert.Equal(14, days("1, 2, " + ((int)DateTime.Today.DayOfWeek + 6) % 7));
                // months, clamped to 1..120, counted from the first of this month
                Assert.InRange(days("2, 1, 0") - (DateTime.Today.Day - 1), 28, 31);
                Assert.Equal(days("2, 1, 0"), days("2, 0, 0"));
                Assert.Equal(days("2, 120, 0"), days("2, 500, 0"));
                // a NULL output keeps its default: months, 120 of them
                Assert.Equal(days("2, 30, 0"), days("null, 30, 0"));
                Assert.Equal(days("2, 120, 0"), days("null, null, null"));
            }
            finally
            {
                days("2, 120, 0");
            }
        }
    }
}
