/*
 * Base type, so that callers can catch closed and busy connection errors together.
 */
using System;

namespace EventLogManager
{
    internal class EventLogDBConnectionExc : Exception
    {
        public EventLogDBConnectionExc(string message) : base(message) {}
    }
}
