namespace FileSystem
{
	/// <summary>
	/// Splits text into tokens separated by any of the delimiter characters; runs of delimiters
	/// are skipped unless they are asked for as tokens. Also Collections.Tokenizer.
	/// </summary>
	internal class Tokenizer
	{
		private readonly string text;
		private readonly string delimiters;
		private readonly bool returnDelimiters;
		private int position;

		internal Tokenizer(string text, string delimiters) : this(text, delimiters, false) { }

		internal Tokenizer(string text, string delimiters, bool returnDelimiters)
		{
			this.text = text;
			this.delimiters = delimiters;
			this.returnDelimiters = returnDelimiters;
		}

		private bool IsDelimiter(int index) { return delimiters.IndexOf(text[index]) >= 0; }

		private void SkipDelimiters()
		{
			if (!returnDelimiters)
				while (position < text.Length && IsDelimiter(position)) position++;
		}

		public bool HasMoreTokens()
		{
			SkipDelimiters();
			return position < text.Length;
		}

		public string NextToken()
		{
			SkipDelimiters();
			if (position >= text.Length) throw new System.InvalidOperationException("No more tokens.");
			int start = position;
			if (returnDelimiters && IsDelimiter(position)) position++;
			else while (position < text.Length && !IsDelimiter(position)) position++;
			return text.Substring(start, position - start);
		}
	}
}

namespace Collections
{
	internal class Tokenizer : FileSystem.Tokenizer
	{
		internal Tokenizer(string text, string delimiters) : base(text, delimiters) { }

		internal Tokenizer(string text, string delimiters, bool returnDelimiters) : base(text, delimiters, returnDelimiters) { }

		public bool _uLd() { return HasMoreTokens(); }
	}
}
