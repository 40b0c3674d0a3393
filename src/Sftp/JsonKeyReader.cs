using System;
using System.Globalization;
using System.Text;

namespace Sftp
{
	/// <summary>
	/// A JSON document read into a tree and walked by paths: "/json/" is the top value and
	/// "/json/name" a member of it. The JWK loader reads its members this way.
	/// </summary>
	internal class JsonKeyReader
	{
		private int pathMode;
		private bool lenient;
		private bool caseSensitive;
		private JsonProperty document;
		private JsonProperty current;
		private string text;
		private int position;

		public JsonKeyReader(object owner, object settings)
		{
		}

		/// <summary>How paths are written; 1 is the "/json/name" form, the only one read here.</summary>
		public void SetMode(int mode)
		{
			pathMode = mode;
		}

		/// <summary>Relaxed parsing: a comma may end an object or array.</summary>
		public void SetLenient(bool value)
		{
			lenient = value;
		}

		/// <summary>Member names in paths are matched case-sensitively.</summary>
		public void SetTolerant(bool value)
		{
			caseSensitive = value;
		}

		public void Load(string json)
		{
			text = json;
			position = 0;
			document = new JsonProperty("json");
			ParseValue(document);
			SkipWhitespace();
			if (position < text.Length)
			{
				throw Error("Unexpected data after the document");
			}
			current = document;
		}

		public bool TrySelect(string path)
		{
			JsonProperty node = Find(path);
			if (node == null)
			{
				return false;
			}
			current = node;
			return true;
		}

		public void Select(string path)
		{
			if (!TrySelect(path))
			{
				throw new CryptoException(271, "JSON path not found: " + path);
			}
		}

		/// <summary>The members (or array elements) of the selected value.</summary>
		public Runtime2.ObjectList GetChildren()
		{
			Runtime2.ObjectList children = new Runtime2.ObjectList();
			foreach (JsonProperty child in current.Children)
			{
				children.Add(child);
			}
			return children;
		}

		/// <summary>The selected value: a string without its quotes, anything else as written.</summary>
		public string GetValue()
		{
			return current.Value;
		}

		/// <summary>
		/// The kind of the selected value as a digit: 0 object, 1 array, 2 string, 3 number, 4
		/// boolean, 5 null. The JWK writer reads it back to quote the value or not.
		/// </summary>
		public string GetCurrentName()
		{
			return current.Kind.ToString(CultureInfo.InvariantCulture);
		}

		private JsonProperty Find(string path)
		{
			if (document == null || pathMode != 1 || !path.StartsWith("/json", StringComparison.Ordinal))
			{
				return null;
			}
			JsonProperty node = document;
			foreach (string part in path.Substring(5).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				JsonProperty next = null;
				foreach (JsonProperty child in node.Children)
				{
					if (string.Equals(child.GetName(), part, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
					{
						next = child;
						break;
					}
				}
				if (next == null)
				{
					return null;
				}
				node = next;
			}
			return node;
		}

		private void ParseValue(JsonProperty node)
		{
			SkipWhitespace();
			if (position >= text.Length)
			{
				throw Error("Unexpected end of data");
			}
			char c = text[position];
			if (c == '{' || c == '[')
			{
				bool isObject = c == '{';
				char end = isObject ? '}' : ']';
				node.Kind = isObject ? 0 : 1;
				int start = position++;
				SkipWhitespace();
				while (position < text.Length && text[position] != end)
				{
					JsonProperty child;
					if (isObject)
					{
						if (text[position] != '"')
						{
							throw Error("Member name expected");
						}
						child = new JsonProperty(ParseString());
						SkipWhitespace();
						Expect(':');
					}
					else
					{
						child = new JsonProperty(node.Children.Count.ToString(CultureInfo.InvariantCulture));
					}
					ParseValue(child);
					node.Children.Add(child);
					SkipWhitespace();
					if (position < text.Length && text[position] == ',')
					{
						position++;
						SkipWhitespace();
						if (!lenient && position < text.Length && text[position] == end)
						{
							throw Error("Value expected");
						}
					}
					else if (position < text.Length && text[position] != end)
					{
						throw Error("',' expected");
					}
				}
				Expect(end);
				node.Value = text.Substring(start, position - start);
			}
			else if (c == '"')
			{
				node.Kind = 2;
				node.Value = ParseString();
			}
			else
			{
				int start = position;
				while (position < text.Length && ",}] \t\r\n".IndexOf(text[position]) < 0)
				{
					position++;
				}
				node.Value = text.Substring(start, position - start);
				if (node.Value == "null")
				{
					node.Kind = 5;
				}
				else if (node.Value == "true" || node.Value == "false")
				{
					node.Kind = 4;
				}
				else
				{
					double number;
					if (!double.TryParse(node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					{
						throw Error("Invalid value '" + node.Value + "'");
					}
					node.Kind = 3;
				}
			}
		}

		private string ParseString()
		{
			Expect('"');
			StringBuilder value = new StringBuilder();
			while (true)
			{
				if (position >= text.Length)
				{
					throw Error("Unterminated string");
				}
				char c = text[position++];
				if (c == '"')
				{
					return value.ToString();
				}
				if (c != '\\')
				{
					value.Append(c);
					continue;
				}
				if (position >= text.Length)
				{
					throw Error("Unterminated string");
				}
				char escape = text[position++];
				switch (escape)
				{
					case 'b': value.Append('\b'); break;
					case 'f': value.Append('\f'); break;
					case 'n': value.Append('\n'); break;
					case 'r': value.Append('\r'); break;
					case 't': value.Append('\t'); break;
					case 'u':
						if (position + 4 > text.Length)
						{
							throw Error("Invalid escape");
						}
						value.Append((char)int.Parse(text.Substring(position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
						position += 4;
						break;
					default: value.Append(escape); break;
				}
			}
		}

		private void Expect(char c)
		{
			if (position >= text.Length || text[position] != c)
			{
				throw Error("'" + c + "' expected");
			}
			position++;
		}

		private void SkipWhitespace()
		{
			while (position < text.Length && char.IsWhiteSpace(text[position]))
			{
				position++;
			}
		}

		private CryptoException Error(string message)
		{
			return new CryptoException(271, "Invalid JSON: " + message + " at " + position + ".");
		}
	}

	/// <summary>One member of a JSON document: its name, kind and value, and its children.</summary>
	internal class JsonProperty
	{
		private readonly string name;
		internal int Kind;
		internal string Value = "";
		internal System.Collections.Generic.List<JsonProperty> Children = new System.Collections.Generic.List<JsonProperty>();

		internal JsonProperty(string name)
		{
			this.name = name;
		}

		public string GetName()
		{
			return name;
		}
	}
}
