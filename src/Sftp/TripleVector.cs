/*
 * Holds three IntVector10 references. The parameterless constructor allocates fresh ones, while
 * the other constructor stores the given references without copying, so the caller's vectors are
 * shared.
 */
namespace Sftp
{
	
	
	internal class TripleVector
	{
		public IntVector10 Point0;
		public IntVector10 Point1;
		public IntVector10 Point2;
		
		public TripleVector()
		{
			Point0 = new IntVector10();
			Point1 = new IntVector10();
			Point2 = new IntVector10();
		}
		
		public TripleVector(IntVector10 point0, IntVector10 point1, IntVector10 point2)
		{
			Point0 = point0;
			Point1 = point1;
			Point2 = point2;
		}
	}
}
