/*
 * One successor entry keyed by page, with a hit count and a time average; TimeCount starts at zero
 * by default.
 */
namespace LogViewLib
{
    public class SuccessorInfo
    {
        public string Key;

        public int Count;

        public double TimeAverage;

        public int TimeCount;

        public SuccessorInfo(string key)
        {
            Key = key;
            Count = 0;
            TimeAverage = 0.0;
        }
    }
}
