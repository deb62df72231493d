/*
 * Checks every ten seconds how full the event log database is, publishes the usage counter and the
 * logbook state, and starts deleting entries once the database is 95 percent full. The state of
 * the last check is kept, so that only changes are written to the log and IsDatabaseFull can read
 * it before asking the database again. The one-shot timer is restarted after each check under the
 * same lock that Stop uses.
 */
using System;
using System.Data.SqlClient;
using System.Timers;
using Bis.Core;

namespace EventLogManager
{
    internal class EventLogDBSizeWatcher
    {
        /// <summary>
        /// AutoReset is set to false in Start, so checks never overlap; the next check starts 10
        /// seconds after the last one ends.
        /// </summary>
        private Timer _Timer = new Timer(CheckSizeInterval);

        private const int CheckSizeInterval = 10 * 1000; // 10 seconds
        private LogBookState _DBState;
        private bool _stopped; // true after Stop; a running check then leaves the timer stopped.

        private const double FullDatabaseFillState = 95; // in percent
        private const double AlmostFullDatabaseFillState = 80; // in percent

        /// <summary>
        /// Not used in this class; DBEntryDelete deletes until this share is free.
        /// </summary>
        public const int DB_KAPAZITAET_FREI = 10; // in percent

        public void Start()
        {
            // The first check runs at once on the caller's thread, before the timer runs.
            CheckSize();

            _Timer.Enabled = true;
            _Timer.Elapsed += OnTimedEvent;
            _Timer.AutoReset = false;
        }

        public void Stop()
        {
            lock (_Timer)
            {
                _stopped = true;
                _Timer.Stop();
            }
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            CheckSize();
            lock (_Timer)
            {
                if (!_stopped)
                    _Timer.Start();
            }
        }

        private void CheckSize()
        {
            try
            {
                double dbFillState = 0;

                //Check the EventLof logDB state:
                if (!EventLogDBAdmin.GetPercentUsedSpace(out dbFillState))
                {
                    // A failed reading leaves the state and the counter unchanged.
                    BisLogger.Instance.WriteNormal("EventLogDBSizeWatcher: Can not get the size of EventLog DB!");
                    return;
                }

                // The cast drops the fraction: 87.9 gives 87.
                MainStorage.Instance.PerformanceCounters.EventlogManagerDBUsage = (int)dbFillState;

                // Example: 96.3 sends DBNearOverflow and starts deletion, 85 sends
                // DBAlmostNearOverflow, 40 sends NormalOperating; the state is sent on every
                // check, but the log line only when the state changed.
                if (dbFillState >= FullDatabaseFillState)
                {
                    WcfServer.SendLogbookState(LogBookState.DBNearOverflow);

                    if (_DBState != LogBookState.DBNearOverflow)
                    {
                        // The reading is in percent, so it is divided by 100 for the P02 format:
                        // 96.3 prints as 96.30 %, with symbols that depend on the culture.
                        BisLogger.Instance.WriteNormal("EventLogDBSizeWatcher: EventLog DB is full: {0}! Try to delete EventLog entries.", (dbFillState / 100.0).ToString("P02"));
                    }
                    _DBState = LogBookState.DBNearOverflow;

                    // Runs on every check that is still at or above 95, not only on the first one.
                    DBEntryDelete.DeleteToMakeDBFree();
                }
                else if (dbFillState >= AlmostFullDatabaseFillState)
                {
                    WcfServer.SendLogbookState(LogBookState.DBAlmostNearOverflow);

                    if (_DBState != LogBookState.DBAlmostNearOverflow)
                    {
                        BisLogger.Instance.WriteNormal("EventLogDBSizeWatcher: EventLog DB is nearly full: {0}!", (dbFillState / 100.0).ToString("P02"));
                    }
                    _DBState = LogBookState.DBAlmostNearOverflow;
                }
                else
                {
                    WcfServer.SendLogbookState(LogBookState.NormalOperating);

                    if (_DBState != LogBookState.NormalOperating)
                    {
                        BisLogger.Instance.WriteNormal("EventLogDBSizeWatcher: EventLog DB used space {0} is ok!", (dbFillState / 100.0).ToString("P02"));
                    }
                    _DBState = LogBookState.NormalOperating;
                }

            }
            catch (EventLogDBConnectionExc exc)
            {
                MainStorage.Instance.WriteLine("EventLogDBSizeWatcher: ", exc);
            }
            catch (SqlException exc)
            {
                MainStorage.Instance.WriteLine("EventLogDBSizeWatcher: ", exc);
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteExceptionLine(exc);
            }
        }

        public bool IsDatabaseFull
        {
            get
            {
                // Only a last check at or above 95 percent can give true; then a fresh reading
                // decides, and it must be strictly above 95, so a reading of exactly 95 gives
                // false.
                if (_DBState != LogBookState.DBNearOverflow)
                {
                    return false;
                }

                double dbFillState = 0;
                if (EventLogDBAdmin.GetPercentUsedSpace(out dbFillState) && dbFillState > FullDatabaseFillState)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
