namespace Sftp
{
	
	
	/// <summary>
	/// Three IntVector10 coordinates, each allocated per instance so that no two triples share
	/// limbs.
	/// </summary>
	internal class ProjectiveTriple
	{
		public IntVector10 Point0 = new IntVector10();
		public IntVector10 Point1 = new IntVector10();
		public IntVector10 Point2 = new IntVector10();
		
		public ProjectiveTriple()
		{
		}
	}
}
