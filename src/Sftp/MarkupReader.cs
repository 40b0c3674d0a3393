/*
 * Scans XML-like text one character at a time with a state machine in ParseChars. Along the way it
 * raises handler callbacks for text, elements, attributes, entities, comments, declarations and
 * sections, and can build a DomElement tree for later XPath-style navigation. Input arrives
 * through WriteText, WriteCharBuffer, ParseFile or ParseStream: each appends to inputBuffer and
 * then ProcessUpTo scans from position to the new end, so a document can be fed in pieces and
 * parsing resumes in whatever state the last piece left. Every token boundary is an offset into
 * inputBuffer; when content caching is off, CompactBuffer drops the consumed prefix before each
 * append and shifts all offsets down. EndDocument checks balance and end state after the last
 * piece, ClearDocument and ResetState return to an empty start, and SelectNode and TrySelectXPath
 * move currentNode and swap in that node's attribute and namespace lists.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Management;
using System.Windows.Forms;
using System.IO;
using System.Text;
using Collections;
namespace Sftp
{
	/// <summary>
	/// Encoding handling (SetEncoding, GetEncoding), error reporting (SetLastError,
	/// ThrowPendingErrors) and the file error codes used in ParseFile and ParseStream come from the
	/// inherited members, not from this class.
	/// </summary>
	internal class MarkupReader : ConnectionDefaults
	{
		/// <summary>
		/// Size of the char array ParseFile reads from the text reader on each pass; ParseStream
		/// uses its own 4096-char array instead.
		/// </summary>
		public const int BufferSize = 10000;

		/// <summary>
		/// Error codes carried by the CryptoException instances this class throws;
		/// CheckElementIndex and CheckNamespaceIndex use the literal 202, and
		/// LookupElementNamespace also reports unknown element prefixes under ErrorInvalidIndex.
		/// </summary>
		public const int ErrorUnbalancedElement = 201;

		public const int ErrorInvalidIndex = 202;

		public const int ErrorAttributePrefix = 203;

		public const int ErrorInvalidCharacter = 204;

		public const int ErrorInvalidState = 205;

		public const int ErrorUnclosedDocument = 206;

		public const int ErrorInvalidXPath = 207;

		public const int ErrorCodeSpare208 = 208;

		public const int ErrorCodeSpare209 = 209;

		public const int ErrorDomUnavailable = 210;

		/// <summary>
		/// Thrown by GetAttributeValueByName and GetAttributeValueMatching only when
		/// errorOnEmptyAttribute is set; otherwise a missing attribute reads as "".
		/// </summary>
		public const int ErrorAttributeMissing = 107;

		public const int ErrorCodeSpareLarge = 10201;

		/// <summary>
		/// Mode values for EmitText: 0 sends the whole pending run as text, 1 sends it as ignorable
		/// text, 2 splits trailing whitespace off as ignorable, 3 sends the run minus trailing
		/// whitespace and keeps that whitespace pending.
		/// </summary>
		private const int FlushNormal = 0;

		private const int FlushIgnorable = 1;

		private const int FlushFinal = 2;

		private const int FlushLine = 3;

		/// <summary>
		/// Parser states used by ParseChars; the values are not contiguous, and ClearDocument and
		/// EndDocument test the raw numbers 0, 8 and 14, which are StateText, StateAfterMarkup and
		/// StateTextEntity.
		/// </summary>
		private const int StateText = 0;

		private const int StateTagStart = 1;

		private const int StateMarkupOpen = 2;

		private const int StateInTag = 3;

		private const int StateAttributeName = 4;

		private const int StateAfterAttributeName = 5;

		private const int StateBeforeAttributeValue = 6;

		private const int StateUnquotedValue = 7;

		private const int StateAfterMarkup = 8;

		private const int StateReserved9 = 9;

		private const int StateReserved10 = 10;

		private const int StateSingleQuotedValue = 11;

		private const int StateDoubleQuotedValue = 12;

		private const int StateEndTagStart = 13;

		private const int StateEndTagName = 29;

		private const int StateTextEntity = 14;

		private const int StateUnquotedEntity = 15;

		private const int StateSingleQuotedEntity = 16;

		private const int StateDoubleQuotedEntity = 17;

		private const int StateAfterEndTag = 18;

		private const int StateCommentStart = 19;

		private const int StateComment = 20;

		private const int StateCommentDash = 30;

		private const int StateCommentEnd = 31;

		private const int StateProcessingInstruction = 21;

		private const int StateDeclarationStart = 22;

		private const int StateDeclaration = 23;

		private const int StateCData = 24;

		private const int StateSection = 25;

		private const int StateDeclSingleQuote = 26;

		private const int StateDeclDoubleQuote = 27;

		private const int StateDeclBracket = 28;

		/// <summary>
		/// Bits stored per character in the class tables; a character can carry several, and 6 in
		/// the static constructor means both name-start and name-char.
		/// </summary>
		private const byte WhitespaceFlag = 1;

		private const byte NameStartFlag = 2;

		private const byte NameCharFlag = 4;

		/// <summary>
		/// Bits of badPrefixFlags; a set bit makes an unknown prefix go to OnError and resolve to
		/// "" instead of throwing.
		/// </summary>
		private const int BadAttributePrefixFlag = 1;

		private const int BadElementPrefixFlag = 2;

		protected internal const int DefaultMode = 0;

		protected internal const int AlternateMode = 1;

		/// <summary>
		/// When an element with this name opens, in any letter case, start tags inside it are read
		/// back as text until a matching end tag clears insideScript.
		/// </summary>
		private const string ScriptTag = "SCRIPT";

		private const string XmlnsPrefix = "xmlns";

		private const string UnbalancedTagMessage = "Unbalanced element tag: ";

		/// <summary>
		/// Used only by EndXmlDeclaration: group 1 is the name, group 3 the value, which may be
		/// single-quoted, double-quoted or a bare run of word characters.
		/// </summary>
		private static PatternMatcher attributePattern;

		/// <summary>
		/// One byte per UTF-16 code unit, indexed directly by a char, shared by every reader until
		/// one calls EnsureOwnCharClasses.
		/// </summary>
		public static byte[] CharClassTable;

		/// <summary>
		/// Current ParseChars state; it persists between feeds so a tag split across two WriteText
		/// calls continues where it stopped.
		/// </summary>
		private int state;

		/// <summary>
		/// Interns element and attribute names read from inputBuffer; ResetState replaces it with a
		/// fresh table.
		/// </summary>
		private NameTable nameTable;

		private string elementName;

		private string attributeName;

		/// <summary>
		/// Holds the text being parsed; position, the raw/text/token/entity offsets and DomElement
		/// offsets all index into it.
		/// </summary>
		protected internal StringBuilder inputBuffer;

		/// <summary>
		/// Enables namespace scoping, the open-element balance check and, through IsLenient, the
		/// strict character checks.
		/// </summary>
		private bool trackElements;

		private bool buildDom;

		/// <summary>
		/// When true, IsLenient returns true even while elements are tracked, switching off the
		/// strict character errors.
		/// </summary>
		private bool allowReservedCharacters;

		/// <summary>
		/// Set by any '&lt;' in text; EndDocument refuses a tracked document in which it was never
		/// set.
		/// </summary>
		private bool markupFound;

		private bool htmlComments;

		/// <summary>
		/// Qualified names of start tags still open, innermost last; EndElement compares each end
		/// tag with the last entry.
		/// </summary>
		protected internal ObjectList openElements;

		private NamespaceScope namespaceScope;

		/// <summary>
		/// Namespace bindings of the element being read, or of the selected node after
		/// TrySelectXPath replaces the list reference.
		/// </summary>
		protected internal ObjectList namespaces;

		/// <summary>
		/// A new list is created at each '&lt;' unless reportAttributes is set, because
		/// StartElement hands the current list to the new DomElement.
		/// </summary>
		protected internal ObjectList attributes;

		/// <summary>
		/// First node built while buildDom is on; SelectNode resolves absolute paths from it.
		/// </summary>
		protected internal DomElement rootNode;

		/// <summary>
		/// While parsing, the innermost open DOM node; after TrySelectXPath, the selected node.
		/// </summary>
		protected internal DomElement currentNode;

		private string extraNameStartChars;

		private string extraWhitespaceChars;

		/// <summary>
		/// Cache for SelectNode; StartElement and NavigateNode clear it when the tree changes, and
		/// every feed clears lastSelectedPath.
		/// </summary>
		private DomElement lastSelectedNode;

		private string lastSelectedPath;

		/// <summary>
		/// Set by StartElement for a SCRIPT element and cleared by EndElement when that name
		/// closes.
		/// </summary>
		private bool insideScript;

		private bool preserveWhitespace;

		private bool errorOnEmptyAttribute;

		/// <summary>
		/// Index in inputBuffer of the next character to scan; between feeds it equals
		/// inputBuffer.Length.
		/// </summary>
		private int position;

		/// <summary>
		/// Span of the raw markup or text just handled; rawStart also marks how much CompactBuffer
		/// may discard.
		/// </summary>
		private int rawStart;

		private int rawEnd;

		/// <summary>
		/// Characters CompactBuffer has removed from the front, added back in the
		/// CurrentElementOffset feature to give an offset into the whole input.
		/// </summary>
		private int discardedOffset;

		/// <summary>
		/// Pending character data not yet sent to OnText; empty when textStart &gt;= textEnd.
		/// </summary>
		private int textStart;

		private int textEnd;

		/// <summary>
		/// Bounds of the current name, attribute value, comment body or declaration.
		/// </summary>
		private int tokenStart;

		private int tokenEnd;

		/// <summary>
		/// Bounds of an entity name, from just after '&amp;' to just before its terminator.
		/// </summary>
		private int entityStart;

		private int entityEnd;

		/// <summary>
		/// True once an attribute value contains an entity; the decoded pieces then build up in
		/// valueBuilder, and EndAttribute resets the flag.
		/// </summary>
		private bool valueHasEntities;

		/// <summary>
		/// Offset of the '&lt;' that started the current tag, used for DOM offsets and ContentEnd.
		/// </summary>
		private int elementStart;

		private MarkupHandler handler;

		private bool allowLeadingDigit;

		private bool treatEntityAsText;

		private bool disableEntityEvents;

		/// <summary>
		/// When true, attributes go to OnAttribute instead of being stored as AttributeRecord
		/// entries.
		/// </summary>
		private bool reportAttributes;

		/// <summary>
		/// Starts as the shared static table; EnsureOwnCharClasses swaps in a private copy before
		/// any change.
		/// </summary>
		private byte[] charClasses = MarkupReader.CharClassTable;

		/// <summary>
		/// Must stay true for DOM offsets to remain valid, since without it CompactBuffer discards
		/// consumed text.
		/// </summary>
		private bool cacheContent = true;

		private bool validateLessThanSign = true;

		private bool recordNamespaces = true;

		private string lastXPath = "";

		private bool resolveXPathOnSet = true;

		/// <summary>
		/// Starts at 3, so by default both unknown element prefixes and unknown attribute prefixes
		/// are reported rather than thrown.
		/// </summary>
		private int badPrefixFlags = 3;

		private bool normalizeLineEnds = true;

		private TextBuilder valueBuilder = new TextBuilder();

		private bool checkPendingException = true;

		protected internal bool keepPrefixes = true;

		/// <summary>
		/// A value of 1 makes ResolveEntity decode predefined and numeric entities even when no DOM
		/// is built.
		/// </summary>
		private int stringProcessingOptions;

		private string detectedEncoding = "";

		/// <summary>
		/// ElementInfo of each open element while tracking; ResolveElement pushes and pops it and
		/// AddCustomNamespace patches entries in it.
		/// </summary>
		private Stack<ElementInfo> elementStack = new Stack<ElementInfo>();

		/// <summary>
		/// Builds the shared character class table once per process; per-reader additions later go
		/// into copies made by EnsureOwnCharClasses.
		/// </summary>
		static MarkupReader()
		{
			MarkupReader.attributePattern = new PatternMatcher("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");
			MarkupReader.CharClassTable = new byte[65536];
			// These five code points get only the whitespace bit.
			MarkupReader.CharClassTable[32] |= 1;
			MarkupReader.CharClassTable[9] |= 1;
			MarkupReader.CharClassTable[10] |= 1;
			MarkupReader.CharClassTable[13] |= 1;
			MarkupReader.CharClassTable[12] |= 1;
			// Or-ing 6 sets both the name-start and the name-char bit, so each range below can
			// begin a name and continue it.
			MarkupReader.CharClassTable[58] |= 6;
			MarkupReader.CharClassTable[95] |= 6;
			for (int i = 65; i <= 90; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 97; i <= 122; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 192; i <= 214; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 216; i <= 246; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 248; i <= 767; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 880; i <= 893; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 895; i <= 8191; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 8204; i <= 8205; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 8304; i <= 8591; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 11264; i <= 12271; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 12289; i <= 55295; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 63744; i <= 64975; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			for (int i = 65008; i <= 65533; i++)
			{
				MarkupReader.CharClassTable[i] |= 6;
			}
			// These entries get only the name-char bit: they may appear inside a name but cannot
			// start one.
			MarkupReader.CharClassTable[45] |= 4;
			MarkupReader.CharClassTable[46] |= 4;
			MarkupReader.CharClassTable[183] |= 4;
			for (int i = 48; i <= 57; i++)
			{
				MarkupReader.CharClassTable[i] |= 4;
			}
			for (int i = 768; i <= 879; i++)
			{
				MarkupReader.CharClassTable[i] |= 4;
			}
			for (int i = 8255; i <= 8256; i++)
			{
				MarkupReader.CharClassTable[i] |= 4;
			}
		}

		/// <summary>
		/// Reads the shared static table, so characters added to one reader's own table do not
		/// count here.
		/// </summary>
		internal static bool IsDefaultNameStart(char c)
		{
			return (MarkupReader.CharClassTable[c] & 2) != 0;
		}

		internal static bool IsDefaultNameChar(char c)
		{
			return (MarkupReader.CharClassTable[c] & 4) != 0;
		}

		/// <summary>
		/// The owner becomes the callback target only if it is a MarkupHandler; otherwise the On*
		/// methods forward nothing until SetHandler supplies one.
		/// </summary>
		public MarkupReader(object owner, object settings) : base(settings)
		{
			if (owner is MarkupHandler)
			{
				this.handler = (MarkupHandler)owner;
			}
			this.Initialize();
		}

		/// <summary>
		/// Drops the reader's references to its lists, tree and buffer before the base cleanup
		/// runs.
		/// </summary>
		public override void ClearState(bool disposing)
		{
			this.openElements = null;
			this.namespaceScope = null;
			this.attributes = null;
			this.namespaces = null;
			this.nameTable = null;
			this.rootNode = null;
			this.currentNode = null;
			this.inputBuffer = null;
			base.ClearState(disposing);
		}

		/// <summary>
		/// An argument that is not a MarkupHandler leaves the previous handler in place.
		/// </summary>
		public void SetHandler(object owner)
		{
			if (owner is MarkupHandler)
			{
				this.handler = (MarkupHandler)owner;
			}
		}

		public DomElement GetRoot()
		{
			return this.rootNode;
		}

		public void SetRoot(DomElement node)
		{
			this.rootNode = node;
		}

		public DomElement GetCurrentNode()
		{
			return this.currentNode;
		}

		public ObjectList GetAttributes()
		{
			return this.attributes;
		}

		/// <summary>
		/// Each option name either returns its value as text or sets it from the request, depending
		/// on request.IsBareName(). Names not listed here go to the base class. After a set the method
		/// returns "".
		/// </summary>
		protected internal override string GetFeature(ConfigAccessor request)
		{
			if (request.NameEquals("IgnoreBadAttributePrefixes"))
			{
				if (request.IsBareName())
				{
					return this.GetIgnoreBadAttributePrefixes() + "";
				}
				this.SetIgnoreBadAttributePrefixes(request.GetBoolValue());
			}
			else if (request.NameEquals("IgnoreBadElementPrefixes"))
			{
				if (request.IsBareName())
				{
					return this.GetIgnoreBadElementPrefixes() + "";
				}
				this.SetIgnoreBadElementPrefixes(request.GetBoolValue());
			}
			else if (request.NameEquals("CacheContent"))
			{
				if (request.IsBareName())
				{
					return this.GetCacheContent() + "";
				}
				this.SetCacheContent(request.GetBoolValue());
			}
			else if (request.NameEquals("DisableEvalEntityEvent"))
			{
				if (request.IsBareName())
				{
					return this.GetDisableEntityEvents() + "";
				}
				this.SetDisableEntityEvents(request.GetBoolValue());
			}
			else if (request.NameEquals("HTMLComments"))
			{
				if (request.IsBareName())
				{
					return this.htmlComments + "";
				}
				this.htmlComments = request.GetBoolValue();
			}
			else if (request.NameEquals("ResolveXPathOnSet"))
			{
				if (request.IsBareName())
				{
					return this.resolveXPathOnSet + "";
				}
				this.resolveXPathOnSet = request.GetBoolValue();
			}
			else if (request.NameEquals("CustomNamespace"))
			{
				if (request.IsBareName())
				{
					return "";
				}
				this.AddCustomNamespace(request.GetValue());
			}
			else if (request.NameEquals("PreserveWhitespace"))
			{
				if (request.IsBareName())
				{
					return this.preserveWhitespace + "";
				}
				this.preserveWhitespace = request.GetBoolValue();
			}
			else if (request.NameEquals("ErrorOnEmptyAttr"))
			{
				if (request.IsBareName())
				{
					return this.errorOnEmptyAttribute + "";
				}
				this.errorOnEmptyAttribute = request.GetBoolValue();
			}
			else
			{
				// A HasXPath request with a value tests the path through SelectNode and does not
				// move currentNode; a bare HasXPath falls through to the later branches.
				if (request.NameEquals("HasXPath") && !request.IsBareName())
				{
					return this.HasXPathNode(request.GetValue()) + "";
				}
				if (request.NameEquals("CheckPendingException"))
				{
					if (request.IsBareName())
					{
						return this.checkPendingException + "";
					}
					this.checkPendingException = request.GetBoolValue();
				}
				else if (request.NameEquals("AllowLeadingDigit"))
				{
					if (request.IsBareName())
					{
						return this.GetAllowLeadingDigit() + "";
					}
					this.SetAllowLeadingDigit(request.GetBoolValue());
				}
				else
				{
					// XContents and RawText are only answered when read; a set request with these
					// names matches nothing here and ends in base.GetFeature.
					if (request.NameEquals("XContents") && request.IsBareName())
					{
						return this.GetXContents() + "";
					}
					if (request.NameEquals("RawText") && request.IsBareName())
					{
						return this.GetRawText() + "";
					}
					if (request.NameEquals("StringProcessingOptions"))
					{
						if (request.IsBareName())
						{
							return this.GetStringProcessingOptions() + "";
						}
						this.SetStringProcessingOptions(request.GetIntValue());
					}
					else
					{
						if (request.NameEquals("CurrentElementOffset") && request.IsBareName())
						{
							// With caching on, elementStart is already an offset into the whole
							// input; otherwise the discarded count is added, e.g. 5000 removed
							// plus elementStart 12 gives 5012.
							return (this.cacheContent ? this.elementStart : this.discardedOffset + this.elementStart) + "";
						}
						if (request.NameEquals("ValidateLessThanSign"))
						{
							if (request.IsBareName())
							{
								return this.validateLessThanSign + "";
							}
							this.validateLessThanSign = request.GetBoolValue();
						}
						else if (request.NameEquals("AllowReservedCharacters"))
						{
							if (request.IsBareName())
							{
								return (this.allowReservedCharacters ? "True" : "False") + "";
							}
							this.allowReservedCharacters = request.GetBoolValue();
						}
						else if (request.NameEquals("TreatEntityAsText"))
						{
							if (request.IsBareName())
							{
								return this.GetTreatEntityAsText() + "";
							}
							this.SetTreatEntityAsText(request.GetBoolValue());
						}
						else
						{
							return base.GetFeature(request);
						}
					}
				}
			}
			return "";
		}

		protected internal bool GetPreserveWhitespace()
		{
			return this.preserveWhitespace;
		}

		protected internal void SetPreserveWhitespace(bool value)
		{
			this.preserveWhitespace = value;
		}

		protected internal bool GetTreatEntityAsText()
		{
			return this.treatEntityAsText;
		}

		protected internal void SetTreatEntityAsText(bool value)
		{
			this.treatEntityAsText = value;
		}

		protected internal bool GetKeepPrefixes()
		{
			return this.keepPrefixes;
		}

		protected internal void SetKeepPrefixes(bool value)
		{
			this.keepPrefixes = value;
		}

		protected internal bool GetDisableEntityEvents()
		{
			return this.disableEntityEvents;
		}

		protected internal void SetDisableEntityEvents(bool value)
		{
			this.disableEntityEvents = value;
		}

		protected internal bool GetIncludeAttributes()
		{
			return this.reportAttributes;
		}

		protected internal void SetIncludeAttributes(bool value)
		{
			this.reportAttributes = value;
		}

		protected internal int GetStringProcessingOptions()
		{
			return this.stringProcessingOptions;
		}

		protected internal void SetStringProcessingOptions(int value)
		{
			this.stringProcessingOptions = value;
		}

		/// <summary>
		/// Splits at the first colon, so "p:urn:a:b" binds prefix "p" to "urn:a:b"; a string
		/// without a colon is ignored.
		/// </summary>
		public void AddCustomNamespace(string declaration)
		{
			int separator = declaration.IndexOf(":", StringComparison.Ordinal);
			if (separator > -1)
			{
				string prefix = ByteUtil.Substring(declaration, 0, separator);
				string uri = ByteUtil.Substring(declaration, separator + 1);
				NamespaceBinding binding = new NamespaceBinding(uri, prefix);
				if (this.recordNamespaces)
				{
					this.namespaces.Add(binding);
				}
				// While elements are open, only open elements with this prefix and no URI yet get
				// the URI, and the scope is not changed; with no open element the binding goes
				// into the scope for later lookups.
				int count = this.elementStack.Count;
				if (count > 0)
				{
					foreach (ElementInfo current in this.elementStack)
					{
						if (current.Prefix.Equals(prefix) && current.NamespaceUri.Equals(""))
						{
							current.NamespaceUri = uri;
						}
					}
				}
				else
				{
					this.namespaceScope.AddBinding(binding);
				}
			}
		}

		public bool GetResolveXPathOnSet()
		{
			return this.resolveXPathOnSet;
		}

		public void SetResolveXPathOnSet(bool value)
		{
			this.resolveXPathOnSet = value;
		}

		public void ReservedStringHook(string value)
		{
		}

		public void SetIgnoreBadAttributePrefixes(bool value)
		{
			// -2 clears bit 1 and keeps every other bit; -3 in the element variant clears bit 2
			// the same way.
			this.badPrefixFlags = (value ? (this.badPrefixFlags | 1) : (this.badPrefixFlags & -2));
		}

		public bool GetIgnoreBadAttributePrefixes()
		{
			return (this.badPrefixFlags & 1) != 0;
		}

		public void SetIgnoreBadElementPrefixes(bool value)
		{
			this.badPrefixFlags = (value ? (this.badPrefixFlags | 2) : (this.badPrefixFlags & -3));
		}

		public bool GetIgnoreBadElementPrefixes()
		{
			return (this.badPrefixFlags & 2) != 0;
		}

		public void SetRecordNamespaces(bool value)
		{
			this.recordNamespaces = value;
		}

		/// <summary>
		/// rawStart and rawEnd are offsets into the current buffer, so after a compaction this only
		/// reaches text that is still held.
		/// </summary>
		public string GetRawText()
		{
			return this.inputBuffer.ToString(this.rawStart, this.rawEnd - this.rawStart);
		}

		public string GetTextToken()
		{
			return this.inputBuffer.ToString(this.textStart, this.textEnd - this.textStart);
		}

		public string GetNameToken()
		{
			return this.inputBuffer.ToString(this.tokenStart, this.tokenEnd - this.tokenStart);
		}

		/// <summary>
		/// For a value with entities, valueBuilder already holds everything up to the last entity,
		/// and this appends the literal tail. Example: "a&amp;amp;b" stores "a", then "&amp;", then
		/// tokenStart moves past ';', and the closing quote leaves "b" to be appended, giving
		/// "a&amp;b".
		/// </summary>
		public string GetValueToken()
		{
			if (this.valueHasEntities)
			{
				if (this.tokenStart < this.tokenEnd)
				{
					this.valueBuilder.Append(this.inputBuffer.ToString(this.tokenStart, this.tokenEnd - this.tokenStart));
				}
				return this.valueBuilder.ToString();
			}
			if (this.tokenEnd > this.tokenStart)
			{
				return this.inputBuffer.ToString(this.tokenStart, this.tokenEnd - this.tokenStart);
			}
			return "";
		}

		public string GetBufferSlice(int start, int end)
		{
			return this.inputBuffer.ToString(start, end - start);
		}

		/// <summary>
		/// Creates the long-lived lists once; ResetState only clears them, apart from the name
		/// table and buffer, which it replaces.
		/// </summary>
		private void Initialize()
		{
			this.openElements = new ObjectList();
			this.namespaceScope = new NamespaceScope();
			this.attributes = new ObjectList();
			this.namespaces = new ObjectList();
			this.ResetState();
		}

		/// <summary>
		/// Resets parse position, offsets, tree and buffer and sets the encoding back to utf-8;
		/// options such as buildDom, cacheContent and the character tables are left as they are.
		/// </summary>
		private void ResetState()
		{
			this.state = 0;
			this.insideScript = false;
			this.elementName = "";
			this.attributeName = "";
			this.position = 0;
			this.elementStart = 0;
			this.rawStart = 0;
			this.rawEnd = 0;
			this.discardedOffset = 0;
			this.textStart = 0;
			this.textEnd = 0;
			this.tokenStart = 0;
			this.tokenEnd = 0;
			this.entityStart = 0;
			this.entityEnd = 0;
			this.openElements.Clear();
			this.namespaceScope.Clear();
			this.rootNode = null;
			this.currentNode = null;
			this.attributes.Clear();
			this.namespaces.Clear();
			this.nameTable = new NameTable();
			this.inputBuffer = new StringBuilder();
			this.SetEncoding("utf-8");
		}

		internal int GetAttributeCount()
		{
			return this.attributes.Count;
		}

		internal string GetAttributeName(int index)
		{
			AttributeRecord record = (AttributeRecord)this.attributes[index];
			return record.GetLocalName();
		}

		internal string GetAttributeValue(int index)
		{
			AttributeRecord record = (AttributeRecord)this.attributes[index];
			return record.GetValue();
		}

		/// <summary>
		/// Compares local names only and returns the first match in list order, so two attributes
		/// with different prefixes but the same local name give the earlier one.
		/// </summary>
		internal string GetAttributeValueByName(string name)
		{
			for (int i = 0; i < this.attributes.Count; i++)
			{
				AttributeRecord record = (AttributeRecord)this.attributes[i];
				if (record.GetLocalName().Equals(name))
				{
					return record.GetValue();
				}
			}
			if (this.errorOnEmptyAttribute)
			{
				throw new CryptoException(MarkupReader.ErrorAttributeMissing, "Attribute does not exist.");
			}
			return "";
		}

		/// <summary>
		/// Case-sensitive requests go through GetAttributeValueByName; the loop below is the
		/// case-insensitive variant with the same missing-attribute rule.
		/// </summary>
		internal string GetAttributeValueMatching(string name, bool ignoreCase)
		{
			if (!ignoreCase)
			{
				return this.GetAttributeValueByName(name);
			}
			for (int i = 0; i < this.attributes.Count; i++)
			{
				AttributeRecord record = (AttributeRecord)this.attributes[i];
				if (ByteUtil.EqualsIgnoreCase(record.GetLocalName(), name))
				{
					return record.GetValue();
				}
			}
			if (this.errorOnEmptyAttribute)
			{
				throw new CryptoException(MarkupReader.ErrorAttributeMissing, "Attribute does not exist.");
			}
			return "";
		}

		/// <summary>
		/// remove=true detaches currentNode from its parent and steps up to the parent; on the root
		/// it only clears currentNode and leaves rootNode set. remove=false keeps the node and
		/// drops its children. Either way the selection cache is cleared because the tree changed.
		/// </summary>
		public void NavigateNode(bool remove)
		{
			if (!this.buildDom || this.currentNode == null)
			{
				throw new CryptoException(MarkupReader.ErrorDomUnavailable, "BuildDOM must have been enabled when parsing the file");
			}
			if (remove)
			{
				if (this.currentNode.GetParent() == null)
				{
					this.currentNode = null;
				}
				else
				{
					DomElement parent = this.currentNode.GetParent();
					parent.RemoveChild(this.currentNode);
					this.currentNode = parent;
				}
			}
			else
			{
				this.currentNode.ClearChildren();
			}
			this.lastSelectedNode = null;
			this.lastSelectedPath = "";
		}

		public string LookupAttribute(string name)
		{
			return this.GetAttributeValueByName(name);
		}

		public virtual void CloseDocument()
		{
			this.EndDocument(true);
		}

		public virtual void WriteRawMarkup(string text)
		{
			this.WriteText(text);
		}

		public void WriteChars(char[] chars, int offset, int count)
		{
			this.WriteCharBuffer(chars, offset, count);
		}

		/// <summary>
		/// Despite the name, this resolves a namespace URI for the given prefix, starting from the
		/// current node or, if none, from the root.
		/// </summary>
		public string GetNodeValue(string name)
		{
			if (this.currentNode != null)
			{
				return this.currentNode.LookupNamespaceUri(name);
			}
			if (this.rootNode != null)
			{
				return this.rootNode.LookupNamespaceUri(name);
			}
			return "";
		}

		/// <summary>
		/// Reads the first bytes to choose a decoding and feeds the header through WriteText,
		/// leaving the stream positioned after it. A UTF-8 byte order mark consumes three bytes and
		/// a UTF-32 mark four, and nothing is fed for them. For a UTF-16 mark the two bytes after
		/// it begin the header. Without a mark, the byte patterns of "&lt;?" in UTF-16 select an
		/// encoding, UTF-8 is the default, and all four bytes begin the header.
		/// </summary>
		private void DetectEncoding(TransferStream stream)
		{
			this.detectedEncoding = "";
			bool isUtf16 = false;
			ByteBuffer header = new ByteBuffer();
			int first = stream.ReadByte() & 255;
			int second = stream.ReadByte() & 255;
			int third = stream.ReadByte() & 255;
			if (first == 239 && second == 187 && third == 191)
			{
				this.detectedEncoding = "UTF-8";
				return;
			}
			int fourth = stream.ReadByte() & 255;
			if (first == 0 && second == 0 && third == 254 && fourth == 255)
			{
				this.detectedEncoding = "UTF-32BE";
			}
			else if (first == 255 && second == 254 && third == 0 && fourth == 0)
			{
				this.detectedEncoding = "UTF-32LE";
			}
			else if (first == 254 && second == 255)
			{
				this.detectedEncoding = "UTF-16BE";
				isUtf16 = true;
			}
			else if (first == 255 && second == 254)
			{
				this.detectedEncoding = "UTF-16LE";
				isUtf16 = true;
			}
			// The branch depends on the result of ByteUtil.IsNullOrEmpty for the encoding found so far. If
			// a 32-bit mark matched, nothing is fed. For a 16-bit mark the two bytes after it
			// start the header.
			if (!ByteUtil.IsNullOrEmpty(this.detectedEncoding))
			{
				if (!isUtf16)
				{
					return;
				}
				header.Write(new byte[]
				{
					(byte)third,
					(byte)fourth
				});
			}
			else
			{
				if (first == 0 && second == 60 && third == 0 && fourth == 63)
				{
					this.detectedEncoding = "UTF-16BE";
				}
				else if (first == 60 && second == 0 && third == 63 && fourth == 0)
				{
					this.detectedEncoding = "UTF-16LE";
				}
				else
				{
					this.detectedEncoding = "UTF-8";
				}
				header.Write(new byte[]
				{
					(byte)first,
					(byte)second,
					(byte)third,
					(byte)fourth
				});
			}
			// Collects bytes up to the first byte 62 or the end of available data, so only the
			// opening markup is decoded here.
			byte value;
			do
			{
				value = (byte)(stream.ReadByte() & 255);
				header.AppendByte(value);
			}
			while (value != 62 && stream.Available() > 0);
			string text = ByteUtil.GetString(header.ToArray(), this.detectedEncoding);
			// Keeps adding single bytes until the decoded text ends in '>', which matters for
			// two-byte encodings where the first loop can stop partway through a character.
			while (!text.EndsWith(">", StringComparison.Ordinal) && stream.Available() > 0)
			{
				header.AppendByte((byte)(stream.ReadByte() & 255));
				text = ByteUtil.GetString(header.ToArray(), this.detectedEncoding);
			}
			// Because the header is parsed here, an encoding named in an XML declaration
			// overwrites detectedEncoding in EndXmlDeclaration before the caller passes it to
			// SetEncoding.
			this.WriteText(text);
		}

		/// <summary>
		/// Parses the rest of the stream after the header; it does not end the document, so the
		/// caller still needs EndDocument or CloseDocument for the final checks.
		/// </summary>
		public void ParseStream(TransferStream stream)
		{
			try
			{
				this.DetectEncoding(stream);
				this.SetEncoding(this.detectedEncoding);
				StreamReader streamReader = ArrayUtil.CreateReaderByName(TransferStream.AsStream(stream), this.GetEncoding());
				char[] buffer = new char[4096];
				int count = 0;
				while ((count = streamReader.Read(buffer, 0, buffer.Length)) > 0)
				{
					this.WriteCharBuffer(buffer, 0, count);
				}
			}
			catch (IOException ex)
			{
				// I/O failures are rethrown as CryptoException with the inherited file read error
				// code.
				throw new CryptoException(ex, FileReadError, CryptoException.GetMessage(ex));
			}
		}

		/// <summary>
		/// Same header detection as ParseStream, then reads the file in BufferSize chunks. It does
		/// not run the EndDocument checks; if a tree was built, it finishes by selecting the root.
		/// </summary>
		public virtual void ParseFile(string path)
		{
			TransferStream stream = null;
			TextReader textReader = null;
			this.lastSelectedPath = "";
			try
			{
				stream = new LocalFileReader(path);
				this.DetectEncoding(stream);
				this.SetEncoding(this.detectedEncoding);
				textReader = DictionaryHelper.OpenTextReaderEncoded(TransferStream.Wrap(new ReadStreamWrapper(TransferStream.AsStream(stream))), this.GetEncoding());
				char[] buffer = new char[MarkupReader.BufferSize];
				int count = 0;
				while ((count = textReader.Read(buffer, 0, buffer.Length)) > 0)
				{
					if (this.cacheContent)
					{
						this.inputBuffer.Append(buffer, 0, count);
					}
					else
					{
						// Without caching, consumed text is dropped before each append, which
						// keeps the buffer small but leaves DOM offsets and GetXContents unusable.
						this.CompactBuffer();
						this.inputBuffer.Append(buffer, 0, count);
					}
					this.ProcessUpTo(this.position + count);
					if (this.checkPendingException)
					{
						this.ThrowPendingErrors();
					}
				}
				if (this.rootNode != null)
				{
					this.ValidateXPath("/");
				}
			}
			catch (IOException ex)
			{
				throw new CryptoException(ex, FileOpenErrorCode, "Could not parse XML file: " + CryptoException.GetMessage(ex));
			}
			finally
			{
				if (textReader != null)
				{
					try
					{
						textReader.Close();
					}
					catch (IOException)
					{
					}
				}
				// The stream is closed directly only when no text reader was created over it;
				// close errors are ignored in both cases.
				if (textReader == null && stream != null)
				{
					try
					{
						stream.Close();
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public virtual void FinishDocument()
		{
			this.ClearDocument();
		}

		public void ExecuteXPath(string path)
		{
			XPathExecutor executor = new XPathExecutor();
			executor.Execute(this, path);
		}

		public void ExecuteXPathStream(TransferStream stream)
		{
			XPathExecutor executor = new XPathExecutor();
			executor.ExecuteStream(this, stream, false);
		}

		public virtual bool HasNode(string path)
		{
			return this.HasXPathNode(path);
		}

		/// <summary>
		/// Unlike HasXPathNode, a successful check also moves currentNode to the matched node.
		/// </summary>
		public bool IsValidPath(string path)
		{
			return path != null && !path.Equals("") && !path.Equals(".") && this.rootNode != null && this.TrySelectXPath(path);
		}

		/// <summary>
		/// Requires a built tree; the work itself is done by XPathNodeSelector on this reader.
		/// </summary>
		public void ApplyXPathToNodes(string path)
		{
			if (!this.buildDom || this.rootNode == null)
			{
				throw new CryptoException(MarkupReader.ErrorDomUnavailable, "BuildDOM must have been enabled when parsing the file");
			}
			XPathNodeSelector selector = new XPathNodeSelector();
			selector.Select(this, path);
		}

		public void SetCacheContent(bool value)
		{
			this.cacheContent = value;
		}

		public bool GetCacheContent()
		{
			return this.cacheContent;
		}

		public ObjectList GetAttributesList()
		{
			return this.attributes;
		}

		internal void AddAttribute(string localName, string namespaceUri, string prefix, string value)
		{
			this.attributes.Add(new AttributeRecord(localName, namespaceUri, prefix, value));
		}

		public DomElement GetElementNode(int index)
		{
			this.CheckElementIndex(index);
			return this.currentNode.ChildAt(index);
		}

		/// <summary>
		/// Valid range is 0 up to the current node's child count minus one.
		/// </summary>
		internal void CheckElementIndex(int index)
		{
			if (index < 0 || index >= this.currentNode.GetChildCount())
			{
				throw new CryptoException(202, "Invalid ElementIndex.");
			}
		}

		public ObjectList GetChildNodes()
		{
			if (this.currentNode == null)
			{
				return new ObjectList();
			}
			return this.currentNode.GetChildren();
		}

		public int GetElementCount()
		{
			if (this.currentNode == null)
			{
				return 0;
			}
			return this.currentNode.GetChildCount();
		}

		public NamespaceBinding GetNamespace(int index)
		{
			this.CheckNamespaceIndex(index);
			return (NamespaceBinding)this.namespaces[index];
		}

		internal void CheckNamespaceIndex(int index)
		{
			if (index < 0 || index >= this.namespaces.Count)
			{
				throw new CryptoException(202, "Invalid NamespaceIndex.");
			}
		}

		public ObjectList GetNamespaceList()
		{
			return this.namespaces;
		}

		public int GetNamespaceCount()
		{
			return this.namespaces.Count;
		}

		public string GetExtraNameStartChars()
		{
			if (this.extraNameStartChars != null)
			{
				return this.extraNameStartChars;
			}
			return "";
		}

		/// <summary>
		/// Null or empty input is ignored. Each call only adds bits to this reader's own table, so
		/// characters from earlier calls stay valid, but the getter returns only the last string.
		/// </summary>
		public void SetExtraNameStartChars(string chars)
		{
			if (chars == null || chars.Length == 0)
			{
				return;
			}
			this.EnsureOwnCharClasses();
			for (int i = 0; i < chars.Length; i++)
			{
				this.charClasses[chars[i]] |= 6;
			}
			this.extraNameStartChars = chars;
		}

		public string GetExtraWhitespaceChars()
		{
			if (this.extraWhitespaceChars != null)
			{
				return this.extraWhitespaceChars;
			}
			return "";
		}

		/// <summary>
		/// Adds only the whitespace bit, following the same copy and accumulate rules as
		/// SetExtraNameStartChars.
		/// </summary>
		public void SetExtraWhitespaceChars(string chars)
		{
			if (chars == null || chars.Length == 0)
			{
				return;
			}
			this.EnsureOwnCharClasses();
			for (int i = 0; i < chars.Length; i++)
			{
				this.charClasses[chars[i]] |= 1;
			}
			this.extraWhitespaceChars = chars;
		}

		public bool GetAllowLeadingDigit()
		{
			return this.allowLeadingDigit;
		}

		/// <summary>
		/// Turning this on gives the ten digit characters the name-start bit; turning it off only
		/// clears the flag and leaves those bits set.
		/// </summary>
		public void SetAllowLeadingDigit(bool value)
		{
			if (value)
			{
				this.EnsureOwnCharClasses();
				for (int i = 48; i < 58; i++)
				{
					this.charClasses[i] |= 2;
				}
			}
			this.allowLeadingDigit = value;
		}

		public int GetBadPrefixFlags()
		{
			return this.badPrefixFlags;
		}

		public void SetBadPrefixFlags(int flags)
		{
			this.badPrefixFlags = flags;
		}

		public bool GetNormalizeLineEnds()
		{
			return this.normalizeLineEnds;
		}

		public void SetNormalizeLineEnds(bool value)
		{
			this.normalizeLineEnds = value;
		}

		public bool GetBuildDom()
		{
			return this.buildDom;
		}

		/// <summary>
		/// A DOM needs element tracking and cached content, because its nodes keep offsets into
		/// inputBuffer. Turning the DOM off also turns caching off but leaves tracking unchanged.
		/// </summary>
		public void SetBuildDom(bool value)
		{
			this.buildDom = value;
			if (value)
			{
				this.trackElements = true;
				this.cacheContent = true;
				return;
			}
			this.cacheContent = false;
		}

		public bool GetTrackElements()
		{
			return this.trackElements;
		}

		public void SetTrackElements(bool value)
		{
			this.trackElements = value;
		}

		public int GetPosition()
		{
			return this.position;
		}

		public void WriteDocument(string text, bool close)
		{
			this.WriteDocumentCore(text, close, true);
		}

		/// <summary>
		/// With clear set, any previous document is discarded first. It then forces DOM building,
		/// parses the whole text, runs the end checks and selects the root; EndDocument throws if
		/// no element was built.
		/// </summary>
		public void WriteDocumentCore(string text, bool close, bool clear)
		{
			if (clear)
			{
				this.ClearDocument();
			}
			this.SetBuildDom(true);
			this.WriteText(text);
			this.EndDocument(close);
			this.ValidateXPath("/");
		}

		/// <summary>
		/// Resets the selection cache first, since new input can change the tree.
		/// </summary>
		public virtual void WriteText(string text)
		{
			this.lastSelectedPath = "";
			if (this.cacheContent)
			{
				this.inputBuffer.Append(text);
			}
			else
			{
				this.CompactBuffer();
				this.inputBuffer.Append(text);
			}
			int length = text.Length;
			// position equals the old buffer length here, so position + length is the new end,
			// e.g. 40 + 10 = 50.
			this.ProcessUpTo(this.position + length);
		}

		/// <summary>
		/// Null input or a negative offset is ignored. A count that runs past the array is clamped,
		/// e.g. offset 3, count 10 and length 8 give count 5.
		/// </summary>
		public virtual void WriteCharBuffer(char[] chars, int offset, int count)
		{
			if (chars == null || offset < 0)
			{
				return;
			}
			this.lastSelectedPath = "";
			if (offset + count > chars.Length)
			{
				count = chars.Length - offset;
			}
			if (this.cacheContent)
			{
				this.inputBuffer.Append(chars, offset, count);
			}
			else
			{
				this.CompactBuffer();
				this.inputBuffer.Append(chars, offset, count);
			}
			this.lastSelectedPath = "";
			this.ProcessUpTo(this.position + count);
		}

		public void FlushText(bool flush)
		{
			if (flush)
			{
				this.EmitText(0);
			}
		}

		/// <summary>
		/// Sends pending text as plain text if asked, then discards all parse state and the buffer.
		/// </summary>
		public void FlushAndReset(bool flush)
		{
			if (flush)
			{
				this.EmitText(0);
			}
			this.ResetState();
		}

		public virtual void ClearDocument()
		{
			// If no text run is pending while in a text state, everything since textStart is taken
			// as the run, e.g. "abc" with no markup is sent as "abc" before the reset.
			if (this.textStart >= this.textEnd && (this.state == 8 || this.state == 0 || this.state == 14))
			{
				this.textEnd = this.position;
			}
			this.EmitText(0);
			this.ResetState();
			this.lastXPath = "";
			this.lastSelectedPath = "";
			this.lastSelectedNode = null;
			// Also drops the last error, the XPath result and the markupFound flag; options and
			// handler stay.
			this.SetLastError(null);
			this.markupFound = false;
		}

		/// <summary>
		/// Sends trailing text in final mode, so trailing whitespace becomes ignorable text. The
		/// checks then run in order: open elements, a missing DOM (only when requireDom and
		/// buildDom are set), a state left inside markup, and no markup at all while tracking.
		/// </summary>
		internal void EndDocument(bool requireDom)
		{
			this.rawEnd = this.position;
			if (this.textStart >= this.textEnd && (this.state == 8 || this.state == 0 || this.state == 14))
			{
				this.textEnd = this.position;
			}
			this.EmitText(2);
			if (this.trackElements && this.openElements.Count > 0)
			{
				throw new CryptoException(MarkupReader.ErrorUnclosedDocument, "Document contains unbalanced elements.");
			}
			if (this.buildDom)
			{
				if (requireDom && this.currentNode == null)
				{
					throw new CryptoException(MarkupReader.ErrorDomUnavailable, "DOM tree unavailable: no XML markup was found in input text.");
				}
			}
			if (this.state != 0 && this.state != 8)
			{
				throw new CryptoException(MarkupReader.ErrorInvalidState, "Invalid end state for parser.");
			}
			if (this.trackElements && !this.markupFound)
			{
				throw new CryptoException(MarkupReader.ErrorInvalidState, "no XML markup was found in input text.");
			}
			this.markupFound = false;
		}

		/// <summary>
		/// TagEnd is set by EndElement to the position just after the closing tag; the slice is
		/// only meaningful while content is cached, since the offsets are absolute.
		/// </summary>
		public string GetNodeInnerXml()
		{
			if (this.currentNode == null || !this.cacheContent)
			{
				return "";
			}
			return this.GetSubstring(this.currentNode.TagStart, this.currentNode.TagEnd);
		}

		/// <summary>
		/// ContentEnd is the '&lt;' of the closing tag, so this is the text between the tags; for
		/// an empty element it is "".
		/// </summary>
		public string GetXContents()
		{
			if (this.currentNode == null || !this.cacheContent)
			{
				return "";
			}
			return this.GetSubstring(this.currentNode.ContentStart, this.currentNode.ContentEnd);
		}

		public string GetSubstring(int start, int end)
		{
			return this.inputBuffer.ToString(start, end - start);
		}

		public string GetNodeExpandedName()
		{
			if (this.currentNode == null)
			{
				return "";
			}
			return this.currentNode.GetExpandedName();
		}

		public string GetNodeQualifiedName()
		{
			if (this.currentNode == null)
			{
				return "";
			}
			return this.currentNode.GetQualifiedName();
		}

		public string GetNodeLocalName()
		{
			if (this.currentNode == null)
			{
				return "";
			}
			return this.currentNode.GetLocalName();
		}

		public string GetNodeNamespace()
		{
			if (this.currentNode == null)
			{
				return "";
			}
			return this.currentNode.GetNamespaceUri();
		}

		public string GetParentQualifiedName()
		{
			if (this.currentNode == null || this.currentNode.GetParent() == null)
			{
				return "";
			}
			return this.currentNode.GetParent().GetQualifiedName();
		}

		public int GetNodeChildCount()
		{
			if (this.currentNode == null)
			{
				return 0;
			}
			return this.currentNode.CountChildren();
		}

		public string GetNodePrefix()
		{
			if (this.currentNode == null)
			{
				return "";
			}
			return this.currentNode.GetPrefix();
		}

		public string GetNodeTextValue()
		{
			if (this.currentNode == null)
			{
				return "";
			}
			return this.currentNode.Text.ToString();
		}

		public string GetLastXPathResult()
		{
			return this.lastXPath;
		}

		/// <summary>
		/// Tests a path without moving currentNode; "" and "." are not paths, and without a tree
		/// the answer is false.
		/// </summary>
		public bool HasXPathNode(string path)
		{
			return path != null && !path.Equals("") && !path.Equals(".") && this.rootNode != null && this.SelectNode(path) != null;
		}

		public DomElement GetCurrentElement()
		{
			return this.currentNode;
		}

		/// <summary>
		/// Only absolute paths are answered from the cache, since a relative result depends on
		/// currentNode. The path is recorded before it is resolved, so a miss is cached as null
		/// too.
		/// </summary>
		public DomElement SelectNode(string path)
		{
			if (path.Equals(this.lastSelectedPath) && this.lastSelectedPath.StartsWith("/", StringComparison.Ordinal))
			{
				return this.lastSelectedNode;
			}
			this.lastSelectedPath = path;
			bool absolute = false;
			if (path.StartsWith("/", StringComparison.Ordinal))
			{
				absolute = true;
				path = ByteUtil.Substring(path, 1);
			}
			DomElement node = null;
			// Relative paths start at currentNode, or at the root when nothing is selected yet;
			// "/" alone has no tokens and returns the root.
			if (absolute || this.currentNode == null)
			{
				node = this.rootNode;
			}
			else
			{
				node = this.currentNode;
			}
			Tokenizer tokenizer = new Tokenizer(path, "/");
			if (tokenizer.HasMoreTokens() && node != null)
			{
				node = node.SelectPath(tokenizer, absolute);
			}
			this.lastSelectedNode = node;
			return node;
		}

		/// <summary>
		/// "" and "." leave the selection unchanged; an unmatched path throws ErrorInvalidXPath.
		/// </summary>
		public virtual void ValidateXPath(string path)
		{
			if (path == null || path.Equals("") || path.Equals("."))
			{
				return;
			}
			if (!this.TrySelectXPath(path))
			{
				throw new CryptoException(MarkupReader.ErrorInvalidXPath, "Invalid XPath.");
			}
		}

		/// <summary>
		/// On a match, the attribute and namespace lists are switched to the node's own lists, so
		/// later attribute getters read the selected element.
		/// </summary>
		public bool TrySelectXPath(string path)
		{
			if (path == null || path.Equals("") || path.Equals("."))
			{
				return false;
			}
			if (this.rootNode == null)
			{
				throw new CryptoException(MarkupReader.ErrorDomUnavailable, "DOM tree unavailable (set BuildDOM to true and reparse).");
			}
			DomElement node = this.SelectNode(path);
			if (node != null)
			{
				this.currentNode = node;
				this.attributes = this.currentNode.Attributes;
				this.namespaces = this.currentNode.Namespaces;
				if (this.resolveXPathOnSet)
				{
					path = node.GetPath();
				}
				this.lastXPath = path;
			}
			return node != null;
		}

		/// <summary>
		/// Any failure, including a missing attribute with errorOnEmptyAttribute on, leaves target
		/// cleared; the second selection through ValidateXPath reuses the cache when the path is
		/// absolute.
		/// </summary>
		public void GetAttributeInto(string path, string name, LogBuilder target)
		{
			try
			{
				target.Clear();
				if (this.HasXPathNode(path))
				{
					this.ValidateXPath(path);
					target.SetText(this.GetAttributeValueByName(name));
				}
			}
			catch (Exception)
			{
			}
		}

		public void GetValueInto(string path, LogBuilder target)
		{
			try
			{
				target.Clear();
				if (this.HasXPathNode(path))
				{
					this.ValidateXPath(path);
					target.SetText(this.GetNodeTextValue());
				}
			}
			catch (Exception)
			{
			}
		}

		protected internal bool IsWhitespaceChar(char c)
		{
			return (this.charClasses[c] & 1) != 0;
		}

		protected internal bool IsNameChar(char c)
		{
			return (this.charClasses[c] & 4) != 0;
		}

		/// <summary>
		/// Tests the name-start bit, so with AllowLeadingDigit on this also accepts digits.
		/// </summary>
		protected internal bool IsDigitChar(char c)
		{
			return (this.charClasses[c] & 2) != 0;
		}

		/// <summary>
		/// Strict checks apply only while elements are tracked and reserved characters are not
		/// allowed.
		/// </summary>
		private bool IsLenient()
		{
			return !this.trackElements || this.allowReservedCharacters;
		}

		/// <summary>
		/// Sends an entity's replacement as text and moves textStart and rawStart to rawEnd, so the
		/// entity's source text is never sent again.
		/// </summary>
		private void AppendEntityText(string text)
		{
			if (text.Length <= 0)
			{
				return;
			}
			this.OnText(text);
			if (this.buildDom && this.currentNode != null)
			{
				this.currentNode.Text += text;
			}
			this.rawStart = this.rawEnd;
			this.textStart = this.textEnd;
		}

		private void EmitText(int mode)
		{
			// With nothing pending, textStart follows position, except in StateAfterMarkup without
			// PreserveWhitespace, where held-back whitespace must keep its start.
			if (this.textStart >= this.textEnd)
			{
				if (this.preserveWhitespace || this.state != 8)
				{
					this.textStart = this.position;
				}
				return;
			}
			switch (mode)
			{
			case 0:
			{
				string text = this.GetTextToken();
				this.OnText(text);
				if (this.buildDom && this.currentNode != null)
				{
					this.currentNode.Text += text;
					break;
				}
				break;
			}
			case 1:
				this.OnIgnorableText(this.GetTextToken());
				break;
			// Example: pending "hi  \n" sends "hi" through OnText and "  \n" through
			// OnIgnorableText.
			case 2:
			{
				int end = this.textEnd;
				if (!this.preserveWhitespace)
				{
					while (end > this.textStart && (this.charClasses[this.inputBuffer[end - 1]] & 1) != 0)
					{
						end--;
					}
				}
				if (end > this.textStart)
				{
					string text = this.inputBuffer.ToString(this.textStart, end - this.textStart);
					this.OnText(text);
					if (this.buildDom && this.currentNode != null)
					{
						this.currentNode.Text += text;
					}
				}
				if (end < this.textEnd)
				{
					this.OnIgnorableText(this.inputBuffer.ToString(end, this.textEnd - end));
				}
				break;
			}
			// Used at each newline: the text before the trailing whitespace is sent now, and
			// textStart stays at that whitespace so it starts the next run. It returns early so
			// the reset at the end does not discard it.
			case 3:
			{
				int end = this.textEnd;
				while (end > this.textStart && (this.charClasses[this.inputBuffer[end - 1]] & 1) != 0)
				{
					end--;
				}
				if (end > this.textStart)
				{
					string text = this.inputBuffer.ToString(this.textStart, end - this.textStart);
					this.OnText(text);
					this.rawStart = this.rawEnd;
					if (this.buildDom && this.currentNode != null)
					{
						this.currentNode.Text += text;
					}
				}
				this.textStart = end;
				return;
			}
			}
			this.rawStart = this.rawEnd;
			this.textStart = this.textEnd;
		}

		/// <summary>
		/// Decodes the five predefined names and numeric references: after "#x" the digits are read
		/// as hex, after "#" as decimal. An unknown name or unparsable number appends nothing, and
		/// ResolveEntity then keeps the raw form.
		/// </summary>
		private void DecodeEntity(StringBuilder source, int start, int end, TextBuilder target)
		{
			int length = end - start;
			if (length == 2 && source[start] == 'l' && source[start + 1] == 't')
			{
				target.AppendChar('<');
				return;
			}
			if (length == 2 && source[start] == 'g' && source[start + 1] == 't')
			{
				target.AppendChar('>');
				return;
			}
			if (length == 3 && source[start] == 'a' && source[start + 1] == 'm' && source[start + 2] == 'p')
			{
				target.AppendChar('&');
				return;
			}
			if (length == 4 && source[start] == 'a' && source[start + 1] == 'p' && source[start + 2] == 'o' && source[start + 3] == 's')
			{
				target.AppendChar('\'');
				return;
			}
			if (length == 4 && source[start] == 'q' && source[start + 1] == 'u' && source[start + 2] == 'o' && source[start + 3] == 't')
			{
				target.AppendChar('"');
				return;
			}
			if (length > 0 && source[start] == '#')
			{
				try
				{
					if (source[start + 1] == 'x')
					{
						target.AppendChar((char)ByteUtil.ParseHex(source.ToString(start + 2, end - (start + 2))));
					}
					else
					{
						target.AppendChar((char)int.Parse(source.ToString(start + 1, end - (start + 1))));
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Decoding happens only when building a DOM or with string option 1. Otherwise, and for
		/// unknown names, the raw form is rebuilt, e.g. "&amp;foo;" stays "&amp;foo;", while
		/// "&amp;foo " gives "&amp;foo" and the caller rereads the space.
		/// </summary>
		private string ResolveEntity(char terminator)
		{
			TextBuilder builder = new TextBuilder(16);
			if (this.buildDom || this.stringProcessingOptions == 1)
			{
				this.DecodeEntity(this.inputBuffer, this.entityStart, this.entityEnd, builder);
			}
			if (builder.TextLength == 0)
			{
				string text = this.GetBufferSlice(this.entityStart, this.entityEnd);
				// In strict mode an entity that yields no decoded text is refused when
				// ByteUtil.IsNullOrEmpty holds for its name, and the message shows the character before the
				// name.
				if (!this.IsLenient() && ByteUtil.IsNullOrEmpty(text))
				{
					throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Unescaped character " + this.inputBuffer[this.entityStart - 1] + " in the XML");
				}
				builder.AppendChar('&');
				builder.Append(text);
				if (terminator == ';')
				{
					builder.AppendChar(terminator);
				}
			}
			// The handler sees the raw name and may replace the builder's content through OnEntity
			// before it is returned.
			if (!this.disableEntityEvents)
			{
				string name = this.GetBufferSlice(this.entityStart, this.entityEnd);
				this.OnEntity(name, builder);
			}
			return builder.ToString();
		}

		/// <summary>
		/// The scope is opened when the name ends, before any attribute is read, so xmlns
		/// attributes of this element bind inside its own scope.
		/// </summary>
		private void EndElementName()
		{
			this.elementName = this.nameTable.Intern(this.inputBuffer, this.tokenStart, this.tokenEnd);
			this.tokenStart = this.position;
			this.attributeName = "";
			if (this.trackElements)
			{
				this.namespaceScope.OpenScope();
				this.openElements.Add(this.elementName);
			}
		}

		private void EndAttributeName()
		{
			this.attributeName = this.nameTable.Intern(this.inputBuffer, this.tokenStart, this.tokenEnd);
			this.tokenStart = this.position;
		}

		/// <summary>
		/// A name starting with xmlns declares a namespace: "xmlns" binds the empty prefix and
		/// "xmlns:p" binds "p". The value is the raw token, and the declaration is not stored as an
		/// attribute.
		/// </summary>
		private void EndAttribute()
		{
			if (this.trackElements && this.attributeName.StartsWith(MarkupReader.XmlnsPrefix, StringComparison.Ordinal))
			{
				string prefix = "";
				int separator = this.attributeName.IndexOf(":", StringComparison.Ordinal);
				if (separator > 0)
				{
					prefix = ByteUtil.Substring(this.attributeName, separator + 1);
				}
				string uri = this.GetNameToken();
				NamespaceBinding binding = new NamespaceBinding(uri, prefix);
				if (this.recordNamespaces)
				{
					this.namespaces.Add(binding);
				}
				this.namespaceScope.AddBinding(binding);
				// Attributes read earlier in the same tag with this prefix get the URI now, since
				// a declaration may follow the attributes that use it.
				for (int i = 0; i < this.attributes.Count; i++)
				{
					AttributeRecord record = (AttributeRecord)this.attributes[i];
					if (record != null && prefix.Equals(record.GetPrefix()))
					{
						record.SetNamespaceUri(uri);
					}
				}
				this.OnNamespaceDeclared(prefix, uri);
			}
			else if (this.reportAttributes)
			{
				this.OnAttribute(this.attributeName, this.GetValueToken());
			}
			else
			{
				// An unknown attribute prefix that would throw is kept, with the whole qualified
				// name as the ElementInfo name.
				ElementInfo info;
				try
				{
					info = this.CreateAttributeInfo(this.attributeName);
				}
				catch (CryptoException)
				{
					info = new ElementInfo(this.attributeName);
				}
				this.AddAttribute(info.LocalName, info.NamespaceUri, info.Prefix, this.GetValueToken());
			}
			this.attributeName = "";
			this.tokenStart = this.position;
			this.valueHasEntities = false;
		}

		private void EmptyElement()
		{
			this.StartElement(true);
			this.EndElement(true);
		}

		/// <summary>
		/// Called once the start tag's '&gt;' is read. With a DOM, the node takes the current
		/// attribute and namespace lists and the offsets of its '&lt;' and of the end of the tag;
		/// the first node becomes the root and later ones are appended to currentNode.
		/// </summary>
		private void StartElement(bool isEmpty)
		{
			if (this.elementName.Length == 6 && ByteUtil.EqualsIgnoreCase(MarkupReader.ScriptTag, this.elementName))
			{
				this.insideScript = true;
			}
			if (this.buildDom || this.trackElements)
			{
				ElementInfo info;
				if (this.trackElements)
				{
					info = this.ResolveElement(this.elementName, true);
				}
				else
				{
					info = new ElementInfo(this.keepPrefixes ? this.elementName : this.StripPrefix(this.elementName));
				}
				this.OnStartElement(info.NamespaceUri, info.LocalName, this.elementName, isEmpty);
				if (this.buildDom)
				{
					this.currentNode = new DomElement(this.currentNode, info, this.attributes, this.namespaces, this.elementStart, this.position);
					if (this.currentNode.GetParent() == null)
					{
						this.rootNode = this.currentNode;
					}
					else
					{
						this.currentNode.GetParent().AppendChild(this.currentNode);
					}
					// A selection that failed before this node existed is forgotten so that the
					// next SelectNode call tries it again.
					if (this.lastSelectedNode == null && this.lastSelectedPath != null && this.lastSelectedPath.Length > 0)
					{
						this.lastSelectedPath = "";
					}
				}
			}
			else
			{
				this.OnStartElement("", (!this.keepPrefixes) ? this.StripPrefix(this.elementName) : this.elementName, this.elementName, isEmpty);
			}
			this.rawStart = this.rawEnd;
		}

		/// <summary>
		/// Called for an end tag or right after StartElement for an empty element. Pending text is
		/// flushed to the closing node first, and the name comes from the end-tag token or, for an
		/// empty element, from elementName.
		/// </summary>
		private void EndElement(bool isEmpty)
		{
			this.EmitText(0);
			string name = (!isEmpty) ? this.nameTable.Intern(this.inputBuffer, this.tokenStart, this.tokenEnd) : this.elementName;
			if (this.insideScript && ByteUtil.EqualsIgnoreCase(name, MarkupReader.ScriptTag))
			{
				this.insideScript = false;
			}
			if (this.buildDom || this.trackElements)
			{
				ElementInfo info;
				if (this.trackElements)
				{
					info = this.ResolveElement(name, false);
				}
				else
				{
					info = new ElementInfo(this.keepPrefixes ? name : this.StripPrefix(name));
				}
				if (this.buildDom && this.currentNode != null)
				{
					// The node keeps where its end tag finishes (TagEnd) and where its inner content
					// ends (ContentEnd). An empty element gets zero-length content.
					this.currentNode.TagEnd = this.position;
					if (isEmpty)
					{
						this.currentNode.ContentEnd = this.currentNode.ContentStart;
					}
					else
					{
						this.currentNode.ContentEnd = this.elementStart;
					}
					// With PreserveWhitespace, a node whose content is only whitespace gets that
					// whitespace as its text, because no OnText run added any.
					if (this.preserveWhitespace && this.currentNode.GetText().Length == 0 && this.currentNode.ContentEnd > this.currentNode.ContentStart)
					{
						bool onlyWhitespace = true;
						for (int i = this.currentNode.ContentStart; i < this.currentNode.ContentEnd; i++)
						{
							if ((this.charClasses[this.inputBuffer[i]] & 1) == 0)
							{
								onlyWhitespace = false;
							}
						}
						string content = this.GetSubstring(this.currentNode.ContentStart, this.currentNode.ContentEnd);
						if (onlyWhitespace)
						{
							this.currentNode.SetText(content);
						}
					}
				}
				// The parent is read before OnEndElement so the handler still sees the closing
				// node as current; the root has no parent, so currentNode stays on it.
				DomElement parent = (this.currentNode == null) ? null : this.currentNode.GetParent();
				this.OnEndElement(info.NamespaceUri, info.LocalName, name, isEmpty);
				if (this.buildDom && parent != null)
				{
					this.currentNode = parent;
				}
				if (this.trackElements)
				{
					// An end tag must match the innermost open name exactly, so "<a><b></a>" fails
					// at "</a>" with ErrorUnbalancedElement.
					if (this.openElements.IsEmpty() || !name.Equals(CollectionUtil.GetLast(this.openElements)))
					{
						throw new CryptoException(MarkupReader.ErrorUnbalancedElement, "Unbalanced element tag: " + name);
					}
					this.openElements.RemoveAt(this.openElements.Count - 1);
					// OnNamespaceEnd fires for each binding declared on the closing element before
					// its scope is dropped.
					IList<NamespaceBinding> list = this.namespaceScope.GetCurrentBindings();
					if (list != null)
					{
						NamespaceBinding binding = null;
						for (int j = 0; j < list.Count; j++)
						{
							binding = list[j];
							this.OnNamespaceEnd(binding.GetUri());
						}
					}
					this.namespaceScope.CloseScope();
				}
			}
			else
			{
				this.OnEndElement("", (!this.keepPrefixes) ? this.StripPrefix(name) : name, name, isEmpty);
			}
			this.tokenStart = this.position;
			this.rawStart = this.rawEnd;
		}

		/// <summary>
		/// The body lies between "&lt;!--" and the closing "--", which tokenStart and tokenEnd
		/// bound.
		/// </summary>
		private void EndComment()
		{
			this.EmitText(0);
			this.OnComment(this.GetNameToken());
			this.rawStart = this.rawEnd;
		}

		/// <summary>
		/// Handles any "&lt;?...?&gt;" block; the token is the text between "&lt;?" and "?&gt;".
		/// Pairs after the first space are pulled out by attributePattern, e.g. the target text
		/// "xml version='1.0' encoding='x'" yields version and encoding.
		/// </summary>
		private void EndXmlDeclaration()
		{
			this.EmitText(0);
			string declaration;
			if (this.tokenStart < this.tokenEnd)
			{
				declaration = this.GetBufferSlice(this.tokenStart, this.tokenEnd);
			}
			else
			{
				declaration = "";
			}
			int space = declaration.IndexOf(" ", StringComparison.Ordinal);
			if (space > -1)
			{
				string pairs = ByteUtil.Substring(declaration, space + 1);
				RegexMatch match = MarkupReader.attributePattern.FindMatches(pairs);
				if (match.IsMatched())
				{
					do
					{
						string name = match.GetGroupValue(1);
						string value = match.GetGroupValue(3);
						if (ByteUtil.EqualsIgnoreCase(name, "encoding"))
						{
							this.detectedEncoding = value;
						}
						if (this.reportAttributes)
						{
							this.OnAttribute(name, value);
						}
						else
						{
							this.attributes.Add(new AttributeRecord(name, "", "", value));
						}
					}
					while (match.MoveNext());
				}
			}
			this.OnXmlDeclaration(declaration);
			// The collected pairs are removed again so they do not become attributes of the first
			// element.
			if (!this.reportAttributes)
			{
				this.attributes.Clear();
			}
			this.rawStart = this.rawEnd;
			this.tokenStart = this.position;
		}

		private void EndDoctype()
		{
			this.EmitText(0);
			this.OnDoctypeName(this.GetNameToken());
			this.rawStart = this.rawEnd;
		}

		/// <summary>
		/// The name is the text between "&lt;![" and the inner '[', e.g. "CDATA" for
		/// "&lt;![CDATA[x]]&gt;", and the content is "x". Only CDATA content is added to the DOM
		/// node's text.
		/// </summary>
		private void EndSection()
		{
			string name = this.GetNameToken();
			string content = "";
			if (this.textEnd > this.textStart)
			{
				content = this.GetTextToken();
			}
			this.OnDoctype(name.Trim(), content);
			if (this.buildDom && name.Equals("CDATA") && this.currentNode != null)
			{
				this.currentNode.Text += content;
			}
			this.rawStart = this.rawEnd;
			this.textStart = this.position;
			this.tokenStart = this.position;
		}

		/// <summary>
		/// On opening, a new ElementInfo is pushed. On closing, it is popped only if the top has
		/// the same qualified name; otherwise a fresh info is built and the stack is left as is, so
		/// the balance check in EndElement can raise the error.
		/// </summary>
		private ElementInfo ResolveElement(string name, bool opening)
		{
			ElementInfo info = null;
			if (opening)
			{
				info = this.CreateElementInfo(name);
				this.elementStack.Push(info);
			}
			else
			{
				try
				{
					info = this.elementStack.Peek();
				}
				catch (Exception)
				{
					throw new CryptoException(MarkupReader.ErrorUnbalancedElement, "Unbalanced element tag: " + name);
				}
				if (info.QualifiedName.Equals(name))
				{
					this.elementStack.Pop();
				}
				else
				{
					info = this.CreateElementInfo(name);
				}
			}
			return info;
		}

		/// <summary>
		/// A colon at index 0 does not count as a separator. An unprefixed name looks up the empty
		/// prefix, so it also fails without a default namespace binding unless bad element prefixes
		/// are ignored.
		/// </summary>
		private ElementInfo CreateElementInfo(string qualifiedName)
		{
			string text = qualifiedName;
			int separator = text.IndexOf(':');
			string localName;
			string prefix;
			if (separator > 0)
			{
				localName = ByteUtil.Substring(text, separator + 1);
				prefix = ByteUtil.Substring(text, 0, separator);
			}
			else
			{
				localName = text;
				prefix = "";
			}
			string uri = this.LookupElementNamespace(prefix);
			return new ElementInfo(prefix, localName, uri, qualifiedName);
		}

		private string LookupElementNamespace(string prefix)
		{
			NamespaceBinding binding = this.namespaceScope.FindBinding(prefix);
			if (binding == null)
			{
				string message = "Unknown element prefix (can't find namespace).";
				if (!this.GetIgnoreBadElementPrefixes())
				{
					throw new CryptoException(MarkupReader.ErrorInvalidIndex, message);
				}
				this.OnError(MarkupReader.ErrorInvalidIndex, message);
				return "";
			}
			else
			{
				return binding.GetUri();
			}
		}

		/// <summary>
		/// Unprefixed attributes have no namespace and never consult the scope.
		/// </summary>
		private string LookupAttributeNamespace(string prefix)
		{
			if (prefix == null || prefix.Length == 0)
			{
				return "";
			}
			NamespaceBinding binding = this.namespaceScope.FindBinding(prefix);
			if (binding == null)
			{
				string message = "Unknown attribute prefix (can't find namespace).";
				if (!this.GetIgnoreBadAttributePrefixes())
				{
					throw new CryptoException(MarkupReader.ErrorAttributePrefix, message);
				}
				this.OnError(MarkupReader.ErrorAttributePrefix, message);
				return "";
			}
			else
			{
				return binding.GetUri();
			}
		}

		private string StripPrefix(string name)
		{
			int separator = name.IndexOf(':');
			if (separator > 0)
			{
				return ByteUtil.Substring(name, separator + 1);
			}
			return name;
		}

		/// <summary>
		/// Removes the already-handled front of the buffer. In StateText with pending text that
		/// starts before rawStart, only the text before textStart is removed and rawStart is moved
		/// there, so the pending text survives. Every offset is then shifted down by rawStart, and
		/// offsets before the cut become 0. Example: rawStart 60, tokenStart 70 and position 100
		/// become 10 and 40 after removing 60 characters.
		/// </summary>
		private void CompactBuffer()
		{
			if (this.state == 0 && this.textStart < this.rawStart)
			{
				this.inputBuffer.Remove(0, this.textStart);
				this.rawStart = this.textStart;
				this.discardedOffset += this.textStart;
			}
			else if (this.rawStart > 0)
			{
				int count = (this.rawStart < this.inputBuffer.Length) ? this.rawStart : this.inputBuffer.Length;
				this.inputBuffer.Remove(0, count);
				this.discardedOffset += count;
			}
			if (this.rawStart > 0)
			{
				this.tokenStart = ((this.tokenStart < this.rawStart) ? 0 : (this.tokenStart - this.rawStart));
				this.tokenEnd = ((this.tokenEnd < this.rawStart) ? 0 : (this.tokenEnd - this.rawStart));
				this.textStart = ((this.textStart < this.rawStart) ? 0 : (this.textStart - this.rawStart));
				this.textEnd = ((this.textEnd < this.rawStart) ? 0 : (this.textEnd - this.rawStart));
				this.rawEnd = ((this.rawEnd < this.rawStart) ? 0 : (this.rawEnd - this.rawStart));
				this.position = ((this.position < this.rawStart) ? 0 : (this.position - this.rawStart));
				this.elementStart = ((this.elementStart < this.rawStart) ? 0 : (this.elementStart - this.rawStart));
				this.entityStart = ((this.entityStart < this.rawStart) ? 0 : (this.entityStart - this.rawStart));
				this.entityEnd = ((this.entityEnd < this.rawStart) ? 0 : (this.entityEnd - this.rawStart));
				// Only an open node whose content start is still after the cut is adjusted.
				// Whitespace-only content checks in EndElement depend on ContentStart pointing into the
				// current buffer.
				if (this.preserveWhitespace && this.buildDom && this.currentNode != null && this.currentNode.ContentEnd == 0 && this.currentNode.ContentStart >= this.rawStart)
				{
					this.currentNode.ContentStart -= this.rawStart;
				}
				this.rawStart = 0;
			}
		}

		/// <summary>
		/// Splits at the first colon after index 0 and resolves the prefix through
		/// LookupAttributeNamespace, which throws ErrorAttributePrefix for an unknown prefix unless
		/// ignored; EndAttribute catches that.
		/// </summary>
		private ElementInfo CreateAttributeInfo(string qualifiedName)
		{
			string localName = qualifiedName;
			string uri = "";
			string prefix = "";
			int separator = qualifiedName.IndexOf(':');
			if (separator > 0)
			{
				prefix = ByteUtil.Substring(qualifiedName, 0, separator);
				if (prefix.Equals("xml"))
				{
					uri = "http://www.w3.org/XML/1998/namespace";
				}
				localName = ByteUtil.Substring(qualifiedName, separator + 1);
			}
			uri = this.LookupAttributeNamespace(prefix);
			return new ElementInfo(prefix, localName, uri, qualifiedName);
		}

		/// <summary>
		/// Pending errors are raised after each chunk when CheckPendingException is on, so a
		/// failure surfaces from the call that fed the text.
		/// </summary>
		private void ProcessUpTo(int end)
		{
			this.ParseChars(end);
			if (this.checkPendingException)
			{
				this.ThrowPendingErrors();
			}
		}

		/// <summary>
		/// Each character advances position once. Setting reprocess runs the same character again
		/// in the new state, and position-- pushes it back so the next loop pass rereads it.
		/// </summary>
		private void ParseChars(int end)
		{
			while (this.position != end)
			{
				char c = this.inputBuffer[this.position];
				this.position++;
				bool reprocess;
				do
				{
					reprocess = false;
					switch (this.state)
					{
					case StateText:
						// Text before the '&' is closed off and the entity name starts after it;
						// with TreatEntityAsText the '&' simply stays in the text.
						if (c == '&')
						{
							if (!this.treatEntityAsText)
							{
								this.textEnd = this.position - 1;
								this.entityStart = this.position;
								this.state = StateTextEntity;
							}
						}
						else if (c == '<')
						{
							// Text before the tag is flushed in final mode, so whitespace just
							// before a tag becomes ignorable text.
							this.rawEnd = this.position - 1;
							this.textEnd = this.position - 1;
							this.tokenStart = this.position;
							this.EmitText(2);
							this.state = StateMarkupOpen;
							this.markupFound = true;
							// A new list is needed because the previous one may now belong to a
							// DOM node.
							if (!this.reportAttributes)
							{
								this.attributes = new ObjectList();
							}
						}
						else if (c == '\n' && this.normalizeLineEnds)
						{
							this.rawEnd = this.position;
							this.textEnd = this.position;
							this.EmitText(3);
						}
						break;
					case StateTextEntity:
						// Name characters and '#' extend the entity; the first other character
						// ends it. Text before the '&' is flushed first, then the replacement is
						// sent as its own text.
						if ((this.charClasses[c] & 4) == 0 && c != '#')
						{
							this.rawEnd = this.position;
							this.entityEnd = this.position - 1;
							this.EmitText(0);
							string entityText = this.ResolveEntity(c);
							this.textEnd = this.position;
							this.AppendEntityText(entityText);
							this.state = StateText;
							// A terminator other than ';' is pushed back and textStart moved onto
							// it, so it starts the next text run, e.g. "&a b" rereads the space.
							if (c != ';')
							{
								this.textStart--;
								this.position--;
							}
						}
						break;
					case StateAfterMarkup:
						if ((this.charClasses[c] & 1) != 0)
						{
							break;
						}
						// Whitespace between markup is held back. When the next real character
						// arrives it is reported through OnIgnorableText as ignorable text, unless
						// PreserveWhitespace is set and the character is not '<'. In that case it
						// stays part of the text run.
						if (c == '<' || !this.preserveWhitespace)
						{
							this.rawEnd = this.position - 1;
							this.textEnd = this.position - 1;
							this.tokenStart = this.position - 1;
							this.EmitText(1);
						}
						this.state = StateText;
						// The held-back whitespace is dealt with, and the character is handled
						// again as ordinary text.
						reprocess = true;
						break;
					case StateMarkupOpen:
						// Two back from position is the '<'. A following character that cannot
						// start a name or markup makes the '<' plain text, e.g. "a < b", which
						// strict mode rejects when ValidateLessThanSign is on.
						this.elementStart = this.position - 2;
						if ((this.charClasses[c] & 2) == 0 && c != '/' && c != '?' && c != '!')
						{
							this.textStart = this.position - 2;
							this.state = StateText;
							this.position--;
							if (!this.IsLenient() && this.validateLessThanSign && this.inputBuffer[this.position - 1] == '<')
							{
								throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Unescaped character < in the XML");
							}
							break;
						}
						this.state = StateTagStart;
						// The first character is reprocessed in StateTagStart: a name-start
						// character also has the name-char bit and is consumed, while '/', '?' and
						// '!' are handled at once.
						reprocess = true;
						break;
					case StateTagStart:
						// Name characters after the '<' are consumed; the first other character
						// ends the element name.
						if ((this.charClasses[c] & 4) != 0)
						{
							break;
						}
						this.rawEnd = this.position;
						if (c == '!')
						{
							this.tokenStart = this.position;
							this.EmitText(0);
							this.state = StateDeclarationStart;
							break;
						}
						if (c == '?')
						{
							this.tokenStart = this.position;
							this.EmitText(0);
							this.state = StateProcessingInstruction;
							break;
						}
						// '/' directly after '<' begins an end tag; a '/' after a name, as in
						// "<br/", ends the name instead.
						if (c == '/' && this.inputBuffer[this.position - 2] == '<')
						{
							this.state = StateEndTagStart;
							this.tokenStart = this.position;
							break;
						}
						// Inside a SCRIPT element, any other start tag is turned back into text
						// and the character is reread.
						if (this.insideScript)
						{
							this.textStart--;
							this.state = StateText;
							this.position--;
							break;
						}
						this.tokenEnd = this.position - 1;
						this.EndElementName();
						if (c == '>')
						{
							this.textStart = this.position;
							// A '/' just before '>' marks an empty element, e.g. "<br/>".
							if (this.inputBuffer[this.position - 2] == '/')
							{
								this.EmptyElement();
							}
							else
							{
								this.StartElement(false);
							}
							this.state = StateAfterMarkup;
						}
						else
						{
							this.state = StateInTag;
						}
						break;
					case StateInTag:
						// Whitespace and a '/' inside the tag are skipped; textStart follows so
						// that text after '>' starts cleanly.
						if ((this.charClasses[c] & 1) != 0 || c == '/')
						{
							this.textStart = this.position;
							break;
						}
						if (c == '>')
						{
							this.rawEnd = this.position;
							this.textStart = this.position;
							if (this.inputBuffer[this.position - 2] == '/')
							{
								this.EmptyElement();
							}
							else
							{
								this.StartElement(false);
							}
							this.state = StateAfterMarkup;
							break;
						}
						// In strict mode an attribute name must begin with a name-start character.
						if (!this.IsLenient() && (this.charClasses[c] & 2) == 0)
						{
							throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Invalid character " + c + " used as the Attribute Name");
						}
						this.tokenStart = this.position - 1;
						this.state = StateAttributeName;
						break;
					// The name ends at whitespace, '=', '>' or '/'. For '>' or '/' the attribute
					// has no value: EndAttributeName moved tokenStart past tokenEnd, so the value
					// reads as "", e.g. "<input checked>".
					case StateAttributeName:
					{
						bool isSpace = (this.charClasses[c] & 1) != 0;
						bool isClose = c == '>';
						bool isEquals = c == '=';
						bool isSlash = c == '/';
						if (isSpace || isClose || isEquals || isSlash)
						{
							this.tokenEnd = this.position - 1;
							this.EndAttributeName();
							if (isSpace)
							{
								this.state = StateAfterAttributeName;
								this.tokenStart = this.position;
								break;
							}
							if (isEquals)
							{
								this.state = StateBeforeAttributeValue;
								break;
							}
							this.tokenEnd = this.position - 1;
							this.EndAttribute();
							if (isClose)
							{
								this.textStart = this.position;
								if (this.inputBuffer[this.position - 2] == '/')
								{
									this.EmptyElement();
								}
								else
								{
									this.StartElement(false);
								}
								this.state = StateAfterMarkup;
								break;
							}
							this.state = StateAfterAttributeName;
							break;
						}
						if (!this.IsLenient() && (this.charClasses[c] & 4) == 0)
						{
							throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Invalid character " + c + " used as the Attribute Name");
						}
						break;
					}
					case StateAfterAttributeName:
						if ((this.charClasses[c] & 1) != 0)
						{
							break;
						}
						// Another name after whitespace means the previous attribute had no value;
						// it is stored empty and the new name starts at this character.
						this.tokenStart = this.position - 1;
						if (c == '>')
						{
							this.rawEnd = this.position;
							this.tokenEnd = this.position - 1;
							this.EndAttribute();
							if (this.inputBuffer[this.position - 2] == '/')
							{
								this.EmptyElement();
							}
							else
							{
								this.StartElement(false);
							}
							this.state = StateAfterMarkup;
						}
						else if (c == '=')
						{
							this.state = StateBeforeAttributeValue;
						}
						else
						{
							this.tokenEnd = this.position - 1;
							this.EndAttribute();
							this.tokenStart = this.position - 1;
							this.state = StateAttributeName;
						}
						break;
					case StateBeforeAttributeValue:
						if ((this.charClasses[c] & 1) != 0)
						{
							break;
						}
						if (c == '\'')
						{
							this.state = StateSingleQuotedValue;
							this.tokenStart = this.position;
						}
						else if (c == '"')
						{
							this.state = StateDoubleQuotedValue;
							this.tokenStart = this.position;
						}
						else if (c == '&')
						{
							// An unquoted value that begins with an entity starts collecting its
							// pieces at once.
							this.state = StateUnquotedEntity;
							this.entityStart = this.position;
							this.valueHasEntities = true;
							this.valueBuilder.SetLength(0);
						}
						else if (c == '>')
						{
							// '>' directly after '=' is an error while tracking; otherwise the
							// attribute gets an empty value.
							if (this.trackElements)
							{
								throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Invalid XML markup.");
							}
							this.rawEnd = this.position;
							this.tokenEnd = this.position - 1;
							this.EndAttribute();
							if (this.inputBuffer[this.position - 2] == '/')
							{
								this.EmptyElement();
							}
							else
							{
								this.StartElement(false);
							}
							this.state = StateAfterMarkup;
						}
						else
						{
							this.tokenStart = this.position - 1;
							this.state = StateUnquotedValue;
						}
						break;
					case StateUnquotedValue:
					{
						// An unquoted value ends at whitespace or '>'; before "/>" the '/' is
						// excluded, so "<a b=c/>" gives "c" and an empty element.
						bool isClose = c == '>';
						if (c == '&')
						{
							if (!this.valueHasEntities)
							{
								this.valueHasEntities = true;
								this.valueBuilder.SetLength(0);
							}
							this.tokenEnd = this.position - 1;
							this.state = StateUnquotedEntity;
							this.entityStart = this.position;
							break;
						}
						if ((this.charClasses[c] & 1) != 0 || isClose)
						{
							this.tokenEnd = this.position - 1;
							bool selfClosing = this.inputBuffer[this.position - 2] == '/';
							if (isClose && selfClosing)
							{
								this.tokenEnd = this.position - 2;
							}
							this.rawEnd = this.position;
							this.EndAttribute();
							if (isClose)
							{
								this.textStart = this.position;
								if (selfClosing)
								{
									this.EmptyElement();
								}
								else
								{
									this.StartElement(false);
								}
								this.state = StateAfterMarkup;
							}
							else
							{
								this.state = StateInTag;
							}
						}
						break;
					}
					case StateUnquotedEntity:
						// Like the quoted entity states, except that the literal text before the
						// '&' is appended only when non-empty.
						if ((this.charClasses[c] & 4) == 0 && c != '#')
						{
							this.rawEnd = this.position;
							this.entityEnd = this.position - 1;
							string entityText = this.ResolveEntity(c);
							if (this.tokenEnd > this.tokenStart)
							{
								this.valueBuilder.Append(this.GetBufferSlice(this.tokenStart, this.tokenEnd));
							}
							this.valueBuilder.Append(entityText);
							// After ';' the next value piece starts past it; any other terminator
							// is pushed back and becomes the first character of the next piece.
							this.tokenStart = (this.tokenEnd = this.entityEnd);
							this.state = StateUnquotedValue;
							if (c != ';')
							{
								this.position--;
							}
							else
							{
								this.tokenStart = this.position;
							}
						}
						break;
					case StateSingleQuotedEntity:
						if ((this.charClasses[c] & 4) == 0 && c != '#')
						{
							this.rawEnd = this.position;
							this.entityEnd = this.position - 1;
							string entityText = this.ResolveEntity(c);
							this.valueBuilder.Append(this.GetBufferSlice(this.tokenStart, this.tokenEnd));
							this.valueBuilder.Append(entityText);
							this.tokenStart = (this.tokenEnd = this.entityEnd);
							this.state = StateSingleQuotedValue;
							if (c != ';')
							{
								this.position--;
							}
							else
							{
								this.tokenStart = this.position;
							}
						}
						break;
					case StateDoubleQuotedEntity:
						if ((this.charClasses[c] & 4) == 0 && c != '#')
						{
							this.rawEnd = this.position;
							this.entityEnd = this.position - 1;
							string entityText = this.ResolveEntity(c);
							this.valueBuilder.Append(this.GetBufferSlice(this.tokenStart, this.tokenEnd));
							this.valueBuilder.Append(entityText);
							this.tokenStart = (this.tokenEnd = this.entityEnd);
							this.state = StateDoubleQuotedValue;
							if (c != ';')
							{
								this.position--;
							}
							else
							{
								this.tokenStart = this.position;
							}
						}
						break;
					case StateSingleQuotedValue:
						// A quote of the other kind is part of the value; only the opening kind
						// ends it, after which parsing returns to the tag.
						if (c == '&')
						{
							if (!this.treatEntityAsText)
							{
								if (!this.valueHasEntities)
								{
									this.valueHasEntities = true;
									this.valueBuilder.SetLength(0);
								}
								this.tokenEnd = this.position - 1;
								this.entityStart = this.position;
								this.state = StateSingleQuotedEntity;
							}
						}
						else if (c == '\'')
						{
							this.tokenEnd = this.position - 1;
							this.EndAttribute();
							this.state = StateInTag;
						}
						break;
					case StateDoubleQuotedValue:
						if (c == '&')
						{
							if (!this.treatEntityAsText)
							{
								if (!this.valueHasEntities)
								{
									this.valueHasEntities = true;
									this.valueBuilder.SetLength(0);
								}
								this.tokenEnd = this.position - 1;
								this.entityStart = this.position;
								this.state = StateDoubleQuotedEntity;
							}
						}
						else if (c == '"')
						{
							this.tokenEnd = this.position - 1;
							this.EndAttribute();
							this.state = StateInTag;
						}
						break;
					case StateEndTagStart:
						// "</" followed by a character that cannot start a name is turned back
						// into text and the character reread.
						if (this.inputBuffer[this.position - 2] == '/' && (this.charClasses[c] & 2) == 0)
						{
							this.textStart--;
							this.state = StateText;
							this.position--;
							break;
						}
						if ((this.charClasses[c] & 4) != 0)
						{
							break;
						}
						this.state = StateEndTagName;
						this.tokenEnd = this.position - 1;
						reprocess = true;
						break;
					// Whitespace after the end-tag name is skipped; the first other character
					// closes the element, and anything other than '>' leads to StateAfterEndTag.
					case StateEndTagName:
						if ((this.charClasses[c] & 1) != 0)
						{
							break;
						}
						this.rawEnd = this.position;
						this.EndElement(false);
						this.state = ((c != '>') ? StateAfterEndTag : StateAfterMarkup);
						break;
					case StateAfterEndTag:
						// Extra characters in an end tag are an error while tracking; otherwise
						// they are skipped up to '>'.
						if (this.trackElements)
						{
							throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Invalid XML markup.");
						}
						if (c == '>')
						{
							this.state = StateText;
						}
						break;
					case StateProcessingInstruction:
						// A processing instruction ends only at "?>"; a lone '>' inside it is
						// kept.
						if (c == '>' && this.inputBuffer[this.position - 2] == '?')
						{
							this.rawEnd = this.position;
							this.tokenEnd = this.position - 2;
							this.EndXmlDeclaration();
							this.state = StateAfterMarkup;
						}
						break;
					case StateDeclarationStart:
						// After "<!": '-' may begin a comment, '>' closes an empty "<!>", '['
						// opens a section, and anything else is a declaration such as a doctype.
						if (c == '-')
						{
							this.state = StateCommentStart;
						}
						else if (c == '>')
						{
							this.textStart = this.position;
							this.state = StateAfterMarkup;
						}
						else if (c == '[')
						{
							this.tokenStart = this.position;
							this.state = StateSection;
						}
						else
						{
							this.state = StateDeclaration;
						}
						break;
					case StateCommentStart:
						// "<!-" not followed by a second '-' is read as a declaration.
						if (c == '-')
						{
							this.tokenStart = this.position;
							this.state = StateComment;
						}
						else
						{
							this.state = StateDeclaration;
						}
						break;
					case StateComment:
						if (c == '-')
						{
							this.state = StateCommentDash;
						}
						break;
					case StateCommentDash:
						this.state = ((c == '-') ? StateCommentEnd : StateComment);
						break;
					// After "--" only '>' may follow, unless HTMLComments is on, which also allows
					// more dashes and whitespace.
					case StateCommentEnd:
						if (this.htmlComments)
						{
							if (c == '-')
							{
								this.state = StateCommentStart;
								break;
							}
							if (char.IsWhiteSpace(c))
							{
								if (this.inputBuffer[this.position - 3] == '-' && this.inputBuffer[this.position - 2] == '-')
								{
									this.rawEnd = this.position;
									this.tokenEnd = this.position - 3;
									this.EndComment();
								}
								break;
							}
						}
						if (c != '>')
						{
							throw new CryptoException(MarkupReader.ErrorInvalidCharacter, "Invalid XML: extra characters in comment declaration.");
						}
						this.rawEnd = this.position;
						this.tokenEnd = this.position - 3;
						this.EndComment();
						this.textStart = this.position;
						this.state = StateAfterMarkup;
						break;
					case StateDeclaration:
						// Quoted strings and bracketed parts are skipped, so a '>' inside them
						// does not end the declaration.
						if (c == '>')
						{
							this.rawEnd = this.position;
							this.tokenEnd = this.position - 1;
							this.EndDoctype();
							this.state = StateAfterMarkup;
						}
						else if (c == '[')
						{
							this.state = StateDeclBracket;
						}
						else if (c == '"')
						{
							this.state = StateDeclDoubleQuote;
						}
						else if (c == '\'')
						{
							this.state = StateDeclSingleQuote;
						}
						break;
					case StateDeclBracket:
						if (c == ']')
						{
							this.state = StateDeclaration;
						}
						break;
					case StateDeclSingleQuote:
						if (c == '\'')
						{
							this.state = StateDeclaration;
						}
						break;
					case StateDeclDoubleQuote:
						if (c == '"')
						{
							this.state = StateDeclaration;
						}
						break;
					case StateSection:
						// The inner '[' starts the content; "]>" without one closes a section that
						// has no content.
						if (c == '[')
						{
							this.state = StateCData;
							this.textStart = this.position;
							this.tokenEnd = this.position - 1;
						}
						else if (c == '>' && this.inputBuffer[this.position - 2] == ']')
						{
							this.rawEnd = this.position;
							this.tokenEnd = this.position - 2;
							this.EndSection();
							this.state = StateText;
						}
						break;
					case StateCData:
						// Content ends at "]]>", which is excluded from the text, and parsing
						// returns to StateText.
						if (c == '>' && this.inputBuffer[this.position - 2] == ']' && this.inputBuffer[this.position - 3] == ']')
						{
							this.rawEnd = this.position;
							this.textEnd = this.position - 3;
							this.EndSection();
							this.state = StateText;
						}
						break;
					}
				}
				while (reprocess);
			}
		}

		/// <summary>
		/// Copies the shared table on the first change, so customizing one reader does not affect
		/// other readers or the static helpers.
		/// </summary>
		private void EnsureOwnCharClasses()
		{
			if (this.charClasses == MarkupReader.CharClassTable)
			{
				this.charClasses = new byte[MarkupReader.CharClassTable.Length];
				ArrayUtil.CopyArray(MarkupReader.CharClassTable, 0, this.charClasses, 0, MarkupReader.CharClassTable.Length);
			}
		}

		public virtual void OnText(string text)
		{
			if (this.handler != null)
			{
				this.handler.OnText(text);
			}
		}

		public virtual void OnNamespaceDeclared(string prefix, string uri)
		{
			if (this.handler != null)
			{
				this.handler.OnNamespaceDeclared(prefix, uri);
			}
		}

		public virtual void OnNamespaceEnd(string uri)
		{
			if (this.handler != null)
			{
				this.handler.OnNamespaceEnd(uri);
			}
		}

		public virtual void OnIgnorableText(string text)
		{
			if (this.handler != null)
			{
				this.handler.OnIgnorableText(text);
			}
		}

		/// <summary>
		/// The handler receives the value in a one-element array and may replace it; the
		/// replacement is copied back into the builder that ResolveEntity returns.
		/// </summary>
		public virtual void OnEntity(string name, TextBuilder value)
		{
			if (this.handler != null)
			{
				string[] result = new string[] { value.ToString() };
				this.handler.OnEntity(name, result);
				value.SetLength(0);
				value.Append(result[0]);
			}
		}

		public virtual void OnStartElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
		{
			if (this.handler != null)
			{
				this.handler.OnStartElement(namespaceUri, localName, qualifiedName, isEmpty);
			}
		}

		public virtual void OnEndElement(string namespaceUri, string localName, string qualifiedName, bool isEmpty)
		{
			if (this.handler != null)
			{
				this.handler.OnEndElement(namespaceUri, localName, qualifiedName, isEmpty);
			}
		}

		/// <summary>
		/// Does nothing unless overridden; with IncludeAttributes on, attribute values and
		/// declaration pairs are sent here instead of being stored.
		/// </summary>
		public virtual void OnAttribute(string name, string value)
		{
		}

		public virtual void OnXmlDeclaration(string text)
		{
			if (this.handler != null)
			{
				this.handler.OnXmlDeclaration(text);
			}
		}

		public virtual void OnComment(string text)
		{
			if (this.handler != null)
			{
				this.handler.OnComment(text);
			}
		}

		public virtual void OnDoctype(string name, string content)
		{
			if (this.handler != null)
			{
				this.handler.OnDoctype(name, content);
			}
		}

		public virtual void OnDoctypeName(string text)
		{
			if (this.handler != null)
			{
				this.handler.OnDoctypeName(text);
			}
		}

		/// <summary>
		/// Also receives unknown-prefix reports when bad prefixes are set to be ignored.
		/// </summary>
		public override void OnError(int code, string message)
		{
			if (this.handler != null)
			{
				this.handler.OnError(code, message);
			}
		}
	}
}
