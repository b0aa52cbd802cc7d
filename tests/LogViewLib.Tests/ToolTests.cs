/*
 * Exercises the standalone tools: the log merger, the IP range importer, country names, DNS, trace
 * route, whois and registration keys. The merger and importer run synchronously through Run,
 * report through Progress and Finished events, and stop when a Progress handler sets Cancel. The
 * network tests use loopback or local servers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using LogViewLib;
using Xunit;

namespace LogViewLib.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// Run returns only after Finished has fired, so the message captured by the handler is
        /// ready to return.
        /// </summary>
        static string Merge(LogfileMerger merger)
        {
            string message = null;
            merger.Finished += (sender, e) => message = e.Message;
            merger.Run();
            return message;
        }

        [Fact]
        public void MergerJoinsFilesInTimeOrderOnTheirCommonColumns()
        {
            ShrinkDefinition shrink = new ShrinkDefinition();
            shrink.SetDefaultValues();
            shrink.ExcludeUris = true;
            shrink.Excludes = new[] { "/img/*" };
            // The first file has an extra sc-bytes column and a newer #Date than the second file.
            // The image line matches the exclude pattern.
            string first = TestLog.Write("#Date: 2024-03-01 00:00:00",
                "#Fields: date time c-ip cs-uri-stem cs(User-Agent) cs(Cookie) sc-bytes",
                "2024-03-01 10:00:00 10.0.0.1 /a.aspx UA theme=1;+ASP.NET_SessionId=abc;+_ga=GA1 100",
                "2024-03-01 10:00:02 10.0.0.1 /img/x.png UA - 200");
            string second = TestLog.Write("#Date: 2024-02-29 00:00:00", "#Fields: date time c-ip cs-uri-stem cs(User-Agent) cs(Cookie)",
                "2024-03-01 10:00:01 10.0.0.2 /b.aspx UA theme=2");
            string target = TestLog.Write();
            string message = Merge(new LogfileMerger(new List<string> { first, second }, target, shrink, false));

            // Only two lines are written: the image line is excluded, and the two remaining lines
            // are ordered by time across the files.
            Assert.Equal("Merging complete. 2 lines written, 0 errors.", message);
            // Output skips its first two lines and then takes the older file's #Date. Only the
            // columns shared by both files are kept. The theme cookie is removed, and a cookie
            // field that ends up empty becomes "-". The merged file then parses without errors.
            Assert.Equal(new[]
            {
                "#Date: 2024-02-29 00:00:00",
                "#Fields: date time c-ip cs-uri-stem cs(User-Agent) cs(Cookie)",
                "2024-03-01 10:00:00 10.0.0.1 /a.aspx UA ASP.NET_SessionId=abc;+_ga=GA1",
                "2024-03-01 10:00:01 10.0.0.2 /b.aspx UA -"
            }, File.ReadAllLines(target).Skip(2));
            Assert.Equal(0, TestLog.Analyze(TestLog.Settings(), File.ReadAllLines(target)).Errors);
        }

        [Fact]
        public void MergerReportsProgressAndStopsOnCancel()
        {
            // One header and 10001 data lines. The handler cancels on the first report, yet the
            // progress reported is expected to lie between 90 and 100.
            string[] lines = new string[10002];
            lines[0] = "#Fields: date time c-ip cs-uri-stem";
            for (int i = 1; i < lines.Length; i++)
                lines[i] = "2024-03-01 10:00:00 10.0.0.1 /a.aspx";
            string target = TestLog.Write();
            LogfileMerger merger = new LogfileMerger(new List<string> { TestLog.Write(lines) }, target, null, false);
            int progress = -1;
            merger.Progress += (sender, e) => { progress = e.Progress; merger.Cancel = true; };

            Assert.Equal("Merging cancelled.", Merge(merger));
            Assert.InRange(progress, 90, 100);
        }

        [Fact]
        public void MergerRefusesAFileWithoutFieldsHeader()
        {
            string file = TestLog.Write("2024-03-01 10:00:00 10.0.0.1 /a.aspx");
            string message = Merge(new LogfileMerger(new List<string> { file }, TestLog.Write(), null, false));

            Assert.Equal("An error occured: Invalid data in " + file, message);
        }

        /// <summary>
        /// A null Error on Finished becomes "", which lets callers tell success apart from a run
        /// that never finished. Every Progress event sets Cancel to the given flag.
        /// </summary>
        static IPImporter Import(out string error, out int progressEvents, bool cancel, params string[] lines)
        {
            IPImporter importer = new IPImporter(TestLog.Write(lines));
            string finished = null;
            int events = 0;
            importer.Progress += (sender, e) => { events++; importer.Cancel = cancel; };
            importer.Finished += (sender, e) => finished = e.Error ?? "";
            importer.Run();
            error = finished;
            progressEvents = events;
            return importer;
        }

        [Fact]
        public void ImporterReadsRangesAndSkipsTheHeader()
        {
            // The quoted header row is skipped. Dotted addresses may be quoted and the country
            // code is upper-cased. The last row gives its bounds as plain integers, which come
            // back as the dotted range shown.
            IPImporter importer = Import(out string error, out _, false,
                "\"ip_from\",\"ip_to\",\"country\"",
                "\"1.0.0.0\",\"1.0.0.255\",\"au\"",
                "16777472,16778239,CN");

            Assert.Equal("", error);
            Assert.Equal(new[] { "1.0.0.0-1.0.0.255 AU", "1.0.1.0-1.0.3.255 CN" },
                importer.IPRanges.Select(r => AddrConv.UIntToString(r.IPStart) + "-" + AddrConv.UIntToString(r.IPEnd) + " " + r.Country));
        }

        [Fact]
        public void ImporterEndsWithAnErrorOnAShortRow()
        {
            // The second row lacks the country column, so the import finishes with an error and
            // publishes no ranges.
            IPImporter importer = Import(out string error, out _, false, "1.0.0.0,1.0.0.255,AU", "2.0.0.0,2.0.0.255");

            Assert.NotEqual("", error);
            Assert.Null(importer.IPRanges);
        }

        [Fact]
        public void ImporterReportsProgressAndStopsOnCancel()
        {
            string[] lines = Enumerable.Range(0, 450).Select(i => i * 256 + "," + (i * 256 + 255) + ",ZZ").ToArray();
            // 450 rows produce exactly one progress event before the cancel set there takes
            // effect, and no ranges are kept.
            IPImporter importer = Import(out string error, out int progressEvents, true, lines);

            Assert.Equal(1, progressEvents);
            Assert.Equal("Operation cancelled.", error);
            Assert.Null(importer.IPRanges);
        }

        [Fact]
        public void CountryNamesAreFoundByTheirUpperCaseCode()
        {
            // The lookup is case-sensitive, so a lower-case code falls back to "(unknown)".
            Assert.Equal("Germany", CountryNames.GetName("DE"));
            Assert.Equal("(unknown)", CountryNames.GetName("de"));
        }

        [Fact]
        public void DnsResolverNamesTheLoopbackAddress()
        {
            DnsResolver resolver = new DnsResolver();
            // The loopback name resolves both with a timeout and with a zero timeout.
            Assert.Equal("localhost", resolver.Resolve("127.0.0.1", 5000));
            Assert.Equal("localhost", resolver.Resolve("127.0.0.1", 0));
        }

        [Fact]
        public void TraceRouteReachesTheLoopbackInOneHopWithItsCountry()
        {
            // A single list under key -1 whose range covers the loopback address supplies the
            // country for the hop.
            Dictionary<int, List<IPRange>> index = new Dictionary<int, List<IPRange>>
            {
                { -1, new List<IPRange> { new IPRange { IPStart = 0x7F000000, IPEnd = 0x7FFFFFFF, Country = "ZZ" } } }
            };

            TraceRoute.TracertEntry hop = Assert.Single(new TraceRoute(2000, 3, 2000, index).GetTraceEntries(IPAddress.Loopback));
            Assert.Equal(new object[] { 1, "127.0.0.1", "ZZ", IPStatus.Success },
                new object[] { hop.HopID, hop.Address, hop.Country, hop.ReplyStatus });
        }

        [Fact]
        public void WhoisAsksTheServersInTurn()
        {
            // The first server name cannot resolve under the reserved .invalid domain, so the
            // answer has to come from the next server in the list.
            string answer = Whois.QueryServers(new[] { "nothing.invalid", "localhost" }, "192.0.2.10");

            Assert.Contains("netname:", answer);
            Assert.Contains("TEST-NET-1", answer);
            Assert.Contains("country:", answer);
        }

        [Fact]
        public void WhoisGivesNullForAnAddressInNoNetwork()
        {
            Assert.Null(Whois.QueryServers(new[] { "localhost" }, "10.9.8.7"));
        }

        [Fact]
        public void RegistrationKeyRoundTrips()
        {
            RegData data = new RegData { Number = 123456, Product = 7, MajorVersion = 2, Expires = new DateTime(2031, 6, 15) };
            string key = data.GetRegKey();
            RegData read = new RegData();

            // The key is four dash-separated groups of four characters, drawn from digits and the
            // letters A to V.
            Assert.Matches("^[0-9A-V]{4}-[0-9A-V]{4}-[0-9A-V]{4}-[0-9A-V]{4}$", key);
            Assert.True(read.SetRegKey(key));
            Assert.Equal(new object[] { 123456, (short)7, (short)2, new DateTime(2031, 6, 15) },
                new object[] { read.Number, read.Product, read.MajorVersion, read.Expires });
        }

        /// <summary>
        /// Each row puts one field outside what SetRegKey accepts: major version 4 or 0, product
        /// 100, or a far later expiry year. Compared with the round-trip values, each row changes
        /// only that one field.
        /// </summary>
        [Theory]
        [InlineData(4, 7, 2031)]
        [InlineData(0, 7, 2031)]
        [InlineData(2, 100, 2031)]
        [InlineData(2, 7, 2100)]
        public void RegistrationKeyWithFieldsOutOfRangeIsRefused(short major, short product, int year)
        {
            RegData data = new RegData { Number = 1, Product = product, MajorVersion = major, Expires = new DateTime(year, 1, 1) };
            Assert.False(new RegData().SetRegKey(data.GetRegKey()));
        }
    }
}
