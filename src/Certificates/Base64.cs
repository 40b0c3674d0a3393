namespace Certificates
{
	/// <summary>
	/// The runtime's format codec as a component: input bytes are encoded (direction 2) or decoded
	/// (direction 1) in a format (1 Base64, 8 hex) by ByteArrayHelper's Encode and Decode; Base64
	/// output is broken into lines of the maximum line length when it is longer.
	/// </summary>
	internal class Base64
	{
		private int format = 1;
		private int maxLineLength = 76;
		private byte[] input = new byte[0];
		private byte[] output = new byte[0];

		public Base64(object owner, object context)
		{
		}

		public void SetFormat(int value) { format = value; }

		public void SetMaxLineLength(int value) { maxLineLength = value; }

		public void SetInput(byte[] data) { input = data ?? new byte[0]; }

		public byte[] GetOutput() { return output; }

		public void Encode(int direction)
		{
			try
			{
				if (direction == 1)
				{
					output = ByteArrayHelper.Decode(format, input);
				}
				else if (format == 1 && maxLineLength > 0 && (input.Length + 2) / 3 * 4 > maxLineLength)
				{
					output = ByteArrayHelper.EncodeBase64(input, 0, input.Length, true, maxLineLength);
				}
				else
				{
					output = ByteArrayHelper.Encode(format, input);
				}
			}
			catch (System.FormatException error)
			{
				throw new CngException(error.Message);
			}
		}

		/// <summary>
		/// The byte that two hex digits (ASCII) at the offset stand for, as in "%41".
		/// </summary>
		public static byte HexToByte(byte[] data, int offset)
		{
			return ByteArrayHelper.FromHex(System.Text.Encoding.ASCII.GetString(data, offset, 2))[0];
		}
	}
}
