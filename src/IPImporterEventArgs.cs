/*
 * Event data carrying an import progress value and an error message.
 */
using System;

namespace LogViewLib
{
    public class IPImporterEventArgs : EventArgs
    {
        public int Progress { get; set; }

        public string Error { get; set; }
    }
}
