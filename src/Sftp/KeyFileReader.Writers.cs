using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// The key and certificate writers of the key-file reader: SSH public keys, the OpenSSH,
	/// SSH2 and PuTTY private key files, JWK, PKCS#1, PKCS#12; certificates made and signed for a
	/// key, and the signature checks of certificates, CRLs and OCSP replies.
	/// </summary>
	internal partial class KeyFileReader
	{
		// ---- key pairs, certificates made for them, PKCS#12 ----

		public static CryptoKeyStore CreateKeyStore(string algorithm, int keySize)
		{
			return GenerateKeyPair(algorithm, keySize);
		}

		public static CertificateAsn BuildPkcsHierarchy(CryptoKeyStore subjectKey, string subject, int serialNumber, int validFromDays, int validityDays, CertificateHandle2 issuer, Runtime2.ObjectList extensions, string signatureAlgorithm)
		{
			return CreateSelfSigned(subjectKey, subject, serialNumber, validFromDays, validityDays, issuer, extensions, signatureAlgorithm);
		}

		public static byte[] EncodeHierarchy(CertificateAsn certificate, string password, CryptoKeyStore key, CertificateHandle2 issuer, string encryptionAlgorithm, string macAlgorithm)
		{
			return ExportPfx(certificate, password, key, issuer, encryptionAlgorithm, macAlgorithm);
		}

		/// <summary>The PKCS#12 of a certificate and key, as the platform key loader rebuilds it.</summary>
		public static byte[] _ioC(CertificateAsn certificate, string password, CryptoKeyStore key, CertificateHandle2 issuer, string encryptionAlgorithm, string macAlgorithm)
		{
			return ExportPfx(certificate, password, key, issuer, encryptionAlgorithm, macAlgorithm);
		}

		/// <summary>The key of a CryptoAPI private key blob.</summary>
		public static CryptoKeyStore _CeB(byte[] blob)
		{
			return ParseCapiKeyBlob(blob);
		}

		/// <summary>The CryptoAPI private key blob of an RSA or DSA key, as the platform key import takes it.</summary>
		public static byte[] _Wfc(CryptoKeyStore key)
		{
			return BuildCapiKeyBlob(key);
		}

		/// <summary>
		/// The CNG name of the legacy private key blob BuildCapiKeyBlob writes for a key type: 1 RSA, 2 DSA
		/// (version 3 "DSS4"); null for another key type.
		/// </summary>
		public static string GetLegacyBlobType(int keyType)
		{
			switch (keyType)
			{
				case 1:
					return "CAPIPRIVATEBLOB";
				case 2:
					return "V2CAPIDSAPRIVATEBLOB";
				default:
					return null;
			}
		}

		/// <summary>The signature algorithm OID for an algorithm name.</summary>
		public static string _gxA(string signatureAlgorithm)
		{
			return GetSignatureOid(signatureAlgorithm);
		}

		/// <summary>A self-signed certificate for a key: one year from today, signed with SHA-1.</summary>
		public static CertificateAsn CreateFakeCertificate(CryptoKeyStore key, string subject)
		{
			try
			{
				if (key.HasKeyData())
				{
					return CreateSelfSigned(key, subject, 1, 0, 365, null, null, "SHA1");
				}
			}
			catch (Exception)
			{
			}
			throw new CryptoException(291, "Cannot create certficate.");
		}

		/// <summary>
		/// A v3 certificate for the subject key, valid from validFromDays after today for
		/// validityDays. It is signed by the issuer's key when an issuer is given (RSA and DSA
		/// issuers), otherwise by the subject key itself. Extensions are DataEntry items (OID,
		/// value, critical).
		/// </summary>
		public static CertificateAsn CreateSelfSigned(CryptoKeyStore subjectKey, string subject, int serialNumber, int validFromDays, int validityDays, CertificateHandle2 issuer, Collections.ObjectList extensions, string signatureAlgorithm)
		{
			string signatureOid = "";
			int keyType = issuer == null ? subjectKey.KeyType : issuer.GetKeyType();
			if (keyType == 1)
			{
				signatureOid = GetSignatureOid(signatureAlgorithm);
			}
			else if (keyType == 2)
			{
				signatureOid = "1.2.840.10040.4.3";
			}
			else if (keyType == 3)
			{
				signatureOid = GetEcdsaSignatureOid(subjectKey.EcdsaKey.CurveId);
			}
			else if (keyType == 4)
			{
				signatureOid = subjectKey.EdDsaKey.GetAlgorithmOid();
			}
			X509Version version = new X509Version();
			version.Value = 2;
			CertificateAsn certificate = new CertificateAsn();
			TbsCertificateAsn tbs = certificate.TbsCertificate;
			tbs.Version.Content = version;
			tbs.SerialNumber.Data = new BigNumber(1, ByteUtil.IntToBytes(serialNumber)).ToByteArray();
			if (issuer == null)
			{
				tbs.Issuer.Name = CreateDataBuffer(subject);
			}
			else
			{
				CertificateAsn issuerCertificate = new CertificateAsn();
				issuerCertificate.Decode(issuer.GetRawData());
				tbs.Issuer = issuerCertificate.TbsCertificate.Subject;
			}
			int[] timeTag = new int[1];
			tbs.Validity.NotBefore.Time = FormatTimeField(DateTime.UtcNow.AddDays(validFromDays), timeTag);
			tbs.Validity.NotBefore.Tag = timeTag[0];
			tbs.Validity.NotAfter.Time = FormatTimeField(DateTime.UtcNow.AddDays(validFromDays).AddDays(validityDays), timeTag);
			tbs.Validity.NotAfter.Tag = timeTag[0];
			tbs.Subject.Name = CreateDataBuffer(subject);
			KeyMaterial material = CreateKeyMaterial(subjectKey, "");
			tbs.PublicKeyInfo.Decode(material.GetPublicKey().GetEncoded());
			tbs.Signature.AlgorithmId.Oid = signatureOid;
			if (extensions != null && extensions.Count > 0)
			{
				AsnReader2 list = new AsnReader2();
				for (int i = 0; i < extensions.Count; i++)
				{
					DataEntry source = (DataEntry)extensions[i];
					RequestEntry extension = new RequestEntry();
					extension.ExtensionId.Oid = source.GetName();
					extension.ExtensionValue.Value = source.GetData();
					extension.Critical.Value = source.IsEnabled();
					list.Add(extension);
				}
				tbs.Extensions.Present = true;
				tbs.Extensions.Data = list.Encode();
			}
			certificate.SignatureAlgorithm.AlgorithmId.Oid = signatureOid;
			byte[] tbsData = tbs.Encode();
			byte[] signature;
			if (issuer != null)
			{
				if (issuer.GetKeyType() == 1)
				{
					signature = CryptoCompat.SignData(GetRsaParameters(issuer), tbsData, HashNameFromOid(signatureOid));
				}
				else if (issuer.GetKeyType() == 2)
				{
					signature = EncodeDsaSignature(CryptoCompat.SignData(GetDsaParameters(issuer), tbsData, "SHA1"));
				}
				else if (issuer.GetKeyType() == 3)
				{
					throw new CryptoException("ECDSA issuing certificates are not supported.");
				}
				else
				{
					throw new CryptoException("EdDSA issuing certificates are not supported.");
				}
			}
			else
			{
				signature = Sign(tbsData, signatureOid, subjectKey, certificate.SignatureAlgorithm);
			}
			byte[] bits = new byte[signature.Length + 1];
			Array.Copy(signature, 0, bits, 1, signature.Length);
			certificate.SignatureValue.Data = bits;
			return certificate;
		}

		/// <summary>
		/// Signs data with the key for the signature algorithm given by its OID, and sets that OID
		/// on algorithm. DSA and ECDSA signatures are returned as DER (r, s).
		/// </summary>
		public static byte[] Sign(byte[] data, string algorithmOid, CryptoKeyStore key, AlgorithmIdentifierAsn algorithm)
		{
			if (algorithm == null)
			{
				algorithm = new AlgorithmIdentifierAsn();
			}
			algorithm.AlgorithmId.Oid = algorithmOid;
			if (key.IsRsa())
			{
				return CryptoCompat.SignData(key.ExportRsaPrivateParameters(), data, HashNameFromOid(algorithmOid));
			}
			if (key.IsDsa())
			{
				return EncodeDsaSignature(CryptoCompat.SignData(key.ExportDsaPrivateParameters(), data, "SHA1"));
			}
			if (key.IsEcdsa())
			{
				return EncodeDsaSignature(CryptoCompat.SignData(key.ExportEcdsaPrivateParameters(), data, EcdsaHashNameFromOid(algorithmOid)));
			}
			if (key.IsEdDsa())
			{
				algorithm.Parameters.Present = false;
				return CryptoCompat.SignData(key.ExportEdDsaPrivateParameters(), data, null);
			}
			throw new CryptoException(202, "Unknown Key type to used to calculate signature");
		}

		/// <summary>The PKCS#10 request attributes' extension request as certificate extensions.</summary>
		public static AsnReader2 CreateExtensions(AsnSequenceList attributes)
		{
			AsnReader2 extensions = new AsnReader2();
			for (int i = 0; i < attributes.GetCount(); i++)
			{
				Asn1AttributeEntry attribute = attributes.GetAttribute(i);
				if (!attribute.AttributeType.Oid.Equals("1.2.840.113549.1.9.14"))
				{
					continue;
				}
				for (int j = 0; j < attribute.Values.Count(); j++)
				{
					AsnReader2 requested = new AsnReader2();
					requested.Decode(attribute.Values.Get(j).Encode());
					for (int k = 0; k < requested.Count(); k++)
					{
						extensions.Add(requested.Get(k));
					}
				}
			}
			return extensions;
		}

		/// <summary>
		/// PKCS#12 with the certificate, its issuer chain and, when a key is given, the key in a
		/// shrouded key bag; MAC over the contents. The key bag is encrypted with
		/// PBE-SHA1-3DES and the certificates with PBE-SHA1-RC2-40 (3DES in FIPS mode), unless
		/// encryptionAlgorithm names AES, which selects PBES2 (PBKDF2 with HMAC-SHA256,
		/// AES-256-CBC) for both. macAlgorithm names the MAC hash, SHA-1 by default.
		/// </summary>
		public static byte[] ExportPfx(CertificateAsn certificate, string password, CryptoKeyStore key, CertificateHandle2 issuer, string encryptionAlgorithm, string macAlgorithm)
		{
			if (password == null)
			{
				password = "";
			}
			bool pbes2 = encryptionAlgorithm != null && encryptionAlgorithm.ToUpper(CultureInfo.InvariantCulture).Contains("AES");
			Asn1AttributeEntry localKeyId = new Asn1AttributeEntry();
			localKeyId.AttributeType.Oid = "1.2.840.113549.1.9.21";
			Asn1OctetString keyId = new Asn1OctetString();
			keyId.Data = ByteUtil.IntToBytes(16777216);
			localKeyId.Values.Add(keyId);
			Asn1Sequence contents = new Asn1Sequence();
			if (key != null)
			{
				byte[] privateKeyInfo = CreateKeyMaterial(key, "").GetPrivateKey().GetEncoded();
				EncryptedKeyBag keyBag = new EncryptedKeyBag();
				keyBag.Algorithm = EncryptPfxContent(privateKeyInfo, pbes2 ? "" : "1.2.840.113549.1.12.1.3", password, keyBag.EncryptedKey);
				Asn1AttributeEntry friendlyName = new Asn1AttributeEntry();
				friendlyName.AttributeType.Oid = "1.2.840.113549.1.9.20";
				string name = "";
				Random random = new Random();
				for (int i = 0; i < 16; i++)
				{
					name += random.Next(0, 9).ToString(CultureInfo.InvariantCulture);
				}
				Asn1Value nameValue = new Asn1Value();
				nameValue.SetTag(30);
				nameValue.Data = Encoding.BigEndianUnicode.GetBytes(name);
				friendlyName.Values.Add(nameValue);
				Asn1Attribute safeBag = new Asn1Attribute();
				safeBag.BagId.Oid = "1.2.840.113549.1.12.10.1.2";
				safeBag.BagValue.Value = keyBag;
				safeBag.BagAttributes.Present = true;
				safeBag.BagAttributes.Add(localKeyId);
				safeBag.BagAttributes.Add(friendlyName);
				Asn1SetReader keyBags = new Asn1SetReader();
				keyBags.Add(safeBag);
				Asn1Item keyContent = new Asn1Item();
				keyContent.ContentType.Oid = "1.2.840.113549.1.7.1";
				Asn1OctetString keyData = new Asn1OctetString();
				keyData.Data = keyBags.Encode();
				keyContent.Content.Value = keyData;
				contents.Add(keyContent);
			}
			Asn1SetReader certificateBags = new Asn1SetReader();
			AddCertificateBag(certificateBags, key != null ? localKeyId : null, certificate.Encode());
			if (issuer != null)
			{
				CertificateHandle2[] chain = issuer.GetChain();
				for (int i = 0; i < chain.Length; i++)
				{
					AddCertificateBag(certificateBags, null, chain[i].GetRawData());
				}
			}
			EncryptedData encryptedData = new EncryptedData();
			encryptedData.Version.Value = 0;
			encryptedData.ContentInfo.ContentType.Oid = "1.2.840.113549.1.7.1";
			string certificateCipher = pbes2 ? "" : (ConnectionDefaults.FipsMode ? "1.2.840.113549.1.12.1.3" : "1.2.840.113549.1.12.1.6");
			encryptedData.ContentInfo.Algorithm = EncryptPfxContent(certificateBags.Encode(), certificateCipher, password, encryptedData.ContentInfo.EncryptedContent);
			Asn1Item certificateContent = new Asn1Item();
			certificateContent.ContentType.Oid = "1.2.840.113549.1.7.6";
			certificateContent.Content.Value = encryptedData;
			contents.Add(certificateContent);
			byte[] authSafe = contents.Encode();
			string macHash = ByteUtil.IsNullOrEmpty(macAlgorithm) ? "SHA1" : macAlgorithm.ToUpper(CultureInfo.InvariantCulture).Replace("-", "").Replace("HMAC", "");
			byte[] macSalt = BigNumberHelper.RandomBytes(20);
			Pbkdf2Generator generator = new Pbkdf2Generator();
			generator.SetSalt(macSalt);
			generator.SetHashName(macHash);
			generator.SetPassword(password);
			byte[] macKey = generator.GenerateMac(1, HashLength(macHash));
			KeyedHashAlgorithm hmac = BigNumberHelper.CreateKeyedHash("HMAC" + macHash);
			CryptoCompat.SetKeyedHashKey(hmac, macKey);
			byte[] mac = hmac.ComputeHash(authSafe);
			DerStream macData = new DerStream();
			macData.BeginSequence();
			macData.BeginSequence();
			macData.BeginSequence();
			macData.WriteOidString(GetHashOid(macHash));
			macData.EndSequence();
			macData.WriteOctetString(mac);
			macData.EndSequence();
			macData.WriteOctetString(macSalt);
			macData.EndSequence();
			PfxPacket pfx = new PfxPacket();
			pfx.Version.Value = 3;
			pfx.AuthSafe.ContentType.Oid = "1.2.840.113549.1.7.1";
			Asn1OctetString authSafeData = new Asn1OctetString();
			authSafeData.Data = authSafe;
			pfx.AuthSafe.Content.Value = authSafeData;
			pfx.MacData = Asn1Value.DecodeAny(macData.GetEncoded());
			return pfx.Encode();
		}

		private static void AddCertificateBag(Asn1SetReader bags, Asn1AttributeEntry localKeyId, byte[] certificate)
		{
			CertificateBagValue certificateBag = new CertificateBagValue();
			certificateBag.CertType.Oid = "1.2.840.113549.1.9.22.1";
			Asn1OctetBytes value = new Asn1OctetBytes();
			value.Data = certificate;
			certificateBag.CertValue.Value = value;
			Asn1Attribute safeBag = new Asn1Attribute();
			safeBag.BagId.Oid = "1.2.840.113549.1.12.10.1.3";
			safeBag.BagValue.Value = certificateBag;
			if (localKeyId != null)
			{
				safeBag.BagAttributes.Present = true;
				safeBag.BagAttributes.Add(localKeyId);
			}
			bags.Add(safeBag);
		}

		/// <summary>
		/// Encrypts PKCS#12 content under the PBE algorithm (a PKCS#12 PBE OID, or "" for PBES2
		/// with AES-256-CBC), puts the result into output and returns the algorithm identifier.
		/// </summary>
		private static AlgorithmIdentifierAsn EncryptPfxContent(byte[] data, string algorithmOid, string password, Asn1Value output)
		{
			const int iterations = 2048;
			AlgorithmIdentifierAsn algorithm = new AlgorithmIdentifierAsn();
			byte[] salt = BigNumberHelper.RandomBytes(8);
			if (algorithmOid.Length == 0)
			{
				byte[] iv = BigNumberHelper.RandomBytes(16);
				output.Data = EncryptPemPayload(data, password, "AES-256-CBC", salt, false, "hmacsha256", iterations, iv);
				DerStream parameters = new DerStream();
				parameters.BeginSequence();
				parameters.BeginSequence();
				parameters.WriteOidString("1.2.840.113549.1.5.12");
				parameters.BeginSequence();
				parameters.WriteOctetString(salt);
				parameters.WriteInteger(iterations);
				parameters.BeginSequence();
				parameters.WriteOidString("1.2.840.113549.2.9");
				parameters.WriteNull();
				parameters.EndSequence();
				parameters.EndSequence();
				parameters.EndSequence();
				parameters.BeginSequence();
				parameters.WriteOidString("2.16.840.1.101.3.4.1.42");
				parameters.WriteOctetString(iv);
				parameters.EndSequence();
				parameters.EndSequence();
				algorithm.AlgorithmId.Oid = "1.2.840.113549.1.5.13";
				algorithm.Parameters = Asn1Value.DecodeAny(parameters.GetEncoded());
				return algorithm;
			}
			bool tripleDes = algorithmOid.Equals("1.2.840.113549.1.12.1.3");
			Pbkdf2Generator generator = new Pbkdf2Generator();
			generator.SetSalt(salt);
			generator.SetHashName("SHA1");
			generator.SetPassword(password);
			byte[] key = generator.GenerateKey(iterations, tripleDes ? 24 : 5);
			byte[] cipherIv = generator.GenerateIV(iterations, 8);
			CryptoService crypto = new CryptoService();
			crypto.InitializeSymmetric(tripleDes ? "tripledes" : "rc2", key, cipherIv, false, CipherMode.CBC, PaddingMode.PKCS7);
			output.Data = crypto.EncryptSymmetricBlock(data, 0, data.Length, true);
			Pkcs12Params pbeParameters = new Pkcs12Params();
			pbeParameters.Salt.Data = salt;
			pbeParameters.Iterations.Value = iterations;
			algorithm.AlgorithmId.Oid = algorithmOid;
			algorithm.Parameters = pbeParameters;
			return algorithm;
		}

		private static int HashLength(string hashName)
		{
			switch (hashName)
			{
				case "SHA256": return 32;
				case "SHA384": return 48;
				case "SHA512": return 64;
				default: return 20;
			}
		}

		// ---- signature checks ----

		/// <summary>Whether issuer's key signed certificate (both DER or PEM).</summary>
		public static bool VerifyCertificateSignature(byte[] certificate, byte[] issuer)
		{
			CertificateHandle2 subject = new CertificateHandle2(certificate);
			CertificateAsn structure = new CertificateAsn();
			structure.Decode(subject.GetRawData());
			return VerifySignature(structure, new CertificateHandle2(issuer));
		}

		public static bool VerifySignature(byte[] certificate, byte[] issuer)
		{
			return VerifyCertificateSignature(certificate, issuer);
		}

		public static bool IsSignedBy(byte[] certificate, byte[] issuer)
		{
			return VerifyCertificateSignature(certificate, issuer);
		}

		/// <summary>Whether the issuer's key signed the certificate.</summary>
		public static bool VerifySignature(CertificateAsn certificate, CertificateHandle2 issuer)
		{
			byte[] bits = certificate.SignatureValue.Data;
			byte[] signature = new byte[Math.Max(bits.Length - 1, 0)];
			Array.Copy(bits, bits.Length - signature.Length, signature, 0, signature.Length);
			return VerifySignature(signature, certificate.TbsCertificate.Encode(), certificate.SignatureAlgorithm.AlgorithmId.Oid, issuer);
		}

		/// <summary>
		/// Verifies a signature (the BIT STRING's data bytes; DSA and ECDSA as DER (r, s)) of data
		/// with the certificate's public key.
		/// </summary>
		public static bool VerifySignature(byte[] signature, byte[] data, string algorithmOid, CertificateHandle2 certificate)
		{
			int keyType = certificate.GetKeyType();
			if (keyType == 1)
			{
				return CryptoCompat.VerifyData(GetRsaParameters(certificate), signature, data, HashNameFromOid(algorithmOid));
			}
			if (keyType == 2)
			{
				return CryptoCompat.VerifyData(GetDsaParameters(certificate), DecodeDsaSignature(signature, 20), data, "SHA1");
			}
			if (keyType == 3)
			{
				EcCurveInfo key = (EcCurveInfo)GetEcParameters(certificate);
				return CryptoCompat.VerifyData(key, DecodeDsaSignature(signature, key.GetFieldSize()), data, EcdsaHashNameFromOid(algorithmOid));
			}
			if (keyType == 4)
			{
				return CryptoCompat.VerifyData(GetEdParameters(certificate), signature, data, null);
			}
			return false;
		}

		public static void FindIssuerChain(CertificateHandle2 certificate, List<CertificateHandle2> candidates, Runtime2.ObjectList chain)
		{
			BuildChainRecursive(certificate, candidates, chain);
		}

		/// <summary>The hash name of a hash algorithm OID.</summary>
		public static string GetHashName(string oid)
		{
			return GetHashAlgorithmName(oid);
		}

		/// <summary>The OID of a hash by its name (SHA1, SHA-256, md5...).</summary>
		public static string GetHashOid(string name)
		{
			switch (name.ToUpper(CultureInfo.InvariantCulture).Replace("-", ""))
			{
				case "MD5": return "1.2.840.113549.2.5";
				case "SHA224": return "2.16.840.1.101.3.4.2.4";
				case "SHA256": return "2.16.840.1.101.3.4.2.1";
				case "SHA384": return "2.16.840.1.101.3.4.2.2";
				case "SHA512": return "2.16.840.1.101.3.4.2.3";
				default: return "1.3.14.3.2.26";
			}
		}

		/// <summary>DER SEQUENCE { r, s } of a raw r||s signature.</summary>
		private static byte[] EncodeDsaSignature(byte[] raw)
		{
			int half = raw.Length / 2;
			byte[] r = new byte[half];
			byte[] s = new byte[raw.Length - half];
			Array.Copy(raw, 0, r, 0, half);
			Array.Copy(raw, half, s, 0, s.Length);
			return BigNumberHelper.EncodeDerSignature(r, s);
		}

		/// <summary>The raw r||s, each padded to size bytes, of a DER SEQUENCE { r, s }.</summary>
		private static byte[] DecodeDsaSignature(byte[] der, int size)
		{
			List<byte[]> parts = Asn1Value.SplitElements(Asn1Value.DecodeAny(der).ContentOctets);
			byte[] raw = new byte[2 * size];
			for (int i = 0; i < 2; i++)
			{
				AsnRawInteger value = new AsnRawInteger();
				value.Decode(parts[i]);
				byte[] magnitude = BigNumberHelper.PadToLength(size, StripLeadingZero(value.Value));
				Array.Copy(magnitude, 0, raw, i * size, size);
			}
			return raw;
		}

		private static string HashNameFromOid(string algorithmOid)
		{
			switch (algorithmOid)
			{
				case "1.2.840.113549.1.1.2": return "MD2";
				case "1.2.840.113549.1.1.4": return "MD5";
				case "1.2.840.113549.1.1.5":
				case "1.3.14.3.2.29": return "SHA1";
				case "1.2.840.113549.1.1.11": return "SHA256";
				case "1.2.840.113549.1.1.12": return "SHA384";
				case "1.2.840.113549.1.1.13": return "SHA512";
				case "1.2.840.113549.1.1.14": return "SHA224";
			}
			throw new CryptographicException("Unsupported hash.");
		}

		private static string EcdsaHashNameFromOid(string algorithmOid)
		{
			switch (algorithmOid)
			{
				case "1.2.840.10045.4.1": return "SHA1";
				case "1.2.840.10045.4.3.2": return "SHA256";
				case "1.2.840.10045.4.3.3": return "SHA384";
				case "1.2.840.10045.4.3.4": return "SHA512";
				case "1.2.840.10045.4.3.1": return "SHA224";
			}
			throw new CryptographicException("Unsupported hash.");
		}

		private static string GetEcdsaSignatureOid(int curve)
		{
			switch (EcCurveInfo.GetFieldSize(curve))
			{
				case 48: return "1.2.840.10045.4.3.3";
				case 66:
				case 64: return "1.2.840.10045.4.3.4";
				default: return "1.2.840.10045.4.3.2";
			}
		}

		// ---- key files ----

		/// <summary>The key in the named format; "PKCS8" and "PKCS1" (RSA and DSA only).</summary>
		public static string ExportKeyString(CryptoKeyStore key, string format)
		{
			if (format.Equals("PKCS8"))
			{
				return ExportPkcs8Default(key);
			}
			if (format.Equals("PKCS1"))
			{
				if (key.KeyType == 1)
				{
					return ByteUtil.GetString(EncodeRsaKey(key.HasKeyData() ? key.ExportRsaPrivateParameters() : key.ExportRsaPublicParameters()));
				}
				if (key.KeyType == 2)
				{
					return ByteUtil.GetString(EncodeDsaKey(key.HasKeyData() ? key.ExportDsaPrivateParameters() : key.ExportDsaPublicParameters()));
				}
				throw new CryptoException("Cannot export to PKCS1.");
			}
			throw new CryptoException("Unknown format.");
		}

		public static string ExportPkcs1PublicKey(CryptoKeyStore key)
		{
			if (key.KeyType == 1)
			{
				return ByteUtil.GetString(EncodeRsaKey(key.ExportRsaPublicParameters()));
			}
			if (key.KeyType == 2)
			{
				return ByteUtil.GetString(EncodeDsaKey(key.ExportDsaPublicParameters()));
			}
			throw new CryptoException(288, "Cannot export to PKCS#1.");
		}

		/// <summary>"RSA PRIVATE KEY" or "DSA PRIVATE KEY" PEM, encrypted (DES-EDE3-CBC) when a password is given.</summary>
		public static string ExportPkcs1PrivateKey(CryptoKeyStore key, string password)
		{
			byte[] pem;
			string label;
			if (key.KeyType == 1)
			{
				pem = EncodeRsaKey(key.ExportRsaPrivateParameters());
				label = "RSA PRIVATE KEY";
			}
			else if (key.KeyType == 2)
			{
				pem = EncodeDsaKey(key.ExportDsaPrivateParameters());
				label = "DSA PRIVATE KEY";
			}
			else
			{
				throw new CryptoException(288, "Cannot export to PKCS#1.");
			}
			if (ByteUtil.IsNullOrEmpty(password))
			{
				return ByteUtil.GetString(pem);
			}
			return ByteUtil.GetString(EncryptPemWithHeader(ByteUtil.DecodePem(pem, label), label, password));
		}

		/// <summary>PKCS#1 RSAPrivateKey (version 0 first) or RSAPublicKey, as PEM; empty fields are left out.</summary>
		private static byte[] EncodeRsaKey(RSAParameters key)
		{
			bool isPrivate = (key.D != null && key.D.Length != 0) || (key.P != null && key.P.Length != 0 && key.Q != null && key.Q.Length != 0);
			DerStream buffer = new DerStream();
			buffer.BeginSequence();
			if (isPrivate)
			{
				buffer.WriteInteger(0);
			}
			foreach (byte[] value in new byte[][] { key.Modulus, key.Exponent, key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ })
			{
				if (value != null && value.Length != 0)
				{
					buffer.WriteIntegerBytes(ToAsnInteger(value));
				}
			}
			buffer.EndSequence();
			return ByteUtil.EncodePem(buffer.GetEncoded(), "RSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
		}

		/// <summary>The DSA key as the OpenSSL sequence (version 0 when private, p, q, g, y, x), as PEM.</summary>
		private static byte[] EncodeDsaKey(DSAParameters key)
		{
			bool isPrivate = key.X != null && key.X.Length != 0;
			DerStream buffer = new DerStream();
			buffer.BeginSequence();
			if (isPrivate)
			{
				buffer.WriteInteger(0);
			}
			foreach (byte[] value in new byte[][] { key.P, key.Q, key.G, key.Y, key.X })
			{
				if (value != null && value.Length != 0)
				{
					buffer.WriteIntegerBytes(ToAsnInteger(value));
				}
			}
			buffer.EndSequence();
			return ByteUtil.EncodePem(buffer.GetEncoded(), "DSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
		}

		/// <summary>The SSH public key blob (RFC 4253 6.6, RFC 5656, RFC 8709) of the key.</summary>
		private static byte[] BuildSshPublicBlob(CryptoKeyStore key)
		{
			DataBuffer blob = new DataBuffer();
			if (key.KeyType == 1)
			{
				blob.WriteString(RsaKeyType);
				blob.WriteBlob(key.RsaKey.Exponent);
				blob.WriteBlob(key.RsaKey.Modulus);
			}
			else if (key.KeyType == 2)
			{
				blob.WriteString(DsaKeyType);
				blob.WriteBlob(key.DsaKey.P);
				blob.WriteBlob(key.DsaKey.Q);
				blob.WriteBlob(key.DsaKey.G);
				blob.WriteBlob(key.DsaKey.Y);
			}
			else if (key.KeyType == 3)
			{
				blob.WriteString(EcdsaKeyTypeName(key.EcdsaKey.CurveId));
				blob.WriteString(EcCurveInfo.GetCurveName(key.EcdsaKey.CurveId));
				EcCurveInfo point = new EcCurveInfo();
				point.CurveId = key.EcdsaKey.CurveId;
				point.X = EcCurveInfo.PadToLength(key.EcdsaKey.X, point.GetFieldSize());
				point.Y = EcCurveInfo.PadToLength(key.EcdsaKey.Y, point.GetFieldSize());
				blob.WriteBlob(point.EncodePoint(false));
			}
			else if (key.KeyType == 4)
			{
				blob.WriteString(EdKeyTypeName(key.EdDsaKey.CurveId));
				blob.WriteBlob(key.EdDsaKey.PublicKey);
			}
			else
			{
				throw new CryptoException(288, "Unsupported key algorithm");
			}
			return blob.ToArray();
		}

		private static string EcdsaKeyTypeName(int curve)
		{
			switch (curve)
			{
				case 0: return EcdsaP256KeyType;
				case 1: return EcdsaP384KeyType;
				case 2: return EcdsaP521KeyType;
			}
			throw new CryptoException(288, "Unsupported key algorithm");
		}

		private static string EdKeyTypeName(int curve)
		{
			switch (curve)
			{
				case 3: return Ed25519KeyType;
				case 4: return Ed448KeyType;
			}
			throw new CryptoException(288, "Invalid EdDSA algorithm.");
		}

		/// <summary>
		/// The public key as an SSH2 armored block ("---- BEGIN SSH2 PUBLIC KEY ----", lines of
		/// lineLength) or as the one line "type base64 comment" of authorized_keys.
		/// </summary>
		public static string ExportSshPublicKey(CryptoKeyStore key, bool ssh2Format, int lineLength, string comment)
		{
			if (comment == null)
			{
				comment = "";
			}
			byte[] blob = BuildSshPublicBlob(key);
			if (ssh2Format)
			{
				return ByteUtil.GetString(ByteUtil.EncodePem(blob, "SSH2 PUBLIC KEY", 4, lineLength, comment));
			}
			string type = new DataBuffer(blob).ReadString();
			string line = type + " " + Convert.ToBase64String(blob);
			if (comment.Length > 0)
			{
				line = line + " " + comment;
			}
			return line;
		}

		/// <summary>
		/// The SSH2 (SSH Communications) private key file: RSA, DSA or ECDSA values as bit counts
		/// and bytes, in the container with its magic number, encrypted with 3des-cbc when a
		/// password is given.
		/// </summary>
		public static string ExportSsh2PrivateKey(CryptoKeyStore key, int lineLength, string comment, string password)
		{
			if (comment == null)
			{
				comment = "";
			}
			DataBuffer body = new DataBuffer();
			body.WriteUInt32(0);
			if (key.KeyType == 1)
			{
				RSAParameters rsa = key.ExportRsaPrivateParameters();
				foreach (byte[] value in new byte[][] { rsa.Exponent, rsa.D, rsa.Modulus, rsa.InverseQ, rsa.Q, rsa.P })
				{
					body.WriteUInt32(8 * value.Length);
					body.AppendBytes(value);
				}
			}
			else if (key.KeyType == 2)
			{
				DSAParameters dsa = key.ExportDsaPrivateParameters();
				body.WriteUInt32(0);
				foreach (byte[] value in new byte[][] { dsa.P, dsa.G, dsa.Q, dsa.Y, dsa.X })
				{
					body.WriteUInt32(8 * value.Length);
					body.AppendBytes(value);
				}
			}
			else if (key.KeyType == 3)
			{
				body.WriteUInt32(1);
				body.WriteString(EcCurveInfo.GetCurveName(key.EcdsaKey.CurveId));
				body.WriteUInt32(8 * key.EcdsaKey.D.Length);
				body.AppendBytes(key.EcdsaKey.D);
			}
			else
			{
				throw new CryptoException(288, "Unsupported key algorithm");
			}
			body.SetInt32At(0, body.Length());
			string keyTypeName = key.KeyType == 1 ? "if-modn{sign{rsa-pkcs1-sha1},encrypt{rsa-pkcs1v2-oaep}}" : (key.KeyType == 2 ? "dl-modp{sign{dsa-nist-sha1},dh{plain}}" : "ec-modp");
			string cipherName = password.Length > 0 ? "3des-cbc" : "none";
			DataBuffer container = new DataBuffer();
			container.WriteUInt32(1064303083);
			container.WriteUInt32(0);
			container.WriteString(keyTypeName);
			container.WriteString(cipherName);
			byte[] keyData = body.ToArray();
			if (password.Length > 0)
			{
				keyData = EncryptPemPayload(keyData, password, cipherName, null, true, null, 0, null);
			}
			container.WriteBlob(keyData);
			container.SetInt32At(4, container.Length());
			return ByteUtil.GetString(ByteUtil.EncodePem(container.ToArray(), "SSH2 ENCRYPTED PRIVATE KEY", 4, lineLength, comment));
		}

		/// <summary>
		/// The OpenSSH private key file ("openssh-key-v1"): one key, with the comment inside the
		/// private section; with a password, aes256-cbc under bcrypt_pbkdf (16 rounds).
		/// </summary>
		public static string ExportOpenSshPrivateKey(CryptoKeyStore key, string password, string comment)
		{
			const int blockSize = 16;
			const int rounds = 16;
			bool encrypted = !ByteUtil.IsNullOrEmpty(password);
			string cipherName = encrypted ? "aes256-cbc" : "none";
			string kdfName = encrypted ? "bcrypt" : "none";
			byte[] cipherKey = new byte[32];
			byte[] cipherIv = new byte[blockSize];
			DataBuffer output = new DataBuffer();
			output.AppendBytes(Encoding.ASCII.GetBytes(OpenSshKeyMagic + "\0"));
			output.WriteString(cipherName);
			output.WriteString(kdfName);
			try
			{
				if (encrypted)
				{
					byte[] salt = BigNumberHelper.RandomBytes(16);
					DeriveOpenSshKey(password, kdfName, salt, rounds, cipherKey, cipherIv);
					DataBuffer kdfOptions = new DataBuffer();
					kdfOptions.WriteBlob(salt);
					kdfOptions.WriteUInt32(rounds);
					output.WriteBlob(kdfOptions.ToArray());
				}
				else
				{
					output.WriteString("");
				}
				output.WriteUInt32(1);
				byte[] publicBlob = BuildSshPublicBlob(key);
				output.WriteBlob(publicBlob);
				int check = BitConverter.ToInt32(BigNumberHelper.RandomBytes(4), 0);
				DataBuffer privateBlob = new DataBuffer();
				privateBlob.WriteUInt32(check);
				privateBlob.WriteUInt32(check);
				if (key.IsRsa())
				{
					RSAParameters rsa = key.ExportRsaPrivateParameters();
					privateBlob.WriteString(RsaKeyType);
					foreach (byte[] value in new byte[][] { rsa.Modulus, rsa.Exponent, rsa.D, rsa.InverseQ, rsa.P, rsa.Q })
					{
						privateBlob.WriteMpint(value, 0, value.Length);
					}
				}
				else if (key.IsDsa())
				{
					DSAParameters dsa = key.ExportDsaPrivateParameters();
					privateBlob.WriteString(DsaKeyType);
					foreach (byte[] value in new byte[][] { dsa.P, dsa.Q, dsa.G, dsa.Y, dsa.X })
					{
						privateBlob.WriteMpint(value, 0, value.Length);
					}
				}
				else if (key.IsEcdsa())
				{
					EcCurveInfo ecdsa = key.ExportEcdsaPrivateParameters();
					privateBlob.WriteString(EcdsaKeyTypeName(ecdsa.CurveId));
					privateBlob.WriteString(EcCurveInfo.GetCurveName(ecdsa.CurveId));
					privateBlob.WriteBlob(ecdsa.EncodePoint(false));
					privateBlob.WriteMpint(ecdsa.D, 0, ecdsa.D.Length);
				}
				else if (key.IsEdDsa())
				{
					EcCurveInfo eddsa = key.ExportEdDsaPrivateParameters();
					privateBlob.WriteString(EdKeyTypeName(eddsa.CurveId));
					privateBlob.WriteBlob(eddsa.PublicKey);
					byte[] combined = new byte[eddsa.PrivateKey.Length + eddsa.PublicKey.Length];
					Array.Copy(eddsa.PrivateKey, 0, combined, 0, eddsa.PrivateKey.Length);
					Array.Copy(eddsa.PublicKey, 0, combined, eddsa.PrivateKey.Length, eddsa.PublicKey.Length);
					privateBlob.WriteBlob(combined);
				}
				else
				{
					throw new CryptoException("Unsupported key algorithm.");
				}
				privateBlob.WriteString(comment ?? "");
				int padding = blockSize - privateBlob.Length() % blockSize;
				for (int i = 0; i < padding; i++)
				{
					privateBlob.WriteByte(i + 1);
				}
				byte[] privateData = privateBlob.ToArray();
				if (encrypted)
				{
					SymmetricAlgorithm aes = BigNumberHelper.CreateSymmetric("aes");
					BigNumberHelper.SetMode(aes, CipherMode.CBC);
					BigNumberHelper.SetPadding(aes, PaddingMode.None);
					privateData = aes.CreateEncryptor(cipherKey, cipherIv).TransformFinalBlock(privateData, 0, privateData.Length);
				}
				output.WriteBlob(privateData);
			}
			catch (CryptographicException ex)
			{
				throw new CryptoException(271, "Failed to encode OpenSSH private key: " + CryptoException.GetMessage(ex));
			}
			return ByteUtil.GetString(ByteUtil.EncodePem(output.ToArray(), "OPENSSH PRIVATE KEY", 5, 70, ""));
		}

		/// <summary>
		/// The PuTTY private key file (version 2): RSA, DSA, ECDSA or EdDSA; with a password the
		/// private blob is encrypted with aes256-cbc under the SHA-1 passphrase key. The MAC is
		/// HMAC-SHA1 over the names and blobs.
		/// </summary>
		public static byte[] ExportPpk(CryptoKeyStore key, string password, string comment)
		{
			if (password == null)
			{
				password = "";
			}
			string keyComment = comment ?? "";
			string encryption = password.Length > 0 ? "aes256-cbc" : "none";
			byte[] publicBlob = BuildSshPublicBlob(key);
			string algorithm = new DataBuffer(publicBlob).ReadString();
			DataBuffer privateBlob = new DataBuffer();
			if (key.KeyType == 1)
			{
				RSAParameters rsa = key.ExportRsaPrivateParameters();
				foreach (byte[] value in new byte[][] { rsa.D, rsa.P, rsa.Q, rsa.InverseQ })
				{
					privateBlob.WriteMpint(value, 0, value.Length);
				}
			}
			else if (key.KeyType == 2)
			{
				byte[] x = key.ExportDsaPrivateParameters().X;
				privateBlob.WriteMpint(x, 0, x.Length);
			}
			else if (key.KeyType == 3)
			{
				byte[] d = key.ExportEcdsaPrivateParameters().D;
				privateBlob.WriteMpint(d, 0, d.Length);
			}
			else
			{
				privateBlob.WriteBlob(key.ExportEdDsaPrivateParameters().PrivateKey);
			}
			if (keyComment.Length == 0)
			{
				keyComment = (key.KeyType == 1 ? "rsa" : (key.KeyType == 2 ? "dsa" : (key.KeyType == 3 ? "ecdsa" : "eddsa"))) + "-key-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
			}
			if (password.Length > 0)
			{
				int padding = (16 - privateBlob.Length() % 16) % 16;
				if (padding > 0)
				{
					privateBlob.AppendBytes(ByteUtil.CopyRange(BigNumberHelper.ComputeHash("SHA1", privateBlob.ToArray()), 0, padding));
				}
			}
			byte[] privateData = privateBlob.ToArray();
			byte[] macKeySource = Encoding.UTF8.GetBytes("putty-private-key-file-mac-key" + password);
			DataBuffer macData = new DataBuffer();
			macData.WriteString(algorithm);
			macData.WriteString(encryption);
			macData.WriteString(keyComment);
			macData.WriteBlob(publicBlob);
			macData.WriteBlob(privateData);
			KeyedHashAlgorithm hmac = BigNumberHelper.CreateKeyedHash("HMACSHA1");
			CryptoCompat.SetKeyedHashKey(hmac, BigNumberHelper.ComputeHash("SHA1", macKeySource));
			string mac = ByteUtil.ToHex(hmac.ComputeHash(macData.ToArray())).ToLower(CultureInfo.InvariantCulture);
			if (password.Length > 0)
			{
				byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
				byte[] cipherKey = new byte[32];
				byte[] first = BigNumberHelper.ComputeHash("SHA1", ByteUtil.Concat(new byte[] { 0, 0, 0, 0 }, passwordBytes));
				byte[] second = BigNumberHelper.ComputeHash("SHA1", ByteUtil.Concat(new byte[] { 0, 0, 0, 1 }, passwordBytes));
				Array.Copy(first, 0, cipherKey, 0, 20);
				Array.Copy(second, 0, cipherKey, 20, 12);
				SymmetricAlgorithm aes = BigNumberHelper.CreateSymmetric("aes");
				BigNumberHelper.SetMode(aes, CipherMode.CBC);
				BigNumberHelper.SetPadding(aes, PaddingMode.None);
				privateData = aes.CreateEncryptor(cipherKey, new byte[16]).TransformFinalBlock(privateData, 0, privateData.Length);
			}
			string publicLines = Encoding.ASCII.GetString(ByteUtil.EncodeBase64(publicBlob, 0, publicBlob.Length, true, 64)).TrimEnd('\r', '\n');
			string privateLines = Encoding.ASCII.GetString(ByteUtil.EncodeBase64(privateData, 0, privateData.Length, true, 64)).TrimEnd('\r', '\n');
			return Encoding.ASCII.GetBytes("PuTTY-User-Key-File-2: " + algorithm + "\r\n" + "Encryption: " + encryption + "\r\n" + "Comment: " + keyComment + "\r\n" + "Public-Lines: " + (publicBlob.Length + 47) / 48 + "\r\n" + publicLines + "\r\n" + "Private-Lines: " + (privateData.Length + 47) / 48 + "\r\n" + privateLines + "\r\n" + "Private-MAC: " + mac + "\r\n");
		}

		/// <summary>
		/// The key as a JSON Web Key; members kept from the JWK it was read from (Metadata entries
		/// "JWK_" + kind + "_" + name) are written back after the key's own.
		/// </summary>
		public static string ExportJwk(CryptoKeyStore key, bool includePrivate)
		{
			StringBuilder builder = new StringBuilder("{");
			if (key.KeyType == 1)
			{
				RSAParameters rsa = includePrivate ? key.ExportRsaPrivateParameters() : key.RsaKey;
				builder.Append("\"kty\":\"RSA\"");
				AppendJwkMember(builder, "n", StripLeadingZero(rsa.Modulus));
				AppendJwkMember(builder, "e", StripLeadingZero(rsa.Exponent));
				if (includePrivate)
				{
					AppendJwkMember(builder, "d", StripLeadingZero(rsa.D));
					AppendJwkMember(builder, "p", StripLeadingZero(rsa.P));
					AppendJwkMember(builder, "q", StripLeadingZero(rsa.Q));
					AppendJwkMember(builder, "dp", StripLeadingZero(rsa.DP));
					AppendJwkMember(builder, "dq", StripLeadingZero(rsa.DQ));
					AppendJwkMember(builder, "qi", StripLeadingZero(rsa.InverseQ));
				}
			}
			else if (key.KeyType == 3)
			{
				EcCurveInfo ec = key.EcdsaKey;
				string curve;
				switch (ec.CurveId)
				{
					case 0: curve = "P-256"; break;
					case 1: curve = "P-384"; break;
					case 2: curve = "P-521"; break;
					default: throw new CryptoException(283, "Unsupported algorithm.");
				}
				builder.Append("\"kty\":\"EC\",\"crv\":\"" + curve + "\"");
				int size = ec.GetFieldSize();
				AppendJwkMember(builder, "x", EcCurveInfo.PadToLength(ec.X, size));
				AppendJwkMember(builder, "y", EcCurveInfo.PadToLength(ec.Y, size));
				if (includePrivate)
				{
					AppendJwkMember(builder, "d", EcCurveInfo.PadToLength(ec.D, size));
				}
			}
			else if (key.KeyType == 4)
			{
				EcCurveInfo ed = key.EdDsaKey;
				string curve;
				switch (ed.CurveId)
				{
					case 3: curve = "Ed25519"; break;
					case 4: curve = "Ed448"; break;
					case 5: curve = "X25519"; break;
					case 6: curve = "X448"; break;
					default: throw new CryptoException(283, "Unsupported algorithm.");
				}
				builder.Append("\"kty\":\"OKP\",\"crv\":\"" + curve + "\"");
				AppendJwkMember(builder, "x", ed.PublicKey);
				if (includePrivate)
				{
					AppendJwkMember(builder, "d", ed.PrivateKey);
				}
			}
			else
			{
				throw new CryptoException(288, "Unsupported key algorithm.");
			}
			if (key.Metadata != null)
			{
				foreach (DictionaryEntry entry in key.Metadata)
				{
					string name = entry.Key as string;
					if (name == null || !name.StartsWith("JWK_", StringComparison.Ordinal) || name.Length < 7)
					{
						continue;
					}
					int kind = name[4] - '0';
					name = name.Substring(6);
					if ("kty".Equals(name) || "crv".Equals(name) || "x".Equals(name) || "y".Equals(name) || "d".Equals(name) || "n".Equals(name) || "e".Equals(name) || "p".Equals(name) || "q".Equals(name) || "dp".Equals(name) || "dq".Equals(name) || "qi".Equals(name))
					{
						continue;
					}
					if (kind == 5)
					{
						builder.Append(",\"" + name + "\":null");
					}
					else if (kind == 2)
					{
						builder.Append(",\"" + name + "\":\"" + entry.Value + "\"");
					}
					else
					{
						builder.Append(",\"" + name + "\":" + entry.Value);
					}
				}
			}
			builder.Append("}");
			return builder.ToString();
		}

		private static void AppendJwkMember(StringBuilder builder, string name, byte[] value)
		{
			builder.Append(",\"" + name + "\":\"" + ByteUtil.Base64UrlEncode(value) + "\"");
		}
	}
}
