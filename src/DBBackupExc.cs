/*
 * Exception for backup failures; the wrapping constructor puts the whole exception text into the
 * message.
 */
using System;

namespace EventLogManager
{
    internal class DBBackupExc : Exception
    {
        public DBBackupExc(string message) : base(message) {}

        public DBBackupExc(Exception exc) : base(exc.ToString()) {}
    }
}
