/*
 * Runs the scheduled deletion of event log entries once a day, just after one in the morning. It
 * uses a one-shot timer that is rebuilt after each run, and a failed run is retried every minute.
 */
using System;
using System.Data.SqlClient;
using System.Timers;
using Bis.Core;

namespace EventLogManager
{
    internal class EventLogDBDeleteWatcher
    {
        private Timer _timer;
        private bool _stopped; // true after Stop; a running delete then sets no new timer.

        public void Start()
        {
            SetTimer();
        }

        public void Stop()
        {
            _stopped = true;
            _timer?.Stop();
        }

        private void SetTimer()
        {
            DateTime nowDt = DateTime.Now;
            // Example: at 14:30 the hour is past 1, so the target is 01:00:01 tomorrow and the
            // interval is 10 h 30 min 1 s; at 00:20 the target is 01:00:01 today, 40 min 1 s away.
            DateTime deltaDT = nowDt;

            if (nowDt.Hour >= 1)
                deltaDT = deltaDT.AddDays(1);

            DateTime nextRunDT = new DateTime(deltaDT.Year, deltaDT.Month, deltaDT.Day, 1, 0, 1, 0);
            var timeToNextRun = nextRunDT - nowDt;

            _timer = new Timer {Interval = timeToNextRun.TotalMilliseconds, Enabled = false};
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = false;
            _timer.Start();
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // The next timer is set only after the delete returns, so runs never overlap.
            var deleted = DeleteEntries();
            if (_stopped)
                return;
            // SetTimer replaces _timer, so the retry below changes the new timer, not the one that
            // just fired.
            SetTimer();

            // A failed delete is tried again in one minute instead of tomorrow.
            if (!deleted)
            {
                _timer.Stop();
                _timer.Interval = 1000 * 60;
                _timer.Start();
            }
        }

        /// <summary>
        /// Logs any exception and returns false; nothing is thrown back to the timer.
        /// </summary>
        private static bool DeleteEntries()
        {
            try
            {
                BisLogger.Instance.WriteNormal("EventLogDBDeleteWatcher: check if entries must be deleted. Time: {0}.", DateTime.Now);
                DBEntryDelete.Delete(true);
                return true;
            }
            catch (EventLogDBConnectionExc exc)
            {
                MainStorage.Instance.WriteLine("EventLogDBDeleteWatcher: ", exc);
            }
            catch (SqlException exc)
            {
                MainStorage.Instance.WriteLine("EventLogDBDeleteWatcher: ", exc);
            }
            catch (Exception exc)
            {
                MainStorage.Instance.WriteExceptionLine(exc);
            }

            return false;
        }
    }
}
