/*
 * Presents a count held by a CbfsFileSystem as a non-generic IList: Count reads FileSystem.Tag(),
 * while Add, Insert, RemoveAt and Clear only change that number. The indexer builds a new oot for
 * the file system and index on each read and ignores writes.
 */
using System;
using System.Collections;
namespace CbfsConnect
{
    internal class FileCache : IList, ICollection, IEnumerable
    {
        // IList properties
        public bool IsReadOnly { get { return false; } }
        public bool IsFixedSize { get { return false; } }
        [System.Runtime.CompilerServices.IndexerName("X")]
        public object this[int x] { get { return new oot(FileSystem, x); } set { } }
        CbfsFileSystem FileSystem { get; set; }
        // IList functions
        public int Add(object o) { int i = FileSystem.Tag(); FileSystem.Tag(i + 1); return i; }
        public void Clear() { FileSystem.Tag(0); }
        public bool Contains(object o) { throw new CbfsException(702, "Not implemented."); }
        public int IndexOf(object o) { throw new CbfsException(702, "Not implemented."); }
        /// <summary>
        /// Any i from 0 up to and including the current count raises the count by one; other values
        /// leave it unchanged.
        /// </summary>
        public void Insert(int i, object o) { int n = FileSystem.Tag() + 1; if (i < 0 || i >= n) return; FileSystem.Tag(n); }
        public void Remove(object a) { throw new CbfsException(702, "Not implemented."); }
        public void RemoveAt(int i) { int n = FileSystem.Tag(); if (i < 0 || i >= n) return; FileSystem.Tag(n - 1); }
        // ICollection properties
        public int Count { get { return FileSystem.Tag(); } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { throw new CbfsException(702, "Not implemented."); } }
        // ICollection functions
        public void CopyTo(Array o, int i) { throw new CbfsException(702, "Not implemented."); }
        // IEnumerable functions
        public IEnumerator GetEnumerator() { return new oNQ(this); }
        internal static byte[] SharedData;
        internal FileCache(CbfsFileSystem a) { FileSystem = a; }
    }
}
