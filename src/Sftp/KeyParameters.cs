/*
 * Bundles an offset, a mask, a count and a word array; EnsureKeyParams in TableGenerator builds
 * the only one shown.
 */
namespace Sftp
{
	internal class KeyParameters
	{
		public int Offset;
		public uint Mask;
		public int Count;
		public uint[] Words;
		
		public KeyParameters(int offset, uint mask, int count, uint[] words)
		{
			Offset = offset;
			Mask = mask;
			Count = count;
			// The array reference is stored, not copied, so later changes to the caller's array
			// show through Words.
			Words = words;
		}
	}
}
