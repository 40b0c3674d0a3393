/*
 * Holds five UIntVector16 fields allocated on construction; the table builders copy the base set
 * into one and step it with DoubleSet and AddPoint.
 */
namespace Sftp
{
	
	internal class ElementBlockSet5
	{
		public UIntVector16 X = new UIntVector16();
		public UIntVector16 Y = new UIntVector16();
		public UIntVector16 Z = new UIntVector16();
		public UIntVector16 T = new UIntVector16();
		public UIntVector16 Vector4 = new UIntVector16();
		
		public ElementBlockSet5()
		{
		}
	}
}
