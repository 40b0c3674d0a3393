/*
 * Stores QPACK header entries in a single list indexed from 0. A static instance is filled once by
 * LoadStaticTable and then only read. A dynamic instance starts empty and grows through Insert,
 * which appends, so an entry's position equals the insert count at the time it was added and stays
 * fixed. Lookups scan from position 0 and return the lowest match. GetEntry rejects out-of-range
 * positions with the codec's DecompressionFailed error.
 */
using System;
namespace Certificates
{
    internal class QpackTable
    {
        /// <summary>
        /// Set by the constructor; only a non-dynamic table loads the fixed entries.
        /// </summary>
        private bool isDynamic = false;
        public long reservedSize;
        /// <summary>
        /// Incremented by Insert. QpackCodec compares it before and after processing encoder
        /// instructions to compute the Insert Count Increment, and uses it as the base when
        /// encoding.
        /// </summary>
        private long insertCount = 0L;
        /// <summary>
        /// Only recorded by SetCapacity and reported by GetCapacity; QpackCodec logs the old value
        /// when the peer changes it.
        /// </summary>
        private long capacity = 0L;
        /// <summary>
        /// Running total of name length + value length + 32 per inserted entry; inserting "a" with
        /// value "bc" adds 35.
        /// </summary>
        public long currentSize = 0L;
        /// <summary>
        /// Read by QpackCodec.DecodeHeaders when reconstructing the Required Insert Count.
        /// </summary>
        public long totalInserted = 0L;
        private Asn1Io.ChunkList entries = new Asn1Io.ChunkList();
        public QpackTable(bool isDynamic)
        {
            this.isDynamic = isDynamic;
            if (!this.isDynamic)
            {
                this.LoadStaticTable();
            }
        }
        public long GetCapacity()
        {
            return this.capacity;
        }
        public void SetCapacity(long capacity)
        {
            this.capacity = capacity;
        }
        public long GetInsertCount()
        {
            return this.insertCount;
        }
        /// <summary>
        /// Names are compared through ByteArrayHelper.AreEqual and values with string.Equals. The
        /// lowest position where both match is returned, or -1.
        /// </summary>
        public int FindExact(string name, string value)
        {
            for (int i = 0; i < this.entries.Count; i++)
            {
                HeaderField field = (HeaderField)this.entries[i];
                if (ByteArrayHelper.AreEqual(field.GetName(), name) && field.GetValue().Equals(value))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// A name-only search that returns the lowest matching position or -1. In the static table
        /// that is the first of several entries sharing the name; ":method" returns the CONNECT
        /// entry at 15.
        /// </summary>
        public int FindName(string name)
        {
            for (int i = 0; i < this.entries.Count; i++)
            {
                if (ByteArrayHelper.AreEqual(((HeaderField)this.entries[i]).GetName(), name))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Positions decoded from peer input reach here, so the range check turns a bad index into
        /// a DecompressionFailed error rather than a list exception.
        /// </summary>
        public HeaderField GetEntry(int index)
        {
            if (index < 0 || index >= this.entries.Count)
            {
                throw new CngException(QpackCodec.DecompressionFailed, "Invalid table index: " + index.ToString());
            }
            return (HeaderField)this.entries[index];
        }
        /// <summary>
        /// Returns false for every pair, so the insert branch in EncodeHeaders is never taken.
        /// </summary>
        public bool CanIndex(string name, string value)
        {
            return false;
        }
        /// <summary>
        /// Appends the entry, adds its 32-plus-lengths charge to currentSize, increments
        /// insertCount, and returns the new position Count - 1, which is 0 for the first insert
        /// into an empty table.
        /// </summary>
        public int Insert(string name, string value)
        {
            this.entries.Add(new HeaderField(name, value));
            this.currentSize += (long)(32 + name.Length + value.Length);
            this.insertCount += 1L;
            return this.entries.Count - 1;
        }
        /// <summary>
        /// Each entry's position in this list is the index that static references carry on the
        /// wire, e.g. 0 is :authority and 17 is :method GET. Entries must not be reordered or
        /// removed, and none may be inserted between existing ones.
        /// </summary>
        private void LoadStaticTable()
        {
            // A fresh list replaces the one the field initializer created, so the static entries
            // start at position 0.
            this.entries = new Asn1Io.ChunkList();
            this.entries.Add(new HeaderField(":authority", ""));
            this.entries.Add(new HeaderField(":path", "/"));
            this.entries.Add(new HeaderField("age", "0"));
            this.entries.Add(new HeaderField("content-disposition", ""));
            this.entries.Add(new HeaderField("content-length", "0"));
            this.entries.Add(new HeaderField("cookie", ""));
            this.entries.Add(new HeaderField("date", ""));
            this.entries.Add(new HeaderField("etag", ""));
            this.entries.Add(new HeaderField("if-modified-since", ""));
            this.entries.Add(new HeaderField("if-none-match", ""));
            this.entries.Add(new HeaderField("last-modified", ""));
            this.entries.Add(new HeaderField("link", ""));
            this.entries.Add(new HeaderField("location", ""));
            this.entries.Add(new HeaderField("referer", ""));
            this.entries.Add(new HeaderField("set-cookie", ""));
            this.entries.Add(new HeaderField(":method", "CONNECT"));
            this.entries.Add(new HeaderField(":method", "DELETE"));
            this.entries.Add(new HeaderField(":method", "GET"));
            this.entries.Add(new HeaderField(":method", "HEAD"));
            this.entries.Add(new HeaderField(":method", "OPTIONS"));
            this.entries.Add(new HeaderField(":method", "POST"));
            this.entries.Add(new HeaderField(":method", "PUT"));
            this.entries.Add(new HeaderField(":scheme", "http"));
            this.entries.Add(new HeaderField(":scheme", "https"));
            this.entries.Add(new HeaderField(":status", "103"));
            this.entries.Add(new HeaderField(":status", "200"));
            this.entries.Add(new HeaderField(":status", "304"));
            this.entries.Add(new HeaderField(":status", "404"));
            this.entries.Add(new HeaderField(":status", "503"));
            this.entries.Add(new HeaderField("accept", "*/*"));
            this.entries.Add(new HeaderField("accept", "application/dns-message"));
            this.entries.Add(new HeaderField("accept-encoding", "gzip, deflate, br"));
            this.entries.Add(new HeaderField("accept-ranges", "bytes"));
            this.entries.Add(new HeaderField("accept-control-allow-headers", "cache-control"));
            this.entries.Add(new HeaderField("accept-control-allow-headers", "content-type"));
            this.entries.Add(new HeaderField("accept-control-allow-origin", "*"));
            this.entries.Add(new HeaderField("cache-control", "max-age=0"));
            this.entries.Add(new HeaderField("cache-control", "max-age=2592000"));
            this.entries.Add(new HeaderField("cache-control", "max-age=604800"));
            this.entries.Add(new HeaderField("cache-control", "no-cache"));
            this.entries.Add(new HeaderField("cache-control", "no-store"));
            this.entries.Add(new HeaderField("cache-control", "public, max-age=31536000"));
            this.entries.Add(new HeaderField("content-encoding", "br"));
            this.entries.Add(new HeaderField("content-encoding", "gzip"));
            this.entries.Add(new HeaderField("content-type", "application/dns-message"));
            this.entries.Add(new HeaderField("content-type", "application/javascript"));
            this.entries.Add(new HeaderField("content-type", "application/json"));
            this.entries.Add(new HeaderField("content-type", "application/x-www-form-urlencoded"));
            this.entries.Add(new HeaderField("content-type", "image/gif"));
            this.entries.Add(new HeaderField("content-type", "image/jpeg"));
            this.entries.Add(new HeaderField("content-type", "image/png"));
            this.entries.Add(new HeaderField("content-type", "text/css"));
            this.entries.Add(new HeaderField("content-type", "text/html;charset=utf-8"));
            this.entries.Add(new HeaderField("content-type", "text/plain"));
            this.entries.Add(new HeaderField("content-type", "text/plain;charset=utf-8"));
            this.entries.Add(new HeaderField("range", "bytes=0-"));
            this.entries.Add(new HeaderField("strict-transport-security", "max-age=31536000"));
            this.entries.Add(new HeaderField("strict-transport-security", "max-age=31536000;includesubdomains"));
            this.entries.Add(new HeaderField("strict-transport-security", "max-age=31536000;includesubdomains;preload"));
            this.entries.Add(new HeaderField("vary", "accept-encoding"));
            this.entries.Add(new HeaderField("vary", "origin"));
            this.entries.Add(new HeaderField("x-content-type-options", "nosniff"));
            this.entries.Add(new HeaderField("x-xss-protection", "1; mode-block"));
            // More :status values follow the block above, so :status entries sit at positions 24
            // to 28 and again at 63 to 71.
            this.entries.Add(new HeaderField(":status", "100"));
            this.entries.Add(new HeaderField(":status", "204"));
            this.entries.Add(new HeaderField(":status", "206"));
            this.entries.Add(new HeaderField(":status", "302"));
            this.entries.Add(new HeaderField(":status", "400"));
            this.entries.Add(new HeaderField(":status", "403"));
            this.entries.Add(new HeaderField(":status", "421"));
            this.entries.Add(new HeaderField(":status", "425"));
            this.entries.Add(new HeaderField(":status", "500"));
            this.entries.Add(new HeaderField("accept-language", ""));
            this.entries.Add(new HeaderField("access-control-allow-credentials", "FALSE"));
            this.entries.Add(new HeaderField("access-control-allow-credentials", "TRUE"));
            this.entries.Add(new HeaderField("accept-control-allow-headers", "*"));
            this.entries.Add(new HeaderField("accept-control-allow-methods", "get"));
            this.entries.Add(new HeaderField("accept-control-allow-methods", "get, post, options"));
            this.entries.Add(new HeaderField("accept-control-allow-methods", "options"));
            this.entries.Add(new HeaderField("accept-control-expose-headers", "content-length"));
            this.entries.Add(new HeaderField("accept-control-request-headers", "content-type"));
            this.entries.Add(new HeaderField("access-control-request-method", "get"));
            this.entries.Add(new HeaderField("access-control-request-method", "post"));
            this.entries.Add(new HeaderField("alt-svc", "clear"));
            this.entries.Add(new HeaderField("authorization", ""));
            this.entries.Add(new HeaderField("content-security-policy", "script-src 'none';object-src 'none';base-uri 'none'"));
            this.entries.Add(new HeaderField("early-data", "1"));
            this.entries.Add(new HeaderField("expect-ct", ""));
            this.entries.Add(new HeaderField("forwarded", ""));
            this.entries.Add(new HeaderField("if-range", ""));
            this.entries.Add(new HeaderField("origin", ""));
            this.entries.Add(new HeaderField("purpose", "prefetch"));
            this.entries.Add(new HeaderField("server", ""));
            this.entries.Add(new HeaderField("timing-allow-origin", "*"));
            this.entries.Add(new HeaderField("upgrade-insecure-requests", "1"));
            this.entries.Add(new HeaderField("user-agent", ""));
            this.entries.Add(new HeaderField("x-forwarded-for", ""));
            this.entries.Add(new HeaderField("x-frame-options", "deny"));
            this.entries.Add(new HeaderField("x-frame-options", "sameorigin"));
        }
    }
}
