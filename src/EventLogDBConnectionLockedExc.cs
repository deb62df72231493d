/*
 * Thrown when the connection lock is not free within the timeout.
 */
namespace EventLogManager
{
    internal class EventLogDBConnectionLockedExc : EventLogDBConnectionExc
    {
        public EventLogDBConnectionLockedExc() : base("EventLog database connection is busy! Try again later.") {}
    }
}
