/*
 * Holds one element of the in-memory XML tree that XmlParser keeps as its root and that the binary
 * reader and writer build and walk. Children form a doubly linked list through _firstChild,
 * _lastChild and each child's _previous and _next. _childCount and a lazily built ChildCache go
 * with the list, and every insert or removal resets the cache. The element's name lives in a
 * RouteEntry that may be shared: _ownsName records whether it may be edited in place, and
 * EnsureOwnName copies it first when not. SelectNode walks a slash-separated path one token per
 * step, resolves prefixes through namespace declarations up the parent chain, and supports
 * numeric, attribute and last() predicates.
 */
using System;

namespace Certificates {
    internal class ElementNode : CloneableObject {
        private ElementNode _parent;
        private ElementNode _previous;
        private ElementNode _next;
        private ElementNode _firstChild;
        private ElementNode _lastChild;

        /// <summary>
        /// Set from the constructor argument. The binary reader passes one list shared by every
        /// element it builds, so editing it through one element changes it for all.
        /// </summary>
        internal FileSystem.ObjectList NamespaceDeclarations;
        internal FileSystem.ObjectList Attributes;
        /// <summary>
        /// Null until GetChildList builds it; every insert and removal sets it back to null.
        /// </summary>
        internal FileSystem.ObjectList ChildCache;

        internal string Text;

        internal int NodeKind;
        internal int Position;
        internal int Level;
        internal int Mark;

        /// <summary>
        /// InsertAfter, RemoveChild and RemoveAllChildren keep this in step with the linked list,
        /// and the writer emits it as the child count.
        /// </summary>
        private int _childCount;
        /// <summary>
        /// False when _name may be shared with another node or caller; name setters then go through
        /// EnsureOwnName.
        /// </summary>
        private bool _ownsName;

        private RouteEntry _name;

        public ElementNode() {
            NamespaceDeclarations = new FileSystem.ObjectList();
            Attributes = new FileSystem.ObjectList();
            _name = new RouteEntry();
            _ownsName = true;
            Text = "";
        }

        /// <summary>
        /// Builds and owns a fresh RouteEntry from the name parts. The attribute and namespace
        /// lists are stored by reference, not copied.
        /// </summary>
        public ElementNode(ElementNode parent, string localName, string namespaceUri, string prefix, string qualifiedName, FileSystem.ObjectList attributes, FileSystem.ObjectList namespaceDeclarations, int nodeKind, int level) {
            _parent = parent;
            _name = new RouteEntry(prefix, qualifiedName, localName, namespaceUri);
            _ownsName = true;
            Attributes = attributes;
            NamespaceDeclarations = namespaceDeclarations;
            NodeKind = nodeKind;
            Level = level;
            Text = "";
        }

        /// <summary>
        /// Keeps the caller's RouteEntry as is and marks it as not owned, so a later name setter
        /// replaces it before changing anything.
        /// </summary>
        internal ElementNode(ElementNode parent, RouteEntry name, FileSystem.ObjectList attributes, FileSystem.ObjectList namespaceDeclarations, int nodeKind, int level) {
            _parent = parent;
            _name = name;
            _ownsName = false;
            Attributes = attributes;
            NamespaceDeclarations = namespaceDeclarations;
            NodeKind = nodeKind;
            Level = level;
            Text = "";
        }

        public int GetNodeKind() {
            return NodeKind;
        }

        public void SetNodeKind(int nodeKind) {
            NodeKind = nodeKind;
        }

        public int GetPosition() {
            return Position;
        }

        public void SetPosition(int position) {
            Position = position;
        }

        public void SetMark(int mark) {
            Mark = mark;
        }

        public int GetMark() {
            return Mark;
        }

        public void SetLevel(int level) {
            Level = level;
        }

        public int GetLevel() {
            return Level;
        }

        public FileSystem.ObjectList GetNamespaceDeclarations() {
            return NamespaceDeclarations;
        }

        public FileSystem.ObjectList GetAttributes() {
            return Attributes;
        }

        /// <summary>
        /// Matches on local name only, ignoring prefix, and returns the first hit. A missing
        /// attribute and an empty value both give an empty string.
        /// </summary>
        public string GetAttributeValue(string localName) {
            for (int i = 0; i < Attributes.Count; i++) {
                var attribute = (QualifiedAttribute) (Attributes[i]);
                if (attribute.GetLocalName().Equals(localName)) {
                    return attribute.GetValue();
                }
            }

            return "";
        }

        public string GetName() {
            return _name.FullName;
        }

        public string GetNamespaceUri() {
            return _name.BasePath;
        }

        /// <summary>
        /// Every name setter goes through EnsureOwnName, so a shared RouteEntry is never edited in
        /// place.
        /// </summary>
        public void SetNamespaceUri(string namespaceUri) {
            EnsureOwnName().BasePath = namespaceUri;
        }

        public string GetPrefix() {
            return _name.Scope;
        }

        public void SetPrefix(string prefix) {
            EnsureOwnName().RefreshFullName(prefix);
        }

        public string GetQualifiedName() {
            return _name.BuildPath();
        }

        public string GetLocalName() {
            return _name.Name;
        }

        public void SetLocalName(string localName) {
            EnsureOwnName().SetName(localName);
        }

        /// <summary>
        /// Recurses to the root and appends '/name' for each level: with root 'a' and child 'b',
        /// the path of 'b' is '/a/b'.
        /// </summary>
        public string GetPath() {
            string ret = "";
            if (_parent != null) {
                ret = _parent.GetPath();
            }

            return ret + "/" + GetName();
        }

        public int GetChildCount() {
            return _childCount;
        }

        public ElementNode GetFirstChild() {
            return _firstChild;
        }

        public ElementNode GetLastChild() {
            return _lastChild;
        }

        public ElementNode GetNextSibling() {
            return _next;
        }

        public ElementNode GetPreviousSibling() {
            return _previous;
        }

        public ElementNode GetParent() {
            return _parent;
        }

        //---Non public methods---
        internal RouteEntry EnsureOwnName() {
            if (_name == null || !_ownsName) {
                _name = new RouteEntry(_name);
                _ownsName = true;
            }

            return _name;
        }

        public void SetName(string prefix, string localName, string namespaceUri) {
            _name = new RouteEntry(prefix, localName, namespaceUri);
            _ownsName = true;
        }

        public int GetChildElementCount() {
            return _childCount;
        }

        /// <summary>
        /// Returns the cached list itself. It is rebuilt from the links only after an insert or
        /// removal has cleared it, so a list held across such a change no longer reflects the
        /// children.
        /// </summary>
        public FileSystem.ObjectList GetChildList() {
            if (ChildCache == null) {
                ChildCache = new FileSystem.ObjectList(_childCount);
                for (ElementNode child = _firstChild; child != null; child = child._next) {
                    ChildCache.Add(child);
                }
            }

            return ChildCache;
        }

        /// <summary>
        /// Returns the parent's total child count, which includes this element; a root returns 0.
        /// </summary>
        public int CountSiblings(string name) {
            if (_parent != null) {
                return _parent._childCount;
            }

            return 0;
        }

        /// <summary>
        /// Checks this element's declarations against both prefix and URI and returns the URI of
        /// the first match. If none matches, each ancestor is asked in turn, and the root returns
        /// an empty string.
        /// </summary>
        public string LookupNamespaceUri(string prefixOrUri) {
            for (int i = 0; i < NamespaceDeclarations.Count; i++) {
                NamespaceDeclaration declaration = (NamespaceDeclaration) NamespaceDeclarations[i];
                if (declaration.GetPrefix().Equals(prefixOrUri) || declaration.GetNamespaceUri().Equals(prefixOrUri)) {
                    return declaration.GetNamespaceUri();
                }
            }

            if (_parent == null) {
                return "";
            }
            return _parent.LookupNamespaceUri(prefixOrUri);
        }

        public ElementNode SelectNode(string path) {
            return SelectNodeByPath(new FileSystem.Tokenizer(path, "/"));
        }

        public ElementNode SelectNodeByPath(FileSystem.Tokenizer tokenizer) {
            return SelectNodeInternal(tokenizer, false);
        }

        /// <summary>
        /// Consumes one token per call and recurses into the selected node while tokens remain.
        /// With matchSelf set, the step and predicate test this element instead of its children,
        /// and on success the result is this element.
        /// </summary>
        public ElementNode SelectNodeInternal(FileSystem.Tokenizer tokenizer, bool matchSelf) {
            ElementNode result = null;
            string step = tokenizer.NextToken();
            // '.' and '..' ignore any predicate; '..' on the root gives null and ends the walk.
            if (step.Equals(".")) {
                result = this;
            }
            else if (step.Equals("..")) {
                result = _parent;
            }
            else {
                int index = 0;
                int end = 0;
                string predicate = "";
                // Splits 'item[2]' into step 'item' and predicate '2'; only the first bracket pair
                // is read.
                if ((index = step.IndexOf("[", StringComparison.Ordinal)) > -1) {
                    end = step.IndexOf("]", index, StringComparison.Ordinal);
                    predicate = StringUtil.Substring(step, index + 1, end).Trim();
                    step = StringUtil.Substring(step, 0, index).Trim();
                }

                // A prefixed step becomes the bound URI, a slash and the local name: with the
                // prefix bound to 'urn:a', 'p:item' becomes 'urn:a/item'. An unbound prefix
                // selects nothing.
                if ((index = step.IndexOf(":", StringComparison.Ordinal)) != -1) {
                    string uri = LookupNamespaceUri(StringUtil.Substring(step, 0, index).Trim());
                    if (uri.Length == 0) {
                        return null;
                    }
                    if (!uri.EndsWith("/", StringComparison.Ordinal)) {
                        uri += "/";
                    }
                    step = uri + StringUtil.SubstringFrom(step, index + 1).Trim();
                }

                if (matchSelf && step.Length > 0 && !MatchesElementName(step)) {
                    return null;
                }

                // Predicates apply only when there are children to choose from or this element
                // itself is tested. Otherwise the branch further down searches the empty child
                // list and gives null.
                if (predicate.Length > 0 && (_firstChild != null || matchSelf)) {
                    // Positions are one-based. The range check uses the total child count, but the
                    // walk counts only children whose name matches, so 'item[2]' stops at the
                    // second 'item' and gives null when there is none.
                    if (IsNumber(predicate)) {
                        index = ParseNumber(predicate);
                        // A self test accepts only position 1, with or without children.
                        if (_firstChild == null && matchSelf) {
                            if (index != 1) {
                                return null;
                            }
                        }
                        else {
                            if (index < 1 || index > _childCount) {
                                return null;
                            }
                            if (!matchSelf) {
                                if (step.Length == 0) {
                                    // An empty step, as in '[3]', picks the third child of any
                                    // name from the cached list.
                                    result = (ElementNode) (GetChildList()[index - 1]);
                                }
                                else {
                                    result = _firstChild;
                                    for (; result != null; result = result._next) {
                                        if (result.MatchesElementName(step)) {
                                            index -= 1;
                                        }
                                        if (index == 0) {
                                            break;
                                        }
                                    }
                                }
                            } else if (index != 1) {
                                return null;
                            }
                        }
                    } else if (predicate.StartsWith("@", StringComparison.Ordinal)) {
                        string attributeName = "";
                        string attributeValue = "";
                        // Parses '@name=value' or a bare '@name'. Quotes matching the final
                        // character are stripped from both ends, so @id="7" gives name 'id' and
                        // value '7'. A bare name leaves the value empty, so it matches only an
                        // attribute whose value is empty.
                        if ((index = predicate.IndexOf("=", 1, StringComparison.Ordinal)) > 1) {
                            attributeName = StringUtil.Substring(predicate, 1, index).Trim();
                            index++;
                            end = predicate.Length - 1;
                            char quote = predicate[end];
                            if (quote == '"' || quote == '\'') {
                                while (index < end && predicate[index] == quote) {
                                    index++;
                                }
                                while (end >= index && predicate[end] == quote) {
                                    end--;
                                }
                            }
                            attributeValue = StringUtil.Substring(predicate, index, end + 1).Trim();
                        }
                        else {
                            attributeName = StringUtil.SubstringFrom(predicate, 1).Trim();
                        }
                        // Without a self test, the first child matching both the step name and the
                        // attribute is chosen, or null if none does.
                        if (!matchSelf) {
                            result = _firstChild;
                            for (; result != null; result = result._next) {
                                if (result.MatchesElementName(step) && result.HasAttribute(attributeName, attributeValue)) {
                                    break;
                                }
                            }
                        }
                        else if (!HasAttribute(attributeName, attributeValue)) {
                            return null;
                        }
                    } else if (predicate.StartsWith("last()", StringComparison.Ordinal)) {
                        end = 0;
                        if ((index = predicate.IndexOf("-", StringComparison.Ordinal)) > -1) {
                            string offsetText = StringUtil.SubstringFrom(predicate, index + 1).Trim();
                            if (IsNumber(offsetText)) {
                                end = ParseNumber(offsetText);
                            }
                            else {
                                return null;
                            }
                        }
                        result = _lastChild;
                        for (; result != null; result = result._previous) {
                            if (result.MatchesElementName(step)) {
                                if (end == 0) {
                                    break;
                                }
                                end--;
                            }
                        }
                    }
                    else {
                        // Any other predicate form selects nothing.
                        return null;
                    }
                } else if (!matchSelf) {
                    result = _firstChild;
                    for (; result != null; result = result._next) {
                        if (result.MatchesElementName(step)) {
                            break;
                        }
                    }
                }
            }

            // A self test that gets this far succeeds with this element, whatever the predicate
            // branch assigned.
            if (matchSelf) {
                result = this;
            }

            // Remaining tokens are resolved from the selected node without self testing; a null
            // result stops the walk and is returned.
            if (tokenizer.HasMoreTokens() && result != null) {
                return result.SelectNodeInternal(tokenizer, false);
            }

            return result;
        }

        /// <summary>
        /// An empty name or '*' matches every element; anything else is decided by
        /// RouteEntry.Matches.
        /// </summary>
        public bool MatchesElementName(string name) {
            if (name.Length == 0 || name.Equals ("*")) {
                return true;
            }
            return _name.Matches(name);
        }

        /// <summary>
        /// An empty string counts as a number and parses to 0, so 'last()-' behaves like 'last()'.
        /// </summary>
        private static bool IsNumber(string text) {
            for (int i = 0; i < text.Length; i++) {
                if (!char.IsDigit(text[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the value digit by digit from left to right: '42' gives 4, then 42.
        /// </summary>
        private static int ParseNumber(string text) {
            int value = 0;
            for (int i = 0; i < text.Length; i++) {
                value = (value * 10) + (text[i] - '0');
            }

            return value;
        }

        /// <summary>
        /// A 'prefix:name' form requires that prefix, while a plain name accepts any prefix. Local
        /// name and value must both match exactly.
        /// </summary>
        public bool HasAttribute(string name, string value) {
            string prefix = "";
            int colon = name.IndexOf(":", StringComparison.Ordinal);
            if (colon >= 0) {
                prefix = StringUtil.Substring(name, 0, colon);
                name = StringUtil.SubstringFrom(name, colon + 1);
            }
            for (int i = 0; i < Attributes.Count; i++) {
                QualifiedAttribute attribute = (QualifiedAttribute) (Attributes[i]);
                if (prefix.Length <= 0 || attribute.GetPrefix().Equals(prefix)) {
                    if (attribute.GetLocalName().Equals(name) && attribute.GetValue().Equals(value)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the parent before linking; with no children the node becomes both first and last
        /// child.
        /// </summary>
        public void AppendChild(ElementNode child) {
            child._parent = this;
            InsertAfter(_lastChild, child);
        }

        /// <summary>
        /// Increments the count first, because the front-insertion path returns early. A null
        /// previous or an empty list inserts at the front. Otherwise the child is spliced in after
        /// previous and becomes the last child when previous was last.
        /// </summary>
        private void InsertAfter(ElementNode previous, ElementNode child) {
            _childCount++;

            if (_firstChild == null || _lastChild == null || previous == null) {
                InsertFirst(child);
                return;
            }

            ElementNode next = previous._next;
            previous._next = child;
            child._previous = previous;
            child._next = next;
            if (next == null) {
                _lastChild = child;
            } else {
                next._previous = child;
            }

            ChildCache = null;
        }

        /// <summary>
        /// On an empty list the child becomes first and last with both links cleared; otherwise it
        /// is linked in ahead of the old first child.
        /// </summary>
        private void InsertFirst(ElementNode child) {
            if (_firstChild == null) {
                _firstChild = _lastChild = child;
                child._previous = child._next = null;
            }
            else {
                child._next = _firstChild;
                _firstChild._previous = child;
                _firstChild = child;
            }

            ChildCache = null;
        }

        public void RemoveSelected(string path) {
            ElementNode node = SelectNode(path);
            if (node != null) {
                RemoveChild(node);
            }
        }

        /// <summary>
        /// Nodes that belong to another parent are ignored and leave the count unchanged. The
        /// removed node's neighbours are joined, and first or last child moves when the node sat at
        /// an end.
        /// </summary>
        public void RemoveChild(ElementNode child) {
            if (child._parent != this) {
                return;
            }

            _childCount--;

            ElementNode previous = child._previous;
            ElementNode next = child._next;

            if (previous == null) _firstChild = next;
            else previous._next = next;

            if (next == null) _lastChild = previous;
            else next._previous = previous;

            ChildCache = null;
        }

        public void RemoveChildAt(int index) {
            ElementNode child = GetChildAt(index);
            if (child != null) {
                RemoveChild(child);
            }

            ChildCache = null;
        }

        public ElementNode FindChild(string name) {
            for (ElementNode child = _firstChild; child != null; child = child._next) {
                if (child.MatchesElementName(name)) {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Zero-based walk. With children A, B, C: index 1 gives B, an index of 3 or more gives
        /// null, and zero or a negative index gives A (or null when there are no children).
        /// </summary>
        public ElementNode GetChildAt(int index) {
            ElementNode child = _firstChild;
            while (index-- > 0 && child != null) {
                child = child._next;
            }

            return child;
        }

        /// <summary>
        /// Links the new child after the child found at index, or at the front when that lookup
        /// gives null. With A, B, C, index 1 gives A, B, new, C, and index 5 gives new, A, B, C.
        /// </summary>
        public void InsertBefore(ElementNode child, int index) {
            ElementNode previous = GetChildAt(index);
            child._parent = this;
            InsertAfter(previous, child);
        }

        public void InsertChildAt(ElementNode child, int index) {
            InsertBefore(child, index);
        }

        /// <summary>
        /// Clears each child's parent link before dropping the list, so detached children no longer
        /// report this node as parent.
        /// </summary>
        public void RemoveAllChildren() {
            for (ElementNode child = _firstChild; child != null; child = child._next) {
                child._parent = null;
            }

            _firstChild = null;
            _lastChild = null;
            ChildCache = null;
            _childCount = 0;
        }

        public string GetText() {
            return Text.ToString();
        }

        public void SetText(string text) {
            Text = text;
        }

        /// <summary>
        /// MemberwiseClone copies fields only, so the clone shares the name, the attribute and
        /// namespace lists, and the child and sibling links. Both copies give up ownership of the
        /// shared name, so each one copies it before its first name change.
        /// </summary>
        public override object Clone() {
            ElementNode clone = (ElementNode) MemberwiseClone();
            clone._ownsName = false;
            _ownsName = false;
            return clone;
        }
    }
}
