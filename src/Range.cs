/*
 * Data-contract pair of integers From and To; nothing here enforces an order between them.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace LogViewLib
{
    [DataContract]
    public struct Range
    {
        [DataMember]
        public int From;

        [DataMember]
        public int To;

        public Range(int from, int to)
        {
            From = from;
            To = to;
        }
    }
}
