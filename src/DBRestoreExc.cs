/*
 * Exception for restore failures; the wrapping constructor puts the whole exception text into the
 * message.
 */
using System;

namespace EventLogManager
{
    internal class DBRestoreExc : Exception
    {
        public DBRestoreExc(string message) : base(message) {}

        public DBRestoreExc(Exception exc) : base(exc.ToString()) {}
    }
}
