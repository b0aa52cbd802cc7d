/*
 * Reads web server log files in IIS, IIS advanced, W3C, Apache or NCSA layout and groups their
 * requests into visitor sessions keyed by client address, user agent and an optional session
 * cookie. Read takes one physical line and joins continuation lines starting with "++". It
 * analyzes the line buffered by the previous call, so each line is processed one Read late, and
 * the last one at end of file. AnalyzeLine hands the line to a format parser, which fills a
 * RequestInfo and passes it to AnalyzeRequest. AnalyzeRequest finds or creates the session,
 * updates its counters, flags, ids, paths and the optional page and hour statistics, and from time
 * to time drops sessions that have timed out. Open must come before Read and Close after it, and
 * OpenMonitor with MonitorRead replays one saved session by seeking to its stored offsets.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace LogViewLib
{
	public class LogFileAnalyzer
	{
		const int BUFFERSIZE = 8196;
        /// <summary>
        /// Number of leading characters of a flag's Name used as its display code in monitor mode
        /// when the flag has no DisplayCode.
        /// </summary>
        const int DisplayFlagLength = 1;
        /// <summary>
        /// Capacity of the fixed column arrays in AdvancedSplit, so that split handles at most this
        /// many columns per line.
        /// </summary>
        const int MaxAdvancedCols = 50;
        /// <summary>
        /// Fifteen-second window used for delayed cookies when the settings give no positive
        /// DelayedCookieTimeout.
        /// </summary>
        static TimeSpan DefaultDelayedCookiesTimeout = new TimeSpan(0, 0, 15); 

		/// <summary>
		/// Logical line waiting to be analyzed, after any "++" continuation lines have been joined
		/// onto it; null when nothing is buffered.
		/// </summary>
		private string line;
		/// <summary>
		/// Physical line returned by the most recent ReadLine.
		/// </summary>
		private string newline;
		/// <summary>
		/// Offset at which the buffered line starts; -1 when nothing is buffered, as after Open or
		/// SetPos.
		/// </summary>
		private long linepos;
		/// <summary>
		/// Offset at which the next physical line will start.
		/// </summary>
		private long newlinepos;
        /// <summary>
        /// Offset of the line most recently handed to a parser; -1 until the first line is
        /// analyzed.
        /// </summary>
        private long lastpos;
		private LogFileFormat format;
		private string filename;
		/// <summary>
		/// Running offset in the file, advanced by each line's character count plus
		/// LineSeparatorLength, so it counts characters and matches byte offsets only while every
		/// character is one byte in the default encoding.
		/// </summary>
		private long pos;
		private bool eof;
		/// <summary>
		/// Offset of the latest "#Fields:" line; new sessions store it so a monitor can replay the
		/// column layout.
		/// </summary>
		private long fielddefpos;
		/// <summary>
		/// Offset of the latest "#Date:" or "#Start-Date:" line, stored on new sessions like
		/// fielddefpos.
		/// </summary>
		private long datedefpos;
		private FileStream stream;
        private StreamReader reader;
		/// <summary>
		/// Offsets of every "#Fields:" line seen in the current file, in file order, handed out by
		/// GetFieldDefPositions.
		/// </summary>
		private ArrayList fielddefpositions;
		/// <summary>
		/// Offsets of every date line seen in the current file, in file order, handed out by
		/// GetDateDefPositions.
		/// </summary>
		private ArrayList datedefpositions;
        /// <summary>
        /// Request made available to a monitor; Read clears it and AnalyzeRequest sets it only in
        /// monitor mode.
        /// </summary>
        private RequestInfo currentRequest;
        /// <summary>
        /// Characters added to the offset per line end: 1 for LF or a lone CR, 2 for CR LF.
        /// </summary>
        private int lineSeparatorLength;

		/// <summary>
		/// Idle time after which a session is closed and a later request from the same client
		/// starts a new one.
		/// </summary>
		private TimeSpan sessionTimeout;
		private string[] scriptEndings;
        private bool scriptNoExtension;
        private string[] scriptExceptions;
        private string[] scriptIncludes;
        private string[] asyncEndings;
        private string[] asyncIncludes;
        private string[] asyncExceptions;
		/// <summary>
		/// Prefix of the cookie entry that holds the session id, compared without regard to case,
		/// for example "SID=".
		/// </summary>
		private string sessionCookie;
		/// <summary>
		/// Name of a log column whose value is used directly as the session id.
		/// </summary>
		private string sessionField;
		/// <summary>
		/// Name of a log column holding a forwarded address list whose last entry replaces the
		/// client address.
		/// </summary>
		private string ipField;
		private bool cookielessSessions;
		private bool savePositions;
        private bool linkByReferer;
		/// <summary>
		/// Count of lines that could not be used, including out-of-order times, wrong column counts
		/// and parse exceptions.
		/// </summary>
		private int errors;
		/// <summary>
		/// Count of lines dropped only because their time was too far behind the previous accepted
		/// request.
		/// </summary>
		private int errors_time;
        /// <summary>
        /// When true, a request that matches no session joins a session created for the same
        /// address and user agent within delayedCookiesTimeout.
        /// </summary>
        private bool delayedCookies;
        private TimeSpan delayedCookiesTimeout;

        private ArrayList flagDefinitions;
		private ArrayList idDefinitions;
		private ArrayList pathDefinitions;

        /// <summary>
        /// Set by OpenMonitor; makes AnalyzeRequest keep the original line, display flags and text,
        /// and publish currentRequest.
        /// </summary>
        private bool monitorSession;
        /// <summary>
        /// Field definition offsets of the monitored file, searched by MonitorRead before each
        /// jump.
        /// </summary>
        private long[] monitorFieldDefPositions;
        private long[] monitorDateDefPositions;
        private SessionInfo monitorAnalyzingSession;
        /// <summary>
        /// Index into the monitored session's Positions of the request to be analyzed next.
        /// </summary>
        private int monitorIndex;

        private bool convertToLocalTime;
        private TimeZoneInfo timeZone;

        /// <summary>
        /// When set, the W3C-family parser drops requests whose calendar day differs from
        /// filterDate.
        /// </summary>
        private bool filterDateEnabled = false;
        private DateTime filterDate;
		
		/// <summary>
		/// Date used for lines without a date column; replaced by each "#Date:" line and reset by
		/// Open.
		/// </summary>
		private	string default_date;
		/// <summary>
		/// Number of columns a data line must have to be analyzed, taken from the latest "#Fields:"
		/// line.
		/// </summary>
		private	int fieldcount;
		/// <summary>
		/// Time of the last accepted W3C-family request, used to reject lines that go back in time.
		/// </summary>
		private	DateTime last_time = DateTime.MinValue;
		/// <summary>
		/// Column indexes found in the "#Fields:" line; -1 means the column is not present and the
		/// request field is left at a default.
		/// </summary>
		private	int pos_date = -1;
		private	int pos_time = -1;
		private	int pos_c_ip = -1;
		private	int pos_cs_username = -1;
		private	int pos_cs_method = -1;
		private	int pos_cs_uri = -1;
        private int pos_cs_uri_stem = -1;
        private int pos_cs_uri_query = -1;
		private	int pos_sc_status = -1;
		private	int pos_sc_bytes = -1;
        private int pos_time_taken = -1;
		private	int pos_cs_user_agent = -1;
		private	int pos_cs_cookie = -1;
		private	int pos_cs_referer = -1;
        private int pos_cs_host = -1;
		private	int pos_sessionid = -1;
		private	int pos_ipfield = -1;
		/// <summary>
		/// Every session created since the first Open, in creation order; timed-out sessions stay
		/// here.
		/// </summary>
		private Sessions sessions;
		/// <summary>
		/// Sessions still open, keyed by SessionKey; only these can receive further requests.
		/// </summary>
		private Hashtable activeSessions;
		/// <summary>
		/// Sessions reachable by address and user agent alone during the delayed-cookie window.
		/// </summary>
		private Dictionary<SessionKey,SessionInfo> delayedSessions;
        /// <summary>
        /// Delayed keys in creation order with the log time at which each leaves delayedSessions.
        /// </summary>
        private Queue<DelayedItem> delayedKeys;
		/// <summary>
		/// Log time of the last cleanup; the early start makes the first request trigger one.
		/// </summary>
		private DateTime lastCleanup = new DateTime(1900, 1, 1);
		/// <summary>
		/// Log time between scans of activeSessions for timed-out sessions.
		/// </summary>
		private TimeSpan cleanUpInterval = new TimeSpan(0, 0, 5, 0, 0);
        
		// for web statistics
		private bool analyzeStreams = false;
		private bool webStatistics = false;
		private NameObjectCollection pages;
        private NameObjectCollection referer;
		/// <summary>
		/// Twenty-four counters indexed by the hour of the request time.
		/// </summary>
		private CounterSet[] hours;
		/// <summary>
		/// Host of the site itself; entry referers from this host are not counted as external.
		/// </summary>
		private string host;
        /// <summary>
        /// Address ranges keyed by the address divided by 65536, plus a list under key -1 that
        /// GetCountry searches when the bucket has no match.
        /// </summary>
        public Dictionary<int, List<IPRange>> IPIndex { get; set; }

		#region Properties

        public LogFileFormat Format
        {
	        get { return format; }
	        set { format = value; }
        }

        public int LineSeparatorLength
        {
            get { return lineSeparatorLength; }
            set { lineSeparatorLength = value; }
        }

		public bool AnalyzeStreams
		{
			get { return analyzeStreams; }
			set { analyzeStreams = value; }
		}

		public bool WebStatistics
		{
			get { return webStatistics; }
			set { webStatistics = value; }
		}

		public TimeSpan SessionTimeout
        {
	        get { return sessionTimeout; }
	        set { sessionTimeout = value; }
        }

        public string[] ScriptEndings
        {
	        get { return scriptEndings; }
	        set { scriptEndings = value; }
        }

        public bool ScriptNoExtension
        {
	        get { return scriptNoExtension; }
	        set { scriptNoExtension = value; }
        }

        public string[] ScriptExceptions
        {
	        get { return scriptExceptions; }
	        set { scriptExceptions = value; }
        }

        public string[] ScriptIncludes
        {
	        get { return scriptIncludes; }
	        set { scriptIncludes = value; }
        }

        public string[] AsyncEndings
        {
	        get { return asyncEndings; }
	        set { asyncEndings = value; }
        }

		public string[] AsyncIncludes
        {
	        get { return asyncIncludes; }
	        set { asyncIncludes = value; }
        }

		public string[] AsyncExceptions
        {
	        get { return asyncExceptions; }
	        set { asyncExceptions = value; }
        }

        public string SessionCookie
        {
	        get { return sessionCookie; }
	        set { sessionCookie = value; }
        }

        public string SessionField
        {
	        get { return sessionField; }
	        set { sessionField = value; }
        }

        public string IPField
        {
	        get { return ipField; }
	        set { ipField = value; }
        }

        public bool CookielessSessions
        {
	        get { return cookielessSessions; }
	        set { cookielessSessions = value; }
        }

        public ArrayList FlagDefinitions
        {
	        get { return flagDefinitions; }
	        set { flagDefinitions = value; }
        }

        public ArrayList IDDefinitions
        {
	        get { return idDefinitions; }
	        set { idDefinitions = value; }
        }

        public ArrayList PathDefinitions
        {
	        get { return pathDefinitions; }
	        set { pathDefinitions = value; }
        }

        public bool MonitorSession
        {
	        get { return monitorSession; }
	        set { monitorSession = value; }
        }

        public bool SavePositions
        {
	        get { return savePositions; }
	        set { savePositions = value; }
        }

		public bool LinkByReferer
        {
	        get { return linkByReferer; }
	        set { linkByReferer = value; }
        }

        /// <summary>
        /// Offset of the most recently analyzed line, usable with SetPos to return to it.
        /// </summary>
        public long LastPos
        {
	        get { return lastpos; }
        }

        public bool Eof
        {
	        get { return eof; }
        }

		public int Errors
		{
			get { return errors; }
		}

        public int ErrorsTime
        {
            get { return errors_time; }
        }

        /// <summary>
        /// Request just analyzed in monitor mode, or null if the last Read analyzed nothing of the
        /// first session.
        /// </summary>
        public RequestInfo CurrentRequest
        {
            get { return currentRequest; }
        }

		/// <summary>
		/// Copies the field definition offsets into an array, in the form OpenMonitor expects.
		/// </summary>
		public long[] GetFieldDefPositions()
		{
			long[] fdp = new long[fielddefpositions.Count];
			fielddefpositions.CopyTo(fdp);
			return fdp;
		}

		public long[] GetDateDefPositions()
		{
			long[] ddp = new long[datedefpositions.Count];
			datedefpositions.CopyTo(ddp);
			return ddp;
		}

        public bool FilterDateEnabled
        {
            get { return filterDateEnabled; }
            set { filterDateEnabled = value; }
        }

        public DateTime FilterDate
        {
            get { return filterDate; }
            set { filterDate = value; }
        }

        #endregion

		
		/// <summary>
		/// Copies the settings into fields; SessionTimeout is given in minutes and
		/// DelayedCookieTimeout in seconds.
		/// </summary>
		public LogFileAnalyzer(AnalyzerSettings settings)
		{
            Format = settings.Format;
			SessionTimeout = new TimeSpan(0, 0, settings.SessionTimeout, 0, 0);
			ScriptEndings = settings.ScriptEndings;
            ScriptNoExtension = settings.ScriptNoExtension;
			ScriptExceptions = settings.ScriptExceptions; 
			ScriptIncludes = settings.ScriptIncludes; 
            AsyncEndings = settings.AsyncEndings;
            AsyncIncludes = settings.AsyncIncludes;
            AsyncExceptions = settings.AsyncExceptions;
			SessionCookie = settings.SessionCookie;
			sessionField = settings.SessionField;
			IPField = settings.IPField;
            // The definition lists are copied, so later changes to the settings lists do not reach
            // this analyzer.
            FlagDefinitions = new ArrayList(settings.FlagDefinitions);
            PathDefinitions = new ArrayList(settings.PathDefinitions);
            IDDefinitions = new ArrayList(settings.IDDefinitions);
			cookielessSessions = settings.CookielessSessions;
            cleanUpInterval = new TimeSpan(0, 0, 5, 0, 0);
            savePositions = settings.SavePositions;
            linkByReferer = settings.LinkByReferer;
            monitorSession = false;
            delayedCookies = settings.DelayedCookies;
            delayedCookiesTimeout = settings.DelayedCookieTimeout > 0 ? new TimeSpan(0, 0, settings.DelayedCookieTimeout ) : DefaultDelayedCookiesTimeout;

            // Conversion is enabled only if a system time zone with the given Id exists; otherwise
            // times stay as logged.
            if (settings.ConvertToLocalTime)
            {
                foreach (TimeZoneInfo tzi in TimeZoneInfo.GetSystemTimeZones())
                {
                    if (tzi.Id == settings.TimeZoneId)
                    {
                        convertToLocalTime = true;
                        timeZone = tzi;
                    }
                }
            }

			host = settings.Host;

            // determine length of line separator
            switch (format)
            {
                case LogFileFormat.IIS:
                    // this is defined in the header

                    // but it is time consuming to read the header
                    // we assume two charachters
                    LineSeparatorLength = 2;
                    break;
                case LogFileFormat.Apache:
                    LineSeparatorLength = 1;
                    break;
                default:
                    LineSeparatorLength = 2;
                    break;
            }
		}

		/// <summary>
		/// Opens a file as the first of a run, which starts a fresh set of sessions.
		/// </summary>
		public void Open(string filename)
		{
            Open(filename, true);
		}

        /// <summary>
        /// Resets per-file state and opens the file; with firstFile false the sessions, active
        /// sessions and statistics of earlier files are kept, so sessions can continue across
        /// files.
        /// </summary>
        public void Open(string filename, bool firstFile)
        {
			this.filename = filename;
			line = null;
			eof = false;
			errors = 0;
			errors_time = 0;
            lastpos = -1;
			last_time = DateTime.MinValue;
			if (firstFile)
			{
				sessions = new Sessions();
				activeSessions = new Hashtable();
                if (delayedCookies)
                {
                    delayedKeys = new Queue<DelayedItem>();
                    delayedSessions = new Dictionary<SessionKey, SessionInfo>();
                }
				lastCleanup = new DateTime(1900, 1, 1);
				if (analyzeStreams)
				{
					pages = new NameObjectCollection();
				}
                if (webStatistics)
                {
                    pages = new NameObjectCollection();
                    referer = new NameObjectCollection();
                    hours = new CounterSet[24];

                    for (int i = 0; i < 24; i++)
                    {
                        hours[i] = new CounterSet("");
                    }
                }
			}
			fielddefpositions = new ArrayList();
			datedefpositions = new ArrayList();

			// Clears column indexes so that no data line is analyzed before a "#Fields:" line sets
			// fieldcount.
			ClearPositions();
			default_date = "2000-01-01";
            pos = 0;
			fielddefpos = 0;
			datedefpos = 0;

			// determine length of line separator
            if (format != LogFileFormat.IIS)
            {
                // For formats other than IIS the first line end is sampled: LF gives 1, CR LF
                // gives 2, and a CR followed by anything else gives 1; the file is then reopened
                // because this scan consumed the reader.
                stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                reader = new StreamReader(stream, Encoding.Default);
                int c;
                while ((c = reader.Read()) >= 0)
                {
                    if (c == 10)
                    {
                        lineSeparatorLength = 1;
                        break;
                    }
                    else if (c == 13)
                    {
                        c = reader.Read();
                        if (c == 10)
                        {
                            LineSeparatorLength = 2;
                            break;
                        }
                        else
                        {
                            LineSeparatorLength = 1;
                            break;
                        }
                    }
                }
                reader.Close();
                stream.Close();
            }

            stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The reader that Read and SetPos share, with a 32 KB buffer.
            reader = new StreamReader(stream, Encoding.Default, false, 32768);

            // Next line starts at offset 0 and no line is buffered yet.
            newlinepos = pos;
            linepos = -1;
        }

        /// <summary>
        /// Opens the file and positions it on a saved session. For W3C-family formats it first
        /// reads the session's date and field definition lines so the column layout matches; each
        /// needs two Reads, because the first only buffers the line and the second analyzes it.
        /// </summary>
        public void OpenMonitor(string filename, SessionInfo si, long[] fieldDefPositions, long[] dateDefPositions)
        {
            Open(filename);

            monitorSession = true;
            monitorAnalyzingSession = si;
            monitorFieldDefPositions = fieldDefPositions;
            monitorDateDefPositions = dateDefPositions;
            monitorIndex = 0;

            // jump to appropriate field and date definition
            if (format == LogFileFormat.IIS || format == LogFileFormat.W3C || format == LogFileFormat.IISAdvanced)
            {
                // A DateDefPos of 0 is skipped, so a date line at the very start of the file is
                // not replayed here.
                if (si.DateDefPos > 0)
                {
                    SetPos(si.DateDefPos);
                    Read();
                    Read();
                }
                SetPos(si.FieldDefPos);
                Read();
                Read();
            }

            // advance to first position
            SetPos(si.StartPos);
        }

        /// <summary>
        /// Advances the replay of the monitored session by one request. Without saved positions it
        /// just reads on. With them, the first Read buffers the line at the current position and
        /// the second analyzes it, and the method then seeks to the next saved offset. When
        /// monitorIndex reaches the end of Positions it returns after the first Read, leaving that
        /// line buffered and unanalyzed.
        /// </summary>
        public void MonitorRead()
        {
            if (monitorAnalyzingSession.Positions == null)
            {
                Read();
            }
            else
            {
                long dpos;
                long fpos;
                long requestpos;

                Read();

                // we jump to the next request using its saved position
                monitorIndex++;
                // Positions beyond the last saved one mean the session has no further requests.
                if (monitorIndex >= monitorAnalyzingSession.Positions.Length)
                {
                    // no further requests in this session
                    return;
                }
                Read();

                // determine position
                requestpos = monitorAnalyzingSession.Positions[monitorIndex];

                // determine latest date definition before that position
                dpos = -1;
                // Offsets are in file order, so the scan stops at the first one at or past the
                // request; for example date lines at 0 and 5000 and a request at 7000 give dpos
                // 5000.
                for (int i = 0; i < monitorDateDefPositions.Length; i++)
                {
                    if (monitorDateDefPositions[i] >= requestpos)
                    {
                        break;
                    }
                    dpos = monitorDateDefPositions[i];
                }
                // process date definition if it hasn't been analyzed
                if (dpos >= 0 && dpos != datedefpos)
                {
                    // The two Reads that replay the definition clear currentRequest, so the
                    // request just analyzed is saved and restored around them.
                    RequestInfo monitorrequest = currentRequest;
                    SetPos(dpos);
                    Read();
                    Read();
                    currentRequest = monitorrequest;
                }

                // determine latest field definition before that position
                fpos = -1;
                for (int i = 0; i < monitorFieldDefPositions.Length; i++)
                {
                    if (monitorFieldDefPositions[i] >= requestpos)
                    {
                        break;
                    }
                    fpos = monitorFieldDefPositions[i];
                }
                // process field definition if it hasn't been analyzed
                if (fpos >= 0 && fpos != fielddefpos)
                {
                    // Same save and restore as for the date line, here around replaying the field
                    // definition.
                    RequestInfo monitorrequest = currentRequest;
                    SetPos(fpos);
                    Read();
                    Read();
                    currentRequest = monitorrequest;
                }

                // finally jump to desired position
                SetPos(requestpos);
            }
        }

        /// <summary>
        /// Moves reading to an absolute offset. The reader's buffer must be discarded or it would
        /// keep returning text from the old position, and the buffered line is dropped so it is not
        /// analyzed under the new offset.
        /// </summary>
        public void SetPos(long pos)
        {
            this.pos = pos;
            newlinepos = pos;
            linepos = -1;
            line = null;

            reader.DiscardBufferedData();
            stream.Position = pos;

            newlinepos = pos;
            linepos = -1;
        }

		/// <summary>
		/// Reads one physical line and analyzes the previously buffered logical line, so analysis
		/// runs one call behind. At end of file the buffered line is analyzed and Eof becomes true.
		/// </summary>
		public void Read()
		{
            currentRequest = null;
            if ((newline = reader.ReadLine()) != null)
            {
                pos += newline.Length + LineSeparatorLength;
                // lines starting with ++ split the previous line
                if (newline.StartsWith("++"))
                {
                    // The last character of the buffered line is dropped and the rest of the
                    // continuation line after "++" appended, so "GET /a+" followed by "++b" gives
                    // "GET /ab".
                    line = line.Substring(0, line.Length - 1) + newline.Substring(2);
                }
                else
                {
                    // A new logical line begins, so the finished one is analyzed with the offset
                    // where it started.
                    if (line != null)
                    {
                        AnalyzeLine(linepos, line);
                    }
                    line = newline;
                    linepos = newlinepos;
                }
                newlinepos = pos;

				eof = false;
				return;
			}
			// No more input: the last buffered line is analyzed now.
			if (line != null)
			{
				AnalyzeLine(linepos, line);
			}

			eof = true;
		}

		/// <summary>
		/// Closes the file; with savePositions on, each still-active session copies its collected
		/// offsets over to its Positions.
		/// </summary>
		public void Close()
		{
            reader.Close();
            stream.Close();

			if (savePositions)
			{
				foreach(object o in activeSessions.Values)
				{
					((SessionInfo)o).CopyPositions();
				}
			}
		}

		public Sessions GetSessions()
		{
			return sessions;
		}

		public NameObjectCollection GetPages()
		{
			return pages;
		}

        public NameObjectCollection GetReferer()
        {
            return referer;
        }

		public CounterSet[] GetHours()
		{
			return hours;
		}

		/// <summary>
		/// Chooses the parser: IIS splits on single spaces, IIS advanced honours quotes and
		/// repeated spaces, W3C honours quotes and backslash escapes; other formats are ignored.
		/// </summary>
		private void AnalyzeLine(long pos, string line)
		{
			switch(format)
			{
				case LogFileFormat.IIS:
					AnalyzeLineW3C(pos, line, false);
					break;
				case LogFileFormat.IISAdvanced:
					AnalyzeLineW3C(pos, line, false, true);
					break;
				case LogFileFormat.W3C:
					AnalyzeLineW3C(pos, line, true);
					break;
				case LogFileFormat.Apache:
				case LogFileFormat.NCSA:
					AnalyzeLineApache(pos, line);
					break;
			}
		}

        /// <summary>
        /// Splits on spaces outside double quotes, treating a run of spaces as one separator.
        /// start[i] holds the index of the space before column i and end[i] where it stops. A
        /// quoted column loses its outer quotes, and doubled quotes inside it become single ones.
        /// For example a, two spaces, "b c", a space and d yields a, b c and d.
        /// </summary>
        public static string[] AdvancedSplit(string line)
        {
            int[] start = new int[MaxAdvancedCols];
            int[] end = new int[MaxAdvancedCols];
            bool[] doubleQuotes = new bool[MaxAdvancedCols];
            int i;
            int li;
            bool quote = false;

            start[0] = -1;
            li = 1;

            for (i = 0; i < line.Length; i++)
            {
                if (quote == false)
                {
                    if (line[i] == ' ')
                    {
                        if (i > 0 && line[i - 1] == ' ')
                        {
                            start[li - 1] = i;
                        }
                        else
                        {
                            end[li - 1] = i;
                            start[li++] = i;
                        }
                    }
                    else if (line[i] == '"')
                    {
                        quote = true;
                    }
                }
                else
                {
                    if (line[i] == '"')
                    {
                        quote = false;
                        if (i < line.Length - 1 && line[i + 1] == '"')
                        {
                            doubleQuotes[li - 1] = true;
                        }
                    }
                }
            }

            end[li - 1] = line.Length;

            string[] s = new string[li];
            for (i = 0; i < li;i++ )
            {
                if (line[start[i] + 1] == '"')
                {
                    if (doubleQuotes[i])
                    {
                        // Skips the separator and the opening quote and leaves out the closing
                        // quote, then turns each pair of quotes into one.
                        s[i] = line.Substring(start[i] + 2, end[i] - start[i] - 3).Replace("\"\"", "\"");
                    }
                    else
                    {
                        s[i] = line.Substring(start[i] + 2, end[i] - start[i] - 3);
                    }
                }
                else
                {
                    s[i] = line.Substring(start[i] + 1, end[i] - start[i] - 1);
                }
            }
            return s;
        }

        /// <summary>
        /// Splits a W3C line on spaces outside double quotes. baselen marks the start of the
        /// current field and endlen its end, with 0 meaning not yet set; a quote at the start of a
        /// field moves baselen past it and a later quote sets endlen, so the surrounding quotes are
        /// left out. A backslash makes the next character literal but stays in the output. Empty
        /// fields become "-", so a "b c" - gives a, b c and -.
        /// </summary>
        string[] W3CSplit(string line)
        {
            ArrayList list = new ArrayList();
            int i;
            bool quoted = false;
            bool escape = false;
            int baselen = 0;
            int endlen = 0;

            for (i = 0; i < line.Length; i++)
            {
                if (escape)
                {
                    escape = false;
                }
                else if (line[i] == '\\')
                {
                    escape = true;
                }
                else if (line[i] == '"')
                {
                    quoted = !quoted;
                    if (i == baselen)
                    {
                        baselen++;
                    }
                    else
                    {
                        endlen = i;
                    }
                }
                else if (line[i] == ' ' && !quoted)
                {
                    if (endlen == 0)
                    {
                        endlen = i;
                    }
                    if (endlen - baselen > 0)
                    {
                        list.Add(line.Substring(baselen, endlen - baselen));
                    }
                    else
                    {
                        list.Add("-");
                    }
                    baselen = i + 1;
                    endlen = 0;
                }
            }
            if (endlen == 0)
            {
                endlen = i;
            }
            if (endlen - baselen > 0)
            {
                list.Add(line.Substring(baselen, endlen - baselen));
            }
            else
            {
                list.Add("-");
            }

            return (string[])list.ToArray(typeof(string));
        }

		/// <summary>
		/// Parses one IIS, IIS advanced or W3C line. Directive lines set the column layout or
		/// default date; data lines whose column count equals fieldcount become a RequestInfo for
		/// AnalyzeRequest. Any exception while parsing, such as a non-numeric byte count, counts as
		/// one error.
		/// </summary>
		private void AnalyzeLineW3C(long pos, string line, bool w3c, bool advanced = false)
		{
            lastpos = pos;
			try
			{
				string[] split;

                if (w3c)
                {
                    split = W3CSplit(line);
                }
                else if (advanced)
                {
                    split = AdvancedSplit(line);

                }
                else
                {
                    split = line.Split(' ');
                }
				// comment
				if (line[0] == '#')
				{
					// A field line replaces the whole layout, so its columns are indexed from
					// zero; "#Fields: date time c-ip" gives date 0, time 1, c-ip 2 and fieldcount
					// 3.
					if (split[0] == "#Fields:")
					{
						ClearPositions();
						fieldcount = 0;
						// remember line position of field declaration
						fielddefpos = pos;
						fielddefpositions.Add(pos);
						for(int i = 1; i < split.Length;i++)
						{
							switch (split[i])
							{
								case "date":
									pos_date = fieldcount;
									break;
								case "time":
									pos_time = fieldcount;
									break;
								case "c-ip":
									pos_c_ip = fieldcount;
									break;
								case "cs-username":
									pos_cs_username = fieldcount;
									break;
								case "cs-method":
									pos_cs_method = fieldcount;
									break;
								case "cs-uri":
									pos_cs_uri = fieldcount;
									break;
                                case "cs-uri-stem":
                                    pos_cs_uri_stem = fieldcount;
                                    break;
                                case "cs-uri-query":
                                    pos_cs_uri_query = fieldcount;
                                    break;
								case "sc-status":
									pos_sc_status = fieldcount;
									break;
								case "sc-bytes":
									pos_sc_bytes = fieldcount;
									break;
                                case "time-taken":
                                    pos_time_taken = fieldcount;
                                    break;
								case "cs(User-Agent)":
									pos_cs_user_agent = fieldcount;
									break;
								case "cs(Cookie)":
									pos_cs_cookie = fieldcount;
									break;
								case "cs(Referer)":
									pos_cs_referer = fieldcount;
									break;
                                case "cs-host":
                                    pos_cs_host = fieldcount;
                                    break;
                                case "cs(Host)":
                                    pos_cs_host = fieldcount;
                                    break;
                                // these fields take two columns
                                case "BeginRequest-UTC":
                                    fieldcount++;
                                    break;
                                case "EndRequest-UTC":
                                    fieldcount++;
                                    break;
                                // An empty name, produced by two spaces in a row when splitting on
                                // single spaces, cancels the increment it would get below, so it
                                // takes no column.
                                case "":
                                    fieldcount--;
                                    break;
							}
							// The configured session and address columns are checked apart from
							// the switch, so a name can set both a standard index and one of
							// these.
							if (SessionField != null && SessionField != string.Empty && split[i] == SessionField)
							{
								pos_sessionid = fieldcount;
							}
							if (IPField != null && IPField != string.Empty && split[i] == IPField)
							{
								pos_ipfield = fieldcount;
							}
							fieldcount++;
						}
					}
					else if (split[0] == "#Date:" || split[0] == "#Start-Date:")
					{
						// The date value after the directive becomes the date for later lines
						// without a date column.
						datedefpos = pos;
						datedefpositions.Add(pos);
						default_date = split[1];
					}
				}
				else if (split.Length == fieldcount)
				{
                    // A line is treated as a request only when its column count matches the
                    // declared layout exactly.
                    RequestInfo req = new RequestInfo();
                    if (monitorSession)
                    {
                        req.OriginalLine = line;
                    }
					string date;
					string time = split[pos_time];
					if (pos_date >= 0)
					{
						date = split[pos_date];
					}
					else
					{
						date = default_date;
					}
                    req.Time = DateTimeFunctions.ParseIISTime(date, time);
					// A time more than five seconds earlier than the last accepted one is dropped;
					// after 10:00:10, 10:00:04 is dropped, while 10:00:06 is accepted and moves
					// last_time back.
					if (req.Time < last_time && last_time - req.Time > new TimeSpan(0,0,5))
					{
						errors++;
						errors_time++;
						return;
					}
					else
					{
						last_time = req.Time;
					}
					req.IPAddress = pos_c_ip >= 0 ? split[pos_c_ip] : null;
					req.Username = pos_cs_username >= 0 ? split[pos_cs_username] : null;
					req.Method = pos_cs_method >= 0 ? split[pos_cs_method] : null;
                    // A full cs-uri column is split at the first '?'; a missing query is stored as
                    // "-".
                    if (pos_cs_uri >= 0)
                    {
                        req.Url = split[pos_cs_uri];
                        int i = req.Url.IndexOf('?');
                        if (i >= 0)
                        {
                            req.QueryString = req.Url.Substring(i + 1);
                            req.Url = req.Url.Substring(0, i);
                        }
                        else
                        {
                            req.QueryString = "-";
                        }
                    }
                    else
                    {
                        req.Url = pos_cs_uri_stem >= 0 ? split[pos_cs_uri_stem] : null;
                        req.QueryString = pos_cs_uri_query >= 0 ? split[pos_cs_uri_query] : null;
                        // w3c format starts query strings with '?'
                        if (w3c && req.QueryString != null && req.QueryString[0] == '?')
                        {
                            req.QueryString = req.QueryString.Substring(1);
                        }
                    }
					// Without these columns the status defaults to "200" and byte and time counts
					// to 0.
					req.Status = pos_sc_status >= 0 ? split[pos_sc_status] : "200";
                    req.Bytes = pos_sc_bytes >= 0 ? int.Parse(split[pos_sc_bytes]) : 0;
                    req.TimeTaken = pos_time_taken >= 0 ? int.Parse(split[pos_time_taken]) : 0;
					req.UserAgent = pos_cs_user_agent >= 0 ? split[pos_cs_user_agent] : null;
					req.Cookie = pos_cs_cookie >= 0 ? split[pos_cs_cookie] : null;
					req.Referer = pos_cs_referer >= 0 ? split[pos_cs_referer] : null;
                    req.Host = pos_cs_host >= 0 ? split[pos_cs_host] : null;
					// "-" and "?" in the session column mean the request carried no session id.
					if (pos_sessionid >= 0)
					{
						req.SessionID = split[pos_sessionid];
						if (req.SessionID == "-" || req.SessionID == "?")
						{
							req.SessionID = null;
						}
					}
					// For a list such as "a, b" the last entry, trimmed, becomes the client
					// address; a value without a comma after its first character is used whole.
					if (pos_ipfield >= 0 && split[pos_ipfield] != "-" && split[pos_ipfield] != "null")
					{
						// take last IP address
						if (split[pos_ipfield].IndexOf(',') <= 0)
						{
							req.IPAddress = split[pos_ipfield];
						}
						else
						{
							string[] ip = split[pos_ipfield].Split(',');
							req.IPAddress = ip[ip.Length - 1].Trim();
						}
					}
					if (cookielessSessions && req.Referer != null)
					{
						// strip Session Cookie from referer
						int i = req.Referer.IndexOf("/(");
						if (i >= 0)
						{
							int j = req.Referer.IndexOf(")/", i);
							if (j > 0)
							{
								req.Referer = req.Referer.Substring(0, i) + req.Referer.Substring(j + 1);
							}
						}
					}
                    // Async detection runs only for requests that are not scripts, so a request is
                    // never both.
                    req.IsScript = IsScript(req.Url);
                    if (!req.IsScript)
                    {
                        req.IsAsync = IsAsync(req.Url);
                    }

                    // Converted before the date filter, so the filter sees the local day.
                    if (convertToLocalTime)
                    {
                        req.Time = TimeZoneInfo.ConvertTimeFromUtc(req.Time, timeZone);
                    }

                    if (filterDateEnabled)
                    {
                        // Compares only the calendar day of the request with filterDate.
                        if (filterDate != new DateTime(req.Time.Year, req.Time.Month, req.Time.Day, 0, 0, 0, 0))
                        {
                            return;
                        }
                    }

                    AnalyzeRequest(pos, req);
				}
                else if (!line.StartsWith("\0", StringComparison.Ordinal))
                {
                    // A line with the wrong column count counts as an error unless it begins with
                    // a NUL character.
                    errors++;
                }
			}
			catch(Exception)
			{
				errors++;
			}
		}

		/// <summary>
		/// Parses one Apache or NCSA line: columns host, ident, user, time, request, status, bytes,
		/// referer, user agent and cookie, as split by StringFunctions.ApacheSplit. Lines starting
		/// with '#' are skipped, and fewer than five columns count as an error unless the line
		/// begins with NUL.
		/// </summary>
		private void AnalyzeLineApache(long pos, string line)
		{
            lastpos = pos;
			if (line.StartsWith("#"))
			{
				return;
			}
			string[] split = StringFunctions.ApacheSplit(line, ' ');
			try
			{
				if (split.Length < 5)
				{
                    if (!line.StartsWith("\0", StringComparison.Ordinal))
                    {
                        errors++;
                    }
					return;
				}
                RequestInfo req = new RequestInfo();
                if (monitorSession)
                {
                    req.OriginalLine = line;
                }
				req.IPAddress = split.Length > 0 ? split[0] : null;
				req.Username = split.Length > 2 ? split[2] : null;
                req.Time = split.Length > 3 ? DateTimeFunctions.ParseApacheTime(split[3]) : DateTime.Today;
				if (split.Length > 4)
				{
					// A request column with at least two words gives method and URL; otherwise the
					// whole column is taken as the URL and the method stays null.
					string[] split2 = split[4].Split(' ');
					if (split2.Length >= 2)
					{
						// The method is upper-cased so flag matching sees one spelling.
						req.Method = split2[0].ToUpper();
						req.Url = split2[1];
						int i = req.Url.IndexOf('?');
						if (i >= 0)
						{
							req.QueryString = req.Url.Substring(i + 1);
							req.Url = req.Url.Substring(0, i);
						}
						else
						{
							req.QueryString = "-";
						}
					}
					else
					{
						req.Method = null;
						req.Url = split[4].Trim();
						int i = req.Url.IndexOf('?');
						if (i >= 0)
						{
							req.QueryString = req.Url.Substring(i + 1);
							req.Url = req.Url.Substring(0, i);
						}
						else
						{
							req.QueryString = "-";
						}
					}
				}
                req.Status = split.Length > 5 ? split[5] : null;
                // A byte count of "-" or empty counts as 0; anything else not numeric throws and
                // is counted as an error.
                req.Bytes = split.Length > 6 && split[6] != "-" && split[6] != "" ? int.Parse(split[6]) : 0;
				req.Referer = split.Length > 7 ? split[7] : null;
				req.UserAgent = split.Length > 8 ? split[8] : null;
				req.Cookie = split.Length > 9 ? split[9] : null;
                req.IsScript = IsScript(req.Url);
                if (!req.IsScript)
                {
                    req.IsAsync = IsAsync(req.Url);
                }
                if (convertToLocalTime)
                {
                    req.Time = TimeZoneInfo.ConvertTimeFromUtc(req.Time, timeZone);
                }
				AnalyzeRequest(pos, req);
			}
			catch(Exception)
			{
				errors++;
			}
		}

		/// <summary>
		/// Assigns a request to a session and updates all statistics. The session is looked up by
		/// address, user agent and session id, with fallbacks for a cookie appearing later, the
		/// delayed-cookie window and referer linking. A session idle longer than sessionTimeout is
		/// closed and replaced. Counters, flags, ids, paths, page flow and hour statistics follow,
		/// then the delayed-cookie queue is expired and timed-out sessions are dropped from
		/// activeSessions.
		/// </summary>
		private void AnalyzeRequest(long pos, RequestInfo req)
		{
			SessionKey key;
			SessionInfo session = null;
			string sessionid = null;
			string analyzerlocation = null;
			// Key without a session id, used when the request carries no id and as a fallback for
			// lookups.
			SessionKey requestkey = new SessionKey(req.IPAddress, req.UserAgent, null);

			// determine session id
			if ((sessionCookie != null && req.Cookie != null) || req.SessionID != null)
			{
				// An id from a configured log column takes precedence over one parsed from the
				// cookie.
				if (req.SessionID != null)
				{
					sessionid = req.SessionID;
				}
				else
				{
					// Entries after the first skip one leading character, the space after ';';
					// with prefix "SID=" the cookie "a=1; SID=abc" gives id "abc".
					string[] cookies = req.Cookie.Split(';');
					int start;
					for (int i = 0; i < cookies.Length; i++)
					{
						if (i > 0)
						{
							start = 1;
						}
						else
						{
							start = 0;
						}
						// The "-" placeholder and empty entries never match; the prefix match
						// ignores case.
						if (cookies[i] != "-" && cookies[i].Length > 0 && string.Compare(cookies[i], start, sessionCookie, 0, sessionCookie.Length, true) == 0)
						{
							sessionid = cookies[i].Substring(start + sessionCookie.Length);
							break;
						}
					}
				}

				if (sessionid != null)
				{
					key = new SessionKey(req.IPAddress, req.UserAgent, sessionid);
					session = (SessionInfo)activeSessions[key];
					if (session == null)
					{
						// check if part of this session could not have been detected when session id was unknown
						session = (SessionInfo)activeSessions[requestkey];
						// The same client without an id already has an open session, which is
						// moved under the keyed entry so its earlier requests and the new ones
						// form one session.
						if (session != null)
						{
							// a session of this client has been detected when session cookie was not set yet
							// we assume it belongs to this client (only one cookie per user agent is possible)
							activeSessions.Remove(requestkey);
							session.Key = key;
							activeSessions.Add(key, session);
						}
						else
						{
							// No session yet, so a new session is created under the key without an
							// id; the next request with this id moves it under the id key.
							key = requestkey;
						}
					}
				}
				else
				{
					key = requestkey;
					session = (SessionInfo)activeSessions[key];
				}
			}
			else
			{
				key = new SessionKey(req.IPAddress, req.UserAgent, null);
				session = (SessionInfo)activeSessions[key];
			}

            // The delayed window finds a recent session of the same address and user agent
            // whatever cookie it was filed under.
            if (delayedCookies && session == null)
            {
                key = new SessionKey(req.IPAddress, req.UserAgent, null);
                delayedSessions.TryGetValue(key, out session);
            }

			if (session == null && linkByReferer)
			{
				// check whether another session of the same user had accessed the same script that is referer of the current request
				//    and that session's last cookie is the cookie from the current request
				// this script's code (for example a login page) must call 
				//			HttpContext.Current.Response.Cookies["GUID"].Value = ??????;
				// in InitializeComponent

				// we try to find cookie

				bool haveSession = false;

				// search session based on cookie
				if (sessionid != null)
				{
					// Among sessions whose last cookie equals this id, the one that ended latest
					// wins, because st rises to each match's end time.
					DateTime st = new DateTime(1900, 1, 1, 0, 0, 0, 0);
					foreach (SessionInfo s in activeSessions.Values)
					{
						if (s.LastCookie != null && s.LastCookie == sessionid && s.EndTime >= st)
						{
							session = s;
							key = session.Key;
							st = session.EndTime;
							haveSession = true;
						}
					}
				}
				
				// search session based on referer
				if (!haveSession && req.Referer != null && req.Referer != "-")
				{
					DateTime st = new DateTime(1900, 1, 1, 0, 0, 0, 0);
					foreach (SessionInfo s in activeSessions.Values)
					{
						// sessions must have the same user agent and at least one script request
						if (s.UserAgent == req.UserAgent && s.LastScript != null)
						{
							// if both sessions have a cookie they must match
							if (s.Key.Cookie == null || sessionid == null || s.Key.Cookie == sessionid)
							{
								// check whether the last script of that session points to the current referer
								if (Refers(s.LastScript, req.Referer) && s.EndTime >= st)
								{
									session = s;
									key = session.Key;
									st = session.EndTime;
									// no break because we want the latest session
								}
							}
						}
					}
				}
			}

			// remove session if too old (this only applies if we move through a file, because of cleanup)
			if (session != null && req.Time - session.EndTime > sessionTimeout)
			{
                // A session being closed hands its offsets to Positions before it leaves
                // activeSessions.
                if (savePositions)
                {
                    session.CopyPositions();
                }
				activeSessions.Remove(key);
                if (delayedCookies)
                {
                    delayedSessions.Remove(requestkey);
                }
				session = null;
			}

			// A new session records where and when it starts and the definition offsets a monitor
			// needs to replay it.
			if (session == null)
			{
				session = new SessionInfo();
				session.Key = key;
				session.StartPos = pos;
				session.StartTime = req.Time;
				// Only numeric addresses are converted and looked up for a country; anything else
				// is kept only as the host name.
				if (AddrConv.IsNumeric(req.IPAddress))
				{
					session.IPAddress = AddrConv.StringToUInt(req.IPAddress);
					session.HostName = req.IPAddress;
					session.Country = GetCountry(session.IPAddress);
				}
				else
				{
					session.IPAddress = 0;
					session.HostName = req.IPAddress;
				}
				session.UserAgent = req.UserAgent;
				session.Hits = 0;
				session.Scripts = 0;
				session.Pages = 0;
				session.Redirects = 0;
				session.ServerErrors = 0;
				session.ClientErrors = 0;
				// The arrays match the definition lists, one slot per definition.
				session.Flags = new int[flagDefinitions.Count];
				session.IDs = new NameObjectCollection[idDefinitions.Count];
				session.Paths = new int[PathDefinitions.Count];
                session.DateDefPos = datedefpos;
                session.FieldDefPos = fielddefpos;

				activeSessions.Add(key, session);
				sessions.Add(session);

                // Only the first session per address and user agent within the window is
                // registered, with its removal time set from this request's time.
                if (delayedCookies)
                {
                    SessionKey delayedKey;

                    if (key.Cookie == null)
                    {
                        delayedKey = key;
                    }
                    else
                    {
                        delayedKey = new SessionKey(key.IPAddress, key.UserAgent, null);
                    }
                    if (!delayedSessions.ContainsKey(delayedKey))
                    {
                        delayedSessions.Add(delayedKey, session);
                        delayedKeys.Enqueue(new DelayedItem() { Key = delayedKey, RemoveTime = req.Time + delayedCookiesTimeout });
                    }
                }

                if (savePositions)
                {
                    session.positions = new ArrayList();
                }
			}
            // positions is created only for new sessions while savePositions is true, and Close
            // hands it on to Positions, so a session continued from an earlier file keeps the
            // positions of that file.
            if (savePositions && session.positions != null)
            {
                session.positions.Add(pos);
            }
			session.Hits++;
			session.EndPos = pos;
			session.EndTime = req.Time;
			NameValueCollection parameters = null;

			// The first digit of the status decides: 3 is a redirect, 4 a client error, 5 a server
			// error; anything else, including a missing status, counts as success.
			int statustype;
			if (req.Status != null && req.Status.Length > 0)
			{
				switch (req.Status[0])
				{
					case '3':
						statustype = 3;
						session.Redirects++;
						break;
					case '4':
						statustype = 4;
						session.ClientErrors++;
						break;
					case '5':
						statustype = 5;
						session.ServerErrors++;
						break;
					default:
						statustype = 2;
						break;
				}
			}
			else
			{
				statustype = 2;
			}

			// Records what referer linking needs to match the client's next session: the last
			// session id and the last script.
			if (linkByReferer)
			{
				session.LastCookie = sessionid;
				if (req.IsScript)
				{
					if (statustype == 3)
					{
						if (req.Referer != null && req.Referer.Length > 8)
						{
							int i = req.Referer.IndexOf('/', 7);
							if (i >= 0)
							{
								session.LastScript = req.Referer.Substring(i);
							}
						}
					}
					else if (req.QueryString != null && req.QueryString != "-")
					{
						session.LastScript = req.Url + "?" + req.QueryString;
					}
					else
					{
						session.LastScript = req.Url;
					}
				}
			}

            if (req.IsScript)
            {
                session.Scripts++;
                // Every script counts as a page except 301 and 302 redirects, so a 304 still
                // counts.
                if (statustype != 3 || (req.Status != "302" && req.Status != "301"))
                {
                    session.Pages++;
                }
                if (session.Referer == null)
                {
                    session.Referer = req.Referer;
                }
                if (session.EntryScript == null)
                {
                    if (req.QueryString != null && req.QueryString != "-")
                    {
                        session.EntryScript = req.Url + "?" + req.QueryString;
                    }
                    else
                    {
                        session.EntryScript = req.Url;
                    }
                }
            }
            // Preflight OPTIONS requests are not counted as async requests.
            if (req.IsAsync && req.Method != "OPTIONS")
            {
                session.AsyncRequests++;
            }

            // count flags
			for(int i = 0; i < flagDefinitions.Count; i++)
			{
				// Each condition limits the match only when both the definition and the request
				// have a value, so a request lacking a field passes that test.
				FlagDefinition f = (FlagDefinition)flagDefinitions[i];
				if (f.Script && !req.IsScript)
				{
					continue;
				}
                if (f.Method != null && req.Method != null && !StringFunctions.Matches(req.Method, f.Method))
                {
                    continue;
                }
                if (f.Url != null && req.Url != null && !StringFunctions.MatchesExt(req.Url, f.Url))
				{
					continue;
				}
				if (f.QueryString != null && req.QueryString != null && !StringFunctions.Matches(req.QueryString, f.QueryString))
				{
					continue;
				}
 				if (f.Referer != null && req.Referer != null && !StringFunctions.Matches(req.Referer, f.Referer))
				{
					continue;
				}
				if (f.Status != null && req.Status != null && !StringFunctions.Matches(req.Status, f.Status))
				{
					continue;
				}
				// Query parameters are parsed at most once per request and shared by the flag, id
				// and path checks.
				if (f.ParameterName != null && f.ParameterValue != null && req.QueryString != null)
				{
					if (parameters == null)
					{
						parameters = ExtractParameters(req.QueryString);
					}
					string v = parameters[f.ParameterName];
					if (v == null)
					{
						continue;
					}
					if (!StringFunctions.Matches(v, f.ParameterValue))
					{
						continue;
					}
				}
				session.Flags[i]++;
                if (monitorSession)
                {
                    string flag;
                    if (f.DisplayCode != null)
                    {
                        flag = f.DisplayCode;
                    }
                    else
                    {
                        // Flags without a display code show the first character of their name;
                        // both display strings gather the codes of all flags matched by this
                        // request.
                        flag = f.Name.Substring(0, DisplayFlagLength);
                    }
                    if (f.Display)
                    {
                        if (req.DisplayFlag == null)
                        {
                            req.DisplayFlag = flag;
                        }
                        else
                        {
                            req.DisplayFlag += flag;
                        }
                    }
                    if (f.DisplayReferer)
                    {
                        if (req.DisplayRefererFlag == null)
                        {
                            req.DisplayRefererFlag = flag;
                        }
                        else
                        {
                            req.DisplayRefererFlag += flag;
                        }
                    }
                }
			}
			// save ids
			if (req.QueryString != null)
			{
				// Id definitions are looked at only for requests with a query string.
				for(int i = 0; i < idDefinitions.Count; i++)
				{
					FlagDefinition f = (FlagDefinition)idDefinitions[i];

                    // DoNotSave definitions are still evaluated in monitor mode, where their
                    // values feed the display text.
                    if (f.DoNotSave && !monitorSession)
                    {
                        continue;
                    }
					if (f.Script && !req.IsScript)
					{
						continue;
					}
					if (f.Url != null && req.Url != null && !StringFunctions.MatchesExt(req.Url, f.Url))
					{
						continue;
					}
					if (f.QueryString != null && req.QueryString != null && !StringFunctions.Matches(req.QueryString, f.QueryString))
					{
						continue;
					}
					if (f.Referer != null && req.Referer != null && !StringFunctions.Matches(req.Referer, f.Referer))
					{
						continue;
					}
					if (f.Status != null && req.Status != null && !StringFunctions.Matches(req.Status, f.Status))
					{
						continue;
					}
					if (f.ParameterName != null && req.QueryString != null)
					{
						if (parameters == null)
						{
							parameters = ExtractParameters(req.QueryString);
						}
						string v = parameters[f.ParameterName];
						if (v != null)
						{
                            if (f.Display && monitorSession)
                            {
                                if (req.DisplayText == null)
                                {
                                    req.DisplayText = f.ParameterName + "=" + v;
                                }
                                else
                                {
                                    req.DisplayText += ", " + f.ParameterName + "=" + v;
                                }
                            }

                            if (!f.DoNotSave)
                            {
                                if (session.IDs[i] == null)
                                {
                                    session.IDs[i] = new NameObjectCollection();
                                }
                                NameObjectCollection ids = session.IDs[i];

                                // Each saved id value is counted per session, so the same value
                                // seen twice holds 2.
                                if (ids[v] == null)
                                {
                                    ids[v] = 1;
                                }
                                else
                                {
                                    ids[v] = (int)ids[v] + 1;
                                }
                            }
                            // Parameters that identify a page are joined as "a=1&b=2" and later
                            // appended to the URL to form the page key.
                            if (f.IndentifiesPage)
                            {
                                if (analyzeStreams || webStatistics)
                                {
                                    if (analyzerlocation == null)
                                    {
                                        analyzerlocation = f.ParameterName + "=" + v;
                                    }
                                    else
                                    {
                                        analyzerlocation += "&" + f.ParameterName + "=" + v;
                                    }
                                }
                            }
						}
					}
				}
			}

			// paths
			for(int i = 0; i < PathDefinitions.Count; i++)
			{
				// Paths[i] is the index of the next checkpoint to reach, and one request advances
				// it by at most one; with checkpoints A then B, a B request first does nothing,
				// then A gives 1 and B gives 2.
				PathDefinition d = (PathDefinition)PathDefinitions[i];
				if (session.Paths[i] < d.Checkpoints.Count)
				{
					FlagDefinition f = d.Checkpoints[session.Paths[i]];
					if (f.Script && !req.IsScript)
					{
						continue;
					}
					if (f.Url != null && req.Url != null && !StringFunctions.MatchesExt(req.Url, f.Url))
					{
						continue;
					}
					if (f.QueryString != null && req.QueryString != null && !StringFunctions.Matches(req.QueryString, f.QueryString))
					{
						continue;
					}
					if (f.Referer != null && req.Referer != null && !StringFunctions.Matches(req.Referer, f.Referer))
					{
						continue;
					}
					if (f.Status != null && req.Status != null && !StringFunctions.Matches(req.Status, f.Status))
					{
						continue;
					}
					if (f.ParameterName != null && f.ParameterValue != null && req.QueryString != null)
					{
						if (parameters == null)
						{
							parameters = ExtractParameters(req.QueryString);
						}
						string v = parameters[f.ParameterName];
						if (v == null)
						{
							continue;
						}
						if (!StringFunctions.Matches(v, f.ParameterValue))
						{
							continue;
						}
					}
					session.Paths[i]++;
                    if (monitorSession)
                    {
                        req.DisplayCheckpoint = session.Paths[i];
                    }
				}
			}

            // A monitor sees only requests of the first session created, which is the replayed
            // one.
            if (monitorSession && sessions.IndexOf(session) == 0)
            {
                currentRequest = req;
            }

			// create page structure for web site map generation
			if (analyzeStreams)
			{
				if (req.IsScript)
				{
					// Only successful or 304 script requests take part in the page flow.
					if (statustype == 2 || req.Status == "304")
					{
						// The page key is the URL, plus any identifying parameters; "/p.aspx" with
						// "id=5" gives "/p.aspx?id=5".
						if (analyzerlocation == null)
						{
							analyzerlocation = req.Url;
						}
						else
						{
							analyzerlocation = req.Url + "?" + analyzerlocation;
						}

						PageInfo p = (PageInfo)pages[analyzerlocation];
						if (p == null)
						{
							p = new PageInfo(analyzerlocation);
							pages.Add(analyzerlocation, p);
						}
						p.TotalCount++;

						// The first page of a session is an entry page; its referer host counts as
						// external unless it equals the site's host.
						if (session.LastPage == null)
						{
							p.EntryCount++;
							p.NewEntryCount++;
							if (req.Referer != null && req.Referer.StartsWith("http://"))
							{
                                string rhost;
								int i = req.Referer.IndexOf("/", 7);
								if (i >= 0)
								{
									rhost = req.Referer.Substring(7, i - 7);
								}
								else
								{
									rhost = req.Referer.Substring(7);
								}
								if (rhost != host)
								{
									SuccessorInfo r = (SuccessorInfo)p.ExternalReferers[rhost];
									if (r == null)
									{
										r = new SuccessorInfo(rhost);
										p.ExternalReferers.Add(rhost, r);
									}
									r.Count++;
									p.ExternalEntryCount++;
									// With web statistics on as well, their referer list is kept here.
									if (webStatistics)
									{
										// When web statistics are also on, the external referer
										// host is counted in their referer list here too, cut to
										// 250 characters.
										string wkey = rhost.Length > 250 ? rhost.Substring(0, 250) : rhost;
										SuccessorInfo w = (SuccessorInfo)referer[wkey];
										if (w == null)
										{
											w = new SuccessorInfo(wkey);
											referer.Add(wkey, w);
										}
										w.Count++;
									}
								}
								else
								{
									// An entry coming from the site's own host is not counted as
									// new.
									p.NewEntryCount--;
								}
							}
						}
						else
						{
							TimeSpan t = req.Time - session.LastTime;
							// Running mean of time on the previous page: with mean 10 after 2
							// visits and a new 40 seconds, (10*2+40)/3 gives 20.
							session.LastPage.TimeAverage = (session.LastPage.TimeAverage * session.LastPage.TimeCount + t.TotalSeconds) / (session.LastPage.TimeCount + 1);
							session.LastPage.TimeCount++;
							// The same page twice in a row counts as a stay; otherwise the
							// successor and predecessor links between the two pages are counted.
							if (session.LastPage.Key == p.Key)
							{
                                // refresh
								p.StayCount++;
							}
							else
							{
                                // next page
								session.LastPage.SuccessorCount++;
								SuccessorInfo s = (SuccessorInfo)session.LastPage.Successors[analyzerlocation];
								if (s == null)
								{
									s = new SuccessorInfo(analyzerlocation);
									session.LastPage.Successors.Add(analyzerlocation, s);
								}
								s.Count++;
								s.TimeAverage = (s.TimeAverage * s.TimeCount + t.TotalSeconds) / (s.TimeCount + 1);
								s.TimeCount++;
								SuccessorInfo s2 = (SuccessorInfo)p.Predecessors[session.LastPage.Key];
								if (s2 == null)
								{
									s2 = new SuccessorInfo(session.LastPage.Key);
									p.Predecessors.Add(session.LastPage.Key, s2);
								}
								s2.Count++;
								p.PredecessorCount++;
							}
						}
						session.LastPage = p;
						session.LastTime = req.Time;
					}
				}
			}

			// create hour statistics
			if (webStatistics)
			{
				// Hour counters use the hour of the request time after any local time conversion.
				int hour = req.Time.Hour;
				hours[hour].TotalHits++;
				if (req.IsScript)
				{
					// count page for that hour
					if (statustype == 2 || req.Status == "304")
					{
						hours[hour].TotalPages++;
					}
				}
				// When analyzeStreams is also on, the block above has already counted the page in
				// the same pages collection, and its referer.
				if (!analyzeStreams && req.IsScript && (statustype == 2 || req.Status == "304"))
				{
					// Same page key as for streams, but cut to 250 characters.
					if (analyzerlocation == null)
					{
						analyzerlocation = req.Url;
					}
					else
					{
						analyzerlocation = req.Url + "?" + analyzerlocation;
					}
                    if (analyzerlocation.Length > 250)
                    {
                        analyzerlocation = analyzerlocation.Substring(0, 250);
                    }

					PageInfo p = (PageInfo)pages[analyzerlocation];
					if (p == null)
					{
						p = new PageInfo(analyzerlocation);
						pages.Add(analyzerlocation, p);
					}
					p.TotalCount++;

					// Without stream analysis only counts are kept: entries, external referer
					// hosts cut to 250 characters, stays and transitions, without successor lists.
					if (session.LastPage == null)
					{
						p.EntryCount++;
						p.NewEntryCount++;
                        // add referer
						if (req.Referer != null && req.Referer.StartsWith("http://"))
						{
                            string rhost;
                            int i = req.Referer.IndexOf("/", 7);
                            if (i >= 0)
                            {
                                rhost = req.Referer.Substring(7, i - 7);
                            }
                            else
                            {
                                rhost = req.Referer.Substring(7);
                            }
                            if (rhost.Length > 250)
                            {
                                rhost = rhost.Substring(0, 250);
                            }
                            if (rhost != host)
							{
                                SuccessorInfo r = (SuccessorInfo)referer[rhost];
                                if (r == null)
                                {
                                    r = new SuccessorInfo(rhost);
                                    referer.Add(rhost, r);
                                }
                                r.Count++;

								p.ExternalEntryCount++;
							}
							else
							{
								p.NewEntryCount--;
							}
						}
					}
					else
					{
						TimeSpan t = req.Time - session.LastTime;
						session.LastPage.TimeAverage = (session.LastPage.TimeAverage * session.LastPage.TimeCount + t.TotalSeconds) / (session.LastPage.TimeCount + 1);
						session.LastPage.TimeCount++;
						// The page keys are compared by CompareTo instead of by equality.
						if (session.LastPage.Key.CompareTo(p.Key) == 0)
						{
							p.StayCount++;
						}
						else
						{
							session.LastPage.SuccessorCount++;
							p.PredecessorCount++;
						}
					}
					session.LastPage = p;
					session.LastTime = req.Time;
				}
			}

            // Queued items are in creation order, so expired ones are at the head; removal stops
            // at the first item still in its window or when the dictionary is empty.
            if (delayedCookies && delayedSessions.Count > 0)
            {
                DelayedItem item;

                item = delayedKeys.Peek();
                while (item.RemoveTime <= req.Time)
                {
                    delayedSessions.Remove(item.Key);
                    delayedKeys.Dequeue();
                    if (delayedSessions.Count == 0)
                    {
                        break;
                    }
                    item = delayedKeys.Peek();
                }
            }


			// Intervals are measured in log time, not clock time, so a scan happens when requests
			// pass five log minutes after the previous scan.
			if (req.Time - lastCleanup > cleanUpInterval)
			{
				lastCleanup = req.Time;
				// clean up sessions		(not needed for non-interactive statistics)
				System.Collections.ArrayList a = new ArrayList();
				// Keys are collected first and removed afterwards, because a Hashtable cannot
				// change while it is enumerated; removed sessions remain in sessions.
				foreach(SessionKey s in activeSessions.Keys)
				{
					SessionInfo c = (SessionInfo)activeSessions[s];
					if (req.Time - c.EndTime > sessionTimeout)
					{
						a.Add(s);
                        if (savePositions)
                        {
                            c.CopyPositions();
                        }
					}
				}
				for(int i = 0; i < a.Count; i++)
				{
					activeSessions.Remove(a[i]);
				}
			}
		}

		/// <summary>
		/// Splits a query string into name and value pairs; "-" gives an empty collection. Pairs
		/// without '=' or with an empty name are skipped, values are URL-decoded and names are not,
		/// and a repeated name reads back as the values joined by commas.
		/// </summary>
		private NameValueCollection ExtractParameters(string queryString)
		{
			NameValueCollection parameters = new NameValueCollection();
			if (queryString != "-")
			{
				string[] p1 = queryString.Split('&');
				for(int i = 0; i < p1.Length; i++)
				{
					int j = p1[i].IndexOf('=');
					if (j > 0)
					{
						string k = p1[i].Substring(0, j);
						string v = HttpUtility.UrlDecode(p1[i].Substring(j + 1));
						parameters.Add(k, v);
					}
				}
			}
			return parameters;
		}

        /// <summary>
        /// Decides whether a URL is a script. It is one if it ends with a configured ending,
        /// ignoring case, or is "/". With scriptNoExtension, paths ending in '/' or whose last
        /// segment has no '.' also count, and any URL matching an include pattern counts. An
        /// exception pattern then overrides all of these.
        /// </summary>
        private bool IsScript(string uri)
        {
            bool result = false;

            for (int i = 0; i < scriptEndings.Length; i++)
            {
                int l = scriptEndings[i].Length;
                // The ending is compared against the tail of the URL, so ".aspx" matches
                // "/A.ASPX".
                if (uri.Length >= l && string.Compare(uri, uri.Length - l, scriptEndings[i], 0, l, true) == 0)
                {
                    result = true;
                    break;
                }
            }
            if (uri == "/")
            {
                result = true;
            }
            if (scriptNoExtension)
            {
                if (uri.EndsWith("/"))
                {
                    result = true;
                }
            }
            if (scriptNoExtension && !result)
            {
                int i = uri.LastIndexOf('/');
                if (i >= 0)
                {
                    // With scriptNoExtension "/shop/cart" becomes a script while "/img/a.png" does
                    // not.
                    if (uri.IndexOf('.', i + 1) < 0)
                    {
                        result = true;
                    }
                }
            }
            if (!result)
            {
                if (ScriptIncludes != null)
                {
                    for (int i = 0; i < ScriptIncludes.Length; i++)
                    {
                        if (StringFunctions.Matches(uri, ScriptIncludes[i]))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            if (result && scriptExceptions != null)
            {
                for (int i = 0; i < scriptExceptions.Length; i++)
                {
                    if (StringFunctions.Matches(uri, scriptExceptions[i]))
                    {
                        return false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether a URL is an async request: a configured ending, ignoring case, or an
        /// include pattern, unless an exception pattern matches.
        /// </summary>
        public bool IsAsync(string uri)
        {
            bool result = false;

            // Without endings the result is false even when include patterns are configured.
            if (asyncEndings == null)
            {
                return false;
            }

            for (int i = 0; i < asyncEndings.Length; i++)
            {
                int l = asyncEndings[i].Length;
                if (uri.Length >= l && string.Compare(uri, uri.Length - l, asyncEndings[i], 0, l, true) == 0)
                {
                    result = true;
                    break;
                }
            }

            if (!result)
            {
                if (asyncIncludes != null)
                {
                    for (int i = 0; i < asyncIncludes.Length; i++)
                    {
                        if (StringFunctions.Matches(uri, asyncIncludes[i]))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            if (result && asyncExceptions != null)
            {
                for (int i = 0; i < asyncExceptions.Length; i++)
                {
                    if (StringFunctions.Matches(uri, asyncExceptions[i]))
                    {
                        return false;
                    }
                }
            }
            return result;
        }


		/// <summary>
		/// Marks every known column as absent and sets the expected column count to zero.
		/// </summary>
		private void ClearPositions()
		{
			fieldcount = 0;
			pos_date = -1;
			pos_time = -1;
			pos_c_ip = -1;
			pos_cs_username = -1;
			pos_cs_method = -1;
			pos_cs_uri = -1;
            pos_cs_uri_stem = -1;
            pos_cs_uri_query = -1;
			pos_sc_status = -1;
			pos_sc_bytes = -1;
            pos_time_taken = -1;
            pos_cs_user_agent = -1;
			pos_cs_cookie = -1;
			pos_sessionid = -1;
			pos_ipfield = -1;
			pos_cs_referer = -1;
		    pos_cs_host = -1;
		}

		private bool Refers(string url, string referer)
		{
			if (referer.Length < 8)
			{
				return false;
			}
			int s = referer.IndexOf('/', 7);
			if (s >= 0)
			{
				if (string.Compare(referer, s, url, 0, url.Length, true) == 0)
				{
					return true;
				}
				if (referer.EndsWith("/"))
				{
					url = url.ToLower();
					int l = url.IndexOf("index");
					if (l < 0)
					{
						l = url.IndexOf("default");
					}
					if (l >= 0)
					{
						if (string.Compare(referer, s, url, 0, l, true) == 0)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the country of the first range containing the address, trying its bucket and
		/// then the ranges under key -1, or null if none matches or no index is set.
		/// </summary>
		private string GetCountry(uint ip)
		{
            if (IPIndex != null)
            {
                // The bucket is the upper 16 bits of the address; 0x01020304 falls in bucket
                // 0x0102, which is 258.
                int n = (int)(ip / 0x10000);
                if (IPIndex.ContainsKey(n))
                {
                    foreach(IPRange r in IPIndex[n])
                    {
                        if (r.IPStart <= ip && r.IPEnd >= ip)
                        {
                            return r.Country;
                        }
                    }
                }
                if (IPIndex.ContainsKey(-1))
                {
                    foreach (IPRange r in IPIndex[-1])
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
        /// Queue entry pairing a delayed session key with the log time at which it leaves
        /// delayedSessions.
        /// </summary>
        private class DelayedItem
        {
            public DateTime RemoveTime;
            public SessionKey Key;

            public override string ToString()
            {
                return Key.ToString() + " " + RemoveTime.ToString();
            }
        }
    }
}
