/*
 * Keeps a header table in one list. Position 0 is an empty placeholder, positions 1 to 61 are
 * fixed entries loaded by Reset, and later entries are inserted at position 62. As a result the
 * newest added entry sits right after the fixed block and the oldest sits at the end. The size
 * field counts only added entries, charging each its name length plus value length plus 32, and
 * Evict trims from the end until that total fits a limit. Lookups scan from position 1, so fixed
 * entries are found before added ones and the placeholder is never returned.
 */
using System;
using System.Collections.Generic;
namespace Certificates
{
    internal class HeaderTable
    {
        /// <summary>
        /// This is the count of fixed entries including the placeholder at position 0, and it is
        /// also the position at which Add inserts.
        /// </summary>
        public const int StaticTableLength = 62;
        /// <summary>
        /// Sum over added entries of name length + value length + 32; fixed entries contribute
        /// nothing.
        /// </summary>
        private int size;
        private Asn1Io.ChunkList entries;
        /// <summary>
        /// The constructor calls Reset to fill the list, so a new table can be used for lookups
        /// immediately.
        /// </summary>
        internal HeaderTable()
        {
            this.entries = new Asn1Io.ChunkList();
            this.Reset();
        }
        public int GetSize()
        {
            return this.size;
        }
        /// <summary>
        /// Drops every added entry and rebuilds the fixed block, so indices 0 to 61 hold the same
        /// fields after each call and size returns to 0.
        /// </summary>
        public void Reset()
        {
            this.size = 0;
            this.entries.Clear();
            this.entries.Add(new HeaderField("", ""));
            this.entries.Add(new HeaderField(":authority", ""));
            this.entries.Add(new HeaderField(":method", "GET"));
            this.entries.Add(new HeaderField(":method", "POST"));
            this.entries.Add(new HeaderField(":path", "/"));
            this.entries.Add(new HeaderField(":path", "/index.html"));
            this.entries.Add(new HeaderField(":scheme", "http"));
            this.entries.Add(new HeaderField(":scheme", "https"));
            this.entries.Add(new HeaderField(":status", "200"));
            this.entries.Add(new HeaderField(":status", "204"));
            this.entries.Add(new HeaderField(":status", "206"));
            this.entries.Add(new HeaderField(":status", "304"));
            this.entries.Add(new HeaderField(":status", "400"));
            this.entries.Add(new HeaderField(":status", "404"));
            this.entries.Add(new HeaderField(":status", "500"));
            this.entries.Add(new HeaderField("accept-charset", ""));
            this.entries.Add(new HeaderField("accept-encoding", "gzip, deflate"));
            this.entries.Add(new HeaderField("accept-language", ""));
            this.entries.Add(new HeaderField("accept-ranges", ""));
            this.entries.Add(new HeaderField("accept", ""));
            this.entries.Add(new HeaderField("access-control-allow-origin", ""));
            this.entries.Add(new HeaderField("age", ""));
            this.entries.Add(new HeaderField("allow", ""));
            this.entries.Add(new HeaderField("authorization", ""));
            this.entries.Add(new HeaderField("cache-control", ""));
            this.entries.Add(new HeaderField("content-disposition", ""));
            this.entries.Add(new HeaderField("content-encoding", ""));
            this.entries.Add(new HeaderField("content-language", ""));
            this.entries.Add(new HeaderField("content-length", ""));
            this.entries.Add(new HeaderField("content-location", ""));
            this.entries.Add(new HeaderField("content-range", ""));
            this.entries.Add(new HeaderField("content-type", ""));
            this.entries.Add(new HeaderField("cookie", ""));
            this.entries.Add(new HeaderField("date", ""));
            this.entries.Add(new HeaderField("etag", ""));
            this.entries.Add(new HeaderField("expect", ""));
            this.entries.Add(new HeaderField("expires", ""));
            this.entries.Add(new HeaderField("from", ""));
            this.entries.Add(new HeaderField("host", ""));
            this.entries.Add(new HeaderField("if-match", ""));
            this.entries.Add(new HeaderField("if-modified-since", ""));
            this.entries.Add(new HeaderField("if-none-match", ""));
            this.entries.Add(new HeaderField("if-range", ""));
            this.entries.Add(new HeaderField("if-unmodified-since", ""));
            this.entries.Add(new HeaderField("last-modified", ""));
            this.entries.Add(new HeaderField("link", ""));
            this.entries.Add(new HeaderField("location", ""));
            this.entries.Add(new HeaderField("max-forwards", ""));
            this.entries.Add(new HeaderField("proxy-authenticate", ""));
            this.entries.Add(new HeaderField("proxy-authorization", ""));
            this.entries.Add(new HeaderField("range", ""));
            this.entries.Add(new HeaderField("referer", ""));
            this.entries.Add(new HeaderField("refresh", ""));
            this.entries.Add(new HeaderField("retry-after", ""));
            this.entries.Add(new HeaderField("server", ""));
            this.entries.Add(new HeaderField("set-cookie", ""));
            this.entries.Add(new HeaderField("strict-transport-security", ""));
            this.entries.Add(new HeaderField("transfer-encoding", ""));
            this.entries.Add(new HeaderField("user-agent", ""));
            this.entries.Add(new HeaderField("vary", ""));
            this.entries.Add(new HeaderField("via", ""));
            this.entries.Add(new HeaderField("www-authenticate", ""));
        }
        public HeaderField GetEntry(int index)
        {
            return (HeaderField)this.entries[index];
        }
        /// <summary>
        /// Removes from the end, where the oldest added entry sits, subtracting each entry's charge
        /// until size is at most maxSize. For example, after adding an entry costing 35 and then
        /// one costing 105, size is 140. Evict(100) first removes the 35 entry, leaving 105, then
        /// removes the other, leaving 0.
        /// </summary>
        public void Evict(int maxSize)
        {
            while (this.size > maxSize)
            {
                int last = this.entries.Count - 1;
                HeaderField field = (HeaderField)this.entries[last];
                this.entries.Remove(field);
                this.size -= field.GetName().Length + field.GetValue().Length + 32;
            }
        }
        /// <summary>
        /// Inserting at position 62 shifts every earlier added entry one place back. Adding name
        /// "ab" with value "xyz" raises size by 2 + 3 + 32 = 37. No limit is applied here; Evict is
        /// the only step that lowers size.
        /// </summary>
        public void Add(string name, string value)
        {
            this.entries.Insert(HeaderTable.StaticTableLength, new HeaderField(name, value));
            this.size += name.Length + value.Length + 32;
        }
        /// <summary>
        /// Returns the lowest position from 1 upward whose name and value both match with
        /// case-sensitive string equality, or -1 if none does.
        /// </summary>
        public int FindExact(HeaderField field)
        {
            for (int i = 1; i < this.entries.Count; i++)
            {
                if (((HeaderField)this.entries[i]).GetName().Equals(field.GetName()) && ((HeaderField)this.entries[i]).GetValue().Equals(field.GetValue()))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Works like FindExact but compares names only, so a fixed entry wins over any added entry
        /// with the same name.
        /// </summary>
        public int FindName(string name)
        {
            int result = -1;
            for (int i = 1; i < this.entries.Count; i++)
            {
                if (((HeaderField)this.entries[i]).GetName().Equals(name))
                {
                    result = i;
                    return result;
                }
            }
            return result;
        }
    }
}
