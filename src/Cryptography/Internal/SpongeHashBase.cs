/*
 * Hashes data with a sponge over a 5×5 grid of 64-bit lanes. HashCore gathers input into
 * RateBytes-sized blocks, and Absorb XORs each block into the first RateBytes/8 lanes and runs the
 * 24-round Permute. HashFinal pads the leftover bytes, absorbs them and reads HashSizeValue/8
 * output bytes from the lanes. Subclass constructors set HashSizeValue and RateBytes after this
 * constructor runs and then call Initialize again. LegacyPadding picks the padding byte that
 * PadBlock writes.
 */
using System;
using System.Security.Cryptography;
namespace Cryptography.Internal
{
	internal class SpongeHashBase : HashAlgorithm
	{
		protected const byte PadLegacy = 1;
		protected const byte PadTwo = 2;
		protected const byte PadFour = 4;
		protected const byte PadFive = 5;
		protected const byte PadSix = 6;
		protected const byte PadSeven = 7;
		protected const int Variant1 = 1;
		protected const int Variant2 = 2;
		public const int LaneBits = 64;
		/// <summary>
		/// Indexed [x][y]; the lane number x + 5y sets the order used when absorbing and squeezing.
		/// </summary>
		protected ulong[][] Lanes;
		/// <summary>
		/// Holds fewer than RateBytes bytes between calls; its 144-byte size is the largest rate
		/// any constructor here sets.
		/// </summary>
		protected byte[] Pending;
		protected int BufferLength;
		protected int RateBytes;
		protected bool LegacyPadding;
		/// <summary>
		/// One constant per round, XORed into lane [0][0] at the end of Round.
		/// </summary>
		public static ulong[] RoundConstants = new ulong[]
		{
			1ul, 32898ul, 9223372036854808714ul, 9223372039002292224ul, 32907ul, 2147483649ul,
			9223372039002292353ul, 9223372036854808585ul, 138ul, 136ul, 2147516425ul, 2147483658ul,
			2147516555ul, 9223372036854775947ul, 9223372036854808713ul, 9223372036854808579ul, 9223372036854808578ul, 9223372036854775936ul,
			32778ul, 9223372039002259466ul, 9223372039002292353ul, 9223372036854808704ul, 2147483649ul, 9223372039002292232ul
		};
		/// <summary>
		/// Left-rotation amount for each lane, indexed [x][y].
		/// </summary>
		public static ulong[][] RotationOffsets = new ulong[][]
		{
			new ulong[] { 0ul, 36ul, 3ul, 41ul, 18ul },
			new ulong[] { 1ul, 44ul, 10ul, 45ul, 2ul },
			new ulong[] { 62ul, 6ul, 43ul, 15ul, 61ul },
			new ulong[] { 28ul, 55ul, 25ul, 21ul, 56ul },
			new ulong[] { 27ul, 20ul, 39ul, 8ul, 14ul }
		};
		public SpongeHashBase()
		{
			HashSizeValue = 512;
			RateBytes = 72;
			LegacyPadding = false;
			Initialize();
		}
		/// <summary>
		/// Switches PadBlock's first padding byte from 6 to 1 for the next HashFinal.
		/// </summary>
		public void SetLegacyPadding(bool legacy)
		{
			LegacyPadding = legacy;
		}
		protected void CopyStateTo(SpongeHashBase target)
		{
			for (int i = 0; i < 5; i++)
			{
				for (int j = 0; j < 5; j++)
				{
					target.Lanes[i][j] = Lanes[i][j];
				}
			}
			Array.Copy(Pending, 0, target.Pending, 0, Pending.Length);
			target.BufferLength = BufferLength;
			target.RateBytes = RateBytes;
			target.HashSizeValue = HashSizeValue;
			target.LegacyPadding = LegacyPadding;
		}
		public virtual object CloneHash()
		{
			SpongeHashBase copy = new SpongeHashBase();
			CopyStateTo(copy);
			return copy;
		}
		protected override byte[] HashFinal()
		{
			byte[] array = PadBlock(Pending, BufferLength);
			Absorb(array, RateBytes);
			HashValue = new byte[HashSizeValue / 8];
			int num = 0;
			for (int i = 0; i < 5; i++)
			{
				for (int j = 0; j < 5; j++)
				{
					// Only lanes inside the rate are read, in order x + 5y and least significant
					// byte first; a 256-bit digest takes lanes [0][0] to [3][0].
					if (j + 5 * i < RateBytes / 8)
					{
						ulong num2 = Lanes[j][i];
						for (int k = 0; k < 8; k++)
						{
							if (num >= HashSizeValue / 8)
							{
                                // This leaves only the byte loop, so each later lane stops at its
                                // first byte.
                                break;
							}
							HashValue[num] = (byte)num2;
							num++;
							num2 >>= 8;
						}
					}
				}
			}
			return HashValue;
		}
		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			if (array == null)
			{
				throw new ArgumentNullException("data");
			}
			// Input that still leaves Pending short of a full block is only appended. An exact fit
			// falls through, so the block is absorbed at once.
			if (cbSize < RateBytes - BufferLength)
			{
				Array.Copy(array, ibStart, Pending, BufferLength, cbSize);
				BufferLength += cbSize;
				return;
			}
			int num = 0;
			// Pending is topped up with num bytes and absorbed first. For example, RateBytes 136,
			// BufferLength 100 and cbSize 300 give num 36.
			if (BufferLength > 0)
			{
				num = RateBytes - BufferLength;
				Array.Copy(array, ibStart, Pending, BufferLength, num);
				Absorb(Pending, RateBytes);
			}
			if (cbSize - num >= RateBytes)
			{
				// Whole blocks are absorbed straight from the input; in the example, 264 bytes
				// remain and 136 of them are absorbed here.
				byte[] blocks = new byte[cbSize - num - (cbSize - num) % RateBytes];
				Array.Copy(array, ibStart + num, blocks, 0, blocks.Length);
				Absorb(blocks, blocks.Length);
			}
			// In the example, the last 128 bytes (264 % 136) are kept in Pending, copied from the
			// end of the input.
			BufferLength = (cbSize - num) % RateBytes;
			if (BufferLength > 0)
			{
				Array.Copy(array, ibStart + cbSize - BufferLength, Pending, 0, BufferLength);
			}
		}
		public override void Initialize()
		{
			BufferLength = 0;
			Lanes = new ulong[5][];
			for (int i = 0; i < Lanes.Length; i++)
			{
				Lanes[i] = new ulong[5];
			}
			Pending = new byte[144];
		}
		private byte[] PadBlock(byte[] data, int length)
		{
			// Because BufferLength stays below RateBytes, this is always one block of RateBytes
			// bytes, zero-filled past length.
			int num = length + RateBytes - length % RateBytes;
			byte[] array = new byte[num];
			Array.Copy(data, 0, array, 0, length);
			// When only one byte is free, the domain bits and the final bit share it.
			if (length % RateBytes > RateBytes - 2)
			{
				// 134 is 6 plus 128, and 129 is 1 plus 128; at RateBytes 136 and length 135, byte
				// 135 carries both.
				array[length] = (byte)(LegacyPadding ? 129 : 134);
			}
			else
			{
				if (LegacyPadding)
				{
					array[length] = 1;
				}
				else
				{
					array[length] = 6;
				}
				// Otherwise the 128 byte goes in the block's last byte, with zeros in between.
				array[num - 1] = 128;
			}
			return array;
		}
		protected void Absorb(byte[] data, int length)
		{
			// HashCore and HashFinal always pass whole multiples of RateBytes.
			if (length % RateBytes != 0)
			{
				throw new CipherException("The message size must be an integral multiple of the block size.");
			}
			int num = RateBytes / 8;
			for (int i = 0; i < length / RateBytes; i++)
			{
				for (int j = 0; j < 5; j++)
				{
					for (int k = 0; k < 5; k++)
					{
						if (k + 5 * j < num)
						{
							// Lane x + 5y of block i starts at byte (x + 5y + i·RateBytes/8)·8.
							// With RateBytes 136, lane [2][3] of block 1 is read at byte 272.
							Lanes[k][j] ^= ReadUInt64(data, (k + i * num + 5 * j) * 8);
						}
					}
				}
				Permute(Lanes);
			}
		}
		private static ulong ReadUInt64(byte[] data, int offset)
		{
			// Little-endian: data[offset] becomes the lowest byte.
			return ((ulong)(data[offset + 7] & 255) << 56) | ((ulong)(data[offset + 6] & 255) << 48) | ((ulong)(data[offset + 5] & 255) << 40) | ((ulong)(data[offset + 4] & 255) << 32) | ((ulong)(data[offset + 3] & 255) << 24) | ((ulong)(data[offset + 2] & 255) << 16) | ((ulong)(data[offset + 1] & 255) << 8) | (ulong)(data[offset] & 255);
		}
		private static void Permute(ulong[][] state)
		{
			for (int i = 0; i < 24; i++)
			{
				Round(state, RoundConstants[i]);
			}
		}
		private static void Round(ulong[][] state, ulong roundConstant)
		{
			ulong[] columns = new ulong[5];
			ulong[] theta = new ulong[5];
			ulong[][] temp = new ulong[5][];
			for (int i = 0; i < 5; i++)
			{
				temp[i] = new ulong[5];
			}
			for (int x = 0; x < 5; x++)
			{
				// Column parity: the XOR of the five lanes that share x.
				columns[x] = (state[x][0] ^ state[x][1] ^ state[x][2] ^ state[x][3] ^ state[x][4]);
			}
			for (int x = 0; x < 5; x++)
			{
				// (x + 4) % 5 is x − 1 kept non-negative. Each column is mixed with its left
				// neighbour and with its right neighbour rotated left by one.
				theta[x] = (columns[(x + 4) % 5] ^ (columns[(x + 1) % 5] << 1 | columns[(x + 1) % 5] >> 63));
			}
			for (int x = 0; x < 5; x++)
			{
				for (int y = 0; y < 5; y++)
				{
					state[x][y] ^= theta[x];
				}
			}
			for (int x = 0; x < 5; x++)
			{
				for (int y = 0; y < 5; y++)
				{
					// Rotates each lane by its offset and moves it from (x, y) to (y, 2x + 3y mod
					// 5). For offset 0, C# masks the right-shift count of 64 to 0, so the lane is
					// unchanged.
					temp[y][Mod(2 * x + 3 * y, 5)] = (state[x][y] << (int)RotationOffsets[x][y] | state[x][y] >> 64 - (int)RotationOffsets[x][y]);
				}
			}
			for (int x = 0; x < 5; x++)
			{
				for (int y = 0; y < 5; y++)
				{
					// Each lane is XORed with the AND of the inverted next lane and the lane after
					// it in the same row. Reading from temp keeps these updates from feeding each
					// other.
					state[x][y] = (temp[x][y] ^ (~temp[Mod(x + 1, 5)][y] & temp[Mod(x + 2, 5)][y]));
				}
			}
			state[0][0] ^= roundConstant;
		}
		private static int Mod(int value, int modulus)
		{
			// Returns a value in 0..modulus−1 even for negative input: Mod(-1, 5) is 4.
			if (modulus < 0)
			{
				return Mod(-value, -modulus);
			}
			int num = value % modulus;
			if (num < 0)
			{
				num += modulus;
			}
			return num;
		}
	}
}
