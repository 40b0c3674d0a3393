/*
 * Streams XML text through a character-level state machine that raises event callbacks, can check
 * tag balance and namespace prefixes, and can build an ElementNode tree that slash-separated paths
 * select from. Input arrives through AppendText, AppendChars, ParseFile or ParseStream, each of
 * which appends to the shared StringBuilder Buffer and runs RunStateMachine up to the new end, so
 * a document can arrive in pieces and parsing resumes in the state where it stopped. A set of
 * integer offsets (position, token, text, raw and entity spans, elementOffset) index into Buffer;
 * when content caching is off, CompactBuffer drops consumed text and shifts all of them. EndInput
 * or ParseInternal call FinishParse, which flushes trailing text and checks the final state. Every
 * event goes through a virtual On* method that forwards to an optional IFileOperations handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileSystem;

namespace Certificates {

/// <summary> This class will parse the XML input.
/// </summary>
internal class XmlParser : ConfigurableProvider {
	/// <summary>
	/// Number of chars ParseFile asks its reader for on each Read call; each chunk is appended and
	/// parsed before the next is read.
	/// </summary>
	public const int ChunkSize = 10000;
	/// <summary>
	/// Codes carried by the QuicException raised for each failure; ErrInvalidIndex is also used for
	/// unknown element prefixes, and ErrNoDom marks operations that need a built tree.
	/// </summary>
	public const int ErrUnbalancedEnd = 201;
	public const int ErrInvalidIndex = 202;
	public const int ErrUnknownAttributePrefix = 203;
	public const int ErrInvalidCharacter = 204;
	public const int ErrInvalidEndState = 205;
	public const int ErrUnbalancedElements = 206;
	public const int ErrInvalidXPath = 207;
	public const int ErrCode208 = 208;
	public const int ErrCode209 = 209;
	public const int ErrNoDom = 210;
	/// <summary>
	/// Thrown by both GetAttribute overloads when errorOnEmptyAttr is set and no attribute has the
	/// requested name.
	/// </summary>
	public const int AttributeNotFoundCode = 107;
	public const int ErrLegacyCode = 10201;
	/// <summary>
	/// Modes for FlushTextBuffer: Text sends the pending span to OnText, Whitespace to
	/// OnWhitespace, Trimmed splits off trailing whitespace, and Line emits a line while keeping
	/// its trailing whitespace pending.
	/// </summary>
	private const int FlushModeText = 0;
	private const int FlushModeWhitespace = 1;
	private const int FlushModeTrimmed = 2;
	private const int FlushModeLine = 3;
	/// <summary>
	/// States of RunStateMachine; the values only need to be distinct. StateAfterTag, StateTagOpen
	/// and StateEndTagStart get a first pass before the main switch.
	/// </summary>
	private const int StateText = 0;
	private const int StateTagName = 1;
	private const int StateTagOpen = 2;
	private const int StateInTag = 3;
	private const int StateAttributeName = 4;
	private const int StateAfterAttributeName = 5;
	private const int StateBeforeValue = 6;
	private const int StateUnquotedValue = 7;
	private const int StateAfterTag = 8;
	private const int StateReserved9 = 9;
	private const int StateReserved10 = 10;
	private const int StateSingleQuotedValue = 11;
	private const int StateDoubleQuotedValue = 12;
	private const int StateEndTagStart = 13;
	private const int StateEndTagSpace = 29;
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
	private const int StateDeclaration = 22;
	private const int StateDoctype = 23;
	private const int StateCData = 24;
	private const int StateSection = 25;
	private const int StateDoctypeSingleQuote = 26;
	private const int StateDoctypeDoubleQuote = 27;
	private const int StateDoctypeSubset = 28;
	/// <summary>
	/// Bit flags stored per UTF-16 code unit in a char table; one entry can hold several of them.
	/// </summary>
	private const byte CharWhitespace = 0x01;
	private const byte CharNameStart = 0x02;
	private const byte CharName = 0x04;
	/// <summary>
	/// Bits of parseOptions; when a bit is set an unknown prefix of that kind is reported through
	/// OnStatus and resolved to an empty URI instead of throwing.
	/// </summary>
	private const int OptionIgnoreBadAttributePrefix = 0x0001;
	private const int OptionIgnoreBadElementPrefix = 0x0002;
	/// <summary>
	/// Values for stringProcessingOptions; with StringProcessingDecode, ResolveEntity decodes
	/// entities even when no tree is being built.
	/// </summary>
	protected internal const int StringProcessingNone = 0;
	protected internal const int StringProcessingDecode = 1;

	/// <summary>
	/// Matches name=value pairs in a processing instruction body: group 1 is the name, group 2 an
	/// optional opening quote that must appear again at the end, and group 3 the value, which runs
	/// to the matching quote or is a run of word chars when unquoted.
	/// </summary>
	private static RegexPattern attributePattern = new RegexPattern("(\\w*)=(\"|')?((?:(?<=')[^']*)|(?:(?<=\")[^\"]*)|[\\w]*)\\2?");
	/// <summary>
	/// A start tag with this name, compared ignoring case, sets inScript, so a later '&lt;'
	/// followed by a name is taken as text until the matching end tag.
	/// </summary>
	private const string ScriptTag = "SCRIPT";
	private const string XmlnsPrefix = "xmlns";
	private const string UnbalancedTagMessage = "Unbalanced element tag: ";

	/// <summary>
	/// Shared class table indexed by char code, filled once by the static constructor; instance
	/// setters copy it through EnsureOwnCharTable before changing anything.
	/// </summary>
	public static byte[] NameCharTable = new byte[65536];

	/// <summary>
	/// Kept between RunStateMachine calls, so a token cut off at the end of one input piece is
	/// continued when the next piece arrives.
	/// </summary>
	private int state;
	/// <summary>
	/// Interns tag and attribute names read from Buffer ranges; ResetState replaces it with a new
	/// pool.
	/// </summary>
	private StringPool stringPool;
	/// <summary>
	/// Name of the start tag being read; EndElement also uses it as the end name of a self-closing
	/// element.
	/// </summary>
	private string currentTag;
	private string currentAttributeName;
	/// <summary>
	/// Holds the input not yet discarded; every offset field below is an index into it, so any
	/// change to its front must go through CompactBuffer.
	/// </summary>
	protected internal StringBuilder Buffer;
	/// <summary>
	/// When set, tags must balance, element prefixes are resolved against declarations, and several
	/// lenient paths throw; SetBuildDom(true) turns it on.
	/// </summary>
	private bool validate;
	private bool buildDom;
	private bool allowReservedCharacters;
	/// <summary>
	/// Set at each '&lt;'; FinishParse rejects input without it when validating and then clears it
	/// for the next document.
	/// </summary>
	private bool markupFound;
	private bool htmlComments;
	/// <summary>
	/// Names of open elements, kept only when validating; EndElement requires each end tag to equal
	/// the last entry.
	/// </summary>
	protected internal ObjectList openElements;
	/// <summary>
	/// Namespace declarations per open element: StartTagName pushes a scope, CompleteAttribute adds
	/// xmlns declarations to it, and EndElement pops it.
	/// </summary>
	private ScopeStack scopeStack;
	protected internal ObjectList namespaceList;
	/// <summary>
	/// Attributes of the tag being read; a new list is made at each '&lt;' outside HTML mode,
	/// because StartElement hands the current list to the new ElementNode, and SelectXPath points
	/// this field at the selected node's list.
	/// </summary>
	protected internal ObjectList attributes;
	protected internal ElementNode rootNode;
	protected internal ElementNode currentNode;
	private string extraNameChars;
	private string extraWhitespaceChars;
	/// <summary>
	/// Cache for ResolveXPath: the last path string and the node it gave, reused only for absolute
	/// paths and cleared whenever input is added or the tree is pruned.
	/// </summary>
	private ElementNode lastXPathNode;
	private string lastXPath;
	private bool inScript;
	private bool preserveWhitespace;
	private bool errorOnEmptyAttr;
	/// <summary>
	/// Index in Buffer of the next char the state machine will read.
	/// </summary>
	private int position;
	/// <summary>
	/// Span of raw markup since the last event, returned by GetRawText; CompactBuffer keeps
	/// everything from rawStart onward.
	/// </summary>
	private int rawStart;
	private int rawEnd;
	/// <summary>
	/// Total chars removed from the front of Buffer, added to elementOffset to give an offset in
	/// the whole input.
	/// </summary>
	private int discardedCount;
	/// <summary>
	/// Pending character data not yet sent to OnText or OnWhitespace; textStart at or beyond
	/// textEnd means none.
	/// </summary>
	private int textStart;
	private int textEnd;
	/// <summary>
	/// Current name, value, comment or declaration body; an empty or reversed span reads as an
	/// empty string in GetCurrentText.
	/// </summary>
	private int tokenStart;
	private int tokenEnd;
	/// <summary>
	/// Entity name between '&amp;' and the char that ended it, excluding both.
	/// </summary>
	private int entityStart;
	private int entityEnd;
	/// <summary>
	/// True while an attribute value contains entities; the value is then assembled piece by piece
	/// in valueBuilder instead of read as one Buffer range.
	/// </summary>
	private bool accumulatingValue;
	/// <summary>
	/// Buffer index of the '&lt;' that opened the current tag.
	/// </summary>
	private int elementOffset;
	private IFileOperations handler;
	private bool allowLeadingDigit;
	/// <summary>
	/// When set, '&amp;' in text and in quoted values is plain character data and no entity state
	/// is entered.
	/// </summary>
	private bool treatEntityAsText;
	private bool disableEntityEvent;
	private bool htmlMode;
	private int stringProcessingOptions;

	/// <summary>
	/// Fills NameCharTable: space, tab, LF, CR and form feed are whitespace; ':', '_', ASCII
	/// letters and the listed ranges may start and continue names; '-', '.', 0xB7, digits and the
	/// last ranges may only continue them.
	/// </summary>
	static XmlParser() {
		NameCharTable[(char) 32] |= CharWhitespace;
		NameCharTable[(char) 9] |= CharWhitespace;
		NameCharTable[(char) 10] |= CharWhitespace;
		NameCharTable[(char) 13] |= CharWhitespace;
		NameCharTable[(char) 12] |= CharWhitespace;
		NameCharTable[(char) 58] |= CharNameStart | CharName;
		NameCharTable[(char) 95] |= CharNameStart | CharName;
		for( int i = (char) 65; i <= (char) 90; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = (char) 97; i <= (char) 122; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0xc0; i <= 0xd6; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0xd8; i <= 0xf6; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0xf8; i <= 0x2ff; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0x370; i <= 0x37d; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0x37f; i <= 0x1fff; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0x200c; i <= 0x200d; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0x2070; i <= 0x218f; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0x2c00; i <= 0x2fef; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0x3001; i <= 0xd7ff; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0xf900; i <= 0xfdcf; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		for( int i = 0xfdf0; i <= 0xfffd; i++ )
		{
			NameCharTable[i] |= CharNameStart | CharName;
		}
		// Chars from here on get only CharName, so a name cannot begin with them unless an
		// instance table adds CharNameStart through SetAllowLeadingDigit or SetExtraNameChars.
		NameCharTable[45] |= CharName;
		NameCharTable[46] |= CharName;
		NameCharTable[0xb7] |= CharName;
		for( int i = 48; i <= 57; i++ )
		{
			NameCharTable[i] |= CharName;
		}
		for( int i = 0x300; i <= 0x36f; i++ )
		{
			NameCharTable[i] |= CharName;
		}
		for( int i = 0x203f; i <= 0x2040; i++ )
		{
			NameCharTable[i] |= CharName;
		}
	}

	/// <summary>
	/// Reads the shared table, so per-instance options such as AllowLeadingDigit do not affect it;
	/// IsNameStartChar reads the instance table.
	/// </summary>
	internal static bool IsNameStartCharacter(char c) {
		return ((NameCharTable[(int) c] & CharNameStart) != 0);
	}
	internal static bool IsNameCharacter(char c) {
		return ((NameCharTable[(int) c] & CharName) != 0);
	}
	/// <summary>
	/// Table the state machine reads; it starts as the shared table and becomes a private copy on
	/// the first per-instance change.
	/// </summary>
	private byte[] charTable = NameCharTable;
	private bool cacheContent = true;
	private bool validateLessThan = true;
	private bool collectNamespaces = true;
	private string currentXPath = "";
	private bool resolveXPathOnSet = true;
	/// <summary>
	/// Both ignore-prefix bits set, so by default unknown prefixes are reported through OnStatus
	/// rather than thrown.
	/// </summary>
	private int parseOptions = 0x0003;
	private bool countLines = true;
	private CharAccumulator valueBuilder = new CharAccumulator();
	/// <summary>
	/// When set, ThrowPendingErrors runs after each processed piece of input.
	/// </summary>
	private bool checkPendingException = true;
	protected internal bool namespaceAware = true;
	/// <summary>
	/// Set by DetectEncoding and overwritten by an encoding pair in a processing instruction.
	/// </summary>
	private string detectedEncoding = "";
	/// <summary>
	/// Resolved start tag names used when validating; GetQualifiedName pops an entry at the
	/// matching end tag, and AddCustomNamespace fills in empty URIs of entries with its prefix.
	/// </summary>
	private Stack<RouteEntry> qualifiedNames = new Stack<RouteEntry>();
	/// <summary>
	/// The handler is kept only when eventHandler implements IFileOperations; otherwise events
	/// reach only subclass overrides. Initialize creates the collections that ResetState then
	/// clears.
	/// </summary>
	public XmlParser(object eventHandler, object @base) : base(@base)
	{
		if (eventHandler is IFileOperations) {
			handler = (IFileOperations)eventHandler;
		}
		Initialize();
	}
	/// <summary>
	/// Drops the collections, tree and Buffer; parse and query methods that use them cannot run on
	/// the instance afterwards.
	/// </summary>
	public override void DisposeManaged(bool disposing) {
		openElements = null;
		scopeStack = null;
		attributes = null;
		namespaceList = null;
		stringPool = null;
		rootNode = null;
		currentNode = null;
		Buffer = null;
		base.DisposeManaged(disposing);
	}

	/// <summary>
	/// An object not implementing IFileOperations is ignored and the previous handler stays.
	/// </summary>
	public void SetHandler(object eventHandler) {
		if( eventHandler is IFileOperations){
			handler = (IFileOperations) (eventHandler);
		}
	}

	public ElementNode GetRootNode() {
		return rootNode;
	}

	public void SetRootNode(ElementNode documentNode) {
		rootNode = documentNode;
	}

	public ElementNode GetActiveNode() {
		return currentNode;
	}

	public ObjectList GetAttributeList() {
		return attributes;
	}
	/// <summary>
	/// A bare name returns the current value as text; a name with a value sets the option and
	/// returns an empty string. HasXPath needs a value and returns whether that path matches;
	/// XContents, RawText and CurrentElementOffset only answer when bare; unknown names go to the
	/// base class.
	/// </summary>
	protected internal override string ApplyConfigItem(ConfigItem attr) {
		if (attr.NameEquals("IgnoreBadAttributePrefixes")) {
			if (attr.IsBareName()) {
				return ""+GetIgnoreBadAttributePrefix();
			} else {
				SetIgnoreBadAttributePrefix(attr.GetBoolValue());
			}
		} else if (attr.NameEquals("IgnoreBadElementPrefixes")) {
			if (attr.IsBareName()) {
				return "" + GetIgnoreBadElementPrefix();
			} else {
				SetIgnoreBadElementPrefix(attr.GetBoolValue());
			}
		} else if (attr.NameEquals("CacheContent")) {
			if (attr.IsBareName()) {
				return "" + GetCacheContent();
			} else {
				SetCacheContentFlag(attr.GetBoolValue());
			}
		} else if (attr.NameEquals("DisableEvalEntityEvent")) {
			if (attr.IsBareName()) {
				return "" + GetDisableEntityEvent();
			} else {
				SetDisableEntityEvent(attr.GetBoolValue());
			}
		} else if (attr.NameEquals("HTMLComments")) {
			if (attr.IsBareName()) {
				return "" + htmlComments;
			} else {
				htmlComments = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("ResolveXPathOnSet")) {
			if (attr.IsBareName()) {
				return "" + resolveXPathOnSet;
			} else {
				resolveXPathOnSet = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("CustomNamespace")) {
			// A bare CustomNamespace ends at the final empty-string return; a value of the form
			// prefix:uri is registered through AddCustomNamespace.
			if (attr.IsBareName()) {
			} else {
				AddCustomNamespace(attr.GetValue());
			}
		} else if (attr.NameEquals("PreserveWhitespace")) {
			if (attr.IsBareName()) {
				return "" + preserveWhitespace;
			} else {
				preserveWhitespace = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("ErrorOnEmptyAttr")) {
			if (attr.IsBareName()) {
				return "" + errorOnEmptyAttr;
			} else {
				errorOnEmptyAttr = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("HasXPath") && !attr.IsBareName()) {
			return "" + HasXPathMatch(attr.GetValue());
		} else if (attr.NameEquals("CheckPendingException")) {
			if (attr.IsBareName()) {
				return "" + checkPendingException;
			} else {
				checkPendingException = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("AllowLeadingDigit")) {
			if (attr.IsBareName()) {
				return "" + GetAllowLeadingDigit();
			} else {
				SetAllowLeadingDigit(attr.GetBoolValue());
			}
		} else if (attr.NameEquals("XContents") && attr.IsBareName()) {
			return GetXContents();
		} else if (attr.NameEquals("RawText") && attr.IsBareName()) {
			return GetRawText();
		} else if (attr.NameEquals("StringProcessingOptions")) {
			if (attr.IsBareName()) {
				return "" + StringProcessingOptions();
			} else {
				SetStringProcessingOptions(attr.GetIntValue());
			}
		} else if (attr.NameEquals("CurrentElementOffset") && attr.IsBareName()) {
			// Without caching, Buffer has been compacted, so discardedCount turns the Buffer index
			// into an input offset; 500 discarded chars and an element at index 20 give 520.
			if (!cacheContent) {
					return "" + (discardedCount+elementOffset);
			} else {
					return "" + elementOffset;
			}
		} else if (attr.NameEquals("ValidateLessThanSign")) {
			if (attr.IsBareName()) {
				return "" + validateLessThan;
			} else {
				validateLessThan = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("AllowReservedCharacters")) {
			if (attr.IsBareName()) {
				return "" + allowReservedCharacters;
			} else {
				allowReservedCharacters = attr.GetBoolValue();
			}
		} else if (attr.NameEquals("TreatEntityAsText")) {
			if (attr.IsBareName()) {
				return "" + GetTreatEntityAsText();
			} else {
				SetTreatEntityAsText(attr.GetBoolValue());
			}
		} else {
			return base.ApplyConfigItem(attr);
		}
		return "";
	}

	protected internal bool GetPreserveWhitespace() {
		return preserveWhitespace;
	}

	protected internal void SetPreserveWhitespace(bool newValue) {
		preserveWhitespace = newValue;
	}

	protected internal bool GetTreatEntityAsText() {
		return treatEntityAsText;
	}

	protected internal void SetTreatEntityAsText(bool value) {
		treatEntityAsText = value;
	}

	protected internal bool GetNamespaceAware() {
		return namespaceAware;
	}

	protected internal void SetNamespaceAware(bool value) {
		namespaceAware = value;
	}

	protected internal bool GetDisableEntityEvent() {
		return disableEntityEvent;
	}

	protected internal void SetDisableEntityEvent(bool newValue) {
		disableEntityEvent = newValue;
	}

	protected internal bool GetHtmlMode() {
		return htmlMode;
	}

	protected internal void SetHtmlMode(bool value) {
		htmlMode = value;
	}

	protected internal int StringProcessingOptions() {
		return stringProcessingOptions;
	}

	protected internal void SetStringProcessingOptions(int value) {
		stringProcessingOptions = value;
	}
	/// <summary>
	/// Splits at the first colon, so "p:urn:x" gives prefix "p" and URI "urn:x"; a string without a
	/// colon changes nothing. While start tags are tracked it only fills empty URIs of tracked
	/// names with that prefix; otherwise the declaration goes into the current namespace scope for
	/// later lookups.
	/// </summary>
	public void AddCustomNamespace(string namespaceStr) {
		int colonIndex = namespaceStr.IndexOf(":", StringComparison.Ordinal);
		if (colonIndex > -1) {
			string prefix = StringUtil.SubstringRange(namespaceStr, 0, colonIndex);
			string uri = StringUtil.SubstringFrom(namespaceStr, colonIndex + 1);
			NamespaceDeclaration customNamespace = new NamespaceDeclaration( uri, prefix );
			if (collectNamespaces) {
				namespaceList.Add(customNamespace);
			}
			if (qualifiedNames.Count > 0) {
				foreach (RouteEntry qName in qualifiedNames) {
					if (qName.Scope.Equals(prefix) && qName.BasePath.Equals("")) {
						qName.BasePath = uri;
					}
				}
			} else {
				scopeStack.Add(customNamespace);
			}
		}
	}
	public bool GetResolveXPathOnSet() {
		return resolveXPathOnSet;
	}
	public void SetResolveXPathOnSet(bool newValue) {
		resolveXPathOnSet = newValue;
	}

	public void SetLegacyOption(string newValue) {
	}
	/// <summary>
	/// Sets or clears only its own bit, leaving the other option bit as it was.
	/// </summary>
	public void SetIgnoreBadAttributePrefix(bool newValue) {
		parseOptions = newValue ? parseOptions | OptionIgnoreBadAttributePrefix : parseOptions & ~OptionIgnoreBadAttributePrefix;
	}
	public bool GetIgnoreBadAttributePrefix() {
		return (parseOptions & OptionIgnoreBadAttributePrefix) != 0;
	}
	public void SetIgnoreBadElementPrefix(bool newValue) {
		parseOptions = newValue ? parseOptions | OptionIgnoreBadElementPrefix : parseOptions & ~OptionIgnoreBadElementPrefix;
	}
	public bool GetIgnoreBadElementPrefix() {
		return (parseOptions & OptionIgnoreBadElementPrefix) != 0;
	}
	public void SetCollectNamespaces(bool newValue) {
		collectNamespaces = newValue;
	}

	/// <summary>
	/// Raw markup text of the last completed construct; the span is set by the state machine before
	/// each event.
	/// </summary>
	public string GetRawText() {
		return Buffer.ToString(rawStart, rawEnd - rawStart);
	}

	public string GetTextSegment() {
		return Buffer.ToString(textStart, textEnd - textStart);
	}

	public string GetTokenText() {
		return Buffer.ToString(tokenStart, tokenEnd - tokenStart);
	}

	/// <summary>
	/// When entities were seen, valueBuilder already holds the earlier pieces and the unread tail
	/// is appended here; for a="x&amp;amp;y" it holds "x&amp;", the tail is "y", and the result is
	/// "x&amp;y".
	/// </summary>
	public string GetCurrentText() {
		if (accumulatingValue) {
			if (tokenStart < tokenEnd) {
				valueBuilder.Append(Buffer.ToString(tokenStart, tokenEnd - tokenStart));
			}
			return (valueBuilder.GetText());
		} else
		{
			if (tokenEnd > tokenStart) {
				return Buffer.ToString(tokenStart, tokenEnd - tokenStart);
			}
			else {
				return "";
			}
		}
	}

	public string GetBufferText(int newStart, int newEnd) {
		return Buffer.ToString(newStart, newEnd - newStart);
	}

	/// <summary>
	/// Collections must exist before ResetState, which clears them.
	/// </summary>
	private void Initialize() {
		openElements = new ObjectList();
		scopeStack = new ScopeStack();
		attributes = new ObjectList();
		namespaceList = new ObjectList();

		ResetState();
	}

	/// <summary>
	/// Returns every offset and the state to zero, clears stacks and lists, drops the tree, and
	/// starts a new Buffer and pool with utf-8 as the encoding; option flags such as buildDom,
	/// validate and cacheContent are kept.
	/// </summary>
	private void ResetState() {
		state = StateText;
		inScript = false;
		currentTag = "";
		currentAttributeName = "";
		position = 0;
		elementOffset = 0;
		rawStart = 0;
		rawEnd = 0;
		discardedCount = 0;
		textStart = 0;
		textEnd = 0;
		tokenStart = 0;
		tokenEnd = 0;
		entityStart = 0;
		entityEnd = 0;
		openElements.Clear();
		scopeStack.Reset();
		rootNode = null;
		currentNode = null;
		attributes.Clear();
		namespaceList.Clear();
		stringPool = new StringPool();
		Buffer = new StringBuilder();
		SetEncoding("utf-8");
	}

	internal int GetAttributeCount() {
		return attributes.Count;
	}

	internal string GetAttributeName(int attrIndex) {
		return ((QualifiedAttribute) attributes[attrIndex]).GetLocalName();
	}

	internal string GetAttributeValue(int attrIndex) {
		return ((QualifiedAttribute) attributes[attrIndex]).GetValue();
	}

	/// <summary>
	/// Returns the first attribute whose local name matches exactly, ignoring any prefix; a missing
	/// name gives "" unless errorOnEmptyAttr is set, which throws instead.
	/// </summary>
	internal string GetAttribute(string name) {
		for( int i = 0; i < attributes.Count; i++ ) {
			QualifiedAttribute pair = (QualifiedAttribute)attributes[i];
			if( pair.GetLocalName().Equals( name ) ) {
				return pair.GetValue();
			}
		}
		if ( errorOnEmptyAttr ) {
			throw new QuicException(AttributeNotFoundCode,"Attribute does not exist.");
		}
		return "";
	}

	/// <summary>
	/// Case-insensitive variant of the local-name search, with the same missing-name rules.
	/// </summary>
	internal string GetAttribute(string name, bool ignoreCase) {
		if( ! ignoreCase ) {
			return GetAttribute( name );
		}
		for( int i = 0; i < attributes.Count; i++ ) {
			QualifiedAttribute pair = (QualifiedAttribute) attributes[i];
			if( StringUtil.EqualsIgnoreCase( pair.GetLocalName(), name ) ) {
				return pair.GetValue();
			}
		}
		if ( errorOnEmptyAttr ) {
			throw new QuicException( AttributeNotFoundCode,"Attribute does not exist." );
		}
		return "";
	}

	/// <summary>
	/// With pruneSelf, detaches currentNode and moves to its parent; on the root only currentNode
	/// becomes null while rootNode still holds the tree. Otherwise only the children are removed.
	/// The path cache is cleared since its node may have left the tree.
	/// </summary>
	public void PruneCurrentNode(bool pruneSelf) {
		if (! buildDom || currentNode == null) {
			throw new QuicException( ErrNoDom, "BuildDOM must have been enabled when parsing the file" );
		}

		if (pruneSelf) {
			if (currentNode.GetParent() == null) {
				currentNode = null;
			} else {
				ElementNode pnode = currentNode.GetParent();
				pnode.RemoveChild( currentNode );
				currentNode = pnode;
			}
		} else {
			currentNode.RemoveAllChildren();
		}
		lastXPathNode = null;
		lastXPath = "";
	}

	public string GetAttributeText(string name) {
		return GetAttribute(name);
	}

	/// <summary>
	/// Passes true, so when a tree is requested, input that produced no element throws ErrNoDom.
	/// </summary>
	public virtual void EndInput() {
		FinishParse(true);
	}
	public virtual void Input(string xmlText) {
		AppendText(xmlText);
	}
	public void InputChars(char[] chars, int offset, int length) {
		AppendChars( chars, offset, length);
	}

	/// <summary>
	/// Looks up through the current node, else the root; with no tree the result is "".
	/// </summary>
	public string LookupNamespace(string key) {
		if (currentNode != null) {
			return currentNode.LookupNamespaceUri(key);
		} else if (rootNode != null) {
			return rootNode.LookupNamespaceUri(key);
		} else {
			return "";
		}
	}

	/// <summary>
	/// Picks an encoding from the first bytes: a UTF-8, UTF-32 or UTF-16 byte order mark, or the
	/// UTF-16 byte layout of "&lt;?" without a mark; anything else is UTF-8. Except after a UTF-8
	/// or UTF-32 mark, it then reads up to the first '&gt;' byte, decodes those bytes itself and
	/// feeds them to AppendText, so a reader made afterwards starts at the following byte.
	/// </summary>
	private void DetectEncoding(ByteStream stream) {
		detectedEncoding = "";
		bool isUTF16 = false;
		ByteBuffer bytes = new ByteBuffer();
		int firstByte = (stream.ReadByte() & 0xff);
		int secondByte = (stream.ReadByte() & 0xff);
		int thirdByte = (stream.ReadByte() & 0xff);
		// Returns before a fourth byte is read; the three mark bytes are consumed and nothing is
		// parsed here.
		if ((firstByte == 0xef) && (secondByte == 0xbb) && (thirdByte == 0xbf)) {
			detectedEncoding = "UTF-8";
			return;
		}
		int fourthByte = (stream.ReadByte() & 0xff);
		if ((firstByte == 0) && (secondByte == 0) && (thirdByte == 0xfe) && (fourthByte == 0xff)) {
			detectedEncoding = "UTF-32BE";
		} else if ((firstByte == 0xff) && (secondByte == 0xfe) && (thirdByte == 0) && (fourthByte == 0)) {
			detectedEncoding = "UTF-32LE";
		} else if ((firstByte == 0xfe) && (secondByte == 0xff)) {
			detectedEncoding = "UTF-16BE";
			isUTF16 = true;
		} else if ((firstByte == 0xff) && (secondByte == 0xfe)) {
			detectedEncoding = "UTF-16LE";
			isUTF16 = true;
		}
		// After a UTF-32 mark all four bytes were mark bytes and nothing is kept; after a UTF-16
		// mark the two bytes after it are content and are kept.
		if (!StringUtil.IsNullOrEmpty(detectedEncoding)) {
			if (! isUTF16) {
				return;
			}
			bytes.Append(new byte[]{(byte) thirdByte, (byte) fourthByte});
		} else {
			if ((firstByte == 0) && (secondByte == 0x3c) && (thirdByte == 0) && (fourthByte == 0x3f)) {
				detectedEncoding = "UTF-16BE";
			} else if ((firstByte == 0x3c) && (secondByte == 0) && (thirdByte == 0x3f) && (fourthByte == 0)) {
				detectedEncoding = "UTF-16LE";
			} else {
				detectedEncoding = "UTF-8";
			}
			bytes.Append(new byte[]{(byte) firstByte, (byte) secondByte, (byte) thirdByte, (byte) fourthByte});
		}
		// Stops at a '>' byte or when the stream reports nothing available.
		byte b = 0;
		do {
			b = (byte) (stream.ReadByte() & 0xff);
			bytes.AppendByte(b);

		} while (b != 62 && stream.Available() > 0);

		string str = StringUtil.DecodeBytes(bytes.ToArray(), detectedEncoding);
		// In UTF-16LE a '>' is stored as 3E then 00, so stopping at 3E leaves half a code unit;
		// bytes are added until the decoded text ends with '>'.
		while ( ! str.EndsWith(">", StringComparison.Ordinal ) && stream.Available() > 0 ) {
			bytes.AppendByte( (byte) (stream.ReadByte() & 0xff) );
			str = StringUtil.DecodeBytes(bytes.ToArray(), detectedEncoding);
		}
		AppendText(str);
	}

	/// <summary>
	/// Does not call FinishParse, so the caller ends the document with EndInput; an IOException is
	/// rethrown as a QuicException.
	/// </summary>
	public void ParseStream(ByteStream stream) {
		try {
			DetectEncoding(stream);
			SetEncoding(detectedEncoding);
			// Created after DetectEncoding has already parsed the first markup, so an encoding
			// named in an opening xml declaration is the one used here.
			StreamReader readerObj = StreamUtil.CreateReaderByName(ByteStream.ToStream(stream), GetEncoding());
			char[] data = new char[4096];

			int numChars = 0;
			while ((numChars = readerObj.Read(data, 0, data.Length)) > 0) {
				AppendChars(data, 0, numChars);
			}
		} catch (IOException exp) {
			throw new QuicException( exp, ErrorCryptoFailure, QuicException.GetMessage( exp ));
		}
	}

	/// <summary>
	/// Reads the file in ChunkSize pieces after the same encoding detection as ParseStream, parsing
	/// each chunk as it arrives, and selects the root when a tree exists; it does not call
	/// FinishParse.
	/// </summary>
	public virtual void ParseFile(string path) {
		ByteStream input = null;
		TextReader reader = null;
		lastXPath = "";
		try {
			input = new FileReader(path);
			DetectEncoding(input);
			SetEncoding(detectedEncoding);
			reader = PlatformUtil.OpenTextReaderEncoded(ByteStream.Wrap(new ByteStreamReader(ByteStream.ToStream(input))), GetEncoding());

			char[] data = new char[ChunkSize];
			int count = 0;
			while ((count = reader.Read(data, 0, data.Length)) > 0) {
				// Without caching, consumed text is removed before each append, so Buffer only
				// grows by the unfinished part plus the new chunk.
				if( cacheContent ) {
					Buffer.Append(data, 0, count);
				} else {
					CompactBuffer();
					Buffer.Append(data, 0, count);
				}
				ProcessInput(position + count);
				if ( checkPendingException ) {
					ThrowPendingErrors();
				}
			}
			if ( rootNode != null ) {
				ValidateXPath("/");
			}
			return;
		} catch (IOException exp) {
			throw new QuicException( exp, ErrorBufferTooSmall, "Could not parse XML file: "+QuicException.GetMessage(exp) );
		} finally {
			// The input is closed directly only when no reader was created from it.
			if (reader != null) {
				try {
					reader.Close();
				} catch (IOException) {}
			}
			if ( (reader == null) && (input != null) ) {
				try {
					input.Close();
				} catch (Exception) {}
			}
		}
	}

	public virtual void ResetDocument() {
		ResetParser();
	}

	/// <summary>
	/// BinaryXmlReader loads a saved tree into this parser.
	/// </summary>
	public void LoadBinaryFile(string path) {
	    BinaryXmlReader exporter = new BinaryXmlReader();
	    exporter.Load(this, path);
	}

	public void LoadBinaryStream(ByteStream output) {
		BinaryXmlReader exporter = new BinaryXmlReader();
		exporter.LoadFromStream( this, output, false );
	}

	public virtual bool HasXPath(string exp) {
		return HasXPathMatch(exp);
	}

	/// <summary>
	/// Same as SelectXPath but returns false instead of throwing when no tree exists.
	/// </summary>
	public bool TrySelectXPath(string exp) {
		if (exp == null || exp.Equals("") || exp.Equals(".")) {
			return false;
		}
		if (rootNode == null) {
			return false;
		}
		return SelectXPath(exp);
	}

	/// <summary>
	/// Needs a built tree; BinaryXmlWriter writes it to the file.
	/// </summary>
	public void SaveBinaryFile(string exportFile) {
		if (! buildDom || rootNode == null) {
			throw new QuicException( ErrNoDom, "BuildDOM must have been enabled when parsing the file" );
		}
		BinaryXmlWriter exporter = new BinaryXmlWriter();
		exporter.Save(this, exportFile);
	}

	public void SetCacheContentFlag(bool cacheContent) {
		this.cacheContent = cacheContent;
	}

	public bool GetCacheContent() {
		return cacheContent;
	}

	public ObjectList GetAttributes() {
		return attributes;
	}

	internal void AddAttribute(string name, string namespaceUri, string prefix, string value) {
		QualifiedAttribute attr = new QualifiedAttribute( name, namespaceUri, prefix, value );
		attributes.Add( attr );
	}

	public ElementNode GetChildElement(int elementIndex) {
		CheckElementIndex( elementIndex );
		return currentNode.GetChildAt( elementIndex );
	}

	/// <summary>
	/// Valid indexes run from 0 to the child count minus one; anything else throws ErrInvalidIndex.
	/// currentNode must not be null.
	/// </summary>
	internal void CheckElementIndex(int elementIndex) {
		if( elementIndex < 0 || elementIndex >= currentNode.GetChildCount() ) {
			throw new QuicException( ErrInvalidIndex, "Invalid ElementIndex." );
		}
	}

	/// <summary>
	/// Returns a new empty list rather than null when no node is selected.
	/// </summary>
	public ObjectList GetChildNodes() {
		if( currentNode == null ) {
			return new ObjectList();
		}
		return currentNode.GetChildList();
	}

	public int GetChildNodeCount() {
		if( currentNode == null ) {
			return 0;
		}
		return currentNode.GetChildCount();
	}

	public NamespaceDeclaration GetNamespace(int namespaceIndex) {
		CheckNamespaceIndex( namespaceIndex );
		return (NamespaceDeclaration) namespaceList[namespaceIndex];
	}

	internal void CheckNamespaceIndex(int namespaceIndex) {
		if( namespaceIndex < 0 || namespaceIndex >= namespaceList.Count ) {
			throw new QuicException( ErrInvalidIndex, "Invalid NamespaceIndex." );
		}
	}

	public ObjectList GetNamespaces() {
		return namespaceList;
	}

	public int GetNamespaceCount() {
		return namespaceList.Count;
	}

	public string GetExtraNameChars() {
		if (extraNameChars != null) {
			return extraNameChars;
		} else {
			return "";
		}
	}

	/// <summary>
	/// Each char may then start and continue names in this instance's table; null or empty input
	/// changes nothing. Repeated calls add to the table, but only the last string is reported by
	/// GetExtraNameChars.
	/// </summary>
	public void SetExtraNameChars(string identifier) {
		if (identifier == null || identifier.Length == 0) {
			return;
		}
		EnsureOwnCharTable();
		for (int ch = 0; ch < identifier.Length; ch++) {
			charTable[identifier[ch]] |= CharNameStart | CharName;
		}
		extraNameChars = identifier;
	}

	public string GetExtraWhitespaceChars() {
		if (extraWhitespaceChars != null) {
			return extraWhitespaceChars;
		} else {
			return "";
		}
	}

	/// <summary>
	/// Each char is treated as whitespace in this instance's table; earlier calls stay in effect,
	/// and null or empty input changes nothing.
	/// </summary>
	public void SetExtraWhitespaceChars(string whitespace) {
		if (whitespace == null || whitespace.Length == 0) {
			return;
		}
		EnsureOwnCharTable();
		for (int ch = 0; ch < whitespace.Length; ch++) {
			charTable[whitespace[ch]] |= CharWhitespace;
		}
		extraWhitespaceChars = whitespace;
	}

	public bool GetAllowLeadingDigit() {
		return allowLeadingDigit;
	}

	/// <summary>
	/// True lets digits start names in a private table copy; false only needs to undo that in a
	/// private table, since the shared table never gives digits CharNameStart.
	/// </summary>
	public void SetAllowLeadingDigit(bool newValue) {
		if (newValue) {
			EnsureOwnCharTable();
			for (int ch = 48; ch < 58; ch++) {
				charTable[ch] |= CharNameStart;
			}
		} else if (charTable != NameCharTable) {
			for (int ch = 48; ch < 58; ch++) {
				charTable[ch] &= unchecked((byte) ~CharNameStart);
			}
		}
		allowLeadingDigit = newValue;
	}

	public int GetOptions() {
		return parseOptions;
	}

	public void SetOptions(int options) {
		parseOptions = options;
	}

	public bool GetCountLines() {
		return countLines;
	}

	public void SetCountLines(bool newValue) {
		countLines = newValue;
	}

	public bool GetBuildDom() {
		return buildDom;
	}

	/// <summary>
	/// Building a tree turns on validation and caching, since GetXContents and GetRawAttributes
	/// read node ranges from Buffer; turning it off stops caching but leaves validation unchanged.
	/// </summary>
	public void SetBuildDom(bool newValue) {
		buildDom = newValue;
		if (newValue) {
			validate = true;
			cacheContent = true;
		} else {
			cacheContent = false;
		}
	}

	/// <summary>
	/// Reports and sets the validate flag.
	/// </summary>
	public bool GetInMarkup() {
		return validate;
	}

	public void SetInMarkup(bool newValue) {
		validate = newValue;
	}

	public int GetPosition() {
		return position;
	}

	/// <summary>
	/// Resets, parses the whole string, finishes, and selects the root.
	/// </summary>
	public void ParseFragment(string xmlText, bool ignoreRootElement) {
		ParseInternal( xmlText, ignoreRootElement, true );
	}

	/// <summary>
	/// Always builds a tree; with reset false the text continues the previous parse. With
	/// ignoreRootElement false, FinishParse skips its no-element check, but ValidateXPath("/")
	/// still throws ErrNoDom when no root was built.
	/// </summary>
	public void ParseInternal(string xmlText, bool ignoreRootElement, bool reset) {
		if( reset ){
			ResetParser();
		}
		SetBuildDom( true );
		AppendText( xmlText );
		FinishParse( ignoreRootElement );
		ValidateXPath( "/" );
	}

	/// <summary>
	/// After a completed run position equals the old end of Buffer, so position plus the added
	/// length is the new end.
	/// </summary>
	public virtual void AppendText(string xmlText) {
		lastXPath = "";
		if (cacheContent) {
			Buffer.Append(xmlText);
		} else {
			CompactBuffer();
			Buffer.Append(xmlText);
		}
		int textLength = xmlText.Length;
		ProcessInput(position + textLength);
	}

	/// <summary>
	/// A null array or negative offset is ignored; a length past the array end is cut, so offset 8
	/// and length 10 on a 12-char array give 4.
	/// </summary>
	public virtual void AppendChars(char[] xmlText, int offset, int length) {
		if (xmlText == null || offset < 0) {
			return;
		}
		lastXPath = "";
		if (offset + length > xmlText.Length) {
			length = xmlText.Length - offset;
		}
		if (cacheContent) {
			Buffer.Append(xmlText, offset, length);
		} else {
			CompactBuffer();
			Buffer.Append(xmlText, offset, length);
		}
		lastXPath = "";
		ProcessInput(position + length);
	}

	public void FlushPendingText(bool reset) {
		if (reset) {
			FlushTextBuffer(FlushModeText);
		}
	}

	/// <summary>
	/// Optionally emits pending text, then clears all parse state and the tree.
	/// </summary>
	public void FlushAndReset(bool reset) {
		if (reset) {
			FlushTextBuffer(FlushModeText);
		}
		ResetState();
	}

	/// <summary>
	/// If text is pending in a text state, its end is moved to position so it reaches OnText before
	/// the state is cleared; the path cache, current path and last error are cleared too.
	/// </summary>
	public virtual void ResetParser() {
		if (textStart >= textEnd) {
			if ((state == StateAfterTag) || (state == StateText) || (state == StateTextEntity)) {
				textEnd = position;
			}
		}
		FlushTextBuffer(FlushModeText);
		ResetState();
		currentXPath = "";
		lastXPath = "";
		lastXPathNode = null;
		SetLastError(null);
		markupFound = false;
	}

	/// <summary>
	/// Runs the end-of-document checks in order: open elements while validating, a requested tree
	/// that never got an element, a parse stopped inside markup, and, when validating, input with
	/// no markup at all.
	/// </summary>
	internal void FinishParse(bool mayIgnoreRootElement) {
		rawEnd = position;
		// No end has been marked yet; in a text state the text runs up to position.
		if (textStart >= textEnd) {
			if ((state == StateAfterTag) || (state == StateText) || (state == StateTextEntity)) {
				textEnd = position;
			}
		}

		// Trailing whitespace goes to OnWhitespace and the rest to OnText and the current node.
		FlushTextBuffer(FlushModeTrimmed);
		if ((validate) && (openElements.Count > 0)) {
			throw new QuicException(ErrUnbalancedElements,"Document contains unbalanced elements.");
		}
		if ( buildDom ) {
			if (( mayIgnoreRootElement ) && ( currentNode == null)) {
				throw new QuicException( ErrNoDom, "DOM tree unavailable: no XML markup was found in input text." );
			}
		}
		// Only the text states are valid endings; input "<a" stops in StateTagName and throws
		// here.
		if ( state != StateText && state != StateAfterTag) {
			throw new QuicException(ErrInvalidEndState,"Invalid end state for parser.");
		}
		if ( validate && ! markupFound) {
			throw new QuicException( ErrInvalidEndState, "no XML markup was found in input text." );
		}
		markupFound = false;
	}

	/// <summary>
	/// Returns the Buffer text from currentNode.NodeKind to currentNode.Position; empty without
	/// caching, since compaction may have removed that range.
	/// </summary>
	public string GetRawAttributes() {
		if (currentNode == null || !cacheContent) {
			return "";
		}
		return GetRangeText(currentNode.NodeKind, currentNode.Position);
	}

	/// <summary>
	/// EndElement sets Mark to the end tag's '&lt;', or to Level for a self-closing element, which
	/// gives an empty result.
	/// </summary>
	public string GetXContents() {
		if (currentNode == null || !cacheContent) {
			return "";
		}
		return GetRangeText(currentNode.Level, currentNode.Mark);
	}

	public string GetRangeText(int newStart, int newEnd) {
		return Buffer.ToString(newStart, newEnd - newStart);
	}

	public string GetRootText() {
		if (currentNode == null) {
			return "";
		}
		return currentNode.GetQualifiedName();
	}

	public string GetNodeText() {
		if (currentNode == null) {
			return "";
		}
		return currentNode.GetName();
	}

	public string GetNodeName() {
		if (currentNode == null) {
			return "";
		}
		return currentNode.GetLocalName();
	}

	/// <summary>
	/// Returns the namespace URI of the current node; its text comes from GetCurrentValue.
	/// </summary>
	public string GetNodeValue() {
		if (currentNode == null) {
			return "";
		}
		return currentNode.GetNamespaceUri();
	}

	public string GetRootNodeText() {
		if (currentNode == null || currentNode.GetParent() == null) {
			return "";
		}
		return currentNode.GetParent().GetName();
	}

	public int GetNodeCount() {
		if (currentNode == null) {
			return 0;
		}
		return currentNode.GetChildElementCount();
	}

	public string GetNodeType() {
		if (currentNode == null) {
			return "";
		}
		return currentNode.GetPrefix();
	}

	public string GetCurrentValue() {
		if (currentNode == null) {
			return "";
		}
		return currentNode.Text.ToString();
	}

	public string GetCurrentXPath() {
		return currentXPath;
	}

	/// <summary>
	/// Checks without moving currentNode; "", "." and a missing tree all give false.
	/// </summary>
	public bool HasXPathMatch(string value) {
		if (value == null || value.Equals("") || value.Equals(".")) {
			return false;
		}
		if (rootNode == null) {
			return false;
		}
		return ResolveXPath( value ) != null;
	}

	public ElementNode GetCurrentNode() {
		return currentNode;
	}

	/// <summary>
	/// Absolute paths start at the root, relative ones at currentNode, or at the root when no node
	/// is selected. Only absolute paths use the cache, because a relative result depends on
	/// currentNode; every result, null included, is stored for the next call.
	/// </summary>
	public ElementNode ResolveXPath(string source) {
		if (source.Equals( lastXPath ) && lastXPath.StartsWith("/", StringComparison.Ordinal) ) {
			return lastXPathNode;
		}
		lastXPath = source;
		bool startFromRoot = false;
		if (source.StartsWith("/", StringComparison.Ordinal)) {
			startFromRoot = true;
			source = StringUtil.SubstringFrom( source, 1 );
		}
		ElementNode node = null;
		if( startFromRoot || currentNode == null ){
			node = rootNode;
		} else {
			node = currentNode;
		}

		// "/a/b" leaves "a/b" here and gives tokens "a" and "b" for SelectNodeInternal; "/" alone
		// gives no tokens, so the root itself is returned.
		Tokenizer st = new Tokenizer(source, "/");
		if( st.HasMoreTokens() && node != null ) {
			node = node.SelectNodeInternal(st , startFromRoot);
		}
		lastXPathNode = node;
		return node;
	}

	/// <summary>
	/// Moves to the path or throws ErrInvalidXPath; "" and "." change nothing.
	/// </summary>
	public virtual void ValidateXPath(string value) {
		if (value == null || value.Equals("") || value.Equals(".")) {
			return;
		}
		if (!SelectXPath( value )) {
			throw new QuicException(ErrInvalidXPath, "Invalid XPath.");
		}
	}

	/// <summary>
	/// On success currentNode moves and attributes and namespaceList point at that node's own
	/// lists, so the attribute getters read it. With resolveXPathOnSet the stored path is the
	/// node's own GetPath result instead of the given string.
	/// </summary>
	public bool SelectXPath(string value) {
		if (value == null || value.Equals("") || value.Equals(".")) {
			return false;
		}
		if (rootNode == null) {
			throw new QuicException( ErrNoDom,"DOM tree unavailable (set BuildDOM to true and reparse)." );
		}

		ElementNode node = ResolveXPath( value );
		if (node != null) {
			currentNode = node;
			attributes = currentNode.Attributes;
			namespaceList = currentNode.NamespaceDeclarations;
			if (resolveXPathOnSet) {
				value = node.GetPath();
			}
			currentXPath = value;
		}
		return node != null;
	}

	/// <summary>
	/// Clears the target, then fills it only if the path resolves; any exception is swallowed and
	/// leaves the target empty. A match also moves currentNode.
	/// </summary>
	public void TryGetAttribute(string value, string tag, DnTokenizer appendable) {
		try {
			appendable.Clear();
			if (HasXPathMatch(value)) {
				ValidateXPath( value );
				appendable.Set( GetAttribute(tag) );
			}
		} catch (Exception) {}
	}

	public void TryGetValue(string value, DnTokenizer appendable) {
		try {
			appendable.Clear();
			if (HasXPathMatch(value)) {
				ValidateXPath( value );
				appendable.Set( GetCurrentValue() );
			}
		} catch (Exception) {}
	}

	protected internal bool IsNameStartChar(char c) {
		return ((charTable[c] & CharNameStart) != 0);
	}

	protected internal bool IsNameChar(char c) {
		return ((charTable[c] & CharName) != 0);
	}

	protected internal bool IsDigitChar(char c) {
		return ((charTable[c] & CharNameStart) != 0);
	}

	/// <summary>
	/// Lenient when not validating or when reserved chars are allowed; strict checks are skipped
	/// then.
	/// </summary>
	private bool IsLenient() {
		return ! validate || allowReservedCharacters;
	}

	/// <summary>
	/// Sends decoded entity text as its own OnText call and node text, then marks the pending spans
	/// consumed; an empty string skips all of it.
	/// </summary>
	private void EmitEntityText(string newText) {
		if( newText.Length <= 0 ) {
			return;
		}
		OnText(newText);
		if ( buildDom && currentNode != null ) {
			currentNode.Text += newText;
		}
		rawStart = rawEnd;
		textStart = textEnd;
	}

	/// <summary>
	/// Emits the pending span textStart..textEnd in the given mode and then marks it consumed.
	/// </summary>
	private void FlushTextBuffer(int flags) {
		// Nothing pending: textStart catches up with position, except right after a tag without
		// preserveWhitespace, where the tag code has already placed it.
		if (textStart >= textEnd) {
			if (preserveWhitespace || state != StateAfterTag) {
				textStart = position;
			}
			return;
		}

		string currentData;
		int end;
		switch (flags) {
			case FlushModeText :
				currentData = GetTextSegment();
				OnText(currentData);
				if ( buildDom && currentNode != null) {
					currentNode.Text += currentData;
				}
				break;
			// Whitespace is reported but not added to the node text.
			case FlushModeWhitespace :
				OnWhitespace(GetTextSegment());
				break;
			// Trailing whitespace is split off unless preserveWhitespace is set; "abc  \n" gives
			// OnText("abc") and OnWhitespace("  \n").
			case FlushModeTrimmed :
				end = textEnd;
				if (!preserveWhitespace) {
					for (; ((end > textStart) && ((charTable[Buffer[end - 1]] & CharWhitespace) != 0)); end--) { }
				}
				if (end > textStart) {
					currentData = Buffer.ToString(textStart, end - textStart);
					OnText(currentData);
					if ( buildDom && currentNode != null) {
						currentNode.Text += currentData;
					}
				}
				if (end < textEnd) {
					OnWhitespace(Buffer.ToString(end, textEnd - end));
				}
				break;
			// Emits a line without its trailing whitespace and leaves that whitespace pending, so
			// it leads the next span; "ab\n" gives OnText("ab") with textStart on the newline. A
			// whitespace-only span emits nothing. The early return skips the consumed marking
			// below.
			case FlushModeLine :
				end = textEnd;
				for (; ((end > textStart) && ((charTable[Buffer[end - 1]] & CharWhitespace) != 0)); end--) { }
				if (end > textStart) {
					currentData = Buffer.ToString(textStart, end - textStart);
					OnText(currentData);
					rawStart = rawEnd;
					if ( buildDom && currentNode != null) {
						currentNode.Text += currentData;
					}
				}
				textStart = end;
				return;
		}
		rawStart = rawEnd;
		textStart = textEnd;
	}

	/// <summary>
	/// Appends the char for lt, gt, amp, apos, quot or a numeric reference; "#x41" is read as hex
	/// and "#65" as decimal, both giving 'A'. An unknown name or a bad number appends nothing,
	/// which ResolveEntity takes as not decoded.
	/// </summary>
	private void DecodeEntity(StringBuilder buffer, int sp, int ep, CharAccumulator result) {
		int length = ep - sp;

		if ((length == 2) && (buffer[sp] == 'l') && (buffer[sp + 1] == 't')) {
			result.AppendChar('<');
		} else if ((length == 2) && (buffer[sp] == 'g') && (buffer[sp + 1] == 't')) {
			result.AppendChar('>');
		} else if ((length == 3) && (buffer[sp] == 'a') && (buffer[sp + 1] == 'm') && (buffer[sp + 2] == 'p')) {
			result.AppendChar('&');
		} else if ((length == 4) && (buffer[sp] == 'a') && (buffer[sp + 1] == 'p') && (buffer[sp + 2] == 'o') && (buffer[sp + 3] == 's')) {
			result.AppendChar('\'');
		} else if ((length == 4) && (buffer[sp] == 'q') && (buffer[sp + 1] == 'u') && (buffer[sp + 2] == 'o') && (buffer[sp + 3] == 't')) {
			result.AppendChar('"');
		} else if ((length > 0) && (buffer[sp] == '#')) {
			try {
				if (buffer[sp + 1] == 'x') {
					result.AppendChar((char) StringUtil.ParseHex(buffer.ToString(sp+2, ep-(sp+2))));
				} else {
					result.AppendChar((char) Int32.Parse(buffer.ToString(sp+1, ep-(sp+1))));
				}
			} catch (Exception) {}
		}
	}

	/// <summary>
	/// Decodes only when building a tree or with StringProcessingDecode; otherwise, and for unknown
	/// names, the source is rebuilt as '&amp;', the name, and ';' if that ended it, so "&amp;foo;"
	/// stays "&amp;foo;". OnEntity may then replace the result.
	/// </summary>
	private string ResolveEntity(char currentChar) {
		CharAccumulator result = new CharAccumulator(16);
		if(buildDom || stringProcessingOptions == StringProcessingDecode) {
		   DecodeEntity(Buffer, entityStart, entityEnd, result);
		}
		if (result.Length == 0) {
			string str = GetBufferText(entityStart, entityEnd);
			// An '&' followed by a non-name char, as in "a & b", has an empty name and is rejected
			// in strict mode.
			if ((!IsLenient()) && (StringUtil.IsNullOrEmpty(str))) {
				throw new QuicException( ErrInvalidCharacter,"Unescaped character "+Buffer[entityStart-1]+" in the XML");
			}
			result.AppendChar('&');
			result.Append(str);
			if (currentChar == ';') {
				result.AppendChar(currentChar);
			}
		}
		if( ! disableEntityEvent ) {
			string str = GetBufferText(entityStart, entityEnd );
			OnEntity( str, result );
		}
		return result.GetText();
	}

	/// <summary>
	/// When validating, a namespace scope is opened before the attributes are read, so xmlns
	/// attributes of this tag land in its own scope.
	/// </summary>
	private void StartTagName() {
		currentTag = stringPool.Intern(Buffer, tokenStart, tokenEnd);
		tokenStart = position;
		currentAttributeName = "";
		if ( validate) {
			scopeStack.PushScope();
			openElements.Add(currentTag);
		}
	}

	private void CaptureAttributeName() {
		currentAttributeName = stringPool.Intern(Buffer, tokenStart, tokenEnd);
		tokenStart = position;
	}

	/// <summary>
	/// When validating, xmlns and xmlns:p become namespace declarations: added to the scope,
	/// reported through OnAttribute, and kept out of the attribute list. Other attributes go to
	/// OnHtmlAttribute in HTML mode, or to the list with their prefix resolved; an unknown prefix
	/// that throws is caught and the whole name is kept.
	/// </summary>
	private void CompleteAttribute() {
		if ( validate && currentAttributeName.StartsWith( XmlnsPrefix, StringComparison.Ordinal) ) {
			string prefix = "";
			int index = currentAttributeName.IndexOf( ":", StringComparison.Ordinal);
			// "xmlns:p" gives prefix "p"; a plain "xmlns" gives "", the default namespace.
			if (index > 0) {
				prefix = StringUtil.SubstringFrom( currentAttributeName, index + 1 );
			}
			string uri = GetTokenText();
			NamespaceDeclaration namespaceObj = new NamespaceDeclaration(uri, prefix);
			if ( collectNamespaces ) {
				namespaceList.Add( namespaceObj );
			}
			scopeStack.Add( namespaceObj );
			// Attributes read before the declaration resolved without it; in <a p:x="1"
			// xmlns:p="u">, p:x gets "u" here.
			for(int i = 0; i < attributes.Count; i++ ) {
				QualifiedAttribute attrPair = (QualifiedAttribute) attributes[i];
				if (attrPair != null && prefix.Equals( attrPair.GetPrefix() )) {
					attrPair.SetNamespaceUri( uri );
				}
			}
			OnAttribute( prefix, uri );
		} else {
			if (htmlMode) {
				OnHtmlAttribute(currentAttributeName, GetCurrentText());
			} else {
				RouteEntry qName;
				try {
					qName = CreateAttributeName( currentAttributeName );
				} catch (QuicException) {
					qName = new RouteEntry( currentAttributeName );
				}
				AddAttribute( qName.Name, qName.BasePath, qName.Scope, GetCurrentText() );
			}
		}
		// Clears the name and value mode so the next attribute starts fresh and reads its value
		// straight from Buffer.
		currentAttributeName = "";
		tokenStart = position;
		accumulatingValue = false;
	}

	/// <summary>
	/// A self-closing tag raises a start and an end event, both with empty set, and the end reuses
	/// currentTag as its name.
	/// </summary>
	private void EmptyElement() {
		StartElement( true);
		EndElement( true);
	}

	/// <summary>
	/// When validating, the name is resolved through the namespace scopes and pushed for the
	/// matching end tag; otherwise the prefix is kept or stripped by namespaceAware. With a tree,
	/// the new node takes the current attribute and namespace lists, and the first node without a
	/// parent becomes the root.
	/// </summary>
	private void StartElement(bool empty) {
		// The length check filters quickly before the case-insensitive compare.
		if((currentTag.Length == 6)&&(StringUtil.EqualsIgnoreCase(ScriptTag, currentTag))) inScript = true;

		if ( buildDom || validate ) {
			RouteEntry qName;
			if( validate ) {
				qName =  GetQualifiedName( currentTag, true );
			} else {
				qName = new RouteEntry( namespaceAware ? currentTag : StripPrefix( currentTag ) );
			}
			OnStartElement( qName.BasePath, qName.Name, currentTag, empty );
			if ( buildDom ) {
				currentNode = new ElementNode( currentNode, qName, attributes, namespaceList, elementOffset, position );
				if ( currentNode.GetParent() == null ) {
					rootNode = currentNode;
				} else {
					currentNode.GetParent().AppendChild( currentNode );
				}
				// A cached path that found nothing is dropped, since the new node may make it
				// match.
				if( lastXPathNode == null && lastXPath != null && lastXPath.Length > 0 ) {
					lastXPath = "";
				}
			}
		} else {
			OnStartElement( "", namespaceAware ? currentTag : StripPrefix( currentTag ), currentTag, empty );
		}
		rawStart = rawEnd;
	}

	/// <summary>
	/// Flushes pending text first so it belongs to the element being closed, records the node's end
	/// offsets, raises OnEndElement while currentNode is still that element, then moves to its
	/// parent. When validating, the name must equal the last open name, and each declaration of the
	/// closing scope raises OnEndAttribute before the scope is popped.
	/// </summary>
	private void EndElement(bool fromPrevious) {
		FlushTextBuffer(FlushModeText);

		string endTag = fromPrevious ? currentTag : stringPool.Intern(Buffer, tokenStart, tokenEnd);
		if (inScript && StringUtil.EqualsIgnoreCase(endTag, ScriptTag)) inScript = false;
		if ( buildDom || validate ) {
			RouteEntry qName;
			if( validate ) {
				qName =  GetQualifiedName( endTag, false );
			} else {
				qName = new RouteEntry( namespaceAware ? endTag : StripPrefix(endTag) );
			}
			ElementNode tempNode;
			if( buildDom && currentNode != null ) {
				currentNode.Position = position;
				if( fromPrevious ) {
					currentNode.Mark = currentNode.Level;
				} else {
					currentNode.Mark = elementOffset;
				}
				// With preserveWhitespace, whitespace-only content goes to OnWhitespace rather
				// than the node, so it is copied from Buffer here; "<a>  </a>" gives the node text
				// "  ".
				if( preserveWhitespace && currentNode.GetText().Length == 0 && currentNode.Mark > currentNode.Level ) {
					bool whitespaceOnly = true;
					for(int i = currentNode.Level; whitespaceOnly && i < currentNode.Mark; i++ ) {
						if((charTable[Buffer[i]] & CharWhitespace) == 0) {
							whitespaceOnly = false;
						}
					}
					string body = GetRangeText(currentNode.Level,currentNode.Mark);
					if( whitespaceOnly) {
						currentNode.SetText( body );
					}

				}
			}
			tempNode = currentNode == null ? null : currentNode.GetParent();
			OnEndElement( qName.BasePath, qName.Name, endTag, fromPrevious );
			// Closing the root has no parent to move to, so currentNode stays on the root.
			if( buildDom && tempNode != null ) {
				currentNode = tempNode;
			}
			if ( validate ) {
				// "<a><b></a>" compares "a" with "b" and throws "Unbalanced element tag: a".
				if ( openElements.IsEmpty() ||  ! endTag.Equals(ArrayClearer.GetLast(openElements) ) ) {
					throw new QuicException(ErrUnbalancedEnd, UnbalancedTagMessage + endTag);
				}
				openElements.RemoveAt(openElements.Count-1);
				IList<NamespaceDeclaration> uris = scopeStack.GetItems();
				if (uris != null) {
					NamespaceDeclaration uri = null;
					for(int i = 0; i < uris.Count; i++ ) {
						uri = uris[i];
						OnEndAttribute( uri.GetNamespaceUri() );
					}
				}
				scopeStack.PopScope();
			}
		}else {
		  OnEndElement( "", namespaceAware ? endTag : StripPrefix(endTag), endTag, fromPrevious );
		}
		tokenStart = position;
		rawStart = rawEnd;
	}

	/// <summary>
	/// The token is the text between "&lt;!--" and "--&gt;".
	/// </summary>
	private void CompleteComment() {
		FlushTextBuffer(FlushModeText);
		OnComment( GetTokenText() );
		rawStart = rawEnd;
	}

	/// <summary>
	/// Handles every processing instruction. After the first space the pattern collects name=value
	/// pairs; in HTML mode they go to OnHtmlAttribute, otherwise they sit in attributes only while
	/// OnXmlDeclaration runs. The whole body, such as "xml version="1.0"", is passed on.
	/// </summary>
	private void CompleteXmlDeclaration() {
		FlushTextBuffer(FlushModeText);
		string tmp;
		if(tokenStart < tokenEnd) {
			tmp = GetBufferText(tokenStart, tokenEnd);
		} else
		{
			tmp = "";
		}
		int index = tmp.IndexOf(" ", StringComparison.Ordinal);
		if (index > -1) {
			string declarationBody = StringUtil.SubstringFrom( tmp, index + 1 );
			MatchCursor matcher = attributePattern.Match( declarationBody );
			if ( matcher.IsMatched() ) {
				do {
					string currentName = matcher.GetGroupValue( 1 );
					string currentValue = matcher.GetGroupValue( 3 );
					if ( StringUtil.EqualsIgnoreCase( currentName, "encoding" ) ) {
						// When this is the first markup, DetectEncoding's AppendText runs it
						// before ParseFile and ParseStream call SetEncoding, so the declared name
						// replaces the detected one.
						detectedEncoding = currentValue;
					}
					if ( htmlMode ) {
						OnHtmlAttribute( currentName, currentValue );
					} else {
						attributes.Add( new QualifiedAttribute( currentName, "", "", currentValue ) );
					}
				} while( matcher.MoveNext() );
			}
		}
		OnXmlDeclaration( tmp );
		if ( ! htmlMode ) {
			attributes.Clear();
		}
		rawStart = rawEnd;
		tokenStart = position;
	}

	/// <summary>
	/// The token runs from after "&lt;!" to the '&gt;', such as "DOCTYPE html".
	/// </summary>
	private void CompleteDoctype() {
		FlushTextBuffer(FlushModeText);
		OnDoctype( GetTokenText() );
		rawStart = rawEnd;
	}

	/// <summary>
	/// For "&lt;![CDATA[x]]&gt;" the token is "CDATA" and the body "x"; the body goes to OnCData
	/// and not OnText, and only a CDATA section adds to the node text. A section ended by "]&gt;"
	/// before any '[' has an empty body.
	/// </summary>
	private void CompleteCData() {
		string tag = GetTokenText();
		string body = "";
		if (textEnd > textStart) {
			body = GetTextSegment();
		}
		OnCData(tag.Trim(), body);
		if (buildDom && tag.Equals("CDATA") && currentNode != null) {
			currentNode.Text += body;
		}
		rawStart = rawEnd;
		textStart = position;
		tokenStart = position;
	}

	/// <summary>
	/// Start names are resolved and pushed; an end name equal to the top entry pops it and reuses
	/// the URI found at the start, and any other end name is resolved again. An empty stack makes
	/// Peek throw, which becomes ErrUnbalancedEnd.
	/// </summary>
	private RouteEntry GetQualifiedName(string fullName, bool isStartTag) {
		if (isStartTag) {
			RouteEntry qName = CreateElementName( fullName );
			qualifiedNames.Push( qName );
			return qName;
		} else {
			RouteEntry qName;
			try {
				qName = qualifiedNames.Peek();
			} catch (Exception) {
				throw new QuicException(ErrUnbalancedEnd, UnbalancedTagMessage + fullName);
			}
			if (qName.FullName.Equals(fullName)) {
				qualifiedNames.Pop();
			} else {
				qName = CreateElementName( fullName );
			}
			return qName;
		}
	}

	/// <summary>
	/// Splits at the first colon only when it is not the first char, so "p:item" gives "p" and
	/// "item" while ":x" keeps the whole name; an unprefixed name looks up the empty prefix.
	/// </summary>
	private RouteEntry CreateElementName(string fullName) {
		string localName = fullName;
		int index = localName.IndexOf(':');
		string localPart, prefix;
		if (index > 0) {
			localPart = StringUtil.SubstringFrom(localName, index + 1);
			prefix = StringUtil.SubstringRange(localName, 0, index);
		} else {
			localPart = localName;
			prefix = "";
		}
		string uri = ResolveElementPrefix( prefix );
		return new RouteEntry( prefix, localPart, uri, fullName);
	}

	/// <summary>
	/// An unknown prefix is reported through OnStatus and gives "" when the element option is set;
	/// otherwise it throws.
	/// </summary>
	private string ResolveElementPrefix(string prefix) {
		NamespaceDeclaration uri = scopeStack.FindByName(prefix);
		if (uri == null) {
			string errorMsg = "Unknown element prefix (can't find namespace).";
			if (GetIgnoreBadElementPrefix()) {
				OnStatus( ErrInvalidIndex, errorMsg );
				return "";
			} else {
				throw new QuicException( ErrInvalidIndex, errorMsg );
			}
		}
		return uri.GetNamespaceUri();
	}

	/// <summary>
	/// An empty prefix gives no namespace without any lookup, so unprefixed attributes never take a
	/// default namespace.
	/// </summary>
	private string ResolveAttributePrefix(string prefix) {
		if (prefix == null || prefix.Length == 0) {
			return "";
		}
		NamespaceDeclaration uri = scopeStack.FindByName(prefix);
		if (uri == null) {
			string errorMsg = "Unknown attribute prefix (can't find namespace).";
			if (GetIgnoreBadAttributePrefix()) {
				OnStatus( ErrUnknownAttributePrefix, errorMsg );
				return "";
			} else {
				throw new QuicException( ErrUnknownAttributePrefix, errorMsg );
			}
		}
		return uri.GetNamespaceUri();
	}

	private string StripPrefix(string fullName) {
		int colonIndex = fullName.IndexOf(':');
		if (colonIndex > 0) {
			return StringUtil.SubstringFrom(fullName, colonIndex + 1);
		} else {
			return fullName;
		}
	}

	/// <summary>
	/// Removes the consumed front of Buffer and shifts every offset down by the same count; offsets
	/// below the cut become 0. Pending text that began before rawStart is kept by cutting at
	/// textStart instead. With rawStart 120, 120 chars go and position 150 becomes 30.
	/// </summary>
	private void CompactBuffer() {

		if (state == StateText && textStart < rawStart) {
			Buffer.Remove(0, textStart);
			rawStart = textStart;
			discardedCount += textStart;
		} else if (rawStart > 0) {
			int len = rawStart < Buffer.Length ? rawStart : Buffer.Length;
			Buffer.Remove(0, len);
			discardedCount += len;
		}

		if (rawStart > 0) {
			tokenStart = ((tokenStart < rawStart) ? 0 : tokenStart - rawStart);
			tokenEnd = ((tokenEnd < rawStart) ? 0 : tokenEnd - rawStart);
			textStart = ((textStart < rawStart) ? 0 : textStart - rawStart);
			textEnd = ((textEnd < rawStart) ? 0 : textEnd - rawStart);
			rawEnd = ((rawEnd < rawStart) ? 0 : rawEnd - rawStart);
			position = ((position < rawStart) ? 0 : position - rawStart);
			elementOffset = ((elementOffset < rawStart) ? 0 : elementOffset - rawStart);
			entityStart = ((entityStart < rawStart) ? 0 : entityStart - rawStart);
			entityEnd = ((entityEnd < rawStart) ? 0 : entityEnd - rawStart);
			// Only the open node's start offset is shifted, so EndElement's whitespace check reads
			// the right span.
			if (preserveWhitespace && buildDom && currentNode != null) {
				if (currentNode.Mark == 0 && (currentNode.Level >= rawStart)) {
					currentNode.Level -= rawStart;
				}
			}
			rawStart = 0;
		}
	}

	/// <summary>
	/// Splits at the first colon like CreateElementName; the namespace then comes from
	/// ResolveAttributePrefix, which gives "" for no prefix.
	/// </summary>
	private RouteEntry CreateAttributeName(string fullName) {
		string localName = fullName;
		string ns = "";
		string prefix = "";
		int index = fullName.IndexOf(':');
		if (index > 0) {
			prefix = StringUtil.SubstringRange(fullName, 0, index);
			if (prefix.Equals( "xml" )) {
				ns = "http://www.w3.org/XML/1998/namespace";
			}
			localName = StringUtil.SubstringFrom(fullName, index + 1);
		}
		ns = ResolveAttributePrefix( prefix );
		return new RouteEntry(prefix, localName, ns, fullName);
	}

	private void ProcessInput(int availableCount) {
		RunStateMachine( availableCount );
		if( checkPendingException ) {
			ThrowPendingErrors();
		}
	}

	/// <summary>
	/// Reads Buffer from position up to availableCount one char at a time; each state scans ahead
	/// in an inner loop or changes state. When input runs out inside a loop it returns with state
	/// and offsets intact, and the next call resumes the same state with the next char. The three
	/// states before the switch look at the char after '&lt;' or after a tag and may push it back
	/// with position--.
	/// </summary>
	private void RunStateMachine(int availableCount)
	{
		while (true) {
			if (position == availableCount) {
				return;
			}
			char ch = Buffer[position++];

			// Skips whitespace after a tag. In "<a>  x" without preserveWhitespace the two spaces
			// go to OnWhitespace and "x" starts new text; with preserveWhitespace there is no
			// flush, and the spaces stay in the span begun after '>' and are reported with "x".
			// The switch then handles ch as text.
			if (state == StateAfterTag) {
				while ((charTable[ch] & CharWhitespace) != 0) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				if ((ch == '<') || ( ! preserveWhitespace )) {
					rawEnd = position - 1;
					textEnd = position - 1;
					tokenStart = position - 1;
					FlushTextBuffer(FlushModeWhitespace);
				}
				state = StateText;
			} else if (state == StateTagOpen) {
				elementOffset = position - 2;
				if (((charTable[ch] & CharNameStart) == 0) && (ch != '/') && (ch != '?') && (ch != '!')) {
					textStart = position - 2;
					state = StateText;
					position--;
					if ( IsLenient() ) {
						continue;
					} else if ( ! validateLessThan ) {
						continue;
					} else if ( Buffer[position-1] != '<' ) {
						continue;
					} else {
						throw new QuicException(ErrInvalidCharacter, "Unescaped character < in the XML");
					}
				}
				state = StateTagName;
			} else if (state == StateEndTagStart) {
				if ((Buffer[position - 2] == '/') && ((charTable[ch] & CharNameStart) == 0)) {
					textStart--;
					state = StateText;
					position--;
					continue;
				}
				while ((charTable[ch] & CharName) != 0) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				state = StateEndTagSpace;
				tokenEnd = position - 1;
			}

			switch (state)
			{
			// Scans text: '&' starts an entity, '<' flushes trimmed text and opens a tag, and with
			// countLines each newline flushes the line, so long text arrives as several OnText
			// calls.
			case StateText:
				while ( true )
				{
					if ((ch == '&') && ( ! treatEntityAsText )) {
						textEnd = position - 1;
						entityStart = position;
						state = StateTextEntity;
						break;
					}
					if (ch == '<') {
						rawEnd = position - 1;
						textEnd = position - 1;
						tokenStart = position;
						FlushTextBuffer(FlushModeTrimmed);
						state = StateTagOpen;
						markupFound = true;
						if ( ! htmlMode ) {
							// A new list, because the previous one was handed to an ElementNode
							// and must not be cleared.
							attributes = new ObjectList();
						}
						break;
					}
					if ((ch == '\n') && countLines) {
						rawEnd = position;
						textEnd = position;
						FlushTextBuffer( FlushModeLine );
					}
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				break;

			// After the name: '!' starts a comment, section or doctype, '?' a processing
			// instruction, and '/' right after '<' an end tag; inside a script other tags are
			// text. Otherwise a start tag is opened, finished at once by '>' with '/' before it
			// meaning self-closing.
			case StateTagName:
				while ((charTable[ch] & CharName) != 0) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				rawEnd = position;
				if (ch == '!') {
					tokenStart = position;
					FlushTextBuffer(FlushModeText);
					state = StateDeclaration;
					break;
				}
				if (ch == '?') {
					tokenStart = position;
					FlushTextBuffer(FlushModeText);
					state = StateProcessingInstruction;
					break;
				}
				if ((ch == '/') && (Buffer[position - 2] == '<')) {
					state = StateEndTagStart;
					tokenStart = position;
					break;
				}
				if (inScript) {
					textStart--;
					state = StateText;
					position--;
					break;
				}
				// tokenStart is just after '<', so "<abc " gives the name "abc".
				tokenEnd = position - 1;
				StartTagName();
				if (ch == '>') {
					textStart = position;
					if (Buffer[position - 2] == '/') {
						EmptyElement();
					} else {
						StartElement( false);
					}
					state = StateAfterTag;
					break;
				}
				state = StateInTag;
				break;

			// Skips whitespace and '/'; in "<br/>" the name stops at '/', this loop passes it, and
			// '>' with '/' before it makes an empty element.
			case StateInTag:
				while (((charTable[ch] & CharWhitespace) != 0) || (ch == '/')) {
					textStart = position;
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				if (ch == '>') {
					rawEnd = position;
					textStart = position;
					if (Buffer[position - 2] == '/') {
						EmptyElement();
					} else {
						StartElement( false);
					}
					state = StateAfterTag;
					break;
				}
				if ( ! ( IsLenient() || ((charTable[ch] & CharNameStart) != 0 )) ) {
					throw new QuicException(ErrInvalidCharacter, "Invalid character " + ch + " used as the Attribute Name");
				}
				tokenStart = position - 1;
				state = StateAttributeName;
				break;

			// The name ends at whitespace, '>', '=' or '/'. Whitespace may still lead to '=', '='
			// leads to a value, and '>' or '/' completes an attribute without value, which reads
			// as "" because tokenStart is past tokenEnd.
			case StateAttributeName:
			{
				while (!(((charTable[ch] & CharWhitespace) != 0) || (ch == '>') || (ch == '=') || (ch == '/'))) {
					if ( ! ( IsLenient() || ((charTable[ch] & CharName) != 0 )) ) {
						throw new QuicException(ErrInvalidCharacter, "Invalid character " + ch + " used as the Attribute Name");
					}
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				bool space = ((charTable[ch] & CharWhitespace) != 0);
				bool close = (ch == '>');
				bool eq = (ch == '=');
				tokenEnd = position - 1;
				CaptureAttributeName();
				if (space) {
					state = StateAfterAttributeName;
					tokenStart = position;
					break;
				}
				if (eq) {
					state = StateBeforeValue;
					break;
				}
				tokenEnd = position - 1;
				CompleteAttribute();
				if (close) {
					textStart = position;
					if (Buffer[position - 2] == '/') {
						EmptyElement();
					} else {
						StartElement( false );
					}
					state = StateAfterTag;
					break;
				}
				state = StateAfterAttributeName;
				break;
			}

			// After whitespace: '=' leads to a value, '>' completes a value-less attribute, and
			// any other char starts the next name; in "<a x y=1>", x gets "" and 'y' begins a new
			// attribute.
			case StateAfterAttributeName:
				while ((charTable[ch] & CharWhitespace) != 0) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				tokenStart = position - 1;
				if (ch == '=') {
					state = StateBeforeValue;
					break;
				}
				if (ch == '>') {
					rawEnd = position;
					tokenEnd = position - 1;
					CompleteAttribute();
					if (Buffer[ position-2 ] == '/') {
						EmptyElement();
					} else {
						StartElement( false );
					}
					state = StateAfterTag;
					break;
				}
				tokenEnd = position - 1;
				CompleteAttribute();
				tokenStart = position - 1;
				state = StateAttributeName;
				break;

			// '>' right after '=' throws when validating and otherwise gives an empty value;
			// quotes start quoted values, '&' an entity, and any other char starts an unquoted
			// value.
			case StateBeforeValue:
				while ((charTable[ch] & CharWhitespace) != 0) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				switch (ch)
				{
				case '>' :
					if (validate) {
						throw new QuicException(ErrInvalidCharacter, "Invalid XML markup.");
					}
					rawEnd = position;
					tokenEnd = position - 1;
					CompleteAttribute();
					if (Buffer[position - 2] == '/') {
						EmptyElement();
					} else {
						StartElement( false );
					}
					state = StateAfterTag;
					break;
				case '\'' :
					state = StateSingleQuotedValue;
					tokenStart = position;
					break;
				case '"' :
					state = StateDoubleQuotedValue;
					tokenStart = position;
					break;
				case '&' :
					state = StateUnquotedEntity;
					entityStart = position;
					accumulatingValue = true;
					valueBuilder.SetLength(0);
					break;
				default :
					tokenStart = position - 1;
					state = StateUnquotedValue;
					break;
				}
				break;

			// An unquoted value ends at '&', whitespace or '>'; in "<a x=1/>" the '/' is dropped
			// from the value and the element is self-closing.
			case StateUnquotedValue:
			{
				while ((ch != '&') && ((charTable[ch] & CharWhitespace) == 0) && (ch != '>')) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				if (ch == '&') {
					if (! accumulatingValue) {
						accumulatingValue = true;
						valueBuilder.SetLength(0);
					}
					tokenEnd = position - 1;
					state = StateUnquotedEntity;
					entityStart = position;
					break;
				}
				bool isEnd = (ch == '>');
				tokenEnd = position - 1;
				bool isEmpty = ((Buffer[position - 2] == '/'));
				if (isEnd && isEmpty) {
					tokenEnd = position - 2;
				}
				rawEnd = position;
				CompleteAttribute();
				if (isEnd) {
					textStart = position;
					if (isEmpty) {
						EmptyElement();
					} else {
						StartElement( false);
					}
					state = StateAfterTag;
					break;
				}
				state = StateInTag;
				break;
			}

			// Ends at '"'; an '&' first marks the text before it so the entity state can add it to
			// valueBuilder. After the quote, InTag reads more attributes or the end of the tag.
			case StateDoubleQuotedValue:
				while ((ch != '"') && ((ch != '&') || treatEntityAsText)) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				if (ch == '"') {
					tokenEnd = position - 1;
					CompleteAttribute();
					state = StateInTag;
					break;
				}
				if (! accumulatingValue) {
					accumulatingValue = true;
					valueBuilder.SetLength(0);
				}
				tokenEnd = position - 1;
				entityStart = position;
				state = StateDoubleQuotedEntity;
				break;

			// Same as the double-quoted value with ' as the closing quote.
			case StateSingleQuotedValue:
				while ((ch != '\'') && ((ch != '&') || treatEntityAsText)) {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				if (ch == '\'') {
					tokenEnd = position - 1;
					CompleteAttribute();
					state = StateInTag;
					break;
				}
				if (! accumulatingValue) {
					accumulatingValue = true;
					valueBuilder.SetLength(0);
				}
				tokenEnd = position - 1;
				entityStart = position;
				state = StateSingleQuotedEntity;
				break;

			case StateTextEntity:
			{
				// An entity name runs over name chars and '#'. For "&#x41;", '#', 'x', '4' and '1'
				// are consumed, and ch is ';'.
				while (((charTable[ch] & CharName) != 0) || ch == '#') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				// Text before '&' is flushed first so the order is kept: "a&amp;b" gives
				// OnText("a"), OnText("&"), then "b". When the name ended at a char other than
				// ';', as in "&amp b", textStart and position step back so that char is read again
				// as text.
				rawEnd = position;
				entityEnd = position - 1;
				FlushTextBuffer(FlushModeText);
				string chars = ResolveEntity( ch );
				textEnd = position;
				EmitEntityText(chars);
				state = StateText;
				if (ch != ';') {
					textStart--;
					position--;
				}
				break;
			}

			// Appends value text before the '&' (when there is any) and the decoded entity to
			// valueBuilder; x=a&amp;b gives "a&b". The token is then emptied, restarted after a
			// ';', or the terminator is read again in StateUnquotedValue.
			case StateUnquotedEntity:
			{
				while ((charTable[ch] & CharName) != 0 || ch == '#') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				rawEnd = position;
				entityEnd = position - 1;
				string newTmp = ResolveEntity( ch );
				if (tokenEnd > tokenStart) {
					valueBuilder.Append(GetBufferText( tokenStart, tokenEnd));
				}
				valueBuilder.Append(newTmp);
				tokenEnd = tokenStart = entityEnd;
				state = StateUnquotedValue;
				if (ch != ';') {
					position--;
					break;
				}
				tokenStart = position;
				break;
			}

			// Same as the unquoted entity case, returning to the single-quoted value.
			case StateSingleQuotedEntity:
			{
				while ((charTable[ch] & CharName) != 0 || ch == '#') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				rawEnd = position;
				entityEnd = position - 1;
				string resolved = ResolveEntity( ch );
				valueBuilder.Append(GetBufferText( tokenStart, tokenEnd));
				valueBuilder.Append(resolved);
				tokenEnd = tokenStart = entityEnd;
				state = StateSingleQuotedValue;
				if (ch != ';') {
					position--;
					break;
				}
				tokenStart = position;
				break;
			}

			// Same as the unquoted entity case, returning to the double-quoted value.
			case StateDoubleQuotedEntity:
			{
				while ((charTable[ch] & CharName) != 0 || ch == '#') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				rawEnd = position;
				entityEnd = position - 1;
				string resolved = ResolveEntity( ch );
				valueBuilder.Append(GetBufferText( tokenStart, tokenEnd));
				valueBuilder.Append(resolved);
				tokenEnd = tokenStart = entityEnd;
				state = StateDoubleQuotedValue;
				if (ch != ';') {
					position--;
					break;
				}
				tokenStart = position;
				break;
			}

			// Runs to "?>" and passes the body between "<?" and "?" to CompleteXmlDeclaration.
			case StateProcessingInstruction:
				while (true)
				{
					if ((ch == '>') && (Buffer[position - 2] == '?')) {
						rawEnd = position;
						tokenEnd = position - 2;
						CompleteXmlDeclaration();
						state = StateAfterTag;
						break ;
					}
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				break ;

			// "<!-" followed by '-' begins a comment body; "<!-x" is read as a doctype-like
			// declaration.
			case StateCommentStart:
				if (ch == '-') {
					tokenStart = position;
					state = StateComment;
					break ;
				}
				state = StateDoctype;
				break ;

			// Scans for a '-' that may begin the closing "--".
			case StateComment:
				while (true)
				{
					if (ch == '-') {
						state = StateCommentDash;
						break ;
					}
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				break ;

			// A lone '-', as in "a-b", returns to the comment body.
			case StateCommentDash:
				if (ch == '-') {
					state = StateCommentEnd;
					break ;
				}
				state = StateComment;
				break ;

			// With htmlComments, a further '-' returns to StateCommentStart, and whitespace right
			// after "--" reports the comment at once and stays in this state.
			case StateCommentEnd:
				if (htmlComments) {
					if (ch == '-') {
						state = StateCommentStart;
						break ;
					}
					if(char.IsWhiteSpace(ch)){
						if (Buffer[position-3] != '-') {
							break;
						}
						if (Buffer[position-2] != '-') {
							break;
						}
						rawEnd = position;
						tokenEnd = position - 3;
						CompleteComment();
						break;
					}
				}
				// Otherwise "--" must be followed by '>'; "<!-- a -- b -->" throws here.
				if (ch != '>') {
					throw new QuicException(ErrInvalidCharacter, "Invalid XML: extra characters in comment declaration.");
				}
				rawEnd = position;
				tokenEnd = position - 3;
				CompleteComment();
				textStart = position;
				state = StateAfterTag;
				break ;

			// Reads the section name after "<![" up to '['; "]>" before any '[' ends a section
			// with no body.
			case StateSection:
				while (true)
				{
					if (ch == '[') {
						state = StateCData;
						textStart = position;
						tokenEnd = position - 1;
						break ;
					}
					if ((ch == '>') && (Buffer[position - 2] == ']')) {
						rawEnd = position;
						tokenEnd = position - 2;
						CompleteCData();
						state = StateText;
						break ;
					}
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				break ;

			// The body ends at "]]>" and excludes the two brackets.
			case StateCData:
				while (true)
				{
					if ((ch == '>') && (Buffer[position - 2] == ']') && (Buffer[position - 3] == ']')) {
						rawEnd = position;
						textEnd = position - 3;
						CompleteCData();
						state = StateText;
						break ;
					}
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				break ;

			// The char after "<!" picks the construct; "<!>" is skipped with no event.
			case StateDeclaration:
				switch (ch)
				{
				case '-' :
					state = StateCommentStart;
					break ;
				case '[' :
					tokenStart = position;
					state = StateSection;
					break ;
				case '>' :
					textStart = position;
					state = StateAfterTag;
					break ;
				default :
					state = StateDoctype;
					break ;
				}
				break ;

			// Quotes and '[' switch to states that skip to the closing char and then return here,
			// so a '>' inside them does not end the declaration, as in <!DOCTYPE a [<!ENTITY x
			// "y">]>.
			case StateDoctype:
				while (state == StateDoctype)
				{
					switch (ch)
					{
					case '>' :
						rawEnd = position;
						tokenEnd = position - 1;
						CompleteDoctype();
						state = StateAfterTag;
						break ;
					case '[' :
						state = StateDoctypeSubset;
						break ;
					case '"' :
						state = StateDoctypeDoubleQuote;
						break ;
					case '\'' :
						state = StateDoctypeSingleQuote;
						break ;
					default :
						if (position == availableCount) { return; }
						ch = Buffer[position++];
						break ;
					}
				}
				break ;

			case StateDoctypeSubset:
				while (ch != ']') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				state = StateDoctype;
				break ;

			case StateDoctypeSingleQuote:
				while (ch != '\'') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				state = StateDoctype;
				break ;

			case StateDoctypeDoubleQuote:
				while (ch != '"') {
					if (position == availableCount) { return; }
					ch = Buffer[position++];
				}
				state = StateDoctype;
				break ;

			// Whitespace after the end tag name is skipped; any other char ends the element. A
			// char other than '>' leads to StateAfterEndTag, which throws on the next char when
			// validating and otherwise skips to '>'.
			case StateEndTagSpace:
				if ((charTable[ch] & CharWhitespace) != 0) {
					break;
				}
				rawEnd = position;
				EndElement(false);
				state = ch != '>' ? StateAfterEndTag : StateAfterTag;
				break;

			case StateAfterEndTag:
				if (validate) {
					throw new QuicException(ErrInvalidCharacter, "Invalid XML markup.");
				}
				if (ch == '>') {
					state = StateText;
				}
				break;
			}
		}
	}

	/// <summary>
	/// Copies the shared table on first use so per-instance changes never reach NameCharTable.
	/// </summary>
	private void EnsureOwnCharTable() {
		if (charTable == NameCharTable) {
			charTable = new byte[NameCharTable.Length];
			StreamUtil.CopyArray( NameCharTable, 0, charTable, 0, NameCharTable.Length );
		}
	}

	//////////////////////////////////////////////////////////////////////
	// The following notification routines are called at appropriate	//
	// occurrences during the parsing by the XmlParser.					//
	// They can be overriden when creating a new instance of this class //
	// to perform any custom actions you desire.						//
	//////////////////////////////////////////////////////////////////////

	/// <summary> Called with the block of character/text data.
	/// </summary>
	public virtual void OnText(string text)
	{
		// Text may arrive in several calls for one element, since lines and entities are flushed
		// separately.
		if( handler != null ) {
			handler.CreateDirectory( text );
		}
	}

	public virtual void OnAttribute(string prefix, string uri)
	{
		// Called only for namespace declarations, with the prefix ("" for the default) and URI;
		// ordinary attributes go to the attribute list.
		if( handler != null ) {
			handler.CopyFile( prefix, uri );
		}
	}

	public virtual void OnEndAttribute(string uri) {
		// Called once per declaration of each scope closed by EndElement, with its URI.
		if( handler != null ) {
			handler.DeleteFile( uri );
		}
	}

	public virtual void OnWhitespace(string text)
	{
		if( handler != null ) {
			handler.ListDirectory( text );
		}
	}

	public virtual void OnEntity(string entity, CharAccumulator result)
	{
		// The handler gets a one-element array holding the resolved text and may replace it;
		// element 0 then becomes the text used. Without a handler the result is unchanged.
		if( handler != null ) {
			string[] replacement = new string[]{ result.GetText() };
			handler.MoveEntries( entity, replacement );
			result.SetLength( 0 );
			result.Append( replacement[0] );
		}
	}

	/// <summary> Called every time the start of an element is encountered.
	/// </summary>
	public virtual void OnStartElement(string namespaceUri, string localName, string fullName, bool empty)
	{
		// The URI comes from declarations only when validating; empty is true for self-closing
		// tags.
		if( handler != null ) {
			handler.DownloadFile( namespaceUri, localName, fullName, empty );
		}
	}

	/// <summary> Called every time the end of an element is encountered.
	/// </summary>
	public virtual void OnEndElement(string namespaceUri, string localName, string fullName, bool empty)
	{
		// The last argument is true when the end comes from a self-closing tag.
		if( handler != null ) {
			handler.UploadFile( namespaceUri, localName, fullName, empty );
		}
	}

	/// <summary>
	/// Does nothing by default; in HTML mode attributes and declaration pairs come here and are not
	/// kept in the attribute list.
	/// </summary>
	public virtual void OnHtmlAttribute(string name, string value)
	{
	}

	/// <summary> Handle XML declaration node.
	/// </summary>
	public virtual void OnXmlDeclaration(string text)
	{
		// Receives every processing instruction body, not only the xml declaration; "<?pi data?>"
		// gives "pi data".
		if( handler != null ) {
			handler.OpenFile( text );
		}
	}

	public virtual void OnComment(string text)
	{
		if( handler != null ) {
			handler.DeleteDirectory( text );
		}
	}

	/// <summary>
	/// The tag is the trimmed section name, such as "CDATA".
	/// </summary>
	public virtual void OnCData(string tag, string text)
	{
		if( handler != null ) {
			handler.RenameFile( tag, text );
		}

	}

	public virtual void OnDoctype(string text)
	{
		if( handler != null ) {
			handler.GetFileInfo( text );
		}
	}

	public override void OnStatus(int code, string message)
	{
		if (handler != null)
		{
			// Unknown prefixes come here with their code and message when the matching ignore
			// option is set.
			handler.SetPermissions( code, message );
		}
	}
}
}
