/*
 * Reads and writes a client hello body as a run of length-prefixed fields, keeping each field in a
 * public member so it can be inspected or changed between Parse and Encode. Parse fills the
 * members from a byte array and moves a shared cursor past them. Encode writes the same members
 * back in the same order. FindExtension is static and is also used by ServerHello, and
 * GetSupportedVersions lets the type 43 extension take priority over the Version field.
 */
using System;

namespace Certificates
{
    // HelloReq
    internal class ClientHello
    {
        public int Version;        // ClientVersion
        public byte[] ClientRandom = ConfigurableProvider.EmptyBytes;	// Random
        public byte[] SessionId = ConfigurableProvider.EmptyBytes;	// SessionID
        public int[] CipherSuites = new int[0];	// CipherSuites
        public byte[] CompressionMethods = new byte[0];	// CompressionMethods
        public FileSystem.ObjectList Extensions = new FileSystem.ObjectList();	// Extensions

        /// <summary>
        /// position is a one-element array used as an in/out cursor: reading starts at position[0],
        /// and on return it has moved past every byte consumed, so the caller can parse the next
        /// structure from the same array.
        /// </summary>
        public void Parse(byte[] data, int[] position)
        {
            int offset = position[0];
            ByteBuffer3 buffer = new ByteBuffer3(data, offset, data.Length - offset);

            // Version
            Version = buffer.ReadUInt16();

            // Random
            ClientRandom = buffer.ReadBytes(32);

            // SessionID
            SessionId = buffer.ReadBytes(buffer.ReadByte());

            // CipherSuites
            CipherSuites = new int[buffer.ReadUInt16() / 2];
            // The list length is counted in bytes and each suite takes two, so a length of 6 gives
            // three suites for this loop to read.
            for (int i = 0; i < CipherSuites.Length; i++)
            {
                CipherSuites[i] = buffer.ReadUInt16();
            }

            // CompressionMethods
            CompressionMethods = new byte[buffer.ReadByte()];
            for (int i = 0; i < CompressionMethods.Length; i++)
            {
                CompressionMethods[i] = buffer.ReadByte();
            }
            // The extension block is optional: it is read only when at least its two-byte length
            // remains, otherwise Extensions stays empty.
            if (buffer.GetRemaining() >= 2)
            {
                int remaining = buffer.ReadUInt16();	// Extensions length
                // Each extension costs 4 header bytes plus its data, so a 9-byte block holding one
                // extension with 5 data bytes takes remaining from 9 to 0 and ends the loop.
                while (remaining > 0)
                {
                    HelloExtension extension = new HelloExtension();
                    extension.Type = buffer.ReadUInt16();
                    extension.Data = buffer.ReadBytes(buffer.ReadUInt16());
                    Extensions.Add(extension);
                    // From RFC: 2 bytes for attribute id, 2 bytes for the length of the value
                    remaining -= 2 + 2 + extension.Data.Length;
                }
            }

            // Advance offset to end of structure:
            position[0] += buffer.GetPosition();
        }

        /// <summary>
        /// Writes the fields in the order Parse reads them; a null or empty SessionId becomes a
        /// single zero length byte.
        /// </summary>
        public byte[] Encode()
        {
            ByteBuffer3 buffer = new ByteBuffer3();
            buffer.WriteUInt16(Version);
            buffer.AppendBytes(ClientRandom);
            if (SessionId != null && SessionId.Length > 0)
            {
                buffer.WriteByteValue(SessionId.Length);
                buffer.AppendBytes(SessionId);
            }
            else
            {
                buffer.WriteByteValue(0);
            }
            buffer.WriteUInt16(CipherSuites.Length * 2);
            for (int i = 0; i < CipherSuites.Length; i++)
            {
                buffer.WriteUInt16(CipherSuites[i]);
            }
            buffer.WriteByteValue(CompressionMethods.Length);
            for (int i = 0; i < CompressionMethods.Length; i++)
            {
                buffer.WriteByte(CompressionMethods[i]);
            }
            // Extensions are encoded into their own buffer first so their total length is known
            // before it is written as the two-byte prefix; with no extensions that prefix is still
            // written, as zero.
            ByteBuffer3 buffer2 = new ByteBuffer3();
            for (int i = 0; i < Extensions.Count; i++)
            {
                HelloExtension attr = (HelloExtension)Extensions[i];
                buffer2.WriteUInt16(attr.Type);
                buffer2.WriteUInt16(attr.Data.Length);
                if (attr.Data.Length > 0)
                {
                    buffer2.AppendBytes(attr.Data);
                }
            }
            buffer.WriteUInt16(buffer2.GetLength());
            if (buffer2.GetLength() > 0)
            {
                buffer.AppendBytes(buffer2.ToArray());
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// Returns the first extension whose Type matches, or null when none does; later entries of
        /// the same type are never reached.
        /// </summary>
        public static HelloExtension FindExtension(FileSystem.ObjectList extensions, int type)
        {
            for (int i = 0; i < extensions.Count; i++)
            {
                HelloExtension extension = (HelloExtension)extensions[i];
                if (extension.Type == type)
                {
                    return extension;
                }
            }
            return null;
        }

        /// <summary>
        /// When the type 43 extension is present it decides the result, whatever Version holds.
        /// Otherwise the list comes from Version, newest first: 770 gives {770, 769, 768}, anything
        /// at or above 771 gives four values, and anything below 768 gives an empty array.
        /// </summary>
        public int[] GetSupportedVersions()
        {
            HelloExtension versions = ClientHello.FindExtension(Extensions, 43);
            if (versions != null)
            {
                return versions.GetVersionList();
            }
            else if (Version >= 771)
            {
                return new int[] { 771, 770, 769, 768 };
            }
            else if (Version == 770)
            {
                return new int[] { 770, 769, 768 };
            }
            else if (Version == 769)
            {
                return new int[] { 769, 768 };
            }
            else if (Version == 768)
            {
                return new int[] { 768 };
            }
            return new int[0];
        }
    }
}
