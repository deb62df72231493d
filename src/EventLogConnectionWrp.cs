/*
 * Holds one of the shared locks for as long as the wrapper lives and hands out the shared
 * SqlConnection only while the manager reports it open. It is meant for a using block, so that
 * Dispose gives the lock back.
 */
using System;
using System.Data;
using Bis.Core;
using Microsoft.Data.SqlClient;

namespace EventLogManager
{
    internal class EventLogConnectionWrp : IDisposable
    {
        private const int LockTimeout = 30000; // in ms

        private readonly ILock _locker;
        private SqlConnection _connection;

        public EventLogConnectionWrp(ILock locker, SqlConnection conn)
        {
            _locker = locker;

            // Waits up to 30 seconds; on timeout the constructor throws, so a using block never
            // calls Dispose for a lock it does not hold.
            if (!_locker.Equire(LockTimeout))
            {
                throw new EventLogDBConnectionLockedExc();
            }

            Connection = conn;
        }

        public SqlConnection Connection
        {
            get
            {
                // Checked on every read, so a connection that dropped after the wrapper was
                // created throws instead of being used.
                if (!EventLogDBMgr.Instance.IsDBOpened || _connection.State != ConnectionState.Open)
                {
                    throw new EventLogDBConnectionClosedExc();
                }

                return _connection;
            }
            
            private set { _connection = value; }
        }

        public void Dispose()
        {
            _locker.Release();
        }
    }
}
