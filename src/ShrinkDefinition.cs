/*
 * Data-contract settings for shrinking log files: which columns to keep, whether to reduce cookies
 * to listed names, and whether to exclude listed URIs.
 */
using System.Runtime.Serialization;

namespace LogViewLib
{
    [DataContract]
    public class ShrinkDefinition
    {
        [DataMember]
        public string[] Columns;

        [DataMember]
        public bool ShrinkCookies;

        [DataMember]
        public string[] Cookies;

        [DataMember]
        public bool ExcludeUris;

        [DataMember]
        public string[] Excludes;

        /// <summary>
        /// Sets columns, cookie shrinking and the cookie list; ExcludeUris and Excludes keep their
        /// current values.
        /// </summary>
        public void SetDefaultValues()
        {
            Columns = new string[] { "date", "time", "c-ip", "cs-method", "cs-uri-stem", "cs-uri-query",
                "sc-status", "cs-host", "cs(User-Agent)", "cs(Cookie)", "cs(Referer)", "cs(Host)" };
            ShrinkCookies = true;
            Cookies = new string[] { "_ga=", "ASP.NET_SessionId=" };
        }
    }
}
