using System;
using System.Text;

namespace Certificates
{
	/// <summary>
	/// Interns substrings of a StringBuilder in a chained hash table sized to a power of two; the
	/// seed varies per instance.
	/// </summary>
	internal class StringPool
	{
		public StringPool()
		{
			this._mask = 31;
			this._buckets = new StringPool.PoolEntry[this._mask + 1];
			this._seed = Environment.TickCount;
		}

		public string Intern(StringBuilder e, int a, int b)
		{
			int length = b - a;
			bool isEmpty = length <= 0;
			string result;
			if (isEmpty)
			{
				result = "";
			}
			else
			{
				// Length is mixed in with the seed, then each char; the shifts afterwards spread
				// high bits into the low bits used by the mask.
				int hash = this._seed + length;
				hash += e[a] ^ hash << 7;
				for (int i = a + 1; i < b; i++)
				{
					hash += e[i] ^ hash << 7;
				}
				hash -= hash >> 17;
				hash -= hash >> 11;
				hash -= hash >> 5;
				for (StringPool.PoolEntry mib = this._buckets[hash & this._mask]; mib != null; mib = mib.Next)
				{
					bool matches = mib.Hash == hash && StringPool.SegmentEquals(mib.Value, e, a, b);
					if (matches)
					{
						return mib.Value;
					}
				}
				result = this.AddEntry(e.ToString(a, length), hash);
			}
			return result;
		}

		private string AddEntry(string e, int a)
		{
			int bucketIndex = a & this._mask;
			StringPool.PoolEntry mib = new StringPool.PoolEntry(e, a, this._buckets[bucketIndex]);
			this._buckets[bucketIndex] = mib;
			// Grows when the entry count reaches the bucket count, so the load factor stays at or
			// below one; 32 buckets become 64 on the 32nd entry.
			bool mustGrow = this._count++ == this._mask;
			if (mustGrow)
			{
				this.Grow();
			}
			return e;
		}

		private void Grow()
		{
			int newMask = (this._mask << 1) + 1;
			StringPool.PoolEntry[] newBuckets = new StringPool.PoolEntry[newMask + 1];
			foreach (StringPool.PoolEntry mib in this._buckets)
			{
				for (StringPool.PoolEntry mib2 = mib, mib3 = null; mib2 != null; mib2 = mib3)
				{
					// Entries are relinked, not copied, using the stored hash under the wider
					// mask.
					int bucketIndex = mib2.Hash & newMask;
					mib3 = mib2.Next;
					mib2.Next = newBuckets[bucketIndex];
					newBuckets[bucketIndex] = mib2;
				}
			}
			this._buckets = newBuckets;
			this._mask = newMask;
		}

		public static bool SegmentEquals(string e, StringBuilder a, int b, int c)
		{
			int segmentLength = c - b;
			int length = e.Length;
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
					bool charDiffers = e[i] != a[b + i];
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
			public PoolEntry(string e, int a, StringPool.PoolEntry b)
			{
				this.Value = e;
				this.Hash = a;
				this.Next = b;
			}

			public string Value;

			public int Hash;

			public StringPool.PoolEntry Next;
		}
	}
}
