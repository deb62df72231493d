/*
 * Owns the single shared SQL connection to the event log database and keeps it alive. A one-shot
 * timer reruns a connect-and-ping check five seconds after each check ends, and the connection's
 * state events track whether the database is usable and report it through WcfServer. The first
 * access to Instance creates the object and runs Init, which sets up the three locks, the
 * connection and the size and delete watchers. Other code gets connection or server wrappers
 * through the Get methods, each bound to its own lock, and Stop halts the timers.
 */
using System;
using System.Data;
using System.Timers;
using Bis.Core;
using Microsoft.Data.SqlClient;

namespace EventLogManager
{
    internal class EventLogDBMgr
    {
        #region private fields

        private const int CheckConnectionInterval = 5000; // in ms

        private static EventLogDBMgr _instance;
        private SqlConnection _dbConnection;
        private EventLogDBConnectionInfo _dbConnectionInfo;
        private EventLogDBDeleteWatcher _deleteWatcher;
        private bool _isDBOpened; // true, if connection to DB is established.
        private EventLogDBSizeWatcher _sizeWatcher;
        private bool _stopped; // true after Stop; the connection check then leaves the timer stopped.

        /// <summary>
        /// AutoReset is false, so it fires once per Start, and OpenAndTestConnection starts it
        /// again.
        /// </summary>
        private readonly Timer _timer = new Timer(CheckConnectionInterval);

        #endregion private fields

        #region public function
        private EventLogDBMgr() { }

        public static EventLogDBMgr Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventLogDBMgr();
                    _instance.Init();
                }

                return _instance;
            }
        }

        public EventLogDBConnectionInfo ConnectionInfo
        {
            get { return _dbConnectionInfo; }
        }

        /// <summary>
        /// true, if connection to DB is established.
        /// </summary>
        public bool IsDBOpened
        {
            get { return _isDBOpened; }
        }

        public bool IsDatabaseFull
        {
            get { return _sizeWatcher.IsDatabaseFull; }
        }

        /// <summary>
        /// Does nothing, but a call through Instance still runs Init on first use.
        /// </summary>
        public void EmptyMethod()
        {
        }

        #endregion public function
        
        #region private function

        private void Init()
        {
            // Only hooks the handler; the timer starts at the end of the first check.
            SetTimer();
            
            // init DB connections
            DBAtomicConnection.ConnectionInstance.Init();
            // The locks need Init before any wrapper calls Equire, so these run before the first
            // connection check.
            DBAtomicConnection.ServerInstanceForBackup.Init();
            DBAtomicConnection.ServerInstanceForDBOperations.Init();

            _dbConnectionInfo = new EventLogDBConnectionInfo();
            InitDBConnection();
            // Reports not operating until the state handler sees the connection open.
            WcfServer.SendLogbookState(LogBookState.NormalNotOperating);

            // The first check runs here on the calling thread, before the watchers start.
            OpenAndTestConnection();

            _deleteWatcher = new EventLogDBDeleteWatcher();
            _deleteWatcher.Start();

            _sizeWatcher = new EventLogDBSizeWatcher();
            _sizeWatcher.Start();
        }

        public void Stop()
        {
            _sizeWatcher?.Stop();
            _deleteWatcher?.Stop();
            // Uses the same lock as the restart in OpenAndTestConnection, so a check that is
            // running cannot start the timer again after Stop.
            lock (_timer)
            {
                _stopped = true;
                _timer.Stop();
            }
        }

        private void SetTimer()
        {
            // Hook up the Elapsed event for the timer.
            _timer.Enabled = false;
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = false;
        }

        /// <summary>
        /// Refuses at once when the database is not open; otherwise the wrapper waits for the
        /// connection lock and throws a busy error after 30 seconds.
        /// </summary>
        public EventLogConnectionWrp GetEventLogDBConnection()
        {
            if (!IsDBOpened)
            {
                throw new EventLogDBConnectionClosedExc();
            }

            // wrap connection
            return new EventLogConnectionWrp(DBAtomicConnection.ConnectionInstance, _dbConnection);
        }

        /// <summary>
        /// Backup and other server operations use their own locks, so they do not wait for users of
        /// the plain connection.
        /// </summary>
        public EventLogServerWrp GetEventLogServerForBackup()
        {
            if (!IsDBOpened)
            {
                throw new EventLogDBConnectionClosedExc();
            }

            // wrap connection
            return new EventLogServerWrp(DBAtomicConnection.ServerInstanceForBackup);
        }

        public EventLogServerWrp GetEventLogServerForDBOperations()
        {
            if (!IsDBOpened)
            {
                throw new EventLogDBConnectionClosedExc();
            }

            // wrap connection
            return new EventLogServerWrp(DBAtomicConnection.ServerInstanceForDBOperations);
        }

        private void InitDBConnection()
        {
            _dbConnection = new SqlConnection(_dbConnectionInfo.SqlConnectionString);
            _dbConnection.StateChange += StateChangeHandler;
        }

        /// <summary>
        /// Open sets the flag and reports normal operation; Closed clears it, reports offline and
        /// builds a fresh SqlConnection, which the next timed check opens.
        /// </summary>
        private void StateChangeHandler(object sender, StateChangeEventArgs e)
        {
            try
            {
                if (e.CurrentState == ConnectionState.Open)
                {
                    BisLogger.Instance.WriteNormal("EventLogDBMgr.StateChangeHandler: database is connected!");
                    _isDBOpened = true;
                    WcfServer.SendLogbookState(LogBookState.NormalOperating);
                }

                if (e.CurrentState == ConnectionState.Closed)
                {
                    BisLogger.Instance.WriteError("EventLogDBMgr.StateChangeHandler: database is disconnected!");
                    WcfServer.SendLogbookState(LogBookState.DBOffline);
                    _isDBOpened = false;

                    // The new connection gets this handler too, so its later state changes are
                    // tracked as well.
                    InitDBConnection();
                }
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteExceptionLine(exc);
            }
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            OpenAndTestConnection();
        }

        private void OpenAndTestConnection()
        {
            try
            {
                // Takes the connection lock for the check so it does not run while another user
                // holds the connection; if the lock stays busy for 30 seconds, this check is
                // skipped.
                using (new EventLogConnectionWrp(DBAtomicConnection.ConnectionInstance, _dbConnection))
                {
                    try
                    {
                        // Opens when the connection is not flagged open or not in Open state; the
                        // select 1 then proves the server answers even when the state still says
                        // Open.
                        if (!_isDBOpened || _dbConnection.State != ConnectionState.Open)
                        {
                            _dbConnection.Open();
                        }

                        var cmd = new SqlCommand("select 1", _dbConnection);
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException exc)
                    {
                        // Logs only at debug level and reports offline; the next timed check tries
                        // again.
                        BisLogger.Instance.WriteDebug("EventLogDBMgr.StateChangeHandler: there is no connection to DB. Trying to reconnect! " + exc.Message);
                        WcfServer.SendLogbookState(LogBookState.DBOffline);
                    }
                }
            }
            catch (EventLogDBConnectionExc exc)
            {
                MainStorage.Instance.WriteLine("EventLogDBMgr.StateChangeHandler: ", exc);
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteExceptionLine(exc);
            }

            // Restarts the one-shot timer, even after an error, so checking goes on until Stop.
            lock (_timer)
            {
                if (!_stopped)
                    _timer.Start();
            }
        }

        #endregion private function
    }
}
