/*
 * Declares enums for report periods, log file formats and sort keys.
 */
namespace LogViewLib
{
    /// <summary>
    /// The values are explicit, so casts give 1, 7 and 31.
    /// </summary>
    public enum TimePeriod
    {
        Daily = 1,
        Weekly = 7,
        Monthly = 31,
    }
    public enum LogFileFormat
    {
        IIS = 0,
        IISAdvanced,
        Apache,
        W3C,
        NCSA,
    }
    public enum PageSort
    {
        Key,
        EntryCount,
        TotalCount,
        ExitCount,
        NewEntryCount
    }
    public enum CounterSort : int
    {
        Hits,
        Sessions
    }

}
