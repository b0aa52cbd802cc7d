/*
 * Orders PageInfo objects for IComparer-based sorts: by key ascending, or by one of the counts
 * descending, chosen by the PageSort passed to the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LogViewLib
{
    public class PageComparer : IComparer
    {
        private PageSort sort;

        public PageComparer(PageSort sort)
        {
            this.sort = sort;
        }

        public int Compare(Object x, Object y)
        {
            PageInfo a = (PageInfo)x;
            PageInfo b = (PageInfo)y;

            switch (sort)
		    {
			    case PageSort.Key:
			        return a.Key.CompareTo(b.Key);
			    case PageSort.EntryCount:
					// Arguments are reversed so larger counts sort first, e.g. 7 before 3.
					return b.EntryCount.CompareTo(a.EntryCount);
				case PageSort.TotalCount:
					return b.TotalCount.CompareTo(a.TotalCount);
                case PageSort.NewEntryCount:
                    return b.NewEntryCount.CompareTo(a.NewEntryCount);
                case PageSort.ExitCount:
                    return b.Exits.CompareTo(a.Exits);
                // Any other sort value makes all pages compare equal.
                default:
				    return 0;
		    }
        }
    }
}
