/*
 * Models the bodies of the TLS ClientHello and ServerHello handshake messages: Parse reads the
 * fields in wire order from a byte array at a cursor, and ToBytes writes them back in the same
 * order. Extensions are kept as raw type and data pairs; FindExtension locates one by type, and
 * the version and ALPN helpers decode the matching extension or fall back to the legacy version
 * field.
 */
using System;
using System.Windows.Forms;
using Collections;

namespace Sftp {
	// TlsClientHello
	//   This class models a TLS client hello message.
	internal class ClientHello {
		public int ProtocolVersion;
		public byte[] Random = ConnectionDefaults.EmptyBytes;
		public byte[] SessionId = ConnectionDefaults.EmptyBytes;
		public int[] CipherSuites = new int[0];
		public byte[] CompressionMethods = new byte[0];
		public Collections.ObjectList Extensions = new Collections.ObjectList();
		/// <summary>
		/// offset is a one-element array used as an in/out cursor: parsing starts at offset[0], and
		/// on return it has been advanced by the bytes consumed, so the caller can continue after
		/// the message.
		/// </summary>
		public void Parse(byte[] data, int[] offset) {
			DataBuffer buffer = new DataBuffer(data, offset[0], (data.Length - offset[0]));
			ProtocolVersion = buffer.ReadUInt16();
			Random = buffer.ReadBytes(32);
			SessionId = buffer.ReadBytes(buffer.ReadUInt8());
			// The length prefix counts bytes and each suite takes two, so a prefix of 6 yields 3
			// suites.
			CipherSuites = new int[(buffer.ReadUInt16() / 2)];
			for (int i = 0; i < CipherSuites.Length; i++) {
				CipherSuites[i] = buffer.ReadUInt16();
			}
			CompressionMethods = new byte[(buffer.ReadUInt8())];
			for (int j = 0; j < CompressionMethods.Length; j++) {
				CompressionMethods[j] = buffer.ReadUInt8();
			}
			// The extension block is optional on the wire and is read only when at least its
			// two-byte length remains.
			if (buffer.GetRemaining() >= 2) {
				int extensionsLength = buffer.ReadUInt16();
				while (extensionsLength > 0) {
					TlsExtension extension = new TlsExtension();
					extension.ExtensionType = buffer.ReadUInt16();
					extension.Data = buffer.ReadBytes(buffer.ReadUInt16());
					Extensions.Add(extension);
					// Each extension uses 4 header bytes plus its data; for example, a block
					// length of 9 holding one extension with 5 data bytes leaves 9-4-5 = 0 and
					// ends the loop.
					extensionsLength = extensionsLength - 2 - 2 - extension.Data.Length;
				}
			}
			offset[0] += buffer.GetPosition();
		}
		public byte[] ToBytes() {
			DataBuffer buffer = new DataBuffer();
			buffer.WriteUInt16(ProtocolVersion);
			buffer.WriteBytes(Random);
			// A null or empty session id is written as a single zero length byte.
			if (SessionId != null && SessionId.Length > 0) {
				buffer.WriteUInt8(SessionId.Length);
				buffer.WriteBytes(SessionId);
			} else {
				buffer.WriteUInt8(0);
			}
			buffer.WriteUInt16((CipherSuites.Length * 2));
			for (int i = 0; i < CipherSuites.Length; i++) {
				buffer.WriteUInt16(CipherSuites[i]);
			}
			buffer.WriteUInt8(CompressionMethods.Length);
			for (int j = 0; j < CompressionMethods.Length; j++) {
				buffer.AppendByte(CompressionMethods[j]);
			}
			DataBuffer extensionBuffer = new DataBuffer();
			for (int k = 0; k < Extensions.Count; k++) {
				TlsExtension extension = (TlsExtension)Extensions[k];
				extensionBuffer.WriteUInt16(extension.ExtensionType);
				extensionBuffer.WriteUInt16(extension.Data.Length);
				if (extension.Data.Length > 0) {
					extensionBuffer.WriteBytes(extension.Data);
				}
			}
			// The extension length is always written, even when zero, so ToBytes output always
			// contains the field that Parse treats as optional.
			buffer.WriteUInt16(extensionBuffer.GetLength());
			if (extensionBuffer.GetLength() > 0) {
				buffer.WriteBytes(extensionBuffer.ToArray());
			}
			return buffer.ToArray();
		}
		public static TlsExtension FindExtension(Collections.ObjectList extensions, int type) {
			for (int i = 0; i < extensions.Count; i++) {
				TlsExtension extension = (TlsExtension)extensions[i];
				if (extension.ExtensionType == type) {
					return extension;
				}
			}
			return null;
		}
		/// <summary>
		/// A supported_versions extension is returned as listed; otherwise the list is derived from
		/// the legacy version, for example 0x302 gives 0x302, 0x301 and 0x300, and anything below
		/// 0x300 gives an empty list.
		/// </summary>
		public int[] GetSupportedVersions() {
			TlsExtension extension = FindExtension(Extensions, TlsExtension.SupportedVersions);
			if (extension != null) {
				return extension.GetVersions();
			}
			if (ProtocolVersion >= 0x303) {
				return new int[] { 0x303, 0x302, 0x301, 0x300 };
			} else if (ProtocolVersion == 0x302) {
				return new int[] { 0x302, 0x301, 0x300 };
			} else if (ProtocolVersion == 0x301) {
				return new int[] { 0x301, 0x300 };
			} else if (ProtocolVersion == 0x300) {
				return new int[] { 0x300 };
			}
			return new int[0];
		}
	}
	// TlsServerHello
	//   This class models a TLS server hello message.
	internal class ServerHello {
		public int Version;
		public byte[] Random = ConnectionDefaults.EmptyBytes;
		public byte[] SessionId = ConnectionDefaults.EmptyBytes;
		public int CipherSuite;
		public byte CompressionMethod;
		public Collections.ObjectList Extensions = new Collections.ObjectList();
		public void Parse(byte[] data, int[] offset) {
			DataBuffer buffer = new DataBuffer(data, offset[0], (data.Length - offset[0]));
			Version = buffer.ReadUInt16();
			Random = buffer.ReadBytes(32);
			SessionId = buffer.ReadBytes(buffer.ReadUInt8());
			CipherSuite = buffer.ReadUInt16();
			CompressionMethod = buffer.ReadUInt8();
			if (buffer.GetRemaining() >= 2) {
				int extensionsLength = buffer.ReadUInt16();
				while (extensionsLength > 0) {
					TlsExtension extension = new TlsExtension();
					extension.ExtensionType = buffer.ReadUInt16();
					extension.Data = buffer.ReadBytes(buffer.ReadUInt16());
					Extensions.Add(extension);
					extensionsLength = extensionsLength - 2 - 2 - extension.Data.Length;
				}
			}
			offset[0] += buffer.GetPosition();
		}
		public byte[] ToBytes() {
			DataBuffer buffer = new DataBuffer();
			buffer.WriteUInt16(Version);
			buffer.WriteBytes(Random);
			if (SessionId != null && SessionId.Length > 0) {
				buffer.WriteUInt8(SessionId.Length);
				buffer.WriteBytes(SessionId);
			} else {
				buffer.WriteUInt8(0);
			}
			buffer.WriteUInt16(CipherSuite);
			buffer.AppendByte(CompressionMethod);
			DataBuffer extensionBuffer = new DataBuffer();
			for (int i = 0; i < Extensions.Count; i++) {
				TlsExtension extension = (TlsExtension)Extensions[i];
				extensionBuffer.WriteUInt16(extension.ExtensionType);
				extensionBuffer.WriteUInt16(extension.Data.Length);
				if (extension.Data.Length > 0) {
					extensionBuffer.WriteBytes(extension.Data);
				}
			}
			buffer.WriteUInt16(extensionBuffer.GetLength());
			if (extensionBuffer.GetLength() > 0) {
				buffer.WriteBytes(extensionBuffer.ToArray());
			}
			return buffer.ToArray();
		}
		/// <summary>
		/// In a server hello, supported_versions carries only the selected version, so it overrides
		/// the legacy Version field; for example, data 03 04 yields 0x304, reported as TLS1.3.
		/// </summary>
		public int GetNegotiatedVersion() {
			TlsExtension extension = ClientHello.FindExtension(Extensions, TlsExtension.SupportedVersions);
			if (extension != null) {
				return extension.SelectedVersion();
			}
			return Version;
		}
		public string GetVersionName() {
			switch (GetNegotiatedVersion()) {
				case 0x304:
					return "TLS1.3";
				case 0x303:
					return "TLS1.2";
				case 0x302:
					return "TLS1.1";
				case 0x301:
					return "TLS1.0";
				case 0x300:
					return "SSL3.0";
				default:
					// Unknown values are shown in decimal; for example, 0x305 gives "Unknown
					// (773)".
					return "Unknown (" + GetNegotiatedVersion() + ")";
			}
		}
		public string GetCipherSuiteName() {
			return global::Cryptography.Internal.CipherSuite.GetName(CipherSuite);
		}
		/// <summary>
		/// Returns the ALPN protocol names joined with commas, or an empty string when the
		/// extension is absent.
		/// </summary>
		public string GetSelectedProtocol() {
			TlsExtension extension = ClientHello.FindExtension(Extensions, TlsExtension.ApplicationLayerProtocol);
			if (extension != null) {
				return extension.GetProtocolNames();
			}
			return "";
		}
	}
}
