/*
 * Turns CRLF-separated header text into a list of HeaderField name and value pairs, joining folded
 * lines that start with a space or tab, and writes such lists back out. An instance keeps the raw
 * text and a parsed list that only Parse refreshes after SetText; the static helpers work on any
 * HeaderField list.
 */
using System;

namespace Sftp
{
	internal class HeaderCollection
	{
		private static bool IsWhitespace(char value)
		{
			return value == ' ' || value == '\t';
		}
		
		private string text = "";
		
		private Runtime2.ObjectList headers = new Runtime2.ObjectList();
		
		internal HeaderCollection()
		{
		}
		
		internal HeaderCollection(string value)
		{
			SetText(value);
			Parse();
		}
		
		public void SetText(string value)
		{
			text = value;
		}
		
		public int GetHeaderCount()
		{
			return headers.Count;
		}
		
		public string GetName(int index)
		{
			return ((HeaderField)headers[index]).GetName();
		}
		
		public string GetValue(int index)
		{
			return ((HeaderField)headers[index]).GetValue();
		}
		
		/// <summary>
		/// Call Parse to split the headers stored in the string into a list.  Have to call this after each
		/// call to SetText.
		/// </summary>
		public void Parse()
		{
			ParseInto(headers, text);
		}
		
		/// <summary>
		/// Returns the text before the first colon, or the whole line when there is none. Null,
		/// empty and folded lines starting with a space or tab give an empty name.
		/// </summary>
		internal static string ParseName(string line)
		{
			if (line == null || line.Length == 0 || HeaderCollection.IsWhitespace(line[0]))
			{
				return "";
			}
			int colon = line.IndexOf(':');
			if (colon == -1)
			{
				colon = line.Length;
			}
			return ByteUtil.SubstringRange(line, 0, colon);
		}

		/// <summary>
		/// A plain colon is used only when no colon followed by a space exists, so "A:b: c" yields
		/// "c", not "b: c". A folded line is returned whole.
		/// </summary>
		internal static string ParseValue(string line)
		{
			if (line == null || line.Length == 0 || HeaderCollection.IsWhitespace(line[0]))
			{
				return ByteUtil.SubstringFrom(line, 0);
			}
			int colon = line.IndexOf(": ", StringComparison.Ordinal);
			if (colon != -1)
			{
				return ByteUtil.SubstringFrom(line, colon + 2);
			}
			colon = line.IndexOf(':');
			if (colon == -1)
			{
				return "";
			}
			return ByteUtil.SubstringFrom(line, colon + 1);
		}
		
		/// <summary>
		///Call Parse to split the headers stored in the string into a list.
		/// </summary>
		public static void ParseInto(Runtime2.ObjectList list, string source)
		{
			ParseHeaders(list, source, null);
		}
		
		/// <summary>
		/// Clears the list first. When error is given, slot 0 gets a message for each line lacking
		/// an unquoted colon, so only the last such line is reported, and that line is dropped.
		/// </summary>
		public static void ParseHeaders(Runtime2.ObjectList list, string source, string[] error)
		{
			list.Clear();
			if (source == null || source.Length == 0)
			{
				return;
			}
			int position = 0;
			while (position < source.Length)
			{
				string line = "";
				// Gathers one logical line: a CRLF followed by a space or tab continues the header
				// with the CRLF kept inside, so "A: 1\r\n 2\r\nB: 3" gives "A: 1\r\n 2" and "B:
				// 3".
				while (position < source.Length)
				{
					int end = source.IndexOf("\r\n", position, StringComparison.Ordinal);
					if (end == -1)
					{
						int start = position;
						position = source.Length;
						line += ByteUtil.SubstringFrom(source, start);
						break;
					}
					else
					{
						line += ByteUtil.SubstringRange(source, position, end);
						position = end + 2;
						if (position == source.Length || !HeaderCollection.IsWhitespace(source[position]))
						{
							break;
						}
						line += "\r\n";
					}
				}
				if (line.Length != 0)
				{
					int index = 0;
					bool quoted = false;
					// The name ends at the first colon outside double quotes, so a quoted name may
					// contain colons.
					for (/**/; index < line.Length; index++)
					{
						char current = line[index];
						if (current == '"')
						{
							quoted = !quoted;
						}
						if (current == ':' && !quoted)
						{
							break;
						}
					}
					if (index >= line.Length)
					{
						if (error != null)
						{
							error[0] = ("Invalid header line '" + line + "'.");
						}
					}
					else
					{
						string name = ByteUtil.SubstringRange(line, 0, index++);
						name = name.Trim();
						for (/**/;
							 index < line.Length && HeaderCollection.IsWhitespace(line[index]);
							 index++) {
							/* empty */
						}
						string value = ByteUtil.SubstringFrom(line, index);
						// Trim strips only the ends, so a folded value keeps its inner CRLF.
						value = value.Trim();
						// An empty name, such as ": more", adds its value to the previous header,
						// if there is one, instead of starting a new one.
						if (name.Length == 0 && list.Count > 0)
						{
							((HeaderField)Runtime2.CollectionUtil.GetLast(list)).AppendValue(value);
						}
						else
						{
							list.Add(new HeaderField(name, value));
						}
					}
				}
			}
		}
		
		/// <summary>
		/// An unnamed header is written as a line starting with a space, which ParseHeaders reads
		/// back as a continuation of the previous header.
		/// </summary>
		public static string Serialize(Runtime2.ObjectList list)
		{
			string result = "";
			for (int i = 0; i < list.Count; i++)
			{
				HeaderField header = (HeaderField)list[i];
				if (header.GetName().Length > 0)
				{
					result = result + header.GetName() + ":";
				}
				result = result + " " + header.GetValue() + "\r\n";
			}
			return result;
		}
		
		public static bool ContainsName(Runtime2.ObjectList list, string name)
		{
			for (int i = 0; i < list.Count; i++)
			{
				HeaderField header = (HeaderField)list[i];
				if (header.IsNamed(name))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns the first header IsNamed accepts, or null when none matches or the list is null.
		/// </summary>
		public static HeaderField FindHeader(Runtime2.ObjectList list, string name)
		{
			if (list == null)
			{
				return null;
			}
			for (int i = 0; i < list.Count; i++)
			{
				HeaderField header = (HeaderField)list[i];
				if (header.IsNamed(name))
				{
					return header;
				}
			}
			return null;
		}
		
		public static string GetHeaderValue(Runtime2.ObjectList list, string name)
		{
			HeaderField header = FindHeader(list, name);
			if (header != null)
			{
				return header.GetValue();
			}
			return "";
		}
		
		/// <summary>
		/// Drops each CRLF followed by a space or tab, keeping the whitespace, and keeps the others
		/// except a final CRLF; "a\r\n b\r\nc" becomes "a b\r\nc".
		/// </summary>
		public static string UnfoldLines(string source)
		{
			string result = "";
			int position = 0;
			while (position < source.Length)
			{
				int end = source.IndexOf("\r\n", position, StringComparison.Ordinal);
				if (end < 0)
				{
					result += ByteUtil.SubstringFrom(source, position);
					position = source.Length;
				}
				else
				{
					result += ByteUtil.SubstringRange(source, position, end);
					position = end + 2;
					if (position < source.Length && !HeaderCollection.IsWhitespace(source[position]))
					{
						result += "\r\n";
					}
				}
			}
			return result;
		}
	}
}
