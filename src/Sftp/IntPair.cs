/*
 * Holds two plain int fields, First and Second, both zero until assigned.
 */
namespace Sftp
{
	internal class IntPair
	{
		public int First;
		public int Second;
		
		public IntPair()
		{
		}
	}
}
