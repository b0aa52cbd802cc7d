/*
 * Orders SuccessorInfo objects by Count descending, e.g. counts 2, 9, 5 sort as 9, 5, 2; equal
 * counts compare equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LogViewLib
{
    public class SuccessorComparer : IComparer
    {
        public SuccessorComparer()
        {
        }

        public int Compare(Object x, Object y)
        {
            SuccessorInfo a = (SuccessorInfo)x;
            SuccessorInfo b = (SuccessorInfo)y;
            return b.Count.CompareTo(a.Count);
        }
    }
}
