/*
 * Process-wide singleton holding state shared by the service: the performance counter object, the
 * two document-copy folders read from the registry, and the exit signal the worker loop waits on.
 * It also formats exceptions for the logger. Init must run before Finish, because
 * ResetPerformanceCounters uses the counters that Init creates. InitExitEvent must run before
 * ShouldExit, WaitForExitEvent or IsStoped, which all use the event.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BisBase.Core;
using BisPerformanceCounters.Server;
using Bis.Core;
using Microsoft.Win32;

namespace EventLogManager
{
    internal class MainStorage
    {
        #region singleton
        private static MainStorage _instance;
        /// <summary>
        /// The instance is created on first access; the constructor only nulls the counters, so
        /// little is usable before Init.
        /// </summary>
        public static MainStorage Instance => _instance ?? (_instance = new MainStorage());
        #endregion

        #region performance counters
        public BisCountersSystem PerformanceCounters { get; private set; }
        #endregion

        #region destinations for document copies
        public string StoredDocumentsFolder { get; private set; }
        public string RestoredDocumentsFolder { get; private set; }
        #endregion

        private MainStorage()
        {
            PerformanceCounters = null;
        }

        public void Init()
        {
            // If the registry key or value is missing, both folder properties stay null and the
            // problem is only logged.
            ReadDocumentsFolder();

            InitPerformanceCounters();
            // This starts both counters at 0; Finish sets them to 0 again at shutdown.
            ResetPerformanceCounters();
        }
        
        public void InitExitEvent()
        {
            // The event is created unsignaled; calling this again replaces the event and drops any
            // pending signal.
            _stopEvent = new AutoResetEvent(false);
        }

        public void Finish()
        {
            ResetPerformanceCounters();
        }

        private void InitPerformanceCounters()
        {
            PerformanceCounters = new BisCountersSystem();
        }

        private void ResetPerformanceCounters()
        {
            PerformanceCounters.EventlogManagerDBUsage = 0;
            PerformanceCounters.EventlogManagerEventsPerSecond = 0;
        }

        #region waiting for the exit
        private bool _bShouldExit;
        private AutoResetEvent _stopEvent;

        public void ShouldExit()
        {
            _stopEvent.Set();
            // An AutoResetEvent signal is consumed by one successful WaitOne, so the flag keeps
            // the stop visible to every later wait and to IsStoped.
            _bShouldExit = true;
        }

        public bool WaitForExitEvent(int iTimeout)
        {
            // The flag is checked first, so once a stop has been requested this returns true at
            // once. Otherwise it blocks up to iTimeout ms and returns false if the wait times out.
            return _bShouldExit || _stopEvent.WaitOne(iTimeout);
        }
        public bool IsStoped
        {
            // A zero timeout makes this a non-blocking poll. It can still consume the event's
            // signal, which the flag then covers.
            get { return WaitForExitEvent(0); }
        }
        #endregion

        #region logging
        /// <summary>
        /// Only the outer message is logged, joined straight onto the text with no separator, at
        /// normal level.
        /// </summary>
        public void WriteLine(string message, EventLogDBConnectionExc ex)
        {
            BisLogger.Instance.WriteNormal(message + ex.Message);
        }

        public void WriteExceptionLine(Exception ex)
        {
            StackTrace st = new StackTrace();
            // Frame 1 is the method that called WriteExceptionLine, so the log names the catching
            // method, for example ManagerMain.OnStart.
            var methodName = st.GetFrame(1).GetMethod().Name;
            // Get the releated class name
            var className = st.GetFrame(1).GetMethod().ReflectedType.Name;

            BisLogger.Instance.WriteWarning(
                "{0}.{1}: Unhandled exception of type {2}! {3}",
                className,
                methodName,
                ex.GetType().Name,
                ex.ToString());
        }

        public void WriteLine(string message, Exception ex)
        {
            string messageAll = message + ex.Message;
            // Each inner message goes on its own line. All stack traces come after all messages,
            // outer first, with no separators between them.
            for (Exception exception = ex; exception.InnerException != null; exception = exception.InnerException)
            {
                messageAll += Environment.NewLine + exception.InnerException.Message;
            }

            messageAll += ex.StackTrace;
            for (Exception exception = ex; exception.InnerException != null; exception = exception.InnerException)
            {
                messageAll += exception.InnerException.StackTrace;
            }

            BisLogger.Instance.WriteWarning(
                "{0}",
                messageAll);
        }
        #endregion

        #region document copies folder
        private void ReadDocumentsFolder()
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(BisDeclares.BisRegistryPlatformPath))
            {
                if (rk != null)
                {
                    object rkValue = rk.GetValue(BisDeclares.LoginServerInstallationPath);
                    if (rkValue != null)
                    {
                        // The registry value is joined to the subfolder name with no separator. A
                        // value ending in a backslash gives
                        // ...\Logbook_Referenced_Docs\Document_Copies_Stored.
                        StoredDocumentsFolder = rkValue.ToString();
                        StoredDocumentsFolder += "Logbook_Referenced_Docs\\Document_Copies_Stored";
                        RestoredDocumentsFolder = rkValue.ToString();
                        RestoredDocumentsFolder += "Logbook_Referenced_Docs\\Document_Copies_Restored";
                    }
                    else
                    {
                        BisLogger.Instance.WriteNormal("Registry value '{0}' not found in the key {1}!", BisDeclares.LoginServerInstallationPath, BisDeclares.BisRegistryPlatformPath);
                    }
                }
                else
                {
                    BisLogger.Instance.WriteNormal("Registry key '{0}' not found !", BisDeclares.BisRegistryPlatformPath);
                }
            }
        }
        #endregion
    }
}
