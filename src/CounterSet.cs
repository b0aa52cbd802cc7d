/*
 * Running totals for one counted value, such as a flag name or an ID. The constructor starts every
 * total at zero.
 */
namespace LogViewLib
{
	/// <summary>
	/// Summary description for CounterSet.
	/// </summary>
	public class CounterSet
	{
		public string Value;
		public int TotalHits;
		public int TotalPages;
		public int TotalAsyncRequests;
		public int TotalSessions;
		public int TotalPageSessions;

		public CounterSet(string val)
		{
			Value=val;
			TotalHits=0;
			TotalPages=0;
			TotalAsyncRequests=0;
			TotalSessions=0;
			TotalPageSessions=0;
		}
	}
}
