/*
 * Serializable record of one session: its key, file position span, time span, hit counters by
 * kind, client details, flag and path arrays, and page tracking. Fields marked XmlIgnore are left
 * out of XML serialization. Request positions are gathered in the internal ArrayList and moved
 * into the saved Positions array by CopyPositions.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;

namespace LogViewLib
{
    [Serializable]
    public class SessionInfo
    {
        public SessionKey Key;

        public long StartPos;

        public long EndPos;

        public DateTime StartTime;

        public DateTime EndTime;

        public int Hits;

        public int Scripts;
        
        public int AsyncRequests;

        public int Pages;

        public int Redirects;

        public int ClientErrors;

        public int ServerErrors;

        public uint IPAddress;

        public string Country;

        public string HostName;

        public string UserAgent;

        public string Referer;

        public string EntryScript;

        public string LastScript;

        public string LastCookie;

        public int[] Flags;

        public int[] Paths;

        [XmlIgnore]
        public NameObjectCollection[] IDs;

        public long DateDefPos;

        public long FieldDefPos;

        [XmlIgnore]
        public bool Active;

        [XmlIgnore]
        public int Row;

        [XmlIgnore]
        public int StartSecond;

        [XmlIgnore]
        public int EndSecond;

        public long[] Positions;    // Saved to XML file

        internal ArrayList positions;

        public PageInfo LastPage;

        public DateTime LastTime;

        public DateTime RemoveDelayed;

        /// <summary>
        /// Does nothing when positions is null, so a second call keeps the array from the first;
        /// every element must be a boxed long for CopyTo into long[] to succeed, and clearing the
        /// list afterwards marks the move as done.
        /// </summary>
        internal void CopyPositions()
        {
            if (positions != null)
            {
                Positions = new long[positions.Count];
                positions.CopyTo(Positions);
                positions = null;
            }
        }
    }
}
