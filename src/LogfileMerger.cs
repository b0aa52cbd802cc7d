/*
 * Merges several space-separated log files, each with "#Fields:" headers, into one file ordered by
 * time. One LogfileReader per source holds that file's current parsed line. Run repeatedly picks
 * the reader with the earliest CurrentTime, writes that line, then advances only that reader. It
 * writes only columns common to all files, optionally narrowed by the ShrinkDefinition, and the
 * ShrinkDefinition can also drop URIs and trim cookies. Progress fires every 10000 merged lines,
 * and Finished fires once at the end, whether Run completes, is cancelled or fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace LogViewLib
{
    /// <summary>
    /// Progress carries a percentage for Progress events, and Message carries the summary text for
    /// Finished.
    /// </summary>
    public class MergeEventArgs : EventArgs
    {
        public int Progress { get; set; }
        public string Message { get; set; }
    }

    public class LogfileMerger
    {
        #region Private data members

        List<string> sourceFiles;
        string targetFile;
        /// <summary>
        /// Sum of all source file lengths, the denominator of the progress percentage.
        /// </summary>
        long totalBytes;
        /// <summary>
        /// When null, every common column is written and no URI or cookie filtering takes place.
        /// </summary>
        ShrinkDefinition shrink;
        /// <summary>
        /// Passed to each reader to choose the line splitter; on output it also turns spaces inside
        /// a field into '+' and a lone "?" into "-".
        /// </summary>
        bool advanced;

        #endregion

        #region Events

        /// <summary>
        /// Both events are raised on the thread that calls Run.
        /// </summary>
        public event EventHandler<MergeEventArgs> Finished;
        public event EventHandler<MergeEventArgs> Progress;

        #endregion

        #region Public properties

        /// <summary>
        /// Polled once per merged line, so setting it from another thread stops the merge after the
        /// current line and makes Finished report cancellation.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// Holds the full exception text only after a failed Run; Finished receives just the
        /// exception message.
        /// </summary>
        public string ErrorMessage { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the settings; no file is touched until Run.
        /// </summary>
        public LogfileMerger(List<string> sourceFiles, string targetFile, ShrinkDefinition shrink, bool advanced)
        {
            this.sourceFiles = sourceFiles;
            this.targetFile = targetFile;
            this.shrink = shrink;
            this.advanced = advanced;
        }

        #endregion

        #region Public methods

        public void Run()
        {
            List<LogfileReader> readers = new List<LogfileReader>();
            StreamWriter writer = null;
            try
            {
                // Determine total size
                foreach (string filename in sourceFiles)
                {
                    // A missing file throws here, before any reader is opened, and ends up in the
                    // catch below.
                    FileInfo fi = new FileInfo(filename);
                    totalBytes += fi.Length;
                }

                // Open source files
                foreach (string filename in sourceFiles)
                {
                    // Each reader reads ahead to its first data line, so a reader that is not
                    // Reading below had no data line at all.
                    LogfileReader reader = new LogfileReader(filename, advanced);
                    readers.Add(reader);
                }

                // Determine columns (intersection)
                foreach (LogfileReader reader in readers)
                    if (!reader.Reading)
                        throw new ApplicationException("Invalid data in " + reader.Filename);

                // The intersection keeps the first file's column order. For example, "date time
                // c-ip cs-uri-stem" against a file lacking c-ip gives "date time cs-uri-stem".
                // Each loop iterates over a copy because Remove changes the list.
                var columns = new List<string>(readers[0].Columns);
                for (int i = 1; i < readers.Count; i++)
                {
                    foreach (string col in new List<string>(columns))
                        if (!readers[i].Columns.Contains(col))
                            columns.Remove(col);
                }

                // The shrink list can only narrow the columns further and never reorders them.
                if (shrink != null)
                {
                    foreach (string col in new List<string>(columns))
                        if (!shrink.Columns.Contains(col))
                            columns.Remove(col);
                }

                // Get default date
                DateTime defaultDate = readers[0].DefaultDate;
                // The earliest default date goes into the #Date header; a file without a #Date or
                // #Start-Date line keeps DateTime.MinValue and so wins.
                for (int i = 1; i < readers.Count; i++)
                    if (readers[i].DefaultDate < defaultDate)
                        defaultDate = readers[i].DefaultDate;

                // Create writer
                writer = new StreamWriter(targetFile, false, Encoding.Default);

                // Write header
                writer.WriteLine("#Software: Telbera Logfile Merger");
                writer.WriteLine("#Version: 1.0");
                writer.WriteLine("#Date: {0:yyyy-MM-dd} 00:00:00", defaultDate);
                // The field names are separated by single spaces, the same separator the data rows
                // use.
                writer.Write("#Fields:");
                foreach (string col in columns)
                {
                    writer.Write(" " + col);
                }
                writer.WriteLine();

                // Do merge
                int readLines = 0;
                int readErrors = 0;
                int writtenLines = 0;

                // A k-way merge; each pass emits exactly one line from one reader.
                while (true)
                {
                    if (Cancel)
                    {
                        foreach (LogfileReader reader in readers)
                            reader.Cancel();
                        break;
                    }

                    // Because the comparison is strict, ties go to the lowest reader index: with
                    // times 10:00:05, 10:00:03 and 10:00:03, index 1 is chosen.
                    DateTime current = DateTime.MaxValue;
                    int index = -1;
                    for (int i = 0; i < readers.Count; i++)
                        if (readers[i].Reading && readers[i].CurrentTime < current)
                        {
                            current = readers[i].CurrentTime;
                            index = i;
                        }

                    // No reader is left with a pending line, so all sources are exhausted.
                    if (index == -1)
                        break;

                    LogfileReader read = readers[index];

                    bool output = true;
                    // The indexer returns "-" when a file has no cs-uri-stem column, and that
                    // value is then tested against the patterns. Excluded lines are still counted
                    // as read.
                    if (shrink != null && shrink.ExcludeUris && shrink.Excludes != null)
                        if (IsExcluded(read["cs-uri-stem"]))
                            output = false;

                    if (output)
                    {
                        for (int i = 0; i < columns.Count; i++)
                        {
                            if (i > 0)
                                writer.Write(" ");

                            // Only the cs(Cookie) column is filtered, and only when cookie
                            // shrinking is enabled with a cookie list.
                            if (shrink == null || !shrink.ShrinkCookies || shrink.Cookies == null
                                              || columns[i] != "cs(Cookie)")
                            {
                                string s = read[columns[i]];
                                // Advanced splitting can yield fields containing spaces, which
                                // would shift every following column in the space-separated
                                // output.
                                if (advanced)
                                    if (s.Contains(' '))
                                        s = s.Replace(' ', '+');
                                if (advanced && s == "?")
                                    s = "-";

                                writer.Write(s);
                            }
                            else
                            {
                                writer.Write(FilterCookies(read[columns[i]]));
                            }
                        }
                        writer.WriteLine();
                        writtenLines++;
                    }

                    // The reader is advanced only after its line is written. Malformed lines are
                    // skipped and counted in readErrors, and at end of file the reader stops
                    // Reading.
                    read.ReadNext(ref readErrors);
                    readLines++;

                    // BytesRead counts characters plus two per line, so the percentage is an
                    // estimate: 50 MB read of 200 MB gives 25.
                    if (readLines % 10000 == 0)
                        if (Progress != null)
                        {
                            long totalReadBytes = 0;
                            foreach (LogfileReader reader in readers)
                                totalReadBytes += reader.BytesRead;
                            Progress(this, new MergeEventArgs { Progress = (int)(totalReadBytes / (double)totalBytes * 100) });
                        }
                }

                // Closing before Finished ensures the output is complete when the handler runs.
                writer.Close();

                string message;
                if (Cancel)
                    message = "Merging cancelled.";
                else
                    message = "Merging complete. " + writtenLines.ToString() + " lines written, "
                        + readErrors.ToString() + " errors.";

                if (Finished != null)
                    Finished(this, new MergeEventArgs { Message = message });
            }
            catch (Exception ex)
            {
                // Cancel closes every reader that still has a pending line. The writer is closed
                // in its own try so a second failure cannot prevent Finished.
                ErrorMessage = ex.ToString();
                // Release the files, so that the caller can remove or retry them.
                foreach (LogfileReader reader in readers)
                    reader.Cancel();
                try
                {
                    if (writer != null)
                        writer.Close();
                }
                catch
                {
                }
                if (Finished != null)
                    Finished(this, new MergeEventArgs { Message = "An error occured: " + ex.Message });
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Splits the cookie field on ';' and keeps cookies whose text starts, case-insensitively,
        /// with any configured cookie name. Every cookie after the first skips one leading
        /// character, the '+' that stands for the space after ';'. With names {"A","B"},
        /// "A=1;+SID=9;+B=2" becomes "A=1;+B=2".
        /// </summary>
        string FilterCookies(string str)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            string[] cookies = str.Split(';');
            int start = 0;
            for (int i = 0; i < cookies.Length; i++)
            {
                if (i > 0)
                    start = 1;
                for (int j = 0; j < shrink.Cookies.Length; j++)
                {
                    if (cookies[i] != "-" && cookies[i].Length > 0 &&
                        String.Compare(cookies[i], start, shrink.Cookies[j], 0,
                                       shrink.Cookies[j].Length, true) == 0)
                    {
                        if (first)
                            first = false;
                        else
                            sb.Append(";+");

                        sb.Append(cookies[i].Substring(start));
                    }
                }
            }
            // IIS logs write an empty field as "-"; an empty string would split the line.
            return first ? "-" : sb.ToString();
        }

        /// <summary>
        /// Returns true as soon as any exclusion pattern matches; patterns support a leading and/or
        /// trailing '*'.
        /// </summary>
        bool IsExcluded(string uri)
        {
            for (int i = 0; i < shrink.Excludes.Length; i++)
            {
                if (StringFunctions.Matches(uri, shrink.Excludes[i]))
                    return true;
            }
            return false;
        }
        #endregion

        #region LogfileReader class

        /// <summary>
        /// Reads one log file and exposes its current data line through the indexer and
        /// CurrentTime. A null fields array means the file is exhausted and the stream is closed.
        /// Directive lines met mid-file update the date and column map.
        /// </summary>
        class LogfileReader
        {
            #region Private data members

            StreamReader reader;
            /// <summary>
            /// Maps a column name to its index in the split data line, which can differ from its
            /// index in Columns.
            /// </summary>
            Dictionary<string, int> colPos;
            int numberOfCols;
            string[] fields;
            DateTime lastTime = DateTime.MinValue;
            int outOfOrder;
            int lines;

            #endregion

            #region Properties

            /// <summary>
            /// Taken from the latest #Date or #Start-Date directive; used as the day when the file
            /// has no date column.
            /// </summary>
            public DateTime DefaultDate { get; private set; } = DateTime.MinValue;
            public long BytesRead { get; private set; }
            public DateTime CurrentTime { get; private set; } = DateTime.MinValue;
            public string Filename { get; private set; }
            public List<string> Columns { get; private set; }
            public bool Advanced { get; set; }

            #endregion

            #region Constructor

            /// <summary>
            /// Reads ahead to the first data line. If that fails, the stream is closed and the
            /// exception ends the whole merge rather than counting as a line error.
            /// </summary>
            public LogfileReader(string filename, bool advanced)
            {
                this.Filename = filename;
                this.Advanced = advanced;
                reader = new StreamReader(filename, Encoding.Default, false, 1000000);
                try
                {
                    ReadNext();
                }
                catch
                {
                    reader.Close();
                    throw;
                }
            }
            #endregion

            #region Indexer

            /// <summary>
            /// Absent columns read as "-", the log convention for an empty field.
            /// </summary>
            public string this[string col]
            {
                get
                {
                    if (colPos.ContainsKey(col))
                        return fields[colPos[col]];
                    else
                        return "-";
                }
            }
            #endregion

            #region Public methods

            /// <summary>
            /// Retries until a line parses or the file ends, counting one error per exception. The
            /// bad line has already been consumed, so each retry moves forward.
            /// </summary>
            public bool ReadNext(ref int errors)
            {
                while (true)
                {
                    try
                    {
                        return ReadNext();
                    }
                    catch
                    {
                        errors++;
                    }
                }
            }

            /// <summary>
            /// Skips blank lines and directives until a data line follows a #Fields directive, then
            /// parses that line's timestamp.
            /// </summary>
            public bool ReadNext()
            {
                string line;
                string[] parts;
                while (true)
                {
                    if ((line = reader.ReadLine()) == null)
                    {
                        fields = null;
                        reader.Close();
                        return false;
                    }

                    lines++;
                    // Assumes a two-character line ending and one byte per character.
                    BytesRead += line.Length + 2;
                    if (line.Length == 0)
                        continue;
                    if (Advanced)
                        parts = LogFileAnalyzer.AdvancedSplit(line);
                    else
                        parts = line.Split(' ');

                    // Directives start with '#'; only the date and field directives are used.
                    if (parts[0][0] == '#')
                    {
                        if (parts[0] == "#Date:" || parts[0] == "#Start-Date:")
                            DefaultDate = ParseDate(parts[1]);
                        else if (parts[0] == "#Fields:")
                        {
                            colPos = new Dictionary<string, int>();
                            Columns = new List<string>();
                            int offset = 0;
                            for (int i = 1; i < parts.Length; i++)
                            {
                                // These two names each occupy two tokens in a data line and are
                                // skipped. For "#Fields: date BeginRequest-UTC time", date maps to
                                // index 0, time to index 3, and four tokens are expected.
                                if (parts[i] == "BeginRequest-UTC" || parts[i] == "EndRequest-UTC")
                                    offset++;
                                else
                                {
                                    Columns.Add(parts[i]);
                                    colPos.Add(parts[i], i - 1 + offset);
                                }
                            }
                            numberOfCols = parts.Length - 1 + offset;
                        }
                    }
                    else if (colPos != null)
                        break;
                }

                // The exception is counted as an error by ReadNext(ref) and that line is skipped.
                if (parts.Length != numberOfCols)
                    throw new ApplicationException("Uncorrect number of fields");

                fields = parts;
                lastTime = CurrentTime;
                // The file must have a "time" column; otherwise the lookup throws.
                if (colPos.ContainsKey("date"))
                    CurrentTime = ParseDate(fields[colPos["date"]]) + ParseTime(fields[colPos["time"]]);
                else
                    CurrentTime = DefaultDate + ParseTime(fields[colPos["time"]]);
                return true;
            }

            /// <summary>
            /// After the end of the file, fields is null and the stream is already closed.
            /// </summary>
            public void Cancel()
            {
                if (fields != null)
                    reader.Close();
            }

            public bool Reading
            {
                get
                {
                    return fields != null;
                }
            }
            #endregion

            #region Public static methods

            /// <summary>
            /// Reads fixed positions of a yyyy-MM-dd token; any time part after it is ignored.
            /// </summary>
            public static DateTime ParseDate(string s)
            {
                return new DateTime(Int32.Parse(s.Substring(0, 4)), Int32.Parse(s.Substring(5, 2)),
                                    Int32.Parse(s.Substring(8, 2)));
            }

            /// <summary>
            /// A 12-character value is read as hh:mm:ss.fff, so "13:45:07.250" gives 13 h 45 m 7 s
            /// 250 ms. Any other length reads only hh:mm:ss from the first eight characters.
            /// </summary>
            public static TimeSpan ParseTime(string s)
            {
                if (s.Length != 12)
                    return new TimeSpan(Int32.Parse(s.Substring(0, 2)), Int32.Parse(s.Substring(3, 2)),
                                    Int32.Parse(s.Substring(6, 2)));
                else
                    return new TimeSpan(0, Int32.Parse(s.Substring(0, 2)), Int32.Parse(s.Substring(3, 2)),
                                    Int32.Parse(s.Substring(6, 2)), Int32.Parse(s.Substring(9, 3)));
            }
            #endregion
        }
        #endregion
    }
}
