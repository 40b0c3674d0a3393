namespace Sftp
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using Collections;

	/// <summary>
	/// An element of the tree the markup reader builds: its name, attributes and namespace
	/// declarations, its text, the source offsets of its tag (start and end) and of its content,
	/// and its children in order.
	/// </summary>
	internal class DomElement
	{
		private DomElement parent;
		private DomElement previous;
		private DomElement next;
		private DomElement firstChild;
		private DomElement lastChild;
		private int childCount;
		private ObjectList childCache;
		private readonly ElementInfo name;

		internal ObjectList _20C;
		internal ObjectList _ZTd;
		internal string _6lC = "";
		internal int _JZB;
		internal int _VeC;
		internal int _Rjc;
		internal int _X3;

		public DomElement(DomElement parent, ElementInfo name, ObjectList attributes, ObjectList namespaces, int tagStart, int contentStart)
		{
			this.parent = parent;
			this.name = name;
			_20C = attributes;
			_ZTd = namespaces;
			_JZB = tagStart;
			_Rjc = contentStart;
		}

		public DomElement _pEA() { return parent; }

		/// <summary>The name with its namespace URI ("uri/local", or the local name with no URI).</summary>
		public string _2Sd()
		{
			string uri = name._MCb;
			return uri.Length > 0 && !uri.EndsWith("/", StringComparison.Ordinal) ? uri + "/" + name._X0 : uri + name._X0;
		}

		/// <summary>The name as written (with its prefix).</summary>
		public string _vbC() { return name._eJd; }

		public string _M1c() { return name._X0; }

		public string _ggB() { return name._MCb; }

		public string _ubb() { return name._vcB; }

		public int _4rb() { return childCount; }

		public int _BUc() { return childCount; }

		public int ChildCount() { return childCount; }

		public string _sPB() { return _6lC; }

		public string GetText() { return _6lC; }

		public void _bwb(string text) { _6lC = text; }

		/// <summary>The path from the root, "/a/b/c".</summary>
		public string _mEd()
		{
			return (parent != null ? parent._mEd() : "") + "/" + _vbC();
		}

		public ObjectList _RM()
		{
			if (childCache == null)
			{
				childCache = new ObjectList();
				for (DomElement child = firstChild; child != null; child = child.next)
				{
					childCache.Add(child);
				}
			}
			return childCache;
		}

		/// <summary>The child at index (the first for a negative index, null past the end).</summary>
		public DomElement _p5C(int index)
		{
			DomElement child = firstChild;
			while (index-- > 0 && child != null)
			{
				child = child.next;
			}
			return child;
		}

		public DomElement GetChild(int index) { return _p5C(index); }

		public bool HasName(string text)
		{
			return text.Length == 0 || text.Equals("*") || string.Equals(name._eJd, text, StringComparison.OrdinalIgnoreCase) || string.Equals(name._X0, text, StringComparison.OrdinalIgnoreCase) || string.Equals(_2Sd(), text, StringComparison.OrdinalIgnoreCase);
		}

		public DomElement FindChild(string text)
		{
			for (DomElement child = firstChild; child != null; child = child.next)
			{
				if (child.HasName(text))
				{
					return child;
				}
			}
			return null;
		}

		/// <summary>The URI of a prefix (or the URI itself) declared here or on an ancestor; "" when none.</summary>
		public string _w4A(string prefixOrUri)
		{
			for (int i = 0; i < _ZTd.Count; i++)
			{
				NamespaceBinding binding = (NamespaceBinding)_ZTd[i];
				if (binding._vcB.Equals(prefixOrUri) || binding._qwB().Equals(prefixOrUri))
				{
					return binding._qwB();
				}
			}
			return parent == null ? "" : parent._w4A(prefixOrUri);
		}

		public void _LgB(DomElement child)
		{
			child.parent = this;
			childCount++;
			child.previous = lastChild;
			child.next = null;
			if (lastChild == null)
			{
				firstChild = child;
			}
			else
			{
				lastChild.next = child;
			}
			lastChild = child;
			childCache = null;
		}

		/// <summary>Removes a direct child; the child keeps its own links.</summary>
		public void _cbb(DomElement child)
		{
			if (child.parent != this)
			{
				return;
			}
			childCount--;
			if (child.previous == null)
			{
				firstChild = child.next;
			}
			else
			{
				child.previous.next = child.next;
			}
			if (child.next == null)
			{
				lastChild = child.previous;
			}
			else
			{
				child.next.previous = child.previous;
			}
			childCache = null;
		}

		public void _ChB()
		{
			for (DomElement child = firstChild; child != null; child = child.next)
			{
				child.parent = null;
			}
			firstChild = lastChild = null;
			childCache = null;
			childCount = 0;
		}

		/// <summary>
		/// Resolves the next "/"-separated step and the rest of the path: "." and "..", a name
		/// ("prefix:local", "*"), and one predicate: a position "[2]", an attribute "[@a='v']" or
		/// "[last()-n]". With matchSelf the step is checked against this element itself.
		/// </summary>
		public DomElement _Fxc(Tokenizer tokenizer, bool matchSelf)
		{
			DomElement result = null;
			string step = tokenizer.NextToken();
			if (step.Equals("."))
			{
				result = this;
			}
			else if (step.Equals(".."))
			{
				result = parent;
			}
			else
			{
				string predicate = "";
				int index = step.IndexOf("[", StringComparison.Ordinal);
				if (index > -1)
				{
					int end = step.IndexOf("]", index, StringComparison.Ordinal);
					predicate = (end < 0 ? step.Substring(index + 1) : step.Substring(index + 1, end - index - 1)).Trim();
					step = step.Substring(0, index).Trim();
				}
				index = step.IndexOf(":", StringComparison.Ordinal);
				if (index != -1)
				{
					string uri = _w4A(step.Substring(0, index).Trim());
					if (uri.Length == 0)
					{
						return null;
					}
					if (!uri.EndsWith("/", StringComparison.Ordinal))
					{
						uri += "/";
					}
					step = uri + step.Substring(index + 1).Trim();
				}
				if (matchSelf && step.Length > 0 && !HasName(step))
				{
					return null;
				}
				if (predicate.Length > 0 && (firstChild != null || matchSelf))
				{
					result = SelectByPredicate(step, predicate, matchSelf);
					if (result == null && !matchSelf)
					{
						return null;
					}
				}
				else if (!matchSelf)
				{
					result = FindChild(step);
				}
			}
			if (matchSelf)
			{
				result = this;
			}
			if (tokenizer.HasMoreTokens() && result != null)
			{
				return result._Fxc(tokenizer, false);
			}
			return result;
		}

		private DomElement SelectByPredicate(string step, string predicate, bool matchSelf)
		{
			int position;
			if (int.TryParse(predicate, out position))
			{
				if (matchSelf)
				{
					return position == 1 ? this : null;
				}
				if (position < 1 || position > childCount)
				{
					return null;
				}
				for (DomElement child = firstChild; child != null; child = child.next)
				{
					if (child.HasName(step) && --position == 0)
					{
						return child;
					}
				}
				return null;
			}
			if (predicate.StartsWith("@", StringComparison.Ordinal))
			{
				string attribute = predicate.Substring(1).Trim();
				string value = "";
				int equals = predicate.IndexOf("=", 1, StringComparison.Ordinal);
				if (equals > 1)
				{
					attribute = predicate.Substring(1, equals - 1).Trim();
					value = predicate.Substring(equals + 1).Trim().Trim('"', '\'');
				}
				if (matchSelf)
				{
					return HasAttribute(attribute, value) ? this : null;
				}
				for (DomElement child = firstChild; child != null; child = child.next)
				{
					if (child.HasName(step) && child.HasAttribute(attribute, value))
					{
						return child;
					}
				}
				return null;
			}
			if (predicate.StartsWith("last()", StringComparison.Ordinal))
			{
				int back = 0;
				int minus = predicate.IndexOf("-", StringComparison.Ordinal);
				if (minus > -1 && !int.TryParse(predicate.Substring(minus + 1).Trim(), out back))
				{
					return null;
				}
				for (DomElement child = lastChild; child != null; child = child.previous)
				{
					if (child.HasName(step) && back-- == 0)
					{
						return child;
					}
				}
			}
			return null;
		}

		private bool HasAttribute(string attribute, string value)
		{
			string prefix = "";
			int colon = attribute.IndexOf(":", StringComparison.Ordinal);
			if (colon >= 0)
			{
				prefix = attribute.Substring(0, colon);
				attribute = attribute.Substring(colon + 1);
			}
			for (int i = 0; i < _20C.Count; i++)
			{
				AttributeRecord record = (AttributeRecord)_20C[i];
				if ((prefix.Length == 0 || record._APA().Equals(prefix)) && record._aiA().Equals(attribute) && record._OGC().Equals(value))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>The name of an element or attribute: prefix, local name, namespace URI and the name as written.</summary>
	internal class ElementInfo
	{
		internal string _vcB;
		internal string _X0;
		internal string _MCb;
		internal string _eJd;

		public ElementInfo(string name) : this("", name, "", name)
		{
		}

		public ElementInfo(string prefix, string localName, string namespaceUri, string qualifiedName)
		{
			_vcB = prefix;
			_X0 = localName;
			_MCb = namespaceUri;
			_eJd = qualifiedName;
		}
	}

	/// <summary>An attribute as read: its local name, namespace URI, prefix and value.</summary>
	internal class AttributeRecord
	{
		private readonly string localName;
		private string namespaceUri;
		private readonly string prefix;
		private readonly string value;

		public AttributeRecord(string localName, string namespaceUri, string prefix, string value)
		{
			this.localName = localName;
			this.namespaceUri = namespaceUri;
			this.prefix = prefix;
			this.value = value;
		}

		public string _aiA() { return localName; }

		public string _OGC() { return value; }

		public string _APA() { return prefix; }

		public void _UNA(string uri) { namespaceUri = uri; }
	}

	/// <summary>A namespace declaration: the URI and the prefix bound to it.</summary>
	internal class NamespaceBinding
	{
		private readonly string uri;
		internal string _vcB;

		public NamespaceBinding(string uri, string prefix)
		{
			this.uri = uri;
			_vcB = prefix;
		}

		public string _qwB() { return uri; }
	}

	/// <summary>
	/// The namespace declarations in scope, one list per open element; an element that declares
	/// none holds no list, only a count.
	/// </summary>
	internal class NamespaceScope
	{
		private readonly List<IList<NamespaceBinding>> scopes = new List<IList<NamespaceBinding>>();
		private IList<NamespaceBinding> current;
		private int emptyScopes;

		public void _P0B()
		{
			scopes.Clear();
			current = null;
			emptyScopes = 0;
		}

		public IList<NamespaceBinding> _nqB() { return current; }

		public void _8ib(NamespaceBinding binding)
		{
			if (current == null)
			{
				for (int i = 0; i < emptyScopes - 1; i++)
				{
					scopes.Add(null);
				}
				emptyScopes = 0;
				current = new List<NamespaceBinding>();
				scopes.Add(current);
			}
			current.Add(binding);
		}

		/// <summary>Opens the scope of an element.</summary>
		public void _ctc()
		{
			current = null;
			emptyScopes++;
		}

		/// <summary>Closes the scope of the innermost element.</summary>
		public void _MaA()
		{
			if (emptyScopes > 0)
			{
				emptyScopes--;
				if (emptyScopes != 0)
				{
					return;
				}
			}
			else if (scopes.Count > 0)
			{
				scopes.RemoveAt(scopes.Count - 1);
			}
			current = scopes.Count > 0 ? scopes[scopes.Count - 1] : null;
		}

		/// <summary>The nearest declaration of a prefix, or null.</summary>
		public NamespaceBinding _i2c(string prefix)
		{
			prefix = prefix ?? "";
			for (int i = scopes.Count - 1; i >= 0; i--)
			{
				if (scopes[i] == null)
				{
					continue;
				}
				foreach (NamespaceBinding binding in scopes[i])
				{
					if (prefix.Equals(binding._vcB))
					{
						return binding;
					}
				}
			}
			return null;
		}
	}

	/// <summary>Names read from the input, each text kept once.</summary>
	internal class NameTable
	{
		private readonly Dictionary<string, string> names = new Dictionary<string, string>();

		public string _Bfc(StringBuilder buffer, int start, int end)
		{
			string text = buffer.ToString(start, end - start);
			string known;
			if (names.TryGetValue(text, out known))
			{
				return known;
			}
			names[text] = text;
			return text;
		}
	}

	/// <summary>The receiver of the markup reader's events, handed in as its owner.</summary>
	internal interface MarkupHandler
	{
		void _8z(string text);
		void _Xhd(string prefix, string uri);
		void _vSA(string uri);
		void _QEc(string text);
		void _iiC(string name, string[] value);
		void _dkc(string namespaceUri, string localName, string qualifiedName, bool isEmpty);
		void _l0(string namespaceUri, string localName, string qualifiedName, bool isEmpty);
		void _tud(string text);
		void _EsA(string text);
		void _E9C(string name, string content);
		void _t9A(string text);
		void _TDA(int code, string message);
	}

	/// <summary>The matches of a pattern in one input, walked one after another.</summary>
	internal class RegexMatch
	{
		private readonly Certificates.MatchCursor cursor;

		public RegexMatch(Certificates.MatchCursor cursor)
		{
			this.cursor = cursor;
		}

		/// <summary>Whether there is a match.</summary>
		public bool _6Zc() { return cursor.IsMatched(); }

		public string _aPB(int group) { return cursor.GetGroupValue(group); }

		/// <summary>Moves to the next match.</summary>
		public bool _7IA() { return cursor.MoveNext(); }
	}

	internal static class PatternMatcherExtensions
	{
		/// <summary>The matches of the pattern in input.</summary>
		public static RegexMatch _P7b(this PatternMatcher pattern, string input)
		{
			return new RegexMatch(pattern.Match(input));
		}
	}
}

namespace Sftp
{
	/// <summary>Runs a path over the reader's document: the element it selects becomes current.</summary>
	internal class XPathExecutor
	{
		public void _Po(MarkupReader reader, string path)
		{
			reader.ValidateXPath(path);
		}

		/// <summary>Reads the document from the stream, then the reader's path applies to it.</summary>
		public void _G3(MarkupReader reader, Collections.TransferStream stream, bool keepState)
		{
			reader.ParseStream(stream);
		}
	}

	/// <summary>Selects the element of a path in the reader's document tree.</summary>
	internal class XPathNodeSelector
	{
		public void _vFB(MarkupReader reader, string path)
		{
			reader.ValidateXPath(path);
		}
	}
}
