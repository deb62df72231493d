/*
 * Provides the setup and helpers shared by every test class in the Manager collection. xUnit
 * builds ManagerFixture once for the whole collection. The assembly attribute turns off parallel
 * runs, since all tests share one database, one queue folder and the manager's singletons. Sql
 * opens a fresh administrator connection on each call, Count builds on it, QueueFile writes into a
 * fixed day folder, and Wait polls a condition until a deadline.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventLogManager.Tests
{
    /// <summary>
    /// The manager as ManagerMain.OnStart leaves it: storage read and the database connected. The
    /// tests need stubs/setup.sh to have run.
    /// </summary>
    public class ManagerFixture
    {
        public ManagerFixture()
        {
            MainStorage.Instance.InitExitEvent();
            MainStorage.Instance.Init();
            // The connection opens in the background, so this blocks for up to 30 seconds until it
            // is ready.
            Manager.Wait(() => EventLogDBMgr.Instance.IsDBOpened);
        }
    }

    [CollectionDefinition("Manager")]
    public class ManagerCollection : ICollectionFixture<ManagerFixture> { }

    internal static class Manager
    {
        public const string LogDB = "BISEventLog";

        public static string Queue
        {
            // A fixed day folder, so every queued test file lands in the same place.
            get { return Path.Combine(EventlogFilesHandler.Common.EventlogEntriesDirectory, "2026_12_14"); }
        }

        /// <summary>
        /// Runs SQL as the database's administrator.
        /// </summary>
        public static object Sql(string sql, string database = LogDB)
        {
            // Keeps host, port and password from the manager's own connection string, and swaps in
            // the postgres user and the chosen database.
            var settings = new System.Data.SqlClient.SqlConnectionStringBuilder(EventLogDBMgr.Instance.ConnectionInfo.SqlConnectionString)
            {
                UserID = "postgres", InitialCatalog = database
            };
            using (var connection = new SqlConnection(settings.ConnectionString))
            {
                connection.Open();
                // Returns the first column of the first row, or null when the statement returns no
                // rows.
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }

        public static long Count(string where)
        {
            return (long)Sql("select count(*) from dbo.Events where " + where);
        }

        public static string QueueFile(string name, params string[] lines)
        {
            Directory.CreateDirectory(Queue);
            string path = Path.Combine(Queue, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        public static void Wait(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // Checked only after the condition has failed, so a condition that holds at the
                // deadline still passes.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
