/*
 * Pairs an SMO Server connection with a lock. The constructor waits up to 30 seconds for the lock,
 * throws EventLogServerConnectionLockedExc if it isn't granted, then connects without a statement
 * time limit. Dispose disconnects and releases the lock, so instances belong in a using block.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;

namespace EventLogManager
{
    internal class EventLogServerWrp : IDisposable
    {
        private const int LockTimeout = 30000; // 30 seconds

        private readonly ILock _locker;

        public EventLogServerWrp(ILock locker)
        {
            _locker = locker;

            if (!_locker.Equire(LockTimeout))
                throw new EventLogServerConnectionLockedExc();

            ServerConnection connection = new ServerConnection(EventLogDBMgr.Instance.ConnectionInfo.SqlConnectionInfoToServer)
            {
                StatementTimeout = 0 // avoid timeouts
            };
            EventLogServer = new Server(connection);
        }

        public Server EventLogServer
        {
            get; private set;
        }

        public void Dispose()
        {
            EventLogServer.ConnectionContext.Disconnect();
            _locker.Release();
        }
    }
}
