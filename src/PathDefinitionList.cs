/*
 * Typed list of PathDefinition over CollectionBase; each member forwards to the inner List, so
 * range checks and exceptions come from it. Contains, IndexOf and Remove compare by reference, as
 * PathDefinition keeps the default Equals.
 */
using System;
using System.Collections.Generic;

namespace LogViewLib
{
    public class PathDefinitionList : System.Collections.CollectionBase
    {
        public PathDefinition this[int index]
        {
            get { return (PathDefinition)List[index]; }
            set { List[index] = value; }
        }

        public int Add(PathDefinition value)
        {
            return (List.Add(value));
        }

        public int IndexOf(PathDefinition value)
        {
            return (List.IndexOf(value));
        }

        public void Insert(int index, PathDefinition value)
        {
            List.Insert(index, value);
        }

        public void Remove(PathDefinition value)
        {
            List.Remove(value);
        }

        public bool Contains(PathDefinition value)
        {
            return (List.Contains(value));
        }
    }
}
