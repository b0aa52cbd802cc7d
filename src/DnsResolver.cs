using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace LogViewLib
{
    public class DnsResolver
    {
        /// <summary>
        /// The static cache is shared by all instances and never expires. Dictionary is not
        /// thread-safe, so the try/catch below swallows races when entries are added.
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
            if (dnsCache.ContainsKey(ip))
            {
                return dnsCache[ip];
            }

            this.ip=ip;

            name=ip;

            Thread thread=new Thread(new ThreadStart(this.Start));
            thread.Start();
            thread.Join(timeout);

            try
            {
                if(!dnsCache.ContainsKey(ip))
                    dnsCache.Add(ip, name);
            }
            catch
            {}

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
