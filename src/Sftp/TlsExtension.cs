/*
 * Holds one hello extension as a type code and raw data, lists the registered TLS extension type
 * numbers as constants, and decodes the supported_versions and ALPN data formats.
 */
namespace Sftp {
	// TlsExtension
	//   This class models a TLS hello message extension.
	internal class TlsExtension {
		public const int ServerName = 0;
		public const int MaxFragmentLength = 1;
		public const int SupportedGroups = 10;
		public const int EcPointFormats = 11;
		public const int SignatureAlgorithms = 13;
		public const int UseSrtp = 14;
		public const int Heartbeat = 15;
		public const int ApplicationLayerProtocol = 16;
		public const int ClientCertificateType = 19;
		public const int ServerCertificateType = 20;
		public const int ExtendedMasterSecret = 23;
		public const int SessionTicket = 35;
		public const int PreSharedKey = 41;
		public const int EarlyData = 42;
		public const int SupportedVersions = 43;
		public const int Cookie = 44;
		public const int PskKeyExchangeModes = 45;
		public const int CertificateAuthorities = 47;
		public const int OidFilters = 48;
		public const int PostHandshakeAuth = 49;
		public const int SignatureAlgorithmsCert = 50;
		public const int KeyShare = 51;
		public const int RenegotiationInfo = 65281;
		public const int QuicTransportParameters = 57;
		public int ExtensionType;
		public byte[] Data = ConnectionDefaults.EmptyBytes;
		/// <summary>
		/// Only SupportedVersions has a name; other types show their number, for example type 16
		/// gives "Unknown(16)".
		/// </summary>
		public string ExtensionName() {
			int type = ExtensionType;
			if (type == SupportedVersions) {
				return "SupportedVersions";
			} else {
				return "Unknown(" + ExtensionType + ")";
			}
		}
		public int[] GetVersions() {
			if (ExtensionType == SupportedVersions) {
				DataBuffer buffer = new DataBuffer(Data);
				// Client form: a one-byte length in bytes, then two-byte versions, so a length of
				// 4 yields two versions; the mask turns values read as negative back into 0 to
				// 65535.
				int[] versions = new int[buffer.ReadUInt8() / 2];
				for (int i = 0; i < versions.Length; i++) {
					versions[i] = (buffer.ReadInt16()) & 0xffff;
				}
				return versions;
			} else {
				return new int[0];
			}
		}
		public int SelectedVersion() {
			if (ExtensionType == SupportedVersions) {
				// Server form: exactly two bytes holding the selected version; for example, 03 04
				// gives 0x304.
				return ((Data[0] & 0xff) << 8) | (Data[1]);
			} else {
				return 0;
			}
		}
		public string GetProtocolNames() {
			if (ExtensionType == ApplicationLayerProtocol) {
				string names = "";
				DataBuffer buffer = new DataBuffer(Data);
				// ALPN data is a two-byte list length followed by names with one-byte length
				// prefixes, each costing its length plus 1; for example, "h2" and "http/1.1" give
				// a list length of 12 and the result "h2,http/1.1".
				int remaining = buffer.ReadUInt16();
				while (remaining > 0) {
					int length = buffer.ReadUInt8();
					if (names.Length > 0) {
						names += ",";
					}
					names += ByteUtil.BytesToString(buffer.ReadBytes(length));
					remaining = remaining - length - 1;
				}
				return names;
			} else {
				return "";
			}
		}
	}
}
