/*
 * Identifies a session by IP address, user agent and cookie with value equality, so it can key
 * hash tables; Sessions is a typed CollectionBase list of SessionInfo.
 */
using System;
using System.Collections.Generic;

namespace LogViewLib
{
    public class SessionKey
    {
        public string IPAddress;

        public string UserAgent;

        public string Cookie;

        public SessionKey()
        {
        }

        public SessionKey(string ipAddress, string userAgent, string cookie)
        {
            IPAddress = ipAddress;
            UserAgent = userAgent;
            Cookie = cookie;
        }

        public override int GetHashCode()
        {
            // Hashes only the address, which stays consistent with Equals because equal keys have
            // equal addresses; keys sharing an address share a hash, and a null IPAddress throws
            // here.
            return IPAddress.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // An object of another type makes this cast throw; a null argument passes the cast and
            // then throws on key.IPAddress.
            SessionKey key = (SessionKey)obj;
            // String == compares by value, so two null cookies count as equal.
            return IPAddress == key.IPAddress && UserAgent == key.UserAgent && Cookie == key.Cookie;
        }

        public override string ToString()
        {
            // e.g. address "a", agent "b" and no cookie give "a:b:NULL".
            return IPAddress + ":" + UserAgent + ":" + (Cookie == null ? "NULL" : Cookie);
        }
    }

    /// <summary>
    /// Members forward to CollectionBase's inner List; lookups by SessionInfo compare references.
    /// </summary>
    [Serializable]
    public class Sessions : System.Collections.CollectionBase
    {
        public SessionInfo this[int index]
        {
            get { return (SessionInfo)List[index]; }
            set { List[index] = value; }
        }

        public int Add(SessionInfo value)
        {
            return (List.Add(value));
        }

        public int IndexOf(SessionInfo value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, SessionInfo value)
        {
            List.Insert(index, value);
        }

        public void Remove(SessionInfo value)
        {
            List.Remove(value);
        }

        public bool Contains(SessionInfo value)
        {
            return (List.Contains(value));
        }
    }
}
