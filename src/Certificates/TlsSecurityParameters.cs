/*
 * Holds the negotiated state of one TLS or SSL 3.0 connection and derives the values the handshake
 * needs from it. The version checks choose the PRF, decide whether the RSA-encrypted pre-master
 * secret gets a length prefix, and pick the finished labels. SelectHashAlgorithm must run once
 * ClientCipher.Cipher is set, because ComputePrf and ComputePrfHash branch on PrfHashId. Keys, MAC
 * secrets and IVs are routed by IsClient into the two RecordState objects. RSA, DSA and EC
 * parameters are read from the local or peer CertificateManager, and exportable suites use a
 * 512-bit RSA key that is generated once per process.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
	internal class TlsSecurityParameters
	{
		public bool SecureRenegotiation;

		public short ProtocolVersion; // e.g. 0x301 for TLSv1.0, 0x300 for SSL v3.0 etc..

		public short CipherSuite;

		public byte[] SessionId;

		public byte[] ClientRandom;

		public byte[] ServerRandom;

		public byte[] MasterSecret;

		public CertificateManager LocalCertificate;

		/// <summary>
		/// Set by SelectHashAlgorithm: 0 selects MD5SHA1, 1 selects SHA256 and 2 selects SHA384.
		/// The default 0 stays in place until that call.
		/// </summary>
		public int PrfHashId;

		public CertificateManager PeerCertificate;

		/// <summary>
		/// When hasPeerRsaParameters is set, GetRsaPublicParameters returns this value instead of
		/// reading the certificate's key.
		/// </summary>
		private RSAParameters peerRsaParameters;

		private bool hasPeerRsaParameters;

		public DiffieHellmanExchange KeyExchange;

		public byte[] ClientMacKey;

		public byte[] ServerMacKey;

		public byte[] ClientEncryptionKey;

		public byte[] ServerEncryptionKey;

		public byte[] ClientIv;

		public byte[] ServerIv;

		public byte[] PreMasterSecret;

		public int ClientSignatureScheme;

		public byte[] HandshakeHashes;

		public int ServerSignatureScheme;

		public bool IsEncrypted;

		public int RecordLength;

		public byte[] Signature;

		/// <summary>
		/// Decides which RecordState each Set* method fills and which label or verify context
		/// counts as the own side.
		/// </summary>
		public bool IsClient = true;

		public RecordState ClientCipher = new RecordState();

		public RecordState ServerCipher = new RecordState();

		public bool IsSsl3()
		{
			return ProtocolVersion == 768;
		}

		public bool IsTls10OrLater()
		{
			// The values are compared as ints, so 770 and 771 also count as TLS 1.0 or later.
			return (int)ProtocolVersion >= 769;
		}

		public bool IsTls11OrLater()
		{
			return (int)ProtocolVersion >= 770;
		}

		public bool IsTls12()
		{
			return ProtocolVersion == 771;
		}

		public bool IsTls13()
		{
			return IsTls13Version(ProtocolVersion);
		}

		/// <summary>
		/// False returns the client-side cipher and true returns the server-side one.
		/// </summary>
		public CipherSuite GetCipherParameters(bool e)
		{
			if (!e)
			{
				return ClientCipher.Cipher;
			}
			return ServerCipher.Cipher;
		}

		public bool IsServerReady()
		{
			return ServerCipher.IsActive();
		}

		public bool IsClientReady()
		{
			return ClientCipher.IsActive();
		}

		public void SetPeerRsaParameters(RSAParameters e)
		{
			peerRsaParameters = e;
			hasPeerRsaParameters = true;
		}

		/// <summary>
		/// Checks are made in a fixed order: a key exchange object wins, then an ephemeral export
		/// key counts as 512 bits, and otherwise the RSA modulus length is used. Any exception
		/// while reading the key yields 0.
		/// </summary>
		public int GetSignatureLength()
		{
			if (KeyExchange != null)
			{
				return KeyExchange.GetKeySizeBits();
			}
			if (NeedsEphemeralRsaKey())
			{
				return 512;
			}
			try
			{
				RSAParameters rSAParameters = (IsClient ? GetRsaPublicParameters(LocalCertificate) : GetRsaPrivateParameters(PeerCertificate));
				// The modulus is read as a positive number (sign 1), so a high first byte does not
				// make it negative.
				BigNumber bigNumber = new BigNumber(1, rSAParameters.Modulus);
				return bigNumber.GetBitLength();
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// The arguments go unchanged to the RecordState of the other role: a client fills
		/// ServerCipher and a server fills ClientCipher.
		/// </summary>
		public void SetEncryptionKeys(byte[] e, byte[] @as)
		{
			if (IsClient)
			{
				ServerCipher.SetKeys(e, @as);
			}
			else
			{
				ClientCipher.SetKeys(e, @as);
			}
		}

		/// <summary>
		/// This is the mirror of SetEncryptionKeys: the state of the own role receives the keys.
		/// </summary>
		public void SetDecryptionKeys(byte[] e, byte[] @as)
		{
			if (IsClient)
			{
				ClientCipher.SetKeys(e, @as);
			}
			else
			{
				ServerCipher.SetKeys(e, @as);
			}
		}

		public void SetMacSecrets(byte[] e, byte[] @as)
		{
			if (IsClient)
			{
				ClientCipher.ProcessData(@as);
				ServerCipher.ProcessData(e);
			}
			else
			{
				ClientCipher.ProcessData(e);
				ServerCipher.ProcessData(@as);
			}
		}

		public void SetWriteIvs(byte[] e, byte[] @as)
		{
			if (IsClient)
			{
				ClientCipher.AddData(@as);
				ServerCipher.AddData(e);
			}
			else
			{
				ClientCipher.AddData(e);
				ServerCipher.AddData(@as);
			}
		}

		public static bool IsTls13Version(int e)
		{
			return e == 772;
		}

		/// <summary>
		/// The hash is chosen from ClientCipher's suite and the negotiated version, so both must be
		/// set before this call.
		/// </summary>
		public void SelectHashAlgorithm()
		{
			PrfHashId = ClientCipher.Cipher.GetPrfHashId(ProtocolVersion);
		}

		/// <summary>
		/// Unlike ComputePrf, any id other than 0, 1 or 2 throws here instead of falling back to
		/// the dual hash.
		/// </summary>
		public byte[] ComputePrfHash(byte[] e)
		{
			switch (PrfHashId)
			{
			case 2:
				return CryptoCompat.CreateHashAlgorithm("SHA384").ComputeHash(e);
			case 1:
				return CryptoCompat.CreateHashAlgorithm("SHA256").ComputeHash(e);
			case 0:
				return CryptoCompat.CreateDefaultHashAlgorithm("MD5SHA1").ComputeHash(e);
			default:
				throw new CngException(276, "Unsupported TLS version.");
			}
		}

		public byte[] ComputeVerifyData(byte[] e, bool @as)
		{
			byte[] array = ComputePrfHash(e);
			ByteBuffer buffer = new ByteBuffer();
			for (int i = 0; i < 64; i++)
			{
				buffer.AppendByte(32);
			}
			if (IsClient)
			{
				if (@as)
				{
					buffer.Append(ChainStatus.ServerVerifyContext);
				}
				else
				{
					buffer.Append(ChainStatus.ClientVerifyContext);
				}
			}
			else if (@as)
			{
				buffer.Append(ChainStatus.ClientVerifyContext);
			}
			else
			{
				buffer.Append(ChainStatus.ServerVerifyContext);
			}
			buffer.AppendByte(0);
			buffer.Append(array);
			int cipherSuite = (@as ? ((int)ServerSignatureScheme) : ((int)ClientSignatureScheme));
			// For schemes 2055 and 2056 the assembled content is returned unhashed. Every other
			// scheme hashes it with the algorithm named by GetHashName.
			if (cipherSuite == 2055 || cipherSuite == 2056)
			{
				return buffer.ToArray();
			}
			return CryptoCompat.CreateHashAlgorithm(ChainStatus.GetHashName(cipherSuite)).ComputeHash(buffer.ToArray());
		}

		/// <summary>
		/// True gives the label of the peer's side and false gives the own side's label. SSL 3.0
		/// uses its sender constants instead of the finished labels.
		/// </summary>
		public byte[] GetFinishedLabel(bool e)
		{
			if (e)
			{
				if (IsSsl3())
				{
					if (!IsClient)
					{
						return ChainStatus.Ssl3ClientSender;
					}
					return ChainStatus.Ssl3ServerSender;
				}
				if (!IsClient)
				{
					return ChainStatus.ClientFinishedLabel;
				}
				return ChainStatus.ServerFinishedLabel;
			}
			if (IsSsl3())
			{
				if (!IsClient)
				{
					return ChainStatus.Ssl3ServerSender;
				}
				return ChainStatus.Ssl3ClientSender;
			}
			if (!IsClient)
			{
				return ChainStatus.ServerFinishedLabel;
			}
			return ChainStatus.ClientFinishedLabel;
		}

		/// <summary>
		/// Lock, flag and key are static, so every instance in the process shares the same
		/// ephemeral RSA key.
		/// </summary>
		private static object ephemeralLock;

		private static bool ephemeralGenerated;

		private static RSAParameters ephemeralRsaParameters;

		/// <summary>
		/// Copies only session-level values. Keys, IVs, RecordStates, KeyExchange, signature
		/// schemes and IsClient are left alone. Arrays and certificates are assigned by reference,
		/// so both objects share them.
		/// </summary>
		public void CopyFrom(TlsSecurityParameters e)
		{
			ServerRandom = e.ServerRandom;
			CipherSuite = e.CipherSuite;
			SecureRenegotiation = e.SecureRenegotiation;
			ClientRandom = e.ClientRandom;
			peerRsaParameters = e.peerRsaParameters;
			hasPeerRsaParameters = e.hasPeerRsaParameters;
			PeerCertificate = e.PeerCertificate;
			LocalCertificate = e.LocalCertificate;
			ProtocolVersion = e.ProtocolVersion;
			MasterSecret = e.MasterSecret;
			SessionId = e.SessionId;
			PrfHashId = e.PrfHashId;
		}

		/// <summary>
		/// Applies only to exportable suites. It returns true when there is no peer certificate,
		/// when the peer modulus exceeds 512 bits (for example 1024 → true) or when reading the key
		/// throws CryptographicException. Other exceptions propagate.
		/// </summary>
		public bool NeedsEphemeralRsaKey()
		{
			if (ClientCipher.Cipher.IsExportable())
			{
				if (PeerCertificate != null)
				{
					try
					{
						RSAParameters rSAParameters = GetRsaPrivateParameters(PeerCertificate);
						BigNumber bigNumber = new BigNumber(1, rSAParameters.Modulus);
						return bigNumber.GetBitLength() > 512;
					}
					catch (CryptographicException)
					{
						return true;
					}
				}
				return true;
			}
			return false;
		}

		public static RSAParameters GetEphemeralRsaParameters()
		{
			// Double-checked: the flag is tested again inside the lock so that only one thread
			// generates the key. After that, callers read it without locking.
			if (!ephemeralGenerated)
			{
				lock (ephemeralLock)
				{
					if (!ephemeralGenerated)
					{
						AsymmetricAlgorithm asymmetricAlgorithm = CryptoCompat.CreateAsymmetricAlgorithm("RSA");
						CryptoCompat.SetAsymmetricKeySize(ref asymmetricAlgorithm, 512);
						ephemeralRsaParameters = (RSAParameters)CryptoCompat.ExportAsymmetricParameters(asymmetricAlgorithm, true);
						ephemeralGenerated = true;
					}
				}
			}
			return ephemeralRsaParameters;
		}

		public byte[] ComputeMasterSecret(byte[] e, byte[] @as, byte[] by, int @do)
		{
			byte[] array = by;
			if (@as.Length != 0)
			{
				array = ChainStatus.Concat(@as, by);
			}
			return ComputePrf(e, array, @do);
		}

		public byte[] ComputePrf(byte[] e, byte[] @as, int by)
		{
			// SSL 3.0 is tested first, so PrfHashId is ignored for it. Ids other than 1 and 2,
			// including 0, use the dual-hash PRF.
			if (IsSsl3())
			{
				return KeyDerivation.DerivePkcs12(e, @as, by);
			}
			if (PrfHashId == 1)
			{
				return KeyDerivation.DeriveHmacSha256(e, @as, by);
			}
			if (PrfHashId == 2)
			{
				return KeyDerivation.DeriveHmacSha384(e, @as, by);
			}
			return KeyDerivation.DeriveDualHash(e, @as, by);
		}

		public void WriteEncryptedPreMaster(byte[] e, ByteBuffer3 @as)
		{
			CertificateManager localCertificate = LocalCertificate;
			byte[] array = null;
			if (localCertificate.GetKeyAlgorithmCode() == 1)
			{
				array = CryptoCompat.EncryptPublicKey(GetRsaPublicParameters(localCertificate), e, false);
				int num = array.Length;
				// SSL 3.0 sends the encrypted bytes without the two-byte length that TLS writes
				// first. Since num equals the array length, the whole array is appended.
				if (IsTls10OrLater())
				{
					@as.WriteUInt16(num);
				}
				@as.AppendBytesRange(array, array.Length - num, num);
				return;
			}
			throw new CngException(278, "Public Key Encryption only supported with RSA certificates");
		}

		public byte[] DecryptPreMasterSecret(byte[] e)
		{
			CertificateManager peerCertificate = PeerCertificate;
			if (peerCertificate.GetKeyAlgorithmCode() == 1)
			{
				// One leading zero byte of the decrypted result is removed.
				return StripLeadingZero(CryptoCompat.DecryptPublicKey(NeedsEphemeralRsaKey() ? GetEphemeralRsaParameters() : GetRsaPrivateParameters(peerCertificate), e, false));
			}
			throw new CngException(278, "Public Key Encryption only supported with RSA certificates");
		}

		public bool VerifyLocalSignature(byte[] e, byte[] @as, string by)
		{
			// RSA-PSS is used only under TLS 1.3 with schemes 2052 to 2054; otherwise PKCS#1
			// padding applies.
			return VerifySignature(LocalCertificate, e, @as, by, IsRsaPssScheme(ClientSignatureScheme));
		}

		public bool VerifyHashSignature(byte[] e, byte[] @as, string by, bool @do)
		{
			return VerifySignature(LocalCertificate, e, @as, by, @do);
		}

		/// <summary>
		/// Key algorithm codes: 1 selects RSA and 3 a digest check on the EC key. Code 4 verifies
		/// the data itself with an empty hash name. Any other code goes to the DSA path, which
		/// throws unless the code is 2.
		/// </summary>
		private bool VerifySignature(CertificateManager e, byte[] @as, byte[] by, string @do, bool id)
		{
			if (e.GetKeyAlgorithmCode() == 1)
			{
				CryptoProvider2 cryptoProvider = new CryptoProvider2();
				cryptoProvider.ImportRsaParameters(GetRsaPublicParameters(e));
				return cryptoProvider.RsaVerifyWithPadding(by, @as, @do, id, @do, -1, true);
			}
			if (e.GetKeyAlgorithmCode() == 3)
			{
				return CryptoCompat.VerifyDigest(GetEcKey(e), by, @as, @do);
			}
			if (e.GetKeyAlgorithmCode() == 4)
			{
				return CryptoCompat.VerifyData(GetEcKey(e), by, @as, "");
			}
			return CryptoCompat.VerifyDigest(GetDsaPublicParameters(e), by, @as, @do);
		}

		/// <summary>
		/// Removes at most one byte: {0,0,5} becomes {0,5}, while {7,5} is returned as the same
		/// array.
		/// </summary>
		public static byte[] StripLeadingZero(byte[] e)
		{
			if (e[0] == 0)
			{
				byte[] array = new byte[e.Length - 1];
				FileSystem.StreamUtil.CopyArray(e, 1, array, 0, array.Length);
				return array;
			}
			return e;
		}

		/// <summary>
		/// Modulus and D are always filled. Exponent, primes and CRT values are filled only when
		/// the key also implements IExtendedContext.
		/// </summary>
		private RSAParameters GetRsaPrivateParameters(CertificateManager e)
		{
			if (e == null)
			{
				throw new CngException(278, "Have no Certificate to get private keys from");
			}
			RSAParameters result = default(RSAParameters);
			ISessionContext sessionContext = (ISessionContext)e.GetPrivateKey();
			result.Modulus = ToUnsignedBytes(sessionContext.GetSourceToken());
			result.D = ToUnsignedBytes(sessionContext.GetSessionHandle());
			if (sessionContext is IExtendedContext)
			{
				IExtendedContext extendedContext = (IExtendedContext)(object)sessionContext;
				result.Exponent = ToUnsignedBytes(extendedContext.GetSourceHandle());
				result.P = ToUnsignedBytes(extendedContext.GetTargetHandle());
				result.Q = ToUnsignedBytes(extendedContext.GetRoutingHandle());
				result.DP = ToUnsignedBytes(extendedContext.GetAuthHandle());
				result.DQ = ToUnsignedBytes(extendedContext.GetTokenHandle());
				result.InverseQ = ToUnsignedBytes(extendedContext.GetFallbackHandle());
			}
			return result;
		}

		private RSAParameters GetRsaPublicParameters(CertificateManager e)
		{
			if (e != null && e.GetKeyAlgorithmCode() == 1)
			{
				// Cached parameters take priority even over the certificate passed in, but only
				// after the certificate has passed the RSA check.
				if (hasPeerRsaParameters)
				{
					return peerRsaParameters;
				}
				RsaPublicKey rsaPublicKey = (RsaPublicKey)e.GetPublicKey();
				RSAParameters result = default(RSAParameters);
				// A null public key yields parameters with no modulus or exponent instead of
				// throwing.
				if (rsaPublicKey != null)
				{
					result.Modulus = ToUnsignedBytes(rsaPublicKey.GetSourceToken());
					result.Exponent = ToUnsignedBytes(rsaPublicKey.GetPublicExponent());
				}
				return result;
			}
			throw new CngException(278, "No RSA Public Key Available");
		}

		private DSAParameters GetDsaPrivateParameters(CertificateManager e)
		{
			if (e == null)
			{
				throw new CngException(278, "Have no Certificate to get private keys from");
			}
			IStreamContext streamContext = (IStreamContext)e.GetPrivateKey();
			DSAParameters result = default(DSAParameters);
			IHandleResolver handleResolver = null;
			if (streamContext != null)
			{
				result.X = ToUnsignedBytes(streamContext.GetStreamContext());
				handleResolver = streamContext.GetParameters();
			}
			// P, G and Q stay null when the private key or its parameters are missing; only X
			// depends on the key itself.
			if (handleResolver != null)
			{
				result.P = ToUnsignedBytes(handleResolver.ResolveConnection());
				result.G = ToUnsignedBytes(handleResolver.ResolveChannel());
				result.Q = ToUnsignedBytes(handleResolver.ResolveSession());
			}
			return result;
		}

		private DSAParameters GetDsaPublicParameters(CertificateManager e)
		{
			if (e != null && e.GetKeyAlgorithmCode() == 2)
			{
				DsaPublicKey dsaPublicKey = (DsaPublicKey)e.GetPublicKey();
				if (dsaPublicKey != null)
				{
					DSAParameters result = default(DSAParameters);
					IHandleResolver handleResolver = null;
					if (dsaPublicKey != null)
					{
						result.Y = ToUnsignedBytes(dsaPublicKey.GetY());
						handleResolver = dsaPublicKey.GetParameters();
					}
					if (handleResolver != null)
					{
						result.P = ToUnsignedBytes(handleResolver.ResolveConnection());
						result.G = ToUnsignedBytes(handleResolver.ResolveChannel());
						result.Q = ToUnsignedBytes(handleResolver.ResolveSession());
					}
					return result;
				}
			}
			throw new CngException(278, "No DSA Public Key Available");
		}

		private EcPointUtil GetEcKey(CertificateManager e)
		{
			// Code 4 keys are read as Ed-style parameters; every other code goes through the EC
			// reader.
			if (e.GetKeyAlgorithmCode() == 4)
			{
				return (EcPointUtil)CertificateEncoder.GetEdKeyParameters(e);
			}
			return (EcPointUtil)CertificateEncoder.GetEcKeyParameters(e);
		}

		private byte[] ToUnsignedBytes(BigNumber e)
		{
			if (e == null)
			{
				return null;
			}
			// Rebuilds the value with sign 1 and drops a single leading zero from its encoding. A
			// null input gives null.
			return StripLeadingZero(new BigNumber(1, e.ToByteArray()).ToByteArray());
		}

		private bool IsRsaPssScheme(int e)
		{
			if (IsTls13())
			{
				if (e != 2052 && e != 2053)
				{
					return e == 2054;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// The lock object must exist before GetEphemeralRsaParameters first takes it.
		/// </summary>
		static TlsSecurityParameters()
		{
			ephemeralLock = new object();
			ephemeralGenerated = false;
		}
	}
}
