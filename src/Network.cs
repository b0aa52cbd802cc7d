/*
 * Describes a named network as a set of inclusive IPv4 ranges held as unsigned integers, and tests
 * whether an address falls in any of them.
 */
using System.Collections.Generic;
using System.Linq;

namespace LogViewLib
{
    public struct Network
    {
        public string Name;

        public NetworkRange[] Ranges;

        public Network(string name, IEnumerable<NetworkRange> ranges)
        {
            Name = name;
            // Ranges may overlap or be unsorted, since the lookup below scans all of them.
            Ranges = ranges.ToArray();
        }

        public bool IsInNetwork(uint ip)
        {
            for (int i = 0; i < Ranges.Length; i++)
            {
                // Both ends are inclusive, e.g. range 10..20 matches 10 and 20; an empty Ranges
                // array always yields false.
                if (ip >= Ranges[i].IPStart && ip <= Ranges[i].IPEnd)
                    return true;
            }
            return false;
        }
    }

    public struct NetworkRange
    {
        public uint IPStart;

        public uint IPEnd;

        public NetworkRange(uint ipStart, uint ipEnd)
        {
            IPStart = ipStart;
            IPEnd = ipEnd;
        }
    }
}
