/*
 * Holds two UIntVector16 fields, Vector0 and Vector1, each allocated when the object is
 * constructed.
 */
namespace Sftp
{
	
	internal class ElementPair
	{
		public UIntVector16 Vector0 = new UIntVector16();
		public UIntVector16 Vector1 = new UIntVector16();
		
		public ElementPair()
		{
		}
	}
}
