/*
 * Holds ten int fields, Value0 to Value9. The parameterless constructor leaves all ten at zero,
 * and the other constructor sets each one from its argument.
 */
namespace Sftp
{
	internal class IntVector10
	{
		public int Value0;
		public int Value1;
		public int Value2;
		public int Value3;
		
		public int Value4;
		public int Value5;
		public int Value6;
		public int Value7;
		
		public int Value8;
		public int Value9;
		
		public IntVector10()
		{
		}
		
		/// <summary>
		/// Arguments map one to one and in order, value0 to Value0 through value9 to Value9, with
		/// no checks on their range.
		/// </summary>
		public IntVector10(int value0, int value1, int value2, int value3, int value4, int value5, int value6, int value7, int value8, int value9)
		{
			Value0 = value0;
			Value1 = value1;
			Value2 = value2;
			Value3 = value3;
			
			Value4 = value4;
			Value5 = value5;
			Value6 = value6;
			Value7 = value7;
			
			Value8 = value8;
			Value9 = value9;
		}
	}
}
