using System.IO;
using System.Text;


namespace FileSystem {
	
	
	class StreamUtil {
		/// <summary>
		/// Milliseconds since 1970-01-01 UTC: ticks are 100 ns, and 621355968000000000 ticks is the
		/// span from year 1 to 1970, so dividing the difference by 10000 gives ms.
		/// </summary>
		internal static long CurrentMillis() {
			System.DateTime currentTime = System.DateTime.UtcNow;
            long currentTimeTicks = currentTime.Ticks;
            //621355968000000000
            return (currentTimeTicks - 621355968000000000) / 10000;
		}
		
		internal static void CopyArray(System.Array source, int sourceIndex, System.Array destination, int destinationIndex, int length) {
			// Zero or negative lengths are a no-op instead of reaching Array.Copy.
			if (length <= 0)
				return ;
			
			System.Array.Copy(source , sourceIndex , destination , destinationIndex , length);
		}
		
		/// <summary> Creates a character output stream that uses the named character encoding to write to the given byte stream. If the encoding is null, uses the default character encoding.</summary>
		/// <param name="stream">An output stream.
		/// </param>
		/// <param name="encodingName">Character encoding name.
		/// </param>
		/// <returns>The StreamWriter.
		/// </returns>
		public static StreamWriter CreateWriter(Stream stream, System.String encodingName)
		{
			// Null or empty name uses StreamWriter's default encoding.
			if (System.String.IsNullOrEmpty(encodingName))
				return new StreamWriter(stream);
			var encoding = Encoding.GetEncoding(encodingName);
			// The static UTF8/Unicode encodings emit a byte order mark; they are swapped for
			// equivalents without one so written output starts with content, not a preamble.
			if (encoding == Encoding.UTF8)
			{
				encoding = new UTF8Encoding(false);
			}
			else if (encoding == Encoding.Unicode)
			{
				// Little-endian UTF-16 without BOM.
				encoding = new UnicodeEncoding(false, false);
			}
			else if (encoding == Encoding.BigEndianUnicode)
			{
				// Big-endian UTF-16 without BOM.
				encoding = new UnicodeEncoding(true, false);
			}

			return new StreamWriter(stream, encoding);
		}
		
		/// <summary> Creates a character input stream, using the default encoding, that reads characters from the given byte stream.</summary>
		/// <param name="stream">An input stream.
		/// </param>
		/// <returns>The StreamReader.
		/// </returns>
		public static StreamReader CreateReader(Stream stream)
		{
			return CreateReaderByName(stream, "");
		}
		
		/// <summary> Creates a character input stream that reads characters from the given byte stream and decodes them using the named encoding.</summary>
		/// <param name="stream">An input stream.
		/// </param>
		/// <param name="encodingName">Character encoding name (ASCII, ISO8859_1, UTF8, etc...).
		/// </param>
		/// <returns>The StreamReader.
		/// </returns>
		public static StreamReader CreateReaderByName(Stream stream, System.String encodingName)
		{
			// Null or empty name falls back to StreamReader's default detection.
			if (System.String.IsNullOrEmpty(encodingName))
				return new StreamReader(stream);
			else
				return new StreamReader(stream, Encoding.GetEncoding(encodingName));
		}
		
		public static StreamReader CreateReaderWithEncoding(Stream stream, Encoding encoding)
		{
			return new StreamReader(stream, encoding);
		}
	}
}
