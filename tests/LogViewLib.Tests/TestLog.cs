using System.IO;
using LogViewLib;

namespace LogViewLib.Tests
{
    /// <summary>
    /// Writes small logs into a temporary folder (CRLF line ends, as IIS writes them) and runs
    /// them through LogFileAnalyzer the way a caller does: Open, Read until Eof, Close.
    /// </summary>
    static class TestLog
    {
        public const string IISFields = "#Fields: date time c-ip cs-method cs-uri-stem cs-uri-query sc-status cs(User-Agent) cs(Cookie) cs(Referer)";

        public static string Write(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".log");
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
            return path;
        }

        public static AnalyzerSettings Settings(LogFileFormat format = LogFileFormat.IIS)
        {
            AnalyzerSettings settings = new AnalyzerSettings();
            settings.SetDefaultValues();
            settings.Format = format;
            return settings;
        }

        public static void Run(LogFileAnalyzer analyzer, string file, bool firstFile = true)
        {
            analyzer.Open(file, firstFile);
            while (!analyzer.Eof)
                analyzer.Read();
            analyzer.Close();
        }

        public static LogFileAnalyzer Analyze(AnalyzerSettings settings, params string[] lines)
        {
            LogFileAnalyzer analyzer = new LogFileAnalyzer(settings);
            Run(analyzer, Write(lines));
            return analyzer;
        }

        /// <summary>An IIS line of the IISFields columns on 2024-03-01.</summary>
        public static string IIS(string time, string ip, string url, string query = "-", string status = "200",
            string agent = "Mozilla/5.0", string cookie = "-", string referer = "-", string method = "GET")
        {
            return string.Join(" ", "2024-03-01", time, ip, method, url, query, status, agent, cookie, referer);
        }
    }
}
