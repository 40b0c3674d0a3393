namespace Sftp
{
	
	/// <summary>
	/// Five UIntVector16 values, allocated per instance; the table builders copy and update these
	/// in place.
	/// </summary>
	internal class ElementBlockSet5
	{
		public UIntVector16 Vector0 = new UIntVector16();
		public UIntVector16 Vector1 = new UIntVector16();
		public UIntVector16 Vector2 = new UIntVector16();
		public UIntVector16 Vector3 = new UIntVector16();
		public UIntVector16 Vector4 = new UIntVector16();
		
		public ElementBlockSet5()
		{
		}
	}
}
