/*
 * Holds two UIntVector16 fields, X and Y, allocated on construction; InitializeBase and
 * InitializePairs each seed one.
 */
namespace Sftp
{
	
	internal class DualVector16
	{
		public UIntVector16 X = new UIntVector16();
		public UIntVector16 Y = new UIntVector16();
		
		public DualVector16()
		{
		}
	}
}
