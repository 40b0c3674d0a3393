/*
 * Decodes a SEQUENCE of UTF-8 strings into an internal list and can join their text with a chosen
 * delimiter. Every element inside the content is read as a UTF-8 string until no data remains, so
 * an element of another type is still decoded as UTF-8.
 */
using System.Text;
using FileSystem;

namespace Certificates {
    internal class KeyIdentifierList : Asn1Element {
        private Asn1Io.ChunkList items = new Asn1Io.ChunkList();

        public KeyIdentifierList() {
            Tag = 48;
        }

        protected internal override int DecodeContent(byte[] data, int offset) {
            while (HasMoreData(data, offset)) {
                Asn1Utf8String utf8String = new Asn1Utf8String();
                offset = utf8String.Decode(data, offset);
                items.Add(utf8String);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }

        public string JoinAsString(string delimiter) {
            if (items.Count == 0) {
                return "";
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < items.Count; i++) {
                // The delimiter is added only once some text exists, so a leading empty item adds
                // none. Items "" and "y" give "y", while "x" and "y" with ", " give "x, y".
                if (stringBuilder.Length > 0) {
                    stringBuilder.Append(delimiter);
                }
                Asn1Utf8String utf8String = (Asn1Utf8String)items[i];
                stringBuilder.Append(ByteArrayHelper.Utf8ToString(utf8String.Content));
            }
            return stringBuilder.ToString();
        }
    }
}
