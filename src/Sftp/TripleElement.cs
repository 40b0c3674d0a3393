/*
 * Holds three UIntVector16 fields, X, Y and T; each table entry is one of these, and its fields
 * are scaled by that entry's inverse.
 */
namespace Sftp
{
	
	internal class TripleElement
	{
		public UIntVector16 X = new UIntVector16();
		public UIntVector16 Y = new UIntVector16();
		public UIntVector16 T = new UIntVector16();
		
		public TripleElement()
		{
		}
	}
}
