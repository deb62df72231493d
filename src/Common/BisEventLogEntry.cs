/*
 * Holds one queued event's time, source and text, which are set only in the constructor;
 * EventLogBulkWriter.CollectEvent copies each into a row of its table.
 */
using System;

namespace EventLogManager.Common
{
    /// <summary>
    /// One event of a queued file.
    /// </summary>
    public class BisEventLogEntry
    {
        public BisEventLogEntry(DateTime time, string source, string text)
        {
            Time = time;
            Source = source;
            Text = text;
        }

        public DateTime Time { get; private set; }
        public string Source { get; private set; }
        public string Text { get; private set; }
    }
}
