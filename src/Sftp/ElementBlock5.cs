namespace Sftp
{
	
	/// <summary>
	/// Five UIntVector16 values, each freshly allocated; EdwardsMath fills them in place through
	/// ref parameters.
	/// </summary>
	internal class ElementBlock5
	{
		public UIntVector16 Vector0 = new UIntVector16();
		public UIntVector16 Vector1 = new UIntVector16();
		public UIntVector16 Vector2 = new UIntVector16();
		public UIntVector16 Vector3 = new UIntVector16();
		public UIntVector16 Vector4 = new UIntVector16();
		
		public ElementBlock5()
		{
		}
	}
}
