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

		internal ObjectList Attributes;
		internal ObjectList Namespaces;
		internal string Text = "";
		internal int TagStart;
		internal int TagEnd;
		internal int ContentStart;
		internal int ContentEnd;

		public DomElement(DomElement parent, ElementInfo name, ObjectList attributes, ObjectList namespaces, int tagStart, int contentStart)
		{
			this.parent = parent;
			this.name = name;
			Attributes = attributes;
			Namespaces = namespaces;
			TagStart = tagStart;
			ContentStart = contentStart;
		}

		public DomElement GetParent() { return parent; }

		/// <summary>The name with its namespace URI ("uri/local", or the local name with no URI).</summary>
		public string GetExpandedName()
		{
			string uri = name.NamespaceUri;
			return uri.Length > 0 && !uri.EndsWith("/", StringComparison.Ordinal) ? uri + "/" + name.LocalName : uri + name.LocalName;
		}

		/// <summary>The name as written (with its prefix).</summary>
		public string GetQualifiedName() { return name.QualifiedName; }

		public string GetLocalName() { return name.LocalName; }

		public string GetNamespaceUri() { return name.NamespaceUri; }

		public string GetPrefix() { return name.Prefix; }

		public int CountChildren() { return childCount; }

		public int GetChildCount() { return childCount; }

		public int ChildCount() { return childCount; }

		public string GetTextValue() { return Text; }

		public string GetText() { return Text; }

		public void SetText(string text) { Text = text; }

		/// <summary>The path from the root, "/a/b/c".</summary>
		public string GetPath()
		{
			return (parent != null ? parent.GetPath() : "") + "/" + GetQualifiedName();
		}

		public ObjectList GetChildren()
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
		public DomElement ChildAt(int index)
		{
			DomElement child = firstChild;
			while (index-- > 0 && child != null)
			{
				child = child.next;
			}
			return child;
		}

		public DomElement GetChild(int index) { return ChildAt(index); }

		public bool HasName(string text)
		{
			return text.Length == 0 || text.Equals("*") || string.Equals(name.QualifiedName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(name.LocalName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(GetExpandedName(), text, StringComparison.OrdinalIgnoreCase);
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
		public string LookupNamespaceUri(string prefixOrUri)
		{
			for (int i = 0; i < Namespaces.Count; i++)
			{
				NamespaceBinding binding = (NamespaceBinding)Namespaces[i];
				if (binding.Prefix.Equals(prefixOrUri) || binding.GetUri().Equals(prefixOrUri))
				{
					return binding.GetUri();
				}
			}
			return parent == null ? "" : parent.LookupNamespaceUri(prefixOrUri);
		}

		public void AppendChild(DomElement child)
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
		public void RemoveChild(DomElement child)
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

		public void ClearChildren()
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
		public DomElement SelectPath(Tokenizer tokenizer, bool matchSelf)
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
					string uri = LookupNamespaceUri(step.Substring(0, index).Trim());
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
				return result.SelectPath(tokenizer, false);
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
			for (int i = 0; i < Attributes.Count; i++)
			{
				AttributeRecord record = (AttributeRecord)Attributes[i];
				if ((prefix.Length == 0 || record.GetPrefix().Equals(prefix)) && record.GetLocalName().Equals(attribute) && record.GetValue().Equals(value))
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
		internal string Prefix;
		internal string LocalName;
		internal string NamespaceUri;
		internal string QualifiedName;

		public ElementInfo(string name) : this("", name, "", name)
		{
		}

		public ElementInfo(string prefix, string localName, string namespaceUri, string qualifiedName)
		{
			Prefix = prefix;
			LocalName = localName;
			NamespaceUri = namespaceUri;
			QualifiedName = qualifiedName;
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

		public string GetLocalName() { return localName; }

		public string GetValue() { return value; }

		public string GetPrefix() { return prefix; }

		public void SetNamespaceUri(string uri) { namespaceUri = uri; }
	}

	/// <summary>A namespace declaration: the URI and the prefix bound to it.</summary>
	internal class NamespaceBinding
	{
		private readonly string uri;
		internal string Prefix;

		public NamespaceBinding(string uri, string prefix)
		{
			this.uri = uri;
			Prefix = prefix;
		}

		public string GetUri() { return uri; }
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

		public void Clear()
		{
			scopes.Clear();
			current = null;
			emptyScopes = 0;
		}

		public IList<NamespaceBinding> GetCurrentBindings() { return current; }

		public void AddBinding(NamespaceBinding binding)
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
		public void OpenScope()
		{
			current = null;
			emptyScopes++;
		}

		/// <summary>Closes the scope of the innermost element.</summary>
		public void CloseScope()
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
		public NamespaceBinding FindBinding(string prefix)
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
					if (prefix.Equals(binding.Prefix))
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

		public string Intern(StringBuilder buffer, int start, int end)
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
		void OnText(string text);
		void OnNamespaceDeclared(string prefix, string uri);
		void OnNamespaceEnd(string uri);
		void OnIgnorableText(string text);
		void OnEntity(string name, string[] value);
		void OnStartElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty);
		void OnEndElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty);
		void OnXmlDeclaration(string text);
		void OnComment(string text);
		void OnDoctype(string name, string content);
		void OnDoctypeName(string text);
		void OnError(int code, string message);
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
		public bool IsMatched() { return cursor.IsMatched(); }

		public string GetGroupValue(int group) { return cursor.GetGroupValue(group); }

		/// <summary>Moves to the next match.</summary>
		public bool MoveNext() { return cursor.MoveNext(); }
	}

	internal static class PatternMatcherExtensions
	{
		/// <summary>The matches of the pattern in input.</summary>
		public static RegexMatch FindMatches(this PatternMatcher pattern, string input)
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
		public void Execute(MarkupReader reader, string path)
		{
			reader.ValidateXPath(path);
		}

		/// <summary>Reads the document from the stream, then the reader's path applies to it.</summary>
		public void ExecuteStream(MarkupReader reader, Collections.TransferStream stream, bool keepState)
		{
			reader.ParseStream(stream);
		}
	}

	/// <summary>Selects the element of a path in the reader's document tree.</summary>
	internal class XPathNodeSelector
	{
		public void Select(MarkupReader reader, string path)
		{
			reader.ValidateXPath(path);
		}
	}
}
