/*
 * Holds sixteen uint words, Word0 to Word15, which the table builders use for field values,
 * denominators and inverses. The parameterless constructor leaves every word at zero.
 */
namespace Sftp
{
	internal class UIntVector16
	{
		public uint Word0;
		public uint Word1;
		public uint Word2;
		public uint Word3;
		public uint Word4;
		public uint Word5;
		public uint Word6;
		public uint Word7;
		public uint Word8;
		public uint Word9;
		public uint Word10;
		public uint Word11;
		public uint Word12;
		public uint Word13;
		public uint Word14;
		public uint Word15;
		
		public UIntVector16()
		{
		}
		
		/// <summary>
		/// Each argument is stored in the word with the same number, word0 in Word0 through word15
		/// in Word15, with no checks on the values.
		/// </summary>
		public UIntVector16(uint word0, uint word1, uint word2, uint word3, uint word4, uint word5, uint word6, uint word7, uint word8, uint word9, uint word10, uint word11, uint word12, uint word13, uint word14, uint word15)
		{
			Word0 = word0;
			Word1 = word1;
			Word2 = word2;
			Word3 = word3;
			
			Word4 = word4;
			Word5 = word5;
			Word6 = word6;
			Word7 = word7;
			
			Word8 = word8;
			Word9 = word9;
			Word10 = word10;
			Word11 = word11;
			
			Word12 = word12;
			Word13 = word13;
			Word14 = word14;
			Word15 = word15;
		}
	}
}
