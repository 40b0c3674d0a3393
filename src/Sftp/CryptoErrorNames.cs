using System;
using System.Text;

namespace Sftp
{
	/// <summary>
	/// Names and constants of the TLS code: chain status codes, the TLS 1.2 PRF labels and the TLS
	/// 1.3 key-schedule labels (RFC 8446 7.1), the HelloRetryRequest and downgrade values (RFC
	/// 8446 4.1.3), alert, named-group and signature-scheme names.
	/// </summary>
	internal static class CryptoErrorNames
	{
		public const uint Success = 0;
		public const uint CertificateExpired = 0x800B0101;
		public const uint UntrustedRoot = 0x800B0109;

		/// <summary>An expected certificate of "*" accepts any certificate.</summary>
		public static readonly byte[] AnyCertificate = Encoding.ASCII.GetBytes("*");

		public static readonly byte[] LabelPrefix = Encoding.ASCII.GetBytes("tls13 ");
		public static readonly byte[] DerivedLabel = Encoding.ASCII.GetBytes("derived");
		public static readonly byte[] ClientHsTrafficLabel = Encoding.ASCII.GetBytes("c hs traffic");
		public static readonly byte[] ServerHsTrafficLabel = Encoding.ASCII.GetBytes("s hs traffic");
		public static readonly byte[] ClientApTrafficLabel = Encoding.ASCII.GetBytes("c ap traffic");
		public static readonly byte[] ServerApTrafficLabel = Encoding.ASCII.GetBytes("s ap traffic");
		public static readonly byte[] ExporterLabel = Encoding.ASCII.GetBytes("exp master");
		public static readonly byte[] ResumptionMasterLabel = Encoding.ASCII.GetBytes("res master");
		public static readonly byte[] ResumptionBinderLabel = Encoding.ASCII.GetBytes("res binder");
		public static readonly byte[] ResumptionLabel = Encoding.ASCII.GetBytes("resumption");
		public static readonly byte[] FinishedLabel = Encoding.ASCII.GetBytes("finished");

		public static readonly byte[] MasterSecretLabel = Encoding.ASCII.GetBytes("master secret");
		public static readonly byte[] ExtendedMasterSecretLabel = Encoding.ASCII.GetBytes("extended master secret");
		public static readonly byte[] KeyExpansionLabel = Encoding.ASCII.GetBytes("key expansion");
		public static readonly byte[] ClientWriteKeyLabel = Encoding.ASCII.GetBytes("client write key");
		public static readonly byte[] ServerWriteKeyLabel = Encoding.ASCII.GetBytes("server write key");
		public static readonly byte[] IvBlockLabel = Encoding.ASCII.GetBytes("IV block");

		/// <summary>The ServerHello random of a HelloRetryRequest: SHA-256 of "HelloRetryRequest".</summary>
		public static readonly byte[] HelloRetryRandom =
		{
			0xCF, 0x21, 0xAD, 0x74, 0xE5, 0x9A, 0x61, 0x11, 0xBE, 0x1D, 0x8C, 0x02, 0x1E, 0x65, 0xB8, 0x91,
			0xC2, 0xA2, 0x11, 0x16, 0x7A, 0xBB, 0x8C, 0x5E, 0x07, 0x9E, 0x09, 0xE2, 0xC8, 0xA8, 0x33, 0x9C
		};

		/// <summary>The last eight bytes of a TLS 1.3 server's random when it negotiates TLS 1.2.</summary>
		public static readonly byte[] Tls12DowngradeMarker = { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x01 };

		/// <summary>The same for TLS 1.1 and below.</summary>
		public static readonly byte[] Tls11DowngradeMarker = { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x00 };

		/// <summary>The bytes of a and b (and c) one after another.</summary>
		public static byte[] Concat(byte[] a, byte[] b)
		{
			return ByteUtil.Concat(a, b);
		}

		public static byte[] Concat(byte[] a, byte[] b, byte[] c)
		{
			return ByteUtil.Concat(ByteUtil.Concat(a, b), c);
		}

		/// <summary>Whether a record header starts with a known content type (20 to 24).</summary>
		public static bool IsContentType(int contentType)
		{
			return contentType >= 20 && contentType <= 24;
		}

		/// <summary>The name of a TLS alert description.</summary>
		public static string AlertName(int description, bool tls13)
		{
			switch (description)
			{
				case 0: return "close_notify";
				case 10: return "unexpected_message";
				case 20: return "bad_record_mac";
				case 21: return "decryption_failed";
				case 22: return "record_overflow";
				case 30: return "decompression_failure";
				case 40: return "handshake_failure";
				case 41: return "no_certificate";
				case 42: return "bad_certificate";
				case 43: return "unsupported_certificate";
				case 44: return "certificate_revoked";
				case 45: return "certificate_expired";
				case 46: return "certificate_unknown";
				case 47: return "illegal_parameter";
				case 48: return "unknown_ca";
				case 49: return "access_denied";
				case 50: return "decode_error";
				case 51: return "decrypt_error";
				case 60: return "export_restriction";
				case 70: return "protocol_version";
				case 71: return "insufficient_security";
				case 80: return "internal_error";
				case 86: return "inappropriate_fallback";
				case 90: return "user_canceled";
				case 100: return "no_renegotiation";
				case 109: return "missing_extension";
				case 110: return "unsupported_extension";
				case 111: return "certificate_unobtainable";
				case 112: return "unrecognized_name";
				case 113: return "bad_certificate_status_response";
				case 114: return "bad_certificate_hash_value";
				case 115: return "unknown_psk_identity";
				case 116: return "certificate_required";
				case 120: return "no_application_protocol";
			}
			return "unknown alert (" + description + ")";
		}

		public static string GetDescription(int description, bool tls13)
		{
			return AlertName(description, tls13);
		}

		private static readonly string[] GroupNames = { "ecdhe_secp256r1", "ecdhe_secp384r1", "ecdhe_secp521r1", "ecdhe_x25519", "ecdhe_x448", "ffdhe_2048", "ffdhe_3072", "ffdhe_4096", "ffdhe_6144", "ffdhe_8192" };
		private static readonly int[] GroupIds = { 23, 24, 25, 29, 30, 256, 257, 258, 259, 260 };

		/// <summary>The named-group id (RFC 8446 4.2.7) of a group name, -1 when unknown.</summary>
		public static int ParseGroup(string name)
		{
			int index = Array.IndexOf(GroupNames, name.Trim().ToLowerInvariant());
			return index < 0 ? -1 : GroupIds[index];
		}

		public static string GroupName(int id)
		{
			int index = Array.IndexOf(GroupIds, id);
			return index < 0 ? "unknown (" + id + ")" : GroupNames[index];
		}

		private static readonly string[] SchemeNames = { "rsa_pkcs1_sha1", "ecdsa_sha1", "rsa_pkcs1_sha256", "rsa_pkcs1_sha384", "rsa_pkcs1_sha512", "ecdsa_secp256r1_sha256", "ecdsa_secp384r1_sha384", "ecdsa_secp521r1_sha512", "rsa_pss_sha256", "rsa_pss_sha384", "rsa_pss_sha512", "ed25519", "ed448", "rsa_pss_pss_sha256", "rsa_pss_pss_sha384", "rsa_pss_pss_sha512" };
		private static readonly int[] SchemeIds = { 0x0201, 0x0203, 0x0401, 0x0501, 0x0601, 0x0403, 0x0503, 0x0603, 0x0804, 0x0805, 0x0806, 0x0807, 0x0808, 0x0809, 0x080a, 0x080b };

		/// <summary>The signature-scheme id (RFC 8446 4.2.3) of a scheme name, 0 when unknown.</summary>
		public static int ParseSignatureScheme(string name)
		{
			int index = Array.IndexOf(SchemeNames, name.Trim().ToLowerInvariant());
			return index < 0 ? 0 : SchemeIds[index];
		}

		public static string SignatureSchemeName(int id)
		{
			int index = Array.IndexOf(SchemeIds, id);
			return index < 0 ? "unknown (0x" + id.ToString("x4") + ")" : SchemeNames[index];
		}

		/// <summary>The hash of a signature scheme; null for EdDSA, which hashes by itself.</summary>
		public static string HashNameForScheme(int id)
		{
			switch (id & 0xff)
			{
				case 0x01:
				case 0x03: return (id >> 8) == 2 ? "SHA1" : ((id >> 8) == 4 ? "SHA256" : ((id >> 8) == 5 ? "SHA384" : "SHA512"));
				case 0x04:
				case 0x09: return "SHA256";
				case 0x05:
				case 0x0a: return "SHA384";
				case 0x06:
				case 0x0b: return "SHA512";
			}
			return null;
		}
	}
}
