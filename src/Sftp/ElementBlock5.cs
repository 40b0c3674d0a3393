/*
 * Holds five UIntVector16 fields allocated on construction; the table generators keep a base
 * block, and BuildElementCache stores 448 of them.
 */
namespace Sftp
{
	
	internal class ElementBlock5
	{
		public UIntVector16 X = new UIntVector16();
		public UIntVector16 Y = new UIntVector16();
		public UIntVector16 Z = new UIntVector16();
		public UIntVector16 T = new UIntVector16();
		public UIntVector16 Vector4 = new UIntVector16();
		
		public ElementBlock5()
		{
		}
	}
}
