/*
 * Parses and rebuilds a simple tag of the form name key="value" and so on. It keeps the tag name
 * and two parallel lists of attribute names and values that share indexes.
 */
using System;

namespace Certificates {
    internal class TagWithAttributes {
        private string _tagName = "";
        private FileSystem.ObjectList _names = new FileSystem.ObjectList();
        private FileSystem.ObjectList _values = new FileSystem.ObjectList();

        public TagWithAttributes() {
        }

        /// <summary>
        /// The text '-' is accepted and changes nothing. Otherwise the text is split on single
        /// spaces, so a quoted value containing a space fails. Each part needs an '=' that is
        /// neither first nor last, and a value of at least one character in double quotes: 'b
        /// x="1"' gives tag 'b', name 'x' and value '1'. Pairs parsed before a failing part stay in
        /// the lists, and repeated calls append to them.
        /// </summary>
        public bool ParseTag(string text) {
            if ("-".Equals(text)) {
                return true;
            }

            var separators = new[]{' '};
            string[] parts = text.Split(separators);
            _tagName = parts[0];

            for (int i = 1; i < parts.Length; i++) {
                int equals = parts[i].IndexOf("=", StringComparison.Ordinal);
                if (equals <= 0 || equals >= parts[i].Length - 1) {
                    return false;
                }
                string name = StringUtil.Substring(parts[i], 0, equals);
                string quoted = StringUtil.SubstringFrom(parts[i], equals + 1);
                int length = quoted.Length;
                if (length <= 2 || quoted[0] != '"' || quoted[length - 1] != '"') {
                    return false;
                }
                _names.Add(name);
                _values.Add(StringUtil.Substring(quoted, 1, length - 1));
            }

            return true;
        }

        /// <summary>
        /// Wraps the tag in square brackets: tag 'b' with x set to 1 gives [b x="1"].
        /// </summary>
        public string FormatTag() {
            string result = "[" + _tagName;
            for (int i = 0; i < _names.Count; i++) {
                result += " " + _names[i] + "=\"" + _values[i] + "\"";
            }

            result += "]";
            return result;
        }

        public string GetAttributeName(int index) {
            return (string) (_names[index]);
        }

        public void SetAttributeName(string name, int index) {
            _names.SetElementAt(name, index);
        }

        public string GetAttributeValue(int index) {
            return (string) (_values[index]);
        }

        public void SetAttributeValue(string value, int index) {
            _values.SetElementAt(value, index);
        }

        public string GetTagName() {
            return _tagName;
        }

        public void SetTagName(string tagName) {
            _tagName = tagName;
        }

        public int GetAttributeCount() {
            return _names.Count;
        }

        /// <summary>
        /// Removes from both lists at the same index, so names and values stay paired.
        /// </summary>
        public void RemoveAttribute(int index) {
            _names.RemoveElementAt(index);
            _values.RemoveElementAt(index);
        }
    }
}
