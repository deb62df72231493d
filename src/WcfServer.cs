using EventlogWcfServer;

namespace EventLogManager
{
    internal class WcfServer
    {
        private static readonly WcfActions Actions = new WcfActions();
        public static void Start()
        {
            EventLogServerInterface.Start(Actions);
        }

        public static void Stop()
        {
            EventLogServerInterface.Stop();
        }

        /// <summary>
        /// Holds the last state reported; it starts as NotReady.
        /// </summary>
        private static LogBookState _state = LogBookState.NotReady;
        /// <summary>
        /// Repeated Busy calls are suppressed. Any other state is sent every time, even when it
        /// repeats.
        /// </summary>
        public static void SendLogbookState(LogBookState state)
        {
            // we must inform Logbook only on first call Busy 
            // because all subsequent calls are part of same Logbook Activity
            // so no need for this
            if (_state != state || state != LogBookState.Busy)
            {
                _state = state;
                EventLogServerStateCallbacks.OnLogbookState((int)state);
            }
        }
    }
}
