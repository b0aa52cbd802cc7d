/*
 * Holds one analyzer's configuration as public serializable fields: log source and format, session
 * rules, script and async request patterns, flag, ID and path definitions, and display and time
 * options. The empty constructor sets only TimeZoneId and leaves every other field at its type
 * default. Callers that need a usable new object call SetDefaultValues.
 */
using System;

namespace LogViewLib
{
	[Serializable]
	public class AnalyzerSettings
	{
		public string Name;
		public string Path;
		public LogFileFormat Format;
		public string Host;

		public int SessionTimeout;
		public string[] ScriptEndings;
		public string[] AsyncEndings;
		public bool ScriptNoExtension;
		public string[] ScriptIncludes;
		public string[] ScriptExceptions;
		public string[] AsyncIncludes;
		public string[] AsyncExceptions;
		public string SessionCookie;
		public string SessionField;
		public string IPField;
		public bool CookielessSessions;

		public FlagDefinitionList FlagDefinitions;
		public FlagDefinitionList IDDefinitions;
		public PathDefinitionList PathDefinitions;

		public bool SavePositions;
		public bool LinkByReferer;
		public bool ConvertToLocalTime;
		public bool DisplayReferer;

		public bool DelayedCookies;
		public int DelayedCookieTimeout;

		public string TimeZoneId = "W. Europe Standard Time";
		public int TimeZoneIndex;

		public string DatabaseFile;

		public TimePeriod LogTimePeriod;

		public bool RolloverLocalTime;
	
		public AnalyzerSettings()
		{
		}

		/// <summary>
		/// Only this method creates the three definition lists. Counter's constructor reads
		/// FlagDefinitions.Count and IDDefinitions.Count, so one of them must be set here or by
		/// deserialization before a Counter is built.
		/// </summary>
		public void SetDefaultValues()
		{
			Format=LogFileFormat.IIS;
			Name="(new)";
			Host="localhost";
			SessionTimeout=15;
			ScriptNoExtension=true;
			ScriptEndings=new string[]{ ".aspx", ".asp", ".htm", ".html", ".php" };
			AsyncEndings=new string[]{ ".asmx", ".asbx", ".ashx" };
			SessionCookie="ASP.NET_SessionId=";
			FlagDefinitions=new FlagDefinitionList();
			IDDefinitions=new FlagDefinitionList();
			PathDefinitions=new PathDefinitionList();
			SavePositions=true;
			LogTimePeriod=TimePeriod.Daily;
			DelayedCookies=true;
			DisplayReferer=true;
		}
	}
}
