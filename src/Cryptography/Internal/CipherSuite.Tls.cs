// The managed TLS engine (Sftp.TlsHandshakeContext, Sftp.ConnectionState) calls this table of
// cipher suites under the names below.
global using CipherSuite = Cryptography.Internal.CipherSuite;
global using ConnectionContext = Sftp.CertificateHandle2;

using System.Collections;
using _3A;

namespace Cryptography.Internal
{
	internal partial class CipherSuite
	{
		// the pads of the SSL 3.0 MAC and finished hash: 48 bytes for MD5, 40 for SHA-1
		public static byte[] Md5Pad1 { get { return InnerPad; } }
		public static byte[] Md5Pad2 { get { return OuterPad; } }
		public static byte[] Sha1Pad1 { get { return InnerPadShort; } }
		public static byte[] Sha1Pad2 { get { return OuterPadShort; } }

		public static string GetName(int id) { return CipherSuiteName(id); }

		public static string DescribeSuite(int id) { return CipherSuiteName(id); }

		public static int GetCipherId(string name, bool recommendedOnly) { return GetIdByName(name, recommendedOnly); }

		/// <summary>The ids of the suites named (or all for "*") up to the highest version.</summary>
		public static int[] GetSupported(string names, int maxVersion, bool allowExport, int enabledProtocols, bool recommendedOnly) { return FilterSuites(names, maxVersion, allowExport, enabledProtocols, recommendedOnly); }

		/// <summary>The server's choice among the client's suites for its certificate and groups.</summary>
		public static CipherSuite Select(int[] offered, Sftp.CertificateHandle2 certificate, Collections.ObjectList groups, string names, bool excludeAnonymous, bool allowExport, bool allowTls13, int maxVersion)
		{
			ObjectList curves = null;
			if (groups != null)
			{
				curves = new ObjectList();
				for (int i = 0; i < groups.Count; i++)
				{
					curves.Add(groups[i]);
				}
			}
			return SelectSuite(offered, certificate, curves, names, excludeAnonymous, allowExport, allowTls13, maxVersion);
		}

		public static CipherSuite Create(int id, bool preferProvider) { return GetSuite(id, preferProvider); }

		public CipherSuite CreateFor(bool preferProvider) { return CreateInitialized(preferProvider); }

		public static bool IsEcSuite(int id) { return IsEcdhSuiteId(id); }

		public static bool HasEcSuites(int[] ids) { return ContainsEcdhSuite(ids); }

		/// <summary>HKDF-Extract (RFC 5869): the HMAC of the input keyed with the salt.</summary>
		public static byte[] Extract(int hash, byte[] salt, byte[] inputKey) { return ComputeHmac(hash, salt, inputKey); }

		/// <summary>HKDF-Expand-Label of TLS 1.3 (RFC 8446 7.1).</summary>
		public static byte[] ExpandLabel(int hash, byte[] secret, byte[] label, byte[] context, int length, byte[] prefix) { return ExpandKeyBlock(hash, secret, label, context, length, prefix); }

		/// <summary>Derive-Secret of TLS 1.3: Expand-Label to the hash length.</summary>
		public static byte[] DeriveSecret(int hash, byte[] secret, byte[] label, byte[] transcriptHash, byte[] prefix) { return ComputeFinishedHash(hash, secret, label, transcriptHash, prefix); }

		/// <summary>The name of the bulk cipher ("AES", "AES-GCM", "3DES", ...).</summary>
		public string GetName() { return CipherName(); }

		public int GetKeyExchangeType() { return GetKeyExchange(); }

		public int GetHashAlgorithm() { return GetHashId(); }

		/// <summary>The length of the MAC, which is also the hash length of the key schedule.</summary>
		public int GetMacLength() { return GetHashSize(); }

		public int GetIvLength() { return GetIvSize(); }

		/// <summary>The authentication tag of an AEAD suite; none for the others.</summary>
		public int GetTagLength() { return GetExplicitNonceLength(); }

		/// <summary>The length of the final write keys of an export suite.</summary>
		public int GetExportKeyLength() { return GetFixedIvLength(); }

		/// <summary>The verify_data of the TLS 1.0 to 1.2 Finished message is 12 bytes.</summary>
		public int GetVerifyDataLength() { return 12; }

		public byte[] GetPad1() { return GetInnerPad(); }

		public byte[] GetPad2() { return GetOuterPad(); }

		public bool IsStream() { return IsStreamCipher(); }

		public bool IsRsa() { return IsRsaKeyExchange(); }

		public bool IsExport() { return IsExportGrade(); }

		public bool IsEcdhe() { return IsEcdheKeyExchange(); }

		public bool IsFixedEcdh() { return IsEcdhStatic(); }

		public byte[] Encrypt(byte[] data) { return EncryptData(data); }

		public byte[] Decrypt(byte[] data) { return DecryptData(data); }

		/// <summary>The implicit IV (the fixed part of the AEAD nonce).</summary>
		public byte[] GetImplicitIv() { return GetIvBuffer(); }

		// the key setters and getters under the names of ConnectionState
		public void Transform(byte[] key, byte[] iv) { SetKeyAndIv(key, iv); }

		public void Update(byte[] macKey) { SetMacKey(macKey); }

		public void ProcessBlock(byte[] iv) { SetIvBuffer(iv); }

		public byte[] FinishBlock() { return GetMacKey(); }

		public byte[] GetTag() { return GetIvBuffer(); }
	}
}
