/*
 * Runs a traceroute: one ping per TTL from 1 up to a maximum is sent in parallel, and the hops are
 * then reported in TTL order until the destination answers. Each TraceJob sends its ping, times it
 * and resolves the replying address to a hostname. GetTraceEntries then adds a country to each hop
 * from an optional IP range index.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading.Tasks;


namespace LogViewLib
{
    public class TraceRoute
    {
        /// <summary>
        /// One hop of the trace; HopID is the TTL that the probe was sent with.
        /// </summary>
        public class TracertEntry
        {
            public int HopID { get; set; }
            public string Address { get; set; }
            public string Country { get; set; }
            public string Hostname { get; set; }
            public long ReplyTime { get; set; }
            public IPStatus ReplyStatus { get; set; }
            public override string ToString()
            {
                return string.Format(
                    "{0} | {1} | {2}",
                    HopID,
                    string.IsNullOrEmpty(Hostname) ? Address : Hostname + "[" + Address + "]",
                    ReplyStatus == IPStatus.TimedOut ? "Request Timed Out." : ReplyTime + " ms");
            }
        }

        /// <summary>
        /// Entry stays null until Start has run.
        /// </summary>
        class TraceJob
        {
            IPAddress address;
            int timeout, ttl,dnsTimeout;
            Dictionary<int, List<IPRange>> ipRanges;
            public TracertEntry Entry;

            public void Start()
            {
                Entry = GetTraceEntry(address);
            }

            public TraceJob(IPAddress address, int timeout, int ttl,int dnsTimeout)
            {
                this.address = address;
                this.timeout = timeout;
                this.ttl = ttl;
                this.dnsTimeout = dnsTimeout;
            }
            /// <summary>
            /// Sends a one-byte ping with fragmentation disallowed; ReplyTime is stopwatch time
            /// measured around Send, not the reply's own round-trip field.
            /// </summary>
            private TracertEntry GetTraceEntry(IPAddress address)
            {
                Ping pingSender = new Ping();
                PingOptions options = new PingOptions(ttl, true);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                PingReply reply = pingSender.Send(address, timeout, new byte[1], options);
                sw.Stop();
                pingSender.Dispose();
                string hostname = string.Empty;
                // When the reply carries no address, no lookup is made and Address becomes N/A.
                if (reply.Address != null)
                {
                    hostname = new DnsResolver().Resolve(reply.Address.ToString(), dnsTimeout);

                }
                return new TracertEntry()
                {
                    HopID = options.Ttl,
                    Address = reply.Address == null ? "N/A" : reply.Address.ToString(),
                    Hostname = hostname,
                    ReplyTime = sw.ElapsedMilliseconds,
                    ReplyStatus = reply.Status
                };
            }
           
        }
        int timeout;
        int maxTTL; 
        int dnsTimeout;
        Dictionary<int, List<IPRange>> ipIndex;
        
        /// <summary>
        /// Nothing is sent until the sequence is first enumerated, and then every probe finishes
        /// before the first hop is yielded. The sequence ends after the first Success reply, so
        /// later hops are dropped even though they were probed. When maxTTL is below 1 the sequence
        /// is empty.
        /// </summary>
        public IEnumerable<TracertEntry> GetTraceEntries(IPAddress address)
        {

            List<TraceJob> jobs = new List<TraceJob>();
            for (int ttl = 1; ttl <= maxTTL; ttl++)
            {
                jobs.Add(new TraceJob(address, timeout, ttl, dnsTimeout));
            }
            Parallel.ForEach(jobs, j => j.Start());

            foreach (var job in jobs)
            {
                // Timed-out hops keep a null Country.
                if (job.Entry.ReplyStatus != IPStatus.TimedOut)
                {
                    job.Entry.Country = GetCountry(AddrConv.StringToUInt(job.Entry.Address),ipIndex);
                }

                yield return job.Entry;

                if (job.Entry.ReplyStatus == IPStatus.Success)
                {
                    yield break;
                }

            }
            
        }

        /// <summary>
        /// Returns the country of the first range that contains ip, searching the bucket for its
        /// top 16 bits first and then the -1 bucket. Returns null if ipIndex is null or no range
        /// matches.
        /// </summary>
        private static string GetCountry(uint ip, Dictionary<int, List<IPRange>> ipIndex)
        {
            if (ipIndex != null)
            {
               
                var index = (int)(ip / 65536);

                if (ipIndex.ContainsKey(index))
                {
                    foreach (var r in ipIndex[index])
                    {
                        if (r.IPStart <= ip && r.IPEnd >= ip)
                        {
                            return r.Country;
                        }
                    }
                }

                if (ipIndex.ContainsKey(-1))
                {
                    foreach (var r in ipIndex[-1])
                    {
                        if (r.IPStart <= ip && r.IPEnd >= ip)
                        {
                            return r.Country;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// With no ipIndex, every Country stays null.
        /// </summary>
        public TraceRoute(int timeout, int maxTTL, int dnsTimeout,Dictionary<int,List<IPRange>> ipIndex = null)
        {
            this.timeout = timeout;
            this.maxTTL = maxTTL;
            this.dnsTimeout = dnsTimeout;
            this.ipIndex = ipIndex;

        }
    }
}
