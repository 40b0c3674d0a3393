/*
 * Holds four IntVector10 fields, Point0 to Point3, each allocated when the object is created.
 */
namespace Sftp
{
	
	
	internal class CachedPoint
	{
		public IntVector10 Point0 = new IntVector10();
		public IntVector10 Point1 = new IntVector10();
		public IntVector10 Point2 = new IntVector10();
		public IntVector10 Point3 = new IntVector10();
		
		public CachedPoint()
		{
		}
	}
}
