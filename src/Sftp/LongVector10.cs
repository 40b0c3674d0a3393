/*
 * Holds ten long fields, Value0 to Value9, all zero after the only constructor runs.
 */
namespace Sftp
{
	internal class LongVector10
	{
		public long Value0;
		public long Value1;
		public long Value2;
		public long Value3;
		
		public long Value4;
		public long Value5;
		public long Value6;
		public long Value7;
		
		public long Value8;
		public long Value9;
		
		public LongVector10()
		{
		}
	}
}
