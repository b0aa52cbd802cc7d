using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace LogViewLib
{
    public class DnsResolver
    {
        /// <summary>
        /// The static cache is shared by all instances and threads and never expires, so every
        /// access to it is made under a lock on it.
        /// </summary>
        static Dictionary<string, string> dnsCache = new Dictionary<string, string>();

        string ip;
        string name;

        /// <summary>
        /// Waits at most timeout milliseconds. If the lookup has not finished, the IP itself is
        /// cached and returned, so a slow host never gets its name later.
        /// </summary>
        public string Resolve(string ip,int timeout)
        {
            lock (dnsCache)
            {
                if (dnsCache.ContainsKey(ip))
                {
                    return dnsCache[ip];
                }
            }

            // Each lookup has its own worker object, so a late worker of an earlier timed-out
            // lookup cannot overwrite the name of this one.
            DnsResolver job = new DnsResolver();
            job.ip=ip;

            job.name=ip;

            Thread thread=new Thread(new ThreadStart(job.Start));
            thread.Start();
            thread.Join(timeout);
            string name = job.name;

            lock (dnsCache)
            {
                try
                {
                    if(!dnsCache.ContainsKey(ip))
                        dnsCache.Add(ip, name);
                }
                catch
                {}
            }

            return name;
        }

        /// <summary>
        /// Runs on a worker thread. Any lookup failure leaves name as the IP.
        /// </summary>
        void Start()
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(ip);
                name = entry.HostName;
            }
            catch
            {}
        }
    }
}
