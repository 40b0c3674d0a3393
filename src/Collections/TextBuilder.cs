using System.Text;

namespace Collections
{
	/// <summary>
	/// Mutable text (a StringBuilder that callers extend and read back). The Certificates folders
	/// reach it as FileSystem.CharAccumulator / Asn1Io.TextBuilder.
	/// </summary>
	internal class TextBuilder
	{
		private readonly StringBuilder text;

		internal TextBuilder() { text = new StringBuilder(); }

		internal TextBuilder(int capacity) { text = new StringBuilder(capacity); }

		public TextBuilder Append(object value) { text.Append(value); return this; }

		public TextBuilder AppendObject(object value) { return Append(value); }

		public TextBuilder AppendValue(object value) { return Append(value); }

		public TextBuilder _X6B(object value) { return Append(value); }

		public TextBuilder AppendChar(char value) { return Append(value); }

		public int Length { get { return text.Length; } }

		public int TextLength { get { return text.Length; } }

		public void SetLength(int length) { text.Length = length; }

		public void SetTextLength(int length) { text.Length = length; }

		public override string ToString() { return text.ToString(); }

		public string GetText() { return text.ToString(); }

		public string ToText() { return text.ToString(); }

		public string GetContents() { return text.ToString(); }
	}
}

namespace FileSystem
{
	internal class CharAccumulator : Collections.TextBuilder
	{
		internal CharAccumulator() { }

		internal CharAccumulator(int capacity) : base(capacity) { }

		public string GetResult() { return ToString(); }

		public string GetString() { return ToString(); }
	}

	internal class TextBuilder : CharAccumulator { }
}
