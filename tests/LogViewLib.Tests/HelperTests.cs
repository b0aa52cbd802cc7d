/*
 * Checks the static helpers directly: address conversion, log time parsing, wildcard matching and
 * the splitting of Apache lines.
 */
using System;
using LogViewLib;
using Xunit;

namespace LogViewLib.Tests
{
    public class HelperTests
    {
        [Fact]
        public void AddressesConvertBothWays()
        {
            Assert.Equal(0x0A010203u, AddrConv.StringToUInt("10.1.2.3"));
            Assert.Equal("192.168.0.255", AddrConv.UIntToString(0xC0A800FF));
            Assert.True(AddrConv.IsNumeric("10.1.2.3"));
            Assert.False(AddrConv.IsNumeric("host.example.com"));
        }

        [Fact]
        public void LogTimesAreParsed()
        {
            Assert.Equal(new DateTime(2024, 3, 1, 10, 20, 30, 456), DateTimeFunctions.ParseIISTime("2024-03-01", "10:20:30.456"));
            Assert.Equal(new DateTime(2024, 10, 10, 13, 55, 36), DateTimeFunctions.ParseApacheTime("10/Oct/2024:13:55:36 -0700"));
            // A month name the parser does not know, and a missing zone, still parse, with the
            // expected month falling back to January. A time without seconds must throw exactly
            // Exception, since Assert.Throws accepts no subclass.
            Assert.Equal(new DateTime(2024, 1, 10, 13, 55, 36), DateTimeFunctions.ParseApacheTime("10/Okt/2024:13:55:36"));
            Assert.Throws<Exception>(() => DateTimeFunctions.ParseApacheTime("10/Oct/2024:13:55 -0700"));
        }

        /// <summary>
        /// Matching ignores case, a * at either end stands for any text, a pattern without * must
        /// equal the whole string, and | separates alternatives, any one of which may match.
        /// </summary>
        [Theory]
        [InlineData("/index.aspx", "*.ASPX", true)]
        [InlineData("/index.aspx", "*.php", false)]
        [InlineData("x", "*longer", false)]
        [InlineData("/Shop/list", "/shop*", true)]
        [InlineData("/shop", "/shopping*", false)]
        [InlineData("Mozilla Googlebot/2.1", "*googlebot*", true)]
        [InlineData("Mozilla", "*bot*", false)]
        [InlineData("GET", "get", true)]
        [InlineData("GETS", "get", false)]
        [InlineData("/b.aspx", "/a.aspx|/b.aspx", true)]
        [InlineData("/c.aspx", "/a.aspx|*.php", false)]
        public void PatternsMatch(string expression, string pattern, bool matches)
        {
            Assert.Equal(matches, StringFunctions.MatchesExt(expression, pattern));
        }

        [Theory]
        [InlineData("a [10/Oct/2024:13:55:36 -0700] \"GET / HTTP/1.1\" 200", "a|10/Oct/2024:13:55:36 -0700|GET / HTTP/1.1|200")]
        [InlineData("\"say \\\"hi\\\" now\" x", "say \\\"hi\\\" now|x")]
        [InlineData("\"\" [] - x", "||-|x")]
        public void ApacheSplitKeepsBracketsAndQuotesTogether(string line, string parts)
        {
            // Bracketed and quoted fields stay one part each with their delimiters removed;
            // backslash-escaped quotes keep their backslashes, and an empty "" or [] gives an
            // empty part.
            Assert.Equal(parts.Split('|'), StringFunctions.ApacheSplit(line, ' '));
        }

        [Fact]
        public void ApacheSplitOldSplitsBracketsAndQuotes()
        {
            Assert.Equal(new[] { "a", "10/Oct/2024:13:55:36 -0700", "GET \\\"/\\\" HTTP/1.1", "200" },
                StringFunctions.ApacheSplitOld("a [10/Oct/2024:13:55:36 -0700] \"GET \\\"/\\\" HTTP/1.1\" 200", ' '));
        }
    }
}
