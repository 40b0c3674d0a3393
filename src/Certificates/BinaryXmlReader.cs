/*
 * Rebuilds an XmlParser's DOM from the binary layout BinaryXmlWriter produces: a two-byte
 * signature, then the root element written depth-first. LoadFromStream checks the signature and
 * resets the parser with DOM building on. ReadElement then recurses through the tree, taking
 * names, text and attributes from length-prefixed strings and counts from four-byte integers read
 * by ReadInt. Every element created here is handed the same _namespaces list, and CreateName adds
 * each distinct prefix and URI pair to it. Any failure while opening or loading comes out as a
 * QuicException wrapping the original exception.
 */
using System;
using System.IO;

namespace Certificates {
    internal class BinaryXmlReader {
        internal const int IntByteCount = 4;

        /// <summary>
        /// Every ReadInt call reuses this buffer and overwrites it, so reading a count does not
        /// allocate.
        /// </summary>
        private readonly byte[] _intBuffer = new byte[IntByteCount];

        /// <summary>
        /// All elements built by this reader share this list, and it is kept across loads on the
        /// same instance, so it gathers every prefix and URI pair seen so far.
        /// </summary>
        private readonly FileSystem.ObjectList _namespaces = new FileSystem.ObjectList();

        public void Load(XmlParser parser, string path) {
            FileSystem.ByteStream stream = null;
            try {
                // An open failure is wrapped at once. A stream that did open is closed by
                // LoadFromStream, because closeStream is passed as true.
                stream = FileSystem.ByteStream.FromHandle(FileSystem.FileHandle.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            catch (Exception ex) {
                throw new QuicException(ex);
            }

            LoadFromStream(parser, stream, true);
        }

        public void LoadFromStream(XmlParser parser, FileSystem.ByteStream stream, bool closeStream) {
            try {
                // The signature is checked before the parser is reset, so a file with the wrong
                // header leaves the parser's current tree in place.
                CheckSignature(stream);

                parser.ResetParser();
                parser.SetBuildDom(true);
                // ReadElement returns the whole tree, so the root is set only after every
                // descendant has been read.
                parser.SetRootNode(ReadElement(stream, parser, null));
            }
            catch (Exception ex) {
                // The signature's QuicException with code 204, and the EndOfStreamException or
                // InvalidDataException from the read helpers, all arrive here and are wrapped once
                // more.
                throw new QuicException(ex);
            }
            finally {
                // Close errors are swallowed so they cannot replace an exception already thrown
                // from the try block.
                if (closeStream && stream != null) {
                    try {
                        stream.Close();
                    }
                    catch (IOException) {
                    }
                }
            }
        }

        //---Private methods---
        private void CheckSignature(FileSystem.ByteStream stream) {
            var signature = new byte[2];
            // A short read counts as a bad signature, the same as wrong byte values.
            bool valid = stream.Read(signature, 0, signature.Length) == signature.Length;
            if (valid) {
                valid = signature[0] == BinaryXmlWriter.SignatureFirstByte && signature[1] == BinaryXmlWriter.SignatureSecondByte;
            }
            if (!valid) {
                throw new QuicException(204, "Invalid signature found in file");
            }
        }

        /// <summary>
        /// Reads the fields in the writer's order: qualified name, namespace URI, text, attributes,
        /// then a child count followed by that many children. Each child is read recursively, so
        /// the recursion goes as deep as the nesting in the file.
        /// </summary>
        private ElementNode ReadElement(FileSystem.ByteStream stream, XmlParser parser, ElementNode parent) {
            string qualifiedName = ReadString(stream);
            string namespaceUri = ReadString(stream);

            RouteEntry name = CreateName(parser, qualifiedName, namespaceUri);

            string text = ReadString(stream);

            FileSystem.ObjectList attributes = ReadAttributes(stream, parser);
            // Node kind and level are stored as zero, and the element shares the reader's
            // namespace list instead of getting its own.
            var element = new ElementNode(parent, name, attributes, _namespaces, 0, 0);
            element.Text += text;

            // The child count is not range-checked here; zero or a negative value leaves the
            // element without children.
            for (int childCount = ReadInt(stream), i = 0; i < childCount; i++) {
                ElementNode child = ReadElement(stream, parser, element);
                element.AppendChild(child);
            }

            return element;
        }

        private FileSystem.ObjectList ReadAttributes(FileSystem.ByteStream stream, XmlParser parser) {
            int count = ReadInt(stream);
            // A negative count is rejected, while zero gives an empty attribute list.
            if (count < 0) {
                throw new InvalidDataException("Invalid attribute count found in file");
            }
            var attributes = new FileSystem.ObjectList();
            for (int i = 0; i < count; i++) {
                attributes.Add(ReadAttribute(stream, parser));
            }
            return attributes;
        }

        private QualifiedAttribute ReadAttribute(FileSystem.ByteStream stream, XmlParser parser) {
            string qualifiedName = ReadString(stream);
            string namespaceUri = ReadString(stream);
            RouteEntry name = CreateName(parser, qualifiedName, namespaceUri);

            string value = ReadString(stream);

            // Name, BasePath and Scope are the RouteEntry members that ElementNode reads as local
            // name, namespace URI and prefix, which matches the order of QualifiedAttribute's
            // constructor.
            return new QualifiedAttribute(name.Name, name.BasePath, name.Scope, value);
        }

        /// <summary>
        /// A length prefix of zero gives an empty string without touching the stream. Otherwise
        /// bytes are gathered in chunks of at most 8192: a length of 20000 asks for 8192, then
        /// 8192, then 3616 bytes. The gathered bytes are decoded by StringUtil.FromBytes.
        /// </summary>
        private string ReadString(FileSystem.ByteStream stream) {
            int length = ReadInt(stream);

            if (length == 0) {
                return "";
            }
            if (length < 0) {
                throw new InvalidDataException("Invalid string length found in file");
            }
            
            var collected = new MemoryStream();
            var chunk = new byte[Math.Min(length, 8192)];
            int remaining = length;
            while (remaining > 0) {
                int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                // End of stream stops the loop without an error, so a truncated string decodes
                // only the bytes that arrived.
                if (read <= 0) {
                    break;
                }
                collected.Write(chunk, 0, read);
                remaining -= read;
            }
            var bytes = collected.ToArray();
            
            return StringUtil.FromBytes(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Splits only at a first colon past position zero. 'ds:Signature' gives prefix 'ds' and
        /// local name 'Signature'. 'Signature' or ':x' keep an empty prefix and use the whole text
        /// as the local name.
        /// </summary>
        private RouteEntry CreateName(XmlParser parser, string qualifiedName, string namespaceUri) {
            string localName = qualifiedName;
            int colon = qualifiedName.IndexOf(':');
            string prefix = "";
            if (colon > 0) {
                prefix = StringUtil.Substring(qualifiedName, 0, colon);
                localName = StringUtil.SubstringFrom(qualifiedName, colon + 1);
            }

            RegisterNamespace(prefix, namespaceUri);
            return new RouteEntry(prefix, localName, namespaceUri, qualifiedName);
        }

        /// <summary>
        /// A linear scan that adds the pair only when no entry has both the same prefix and the
        /// same URI. The empty prefix and URI pair is registered like any other.
        /// </summary>
        private void RegisterNamespace(string prefix, string namespaceUri) {
            for (int i = 0; i < _namespaces.Count; i++) {
                var declaration = (NamespaceDeclaration) (_namespaces[i]);

                if (prefix.Equals(declaration.GetPrefix()) && namespaceUri.Equals(declaration.GetNamespaceUri())) {
                    return;
                }
            }

            _namespaces.Add(new NamespaceDeclaration(namespaceUri, prefix));
        }

        /// <summary>
        /// Loops until all IntByteCount bytes are present, because Read may return fewer than
        /// asked. A zero or negative read means the stream ended inside an integer and raises
        /// EndOfStreamException. Byte order is set by StringUtil.BytesToInt and must agree with the
        /// writer's StringUtil.IntToBytes.
        /// </summary>
        private int ReadInt(FileSystem.ByteStream stream) {
            int offset = 0;
            while (offset < IntByteCount) {
                int read = stream.Read(_intBuffer, offset, IntByteCount - offset);
                if (read <= 0) {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return StringUtil.BytesToInt(_intBuffer, 0, IntByteCount);
        }
    }
}
