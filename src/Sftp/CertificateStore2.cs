/*
 * Wraps a system X.509 certificate store. OpenStore opens it read-only and records a password, the
 * Find methods scan it and fill a CertificateDescriptor, and the other methods export, import,
 * add, remove or sign certificates and keys. Each method that changes the store reopens it
 * read-write, makes the change, then closes it and reopens it read-only, so OpenStore must run
 * first. FindCertificate leaves the searched subject, key filter and result descriptor in fields
 * that ExportPkcs12 and CreateCertificateRequest read later, so those methods need a prior search.
 * Lookups by name accept a match on either the friendly name or the subject, and when several
 * certificates match, the last one enumerated is used.
 */
namespace Sftp
{
	using System;
	using System.Collections;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;

	partial class CertificateStore2 : ConnectionDefaults, ICertificateProvider, IDisposable
	{
		protected internal CertificateStore2() : base(new object()) { }

		/// <summary>
		/// Open handle set by OpenStore and cleared by CloseStore; every lookup and write method
		/// dereferences it, so those methods need the store to be open.
		/// </summary>
		X509Store store = null;

		/// <summary>
		/// Result of the latest FindCertificate call, even an empty one when nothing matched.
		/// CreateCertificateRequest reads its subject as the issuer and its display name to locate
		/// the signing key.
		/// </summary>
		CertificateDescriptor certificateInfo = null;

		/// <summary>
		/// Subject from the latest FindCertificate call. ExportPkcs12 filters on it, with "*"
		/// meaning any certificate. CreateCertificateRequest uses it to find the public key.
		/// </summary>
		string subjectName = "";

		/// <summary>
		/// Password given to OpenStore. When it is non-empty, it is passed to the key encoding and
		/// to the X509Certificate2 load in AddCertificate and AddSignedCertificate.
		/// </summary>
		string storePassword = "";

		/// <summary>
		/// Copy of the key bytes from the latest FindCertificate call, used by
		/// CreateCertificateRequest as the public-key match filter.
		/// </summary>
		byte[] publicKeyFilter = ConnectionDefaults.EmptyBytes;

		public override void Dispose(bool disposing)
		{
			// Only an explicit dispose closes the store; the finalizer path goes straight to the
			// base class.
			if (disposing)
			{
				CloseStore();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// A location of 0 selects CurrentUser and any other value selects LocalMachine. The store
		/// name arrives as bytes and is turned into a string before the store is opened.
		/// </summary>
		public virtual void OpenStore(int location, byte[] storeName, string password)
		{
			this.storePassword = password;
			this.store = new X509Store(ByteUtil.BytesToString(storeName), location == 0 ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
			// Read-only is the resting mode that every write method returns the store to after it
			// adds or removes certificates.
			this.store.Open(OpenFlags.ReadOnly);
		}

		public virtual void CloseStore()
		{
			// Clearing the field makes repeated calls harmless, but any later lookup will fail
			// until OpenStore is called again.
			if (this.store != null)
			{
				this.store.Close();
				this.store = null;
			}
		}

		public virtual CertificateDescriptor FindByThumbprint(string thumbprint)
		{
			// The empty issuer, serial and subject strings mean only the thumbprint drives the
			// search.
			return FindCertificate("", "", "", null, thumbprint);
		}

		public virtual CertificateDescriptor FindBySubjectAndKey(string subject, byte[] key)
		{
			// A non-empty subject is matched exactly first and then loosely. If neither kind of
			// match succeeds, the key bytes are compared with the DER encoding of the certificate.
			return FindCertificate("", "", subject, key, null);
		}

		public virtual CertificateDescriptor FindByIssuerSerial(string issuer, string serialNumber)
		{
			return FindCertificate(issuer, serialNumber, "", null, null);
		}

		/// <summary>
		/// Exactly one criterion is used, chosen in this order: a thumbprint, then an issuer and
		/// serial pair, then a subject or key. Later matches replace earlier ones, so the last
		/// matching certificate wins. The exception is a loose subject match, which only fills an
		/// empty slot and so never displaces an exact match. The subject and key are stored in
		/// fields for later calls.
		/// </summary>
		public virtual CertificateDescriptor FindCertificate(string issuer, string serialNumber, string subject, byte[] key, string thumbprint)
		{
			X509Certificate2 found = null;
			subjectName = subject;
			publicKeyFilter = ByteUtil.CloneBytes(key);
			string hashAlgorithm = null;
			// The hex length picks the hash: 32 digits is a 16-byte MD5 digest, 40 is a 20-byte
			// SHA1 digest and 64 is a 32-byte SHA256 digest. Any other non-empty length throws
			// error 272 before the store is scanned.
			if (thumbprint != null && thumbprint.Length > 0)
			{
				// Lower-casing lets a thumbprint typed in capitals match, since both sides of each
				// comparison are compared as lowercase text.
				thumbprint = thumbprint.ToLower();
				if (thumbprint.Length == 32)
				{
					hashAlgorithm = "MD5";
				}
				else if (thumbprint.Length == 40)
				{
					hashAlgorithm = "SHA1";
				}
				else if (thumbprint.Length == 64)
				{
					hashAlgorithm = "SHA256";
				}
				else
				{
					throw new CryptoException(272, "Unsupported thumbprint hash algorithm.");
				}
			}
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (thumbprint != null && thumbprint.Length > 0)
				{
					// For SHA1, the thumbprint the platform already provides is tried first; if it
					// differs, a hash of the raw certificate bytes is computed and compared.
					if (hashAlgorithm.Equals("SHA1") && current.Thumbprint.ToLower().Equals(thumbprint))
					{
						found = current;
					}
					else if (KeyFileReader.ComputeHashString(hashAlgorithm, current.RawData).Equals(thumbprint))
					{
						found = current;
					}
				}
				else if (issuer.Length > 0 && serialNumber.Length > 0)
				{
					// Issuer and serial must both be non-empty, and both are compared as exact,
					// case-sensitive strings.
					if (issuer.Equals(current.Issuer) && serialNumber.Equals(current.SerialNumber))
					{
						found = current;
					}
				}
				else if (subject.Length > 0 && subject.Equals(current.Subject))
				{
					found = current;
				}
				else if (found == null && subject.Length > 0 && KeyFileReader.SubjectMatches(subject, current.Subject))
				{
					found = current;
				}
				else if (ByteUtil.BytesEqual(KeyFileReader.DecryptIfEncrypted(key), current.Export(X509ContentType.Cert)))
				{
					found = current;
				}
			}
			// A fresh descriptor replaces the previous result even when nothing matched, so
			// callers get an empty descriptor rather than null, and state from the previous search
			// is dropped.
			certificateInfo = new CertificateDescriptor();
			if (found == null)
			{
				return certificateInfo;
			}
			certificateInfo.SetEncoded(ByteUtil.CloneBytes(found.RawData));
			certificateInfo.SetEffectiveDate(FormatValidFrom(found));
			certificateInfo.SetExpirationDate(FormatValidTo(found));
			certificateInfo.SetExtensions(GetExtensions(found));
			// Issuer and subject are stored with their name components in reversed order; the raw
			// encoded names are stored alongside them.
			certificateInfo.SetIssuer(ReverseDistinguishedName(found.Issuer));
			certificateInfo.SetIssuerEncoded(KeyFileReader.EncodeBytes(found.IssuerName.RawData, true));
			certificateInfo.SetDisplayName(GetDisplayName(found));
			certificateInfo.SetPublicKeyAlgorithm(GetKeyAlgorithmName(found));
			certificateInfo.SetPathLengthConstraint(GetPathLengthConstraint(found));
			certificateInfo.SetSerialNumber(found.SerialNumber);
			certificateInfo.SetKeyAlgorithm(GetSignatureAlgorithm(found));
			certificateInfo.SetSubject(ReverseDistinguishedName(found.Subject));
			certificateInfo.SetSubjectEncoded(KeyFileReader.EncodeBytes(found.SubjectName.RawData, true));
			// All three thumbprints are computed from the raw DER bytes, whichever hash was used
			// for the search.
			certificateInfo.SetThumbprintMD5(KeyFileReader.ComputeHashString("MD5", found.RawData));
			certificateInfo.SetThumbprintSHA1(KeyFileReader.ComputeHashString("SHA1", found.RawData));
			certificateInfo.SetThumbprintSHA256(KeyFileReader.ComputeHashString("SHA256", found.RawData));
			certificateInfo.SetVersion(GetVersionLabel(found));
			certificateInfo.SetFriendlyName(found.FriendlyName);
			return certificateInfo;
		}

		/// <summary>
		/// Splits at each ", " and rebuilds the name in reverse order, trimming stray commas. For
		/// example, "CN=a, O=b, C=c" gives "CN=a", then "O=b, CN=a", then "C=c, O=b, CN=a".
		/// </summary>
		string ReverseDistinguishedName(string name)
		{
			string[] parts = name.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
			name = "";
			foreach (string part in parts)
			{
				name = ((name.Length > 0) ? part.Trim(new char[] { ',' }) + ", " : part.Trim(new char[] { ',' })) + name;
			}
			return name;
		}

		public virtual void RemoveCertificate(string name)
		{
			// The store is reopened for writing, then closed and opened read-only again as
			// OpenStore left it.
			store.Open(OpenFlags.ReadWrite);
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				// Every certificate whose friendly name or subject equals the name is removed, not
				// just the first.
				if (name.Equals(current.FriendlyName) || name.Equals(current.Subject))
				{
					store.Remove(current);
				}
			}
			store.Close();
			store.Open(OpenFlags.ReadOnly);
		}

		protected internal string FormatValidFrom(X509Certificate2 certificate)
		{
			// Both validity dates are formatted with the same pattern, for example "05-Mar-2021
			// 14:00:00".
			return TimeStamp.FormatDate(certificate.NotBefore, "dd-MMM-yyyy HH:mm:ss");
		}

		protected internal string FormatValidTo(X509Certificate2 certificate)
		{
			return TimeStamp.FormatDate(certificate.NotAfter, "dd-MMM-yyyy HH:mm:ss");
		}

		/// <summary>
		/// Each extension becomes a DataEntry holding its OID string, raw DER value and critical
		/// flag, in store order.
		/// </summary>
		protected internal Runtime2.ObjectList GetExtensions(X509Certificate2 certificate)
		{
			Runtime2.ObjectList extensions = new Runtime2.ObjectList();
			X509Extension extension;
			X509ExtensionEnumerator enumerator = certificate.Extensions.GetEnumerator();
			while (enumerator.MoveNext())
			{
				extension = enumerator.Current;
				extensions.Add(new DataEntry(extension.Oid.Value, extension.RawData, extension.Critical));
			}
			return extensions;
		}

		protected internal string GetDisplayName(X509Certificate2 certificate)
		{
			// Falls back to the subject when no friendly name is set.
			if (certificate.FriendlyName.Length <= 0)
			{
				return certificate.Subject;
			}
			return certificate.FriendlyName;
		}

		/// <summary>
		/// Builds a PKCS#8 "PRIVATE KEY" PEM for the last certificate matching the name. An RSA key
		/// is wrapped as a PKCS#1 structure under the rsaEncryption OID. A DSA key is encoded with
		/// its domain parameters P, Q and G in the algorithm identifier and X as the private value.
		/// Returns an empty string when nothing matches or the key is neither RSA nor DSA.
		/// </summary>
		public string ExportPrivateKeyPem(string name)
		{
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (name.Equals(current.FriendlyName) || name.Equals(current.Subject))
				{
					found = current;
				}
			}
			if (found != null)
			{
				// Reading PrivateKey needs the key to be accessible, and exporting with true needs
				// it to be exportable, as it is for certificates imported here with the Exportable
				// flag.
				if (found.PrivateKey is RSA)
				{
					RSAParameters rsaParameters = ((RSA)found.PrivateKey).ExportParameters(true);
					PrivateKeyInfoBuilder builder = new PrivateKeyInfoBuilder();
					builder.Version.Value = 0;
					builder.Modulus.Data = new BigNumber(1, rsaParameters.Modulus).ToByteArray();
					builder.PublicExponent.Data = new BigNumber(1, rsaParameters.Exponent).ToByteArray();
					builder.PrivateExponent.Data = new BigNumber(1, rsaParameters.D).ToByteArray();
					builder.Prime1.Data = new BigNumber(1, rsaParameters.P).ToByteArray();
					builder.Prime2.Data = new BigNumber(1, rsaParameters.Q).ToByteArray();
					builder.Exponent1.Data = new BigNumber(1, rsaParameters.DP).ToByteArray();
					builder.Exponent2.Data = new BigNumber(1, rsaParameters.DQ).ToByteArray();
					builder.Coefficient.Data = new BigNumber(1, rsaParameters.InverseQ).ToByteArray();
					builder.OtherPrimeInfos.Present = false;
					return ByteUtil.DecodeText(ByteUtil.EncodePem(new PrivateKeyInfo
					{
						Version = { Value = 0 },
						Algorithm = { Oid = { Id = "1.2.840.113549.1.1.1" } },
						PrivateKey = { Data = builder.Encode() },
						Attributes = { Present = false }
					}.Encode(), "PRIVATE KEY"));
				}
				if (found.PrivateKey is DSA)
				{
					DSAParameters dsaParameters = ((DSACryptoServiceProvider)found.PrivateKey).ExportParameters(true);
					DsaAlgorithmBuilder algorithm = new DsaAlgorithmBuilder();
					algorithm.P.Data = new BigNumber(1, dsaParameters.P).ToByteArray();
					algorithm.Q.Data = new BigNumber(1, dsaParameters.Q).ToByteArray();
					algorithm.G.Data = new BigNumber(1, dsaParameters.G).ToByteArray();
					DsaPrivateKeyAsn privateKey = new DsaPrivateKeyAsn();
					privateKey.Data = new BigNumber(1, dsaParameters.X).ToByteArray();
					PrivateKeyInfo keyInfo = new PrivateKeyInfo();
					keyInfo.Version.Value = 0;
					keyInfo.Algorithm.Oid.Id = "1.2.840.10040.4.1";
					keyInfo.Algorithm.Parameters.SetPresent(true);
					keyInfo.Algorithm.Parameters = algorithm;
					keyInfo.PrivateKey.Data = privateKey.Encode();
					keyInfo.Attributes.Present = false;
					return ByteUtil.DecodeText(ByteUtil.EncodePem(keyInfo.Encode(), "PRIVATE KEY"));
				}
			}
			return "";
		}

		/// <summary>
		/// Returns false when no certificate matches, otherwise the private-key flag of the last
		/// match.
		/// </summary>
		public bool HasPrivateKey(string name)
		{
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (name.Equals(current.FriendlyName) || name.Equals(current.Subject))
				{
					found = current;
				}
			}
			if (found != null)
			{
				return found.HasPrivateKey;
			}
			return false;
		}

		public string GetKeyContainerName(string name)
		{
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (name.Equals(current.FriendlyName) || name.Equals(current.Subject))
				{
					found = current;
				}
			}
			// The private key is cast to the CSP interface to read the container name; an empty
			// string means no match or no private key.
			if (found != null && found.HasPrivateKey)
			{
				return ((ICspAsymmetricAlgorithm)found.PrivateKey).CspKeyContainerInfo.KeyContainerName;
			}
			return "";
		}

		/// <summary>
		/// Uses the same three-step matching as FindCertificate's subject path, except that the key
		/// is compared with the certificate's encoded public key value. The result is a
		/// SubjectPublicKeyInfo "PUBLIC KEY" PEM for RSA or DSA, or an empty string otherwise.
		/// </summary>
		public string ExportPublicKeyPem(string subject, byte[] key)
		{
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (subject.Equals(current.Subject))
				{
					found = current;
				}
				else if (found == null && KeyFileReader.SubjectMatches(subject, current.Subject))
				{
					found = current;
				}
				else if (ByteUtil.BytesEqual(key, current.PublicKey.EncodedKeyValue.RawData))
				{
					found = current;
				}
			}
			if (found != null)
			{
				if (found.PublicKey.Oid.Value.Equals("1.2.840.113549.1.1.1"))
				{
					byte[] keyBytes = found.GetPublicKey();
					// The extra leading zero byte is the BIT STRING unused-bits count that the
					// encoding expects in front of the key bytes.
					byte[] bitString = new byte[keyBytes.Length + 1];
					Array.Copy(keyBytes, 0, bitString, 1, keyBytes.Length);
					return ByteUtil.DecodeText(ByteUtil.EncodePem(new PublicKeyInfoAsn
					{
						Algorithm = { Oid = { Id = "1.2.840.113549.1.1.1" } },
						PublicKey = { Data = bitString }
					}.Encode(), "PUBLIC KEY"));
				}
				if (found.PublicKey.Oid.Value.Equals("1.2.840.10040.4.1"))
				{
					Asn1Value parameters = new Asn1Value();
					// Tag 48 is the DER SEQUENCE tag; the DSA domain parameters are decoded as a
					// sequence from the certificate's encoded parameters.
					parameters.SetTag(48);
					parameters.Decode(found.PublicKey.EncodedParameters.RawData);
					byte[] keyBytes = found.GetPublicKey();
					byte[] bitString = new byte[keyBytes.Length + 1];
					Array.Copy(keyBytes, 0, bitString, 1, keyBytes.Length);
					PublicKeyInfoAsn keyInfo = new PublicKeyInfoAsn();
					keyInfo.Algorithm.Oid.Id = "1.2.840.10040.4.1";
					keyInfo.Algorithm.Parameters.Present = true;
					keyInfo.Algorithm.Parameters.Tag = 48;
					keyInfo.Algorithm.Parameters = parameters;
					keyInfo.PublicKey.Data = bitString;
					return ByteUtil.DecodeText(ByteUtil.EncodePem(keyInfo.Encode(), "PUBLIC KEY"));
				}
			}
			return "";
		}

		protected internal string GetKeyAlgorithmName(X509Certificate2 certificate)
		{
			string algorithm = certificate.GetKeyAlgorithm();
			// Only the RSA and DSA OIDs map to a label; any other algorithm yields an empty
			// string.
			if (algorithm.Equals("1.2.840.113549.1.1.1"))
			{
				return "RSA_RSA";
			}
			if (algorithm.Equals("1.2.840.10040.4.1"))
			{
				return "X957_DSA";
			}
			return "";
		}

		protected internal int GetPathLengthConstraint(X509Certificate2 certificate)
		{
			// Any failure to parse the certificate or its basic constraints results in 0.
			try
			{
				CertificateRecord record = new CertificateRecord(certificate.RawData);
				return record.BasicConstraints.GetPathLength();
			}
			catch (Exception)
			{
			}
			return 0;
		}

		protected internal string GetSignatureAlgorithm(X509Certificate2 certificate)
		{
			return KeyFileReader.GetAlgorithmName(certificate.SignatureAlgorithm.Value);
		}

		protected internal string GetVersionLabel(X509Certificate2 certificate)
		{
			// The platform reports the version as 1, 2 or 3; any other value gives an empty label.
			switch (certificate.Version)
			{
				case 1:
					return "V1";
				case 2:
					return "V2";
				case 3:
					return "V3";
				default:
					return "";
			}
		}

		/// <summary>
		/// Each certificate is re-encoded as PEM and wrapped in a handle, and the visitor receives
		/// the PEM together with the subject, issuer, serial and private-key flag read back from
		/// that handle, in store order.
		/// </summary>
		public virtual void EnumerateCertificates(CertificateCollector visitor)
		{
			int index = 0;
			while (index < this.store.Certificates.Count)
			{
				byte[] pem = ByteUtil.EncodePem(this.store.Certificates[index].RawData, "CERTIFICATE");
				CertificateHandle2 certificate = new CertificateHandle2(pem);
				visitor.OnCertificate(pem, certificate.GetSubject(), certificate.GetIssuer(), certificate.GetSerialNumber(), certificate.HasPrivateKey());
				++index;
			}
		}

		/// <summary>
		/// Converts the last matching certificate's private key into the library's own key object
		/// through the RSA or DSA factory. Each exported parameter is passed through BigNumber with
		/// sign 1. Returns null when nothing matches or the algorithm is neither RSA nor DSA.
		/// </summary>
		public AsymmetricKey GetPrivateKeyData(string name)
		{
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (name.Equals(current.FriendlyName) || name.Equals(current.Subject))
				{
					found = current;
				}
			}
			if (found != null)
			{
				if (found.PrivateKey is RSA)
				{
					RSAParameters rsaParameters = ((RSA)found.PrivateKey).ExportParameters(true);
					AsymmetricKeyParameters rsaKey = new RsaKeyParameters(new BigNumber(1, rsaParameters.Modulus), new BigNumber(1, rsaParameters.Exponent), new BigNumber(1, rsaParameters.D), new BigNumber(1, rsaParameters.P), new BigNumber(1, rsaParameters.Q), new BigNumber(1, rsaParameters.DP), new BigNumber(1, rsaParameters.DQ), new BigNumber(1, rsaParameters.InverseQ));
					AsymmetricKeyFactory rsaFactory = AsymmetricKeyFactory.GetInstance("RSA");
					return rsaFactory.CreatePrivateKey(rsaKey);
				}
				if (found.PrivateKey is DSA)
				{
					DSAParameters dsaParameters = ((DSA)found.PrivateKey).ExportParameters(true);
					AsymmetricKeyParameters dsaKey = new DsaKeyParameters(new BigNumber(1, dsaParameters.X), new BigNumber(1, dsaParameters.P), new BigNumber(1, dsaParameters.Q), new BigNumber(1, dsaParameters.G));
					AsymmetricKeyFactory dsaFactory = AsymmetricKeyFactory.GetInstance("DSA");
					return dsaFactory.CreatePrivateKey(dsaKey);
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the same matching as ExportPublicKeyPem, but returns a factory-built public key
		/// object: modulus and exponent for RSA, or Y, P, Q and G for DSA. Returns null when
		/// nothing matches.
		/// </summary>
		public IHandleBase GetPublicKeyData(string subject, byte[] key)
		{
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (subject.Equals(current.Subject))
				{
					found = current;
				}
				else if (found == null && KeyFileReader.SubjectMatches(subject, current.Subject))
				{
					found = current;
				}
				else if (ByteUtil.BytesEqual(key, current.PublicKey.EncodedKeyValue.RawData))
				{
					found = current;
				}
			}
			if (found != null)
			{
				if (found.PublicKey.Key is RSA)
				{
					RSAParameters rsaParameters = ((RSA)found.PublicKey.Key).ExportParameters(false);
					BigNumber modulus = new BigNumber(1, rsaParameters.Modulus);
					BigNumber exponent = new BigNumber(1, rsaParameters.Exponent);
					AsymmetricKeyParameters rsaKey = new RsaPublicParams(modulus, exponent);
					AsymmetricKeyFactory rsaFactory = AsymmetricKeyFactory.GetInstance("RSA");
					return rsaFactory.CreatePublicKey(rsaKey);
				}
				if (found.PublicKey.Key is DSA)
				{
					DSAParameters dsaParameters = ((DSA)found.PublicKey.Key).ExportParameters(false);
					BigNumber y = new BigNumber(1, dsaParameters.Y);
					BigNumber p = new BigNumber(1, dsaParameters.P);
					BigNumber q = new BigNumber(1, dsaParameters.Q);
					BigNumber g = new BigNumber(1, dsaParameters.G);
					AsymmetricKeyParameters dsaKey = new DsaPublicKeyParameters(y, p, q, g);
					AsymmetricKeyFactory dsaFactory = AsymmetricKeyFactory.GetInstance("DSA");
					return dsaFactory.CreatePublicKey(dsaKey);
				}
			}
			return null;
		}

		public IntPtr GetNativeHandle()
		{
			// Native handles are not supported by this store; both accessors always throw.
			throw new CryptoException(UnsupportedError, "Functionality not available");
		}

		public void SetNativeHandle(IntPtr handle)
		{
			throw new CryptoException(UnsupportedError, "Functionality not available");
		}

		public int GetStoreRevision()
		{
			// A constant -1; no revision tracking is done here.
			return -1;
		}

		/// <summary>
		/// Returns the named certificate first, followed by each verified issuer up the chain. The
		/// result is an empty array when no certificate matches.
		/// </summary>
		public CertificateHandle2[] GetCertificateChain(string name)
		{
			Runtime2.ObjectList chain = new Runtime2.ObjectList();
			X509Certificate2 found = null;
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (name.Equals(current.FriendlyName) || name.Equals(current.Subject))
				{
					found = current;
				}
			}
			if (found != null)
			{
				byte[] pem = ByteUtil.EncodePem(found.RawData, "CERTIFICATE");
				chain.Add(new CertificateHandle2(pem));
				AddIssuerChain(found, chain);
			}
			return (CertificateHandle2[])chain.ToArray(typeof(CertificateHandle2));
		}

		/// <summary>
		/// Ends at a self-issued certificate, where subject equals issuer. Otherwise it searches
		/// the current-user stores and then the local-machine stores for a certificate whose
		/// subject equals this issuer and whose key verifies this certificate's signature. The
		/// first one found is added and the search recurses from it. If no issuer is found, the
		/// chain simply ends there.
		/// </summary>
		void AddIssuerChain(X509Certificate2 certificate, Runtime2.ObjectList chain)
		{
			string subject = certificate.Subject;
			string issuer = certificate.Issuer;
			if (subject.Equals(issuer))
			{
				return;
			}
			CertificateCollector collector = new CertificateCollector(null, new object());
			string[] storeNames = null;
			// When the store list cannot be queried, a fixed set of common current-user store
			// names is searched instead.
			if (ConnectionDefaults.IsStoreListAvailable())
			{
				storeNames = ByteUtil.SplitList(collector.GetUserStoreNames(), this.ListSeparator, true, false);
			}
			else
			{
				storeNames = new string[] { "My", "AddressBook", "AuthRoot", "CertificateAuthority", "TrustedPeople", "TrustedPublisher", "Root", "Intermediate" };
			}
			int index;
			for (index = 0; index < storeNames.Length; index++)
			{
				X509Store userStore = new X509Store(storeNames[index], StoreLocation.CurrentUser);
				userStore.Open(OpenFlags.ReadOnly);
				X509Certificate2Enumerator userEnumerator = userStore.Certificates.GetEnumerator();
				while (userEnumerator.MoveNext())
				{
					X509Certificate2 candidate = userEnumerator.Current;
					if (issuer.Equals(candidate.Subject))
					{
						byte[] pem = ByteUtil.EncodePem(candidate.RawData, "CERTIFICATE");
						userStore.Close();
						if (KeyFileReader.VerifySignature(certificate.RawData, pem))
						{
							chain.Add(new CertificateHandle2(pem));
							AddIssuerChain(candidate, chain);
							return;
						}
					}
				}
				userStore.Close();
			}
			if (ConnectionDefaults.IsStoreListAvailable())
			{
				storeNames = ByteUtil.SplitList(collector.GetMachineStoreNames(), this.ListSeparator, true, false);
			}
			else
			{
				// Without a store list, only the machine Root store is searched.
				storeNames = new string[] { "Root" };
			}
			for (index = 0; index < storeNames.Length; index++)
			{
				X509Store machineStore = new X509Store(storeNames[index], StoreLocation.LocalMachine);
				machineStore.Open(OpenFlags.ReadOnly);
				X509Certificate2Enumerator machineEnumerator = machineStore.Certificates.GetEnumerator();
				while (machineEnumerator.MoveNext())
				{
					X509Certificate2 candidate = machineEnumerator.Current;
					if (issuer.Equals(candidate.Subject))
					{
						byte[] pem = ByteUtil.EncodePem(candidate.RawData, "CERTIFICATE");
						machineStore.Close();
						if (KeyFileReader.VerifySignature(certificate.RawData, pem))
						{
							chain.Add(new CertificateHandle2(pem));
							AddIssuerChain(candidate, chain);
							return;
						}
					}
				}
				machineStore.Close();
			}
		}

		/// <summary>
		/// Creates a new certificate and key through the key encoding helper, using the store
		/// password. It then loads the result as exportable and persisted, with the key set (user
		/// or machine) chosen to match the store's location, and adds it to the store.
		/// </summary>
		public void AddSignedCertificate(string subject, int serialNumber, int startOffset, int validDays, CertificateHandle2 signer, CertificateDescriptor signerInfo, Runtime2.ObjectList extensions, string name, int keyLength, string algorithm, string option1, string option2, string option3)
		{
			byte[] encoded = KeyFileReader.CreateKeyEncoding(subject, serialNumber, this.storePassword, startOffset, validDays, signer, signerInfo, extensions, keyLength, algorithm, option1, option2, option3);
			X509Certificate2 certificate = null;
			// An empty store password is passed as null, meaning the encoded data is loaded
			// without a password.
			if (this.storePassword.Length > 0)
			{
				certificate = new X509Certificate2(encoded, this.storePassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | ((this.store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			else
			{
				certificate = new X509Certificate2(encoded, (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | ((this.store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();
			store.Open(OpenFlags.ReadOnly);
		}

		/// <summary>
		/// Exports the first certificate whose subject matches the subject from the last
		/// FindCertificate call, or the first certificate of all when that subject is "*". The
		/// export is a PFX; an empty password is passed as null. Returns the empty byte array when
		/// nothing matches.
		/// </summary>
		public byte[] ExportPkcs12(string password)
		{
			byte[] exported = ConnectionDefaults.EmptyBytes;
			store.Open(OpenFlags.ReadWrite);
			X509Certificate2 current;
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext())
			{
				current = enumerator.Current;
				if (subjectName.Equals("*") || KeyFileReader.SubjectMatches(subjectName, current.Subject))
				{
					exported = current.Export(X509ContentType.Pfx, (password.Length == 0) ? null : password);
					break;
				}
			}
			store.Close();
			store.Open(OpenFlags.ReadOnly);
			return exported;
		}

		public void ImportPkcs12(byte[] data, string password, string name)
		{
			string text = ByteUtil.BytesToText(data);
			// Input that reads as Base64 text is decoded first, so both raw PFX bytes and Base64
			// PFX text are accepted.
			if (KeyFileReader.IsBase64String(text))
			{
				data = ByteUtil.FromBase64(text);
			}
			store.Open(OpenFlags.ReadWrite);
			X509Certificate2 certificate = new X509Certificate2(data, (password.Length == 0) ? null : password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | ((this.store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			store.Add(certificate);
			store.Close();
			store.Open(OpenFlags.ReadOnly);
		}

		/// <summary>
		/// Same as AddSignedCertificate, but passes an empty string in the slot that
		/// AddSignedCertificate fills with its extra option.
		/// </summary>
		public void AddCertificate(string subject, int serialNumber, int startOffset, int validDays, CertificateHandle2 signer, CertificateDescriptor signerInfo, Runtime2.ObjectList extensions, string name, int keyLength, string algorithm, string option1, string option2)
		{
			byte[] encoded = KeyFileReader.CreateKeyEncoding(subject, serialNumber, this.storePassword, startOffset, validDays, signer, signerInfo, extensions, keyLength, algorithm, "", option1, option2);
			X509Certificate2 certificate = null;
			if (this.storePassword.Length > 0)
			{
				certificate = new X509Certificate2(encoded, this.storePassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | ((this.store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			else
			{
				certificate = new X509Certificate2(encoded, (string)null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet | ((this.store.Location == StoreLocation.CurrentUser) ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.MachineKeySet));
			}
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();
			store.Open(OpenFlags.ReadOnly);
		}

		/// <summary>
		/// Issues a certificate for a PEM certificate request, signed with the key of the
		/// certificate found by the last FindCertificate call, which therefore must come first. The
		/// certificate's subject and public key come from the request, and its issuer comes from
		/// the found certificate. Returns null when neither a private nor a public key can be
		/// located.
		/// </summary>
		public string CreateCertificateRequest(byte[] request, int serialNumber, int startOffset, int validDays, string algorithm)
		{
			byte[] requestData = ByteUtil.DecodePem(request, "NEW CERTIFICATE REQUEST");
			CertificateRequestReader reader = new CertificateRequestReader();
			reader.Decode(requestData);
			AsnInteger version = new AsnInteger();
			// The value 2 encodes X.509 version 3.
			version.Value = 2;
			CertificateAsn certificate = new CertificateAsn();
			certificate.TbsCertificate.Version.Content = version;
			certificate.TbsCertificate.SerialNumber.Data = new BigNumber(1, ByteUtil.IntToBytes(serialNumber)).ToByteArray();
			certificate.TbsCertificate.Signature.Oid.Id = KeyFileReader.GetSignatureOid(algorithm);
			certificate.TbsCertificate.Issuer.Name = KeyFileReader.CreateDataBuffer(certificateInfo.GetSubject());
			// One-element array that FormatTimeField uses to report which time tag it chose; it is
			// read back after each call.
			int[] timeTag = new int[1];
			certificate.TbsCertificate.Validity.NotBefore.Time = KeyFileReader.FormatTimeField(DateTime.UtcNow.AddDays(startOffset), timeTag);
			certificate.TbsCertificate.Validity.NotBefore.Tag = timeTag[0];
			// The validity window starts startOffset days from now, in UTC, and lasts validDays.
			// For example, startOffset 0 and validDays 365 give now to now plus 365 days.
			certificate.TbsCertificate.Validity.NotAfter.Time = KeyFileReader.FormatTimeField(DateTime.UtcNow.AddDays(startOffset).AddDays(validDays), timeTag);
			certificate.TbsCertificate.Validity.NotAfter.Tag = timeTag[0];
			certificate.TbsCertificate.Subject = reader.RequestInfo.Subject;
			certificate.TbsCertificate.SubjectPublicKeyInfo.Algorithm.Oid.Id = "1.2.840.113549.1.1.1";
			certificate.TbsCertificate.SubjectPublicKeyInfo.PublicKey = reader.RequestInfo.SubjectPublicKeyInfo.PublicKey;
			certificate.SignatureAlgorithm.Oid.Id = certificate.TbsCertificate.Signature.Oid.Id;
			AsnSequenceList attributes = reader.RequestInfo.Attributes;
			// Request attributes are carried over as certificate extensions only when there is at
			// least one.
			if (attributes != null && attributes.GetCount() > 0)
			{
				certificate.TbsCertificate.Extensions.Present = true;
				AsnReader2 extensions = KeyFileReader.CreateExtensions(attributes);
				certificate.TbsCertificate.Extensions.Data = extensions.Encode();
			}
			IShellCollectionProvider privateKey = (IShellCollectionProvider)GetPrivateKeyData(certificateInfo.GetDisplayName());
			IShellProvider publicKey = (IShellProvider)GetPublicKeyData(this.subjectName, this.publicKeyFilter);
			if (privateKey == null && publicKey == null)
			{
				return null;
			}
			RSAParameters parameters = new RSAParameters();
			// The public key fills modulus and exponent first. When the private key is present,
			// its values then overwrite the modulus and add the private fields, and the RSA CRT
			// values are added when the key is an RsaKey.
			if (ExportPublicKeyPem(this.subjectName, this.publicKeyFilter).Length > 0)
			{
				parameters.Modulus = ToBytes(publicKey.GetHandle());
				parameters.Exponent = ToBytes(publicKey.GetProvider());
			}
			if (HasPrivateKey(certificateInfo.GetDisplayName()))
			{
				parameters.Modulus = ToBytes(privateKey.GetHandle());
				parameters.D = ToBytes(privateKey.GetCollection());
				if (privateKey is RsaKey)
				{
					RsaKey rsaKey = (RsaKey)privateKey;
					parameters.Exponent = ToBytes(rsaKey.GetPublicExponent());
					parameters.P = ToBytes(rsaKey.GetP());
					parameters.Q = ToBytes(rsaKey.GetQ());
					parameters.DP = ToBytes(rsaKey.GetDP());
					parameters.DQ = ToBytes(rsaKey.GetDQ());
					parameters.InverseQ = ToBytes(rsaKey.GetQInv());
				}
			}
			RsaSigner signer = new RsaSigner();
			signer.ImportParameters(parameters);
			// The DER encoding of the to-be-signed part is signed with the hash named by
			// algorithm; the same algorithm set the signature OIDs above.
			byte[] signature = signer.Sign(certificate.TbsCertificate.Encode(), Certificates.CryptoProvider.GetDefaultProvider().CreateHashAlgorithm(algorithm));
			// A zero byte is prepended as the BIT STRING unused-bits count, also when the
			// signature itself starts with zero.
			if (signature != null && signature.Length > 0)
			{
				byte[] padded = new byte[signature.Length + 1];
				Runtime2.BufferOps.Copy(signature, 0, padded, 1, signature.Length);
				certificate.SignatureValue.Data = padded;
			}
			else
			{
				certificate.SignatureValue.Data = signature;
			}
			return ByteUtil.DecodeText(ByteUtil.EncodePem(certificate.Encode(), "CERTIFICATE"));
		}

		/// <summary>
		/// Binds an existing key container to a PEM certificate. The provider type is parsed from
		/// the provider name, the container must be accessible (error 221 otherwise), and the
		/// container's public key must equal the certificate's (error 282) whenever a container
		/// name is given. The certificate is then added to the store with that key attached.
		/// </summary>
		public void ImportCertificateWithKey(byte[] certificateData, string containerName, string providerName, int keyNumber)
		{
			uint providerType = GetProviderType(ref providerName);
			CspKeyContainerInfo containerInfo = new CspKeyContainerInfo(new CspParameters((int)providerType, providerName, containerName));
			if (containerInfo.Accessible == false)
			{
				string message = "Could not find key: a key with that name does not exist.";
				throw new CryptoException(221, message);
			}
			RSACryptoServiceProvider provider = new RSACryptoServiceProvider(new CspParameters((int)providerType, providerName, containerName)
			{
				KeyNumber = keyNumber
			});
			byte[] certificateBytes = ByteUtil.DecodePem(certificateData, "CERTIFICATE");
			X509Certificate2 certificate = new X509Certificate2(certificateBytes);
			if (ByteUtil.IsNullOrEmpty(containerName) == false && ByteUtil.BytesEqual((certificate.PublicKey.Key as RSACryptoServiceProvider).ExportCspBlob(false), provider.ExportCspBlob(false)) == false)
			{
				throw new CryptoException(282, "The public key doesn't match!");
			}
			certificate.PrivateKey = provider;
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();
			store.Open(OpenFlags.ReadOnly);
		}

		/// <summary>
		/// Passes null through, so absent optional key parts stay null in the RSA parameters.
		/// </summary>
		static byte[] ToBytes(BigNumber number)
		{
			if (number == null)
			{
				return null;
			}
			return number.ToByteArray();
		}

		public Hashtable GetAttributes()
		{
			// Always returns a new, empty table.
			return new Hashtable();
		}

		/// <summary>
		/// Maps a provider name to its CryptoAPI provider type code; empty or unknown names give 1.
		/// A "name:number" form returns the number and strips the suffix from providerName. For
		/// example, "X:24" returns 24 and leaves "X". A colon at index 0, or a suffix that does not
		/// parse as a number, leaves the whole string to the name comparisons.
		/// </summary>
		public static uint GetProviderType(ref string providerName)
		{
			if (string.IsNullOrEmpty(providerName))
			{
				return 1;
			}
			int separator = providerName.IndexOf(':');
			if (separator > 0)
			{
				try
				{
					uint providerType = uint.Parse(providerName.Substring(separator + 1));
					providerName = providerName.Substring(0, separator);
					return providerType;
				}
				catch (Exception)
				{
				}
			}
			// Name comparisons ignore case and use the invariant culture.
			if (string.Compare(providerName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				return 13;
			}
			if (string.Compare(providerName, "Microsoft Base DSS Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				return 3;
			}
			if (string.Compare(providerName, "Microsoft DH SChannel Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				return 18;
			}
			if (string.Compare(providerName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				return 13;
			}
			if (string.Compare(providerName, "Microsoft Enhanced RSA and AES Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				return 24;
			}
			if (string.Compare(providerName, "Microsoft RSA SChannel Cryptographic Provider", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
			{
				return 12;
			}
			return 1;
		}
	}
}
