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
			int num = b - a;
			bool flag = num <= 0;
			string result;
			if (flag)
			{
				result = "";
			}
			else
			{
				// Length is mixed in with the seed, then each char; the shifts afterwards spread
				// high bits into the low bits used by the mask.
				int num2 = this._seed + num;
				num2 += e[a] ^ num2 << 7;
				for (int i = a + 1; i < b; i++)
				{
					num2 += e[i] ^ num2 << 7;
				}
				num2 -= num2 >> 17;
				num2 -= num2 >> 11;
				num2 -= num2 >> 5;
				for (StringPool.PoolEntry mib = this._buckets[num2 & this._mask]; mib != null; mib = mib.Next)
				{
					bool flag2 = mib.Hash == num2 && StringPool.SegmentEquals(mib.Value, e, a, b);
					if (flag2)
					{
						return mib.Value;
					}
				}
				result = this.AddEntry(e.ToString(a, num), num2);
			}
			return result;
		}

		private string AddEntry(string e, int a)
		{
			int num = a & this._mask;
			StringPool.PoolEntry mib = new StringPool.PoolEntry(e, a, this._buckets[num]);
			this._buckets[num] = mib;
			// Grows when the entry count reaches the bucket count, so the load factor stays at or
			// below one; 32 buckets become 64 on the 32nd entry.
			bool flag = this._count++ == this._mask;
			if (flag)
			{
				this.Grow();
			}
			return e;
		}

		private void Grow()
		{
			int num = (this._mask << 1) + 1;
			StringPool.PoolEntry[] array = new StringPool.PoolEntry[num + 1];
			foreach (StringPool.PoolEntry mib in this._buckets)
			{
				for (StringPool.PoolEntry mib2 = mib, mib3 = null; mib2 != null; mib2 = mib3)
				{
					// Entries are relinked, not copied, using the stored hash under the wider
					// mask.
					int num2 = mib2.Hash & num;
					mib3 = mib2.Next;
					mib2.Next = array[num2];
					array[num2] = mib2;
				}
			}
			this._buckets = array;
			this._mask = num;
		}

		public static bool SegmentEquals(string e, StringBuilder a, int b, int c)
		{
			int num = c - b;
			int length = e.Length;
			bool flag = num != length;
			bool result;
			if (flag)
			{
				result = false;
			}
			else
			{
				for (int i = 0; i < num; i++)
				{
					bool flag2 = e[i] != a[b + i];
					if (flag2)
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
