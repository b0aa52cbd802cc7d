namespace LogViewLib
{
	/// <summary>
	/// Summary description for Host.
	/// </summary>
	public class Host
	{
		/// <summary>
		/// Per-address totals; the address is kept as a dotted string.
		/// </summary>
		public string IPAddress;
		public string HostName;
		public int PageSessions;
		public int Sessions;
		public int Pages;
		public int Hits;
	}
}
