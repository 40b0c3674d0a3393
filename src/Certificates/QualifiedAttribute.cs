/*
 * Stores an attribute's local name, namespace URI, prefix and value as plain fields, compares
 * attributes by name, and renders one as name=value text. The binary reader builds these, and
 * ElementNode's attribute lookups read them.
 */
using System;

namespace Certificates {
    internal class QualifiedAttribute : CloneableObject {
        internal string LocalName;
        internal string NamespaceUri;
        internal string Prefix;
        internal string Value;

        /// <summary>
        /// Argument order is local name, URI, prefix, value.
        /// </summary>
        public QualifiedAttribute(string localName, string namespaceUri, string prefix, string value) {
            LocalName = localName;
            NamespaceUri = namespaceUri;
            Prefix = prefix;
            Value = value;
        }

        public QualifiedAttribute() {
            LocalName = "";
            NamespaceUri = "";
            Prefix = "";
            Value = "";
        }

        public string GetLocalName() {
            return LocalName;
        }

        public void SetLocalName(string localName) {
            LocalName = localName;
        }

        public string GetNamespaceUri() {
            return NamespaceUri;
        }

        public void SetNamespaceUri(string namespaceUri) {
            NamespaceUri = namespaceUri;
        }

        public string GetPrefix() {
            return Prefix;
        }

        public string GetValue() {
            return Value;
        }

        public void SetValue(string value) {
            Value = value;
        }

        /// <summary>
        /// A name with a colon after its first character must equal 'prefix:local'. Any other name
        /// is compared with the local name alone, so 'id' also matches an attribute written 'x:id'.
        /// </summary>
        public bool MatchesName(string name) {
            if (name.IndexOf(":", StringComparison.Ordinal) > 0) {
                return name.Equals(Prefix + ":" + LocalName);
            }
            return name.Equals(LocalName);
        }

        /// <summary>
        /// Two attributes are equal when namespace URI and local name match; prefix and value are
        /// ignored.
        /// </summary>
        public override bool IsEqualTo(object other) {
            if (other is string s) {
                return MatchesName(s);
            }
            if (other is QualifiedAttribute) {
                QualifiedAttribute attribute = (QualifiedAttribute) (other);
                return NamespaceUri.Equals(attribute.NamespaceUri) && LocalName.Equals(attribute.LocalName);
            }
            return base.IsEqualTo(other);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        public override string ToString() {
            FileSystem.CharAccumulator builder = new ();
            if (Prefix.Length > 0) {
                builder.Append(Prefix + ":");
            }
            // Switches to single quotes when the value holds a double quote after its first
            // character: the value a"b renders as id='a"b'.
            char quote = Value.IndexOf("\"", StringComparison.Ordinal) > 0 ? '\'' : '"';
            builder.Append(LocalName + "=" + quote + Value + quote);
            return builder.GetResult();
        }

        public override object Clone() {
            return MemberwiseClone();
        }
    }
}
