/*
 * Builds a small precomputed table of elements from a base set, lazily and once per process.
 * InitializeBase seeds basePair with SetDoubleScalarBase448, converts it with FromAffine into
 * baseBlock, and converts that with ToSet into baseSet. BuildSmallTable starts from baseSet, and
 * EnsureSmallTable does not call InitializeBase, so InitializeBase has to run first or the table
 * is built from a set that was never seeded. EnsureSmallTable stores a 32-entry table (bits = 5)
 * in SmallTable and TableSize behind its own lock. Each entry's X, Y and T are scaled by one batch
 * of inverses and then normalized.
 */
namespace Sftp
{
	
	internal class SmallTableGenerator
	{
		/// <summary>
		/// Null until EnsureSmallTable runs; after that it holds 1 &lt;&lt; TableSize entries.
		/// </summary>
		public static TripleElement[] SmallTable;
		/// <summary>
		/// Set to 5 just before the table is built, so the finished table has 1 &lt;&lt; 5 = 32
		/// entries.
		/// </summary>
		public static int TableSize;
		
		/// <summary>
		/// A private constructor leaves the static members as the only way to use the class.
		/// </summary>
		private SmallTableGenerator()
		{
		}
		
		/// <summary>
		/// Working state for InitializeBase: basePair is seeded first, then converted into
		/// baseBlock and baseSet, which BuildSmallTable copies from.
		/// </summary>
		private static DualVector16 basePair = new DualVector16();
		private static ElementBlock5 baseBlock = new ElementBlock5();
		private static ElementBlockSet5 baseSet = new ElementBlockSet5();
		
		/// <summary>
		/// Set only after all three base values are computed, so a true value means baseSet is
		/// ready to read.
		/// </summary>
		private static bool baseInitialized = false;
		private static object baseLock = new object();
		
		/// <summary>
		/// Same double-checked pattern as InitializePairs, but the pair is seeded by SetDoubleScalarBase448 rather
		/// than SetBase448.
		/// </summary>
		public static void InitializeBase()
		{
			// Synchronize to make the base elements initialized only once.
			if (!baseInitialized)
			{
				lock (baseLock)
				{
					// The check is repeated inside the lock so that a thread which waited does not
					// recompute a base that another thread has already finished.
					if (!baseInitialized)
					{
						// Compute the precomputed elements
						Sftp.EdwardsMath.SetDoubleScalarBase448(
								basePair);
						// Order matters here: FromAffine reads the seeded basePair, and ToSet
						// reads the baseBlock that FromAffine produced.
						Sftp.EdwardsMath.FromAffine(
								ref baseBlock, basePair);
						Sftp.EdwardsMath.ToSet(
								ref baseSet, baseBlock);
						baseInitialized = true;
					}
				}
			}
		}
		
		/// <summary>
		/// Guards only SmallTable construction and is independent of baseLock.
		/// </summary>
		private static object tableLock = new object();
		
		public static void EnsureSmallTable()
		{
			// A null table and an empty table both count as not built; the same test is repeated
			// after the lock is taken.
			if (SmallTable == null || SmallTable.Length == 0)
			{
				// Synchronize to make table initialized only once.
				lock (tableLock)
				{
					if (SmallTable == null || SmallTable.Length == 0)
					{
						TableSize = 5;
						SmallTable = BuildSmallTable(TableSize);
					}
				}
			}
		}
		
		/// <summary>
		/// Builds 1 &lt;&lt; bits entries. With bits = 0 only entry 0 is filled. Entry 1 comes from
		/// current after DoubleSet combined with the base, and each later entry adds 'doubled' to the
		/// previous one.
		/// </summary>
		public static TripleElement[] BuildSmallTable(int bits)
		{
			// current is the running set, and doubled keeps the composite taken right after the
			// single DoubleSet and is added for each later entry. composite is refreshed from
			// current before every copy into the table.
			ElementBlockSet5 current = new ElementBlockSet5();
			CompositeElement doubled = new CompositeElement();
			CompositeElement composite = new CompositeElement();
			UIntVector16 normalized = new UIntVector16();
			int i;
			// Every table entry is allocated up front so the copy calls have targets. The
			// denominators and inverses slots start out null and are passed by ref to CopyVector
			// and BatchInvert.
			TripleElement[] table =
				new TripleElement[1 << bits];
			for (i = 0; i < table.Length; i++)
			{
				table[i] = new TripleElement();
			}
			UIntVector16[] denominators =
				new UIntVector16[1 << bits];
			UIntVector16[] inverses =
				new UIntVector16[1 << bits];
			// Entry 0 comes from baseSet unchanged: its Single part goes to denominators[0] and
			// its Triple part to table[0].
			Sftp.EdwardsMath.CopySet(ref current,
							baseSet);
			Sftp.EdwardsMath.SetComposite(ref composite,
							current);
			Sftp.EdwardsMath.CopyVector(
							ref denominators[0], composite.Single);
			Sftp.EdwardsMath.CopyTriple(
							ref table[0], composite.Triple);
			// With bits = 0 the table has one entry, and no doubling or adding happens.
			if (bits > 0)
			{
				// DoubleSet changes current in place. Its composite is saved in doubled before
				// AddPoint adds the base composite onto current. If DoubleSet doubles and AddPoint
				// adds, entry i is (2i + 1) times entry 0's point: 1, 3, 5 and so on up to 63 when
				// bits = 5.
				Sftp.EdwardsMath.DoubleSet(current);
				Sftp.EdwardsMath.SetComposite(ref doubled,
								current);
				Sftp.EdwardsMath.AddPoint(ref current,
								composite);
				Sftp.EdwardsMath.SetComposite(ref composite,
								current);
				Sftp.EdwardsMath.CopyVector(
								ref denominators[1], composite.Single);
				Sftp.EdwardsMath.CopyTriple(
								ref table[1], composite.Triple);
				i = 2;
				// Runs for i = 2 to 31 when bits = 5, and each step adds doubled to current in
				// place.
				for (; i <= (1 << bits) - 1; i++)
				{
					Sftp.EdwardsMath.AddPoint(
									ref current, doubled);
					Sftp.EdwardsMath.SetComposite(ref composite,
									current);
					Sftp.EdwardsMath.CopyVector(
									ref denominators[i], composite.Single);
					Sftp.EdwardsMath.CopyTriple(
									ref table[i], composite.Triple);
				}
			}
			// One BatchInvert call covers all 1 << bits denominators and fills inverses in the
			// same slot order as the table.
			Sftp.EdwardsMath.BatchInvert(ref inverses, denominators,
							(1 << bits));
			// Each entry's X, Y and T are multiplied by that entry's own inverse and normalized in
			// one scratch vector. Each result is copied back before the scratch is reused for the
			// next field.
			for (i = 0; i <= (1 << bits) - 1; i++)
			{
				Sftp.EdwardsMath.FieldMultiply(ref normalized,
								table[i].X,
								inverses[i]);
				Sftp.EdwardsMath.NormalizeVector(ref normalized);
				Sftp.EdwardsMath.CopyVector(
								ref table[i].X,
								normalized);
				
				Sftp.EdwardsMath.FieldMultiply(ref normalized,
								table[i].Y,
								inverses[i]);
				Sftp.EdwardsMath.NormalizeVector(ref normalized);
				Sftp.EdwardsMath.CopyVector(
								ref table[i].Y,
								normalized);
				
				Sftp.EdwardsMath.FieldMultiply(ref normalized,
								table[i].T, inverses[i]);
				Sftp.EdwardsMath.NormalizeVector(ref normalized);
				Sftp.EdwardsMath.CopyVector(ref table[i].T,
								normalized);
			}
			return table;
		}
	}
}
