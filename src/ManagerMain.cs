/*
 * Worker driven by the service or console host. Init creates the exit event. OnStart sets up
 * storage, folders and servers, then runs the bulk entry writer in a loop until exit is signalled.
 * OnStop signals that exit and stops the database manager and the WCF server. A shared lock keeps
 * the setup sequence and the stop sequence from interleaving.
 */
using System;
using BisLogger = Bis.Core.BisLogger;
using IWorker = Bis.Core.IWorker;

namespace EventLogManager
{
    internal class ManagerMain : IWorker
    {
        private const int WaitTimeout = 100;
        private readonly object _lockStartStop = new object();

        public void Init()
        {
            MainStorage.Instance.InitExitEvent();
        }

        public void OnStart()
        {
            try
            {
                // The lock covers only setup, not the loop, so OnStop can take it while the loop
                // is running.
                lock (_lockStartStop)
                {
                    MainStorage.Instance.Init();
                    // The folders are upgraded after Init, because Init reads their paths from the
                    // registry.
                    EventLogStoredDocumentsMgr.UpgradeStructure(MainStorage.Instance.StoredDocumentsFolder);
                    EventLogStoredDocumentsMgr.UpgradeStructure(MainStorage.Instance.RestoredDocumentsFolder);
                    EventLogDirectoryMgr.MoveFilesFromBackupedFolder();
                    WcfServer.Start();
                    EventLogDBMgr.Instance.EmptyMethod(); // needed to start our DB timer threads
                }

                EventLogEntryWriter eventLogEntryWriter = new EventLogEntryWriter(
                    EventWriterFactory.CreateWriter(EventLogManager.Common.WRITER_TYPE.wt_bulk));

                // The writer runs at least once. After each pass the loop waits up to WaitTimeout
                // (100 ms) for exit, so a stop is seen soon after Run returns.
                do
                {
                    // After async backup only
                    // we are at the end of backup it is save time to clear cache
                    if (DBBackup.IsBackupAndDelete)
                    {
                        eventLogEntryWriter.ClearCacheForDBBackupAndDelete();
                        // The flag is cleared after the cache, so the cache is cleared once per
                        // backup-and-delete.
                        DBBackup.IsBackupAndDelete = false;
                    }

                    eventLogEntryWriter.Run();
                }
                while (!MainStorage.Instance.WaitForExitEvent(WaitTimeout));

                // This runs only on normal loop exit; an exception skips it.
                MainStorage.Instance.Finish();
            }
            catch (Exception ex)
            {
                MainStorage.Instance.WriteExceptionLine(ex);

                // In service mode a fatal error stops the service through the service controller;
                // in console mode the method just returns.
                if (Program.RunAsService)
                {
                    using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(WinService.ManagerServiceName))
                        sc.Stop();
                }
            }
        }

        public void OnStop()
        {
            try
            {
                lock (_lockStartStop)
                {
                    MainStorage.Instance.ShouldExit();
                    EventLogDBMgr.Instance.Stop();
                    WcfServer.Stop();
                }
            }
            catch (Exception ex)
            {
                MainStorage.Instance.WriteExceptionLine(ex);
            }
        }
    }
}
