/*
 * Maps hash algorithm OIDs to lowercase names and back, reports cipher key sizes and RSA padding
 * scheme names, and collects the dotted OID strings used by the certificate and PKCS#12 code.
 * Every lookup compares against the constants with string.Equals or
 * ByteArrayHelper.EqualsIgnoreCase, so an OID must be passed in exactly the same dotted form.
 */
using System;

namespace Certificates
{
	internal class ObjectIdentifiers
	{
		/// <summary>
		/// Turns any exception from HashNameFromOid, whether from an unknown OID or a null
		/// argument, into the empty string, so callers cannot tell those cases apart.
		/// </summary>
		public static string TryHashNameFromOid(string oid)
		{
			string result;
			try
			{
				result = ObjectIdentifiers.HashNameFromOid(oid);
			}
			catch (Exception)
			{
				result = "";
			}
			return result;
		}

		/// <summary>
		/// Checks the families in order MD5, SHA-1, SHA-256, SHA-384, SHA-512, SHA-224. Each
		/// accepts the bare hash OID and, except MD5, the matching RSA signature OID, and SHA-256
		/// also accepts DsaWithSha256. Example: Sha384WithRsa gives "sha384". ECDSA OIDs,
		/// Md5WithRsa, DsaWithSha1 and Sha1WithRsaOiw are not matched and throw CngException.
		/// </summary>
		public static string HashNameFromOid(string oid)
		{
			bool isMd5 = oid.Equals(ObjectIdentifiers.Md5);
			string result;
			if (isMd5)
			{
				result = "md5";
			}
			else
			{
				bool isSha1 = oid.Equals(ObjectIdentifiers.Sha1) || oid.Equals(ObjectIdentifiers.Sha1WithRsa);
				if (isSha1)
				{
					result = "sha1";
				}
				else
				{
					bool isSha256 = oid.Equals(ObjectIdentifiers.Sha256) || oid.Equals(ObjectIdentifiers.Sha256WithRsa) || oid.Equals(ObjectIdentifiers.DsaWithSha256);
					if (isSha256)
					{
						result = "sha256";
					}
					else
					{
						bool isSha384 = oid.Equals(ObjectIdentifiers.Sha384) || oid.Equals(ObjectIdentifiers.Sha384WithRsa);
						if (isSha384)
						{
							result = "sha384";
						}
						else
						{
							bool isSha512 = oid.Equals(ObjectIdentifiers.Sha512) || oid.Equals(ObjectIdentifiers.Sha512WithRsa);
							if (isSha512)
							{
								result = "sha512";
							}
							else
							{
								bool isSha224 = oid.Equals(ObjectIdentifiers.Sha224) || oid.Equals(ObjectIdentifiers.Sha224WithRsa);
								if (!isSha224)
								{
									throw new CngException("Unknown hash oid:" + oid);
								}
								result = "sha224";
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Inverse of HashNameFromOid, case-insensitive and accepting both "sha256" and "sha-256"
		/// spellings (MD5 only as "md5"). It returns the bare hash OID, never a signature OID, so
		/// HashNameFromOid(HashOidFromName(x)) gives back the name, while an RSA signature OID sent
		/// the other way comes back as the bare hash OID. Unknown names throw with the "Unknown
		/// hash oid" message.
		/// </summary>
		public static string HashOidFromName(string name)
		{
			bool isMd5 = ByteArrayHelper.EqualsIgnoreCase(name, "md5");
			string result;
			if (isMd5)
			{
				result = ObjectIdentifiers.Md5;
			}
			else
			{
				bool isSha1 = ByteArrayHelper.EqualsIgnoreCase(name, "sha1") || ByteArrayHelper.EqualsIgnoreCase(name, "sha-1");
				if (isSha1)
				{
					result = ObjectIdentifiers.Sha1;
				}
				else
				{
					bool isSha256 = ByteArrayHelper.EqualsIgnoreCase(name, "sha256") || ByteArrayHelper.EqualsIgnoreCase(name, "sha-256");
					if (isSha256)
					{
						result = ObjectIdentifiers.Sha256;
					}
					else
					{
						bool isSha384 = ByteArrayHelper.EqualsIgnoreCase(name, "sha384") || ByteArrayHelper.EqualsIgnoreCase(name, "sha-384");
						if (isSha384)
						{
							result = ObjectIdentifiers.Sha384;
						}
						else
						{
							bool isSha512 = ByteArrayHelper.EqualsIgnoreCase(name, "sha512") || ByteArrayHelper.EqualsIgnoreCase(name, "sha-512");
							if (isSha512)
							{
								result = ObjectIdentifiers.Sha512;
							}
							else
							{
								bool isSha224 = ByteArrayHelper.EqualsIgnoreCase(name, "sha224") || ByteArrayHelper.EqualsIgnoreCase(name, "sha-224");
								if (!isSha224)
								{
									throw new CngException("Unknown hash oid:" + name);
								}
								result = ObjectIdentifiers.Sha224;
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Only the exact OAEP OID yields "RSAES-OAEP"; every other string, including unrelated
		/// OIDs, yields the PKCS#1 v1.5 name. A null oid throws from the Equals call.
		/// </summary>
		public static string GetEncryptionSchemeName(string oid)
		{
			bool isOaep = oid.Equals(ObjectIdentifiers.RsaesOaep);
			string result;
			if (isOaep)
			{
				result = "RSAES-OAEP";
			}
			else
			{
				result = "RSAES-PKCS1-v1_5";
			}
			return result;
		}

		/// <summary>
		/// Same pattern: only the PSS OID gives "RSASSA-PSS", and anything else gives the PKCS#1
		/// v1.5 signature name.
		/// </summary>
		public static string GetSignatureSchemeName(string oid)
		{
			bool isPss = oid.Equals(ObjectIdentifiers.RsaPss);
			string result;
			if (isPss)
			{
				result = "RSASSA-PSS";
			}
			else
			{
				result = "RSASSA-PKCS1-v1_5";
			}
			return result;
		}

		/// <summary>
		/// Returns the key size in bits for the listed CBC ciphers and RC4, or -1 for any other
		/// OID, including the AES GCM and CCM ones, so callers must check for -1. DES reports 64
		/// because its 8-byte key includes parity bits, and Triple DES reports 192.
		/// </summary>
		public static int GetCipherKeySize(string oid)
		{
			bool isRc2 = oid.Equals(ObjectIdentifiers.Rc2Cbc);
			int result;
			if (isRc2)
			{
				result = 128;
			}
			else
			{
				bool isTripleDes = oid.Equals(ObjectIdentifiers.TripleDesCbc);
				if (isTripleDes)
				{
					result = 192;
				}
				else
				{
					bool isDes = oid.Equals(ObjectIdentifiers.DesCbc);
					if (isDes)
					{
						result = 64;
					}
					else
					{
						bool isRc4 = oid.Equals(ObjectIdentifiers.Rc4);
						if (isRc4)
						{
							result = 128;
						}
						else
						{
							bool isAes128 = oid.Equals(ObjectIdentifiers.Aes128Cbc);
							if (isAes128)
							{
								result = 128;
							}
							else
							{
								bool isAes192 = oid.Equals(ObjectIdentifiers.Aes192Cbc);
								if (isAes192)
								{
									result = 192;
								}
								else
								{
									bool isAes256 = oid.Equals(ObjectIdentifiers.Aes256Cbc);
									if (isAes256)
									{
										result = 256;
									}
									else
									{
										result = -1;
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// DSA key and signature identifiers; DsaWithSha256 lies under the NIST arc rather than the
		/// DSA one.
		/// </summary>
		public const string DsaKey = "1.2.840.10040.4.1";

		public const string DsaWithSha1 = "1.2.840.10040.4.3";

		public const string DsaWithSha256 = "2.16.840.1.101.3.4.3.2";

		/// <summary>
		/// PKCS#1 arc: RSA key, signature-with-hash, MGF1, PSS and OAEP identifiers, not listed in
		/// numeric order.
		/// </summary>
		public const string RsaEncryption = "1.2.840.113549.1.1.1";

		public const string Md2WithRsa = "1.2.840.113549.1.1.2";

		public const string Md5WithRsa = "1.2.840.113549.1.1.4";

		public const string Sha1WithRsa = "1.2.840.113549.1.1.5";

		public const string Mgf1 = "1.2.840.113549.1.1.8";

		public const string PSpecified = "1.2.840.113549.1.1.9";

		public const string RsaPss = "1.2.840.113549.1.1.10";

		public const string Sha256WithRsa = "1.2.840.113549.1.1.11";

		public const string Sha384WithRsa = "1.2.840.113549.1.1.12";

		public const string Sha512WithRsa = "1.2.840.113549.1.1.13";

		public const string Sha224WithRsa = "1.2.840.113549.1.1.14";

		public const string RsaesOaep = "1.2.840.113549.1.1.7";

		/// <summary>
		/// Elliptic-curve public key and ECDSA signature identifiers, none of which HashNameFromOid
		/// recognises.
		/// </summary>
		public const string EcPublicKey = "1.2.840.10045.2.1";

		public const string EcdsaSha1 = "1.2.840.10045.4.1";

		public const string EcdsaWithSha224 = "1.2.840.10045.4.3.1";

		public const string EcdsaWithSha256 = "1.2.840.10045.4.3.2";

		public const string EcdsaWithSha384 = "1.2.840.10045.4.3.3";

		public const string EcdsaWithSha512 = "1.2.840.10045.4.3.4";

		/// <summary>
		/// Identifiers from the 1.3.101 arc, each naming both the curve and the algorithm, so no
		/// separate curve OID goes with them.
		/// </summary>
		public const string X25519 = "1.3.101.110";

		public const string X448 = "1.3.101.111";

		public const string Ed25519 = "1.3.101.112";

		public const string Ed448 = "1.3.101.113";

		/// <summary>
		/// Named curves: P-256 sits under the ANSI X9.62 arc, while P-384 and P-521 sit under the
		/// SECG arc.
		/// </summary>
		public const string P256Curve = "1.2.840.10045.3.1.7";

		public const string P384Curve = "1.3.132.0.34";

		public const string P521Curve = "1.3.132.0.35";

		/// <summary>
		/// CMS content-type identifiers.
		/// </summary>
		public const string DataContentType = "1.2.840.113549.1.7.1";

		public const string EnvelopedDataContentType = "1.2.840.113549.1.7.3";

		public const string SignedDataContentType = "1.2.840.113549.1.7.2";

		public const string EncryptedDataContentType = "1.2.840.113549.1.7.6";

		public const string AuthEnvelopedDataType = "1.2.840.113549.1.9.16.1.23";

		public const string TstInfoContentType = "1.2.840.113549.1.9.16.1.4";

		/// <summary>
		/// PKCS#9 attribute identifiers, including the friendly-name and local-key-id attributes
		/// carried by PKCS#12 bags, and the certificate bag type that CertBag matches as a literal.
		/// </summary>
		public const string UnstructuredName = "1.2.840.113549.1.9.2";

		public const string ContentTypeAttribute = "1.2.840.113549.1.9.3";

		public const string MessageDigestAttribute = "1.2.840.113549.1.9.4";

		public const string SigningTimeAttribute = "1.2.840.113549.1.9.5";

		public const string UnstructuredAddress = "1.2.840.113549.1.9.8";

		public const string SmimeCapabilities = "1.2.840.113549.1.9.15";

		public const string SmimeDigestType = "1.2.840.113549.1.9.16.1.9";

		public const string SmimeEncryptionAlgorithm = "1.2.840.113549.1.9.16.3.8";

		public const string FriendlyNameAttribute = "1.2.840.113549.1.9.20";

		public const string LocalKeyIdAttribute = "1.2.840.113549.1.9.21";

		public const string X509CertificateBagType = "1.2.840.113549.1.9.22.1";

		/// <summary>
		/// PKCS#12 password-based encryption schemes; each name gives the cipher and key length,
		/// for example PbeSha1Rc2_40 is RC2 with a 40-bit key.
		/// </summary>
		public const string PbeSha1Rc4_128 = "1.2.840.113549.1.12.1.1";

		public const string PbeSha1Rc4_40 = "1.2.840.113549.1.12.1.2";

		public const string PbeSha1TripleDes = "1.2.840.113549.1.12.1.3";

		public const string PbeSha1Rc2_128 = "1.2.840.113549.1.12.1.4";

		public const string PbeSha1Rc2_40 = "1.2.840.113549.1.12.1.5";

		public const string PbeSha1TripleDes2Key = "1.2.840.113549.1.12.1.6";

		/// <summary>
		/// PKCS#12 bag types; SafeBag compares BagId with these same three strings, written as
		/// literals, to pick KeyBag, ShroudedKeyBag or CertBag.
		/// </summary>
		public const string Pkcs12KeyBag = "1.2.840.113549.1.12.10.1.1";

		public const string Pkcs12ShroudedKeyBag = "1.2.840.113549.1.12.10.1.2";

		public const string Pkcs12CertBag = "1.2.840.113549.1.12.10.1.3";

		/// <summary>
		/// Digest and cipher identifiers under the RSA arc; Rc2Cbc, Rc4 and TripleDesCbc feed
		/// GetCipherKeySize.
		/// </summary>
		public const string Md5 = "1.2.840.113549.2.5";

		public const string Rc2Cbc = "1.2.840.113549.3.2";

		public const string Rc4 = "1.2.840.113549.3.4";

		public const string TripleDesCbc = "1.2.840.113549.3.7";

		public const string LocalKeySetIdAttribute = "1.3.6.1.4.1.311.17.1";

		public const string EnrollmentAgentAttribute = "1.3.6.1.4.1.311.20.2.3";

		public const string PrivateDataAttribute = "1.3.6.1.4.1.311.25.1";

		public const string PkixExtensionUsage = "1.3.6.1.5.5.7.12.3";

		/// <summary>
		/// OIW identifiers: DES-CBC and SHA-1 are used by the lookups above, but Sha1WithRsaOiw is
		/// not recognised by HashNameFromOid.
		/// </summary>
		public const string DesCbc = "1.3.14.3.2.7";

		public const string Sha1 = "1.3.14.3.2.26";

		public const string Sha1WithRsaOiw = "1.3.14.3.2.29";

		/// <summary>
		/// NIST hash arc; these are the OIDs HashOidFromName returns.
		/// </summary>
		public const string Sha256 = "2.16.840.1.101.3.4.2.1";

		public const string Sha384 = "2.16.840.1.101.3.4.2.2";

		public const string Sha512 = "2.16.840.1.101.3.4.2.3";

		public const string Sha224 = "2.16.840.1.101.3.4.2.4";

		/// <summary>
		/// Aes is the arc prefix, not a usable algorithm identifier; only the three CBC entries
		/// have sizes in GetCipherKeySize.
		/// </summary>
		public const string Aes = "2.16.840.1.101.3.4.1";

		public const string Aes128Cbc = "2.16.840.1.101.3.4.1.2";

		public const string Aes192Cbc = "2.16.840.1.101.3.4.1.22";

		public const string Aes256Cbc = "2.16.840.1.101.3.4.1.42";

		public const string Aes128Gcm = "2.16.840.1.101.3.4.1.6";

		public const string Aes192Gcm = "2.16.840.1.101.3.4.1.26";

		public const string Aes256Gcm = "2.16.840.1.101.3.4.1.46";

		public const string Aes128Ccm = "2.16.840.1.101.3.4.1.7";

		public const string Aes192Ccm = "2.16.840.1.101.3.4.1.27";

		public const string Aes256Ccm = "2.16.840.1.101.3.4.1.47";

		public const string SmimeCompressionAlgorithm = "1.2.840.113549.1.9.16.3.18";

		/// <summary>
		/// X.520 attribute types used in distinguished names.
		/// </summary>
		public const string CommonNameAttribute = "2.5.4.3";

		public const string SurnameAttribute = "2.5.4.4";

		public const string SerialNumberAttribute = "2.5.4.5";

		public const string CountryAttribute = "2.5.4.6";

		public const string LocalityAttribute = "2.5.4.7";

		public const string StateAttribute = "2.5.4.8";

		public const string StreetAttribute = "2.5.4.9";

		public const string OrganizationAttribute = "2.5.4.10";

		public const string OrganizationalUnitAttribute = "2.5.4.11";

		public const string TitleAttribute = "2.5.4.12";

		public const string PostalCodeAttribute = "2.5.4.17";

		public const string TelephoneAttribute = "2.5.4.20";

		public const string GivenNameAttribute = "2.5.4.42";

		public const string InitialsAttribute = "2.5.4.43";

		public const string OrganizationIdentifierAttribute = "2.5.4.97";

		/// <summary>
		/// Attributes from the 0.9.2342.19200300.100.1 arc plus the PKCS#9 e-mail address
		/// attribute.
		/// </summary>
		public const string UserIdAttribute = "0.9.2342.19200300.100.1.1";

		public const string MailAttribute = "0.9.2342.19200300.100.1.3";

		public const string EmailAddressAttribute = "1.2.840.113549.1.9.1";

		public const string DomainComponentAttribute = "0.9.2342.19200300.100.1.25";

		/// <summary>
		/// X.509 certificate extension identifiers under the 2.5.29 arc.
		/// </summary>
		public const string SubjectKeyIdentifierExtension = "2.5.29.14";

		public const string KeyUsageExtension = "2.5.29.15";

		public const string SubjectAltNameExtension = "2.5.29.17";

		public const string BasicConstraintsExtension = "2.5.29.19";

		public const string CrlDistributionPointsExtension = "2.5.29.31";

		public const string CertificatePoliciesExtension = "2.5.29.32";

		public const string AuthorityKeyIdentifierExtension = "2.5.29.35";

		public const string ExtendedKeyUsageExtension = "2.5.29.37";

		/// <summary>
		/// PKIX authority-information-access extension and its two access methods.
		/// </summary>
		public const string AuthorityInfoAccessExtension = "1.3.6.1.5.5.7.1.1";

		public const string OcspAccessMethod = "1.3.6.1.5.5.7.48.1";

		public const string CaIssuersAccessMethod = "1.3.6.1.5.5.7.48.2";

		/// <summary>
		/// PKCS#9 attribute that carries requested extensions in a certification request.
		/// </summary>
		public const string ExtensionRequestAttribute = "1.2.840.113549.1.9.14";

		/// <summary>
		/// Scheme names returned by GetEncryptionSchemeName and GetSignatureSchemeName; those
		/// methods use their own literals rather than these constants, so the two must be kept
		/// equal by hand.
		/// </summary>
		public const string RsaesOaepName = "RSAES-OAEP";

		public const string RsaesPkcs1Name = "RSAES-PKCS1-v1_5";

		public const string RsassaPssName = "RSASSA-PSS";

		public const string RsassaPkcs1Name = "RSASSA-PKCS1-v1_5";
	}
}
