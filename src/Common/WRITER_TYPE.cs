/*
 * Lists the two writer types, wt_row and wt_bulk.
 */
namespace EventLogManager.Common
{
    public enum WRITER_TYPE
    {
        wt_row,
        wt_bulk
    }
}
