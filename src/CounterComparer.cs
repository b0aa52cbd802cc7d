/*
 * Sorts CounterSets largest first, by hits or by sessions. Negating CompareTo turns the ascending
 * order around, so 5 hits sorts before 2.
 */
using System;
using System.Collections;

namespace LogViewLib
{
	/// <summary>
	/// Summary description for CounterComparer.
	/// </summary>
	public class CounterComparer: IComparer
	{
		private CounterSort sort;

		public CounterComparer(CounterSort sort)
		{
			this.sort=sort;
		}

		#region IComparer Members

		public int Compare(object x, object y)
		{
			CounterSet c1=(CounterSet)x;
			CounterSet c2=(CounterSet)y;

			if(sort==CounterSort.Hits)
				return -c1.TotalHits.CompareTo(c2.TotalHits);
			else
				return -c1.TotalSessions.CompareTo(c2.TotalSessions);
		}

		#endregion
	}
}
