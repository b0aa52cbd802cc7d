/*
 * Reads one log file named on the command line in the format named by the second argument, then
 * prints a line for each session and a totals line. The analyzer is driven in the order Open, Read
 * until Eof, Close before GetSessions is called, and Counter then works on those sessions with the
 * same settings.
 */
using System;
using LogViewLib;

namespace AnalyzeLog
{
    /// <summary>
    /// Analyzes one log file with the default settings and prints its sessions and totals.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            LogFileFormat format;
            // The format name is parsed ignoring case, so iis and IIS both work; a wrong argument
            // count or an unknown name exits with code 1.
            if (args.Length != 2 || !Enum.TryParse(args[1], true, out format))
            {
                Console.Error.WriteLine("usage: AnalyzeLog <logfile> <IIS|IISAdvanced|W3C|Apache|NCSA>");
                return 1;
            }

            AnalyzerSettings settings = new AnalyzerSettings();
            // Format is assigned after the defaults are filled in, so the defaults cannot replace
            // the format chosen on the command line.
            settings.SetDefaultValues();
            settings.Format = format;
            LogFileAnalyzer analyzer = new LogFileAnalyzer(settings);
            analyzer.Open(args[0]);
            while (!analyzer.Eof)
                analyzer.Read();
            analyzer.Close();

            Sessions sessions = analyzer.GetSessions();
            foreach (SessionInfo s in sessions)
                Console.WriteLine("{0,-15} {1:yyyy-MM-dd HH:mm:ss}  hits {2,3}  pages {3,3}  entry {4}  agent {5}",
                    s.HostName, s.StartTime, s.Hits, s.Pages, s.EntryScript, s.UserAgent);

            Counter counter = new Counter(settings);
            counter.Count(sessions, true);
            Console.WriteLine("{0} sessions ({1} with pages), {2} hits, {3} pages, {4} async requests, {5} bad lines",
                counter.Totals.TotalSessions, counter.Totals.TotalPageSessions, counter.Totals.TotalHits,
                counter.Totals.TotalPages, counter.Totals.TotalAsyncRequests, analyzer.Errors);
            return 0;
        }
    }
}
