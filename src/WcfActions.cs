/*
 * Handles the WCF server's requests by starting a new DBBackup or DBRestore for each one and
 * passing on the caller's callbacks and path.
 */
using EventlogWcfServer;

namespace EventLogManager
{
    internal class WcfActions : IEventLogServerImplementation
    {
        public void OnStartBackup(EventLogServerBackupCallbacks callbacks, string path, bool deleteEntries)
        {
            DBBackup backup = new DBBackup();
            backup.Start(callbacks, path, deleteEntries);
        }

        public void OnStartRestore(EventLogServerRestoreCallbacks callbacks, string path)
        {
            DBRestore restore = new DBRestore();
            restore.Start(callbacks, path);
        }
    }
}
