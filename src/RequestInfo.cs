/*
 * One parsed log request, serializable: the logged fields such as time, client address, method,
 * URL, status, sizes and headers, flags for script and async requests, display values, and the raw
 * line it came from.
 */
using System;

namespace LogViewLib
{
    [Serializable]
    public class RequestInfo
    {
        public bool IsScript;

        public bool IsAsync;

        public DateTime Time;

        public string IPAddress;

        public string Username;

        public string Method;

        public string Url;

        public string QueryString;

        public string Status;

        public int Bytes;

        public int TimeTaken;

        public string UserAgent;

        public string Cookie;

        public string SessionID;

        public string Referer;

        public string Host;

        public string DisplayFlag;

        public string DisplayRefererFlag;

        public string DisplayText;

        public int DisplayCheckpoint;

        public string OriginalLine;
    }
}
