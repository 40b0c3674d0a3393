/*
 * Holds three IntVector10 coordinates, X, Y and Z, allocated on construction.
 */
namespace Sftp
{
	
	
	internal class ProjectiveTriple
	{
		public IntVector10 X = new IntVector10();
		public IntVector10 Y = new IntVector10();
		public IntVector10 Z = new IntVector10();
		
		public ProjectiveTriple()
		{
		}
	}
}
