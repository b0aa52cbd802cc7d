// Stand-in for a regional whois server, so that Whois.QueryServers can be tried on this machine.
// It listens on TCP port 43 of the loopback address, reads one query line per connection (an IPv4
// address, or "n <address>"), answers with the record of the network in networks.txt that holds
// the address, or "% No entries found", and closes the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WhoisServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "networks.txt");
            string[] networks = File.ReadAllLines(file);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 43);
            listener.Start();
            Console.WriteLine("Whois stand-in listening on 127.0.0.1:43");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    try
                    {
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        string query = reader.ReadLine();
                        if (query == null)
                            continue;
                        byte[] answer = Encoding.ASCII.GetBytes(Answer(networks, query.Trim()));
                        stream.Write(answer, 0, answer.Length);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        static string Answer(string[] networks, string query)
        {
            if (query.StartsWith("n "))
                query = query.Substring(2).Trim();
            IPAddress address;
            if (IPAddress.TryParse(query, out address) && address.AddressFamily == AddressFamily.InterNetwork)
            {
                uint ip = ToUInt(address);
                foreach (string line in networks)
                {
                    if (line.StartsWith("#") || line.Trim().Length == 0)
                        continue;
                    string[] part = line.Split(' ', 5);
                    if (ToUInt(IPAddress.Parse(part[0])) <= ip && ip <= ToUInt(IPAddress.Parse(part[1])))
                        return "inetnum:        " + part[0] + " - " + part[1] + "\r\n"
                            + "netname:        " + part[2] + "\r\n"
                            + "country:        " + part[3] + "\r\n"
                            + "descr:          " + part[4] + "\r\n";
                }
            }
            return "% No entries found\r\n";
        }

        static uint ToUInt(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }
    }
}
