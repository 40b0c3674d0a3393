/*
 * Reads and writes a server hello body with the same field layout as ClientHello, except that it
 * carries a single cipher suite and a single compression method. Parse and Encode use the same
 * field order. The accessor methods derive readable values and look up extensions through
 * ClientHello.FindExtension.
 */
using System;

namespace Certificates
{
    // ServHello
    internal class ServerHello
    {
        public int Version;                                                  // Version
        public byte[] ServerRandom = ConfigurableProvider.EmptyBytes;        // Random
        public byte[] SessionId = ConfigurableProvider.EmptyBytes;           // SessionID
        public int CipherSuiteCode;                                          // CipherAlgorithm
        public byte CompressionMethod;                                       // CompressAlgorithm
        public FileSystem.ObjectList Extensions = new FileSystem.ObjectList();    // Extensions

        /// <summary>
        /// Reads from position[0] and advances it by the bytes consumed. The extension block is
        /// read only when two bytes remain, and each extension costs 4 header bytes plus its data.
        /// </summary>
        public void Parse(byte[] data, int[] position)
        {
            int offset = position[0];
            ByteBuffer3 buffer = new ByteBuffer3(data, offset, data.Length - offset);

            Version = buffer.ReadUInt16();
            ServerRandom = buffer.ReadBytes(32);
            SessionId = buffer.ReadBytes(buffer.ReadByte());
            CipherSuiteCode = buffer.ReadUInt16();
            CompressionMethod = buffer.ReadByte();

            if (buffer.GetRemaining() >= 2)
            {
                int remaining = buffer.ReadUInt16();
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
        /// A null or empty SessionId is written as one zero byte, and the extension length is
        /// always written, as zero when there are no extensions.
        /// </summary>
        public byte[] Encode()
        {
            ByteBuffer3 buffer = new ByteBuffer3();
            buffer.WriteUInt16(Version);
            buffer.AppendBytes(ServerRandom);
            if (SessionId != null && SessionId.Length > 0)
            {
                buffer.WriteByteValue(SessionId.Length);
                buffer.AppendBytes(SessionId);
            }
            else
            {
                buffer.WriteByteValue(0);
            }
            buffer.WriteUInt16(CipherSuiteCode);
            buffer.WriteByte(CompressionMethod);

            // Extensions are encoded into their own buffer first so their total length can be
            // written ahead of them.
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
        /// When the type 43 extension is present, its value overrides the Version field.
        /// </summary>
        public int GetNegotiatedVersion()
        {
            HelloExtension versionExtension = ClientHello.FindExtension(Extensions, 43);
            if (versionExtension != null)
            {
                return versionExtension.GetVersion();
            }
            return Version;
        }

        /// <summary>
        /// Known codes map to fixed names; any other value is shown in decimal, so 5 gives "Unknown
        /// (5)".
        /// </summary>
        public string GetVersionName()
        {
            int version = GetNegotiatedVersion();

            switch (version)
            {
                case 0x0304:
                    return "TLS1.3";

                case 0x303:
                    return "TLS1.2";

                case 0x302:
                    return "TLS1.1";

                case 0x301:
                    return "TLS1.0";

                case 0x300:
                    return "SSL3.0";
            }

            return "Unknown (" + GetNegotiatedVersion().ToString() + ")";
        }

        public string GetCipherSuiteName()
        {
            return CipherSuite.GetName(CipherSuiteCode);
        }

        /// <summary>
        /// Returns the text of the type 16 extension, or an empty string when that extension is
        /// absent.
        /// </summary>
        public string GetServerName()
        {
            HelloExtension nameExtension = ClientHello.FindExtension(Extensions, 16);
            if (nameExtension != null)
            {
                return nameExtension.GetText();
            }

            return "";
        }
    }
}
