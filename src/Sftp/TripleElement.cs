namespace Sftp
{
	
	/// <summary>
	/// Three UIntVector16 coordinates; this is the element type stored in the finished tables.
	/// </summary>
	internal class TripleElement
	{
		public UIntVector16 Vector0 = new UIntVector16();
		public UIntVector16 Vector1 = new UIntVector16();
		public UIntVector16 Vector2 = new UIntVector16();
		
		public TripleElement()
		{
		}
	}
}
