/*
 * Busy error for a server connection, caught along with the other connection errors through its
 * base type.
 */
namespace EventLogManager
{
    internal class EventLogServerConnectionLockedExc : EventLogDBConnectionExc
    {
        public EventLogServerConnectionLockedExc() : base("EventLog server connection is busy! Try again later.") {}
    }
}
