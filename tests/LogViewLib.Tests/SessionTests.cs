/*
 * Checks how requests are grouped into sessions: by address and agent with a timeout, by cookie,
 * session field or forwarded address, across files and time zones. It also checks how flags, IDs,
 * paths, replay and countries are recorded for each session. Most tests build AnalyzerSettings
 * from TestLog.Settings, change one or two options and run a short IIS log through the analyzer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LogViewLib;
using Xunit;

namespace LogViewLib.Tests
{
    public class SessionTests
    {
        [Fact]
        public void SessionEndsAfterTheTimeout()
        {
            // A gap of 14 minutes stays within the default timeout, while the following 16-minute
            // gap starts a second session.
            Sessions sessions = TestLog.Analyze(TestLog.Settings(), TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:14:00", "10.0.0.1", "/b.aspx"),
                TestLog.IIS("10:30:00", "10.0.0.1", "/c.aspx")).GetSessions();

            Assert.Equal(new[] { 2, 1 }, new[] { sessions[0].Hits, sessions[1].Hits });
        }

        [Fact]
        public void SessionCookieIsTakenFromTheCookieField()
        {
            AnalyzerSettings settings = TestLog.Settings();
            settings.DelayedCookies = false;

            // The cookie value is found after ASP.NET_SessionId= even behind another cookie and a
            // + separator. The first request has no cookie and is expected to join the abc
            // session, giving that session a, b and d.
            Sessions sessions = TestLog.Analyze(settings, TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:00:01", "10.0.0.1", "/b.aspx", cookie: "ASP.NET_SessionId=abc"),
                TestLog.IIS("10:00:02", "10.0.0.1", "/c.aspx", cookie: "theme=1;+ASP.NET_SessionId=xyz"),
                TestLog.IIS("10:00:03", "10.0.0.1", "/d.aspx", cookie: "ASP.NET_SessionId=abc"),
                TestLog.IIS("10:00:04", "10.0.0.1", "/e.aspx", cookie: "theme=1;+ASP.NET_SessionId=xyz")).GetSessions();

            Assert.Equal(2, sessions.Count);
            Assert.Equal(new[] { 3, 2 }, new[] { sessions[0].Hits, sessions[1].Hits });
            Assert.Equal(new[] { "abc", "xyz" }, new[] { sessions[0].Key.Cookie, sessions[1].Key.Cookie });
        }

        [Fact]
        public void SessionFieldIPFieldAndCookielessReferer()
        {
            // SessionField replaces the cookie as the session key. IPField takes the last address
            // of the forwarded list and falls back to c-ip when the field is -. CookielessSessions
            // removes the (S(...)) part from the referer.
            AnalyzerSettings settings = TestLog.Settings();
            settings.DelayedCookies = false;
            settings.SessionField = "x-session";
            settings.IPField = "X-Forwarded-For";
            settings.CookielessSessions = true;

            Sessions sessions = TestLog.Analyze(settings,
                "#Fields: date time c-ip cs-uri-stem cs(User-Agent) cs(Referer) x-session X-Forwarded-For",
                "2024-03-01 10:00:00 10.0.0.9 /a.aspx UA http://www.example.com/(S(abc))/start.aspx s1 10.1.1.1,10.2.2.2",
                "2024-03-01 10:00:01 10.0.0.9 /b.aspx UA - s2 -",
                "2024-03-01 10:00:02 10.0.0.9 /c.aspx UA - s1 10.1.1.1,10.2.2.2").GetSessions();

            Assert.Equal(2, sessions.Count);
            SessionInfo s = sessions[0];
            Assert.Equal(new object[] { "10.2.2.2", "s1", 2 }, new object[] { s.HostName, s.Key.Cookie, s.Hits });
            Assert.Equal("http://www.example.com/start.aspx", s.Referer);
            Assert.Equal("10.0.0.9", sessions[1].HostName);
        }

        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 2)]
        public void DelayedCookiesJoinRequestsInsideTheirTimeout(bool delayed, int hits)
        {
            // The two runs differ only in DelayedCookies: with it set, the cookie change two
            // seconds after /b.aspx is expected not to split the session, so the first session has
            // three hits instead of two.
            AnalyzerSettings settings = TestLog.Settings();
            settings.DelayedCookies = delayed;

            Sessions sessions = TestLog.Analyze(settings, TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx", cookie: "ASP.NET_SessionId=old"),
                TestLog.IIS("10:00:02", "10.0.0.1", "/b.aspx", cookie: "ASP.NET_SessionId=old"),
                TestLog.IIS("10:00:04", "10.0.0.1", "/c.aspx", cookie: "ASP.NET_SessionId=new"),
                TestLog.IIS("10:00:20", "10.0.0.2", "/a.aspx"),
                TestLog.IIS("10:00:30", "10.0.0.1", "/d.aspx", cookie: "ASP.NET_SessionId=other")).GetSessions();

            Assert.Equal(3, sessions.Count);
            Assert.Equal(hits, sessions[0].Hits);
        }

        [Fact]
        public void LinkByRefererJoinsAnotherAddressOfTheSameAgent()
        {
            AnalyzerSettings settings = TestLog.Settings();
            settings.LinkByReferer = true;

            Sessions sessions = TestLog.Analyze(settings, TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/login.aspx"),
                TestLog.IIS("10:00:05", "10.0.0.2", "/account.aspx", referer: "http://www.example.com/login.aspx"),
                TestLog.IIS("10:00:06", "10.0.0.3", "/other.aspx", agent: "Other/1.0", referer: "http://www.example.com/login.aspx")).GetSessions();

            Assert.Equal(2, sessions.Count);
            Assert.Equal(2, sessions[0].Hits);
        }

        /// <summary>
        /// The flags are: Order needs a listed URL and POST, Search a query matching q=*, Product
        /// the parameter id=5 with display code P, and Scripts counts script requests. Both ID
        /// definitions collect id values, the second marked DoNotSave. The path has two
        /// checkpoints: /a.aspx, then any .aspx.
        /// </summary>
        static AnalyzerSettings FlagSettings()
        {
            AnalyzerSettings settings = TestLog.Settings();
            settings.FlagDefinitions.Add(new FlagDefinition { Name = "Order", Url = "/order.aspx|/checkout.aspx", Method = "POST" });
            settings.FlagDefinitions.Add(new FlagDefinition { Name = "Search", QueryString = "q=*" });
            settings.FlagDefinitions.Add(new FlagDefinition { Name = "Product", ParameterName = "id", ParameterValue = "5", Display = true, DisplayCode = "P" });
            settings.FlagDefinitions.Add(new FlagDefinition { Name = "Scripts", Script = true });
            settings.IDDefinitions.Add(new FlagDefinition { Name = "Product", ParameterName = "id", ComputeHitTotal = true });
            settings.IDDefinitions.Add(new FlagDefinition { Name = "Shown", ParameterName = "id", Display = true, DoNotSave = true });
            PathDefinition path = new PathDefinition();
            path.Checkpoints.Add(new FlagDefinition { Url = "/a.aspx" });
            path.Checkpoints.Add(new FlagDefinition { Url = "*.aspx" });
            settings.PathDefinitions.Add(path);
            return settings;
        }

        [Fact]
        public void FlagsIDsAndPathsAreCountedPerSession()
        {
            SessionInfo s = TestLog.Analyze(FlagSettings(), TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/b.aspx"),
                TestLog.IIS("10:00:01", "10.0.0.1", "/checkout.aspx", method: "POST"),
                TestLog.IIS("10:00:02", "10.0.0.1", "/order.aspx"),
                TestLog.IIS("10:00:03", "10.0.0.1", "/search.aspx", "q=shoes"),
                TestLog.IIS("10:00:04", "10.0.0.1", "/product.aspx", "id=5&x=1"),
                TestLog.IIS("10:00:05", "10.0.0.1", "/product.aspx", "id=7"),
                TestLog.IIS("10:00:06", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:00:07", "10.0.0.1", "/logo.png")).GetSessions()[0];

            // Order is set once because /order.aspx came by GET; Product matches only id=5, not
            // id=7; Scripts counts the seven aspx requests but not the png. IDs[0] holds both id
            // values, the DoNotSave definition keeps none, and the path reaches only its first
            // checkpoint because /a.aspx is followed by nothing but the png.
            Assert.Equal(new[] { 1, 1, 1, 7 }, s.Flags);
            Assert.Equal(new[] { "5", "7" }, s.IDs[0].AllKeys);
            Assert.Null(s.IDs[1]);
            Assert.Equal(1, s.Paths[0]);
        }

        [Fact]
        public void PathStopsAtItsLastCheckpoint()
        {
            SessionInfo s = TestLog.Analyze(FlagSettings(), TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:00:01", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:00:02", "10.0.0.1", "/a.aspx")).GetSessions()[0];

            // The first /a.aspx meets checkpoint one, the second meets *.aspx, and the third finds
            // no checkpoint left, so the count stays at 2.
            Assert.Equal(2, s.Paths[0]);
        }

        [Fact]
        public void ReplayGivesTheRequestsOfOneSession()
        {
            AnalyzerSettings settings = FlagSettings();
            string productLine = "10:00:02 10.0.0.1 GET /product.aspx id=5 200 UA";
            string file = TestLog.Write(
                "#Software: Microsoft Internet Information Services 10.0",
                "#Date: 2024-03-01 00:00:00",
                "#Fields: time c-ip cs-method cs-uri-stem cs-uri-query sc-status cs(User-Agent)",
                "10:00:00 10.0.0.1 GET /a.aspx - 200 UA",
                "10:00:01 10.0.0.2 GET /x.aspx - 200 UA",
                productLine,
                "#Fields: date time c-ip cs-uri-stem cs-uri-query cs(User-Agent)",
                "2024-03-01 10:00:03 10.0.0.2 /y.aspx - UA",
                "2024-03-01 10:00:04 10.0.0.1 /b.aspx - UA");
            LogFileAnalyzer analyzer = new LogFileAnalyzer(settings);
            TestLog.Run(analyzer, file);
            SessionInfo session = analyzer.GetSessions()[0];

            LogFileAnalyzer monitor = new LogFileAnalyzer(settings);
            monitor.OpenMonitor(file, session, analyzer.GetFieldDefPositions(), analyzer.GetDateDefPositions());
            List<RequestInfo> requests = new List<RequestInfo>();
            // MonitorRead leaves CurrentRequest null for lines outside the session, so only
            // non-null requests are kept, and reading stops once the session's hit count is
            // reached.
            while (requests.Count < session.Hits && !monitor.Eof)
            {
                monitor.MonitorRead();
                if (monitor.CurrentRequest != null)
                    requests.Add(monitor.CurrentRequest);
            }
            monitor.Close();

            Assert.Equal(new[] { "/a.aspx", "/product.aspx", "/b.aspx" }, requests.ConvertAll(r => r.Url));
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), requests[0].Time);
            // /a.aspx and /product.aspx meet checkpoints one and two; /b.aspx comes after the path
            // is complete and gets 0.
            Assert.Equal(new[] { 1, 2, 0 }, requests.ConvertAll(r => r.DisplayCheckpoint));
            Assert.Equal("P", requests[1].DisplayFlag);
            Assert.Equal("id=5", requests[1].DisplayText);
            Assert.Equal(productLine, requests[1].OriginalLine);
        }

        [Fact]
        public void ConsecutiveFilesContinueTheirSessions()
        {
            LogFileAnalyzer analyzer = new LogFileAnalyzer(TestLog.Settings());
            TestLog.Run(analyzer, TestLog.Write(TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx")));
            TestLog.Run(analyzer, TestLog.Write(TestLog.IISFields,
                TestLog.IIS("10:05:00", "10.0.0.1", "/b.aspx"),
                TestLog.IIS("10:05:01", "10.0.0.2", "/c.aspx")), false);

            Sessions sessions = analyzer.GetSessions();
            Assert.Equal(2, sessions.Count);
            Assert.Equal(2, sessions[0].Hits);
            Assert.Equal(0, analyzer.Errors);
        }

        [Fact]
        public void TimesAreConvertedToTheTimeZoneAndFilteredByDay()
        {
            // Log times are treated as UTC and moved to Berlin time, one hour ahead in early
            // March: 22:30 becomes 23:30 on 1 March and is filtered out, while 23:30 becomes 00:30
            // on 2 March and is kept.
            AnalyzerSettings settings = TestLog.Settings();
            settings.ConvertToLocalTime = true;
            settings.TimeZoneId = "Europe/Berlin";
            LogFileAnalyzer analyzer = new LogFileAnalyzer(settings);
            analyzer.FilterDateEnabled = true;
            analyzer.FilterDate = new DateTime(2024, 3, 2);
            TestLog.Run(analyzer, TestLog.Write(TestLog.IISFields,
                TestLog.IIS("22:30:00", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("23:30:00", "10.0.0.2", "/b.aspx")));

            SessionInfo s = Assert.Single(analyzer.GetSessions().Cast<SessionInfo>());
            Assert.Equal(new DateTime(2024, 3, 2, 0, 30, 0), s.StartTime);
        }

        [Fact]
        public void SessionsGetTheCountryOfTheirAddress()
        {
            LogFileAnalyzer analyzer = new LogFileAnalyzer(TestLog.Settings());
            analyzer.IPIndex = new Dictionary<int, List<IPRange>>
            {
                { 0x0A00, new List<IPRange> { new IPRange { IPStart = 0x0A000000, IPEnd = 0x0A00FFFF, Country = "DE" } } },
                { -1, new List<IPRange> { new IPRange { IPStart = 0x0B000000, IPEnd = 0x0CFFFFFF, Country = "US" } } }
            };
            TestLog.Run(analyzer, TestLog.Write(TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:00:01", "11.5.0.1", "/a.aspx"),
                TestLog.IIS("10:00:02", "13.0.0.1", "/a.aspx")));

            Sessions sessions = analyzer.GetSessions();
            Assert.Equal(new[] { "DE", "US", null }, new[] { sessions[0].Country, sessions[1].Country, sessions[2].Country });
        }
    }
}
