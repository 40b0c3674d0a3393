/*
 * Lazily builds process-wide caches from a base set. ElementCache holds 448 blocks made by
 * repeated DoubleBlock, and TripleCache holds 64 normalized entries laid out by rows and
 * Gray-coded columns. KeyParams and ResultWords are derived while TripleCache is built.
 * InitializePairs seeds basePair with SetBase448 and derives baseBlock and baseSet; both builders
 * read these, and neither Ensure method calls InitializePairs, so it has to run first. Each Ensure
 * method uses its own lock and checks its cache both before and after locking, so each cache is
 * built once.
 */
namespace Sftp
{
	
	internal class TableGenerator
	{
		/// <summary>
		/// Null until EnsureTripleTable runs; after that it holds rows &lt;&lt; (columns - 1) = 8
		/// &lt;&lt; 3 = 64 entries.
		/// </summary>
		public static TripleElement[] TripleCache = null;
		
		/// <summary>
		/// Rows, Columns and Limit are set to 8, 4 and 14 just before BuildTripleTable runs; their
		/// product, 448, meets the builder's minimum of 446.
		/// </summary>
		public static int Rows;
		public static int Columns;
		public static int Limit;
		
		// Set once in EnsureKeyParams().
		public static KeyParameters KeyParams = null;
		/// <summary>
		/// Assigned the 28-word array computed inside BuildTripleTable before any table entries are
		/// built.
		/// </summary>
		public static uint[] ResultWords;
		
		/// <summary>
		/// Filled by InitializePairs; BuildElementCache copies it into blocks[0].
		/// </summary>
		private static ElementBlock5 baseBlock = new ElementBlock5();
		
		/// <summary>
		/// Null until EnsureElementCache runs; after that it holds 448 blocks.
		/// </summary>
		public static ElementBlock5[] ElementCache;
		private static DualVector16 basePair = new DualVector16();
		private static ElementBlockSet5 baseSet = new ElementBlockSet5();
		
		/// <summary>
		/// These seven words become KeyParameters.Words, and Count is taken from this array's
		/// length.
		/// </summary>
		private static uint[] parameterWords =
		{
			1420278541u,3699850605u,1916432554u,3734191501u,
			1361693039u,1001465014u,2201345046u
		};
		
		/// <summary>
		/// Set last inside the lock, so a true value means baseBlock and baseSet have both been
		/// computed.
		/// </summary>
		private static bool pairsInitialized = false;
		private static object pairsLock = new object();
		
		public static void InitializePairs()
		{
			// Synchronize to make sure the base elements are initialized only once.
			if (!pairsInitialized)
			{
				lock (pairsLock)
				{
					// The check is repeated after locking so that a waiting thread does not
					// recompute what another thread has already finished.
					if (!pairsInitialized)
					{
						// Compute the precomputed elements
						Sftp.EdwardsMath.SetBase448(
								basePair);
						// Order matters here: FromAffine reads the seeded basePair, and ToSet
						// reads the baseBlock that FromAffine produced.
						Sftp.EdwardsMath.FromAffine(
								ref baseBlock, basePair);
						Sftp.EdwardsMath.ToSet(
								ref baseSet, baseBlock);
						pairsInitialized = true;
					}
				}
			}
		}
		
		private static object tripleLock = new object();
		
		public static void EnsureTripleTable()
		{
			// A null cache and an empty cache both count as not built; the same test runs again
			// inside the lock.
			if (TripleCache == null || TripleCache.Length == 0)
			{
				// Synchronize to make table initialized only once.
				lock (tripleLock)
				{
					if (TripleCache == null || TripleCache.Length == 0)
					{
						// 8 * 4 * 14 = 448 meets the 446 minimum in BuildTripleTable. A smaller
						// product would make it return null and leave TripleCache unset, so the
						// next call would try again.
						Rows = 8;
						Columns = 4;
						Limit = 14;
						TripleCache = BuildTripleTable(Rows, Columns, Limit);
					}
				}
			}
		}
		
		private static object elementLock = new object();
		
		public static void EnsureElementCache()
		{
			if (ElementCache == null || ElementCache.Length == 0)
			{
				// Synchronize to make table initialized only once.
				lock (elementLock)
				{
					if (ElementCache == null || ElementCache.Length == 0)
					{
						ElementCache = BuildElementCache();
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the existing cache when there is one. Otherwise it builds 448 blocks: blocks[0]
		/// is a copy of baseBlock, and each later block is the previous one after one more DoubleBlock
		/// step.
		/// </summary>
		public static ElementBlock5[] BuildElementCache()
		{
			// Re-use memory if ElementCache is already computed once.
			if (ElementCache != null && ElementCache.Length != 0)
			{
				// The existing array itself is returned, not a copy.
				return ElementCache;
			}
			
			// DoubleBlock is applied to this working copy and never to baseBlock.
			ElementBlock5 current = new ElementBlock5();
			Sftp.EdwardsMath.CopyBlock(ref current, baseBlock);
			ElementBlock5[] blocks = new ElementBlock5[448];
			int i;
			for (i = 0; i < blocks.Length; i++)
			{
				blocks[i] = new ElementBlock5();
			}
			Sftp.EdwardsMath.CopyBlock(ref blocks[0], current);
			for (i = 1; i <= (blocks.Length - 1); i++)
			{
				Sftp.EdwardsMath.DoubleBlock(current);
				Sftp.EdwardsMath.CopyBlock(ref blocks[i], current);
			}
			return blocks;
		}
		
		private static TripleElement[] BuildTripleTable(int rows, int columns, int limit)
		{
			// Returns null for any non-positive size or for a product under 446; 8 * 4 * 14 = 448
			// passes.
			if (rows < 1 || columns < 1 || limit < 1 || (rows * columns * limit) < 446)
			{
				return null;
			}
			ElementBlockSet5 current = new ElementBlockSet5(),
				accumulator = new ElementBlockSet5();
			CompositeElement composite = new CompositeElement();
			
			int i, j, k, l, p;
			UIntVector16 normalized = new UIntVector16();
			// ReduceModOrder and SubtractMasked below both read KeyParams, so it is created here
			// if it is missing.
			if (KeyParams == null)
			{
				EnsureKeyParams();
			}
			Sftp.EdwardsMath.CopySet(ref current, baseSet);
			// steps has columns - 1 = 3 slots. Slot j holds the composite of current taken right
			// after the first DoubleSet of column j, and it is overwritten in every row.
			CompositeElement[] steps = new CompositeElement[(columns - 1)];
			for (i = 0; i < steps.Length; i++)
			{
				steps[i] = new CompositeElement();
			}
			
			// The table, denominators and inverses each have rows << (columns - 1) = 8 << 3 = 64
			// slots, which is 8 entries per row.
			UIntVector16[] denominators = new UIntVector16[(rows << (columns - 1))];
			UIntVector16[] inverses = new UIntVector16[(rows << (columns - 1))];
			TripleElement[] table = new TripleElement[(rows << (columns - 1))];
			for (i = 0; i < table.Length; i++)
			{
				table[i] = new TripleElement();
			}
			
			for (i = 0; i < denominators.Length; i++)
			{
				denominators[i] = new UIntVector16();
				inverses[i] = new UIntVector16();
			}
			
			// Holds two halves of 14 words: one half receives the reduced words, and the other
			// receives the result of SubtractMasked.
			uint[] resultWords = new uint[28];
			
			// 448 >> 5 = 14, plus 1, gives p = 15 words.
			p = (((rows * columns) * limit) >> 5) + 1;
			// The copy below reads words[0] to words[13], so p must be at least 14.
			if (p < 14)
			{
				throw new System.Security.Cryptography.CryptographicException("Should not happen.");
			}
			uint[] words = new uint[p];
			// Every word starts as 0xFFFFFFFF.
			int allOnes = -1;
			for (i = 0; i < p; i++)
			{
				words[i] = (uint) (allOnes);
			}
			// Adds 1 << (448 % 32) = 1 << 0 = 1 to the top word, which wraps it from 0xFFFFFFFF to
			// 0.
			words[p - 1] = words[p - 1] + (unchecked((uint) (1 << ((((rows * columns) * limit) % 32)))));
			// Reduces words in place using KeyParams, which was ensured above.
			Sftp.EdwardsMath.ReduceModOrder(ref words, p, 0u, KeyParams);
			int index, target;
			// The low bit of words[0] picks the halves: a set bit gives index 14 and target 0, and
			// a clear bit gives index 0 and target 14. The two values always differ.
			index =
				14 * (((int) words[0]) & 1);
			target =
				14 * ((~((int) words[0])) & 1);
			// The 14 reduced words are written into the half that index selects.
			for (i = 0; i <= (13); i++)
			{
				resultWords[(index + i)] = words[i];
			}
			
			// SubtractMasked writes into the other half, starting at target, from the same 14
			// words and KeyParams.Words.
			Sftp.EdwardsMath.SubtractMasked(ref resultWords, target, words, 14,
							KeyParams.Words, KeyParams.Count, -1);
			// With Mask 30 and Offset 14, this adds 1 << 30 to resultWords[target + 13], the top
			// word of the target half.
			if (KeyParams.Mask > 0)
			{
				i = target + KeyParams.Offset - 1;
				resultWords[i] =
					resultWords[i] + (unchecked((uint) (1 << ((int) (KeyParams.Mask)))));
			}
			
			// Assigned before the table loop, so ResultWords is already set even if the build
			// throws later.
			ResultWords = resultWords;
			for (i = 0; i <= (rows - 1); i++)
			{
				for (j = 0; j <= (columns - 1); j++)
				{
					// Column 0 restarts accumulator from current, and each later column adds
					// current's composite to it.
					if (j > 0)
					{
						Sftp.EdwardsMath.SetComposite(ref composite,
										current);
						Sftp.EdwardsMath.AddPoint(
										ref accumulator, composite);
					}
					else
					{
						Sftp.EdwardsMath.CopySet(
										ref accumulator, current);
					}
					// The very last position needs no further DoubleSet steps, so the loop stops here.
					if (j == (columns - 1) && i == (rows - 1))
					{
						break;
					}
					// current is never reset between rows, so each row picks up the doubling where
					// the previous row left off.
					Sftp.EdwardsMath.DoubleSet(current);
					// Guards the last column, which has no slot in steps.
					if (j < (columns - 1))
					{
						Sftp.EdwardsMath.SetComposite(ref steps[j], current);
					}
					// Together with the call above, current goes through DoubleSet limit times for
					// every column.
					for (k = 0; k <= ((limit - 1) - 1); k++)
					{
						Sftp.EdwardsMath.DoubleSet(current);
					}
				}
				// Walks the row's 8 entries in Gray-code order: j = 0..7 gives codes 0, 1, 3, 2,
				// 6, 7, 5, 4, and each code differs from the one before it in one bit.
				for (j = 0; j < (1 << (columns - 1)); j++)
				{
					index = j ^ (j >> 1);
					// Takes the row's last slot with the code bits flipped: in row 0, code 0 gives
					// l = 7 and code 1 gives l = 6; in row 1, code 0 gives l = 15.
					l = ((((i + 1) << (columns - 1)) - 1) ^ index);
					// Stores the accumulator's current composite, with Triple going into the table
					// and Single into denominators.
					Sftp.EdwardsMath.SetComposite(ref composite, accumulator);
					Sftp.EdwardsMath.CopyTriple(
									ref table[l], composite.Triple);
					
					Sftp.EdwardsMath.CopyVector(
									ref denominators[l], composite.Single);
					// No update follows the eighth code, because the row is finished.
					if (j < ((1 << (columns - 1)) - 1))
					{
						// To find the bit location of the number of loop
						int changed =
							((j + 1) ^ ((j + 1) >> 1) ^ index);
						// Shifts until one bit is left, giving k as the position of the bit that
						// changes. For j = 1, code 1 goes to 3, changed = 2, and k = 1.
						for (k = 0; changed > 1; k++)
						{
							changed = (int) (((uint) changed) >> 1);
						}
						// If the changed bit is set in the current code, the update uses AddPoint;
						// otherwise it uses SubtractPoint.
						if ((index & (1 << k)) > 0)
						{
							Sftp.EdwardsMath.AddPoint(
											ref accumulator, steps[k]);
						}
						else
						{
							Sftp.EdwardsMath.SubtractPoint(
											ref accumulator, steps[k]);
						}
					}
				}
			}
			// One batch inversion covers all 64 denominators, in the same slot order as the table.
			Sftp.EdwardsMath.BatchInvert(
							ref inverses, denominators, (rows << (columns - 1)));
			// Each entry's X, Y and T are multiplied by that entry's own inverse, normalized in
			// the scratch vector, and copied back before the scratch is reused.
			for (i = 0; i <= (rows << (columns - 1)) - 1; i++)
			{
				Sftp.EdwardsMath.FieldMultiply(ref normalized,
								table[i].X,
								inverses[i]);
				Sftp.EdwardsMath.NormalizeVector(ref normalized);
				Sftp.EdwardsMath.CopyVector(
								ref table[i].X, normalized);
				
				Sftp.EdwardsMath.FieldMultiply(ref normalized,
								table[i].Y,
								inverses[i]);
				Sftp.EdwardsMath.NormalizeVector(ref normalized);
				Sftp.EdwardsMath.CopyVector(
								ref table[i].Y, normalized);
				
				Sftp.EdwardsMath.FieldMultiply(ref normalized,
								table[i].T,
								inverses[i]);
				Sftp.EdwardsMath.NormalizeVector(ref normalized);
				Sftp.EdwardsMath.CopyVector(
								ref table[i].T, normalized);
			}
			// A nonzero result from VectorIsZero on the first inverse aborts the build instead of
			// returning a table.
			if (Sftp.EdwardsMath.VectorIsZero(inverses[0]) != 0)
			{
				throw new System.Security.Cryptography.CryptographicException("Should not happen.");
			}
			return table;
		}
		
		public static void EnsureKeyParams()
		{
			if (KeyParams == null)
			{
				// Offset 14 and mask 30 lead BuildTripleTable to add 1 << 30 to the top word of
				// the 14-word target half.
				int offset = 14;
				uint mask = 30u;
				int count =
					parameterWords.Length;
				// Words refers to the shared static parameterWords array, not a copy.
				KeyParams = new KeyParameters(offset, mask, count, parameterWords);
			}
		}
	}
}
