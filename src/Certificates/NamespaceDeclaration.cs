/*
 * Holds one namespace binding as a URI and a prefix, plus an implicit flag that stays false until
 * SetImplicit changes it. The binary reader keeps these in its shared namespace list, and
 * ElementNode.LookupNamespaceUri searches them by prefix or URI. ToXmlString renders the binding
 * as an xmlns attribute.
 */
using System;

namespace Certificates {
    internal class NamespaceDeclaration : CloneableObject {
        private string _namespaceUri;
        private string _prefix;
        private bool _implicit;

        /// <summary>
        /// Both the URI and the prefix start empty.
        /// </summary>
        public NamespaceDeclaration() : this("", "") {
        }

        public NamespaceDeclaration(string namespaceUri, string prefix) {
            _namespaceUri = namespaceUri;
            _prefix = prefix;
        }

        public string GetNamespaceUri() {
            return _namespaceUri;
        }

        public string GetPrefix() {
            return _prefix;
        }

        public bool IsImplicit() {
            return _implicit;
        }

        public void SetNamespaceUri(string namespaceUri) {
            _namespaceUri = namespaceUri;
        }

        public void SetPrefix(string prefix) {
            _prefix = prefix;
        }

        public void SetImplicit(bool isImplicit) {
            _implicit = isImplicit;
        }

        /// <summary>
        /// Both string branches end up comparing the text to the namespace URI, because the same
        /// prefix is added to each side. Other objects fall back to the base comparison.
        /// </summary>
        public override bool Equals3(object other) {
            if (other is string s) {
                string text = s;
                if (text.IndexOf(":", StringComparison.Ordinal) > 0) {
                    return (_prefix + ":" + text).Equals(_prefix + ":" + _namespaceUri);
                }

                return text.Equals(_namespaceUri);
            }
            return base.Equals3(other);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        public override string ToXmlString() {
            FileSystem.CharAccumulator builder = new ();
            builder.Append("xmlns");
            // The prefix "xmlns" is written as a bare xmlns= attribute. An empty prefix is
            // written the same way.
            if (_prefix.Length > 0 && !_prefix.Equals("xmlns")) {
                builder.Append(":" + _prefix);
            }
            // A prefix 'ds' with URI 'urn:x' renders as xmlns:ds="urn:x".
            builder.Append("=\"" + _namespaceUri + "\"");
            return builder.GetResult();
        }

        public override object Clone() {
            return MemberwiseClone();
        }

        public bool MatchesUri(string uri) {
            return StringUtil.AreEqual(_namespaceUri, uri);
        }
    }
}
