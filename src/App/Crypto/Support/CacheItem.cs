/*
 * Records one request on a CacheFile: path, cache, offset and length starting at -1, pending and
 * complete flags, and last error.
 */
using System;
using System.IO;

namespace App.Crypto.Support {
    class CacheItem  {
        public Exception LastError;
        public bool IsPending;
        public CacheFile Cache;
        public bool IsComplete;
        public string Path = "";
        public long Offset = -1;
        public long Length = -1;
        public string Description = "";

        public CacheItem(string a, CacheFile b) { Path = a; Cache = b; }
    }
}
