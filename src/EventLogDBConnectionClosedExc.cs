/*
 * Thrown when the event log database connection is not open.
 */
namespace EventLogManager
{
    internal class EventLogDBConnectionClosedExc : EventLogDBConnectionExc
    {
        public EventLogDBConnectionClosedExc() : base("Error: EventLog database connection is closed!") {}
    }
}
