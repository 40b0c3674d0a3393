using System;
using System.Security.Cryptography;
using System.Text;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// The security parameters of one TLS handshake (TlsHandshakeContext keeps the pending and the
	/// active one): version, randoms, secrets, certificates, the key exchange, the read and write
	/// record states, and the PRF, signatures and RSA key transport of the negotiated version.
	/// </summary>
	internal class SecurityContext
	{
		/// <summary>The error code of a protocol violation.</summary>
		private const int ProtocolError = 278;

		private static readonly byte[] ClientFinishedLabel = Encoding.ASCII.GetBytes("client finished");
		private static readonly byte[] ServerFinishedLabel = Encoding.ASCII.GetBytes("server finished");
		private static readonly byte[] Ssl3ClientSender = { 0x43, 0x4C, 0x4E, 0x54 };
		private static readonly byte[] Ssl3ServerSender = { 0x53, 0x52, 0x56, 0x52 };
		private static readonly byte[] ClientVerifyContext = Encoding.ASCII.GetBytes("TLS 1.3, client CertificateVerify");
		private static readonly byte[] ServerVerifyContext = Encoding.ASCII.GetBytes("TLS 1.3, server CertificateVerify");

		private static readonly object ephemeralLock = new object();
		private static RSAParameters? ephemeralRsaParameters;

		public ConnectionState ReadState = new ConnectionState();
		public ConnectionState WriteState = new ConnectionState();
		public KeyAgreement KeyExchange;
		public bool IsClient = true;
		public short Version;
		public short ClientVersion;
		public byte[] SessionId;
		public byte[] ClientRandom;
		public byte[] ServerRandom;
		public byte[] MasterSecret;
		public CertificateHandle2 LocalCertificate;
		public CertificateHandle2 PeerCertificate;

		/// <summary>The hash of the PRF and the transcript: 0 MD5+SHA-1, 1 SHA-256, 2 SHA-384.</summary>
		public int PrfHash;

		public bool HelloRetried;
		public int SelectedGroup;
		public byte[] Cookie;
		public bool CertificateRequested;
		public byte[] CertificateRequestContext;
		public int LocalSignatureScheme;
		public int PeerSignatureScheme;
		public byte[] PreSharedKey;
		public byte[] ResumptionSecret;
		public byte[] ExporterSecret;
		public byte[] ClientTrafficKey;
		public byte[] ServerTrafficKey;
		public byte[] ClientTrafficIv;
		public byte[] ServerTrafficIv;

		// the RSA key of an export key exchange: the server's own, or the one the server sent
		private RSAParameters rsaKey;
		private bool hasRsaKey;

		public static bool IsTls13Version(short version) { return version == 772; }

		public bool IsSsl3() { return Version == 768; }

		public bool IsTls() { return Version >= 769; }

		public bool IsTls12() { return Version == 771; }

		public bool IsTls13() { return IsTls13Version(Version); }

		/// <summary>TLS 1.1 and later send an explicit IV with each CBC record.</summary>
		public bool UsesExplicitIv() { return Version >= 770; }

		/// <summary>The write state is in use once it was started (ChangeCipherSpec or new keys).</summary>
		public bool CanEncrypt() { return WriteState.IsSequenceInitialized(); }

		public bool CanDecrypt() { return ReadState.IsSequenceInitialized(); }

		/// <summary>Takes the PRF hash of the negotiated suite and version.</summary>
		public void Initialize()
		{
			if (ReadState.Cipher != null)
			{
				PrfHash = ReadState.Cipher.GetSignatureHash(Version);
			}
		}

		/// <summary>Everything but the record states, which are switched on their own.</summary>
		public void CopyFrom(SecurityContext other)
		{
			KeyExchange = other.KeyExchange;
			IsClient = other.IsClient;
			Version = other.Version;
			ClientVersion = other.ClientVersion;
			SessionId = other.SessionId;
			ClientRandom = other.ClientRandom;
			ServerRandom = other.ServerRandom;
			MasterSecret = other.MasterSecret;
			LocalCertificate = other.LocalCertificate;
			PeerCertificate = other.PeerCertificate;
			PrfHash = other.PrfHash;
			HelloRetried = other.HelloRetried;
			SelectedGroup = other.SelectedGroup;
			Cookie = other.Cookie;
			CertificateRequested = other.CertificateRequested;
			CertificateRequestContext = other.CertificateRequestContext;
			LocalSignatureScheme = other.LocalSignatureScheme;
			PeerSignatureScheme = other.PeerSignatureScheme;
			PreSharedKey = other.PreSharedKey;
			rsaKey = other.rsaKey;
			hasRsaKey = other.hasRsaKey;
		}

		public CipherSuite GetTrafficCipher(bool sending) { return sending ? WriteState.Cipher : ReadState.Cipher; }

		// the keys of each side go to the state that uses them: the client writes with the
		// client keys and reads with the server keys
		public void SetClientKeys(byte[] key, byte[] iv) { (IsClient ? WriteState : ReadState).Transform(key, iv); }

		public void SetServerKeys(byte[] key, byte[] iv) { (IsClient ? ReadState : WriteState).Transform(key, iv); }

		public void SetMacKeys(byte[] clientKey, byte[] serverKey)
		{
			(IsClient ? WriteState : ReadState).Update(clientKey);
			(IsClient ? ReadState : WriteState).Update(serverKey);
		}

		public void SetIvs(byte[] clientIv, byte[] serverIv)
		{
			(IsClient ? WriteState : ReadState).ProcessBlock(clientIv);
			(IsClient ? ReadState : WriteState).ProcessBlock(serverIv);
		}

		/// <summary>The transcript hash with the PRF hash.</summary>
		public byte[] HashHandshake(byte[] messages)
		{
			return BigNumberHelper.CreateHash(PrfHashName()).ComputeHash(messages);
		}

		private string PrfHashName()
		{
			return PrfHash == 2 ? "SHA384" : (PrfHash == 1 ? "SHA256" : "MD5SHA1");
		}

		/// <summary>The PRF of the version (SSL 3.0, TLS 1.0/1.1, TLS 1.2) over label and seed.</summary>
		public byte[] Prf(byte[] secret, byte[] label, byte[] seed, int length)
		{
			return DeriveMasterSecret(secret, label.Length == 0 ? seed : CryptoErrorNames.Concat(label, seed), length);
		}

		/// <summary>The PRF over a seed that already holds the label.</summary>
		public byte[] DeriveMasterSecret(byte[] secret, byte[] labelAndSeed, int length)
		{
			if (IsSsl3())
			{
				return KeyDerivation.DerivePkcs12(secret, labelAndSeed, length);
			}
			if (PrfHash == 1)
			{
				return KeyDerivation.DeriveHmacSha256(secret, labelAndSeed, length);
			}
			if (PrfHash == 2)
			{
				return KeyDerivation.DeriveHmacSha384(secret, labelAndSeed, length);
			}
			return KeyDerivation.DeriveDualHash(secret, labelAndSeed, length);
		}

		/// <summary>The label (or SSL 3.0 sender) of the Finished message sent or received.</summary>
		public byte[] GetFinishedLabel(bool sending)
		{
			bool client = sending == IsClient;
			if (IsSsl3())
			{
				return client ? Ssl3ClientSender : Ssl3ServerSender;
			}
			return client ? ClientFinishedLabel : ServerFinishedLabel;
		}

		/// <summary>
		/// What a TLS 1.3 CertificateVerify signs (RFC 8446 4.4.3): 64 spaces, the context string,
		/// a zero byte and the transcript hash; hashed with the scheme's hash, except for EdDSA,
		/// which signs the content itself.
		/// </summary>
		public byte[] ComputeTls13VerifyHash(byte[] messages, bool sending)
		{
			bool client = sending == IsClient;
			byte[] context = client ? ClientVerifyContext : ServerVerifyContext;
			byte[] transcript = HashHandshake(messages);
			byte[] content = new byte[64 + context.Length + 1 + transcript.Length];
			for (int i = 0; i < 64; i++)
			{
				content[i] = 0x20;
			}
			Buffer.BlockCopy(context, 0, content, 64, context.Length);
			Buffer.BlockCopy(transcript, 0, content, 65 + context.Length, transcript.Length);
			string hashName = CryptoErrorNames.HashNameForScheme(sending ? LocalSignatureScheme : PeerSignatureScheme);
			if (hashName == null)
			{
				return content;
			}
			return BigNumberHelper.CreateHash(hashName).ComputeHash(content);
		}

		private static bool IsPssScheme(int scheme)
		{
			return (scheme >= 0x0804 && scheme <= 0x0806) || (scheme >= 0x0809 && scheme <= 0x080b);
		}

		/// <summary>
		/// Signs a hash with the local certificate's key: the scheme's hash in TLS 1.3; for RSA the
		/// PRF hash in TLS 1.2 and MD5+SHA-1 before; SHA-1 for DSA and ECDSA. An EdDSA key signs the
		/// content itself.
		/// </summary>
		public byte[] Sign(byte[] hash)
		{
			int keyType = LocalCertificate.GetKeyType();
			if (keyType == 4)
			{
				CryptoService ed = new CryptoService();
				ed.ImportEdDsaParameters((EcCurveInfo)KeyFileReader.GetEdParameters(LocalCertificate));
				return ed.SignEdDsaMessage(hash);
			}
			string hashName;
			bool pss = false;
			if (IsTls13())
			{
				hashName = CryptoErrorNames.HashNameForScheme(LocalSignatureScheme);
				pss = IsPssScheme(LocalSignatureScheme);
			}
			else if (keyType == 1)
			{
				hashName = IsTls12() ? (PrfHash == 2 ? "SHA384" : (PrfHash == 1 ? "SHA256" : "SHA1")) : "MD5SHA1";
			}
			else
			{
				hashName = "SHA1";
			}
			return CryptoCompat.SignDigestWithOptions(GetKey(LocalCertificate), hash, hashName, pss);
		}

		/// <summary>Checks the peer's CertificateVerify signature.</summary>
		public bool VerifySignature(byte[] hash, byte[] signature, string hashName)
		{
			return VerifyServerSignature(hash, signature, hashName, IsTls13() && IsPssScheme(PeerSignatureScheme));
		}

		/// <summary>Checks a signature of the peer's certificate key, with PSS padding if asked.</summary>
		public bool VerifyServerSignature(byte[] hash, byte[] signature, string hashName, bool pss)
		{
			if (PeerCertificate.GetKeyType() == 4)
			{
				CryptoService ed = new CryptoService();
				ed.ImportEdDsaParameters((EcCurveInfo)KeyFileReader.GetEdParameters(PeerCertificate));
				return ed.VerifyEdDsaMessage(hash, signature);
			}
			return CryptoCompat.VerifyDigestWithOptions(GetKey(PeerCertificate), signature, hash, hashName, pss, hashName, -1);
		}

		private static object GetKey(CertificateHandle2 certificate)
		{
			switch (certificate.GetKeyType())
			{
				case 1:
					return KeyFileReader.GetRsaParameters(certificate);
				case 2:
					return KeyFileReader.GetDsaParameters(certificate);
				default:
					return KeyFileReader.GetEcParameters(certificate);
			}
		}

		/// <summary>The RSA key of an export key exchange.</summary>
		public void SetRsaKey(RSAParameters key)
		{
			rsaKey = key;
			hasRsaKey = true;
		}

		/// <summary>An export suite whose certificate key is larger than 512 bits needs a temporary RSA key.</summary>
		public bool UsesExportRsa()
		{
			return ReadState.Cipher.IsExport() && LocalCertificate != null && LocalCertificate.GetKeySize() > 512;
		}

		/// <summary>The temporary 512-bit RSA key of export key exchanges, made once.</summary>
		public static RSAParameters GenerateRsaParameters()
		{
			lock (ephemeralLock)
			{
				if (ephemeralRsaParameters == null)
				{
					ephemeralRsaParameters = CryptoService.GenerateRsaParameters(512);
				}
				return ephemeralRsaParameters.Value;
			}
		}

		/// <summary>
		/// The client's RSA key transport: the pre-master secret encrypted with the server's key,
		/// with a length in front from TLS 1.0 on.
		/// </summary>
		public void EncryptPreMasterSecret(byte[] preMasterSecret, DataBuffer message)
		{
			if (PeerCertificate == null || PeerCertificate.GetKeyType() != 1)
			{
				throw new CryptoException(ProtocolError, "Public Key Encryption only supported with RSA certificates");
			}
			object key = hasRsaKey ? rsaKey : KeyFileReader.GetRsaParameters(PeerCertificate);
			byte[] encrypted = CryptoCompat.EncryptPublicKey(key, preMasterSecret, false);
			if (IsTls())
			{
				message.WriteUInt16(encrypted.Length);
			}
			message.WriteBytes(encrypted);
		}

		/// <summary>The server's side of the RSA key transport.</summary>
		public byte[] DecryptPreMasterSecret(byte[] encrypted)
		{
			if (LocalCertificate == null || LocalCertificate.GetKeyType() != 1)
			{
				throw new CryptoException(ProtocolError, "Public Key Encryption only supported with RSA certificates");
			}
			object key = hasRsaKey ? rsaKey : KeyFileReader.GetRsaParameters(LocalCertificate);
			return TrimLeadingZeros(CryptoCompat.DecryptPublicKey(key, encrypted, false));
		}

		/// <summary>The size of the key exchange: the group, the export RSA key or the RSA certificate key.</summary>
		public int GetKeyExchangeStrength()
		{
			if (KeyExchange != null)
			{
				return KeyExchange.GetKeySize();
			}
			if (hasRsaKey)
			{
				return 512;
			}
			CertificateHandle2 certificate = IsClient ? PeerCertificate : LocalCertificate;
			return certificate == null ? 0 : certificate.GetKeySize();
		}

		/// <summary>Drops one leading zero byte.</summary>
		public static byte[] TrimLeadingZeros(byte[] data)
		{
			return BigNumberHelper.TrimLeadingZeros(data);
		}
	}
}
