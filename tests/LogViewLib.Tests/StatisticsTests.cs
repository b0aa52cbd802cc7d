/*
 * Checks the statistics the analyzer builds from small IIS logs: page flow, hourly and referer
 * counts, counter totals and session filters. Each test writes log lines through TestLog, runs
 * them through LogFileAnalyzer or TestLog.Analyze, and reads back page tables, CounterSet values
 * or filter results. Host settings mark one host as the site's own, so referers from it count as
 * internal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LogViewLib;
using Xunit;

namespace LogViewLib.Tests
{
    public class StatisticsTests
    {
        static AnalyzerSettings HostSettings()
        {
            AnalyzerSettings settings = TestLog.Settings();
            settings.Host = "www.example.com";
            return settings;
        }

        [Fact]
        public void PageFlowGivesEntriesSuccessorsPredecessorsAndStayTimes()
        {
            LogFileAnalyzer analyzer = new LogFileAnalyzer(HostSettings());
            analyzer.AnalyzeStreams = true;
            TestLog.Run(analyzer, TestLog.Write(TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/home.aspx", referer: "http://www.search.com/q"),
                TestLog.IIS("10:00:05", "10.0.0.2", "/home.aspx", referer: "http://www.example.com/"),
                TestLog.IIS("10:00:10", "10.0.0.1", "/list.aspx"),
                TestLog.IIS("10:00:15", "10.0.0.2", "/list.aspx"),
                TestLog.IIS("10:00:20", "10.0.0.3", "/home.aspx"),
                TestLog.IIS("10:00:40", "10.0.0.1", "/list.aspx"),
                TestLog.IIS("10:00:50", "10.0.0.3", "/item.aspx"),
                TestLog.IIS("10:01:00", "10.0.0.1", "/item.aspx")));

            NameObjectCollection pages = analyzer.GetPages();
            PageInfo home = (PageInfo)pages["/home.aspx"];
            // Home is every visitor's first page, so TotalCount and EntryCount are both 3. Only
            // the search.com visit counts as an external entry. No session ends on home, so Exits
            // is 0.
            Assert.Equal(new[] { 3, 3, 2, 1, 0 },
                new[] { home.TotalCount, home.EntryCount, home.NewEntryCount, home.ExternalEntryCount, home.Exits });
            Assert.Equal(1, ((SuccessorInfo)home.ExternalReferers["www.search.com"]).Count);
            ArrayList successors = new ArrayList(home.Successors.AllValues);
            successors.Sort(new SuccessorComparer());
            SuccessorInfo first = (SuccessorInfo)successors[0];
            // The 10.0 average comes from two home-to-list steps of 10 seconds each (10:00:00 to
            // 10:00:10 and 10:00:05 to 10:00:15).
            Assert.Equal(new object[] { "/list.aspx", 2, 10.0 }, new object[] { first.Key, first.Count, first.TimeAverage });

            PageInfo list = (PageInfo)pages["/list.aspx"];
            Assert.Equal(new[] { 2, 1, 1 }, new[] { list.PredecessorCount, list.StayCount, list.Exits });
            Assert.Equal(25.0, list.TimeAverage);

            ArrayList sorted = new ArrayList(pages.AllValues);
            // Two sessions end on item, more exits than any other page, so sorting by exit count
            // puts it first. Sorting by key is alphabetical, which puts home first.
            sorted.Sort(new PageComparer(PageSort.ExitCount));
            Assert.Equal("/item.aspx", ((PageInfo)sorted[0]).Key);
            sorted.Sort(new PageComparer(PageSort.Key));
            Assert.Equal("/home.aspx", ((PageInfo)sorted[0]).Key);
        }

        /// <summary>
        /// Run with and without stream analysis; in both modes the hourly and page results are
        /// expected to be the same.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WebStatisticsGiveHoursReferersAndPages(bool analyzeStreams)
        {
            LogFileAnalyzer analyzer = new LogFileAnalyzer(HostSettings());
            analyzer.WebStatistics = true;
            analyzer.AnalyzeStreams = analyzeStreams;
            TestLog.Run(analyzer, TestLog.Write(TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/home.aspx", referer: "http://www.search.com/q"),
                TestLog.IIS("10:00:10", "10.0.0.1", "/logo.png"),
                TestLog.IIS("10:00:20", "10.0.0.1", "/list.aspx"),
                TestLog.IIS("11:00:00", "10.0.0.2", "/home.aspx", referer: "http://www.example.com/"),
                TestLog.IIS("11:00:05", "10.0.0.2", "/gone.aspx", status: "404")));

            CounterSet[] hours = analyzer.GetHours();
            // Hour 10 has three hits, but the image is not a page, which gives 2 pages. Hour 11
            // has two hits, and the 404 request is not a page, which gives 1 page.
            Assert.Equal(new[] { 3, 2, 2, 1 }, new[] { hours[10].TotalHits, hours[10].TotalPages, hours[11].TotalHits, hours[11].TotalPages });
            Assert.Equal(new[] { "www.search.com" }, analyzer.GetReferer().AllKeys);
            // Only referers from outside the configured host are listed. The image and the 404
            // request never enter the page table.
            Assert.Equal(new[] { "/home.aspx", "/list.aspx" }, analyzer.GetPages().AllKeys.OrderBy(k => k));
            PageInfo home = (PageInfo)analyzer.GetPages()["/home.aspx"];
            // Home's single successor is list; the image request between the two pages is not
            // counted as a step.
            Assert.Equal(new[] { 2, 2, 1, 1 }, new[] { home.TotalCount, home.EntryCount, home.NewEntryCount, home.SuccessorCount });
        }

        /// <summary>
        /// One flag counts hits on the buy page and one ID counts the "cat" query parameter, so
        /// flag and ID counters can be checked next to the totals.
        /// </summary>
        [Fact]
        public void CounterTotalsFlagsAndSortedIDs()
        {
            AnalyzerSettings settings = TestLog.Settings();
            settings.FlagDefinitions.Add(new FlagDefinition { Name = "Buy", Url = "/buy.aspx", ComputeHitTotal = true });
            settings.IDDefinitions.Add(new FlagDefinition { Name = "Category", ParameterName = "cat", ComputeSessionTotal = true });
            Sessions sessions = TestLog.Analyze(settings, TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/list.aspx", "cat=1"),
                TestLog.IIS("10:00:01", "10.0.0.1", "/list.aspx", "cat=1"),
                TestLog.IIS("10:00:02", "10.0.0.1", "/buy.aspx"),
                TestLog.IIS("10:00:03", "10.0.0.1", "/buy.aspx"),
                TestLog.IIS("10:00:04", "10.0.0.2", "/list.aspx", "cat=2"),
                TestLog.IIS("10:00:05", "10.0.0.2", "/list.aspx", "cat=1"),
                TestLog.IIS("10:00:06", "10.0.0.2", "/buy.aspx"),
                TestLog.IIS("10:00:07", "10.0.0.2", "/logo.png")).GetSessions();

            Counter all = new Counter(settings);
            all.Count(sessions, true);
            // The eight hits include one image, which leaves 7 pages across the two sessions.
            Assert.Equal(new[] { 8, 7, 2, 2 },
                new[] { all.Totals.TotalHits, all.Totals.TotalPages, all.Totals.TotalSessions, all.Totals.TotalPageSessions });
            CounterSet buy = (CounterSet)all.FlagCounters[0];
            // The buy page gets two hits from the first visitor and one from the second, which
            // gives 3 hits in 2 sessions.
            Assert.Equal(new[] { 3, 2 }, new[] { buy.TotalHits, buy.TotalSessions });
            ArrayList byHits = all.GetSortedIDCounters(0, CounterSort.Hits);
            // Category "1" has two hits from the first visitor and one from the second, so it has
            // 3 hits and 2 sessions and leads the hit-sorted list ahead of "2".
            Assert.Equal(new object[] { "1", 3, 2 },
                new object[] { ((CounterSet)byHits[0]).Value, ((CounterSet)byHits[0]).TotalHits, ((CounterSet)byHits[0]).TotalSessions });
            Assert.Equal("2", ((CounterSet)byHits[1]).Value);

            // With false passed to Count, only the session marked Active is counted. The second
            // session has four hits.
            sessions[1].Active = true;
            Counter active = new Counter(settings);
            active.Count(sessions, false);
            Assert.Equal(new[] { 1, 4 }, new[] { active.Totals.TotalSessions, active.Totals.TotalHits });
        }

        [Fact]
        public void FilterKeepsSessionsThatMatch()
        {
            Sessions sessions = TestLog.Analyze(TestLog.Settings(), TestLog.IISFields,
                TestLog.IIS("10:00:00", "10.0.0.1", "/a.aspx"),
                TestLog.IIS("10:00:01", "10.0.0.1", "/b.aspx"),
                TestLog.IIS("10:00:02", "10.0.0.2", "/a.aspx", agent: "Googlebot/2.1"),
                TestLog.IIS("10:00:03", "10.0.0.3", "/a.aspx")).GetSessions();
            FilterDefinition filter = new FilterDefinition(0, 0, 0);
            filter.ExcludeBots = true;
            filter.Pages = new LogViewLib.Range(2, FilterDefinition.Undefined);

            List<string> kept = new List<string>();
            foreach (SessionInfo s in sessions)
                if (filter.Matches(s, new[] { "*bot*" }, null))
                    kept.Add(s.HostName);

            Assert.Equal(new[] { "10.0.0.1" }, kept);
        }

        /// <summary>
        /// Each case changes one setting on a fresh filter and gives the expected result against
        /// the fixed session in FilterRules. The session has 10 hits, 5 pages and spans 4 minutes,
        /// which gives 1.25 pages per minute. The upper bound of 9 hits or 1 page per minute
        /// therefore fails, while the range 1 to 2 holds.
        /// </summary>
        public static IEnumerable<object[]> FilterCases()
        {
            const int U = FilterDefinition.Undefined;
            yield return Case(f => { }, true);
            yield return Case(f => f.Hits = new LogViewLib.Range(10, U), true);
            yield return Case(f => f.Hits = new LogViewLib.Range(U, 9), false);
            yield return Case(f => f.Duration = new LogViewLib.Range(U, 4), false);
            yield return Case(f => f.Duration = new LogViewLib.Range(4, 5), true);
            yield return Case(f => f.PagesPerMinute = new LogViewLib.Range(U, 1), false);
            yield return Case(f => f.PagesPerMinute = new LogViewLib.Range(1, 2), true);
            yield return Case(f => f.IncludeBots = true, false);
            yield return Case(f => { f.IncludeNetworks = true; f.Networks = new[] { 0 }; }, true);
            yield return Case(f => { f.ExcludeNetworks = true; f.Networks = new[] { 0 }; }, false);
            // The session's country is DE, so the filter matches only when DE is in the list.
            yield return Case(f => f.Countries = new[] { "US" }, false);
            yield return Case(f => f.Countries = new[] { "US", "DE" }, true);
            yield return Case(f => f.Paths[0] = 2, true);
            yield return Case(f => f.Paths[0] = 1, false);
            // The session carries flag count 2, so a minimum of 3 fails. The ID table holds only
            // "x", so asking for "y" fails.
            yield return Case(f => f.Flags[0] = new LogViewLib.Range(3, U), false);
            yield return Case(f => f.IDs[0] = "y", false);
            yield return Case(f => f.Referer = "*example*", true);
            yield return Case(f => f.EntryScript = "/shop*", false);
            yield return Case(f => f.SessionCookie = "other", false);
        }

        /// <summary>
        /// Pairs a setter with its expected result in the object[] form that MemberData hands to
        /// the theory.
        /// </summary>
        static object[] Case(Action<FilterDefinition> set, bool matches)
        {
            return new object[] { set, matches };
        }

        [Theory]
        [MemberData(nameof(FilterCases))]
        public void FilterRules(Action<FilterDefinition> set, bool matches)
        {
            NameObjectCollection ids = new NameObjectCollection();
            ids.Add("x", 1);
            SessionInfo session = new SessionInfo
            {
                Key = new SessionKey("10.0.0.5", "Mozilla/5.0", "abc"),
                IPAddress = 0x0A000005, Country = "DE", UserAgent = "Mozilla/5.0",
                Referer = "http://www.example.com/", EntryScript = "/home.aspx",
                Hits = 10, Scripts = 6, Pages = 5,
                StartTime = new DateTime(2024, 3, 1, 10, 0, 0), EndTime = new DateTime(2024, 3, 1, 10, 4, 0),
                Flags = new[] { 2 }, IDs = new[] { ids }, Paths = new[] { 1 }
            };
            // Network 0's range covers the session's IPAddress, so including it matches and
            // excluding it does not.
            Network[] networks = { new Network("office", new[] { new NetworkRange(0x0A000000, 0x0A0000FF) }) };
            FilterDefinition filter = new FilterDefinition(1, 1, 1);
            set(filter);

            Assert.Equal(matches, filter.Matches(session, new[] { "*bot*" }, networks));
        }
    }
}
