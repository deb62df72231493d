/*
 * Tags an exception with its kind and keeps the cause as inner; EventLogBulkWriter.Flush throws
 * eve_no_permission when SQL error 229 comes back.
 */
using System;

namespace EventLogManager.Common
{
    public class EventWriterExc : Exception
    {
        public enum EXC_TYPE
        {
            eve_no_permission
        }

        public EventWriterExc(EXC_TYPE type, string message, Exception inner) : base(message, inner)
        {
            ExceptionType = type;
        }

        public EXC_TYPE ExceptionType { get; private set; }
    }
}
