/*
 * Wraps NameObjectCollectionBase as a string-keyed collection that also keeps insertion order, so
 * entries can be read or removed either by key or by position. Each public member forwards to the
 * matching protected Base method. The dictionary-copying constructor sets IsReadOnly only after
 * every entry is added, because the base class refuses additions once it is read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections;

namespace LogViewLib
{
    public class NameObjectCollection : NameObjectCollectionBase
    {
        /// <summary>
        /// Shared buffer for the integer indexer; each read overwrites it, and because
        /// DictionaryEntry is a struct the caller receives a copy.
        /// </summary>
        DictionaryEntry _de;

        public NameObjectCollection()
        {
        }

        public NameObjectCollection(IDictionary d, bool bReadOnly)
        {
            // Every key in d must be a string or the cast throws; the enumeration order of d
            // becomes the index order here.
            foreach (DictionaryEntry e in d)
            {
                this.BaseAdd((string)e.Key, e.Value);
            }
            this.IsReadOnly = bReadOnly;
        }

        public DictionaryEntry this[int index]
        {
            get
            {
                _de.Key = this.BaseGetKey(index);
                _de.Value = this.BaseGet(index);
                return (_de);
            }
        }

        public object this[string key]
        {
            get { return (this.BaseGet(key)); }
            // BaseSet replaces the value of the first entry with this key, or adds a new entry
            // when the key is absent.
            set { this.BaseSet(key, value); }
        }

        public string[] AllKeys
        {
            get { return (this.BaseGetAllKeys()); }
        }

        public Array AllValues
        {
            get { return (this.BaseGetAllValues()); }
        }

        public string[] AllStringValues
        {
            // The array is built with String as its element type, so this is only usable when
            // every stored value is a string.
            get { return (string[])this.BaseGetAllValues(Type.GetType("System.String")); }
        }

        public bool HasKeys
        {
            get { return (this.BaseHasKeys()); }
        }

        public void Add(string key, object value)
        {
            this.BaseAdd(key, value);
        }

        public void Remove(string key)
        {
            this.BaseRemove(key);
        }

        public void Remove(int index)
        {
            this.BaseRemoveAt(index);
        }

        public void Clear()
        {
            this.BaseClear();
        }
    }
}
