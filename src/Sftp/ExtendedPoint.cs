/*
 * Holds four IntVector10 coordinates, X, Y, Z and T, each allocated when the object is
 * constructed.
 */
namespace Sftp
{
	
	
	internal class ExtendedPoint
	{
		public IntVector10 X = new IntVector10();
		public IntVector10 Y = new IntVector10();
		public IntVector10 Z = new IntVector10();
		public IntVector10 T = new IntVector10();
		
		public ExtendedPoint()
		{
		}
	}
}
