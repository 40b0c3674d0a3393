namespace Sftp
{
	
	
	/// <summary>
	/// Four IntVector10 coordinates, each allocated fresh per instance; instances never share
	/// coordinate storage.
	/// </summary>
	internal class ExtendedPoint
	{
		public IntVector10 Point0 = new IntVector10();
		public IntVector10 Point1 = new IntVector10();
		public IntVector10 Point2 = new IntVector10();
		public IntVector10 Point3 = new IntVector10();
		
		public ExtendedPoint()
		{
		}
	}
}
