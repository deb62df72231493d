/*
 * Provides three process-wide locks: one for the plain database connection, one for backup and one
 * for other server operations. Each is a semaphore with a single slot, so only one holder at a
 * time works on that resource. Init must run on an instance before Equire or Release is used,
 * because it creates the semaphore.
 */
using System.Threading;

namespace EventLogManager
{
    internal class DBAtomicConnection : ILock
    {
        private DBAtomicConnection() { }

        private static DBAtomicConnection _connectionInstance;
        public static DBAtomicConnection ConnectionInstance
        {
            get
            {
                return _connectionInstance ?? (_connectionInstance = new DBAtomicConnection());
            }
        }

        private static DBAtomicConnection _instanceForBackup;
        public static DBAtomicConnection ServerInstanceForBackup
        {
            get
            {
                return _instanceForBackup ?? (_instanceForBackup = new DBAtomicConnection());
            }
        }

        private static DBAtomicConnection _instanceForDBOperations;
        public static DBAtomicConnection ServerInstanceForDBOperations
        {
            get
            {
                return _instanceForDBOperations ?? (_instanceForDBOperations = new DBAtomicConnection());
            }
        }

        private Semaphore _connectionLock;

        /// <summary>
        /// Waits up to msTimeout milliseconds for the single slot and returns false on timeout
        /// instead of throwing.
        /// </summary>
        public bool Equire(int msTimeout)
        {
            return _connectionLock.WaitOne(msTimeout);
        }

        public void Release()
        {
            _connectionLock.Release();
        }

        public void Init()
        {
            _connectionLock = new Semaphore(1, 1);
        }
    }
}
