/*
 * Checks that each LogFileFormat is read into sessions with the expected counts, entry scripts,
 * referers and agents, and that unreadable or out-of-order lines are counted as errors. Each test
 * writes a small log through TestLog, runs it end to end and inspects the SessionInfo objects and
 * the error counters.
 */
using System;
using System.Linq;
using LogViewLib;
using Xunit;

namespace LogViewLib.Tests
{
    public class FormatTests
    {
        [Fact]
        public void IISLogGivesSessionsWithTheirCountsAndCountsBadLines()
        {
            // The #Fields header comes before the data lines because it decides which column is
            // which; the line "broken line" is expected to be counted once in Errors.
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(),
                "#Software: Microsoft Internet Information Services 10.0",
                "#Version: 1.0",
                "#Date: 2024-03-01 10:00:00",
                TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/default.aspx", referer: "http://www.example.com/"),
                TestLog.IIS("10:00:01", "10.0.0.1", "/img/logo.png"),
                TestLog.IIS("10:00:02", "10.0.0.1", "/shop.aspx", "id=5", "302"),
                "broken line",
                TestLog.IIS("10:00:03", "10.0.0.1", "/missing.aspx", status: "404"),
                TestLog.IIS("10:00:04", "10.0.0.1", "/error.aspx", status: "500"),
                TestLog.IIS("10:00:05", "10.0.0.2", "/index.htm", agent: "Other/1.0"));

            Sessions sessions = analyzer.GetSessions();
            Assert.Equal(2, sessions.Count);
            SessionInfo s = sessions[0];
            Assert.Equal(0x0A000001u, s.IPAddress);
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), s.StartTime);
            Assert.Equal(new[] { 5, 4, 3, 1, 1, 1 },
                new[] { s.Hits, s.Scripts, s.Pages, s.Redirects, s.ClientErrors, s.ServerErrors });
            Assert.Equal("/default.aspx", s.EntryScript);
            Assert.Equal("http://www.example.com/", s.Referer);
            Assert.Equal("Other/1.0", sessions[1].UserAgent);
            Assert.Equal(1, analyzer.Errors);
        }

        [Fact]
        public void IISAdvancedLogReadsQuotedColumns()
        {
            // IIS Advanced quotes its text columns and doubles a quote inside one; the parsed
            // agent loses its outer quotes, each doubled quote becomes one, and the .250
            // milliseconds survive in StartTime.
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(LogFileFormat.IISAdvanced),
                "#Software: IIS Advanced Logging Module",
                "#Start-Date: 2024-03-01 10:00:00.000",
                "#Fields:  date time c-ip cs-method cs-uri-stem cs-uri-query sc-status cs(User-Agent) cs(Referer)",
                "2024-03-01 10:00:00.250 \"10.0.0.1\" \"GET\" \"/default.aspx\" \"a=1\" 200 \"Mozilla/5.0 \"\"Test\"\"\" \"http://www.example.com/\"",
                "2024-03-01 10:00:02.000 \"10.0.0.1\" \"GET\" \"/page.aspx\" - 200 \"Mozilla/5.0 \"\"Test\"\"\" -");

            SessionInfo s = Assert.Single(analyzer.GetSessions().Cast<SessionInfo>());
            Assert.Equal("Mozilla/5.0 \"Test\"", s.UserAgent);
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, 250), s.StartTime);
            Assert.Equal(2, s.Pages);
            Assert.Equal("/default.aspx?a=1", s.EntryScript);
            Assert.Equal(0, analyzer.Errors);
        }

        [Fact]
        public void W3CLogStripsQuotesAndTheQuestionMarkOfTheQuery()
        {
            // The query column carries its own leading question mark inside quotes, so EntryScript
            // shows /shop.aspx?id=7 with only one; the empty quoted query on the next line still
            // gives a page.
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(LogFileFormat.W3C),
                "#Fields: date time c-ip cs-method cs-uri-stem cs-uri-query sc-status cs(User-Agent)",
                "2024-03-01 10:00:00 10.0.0.1 GET /shop.aspx \"?id=7\" 200 \"Mozilla/5.0 (X11; Linux)\"",
                "2024-03-01 10:00:01 10.0.0.1 GET /next.aspx \"\" 200 \"Mozilla/5.0 (X11; Linux)\"");

            SessionInfo s = Assert.Single(analyzer.GetSessions().Cast<SessionInfo>());
            Assert.Equal("Mozilla/5.0 (X11; Linux)", s.UserAgent);
            Assert.Equal("/shop.aspx?id=7", s.EntryScript);
            Assert.Equal(2, s.Pages);
        }

        [Theory]
        [InlineData(LogFileFormat.Apache)]
        [InlineData(LogFileFormat.NCSA)]
        public void ApacheAndNcsaLogsGiveSessionsAndCountBadLines(LogFileFormat format)
        {
            // Both formats read the same combined lines; the -0700 offset is not applied, so
            // StartTime is the clock time as written. The gif is a hit but not a page, garbage is
            // the one error, and the last line has no referer or agent yet still starts a session.
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(format),
                "10.0.0.1 - frank [10/Oct/2024:13:55:36 -0700] \"GET /index.php?a=1 HTTP/1.1\" 200 2326 \"http://www.example.com/start.html\" \"Mozilla/4.08 [en] (Win98; I ;Nav)\"",
                "garbage",
                "10.0.0.1 - frank [10/Oct/2024:13:55:40 -0700] \"GET /apache_pb.gif HTTP/1.1\" 200 2326 \"http://localhost/index.php\" \"Mozilla/4.08 [en] (Win98; I ;Nav)\"",
                "10.0.0.2 - - [10/Oct/2024:13:56:00 -0700] \"GET / HTTP/1.0\" 304 -");

            Sessions sessions = analyzer.GetSessions();
            Assert.Equal(2, sessions.Count);
            Assert.Equal(new DateTime(2024, 10, 10, 13, 55, 36), sessions[0].StartTime);
            Assert.Equal(new[] { 2, 1 }, new[] { sessions[0].Hits, sessions[0].Pages });
            Assert.Equal("/index.php?a=1", sessions[0].EntryScript);
            Assert.Equal("http://www.example.com/start.html", sessions[0].Referer);
            Assert.Equal(1, sessions[1].Pages);
            Assert.Equal(1, analyzer.Errors);
        }

        [Fact]
        public void CsUriInTheFirstColumnIsRead()
        {
            // cs-uri holds path and query together; read from column zero, it still yields the
            // entry /shop.aspx?id=5.
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(),
                "#Fields: cs-uri date time c-ip cs(User-Agent)",
                "/shop.aspx?id=5 2024-03-01 10:00:00 10.0.0.1 Mozilla/5.0",
                "/shop.aspx 2024-03-01 10:00:01 10.0.0.1 Mozilla/5.0");

            SessionInfo s = Assert.Single(analyzer.GetSessions().Cast<SessionInfo>());
            Assert.Equal(2, s.Pages);
            Assert.Equal("/shop.aspx?id=5", s.EntryScript);
            Assert.Equal(0, analyzer.Errors);
        }

        [Fact]
        public void ANewFieldsHeaderForgetsTheOldCsUriColumn()
        {
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(),
                "#Fields: date time c-ip cs-uri cs(User-Agent)",
                "2024-03-01 10:00:00 10.0.0.1 /logo.png Mozilla/5.0",
                "#Fields: date time cs-uri-stem c-ip cs(User-Agent)",
                "2024-03-01 10:00:01 /shop.aspx 10.0.0.1 Mozilla/5.0");

            SessionInfo s = Assert.Single(analyzer.GetSessions().Cast<SessionInfo>());
            Assert.Equal(new[] { 2, 1, 1 }, new[] { s.Hits, s.Scripts, s.Pages });
            Assert.Equal("/shop.aspx", s.EntryScript);
        }

        [Fact]
        public void LinesOutOfOrderAreErrorsAndTheDateHeaderDatesLinesWithoutDate()
        {
            // With no date column, the #Date header supplies the day. The session starts at
            // 10:00:10; of the two later lines with earlier times only one is kept as a hit, and
            // the other is the single time error.
            LogFileAnalyzer analyzer = TestLog.Analyze(TestLog.Settings(),
                "#Date: 2024-03-01 00:00:00",
                "#Fields: time c-ip cs-uri-stem cs(User-Agent)",
                "10:00:10 10.0.0.1 /a.aspx UA",
                "10:00:07 10.0.0.1 /b.aspx UA",
                "10:00:01 10.0.0.1 /c.aspx UA");

            SessionInfo s = Assert.Single(analyzer.GetSessions().Cast<SessionInfo>());
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 10), s.StartTime);
            Assert.Equal(2, s.Hits);
            Assert.Equal(1, analyzer.ErrorsTime);
            Assert.Equal(1, analyzer.Errors);
        }

        [Theory]
        [InlineData("/page.ASPX", "GET", 1, 0)]
        [InlineData("/", "GET", 1, 0)]
        [InlineData("/shop/list", "GET", 1, 0)]
        [InlineData("/img/logo.png", "GET", 0, 0)]
        [InlineData("/cgi-bin/run.cgi", "GET", 1, 0)]
        [InlineData("/admin/users.aspx", "GET", 0, 0)]
        [InlineData("/service.asmx", "POST", 0, 1)]
        [InlineData("/service.asmx", "OPTIONS", 0, 0)]
        public void ScriptsAndAsyncRequestsAreToldByTheirUrl(string url, string method, int scripts, int async)
        {
            AnalyzerSettings settings = TestLog.Settings();
            settings.ScriptIncludes = new[] { "*.cgi" };
            settings.ScriptExceptions = new[] { "/admin/*" };

            SessionInfo s = TestLog.Analyze(settings, TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", url, method: method)).GetSessions()[0];

            Assert.Equal(new[] { scripts, async }, new[] { s.Scripts, s.AsyncRequests });
        }
    }
}
