/*
 * Per-page statistics gathered from a log: hit counters, a time average, and collections of
 * successors, predecessors and external referers, with exits and visits derived from the counters.
 */
namespace LogViewLib
{
    public class PageInfo
    {
        public string Key;

        public int TotalCount;

        public int EntryCount;

        public int NewEntryCount;

        public int ExternalEntryCount;

        public int PredecessorCount;

        public int StayCount;

        public int SuccessorCount;

        public NameObjectCollection Successors;

        public NameObjectCollection ExternalReferers;

        public NameObjectCollection Predecessors;

        public double TimeAverage;

        public int TimeCount;

        public int Exits
        {
            get
            {
                // Hits not followed by a stay or a successor; e.g. total 10, stay 2, successors 5
                // gives 3 exits.
                return TotalCount - StayCount - SuccessorCount;
            }
        }

        public int Visits
        {
            get
            {
                // Arrivals at the page, counted as entries plus arrivals from a predecessor page.
                return EntryCount + PredecessorCount;
            }
        }

        public PageInfo(string key)
        {
            Key = key;
            // Counters not set here, such as StayCount and PredecessorCount, still start at zero
            // as int defaults.
            TotalCount = 0;
            EntryCount = 0;
            SuccessorCount = 0;
            TimeCount = 0;
            TimeAverage = 0.0;
            Successors = new NameObjectCollection();
            ExternalReferers = new NameObjectCollection();
            Predecessors = new NameObjectCollection();
        }
    }
}
