/*
 * Turns fixed-layout date and time text from IIS and Apache logs into DateTime values. It reads
 * digit characters at set offsets and does no culture-aware parsing.
 */
using System;
using System.Globalization;

namespace LogViewLib{
	/// <summary>
	/// Summary description for DateTimeFunctions.
	/// </summary>
	public class DateTimeFunctions
	{
		private static IFormatProvider usFormat=
			new System.Globalization.CultureInfo("en-us");
      
		/// <summary>
		/// Expects datepart as yyyy-MM-dd and timepart as HH:mm:ss, optionally followed by three
		/// millisecond digits at offsets 9 to 11. For example, "12:30:05.250" gives 250 ms.
		/// </summary>
		public static DateTime ParseIISTime(string datepart,string timepart)
		{
			int milliseconds=0;
			if(timepart.Length==12)
				milliseconds=(timepart[9]-'0')*100+(timepart[10]-'0')*10+(timepart[11]-'0');

			return new DateTime(
				(datepart[0]-'0')*1000+(datepart[1]-'0')*100+(datepart[2]-'0')*10+(datepart[3]-'0'),
				(datepart[5]-'0')*10+(datepart[6]-'0'),
				(datepart[8]-'0')*10+(datepart[9]-'0'),
				(timepart[0]-'0')*10+(timepart[1]-'0'),
				(timepart[3]-'0')*10+(timepart[4]-'0'),
				(timepart[6]-'0')*10+(timepart[7]-'0'),
				milliseconds);
		}

		private static int ParseMonth(string str)
		{
			switch(str.ToLower())
			{
				case "jan":return 1;
				case "feb":return 2;
				case "mar":return 3;
				case "apr":return 4;
				case "may":return 5;
				case "jun":return 6;
				case "jul":return 7;
				case "aug":return 8;
				case "sep":return 9;
				case "oct":return 10;
				case "nov":return 11;
				case "dec":return 12;
			}
			// Month text it does not recognize falls back to January and does not fail.
			return 1;
		}

		/// <summary>
		/// Keeps only the text before the first space. It then reads the day at offsets 0-1, the
		/// month name at 3-5, the year at 7-10 and the time at 12-19. Text shorter than 20
		/// characters throws.
		/// </summary>
		public static DateTime ParseApacheTime(string datestring)
		{
			// Hack...

			int pos=datestring.IndexOf(' ');
			if(pos>0)
				datestring=datestring.Substring(0,pos);

			if(datestring.Length<20)
				throw new Exception("Date string too short");

			return new DateTime(
				(datestring[7]-'0')*1000+(datestring[8]-'0')*100+(datestring[9]-'0')*10+(datestring[10]-'0'),
				ParseMonth(datestring.Substring(3,3)),
				(datestring[0]-'0')*10+(datestring[1]-'0'),

				(datestring[12]-'0')*10+(datestring[13]-'0'),
				(datestring[15]-'0')*10+(datestring[16]-'0'),
				(datestring[18]-'0')*10+(datestring[19]-'0'));
		}
	}
}
