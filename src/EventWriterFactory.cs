/*
 * Maps a writer type to an IEventLogWriter. Only wt_bulk yields an instance, an
 * EventLogBulkWriter; every other value returns null, which callers must handle.
 */
using EventLogManager.BulkWriter;
using EventLogManager.Common;

namespace EventLogManager
{
    class EventWriterFactory
    {
        public static IEventLogWriter CreateWriter(WRITER_TYPE type)
        {
            switch (type)
            {
                case WRITER_TYPE.wt_row:
                    return null; //Not implemented, row writer
                case WRITER_TYPE.wt_bulk:
                    return new EventLogBulkWriter(); 
                default:
                    return null;
            }
        }
    }
}
