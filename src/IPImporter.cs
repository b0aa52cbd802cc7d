/*
 * Loads IP ranges from a comma-separated file into IPRange records, reporting progress and
 * completion through events. Run pulls lines through ReadCsvLine, which splits on commas outside
 * quotes, strips enclosing quotes and advances BytesRead. Rows whose first two fields pass
 * AddrConv.IsNumeric become ranges; other rows are skipped. On cancellation or an exception,
 * IPRanges is set to null and Finished carries an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace LogViewLib
{
    public class IPImporter
    {
        public string Filename { get; private set; }
        public List<IPRange> IPRanges { get; private set; }
        /// <summary>
        /// Tested after each line is read; when set, Run stops and reports cancellation.
        /// </summary>
        public bool Cancel { get; set; }
        public long TotalBytes { get; private set; }
        public long BytesRead { get; private set; }
        public event EventHandler<IPImporterEventArgs> Progress;
        public event EventHandler<IPImporterEventArgs> Finished;

        public void Run()
        {
            StreamReader sr = null;
            try
            {
                IPRanges = new List<IPRange>();
                FileInfo fi = new FileInfo(Filename);
                TotalBytes = fi.Length;
                BytesRead = 0;

                sr = new StreamReader(Filename, System.Text.Encoding.Default);

                string[] values;
                int i = 0;
                while ((values = ReadCsvLine(sr)) != null && !Cancel)
                {
                    if (AddrConv.IsNumeric(values[0]) && AddrConv.IsNumeric(values[1]))
                    {
                        var range = new IPRange();
                        range.IPStart = AddrConv.StringToUInt(values[0].Trim());
                        range.IPEnd = AddrConv.StringToUInt(values[1].Trim());
                        range.Country = values[2].Trim().ToUpper();
                        IPRanges.Add(range);
                        ++i;

                        // Fires every 200 accepted rows; e.g. 5000 of 20000 bytes read reports 25.
                        if (i % 200 == 0)
                            Progress?.Invoke(this, new IPImporterEventArgs() { Progress = (int)(((double)BytesRead / TotalBytes) * 100) });
                    }
                }

                sr.Close();

                if (Cancel)
                {
                    // Partial results are dropped, so an error in Finished comes with null
                    // IPRanges.
                    IPRanges = null;
                    Finished?.Invoke(this, new IPImporterEventArgs() { Error = "Operation cancelled." });
                }
                else
                    Finished?.Invoke(this, new IPImporterEventArgs());
            }
            catch (Exception ex)
            {
                if (sr != null)
                    sr.Close();
                IPRanges = null;
                Finished?.Invoke(this, new IPImporterEventArgs() { Error = ex.Message });
            }
        }

        public IPImporter(string filename)
        {
            Filename = filename;
        }

        private string[] ReadCsvLine(TextReader reader)
        {
            string line;
            List<string> resultItems = new List<string>();

            if ((line = reader.ReadLine()) != null)
            {
                // Two is added for the line break ReadLine strips, so with character counts this
                // only approximates the file position.
                BytesRead += line.Length + 2;

                bool inQuote = false, escape = false;
                int index = 0;
                for (int i = 0; i < line.Length; i++)
                {
                    // A backslash makes the next character literal, so an escaped quote does not
                    // toggle quoting.
                    if (line[i] == '\\' && !escape)
                    {
                        escape = true;
                        continue;
                    }

                    if (line[i] == '"' && !escape)
                        inQuote = !inQuote;

                    // Only commas outside quotes split; e.g. 1,2,"A,B" yields three fields, the
                    // last A,B.
                    if (!inQuote && line[i] == ',')
                    {
                        resultItems.Add(CleanStr(line.Substring(index, i - index)));
                        index = i + 1;
                    }
                    
                    escape = false;
                }

                // The text after the last comma is the final field, so an empty line yields one
                // empty field.
                resultItems.Add(CleanStr(line.Substring(index)));

                return resultItems.ToArray();
            }
            
            return null;
        }

        /// <summary>
        /// Returns at most length characters, or empty for null.
        /// </summary>
        static string TruncateString(string s, int length)
        {
            if (s == null)
                return string.Empty;

            if (s.Length > length)
                return s.Substring(0, length);
            else
                return s;
        }

        /// <summary>
        /// Removes one enclosing quote pair; a single quote character is returned as is.
        /// </summary>
        static string CleanStr(string s)
        {
            if (s.Length > 1 && s[0] == '"' && s[s.Length - 1] == '"')
                return s.Substring(1, s.Length - 2);

            return s;
        }
    }
}
