namespace Sftp
{
	
	/// <summary>
	/// Two UIntVector16 values, each freshly allocated and all zero on creation.
	/// </summary>
	internal class DualVector16
	{
		public UIntVector16 Vector0 = new UIntVector16();
		public UIntVector16 Vector1 = new UIntVector16();
		
		public DualVector16()
		{
		}
	}
}
