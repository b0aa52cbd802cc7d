using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace LogViewLib
{
	public class Whois
	{
		#region whois servers
		// These servers are maintained by regional internet registries.
		public const string WHOISHOST_EUROPE = "whois.ripe.net";
		public const string WHOISHOST_AMERICA = "whois.arin.net";
		public const string WHOISHOST_ASIA = "whois.apnic.net";
		public const string WHOISHOST_LATIN = "whois.lacnic.net";
		#endregion

		const int WHOISTIMEOUT = 5000;
		const int WHOISPORT = 43;

		/// <summary>
		/// Servers are tried in order and the first usable reply wins; any failure moves on to the
		/// next server, and null is returned if none answers usefully.
		/// </summary>
		public static string QueryServers(string[] servers, string query)
		{
			string response = null;

			for (int i = 0; i < servers.Length; i++)
			{

				try
				{
					response = QueryServer(servers[i], query);
                   
					// If this looks like a referral to another server,
					// we can't trust it, so continue.
					if ((response.IndexOf("255.255.255") >= 0) && (response.IndexOf("0.0.0") >= 0) && ((servers[i] != Whois.WHOISHOST_ASIA) || response.IndexOf("netname:        APNIC-AP") < 0 )  )
					{
						response = null;
						continue;
					}

                    // A reply with no dot, or one marking the block as not managed by that
                    // registry, is also passed over.
                    if (response.IndexOf(".") < 0 || response.IndexOf("NON-RIPE-NCC-MANAGED-ADDRESS-BLOCK")>=0)
                        {
                         response = null;
						 continue;
                        }
					//Got something.
					break;
				}
				catch
				{
				}

			} //for

			//can still return null if we never get a good lead.
			// we may get a bad referral.
			return response;

		}//QueryServers


		private static string QueryServer(string server, string query)
		{
			Socket s = null;

			try
			{  //socket io operations in .net can toss SocketExceptions
               

                IPHostEntry hostEntry = Dns.GetHostEntry(server);
                StreamReader sr;
                StreamWriter sw;
                IPEndPoint endpoint = null;
                // The last IPv4 address in the list is used; IPv6 addresses are skipped.
                foreach (IPAddress address in hostEntry.AddressList)
                {

                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        endpoint = new IPEndPoint(address, WHOISPORT);
                    }
                }
                if (endpoint == null)
                        throw new Exception("Invalid Address.");

                // ARIN needs the "n" prefix to treat the query as a network lookup.
                if (server.Contains("arin"))
                    query = "n " + query;

                s = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(endpoint);
                // Timeouts are in milliseconds, so a stalled server ends the read after 5 seconds.
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, WHOISTIMEOUT);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, WHOISTIMEOUT);
                NetworkStream networkStream = new NetworkStream(s);
                sr = new StreamReader(networkStream, Encoding.Default);
                sw = new StreamWriter(networkStream, Encoding.Default);
				sw.WriteLine(query);
				sw.Flush();

				StringBuilder result = new StringBuilder();
				string lineData;

				// The server closes the connection after its answer, which ends this loop.
				while((lineData = sr.ReadLine()) != null)
				{
					result.Append(lineData);
					result.Append("\r\n");
				}

				sw.Close();
				sr.Close();

				return result.ToString();

			}
			catch (SocketException e)
			{
				throw new Exception("Connect failed, " + e.Message, e);
			}
			finally
			{
				// The streams do not own the socket, so it is closed here, also after a failed
				// write or read.
				if (s != null)
					s.Close();
			}

		}//query
	}
}
