/*
 * Wraps another encoding and passes every count and conversion call to it unchanged, so only the
 * byte-order preamble differs: the wrapped encoding's preamble is returned only when the flag is
 * set.
 */
using System.Text;

namespace Certificates
{
	/// <summary>
	/// A wrapper for the Encoding type. Provides partial portability between .NET Client and mobileFramework
	/// </summary>
	internal class DelegatingEncoding : Encoding
	{
		private Encoding innerEncoding;
		private bool emitIdentifier;
		public DelegatingEncoding(Encoding encoding, bool encoderShouldEmitUTF8Identifier)
		{
			innerEncoding = encoding;
			emitIdentifier = encoderShouldEmitUTF8Identifier;
		}

		/// <summary>
		/// Without the flag, GetPreamble returns an empty array, so writers that emit a preamble
		/// write none.
		/// </summary>
		internal DelegatingEncoding(Encoding encoding) : this(encoding, false) { }

		public override byte[] GetPreamble()
		{
			if (emitIdentifier)
			{
				return innerEncoding.GetPreamble();
			}
			else
			{
				// Each call returns the same shared empty array.
				return LineEndings.EmptyByteArray;
			}
		}

		public override int GetByteCount(char[] chars, int index, int count)
		{
			return innerEncoding.GetByteCount(chars, index, count);
		}

		public override int GetBytes(char[] chars, int charIndex, int count, byte[] bytes, int byteIndex)
		{
			return innerEncoding.GetBytes(chars, charIndex, count, bytes, byteIndex);
		}

		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			return innerEncoding.GetCharCount(bytes, index, count);
		}

		public override int GetChars(byte[] bytes, int byteIndex, int count, char[] chars, int charIndex)
		{
			return innerEncoding.GetChars(bytes, byteIndex, count, chars, charIndex);
		}

		/// <summary>
		/// Maximum counts come from the inner encoding, so buffers sized from them fit its worst
		/// case.
		/// </summary>
		public override int GetMaxByteCount(int charCount)
		{
			return innerEncoding.GetMaxByteCount(charCount);
		}

		public override int GetMaxCharCount(int byteCount)
		{
			return innerEncoding.GetMaxCharCount(byteCount);
		}
	}
}
