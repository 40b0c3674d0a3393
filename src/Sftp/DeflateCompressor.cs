/*
 * Compresses a byte stream into DEFLATE blocks that use dynamic Huffman codes. Transform pulls
 * input into a sliding window, where DeflateCompressor finds repeated three-byte strings through
 * hash chains and passes literals and length/distance pairs to BlockEncoder. When BlockEncoder's
 * buffer fills or a flush is requested, FlushBlock builds literal, distance and code-length trees
 * through HuffmanTree, which merges HuffmanNode objects in a MinHeap and then limits code lengths
 * to MaxBits. HuffmanTreeEncoder run-length encodes the code lengths for the block header, and all
 * bits go to a BitWriter that Transform drains through ReadOutput.
 */
using System;
using System.Text;
using Sftp;

namespace Sftp
{
	internal class DeflateCompressor : CompressorBase
	{
		/// <summary>
		/// Collects the symbols of the current block; Transform resets it after each block is
		/// flushed.
		/// </summary>
		internal BlockEncoder Encoder;

		/// <summary>
		/// Upper bound on the match length LongestMatch will check: CompressBlock sets 258, and
		/// FlushRemaining lowers it near WindowEnd so comparisons stay inside the data.
		/// </summary>
		internal int MaxMatch;

		/// <summary>
		/// Indexed by the 14-bit hash of three bytes; holds the newest window position with that
		/// hash, or EmptyPosition.
		/// </summary>
		internal short[] HashHead;

		/// <summary>
		/// Indexed by window position; links each position to the previous position with the same
		/// hash, so chains run from newest to oldest.
		/// </summary>
		internal short[] HashPrev;

		/// <summary>
		/// BestLength and BestPosition are results of LongestMatch; callers zero BestLength before
		/// a fresh search, and a search that starts with BestLength nonzero only records strictly
		/// longer matches.
		/// </summary>
		internal int BestLength;

		internal int BestPosition;

		private int[] ChainLimits = new int[6];

		internal int ChainLimit = 80;

		public static int HashSize = 16384;

		/// <summary>
		/// Clamps the level to 1..6, so 0 selects ChainLimits[0] (6) and 9 selects ChainLimits[5]
		/// (MaxChainLimit).
		/// </summary>
		public void SetLevel(int a)
		{
			if (a < 1)
			{
				a = 1;
			}
			if (a > 6)
			{
				a = 6;
			}
			ChainLimit = ChainLimits[a - 1];
		}

		private int Hash(int a, int b, int c)
		{
			// Shifts the first byte six bits and the second three, XORs them with the third and
			// masks to 14 bits (HashSize - 1); bytes 1,1,1 give 64 ^ 8 ^ 1 = 73.
			return (a << 6 ^ (b << 3) ^ c) & 16383;
		}

		private void InsertHash(int a, int b, int c, int d)
		{
			// The new position becomes the bucket head and the old head becomes its predecessor;
			// positions are stored as short.
			int num = (a << 6 ^ (b << 3) ^ c) & 16383;
			short num2 = HashHead[num];
			HashHead[num] = (short)d;
			HashPrev[d] = num2;
		}

		/// <summary>
		/// Rebases both tables after the window moved left by a bytes: entries before a become
		/// EmptyPosition and the rest drop by a, so with a = 1000 a head of 1500 becomes 500 and a
		/// head of 700 is emptied.
		/// </summary>
		private void SlideHashTables(int a)
		{
			for (int i = 0; i < HashSize; i++)
			{
				// An entry whose masked value equals WindowSize is treated as empty and left as it
				// is.
				int num = HashHead[i] & WindowSize;
				if (num == WindowSize)
				{
					continue;
				}
				if (num < a)
				{
					HashHead[i] = CompressorBase.EmptyPosition;
				}
				else
				{
					HashHead[i] -= (short)a;
				}
			}
			// Each link moves from slot j to j - a so it stays with its byte, which FillWindow
			// moves by the same amount.
			for (int j = a; j < Position; j++)
			{
				int num2 = HashPrev[j] & WindowSize;
				if (num2 == WindowSize || num2 < a)
				{
					HashPrev[j - a] = CompressorBase.EmptyPosition;
				}
				else
				{
					HashPrev[j - a] = (short)(num2 - a);
				}
			}
		}

		/// <summary>
		/// Allocates the window and both hash tables, marks every slot empty and fills the
		/// per-level chain limits; the default ChainLimit of 80 equals the level 4 entry.
		/// </summary>
		public DeflateCompressor()
		{
			Encoder = new BlockEncoder();
			Output = new BitWriter();
			FlushState = 0;
			TotalIn = 0L;
			Window = new byte[WindowSize];
			Position = 0;
			WindowEnd = 0;
			HashHead = new short[HashSize];
			for (int i = 0; i < HashSize; i++)
			{
				HashHead[i] = CompressorBase.EmptyPosition;
			}
			HashPrev = new short[WindowSize];
			for (int j = 0; j < WindowSize; j++)
			{
				HashPrev[j] = CompressorBase.EmptyPosition;
			}
			ChainLimits[0] = 6;
			ChainLimits[1] = 20;
			ChainLimits[2] = 45;
			ChainLimits[3] = 80;
			ChainLimits[4] = 200;
			ChainLimits[5] = MaxChainLimit;
			// Reset runs after allocation because it clears the tables again and also resets the
			// base state and the encoder.
			Reset();
		}

		public override void Reset()
		{
			base.Reset();
			Encoder.Reset();
			for (int i = 0; i < HashSize; i++)
			{
				HashHead[i] = CompressorBase.EmptyPosition;
			}
			for (int j = 0; j < WindowSize; j++)
			{
				HashPrev[j] = CompressorBase.EmptyPosition;
			}
		}

		/// <summary>
		/// a is the hash bucket and b the offset of the target from Position (0 or 1). The walk
		/// stops at an empty link, at a candidate more than 32768 bytes behind the target, on
		/// reaching MaxMatch, or when the ChainLimit budget runs out.
		/// </summary>
		private void LongestMatch(int a, int b)
		{
			int num = ChainLimit;
			int num2 = HashHead[a] & WindowSize;
			int num3 = Position + b;
			while (num2 != WindowSize && num2 >= num3 - 32768 && num-- > 0)
			{
				// Checking the byte at BestLength first rejects, with one comparison, most
				// candidates that cannot beat the current best.
				if (Window[num2 + BestLength] == Window[num3 + BestLength])
				{
					int k;
					for (k = 0; k < MaxMatch && Window[num2 + k] == Window[num3 + k]; k++)
					{
					}
					if (k > BestLength)
					{
						BestLength = k;
						BestPosition = num2;
						if (k == MaxMatch)
						{
							break;
						}
					}
				}
				// Once the budget is spent, this candidate's link is cut so later walks of the
				// same chain end here as well.
				if (--num == 0)
				{
					HashPrev[num2] = CompressorBase.EmptyPosition;
					break;
				}
				num2 = HashPrev[num2] & WindowSize;
			}
		}

		/// <summary>
		/// With a true more input may follow, so the loop stops MinLookahead + 2 bytes before
		/// WindowEnd; with a false FlushRemaining encodes the rest. Returns true when the encoder
		/// buffer is full or after FlushRemaining, false when waiting for input.
		/// </summary>
		private bool CompressBlock(bool a)
		{
			int num2;
			bool flag2 = false;
			int num = WindowEnd - MinLookahead - 2;
			MaxMatch = 258;
			while (Position < num)
			{
				num2 = Hash(Window[Position], Window[Position + 1], Window[Position + 2]);
				BestLength = 0;
				if (HashHead[num2] != CompressorBase.EmptyPosition)
				{
					LongestMatch(num2, 0);
				}
				// Lazy matching: a match of three or more at Position is compared with one
				// starting a byte later; if the later one is longer, the current byte goes out as
				// a literal and the later match is used, e.g. 4 here and 6 there give a literal
				// plus a length-6 match.
				if (BestLength > 2)
				{
					// BestLength is not cleared here, so the second search only replaces
					// BestLength and BestPosition with a longer match.
					int jTd = BestLength;
					num2 = Hash(Window[Position + 1], Window[Position + 2], Window[Position + 3]);
					if (HashHead[num2] != CompressorBase.EmptyPosition)
					{
						LongestMatch(num2, 1);
						if (jTd < BestLength)
						{
							InsertHash(Window[Position], Window[Position + 1], Window[Position + 2], Position);
							// Position now points at the later match, so the insertion and
							// AddMatch below use the distance from that byte.
							flag2 = Encoder.AddLiteral(Window[Position++] & 0xFF);
							if (flag2)
							{
								return true;
							}
						}
					}
					InsertHash(Window[Position], Window[Position + 1], Window[Position + 2], Position);
					// Distance is Position - BestPosition; a match at 100 found from Position 350
					// is stored as distance 250.
					flag2 = Encoder.AddMatch(BestLength, Position - BestPosition);
					// The match end is taken before Position advances.
					int num5 = Position + BestLength;
					Position++;
					if (flag2)
					{
						// On a full buffer the covered bytes are skipped without being hashed, and
						// the caller flushes.
						Position = num5;
						return true;
					}
					// Every covered position is inserted so later matches can start inside this
					// one.
					while (Position < num5)
					{
						num2 = ((Window[Position] << 6) ^ (Window[Position + 1] << 3) ^ Window[Position + 2]) & 16383;
						int num3 = HashHead[num2];
						HashHead[num2] = (short)Position;
						HashPrev[Position] = (short)num3;
						Position++;
					}
				}
				else
				{
					num2 = ((Window[Position] << 6) ^ (Window[Position + 1] << 3) ^ Window[Position + 2]) & 16383;
					int num3 = HashHead[num2];
					HashHead[num2] = (short)Position;
					HashPrev[Position] = (short)num3;
					flag2 = Encoder.AddLiteral(Window[Position++] & 0xFF);
				}
				if (flag2)
				{
					return true;
				}
			}
			// Leaves the tail of the window for a later call, when more input may extend matches
			// there.
			if (a)
			{
				return false;
			}
			FlushRemaining();
			return true;
		}

		/// <summary>
		/// Encodes up to WindowEnd. It returns early when the encoder buffer fills, leaving
		/// Position short of WindowEnd, which Transform detects and then emits a non-final block.
		/// The last two bytes cannot start a three-byte hash and are sent as literals.
		/// </summary>
		private void FlushRemaining()
		{
			bool flag = true;
			while (Position < WindowEnd - 2)
			{
				int num = Hash(Window[Position], Window[Position + 1], Window[Position + 2]);
				BestLength = 0;
				if (HashHead[num] != CompressorBase.EmptyPosition)
				{
					// With 10 bytes left MaxMatch becomes 10, so no comparison reads past
					// WindowEnd.
					MaxMatch = ((WindowEnd - Position < 258) ? (WindowEnd - Position) : 258);
					LongestMatch(num, 0);
				}
				InsertHash(Window[Position], Window[Position + 1], Window[Position + 2], Position);
				if (BestLength >= 3)
				{
					flag = Encoder.AddMatch(BestLength, Position - BestPosition);
					int num2 = Position + BestLength;
					Position++;
					while (Position < num2)
					{
						if (Position < WindowEnd - 2)
						{
							InsertHash(Window[Position], Window[Position + 1], Window[Position + 2], Position);
						}
						Position++;
					}
				}
				else
				{
					flag = Encoder.AddLiteral(Window[Position++] & 0xFF);
				}
				if (flag)
				{
					return;
				}
			}
			while (Position < WindowEnd)
			{
				flag = Encoder.AddLiteral(Window[Position++] & 0xFF);
				if (flag)
				{
					break;
				}
			}
		}

		/// <summary>
		/// When the pending input does not fit and more than 32768 bytes lie behind Position, the
		/// window slides to keep exactly the last 32768; Position 40000 gives a shift of 7232 and a
		/// new Position of 32768. Then as much input as fits is appended.
		/// </summary>
		private void FillWindow()
		{
			if (WindowEnd + InputLength - InputPosition >= WindowSize && Position > 32768)
			{
				int num = Position - 32768;
				Runtime2.BufferOps.Copy(Window, num, Window, 0, WindowEnd - num);
				SlideHashTables(num);
				Position -= num;
				WindowEnd -= num;
			}
			int num2 = Math.Min(WindowSize - WindowEnd, InputLength - InputPosition);
			Runtime2.BufferOps.Copy(InputBuffer, InputPosition, Window, WindowEnd, num2);
			WindowEnd += num2;
			InputPosition += num2;
		}

		/// <summary>
		/// Drains pending output first, then refills and compresses while MinLookahead bytes remain
		/// ahead; a full encoder buffer is emitted as a non-final block. The result comes from
		/// ReadOutput, or 0 when nothing can be done.
		/// </summary>
		public override int Transform(byte[] a, int b, int c)
		{
			if (!Output.IsEmpty())
			{
				return ReadOutput(a, b, c);
			}
			if (InputPosition < InputLength)
			{
				FillWindow();
			}
			if (Position + MinLookahead <= WindowEnd)
			{
				bool flag = CompressBlock(true);
				if (flag)
				{
					Encoder.FlushBlock(Output, false);
					Encoder.Reset();
					return ReadOutput(a, b, c);
				}
			}
			// FlushState 1 requests a final block and 3 a sync flush. Both loop here until the
			// window and the pending input are fully consumed. After a final block the state
			// becomes 2, in which only the remaining output is drained.
			if (FlushState == 1 || FlushState == 3)
			{
				// Unlike the regular path, this call compresses up to WindowEnd.
				CompressBlock(false);
				// Anything still unconsumed is sent as a non-final block, and the caller must call
				// again to finish the flush.
				if (Position != WindowEnd || InputPosition < InputLength)
				{
					Encoder.FlushBlock(Output, false);
					Encoder.Reset();
					return ReadOutput(a, b, c);
				}
				// Only a final flush (state 1) sets the last-block bit.
				Encoder.FlushBlock(Output, FlushState == 1);
				Encoder.Reset();
				if (FlushState == 1)
				{
					Output.Flush();
				}
				FlushState = ((FlushState == 1) ? 2 : 0);
				return ReadOutput(a, b, c);
			}
			if (FlushState == 2)
			{
				return ReadOutput(a, b, c);
			}
			return 0;
		}
	}
	/// <summary>
	/// A leaf carries a symbol and its frequency; an inner node has Symbol -1 and the sum of its
	/// children's weights.
	/// </summary>
	internal class HuffmanNode
	{
		public int Weight;

		public int Symbol;

		public HuffmanNode Left;

		public HuffmanNode Right;

		public HuffmanNode(int a, int b)
		{
			Weight = a;
			Symbol = b;
			Left = null;
			Right = null;
		}

		public HuffmanNode(HuffmanNode a, HuffmanNode b)
		{
			Left = a;
			Right = b;
			Weight = a.Weight + b.Weight;
			Symbol = -1;
		}

		/// <summary>
		/// Writes each leaf's depth as its code length; depths can exceed MaxBits and are limited
		/// later by CountLengths.
		/// </summary>
		public void AssignCodeLengths(byte[] a, int b)
		{
			if (Left == null)
			{
				a[Symbol] = (byte)b;
			}
			else
			{
				Left.AssignCodeLengths(a, b + 1);
				Right.AssignCodeLengths(a, b + 1);
			}
		}
	}
	/// <summary>
	/// Array-based min-heap on Weight; the children of slot i are 2i + 1 and 2i + 2.
	/// </summary>
	internal class MinHeap
	{
		/// <summary>
		/// Weight given to an absent child, so absent children never compare smaller.
		/// </summary>
		public static int SentinelWeight = 50000000;

		internal HuffmanNode[] Nodes;

		public int Count;

		private void SiftDown(int a)
		{
			int num = ((2 * a + 1 < Count) ? Nodes[2 * a + 1].Weight : SentinelWeight);
			int num2 = ((2 * a + 2 < Count) ? Nodes[2 * a + 2].Weight : SentinelWeight);
			int num3 = a;
			if (num < Nodes[a].Weight)
			{
				num3 = 2 * a + 1;
			}
			if (num2 < Nodes[num3].Weight)
			{
				num3 = 2 * a + 2;
			}
			if (num3 != a)
			{
				HuffmanNode num4 = Nodes[a];
				Nodes[a] = Nodes[num3];
				Nodes[num3] = num4;
				SiftDown(num3);
			}
		}

		/// <summary>
		/// Only symbols with nonzero frequency become leaves; fewer than two raises code 132, which
		/// Build handles as a single-code tree.
		/// </summary>
		public MinHeap(short[] a, int b)
		{
			Nodes = new HuffmanNode[b];
			Count = 0;
			int num;
			for (num = 0; num < a.Length; num++)
			{
				if (a[num] != 0)
				{
					Nodes[Count++] = new HuffmanNode(a[num], num);
				}
			}
			if (Count < 2)
			{
				throw new CryptoException(132, "Trivial heap exception.");
			}
			for (num = Count / 2 - 1; num >= 0; num--)
			{
				SiftDown(num);
			}
		}

		public HuffmanNode ExtractMin()
		{
			if (Count < 1)
			{
				throw new CryptoException(199, "extract attempted of empty heap");
			}
			HuffmanNode result = Nodes[0];
			Nodes[0] = Nodes[Count - 1];
			Count--;
			SiftDown(0);
			return result;
		}

		/// <summary>
		/// Moves the new node up past heavier parents until the heap order holds.
		/// </summary>
		public void Insert(HuffmanNode a)
		{
			if (Count == Nodes.Length)
			{
				throw new CryptoException(199, "heap too large");
			}
			Count++;
			int num;
			for (num = Count - 1; num > 0 && Nodes[(num - 1) / 2].Weight > a.Weight; num = (num - 1) / 2)
			{
				Nodes[num] = Nodes[(num - 1) / 2];
			}
			Nodes[num] = a;
		}
	}
	internal class HuffmanTree
	{
		/// <summary>
		/// Slots above MaxBits that CountLengths reserves for overlong lengths.
		/// </summary>
		private const int OverflowRange = 100;

		private BitWriter Writer;

		/// <summary>
		/// Bit-reversed value of each 4-bit number, e.g. 1 (0001) maps to 8 (1000) and 3 to 12.
		/// </summary>
		private static byte[] ReversedNibbles;

		public byte MaxBits = 15;

		public short[] Frequencies;

		public short[] Codes;

		public byte[] CodeLengths;

		static HuffmanTree()
		{
			ReversedNibbles = new byte[16];
			ReversedNibbles[0] = 0;
			ReversedNibbles[1] = 8;
			ReversedNibbles[2] = 4;
			ReversedNibbles[3] = 12;
			for (int i = 0; i < 4; i++)
			{
				ReversedNibbles[4 + i] = (byte)((ReversedNibbles[i] + 2) & 0xF);
				ReversedNibbles[8 + i] = (byte)((ReversedNibbles[i] + 1) & 0xF);
				ReversedNibbles[12 + i] = (byte)((ReversedNibbles[i] + 3) & 0xF);
			}
		}

		public HuffmanTree(int a, int b)
		{
			MaxBits = (byte)b;
			Frequencies = new short[a];
			Codes = new short[a];
			CodeLengths = new byte[a];
			for (int i = 0; i < a; i++)
			{
				Frequencies[i] = 0;
				Codes[i] = 0;
				CodeLengths[i] = 0;
			}
		}

		/// <summary>
		/// Turns frequencies into tree depths, limits them to MaxBits and assigns canonical codes.
		/// Code 132 means fewer than two used symbols, and a single one-bit code is assigned
		/// instead.
		/// </summary>
		public void Build()
		{
			try
			{
				BuildTree(Frequencies).AssignCodeLengths(CodeLengths, 0);
				AssignCodes(CodeLengths, CountLengths(CodeLengths));
			}
			catch (CryptoException arg)
			{
				if (arg.GetCode() != 132)
				{
					throw;
				}
				AssignSingleCode();
			}
		}

		public void SetBitWriter(BitWriter a)
		{
			Writer = a;
		}

		/// <summary>
		/// Codes holds bit-reversed canonical codes, so each is written as a plain field of its
		/// length.
		/// </summary>
		public void WriteSymbol(int a)
		{
			Writer.WriteBits(Codes[a], CodeLengths[a]);
		}

		/// <summary>
		/// Reverses all 16 bits nibble by nibble; codes are kept left-aligned in 16 bits, so a
		/// one-bit code stored as 0x8000 becomes 1.
		/// </summary>
		public static short ReverseBits(int a)
		{
			return (short)((ReversedNibbles[a & 0xF] << 12) | (ReversedNibbles[(a >> 4) & 0xF] << 8) | (ReversedNibbles[(a >> 8) & 0xF] << 4) | (ReversedNibbles[a >> 12] & 0xF));
		}

		/// <summary>
		/// Index of the last nonzero length plus one, and at least 1.
		/// </summary>
		public int GetCodeCount()
		{
			int num = CodeLengths.Length - 1;
			while (CodeLengths[num] == 0 && num > 0)
			{
				num--;
			}
			return num + 1;
		}

		private HuffmanNode BuildTree(short[] a)
		{
			MinHeap heap = new MinHeap(a, a.Length);
			while (heap.Count > 1)
			{
				HuffmanNode a2 = heap.ExtractMin();
				HuffmanNode a3 = heap.ExtractMin();
				heap.Insert(new HuffmanNode(a2, a3));
			}
			return heap.ExtractMin();
		}

		/// <summary>
		/// c is the overflow from CountLengths. The loop moves codes from the deepest used length
		/// below MaxBits one level deeper, each move freeing 2^(MaxBits - length) units, until c is
		/// used up; lengths are then handed back by frequency.
		/// </summary>
		private void RebalanceLengths(byte[] a, short[] b, int c)
		{
			int num = MaxBits;
			while (true)
			{
				if (b[--num] != 0)
				{
					do
					{
						b[num]--;
						b[num + 1]++;
						c -= 1 << MaxBits - num;
						num++;
					}
					while (c > 0 && num < MaxBits);
					if (c <= 0)
					{
						break;
					}
				}
			}
			// On overshoot c is negative, and c / 2 codes move from MaxBits back to MaxBits - 1.
			if (c < 0)
			{
				b[MaxBits] += (short)(c / 2);
				b[MaxBits - 1] -= (short)(c / 2);
			}
			try
			{
				// Least frequent symbols are extracted first and receive the longest lengths.
				MinHeap heap = new MinHeap(Frequencies, Frequencies.Length);
				for (num = MaxBits; num >= 1; num--)
				{
					for (int i = 0; i < b[num]; i++)
					{
						a[heap.ExtractMin().Symbol] = (byte)num;
					}
				}
			}
			catch (CryptoException arg)
			{
				if (arg.GetCode() == 132)
				{
					throw new CryptoException(199, "Unexpected trivial heap.");
				}
				throw arg;
			}
		}

		/// <summary>
		/// From the deepest overflow length up to MaxBits + 1, sums each level's codes plus half
		/// the count carried up from below, throwing when a carried count is odd.
		/// </summary>
		private int CountOverflow(byte[] a)
		{
			int num = 0;
			int num2 = 0;
			for (int num3 = MaxBits + 100 - 1; num3 >= MaxBits + 1; num3--)
			{
				if (num2 % 2 != 0)
				{
					throw new CryptoException(199, "Uneven overflow.");
				}
				num2 /= 2;
				num += a[num3] + num2;
				num2 += a[num3];
			}
			return num;
		}

		/// <summary>
		/// Builds a histogram of code lengths; any length above MaxBits is recorded in the overflow
		/// array, clamped to MaxBits and fixed by RebalanceLengths.
		/// </summary>
		private short[] CountLengths(byte[] a)
		{
			byte[] array = new byte[MaxBits + 100];
			for (int i = 0; i < MaxBits + 100; i++)
			{
				array[i] = 0;
			}
			bool flag = false;
			short[] array2 = new short[MaxBits + 1];
			for (int j = 0; j <= MaxBits; j++)
			{
				array2[j] = 0;
			}
			for (int k = 0; k < a.Length; k++)
			{
				if (a[k] > MaxBits)
				{
					array[a[k]]++;
					a[k] = MaxBits;
					flag = true;
				}
				array2[a[k]]++;
			}
			if (flag)
			{
				RebalanceLengths(a, array2, CountOverflow(array));
			}
			return array2;
		}

		/// <summary>
		/// Canonical assignment: each length gets a start code left-aligned in 16 bits, and the
		/// space must add up to 65536 exactly. Lengths {1, 2, 2} give starts 0 and 32768 and fill
		/// 32768 + 2 * 16384 = 65536. Symbols of equal length get consecutive codes in symbol
		/// order.
		/// </summary>
		private void AssignCodes(byte[] a, short[] b)
		{
			int num = 0;
			// Length 0 marks unused symbols, so they take no code space.
			b[0] = 0;
			int[] array = new int[MaxBits + 1];
			for (int i = 1; i <= MaxBits; i++)
			{
				array[i] = num;
				num += b[i] << 16 - i;
			}
			if (num != 65536)
			{
				throw new CryptoException(199, "Codes do not add up");
			}
			for (int j = 0; j < a.Length; j++)
			{
				if (a[j] != 0)
				{
					Codes[j] = ReverseBits(array[a[j]]);
					array[a[j]] += 1 << 16 - a[j];
				}
			}
		}

		/// <summary>
		/// Gives length 1 to the first used symbol, or to symbol 0 when none is used; its code
		/// stays 0.
		/// </summary>
		private void AssignSingleCode()
		{
			int num = 0;
			while (num < Frequencies.Length && Frequencies[num] == 0)
			{
				num++;
			}
			if (num != Frequencies.Length)
			{
				CodeLengths[num] = 1;
			}
			else
			{
				CodeLengths[0] = 1;
			}
		}
	}
	internal class HuffmanTreeEncoder : HuffmanTree
	{
		internal byte[] Symbols;

		internal int[] ExtraBits;

		internal int[] ExtraBitCounts;

		internal int SymbolCount;

		public HuffmanTreeEncoder(int a, int b)
			: base(a, b)
		{
			SymbolCount = 0;
		}

		/// <summary>
		/// Counts up to c consecutive entries equal to a, starting at index b.
		/// </summary>
		private int CountRun(int a, int b, int c)
		{
			int num = 0;
			while (b < CodeLengths.Length && num < c)
			{
				if (CodeLengths[b++] != a)
				{
					break;
				}
				num++;
			}
			return num;
		}

		/// <summary>
		/// Zero runs of 11-138 become symbol 18 with 7 extra bits and 3-10 become 17 with 3 bits. A
		/// nonzero length is followed by 16 with 2 bits for 3-6 repeats, so five 5s give 5 and then
		/// 16 with extra 1. Trailing zeros are dropped, keeping one 0 when all are zero.
		/// </summary>
		public void EncodeRuns()
		{
			int i = 0;
			Symbols = new byte[CodeLengths.Length];
			ExtraBits = new int[CodeLengths.Length];
			ExtraBitCounts = new int[CodeLengths.Length];
			while (i < CodeLengths.Length)
			{
				if (CodeLengths[i] == 0)
				{
					int num = 1 + CountRun(0, i + 1, 138 - 1);
					if (i + num == CodeLengths.Length)
					{
						if (SymbolCount == 0)
						{
							Symbols[SymbolCount++] = 0;
						}
						break;
					}
					if (num >= 11)
					{
						ExtraBitCounts[SymbolCount] = 7;
						ExtraBits[SymbolCount] = num - 11;
						Symbols[SymbolCount++] = 18;
						i += num;
						continue;
					}
					if (num >= 3)
					{
						ExtraBitCounts[SymbolCount] = 3;
						ExtraBits[SymbolCount] = num - 3;
						Symbols[SymbolCount++] = 17;
						i += num;
						continue;
					}
					Symbols[SymbolCount++] = 0;
					i++;
				}
				else
				{
					int num = 1 + CountRun(CodeLengths[i], i + 1, 6);
					Symbols[SymbolCount++] = CodeLengths[i];
					i++;
					if (num >= 4)
					{
						ExtraBits[SymbolCount] = (byte)(num - 4);
						ExtraBitCounts[SymbolCount] = 2;
						Symbols[SymbolCount++] = 16;
						i += num - 1;
					}
				}
			}
		}

		/// <summary>
		/// Symbols above 15 are 16, 17 or 18, and their extra bits follow the code.
		/// </summary>
		public void WriteTree(BitWriter a, HuffmanTree b)
		{
			b.SetBitWriter(a);
			for (int i = 0; i < SymbolCount; i++)
			{
				b.WriteSymbol(Symbols[i]);
				if (Symbols[i] > 15)
				{
					a.WriteBits(ExtraBits[i], ExtraBitCounts[i]);
				}
			}
		}

		public void AccumulateFrequencies(HuffmanTree a)
		{
			for (int i = 0; i < SymbolCount; i++)
			{
				a.Frequencies[Symbols[i]]++;
			}
		}
	}
	/// <summary>
	/// Buffers up to 16384 entries: distance 0 marks a literal byte, otherwise Literals holds the
	/// match length minus 3 (0-255).
	/// </summary>
	internal class BlockEncoder
	{
		public const int BufferSize = 16384;

		internal HuffmanTreeEncoder LiteralTree;

		internal HuffmanTreeEncoder DistanceTree;

		internal HuffmanTree CodeLengthTree;

		internal byte[] Literals;

		internal short[] Distances;

		internal int BufferCount;

		/// <summary>
		/// DEFLATE's order for sending code-length code lengths, so trailing zero entries can be
		/// dropped.
		/// </summary>
		internal byte[] CodeLengthOrder = new byte[19];

		public BlockEncoder()
		{
			CodeLengthOrder[0] = 16;
			CodeLengthOrder[1] = 17;
			CodeLengthOrder[2] = 18;
			CodeLengthOrder[3] = 0;
			CodeLengthOrder[4] = 8;
			CodeLengthOrder[5] = 7;
			CodeLengthOrder[6] = 9;
			CodeLengthOrder[7] = 6;
			CodeLengthOrder[8] = 10;
			CodeLengthOrder[9] = 5;
			CodeLengthOrder[10] = 11;
			CodeLengthOrder[11] = 4;
			CodeLengthOrder[12] = 12;
			CodeLengthOrder[13] = 3;
			CodeLengthOrder[14] = 13;
			CodeLengthOrder[15] = 2;
			CodeLengthOrder[16] = 14;
			CodeLengthOrder[17] = 1;
			CodeLengthOrder[18] = 15;
			LiteralTree = new HuffmanTreeEncoder(286, 15);
			DistanceTree = new HuffmanTreeEncoder(30, 15);
			CodeLengthTree = new HuffmanTree(19, 7);
			Literals = new byte[BufferSize];
			Distances = new short[BufferSize];
			BufferCount = 0;
		}

		public void Reset()
		{
			LiteralTree = new HuffmanTreeEncoder(286, 15);
			DistanceTree = new HuffmanTreeEncoder(30, 15);
			CodeLengthTree = new HuffmanTree(19, 7);
			for (int i = 0; i < BufferSize; i++)
			{
				Literals[i] = 0;
				Distances[i] = 0;
			}
			BufferCount = 0;
		}

		/// <summary>
		/// a is length minus 3: 0-7 map to 257-264 and each halving adds 4 codes. Length 20 gives
		/// 17, then 261 and 8, then 265 and 4, so 269; 255 is code 285.
		/// </summary>
		private int GetLengthCode(int a)
		{
			if (a == 255)
			{
				return 285;
			}
			int num = 257;
			while (a >= 8)
			{
				num += 4;
				a >>= 1;
			}
			return num + a;
		}

		/// <summary>
		/// Distance 100 gives 99; above 31 adds 8 and leaves 6; above 3 adds 2 and leaves 3, so
		/// code 13.
		/// </summary>
		private int GetDistanceCode(int a)
		{
			a--;
			int num = 0;
			if (a > 511)
			{
				num += 16;
				a >>= 8;
			}
			if (a > 31)
			{
				num += 8;
				a >>= 4;
			}
			if (a > 7)
			{
				num += 4;
				a >>= 2;
			}
			if (a > 3)
			{
				num += 2;
				a >>= 1;
			}
			return num + a;
		}

		/// <summary>
		/// Returns true when the buffer is full and the caller must flush.
		/// </summary>
		public bool AddLiteral(int a)
		{
			Literals[BufferCount] = (byte)a;
			Distances[BufferCount] = 0;
			BufferCount++;
			LiteralTree.Frequencies[a]++;
			return BufferCount == 16384;
		}

		public bool AddMatch(int a, int b)
		{
			Literals[BufferCount] = (byte)(a - 3);
			Distances[BufferCount] = (short)b;
			BufferCount++;
			LiteralTree.Frequencies[GetLengthCode(a - 3)]++;
			DistanceTree.Frequencies[GetDistanceCode(b)]++;
			return BufferCount == 16384;
		}

		/// <summary>
		/// Counts the end-of-block symbol so it gets a code, builds all three trees, then writes
		/// the header, both trees, the buffered symbols and end-of-block. The caller resets the
		/// encoder afterwards.
		/// </summary>
		public void FlushBlock(BitWriter a, bool b)
		{
			LiteralTree.Frequencies[256]++;
			LiteralTree.Build();
			DistanceTree.Build();
			LiteralTree.EncodeRuns();
			DistanceTree.EncodeRuns();
			LiteralTree.AccumulateFrequencies(CodeLengthTree);
			DistanceTree.AccumulateFrequencies(CodeLengthTree);
			CodeLengthTree.Build();
			// Drops trailing zero entries in CodeLengthOrder, keeping at least 4.
			int num = 4;
			for (int num2 = 18; num2 >= num; num2--)
			{
				if (CodeLengthTree.CodeLengths[CodeLengthOrder[num2]] != 0)
				{
					num = num2 + 1;
				}
			}
			// Last-block bit, then block type 2 (dynamic Huffman).
			a.WriteBits(b ? 1 : 0, 1);
			a.WriteBits(2, 2);
			a.WriteBits(LiteralTree.GetCodeCount() - 257, 5);
			a.WriteBits(DistanceTree.GetCodeCount() - 1, 5);
			a.WriteBits(num - 4, 4);
			for (int i = 0; i < num; i++)
			{
				a.WriteBits(CodeLengthTree.CodeLengths[CodeLengthOrder[i]], 3);
			}
			LiteralTree.WriteTree(a, CodeLengthTree);
			DistanceTree.WriteTree(a, CodeLengthTree);
			LiteralTree.SetBitWriter(a);
			DistanceTree.SetBitWriter(a);
			for (int j = 0; j < BufferCount; j++)
			{
				if (Distances[j] == 0)
				{
					LiteralTree.WriteSymbol(Literals[j] & 0xFF);
					continue;
				}
				int num2 = Literals[j] & 0xFF;
				int num3 = Distances[j] & 0xFFFF;
				int num4 = GetLengthCode(num2);
				int num5 = GetDistanceCode(num3);
				LiteralTree.WriteSymbol(num4);
				// Code 269 has (269 - 261) / 4 = 2 extra bits; length 20 stored as 17 sends 17 & 3
				// = 1.
				if (num4 >= 261 && num4 <= 284)
				{
					int num6 = (num4 - 261) / 4;
					a.WriteBits(num2 & ((1 << num6) - 1), num6);
				}
				DistanceTree.WriteSymbol(num5);
				// Code 13 has 5 extra bits; distance 100 sends 99 & 31 = 3.
				if (num5 >= 4)
				{
					int num7 = (num5 - 2) / 2;
					a.WriteBits((num3 - 1) & ((1 << num7) - 1), num7);
				}
			}
			LiteralTree.WriteSymbol(256);
		}
	}
}
