/*
 * Serializable typed list of RequestInfo over CollectionBase; each member forwards to the inner
 * List, so order follows Add and Insert, and Contains, IndexOf and Remove compare by reference
 * because RequestInfo keeps the default Equals.
 */
using System;
using System.Collections.Generic;

namespace LogViewLib
{
    [Serializable]
    public class Requests : System.Collections.CollectionBase
    {
        public RequestInfo this[int index]
        {
            get { return (RequestInfo)List[index]; }
            set { List[index] = value; }
        }

        public int Add(RequestInfo value)
        {
            return (List.Add(value));
        }

        public int IndexOf(RequestInfo value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, RequestInfo value)
        {
            List.Insert(index, value);
        }

        public void Remove(RequestInfo value)
        {
            List.Remove(value);
        }

        public bool Contains(RequestInfo value)
        {
            return (List.Contains(value));
        }
    }
}
