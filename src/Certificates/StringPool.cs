/*
 * Interns substrings of a StringBuilder in a chained hash table, so repeated segments return one
 * shared string. Intern hashes the segment and scans its bucket chain; on a miss, AddEntry
 * prepends a new entry and may call Grow, which doubles the bucket count and rehashes every entry.
 */
using System;
using System.Text;

namespace Certificates
{
	internal class StringPool
	{
		public StringPool()
		{
			this._mask = 31;
			this._buckets = new StringPool.PoolEntry[this._mask + 1];
			// The seed differs per instance, so hashes and bucket layouts differ between pools and
			// between runs.
			this._seed = Environment.TickCount;
		}

		public string Intern(StringBuilder buffer, int start, int end)
		{
			int length = end - start;
			// A zero or negative range gives the empty string without touching the pool.
			bool isEmpty = length <= 0;
			string result;
			if (isEmpty)
			{
				result = "";
			}
			else
			{
				int hash = this._seed + length;
				hash += buffer[start] ^ hash << 7;
				for (int i = start + 1; i < end; i++)
				{
					hash += buffer[i] ^ hash << 7;
				}
				hash -= hash >> 17;
				hash -= hash >> 11;
				hash -= hash >> 5;
				// int arithmetic wraps on overflow, and masking with a non-negative mask keeps the
				// index in range even when the hash is negative.
				for (StringPool.PoolEntry mib = this._buckets[hash & this._mask]; mib != null; mib = mib.Next)
				{
					bool matches = mib.Hash == hash && StringPool.SegmentEquals(mib.Value, buffer, start, end);
					if (matches)
					{
						return mib.Value;
					}
				}
				result = this.AddEntry(buffer.ToString(start, length), hash);
			}
			return result;
		}

		private string AddEntry(string value, int hash)
		{
			int bucketIndex = hash & this._mask;
			StringPool.PoolEntry mib = new StringPool.PoolEntry(value, hash, this._buckets[bucketIndex]);
			this._buckets[bucketIndex] = mib;
			// Compares the count before it is incremented: with mask 31, adding the 32nd entry
			// triggers Grow, which gives mask 63 and 64 buckets.
			bool mustGrow = this._count++ == this._mask;
			if (mustGrow)
			{
				this.Grow();
			}
			return value;
		}

		private void Grow()
		{
			int newMask = (this._mask << 1) + 1;
			StringPool.PoolEntry[] newBuckets = new StringPool.PoolEntry[newMask + 1];
			foreach (StringPool.PoolEntry mib in this._buckets)
			{
				// Entries are moved rather than copied, each to the head of its new chain, so
				// order within a chain can reverse.
				for (StringPool.PoolEntry mib2 = mib, mib3 = null; mib2 != null; mib2 = mib3)
				{
					int bucketIndex = mib2.Hash & newMask;
					mib3 = mib2.Next;
					mib2.Next = newBuckets[bucketIndex];
					newBuckets[bucketIndex] = mib2;
				}
			}
			this._buckets = newBuckets;
			this._mask = newMask;
		}

		public static bool SegmentEquals(string value, StringBuilder buffer, int start, int end)
		{
			// Lengths are compared first, then characters one by one with ordinal comparison.
			int segmentLength = end - start;
			int length = value.Length;
			bool lengthDiffers = segmentLength != length;
			bool result;
			if (lengthDiffers)
			{
				result = false;
			}
			else
			{
				for (int i = 0; i < segmentLength; i++)
				{
					bool charDiffers = value[i] != buffer[start + i];
					if (charDiffers)
					{
						return false;
					}
				}
				result = true;
			}
			return result;
		}

		private StringPool.PoolEntry[] _buckets;

		private int _count;

		private int _mask;

		private int _seed;

		internal class PoolEntry
		{
			public PoolEntry(string value, int hash, StringPool.PoolEntry next)
			{
				this.Value = value;
				this.Hash = hash;
				this.Next = next;
			}

			public string Value;

			public int Hash;

			public StringPool.PoolEntry Next;
		}
	}
}
