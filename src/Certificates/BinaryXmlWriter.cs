/*
 * Serialises an XmlParser's root element into the binary layout that BinaryXmlReader reads back.
 * The file holds a two-byte signature, then each element depth-first: name, namespace URI and text
 * strings, an attribute count with each attribute's qualified name, URI and value, and a child
 * count followed by the children. Strings are an integer length followed by StringUtil.ToBytes
 * output, and integers come from StringUtil.IntToBytes.
 */
using System;
using System.IO;

namespace Certificates {
    internal class BinaryXmlWriter {
        /// <summary>
        /// BinaryXmlReader.CheckSignature compares both bytes, so changing either one makes
        /// existing files unreadable.
        /// </summary>
        public const byte SignatureFirstByte = 7;
        public const byte SignatureSecondByte = 2;

        public void Save(XmlParser parser, string path) {
            FileSystem.ByteStream stream = null;
            try {
                // FileMode.Create replaces any existing file at the path.
                stream = FileSystem.ByteStream.FromHandle(FileSystem.FileHandle.OpenFile(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
                WriteSignature(stream);
                ElementNode root = parser.rootNode;
                WriteElement(stream, root);
            }
            catch (Exception ex) {
                // Every failure, including failing to open the file, is rethrown as a
                // QuicException wrapping the original. Close errors in finally are ignored so they
                // cannot hide it.
                throw new QuicException(ex);
            }
            finally {
                if (stream != null) {
                    try {
                        stream.Close();
                    }
                    catch (IOException) {
                    }
                }
            }
        }

        public void SaveToStream(XmlParser parser, FileSystem.ByteStream stream) {
        }

        //---Private methods---
        private void WriteSignature(FileSystem.ByteStream stream) {
            var signature = new byte[]{SignatureFirstByte, SignatureSecondByte};
            stream.Write(signature, 0, signature.Length);
        }

        private void WriteElement(FileSystem.ByteStream stream, ElementNode element) {
            WriteString(stream, element.GetName());
            WriteString(stream, element.GetNamespaceUri());
            WriteString(stream, element.Text.ToString());

            WriteInt(stream, element.Attributes.Count);
            for (int i = 0; i < element.Attributes.Count; i++) {
                QualifiedAttribute attribute = (QualifiedAttribute) (element.Attributes[i]);
                WriteAttribute(stream, attribute);
            }

            // The count comes from the stored child counter, while the loop walks the sibling
            // links. The reader trusts the count, so the two must agree.
            WriteInt(stream, element.GetChildElementCount());
            for (ElementNode child = element.GetFirstChild(); child != null; child = child.GetNextSibling()) {
                WriteElement(stream, child);
            }
        }

        private void WriteAttribute(FileSystem.ByteStream stream, QualifiedAttribute attribute) {
            string prefix = attribute.GetPrefix();
            // A non-empty prefix is rejoined as 'prefix:local', which the reader's CreateName
            // splits again at the first colon.
            if (prefix != null && prefix.Length > 0) {
                WriteString(stream, prefix + ":" + attribute.GetLocalName());
            }
            else {
                WriteString(stream, attribute.GetLocalName());
            }
            WriteString(stream, attribute.GetNamespaceUri());
            WriteString(stream, attribute.GetValue());
        }

        private void WriteString(FileSystem.ByteStream stream, string value) {
            // Null and empty are both written as a zero length, so both read back as an empty
            // string.
            if (value == null || value.Length == 0) {
                WriteInt(stream, 0);
            }
            else {
                WriteInt(stream, value.Length);
                var bytes = StringUtil.ToBytes(value);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private void WriteInt(FileSystem.ByteStream stream, int value) {
            var bytes = StringUtil.IntToBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
