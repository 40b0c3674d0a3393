namespace Sftp
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using Collections;

	/// <summary>
	/// A certificate, or a bare key, taken from a certificate store: a system store, a PKCS#12 or
	/// PKCS#7 file or blob, or a key file (PEM, PKCS#8, OpenSSH, PuTTY, SSH2, JWK). The store type
	/// picks the store class; the subject (or "*") picks the entry. The private key stays in the
	/// store and is reached through it.
	/// </summary>
	internal class CertificateHandle2 : ICloneable, IDisposable
	{
		public const string RsaAlgorithmName = "RSA_RSA";
		public const string DsaAlgorithmName = "X957_DSA";
		public const string EcAlgorithmName = "IdEcPublicKey";
		public const string EdDsaAlgorithmName = "EdDSA";

		private byte[] certificateId = new byte[0];
		private byte[] storeName = Encoding.ASCII.GetBytes("MY");
		private string storePassword = "";
		private string subject = "";
		private int keyAlgorithm = -1;
		private bool useInternalSecurityApi = !ConnectionDefaults.UsePlatformSecurityApi;
		private int storeType;
		private CertificateDescriptor certificate;
		private ObjectList extensions;
		private ICertificateProvider store;
		private CertificateCollection pfxStore;
		private int dnFormat = 0;

		public CertificateHandle2()
		{
			certificate = new CertificateDescriptor();
		}

		public CertificateHandle2(CertificateDescriptor descriptor)
		{
			certificate = descriptor;
		}

		public CertificateHandle2(int type, byte[] storeData, string storePin, string subjectName, byte[] id) : this()
		{
			// Type 99 asks for detection: the data is loaded as a key or certificate file and the
			// format found becomes the store type. A failed probe leaves 99, which the generic
			// store accepts.
			if (type == 99)
			{
				try
				{
					CertificateCollection probe = new CertificateCollection();
					probe.LoadFromBytesWithPassword(storeData, storePin);
					type = probe.GetLoadStatus();
					if (probe.HasPkcs12Entry() && (probe.GetActiveKey().IsEdDsa() || probe.GetActiveKey().IsEcdsa()))
					{
						useInternalSecurityApi = true;
					}
				}
				catch (Exception)
				{
				}
			}
			Load(type, storeData, storePin, subjectName, id);
		}

		public CertificateHandle2(int type, byte[] storeData, string storePin, string subjectName) : this(type, storeData, storePin, subjectName, new byte[0])
		{
		}

		public CertificateHandle2(int type, string storeData, string storePin, string subjectName) : this(type, Encoding.UTF8.GetBytes(storeData), storePin, subjectName, new byte[0])
		{
		}

		public CertificateHandle2(int type, string storeData, string storePin, byte[] id) : this(type, Encoding.UTF8.GetBytes(storeData), storePin, "", id)
		{
		}

		public CertificateHandle2(int type, byte[] storeData, string storePin, byte[] id) : this(type, storeData, storePin, "", id)
		{
		}

		/// <summary>Raw certificate bytes, DER or PEM, load as store type 9 with subject "*".</summary>
		public CertificateHandle2(byte[] data) : this(9, data, "", "*", new byte[0])
		{
		}

		/// <summary>Certificate text loads as store type 8 with subject "*".</summary>
		public CertificateHandle2(string data) : this(8, Encoding.UTF8.GetBytes(data), "", "*", new byte[0])
		{
		}

		public void Dispose()
		{
			if (store != null)
			{
				store.Reset();
				store.Dispose();
				store = null;
			}
		}

		private void Load(int type, byte[] storeData, string storePin, string subjectName, byte[] id)
		{
			storeType = type;
			storeName = CopyOf(storeData);
			storePassword = storePin;
			subject = subjectName;
			certificateId = CopyOf(id);
			CreateStore();
			certificate = store.FindBySubjectAndHash(subjectName, id);
			// A system store has no error of its own for a subject it does not hold.
			if (!ConnectionDefaults.IsWindows() && (type == 0 || type == 1) && certificate.GetEncoded().Length == 0)
			{
				throw new CryptoException(0x110, "Cannot find specified certificate.");
			}
			// Every store but the system ones is also read as a key/certificate collection, for
			// the chain and the certificates beside this one.
			if (type != 0 && type != 1)
			{
				pfxStore = new CertificateCollection();
				pfxStore.LoadFromBytesWithPassword(storeData, storePin);
				pfxStore.SelectBySubject(subjectName);
			}
		}

		/// <summary>
		/// The store class follows the type: 11 and 12 PKCS#7, 0 and 1 system stores, 2 and 3
		/// PKCS#12, 6 and up files and blobs. With the platform security API on Windows the
		/// CryptoAPI store serves all but PKCS#7.
		/// </summary>
		private void CreateStore()
		{
			if (storeType == 11 || storeType == 12)
			{
				store = new Pkcs7Store();
			}
			else if (storeType < 0 || storeType == 4 || storeType == 5)
			{
				throw new CryptoException(0x10f, "Store type not supported.");
			}
			else if (ConnectionDefaults.IsWindows() && !IsUsingInternalSecurityApi())
			{
				store = new CertificateStore();
			}
			else if (storeType == 0 || storeType == 1)
			{
				store = new CertificateStore2();
			}
			else if (storeType >= 6)
			{
				store = new CertificateProvider();
			}
			else
			{
				store = new Pkcs12Store();
			}
			store.Load(storeType, storeName, storePassword);
		}

		public bool IsUsingInternalSecurityApi()
		{
			return useInternalSecurityApi || !ConnectionDefaults.UsePlatformSecurityApi;
		}

		public ICertificateProvider GetProvider()
		{
			return store;
		}

		public Hashtable GetAttributes()
		{
			if (store != null)
			{
				return store.GetAttributes();
			}
			return new Hashtable();
		}

		public Hashtable _imC()
		{
			return GetAttributes();
		}

		public byte[] GetStore()
		{
			return storeName;
		}

		public byte[] GetStoreName()
		{
			return storeName;
		}

		public string GetStorePassword()
		{
			return storePassword;
		}

		public int GetStoreType()
		{
			return storeType;
		}

		public string GetSelectedSubject()
		{
			return subject;
		}

		public byte[] GetCertificateId()
		{
			return certificateId;
		}

		public bool IsPkcs11()
		{
			return storeType == 20 || storeType == 23;
		}

		/// <summary>The DER certificate, empty for a bare key.</summary>
		public byte[] GetRawData()
		{
			if (certificate == null)
			{
				return new byte[0];
			}
			return certificate.GetEncoded();
		}

		public bool HasCertificate()
		{
			return GetRawData().Length > 0;
		}

		/// <summary>
		/// The certificate as stored: computed once, DER for store types 10 and 13, PEM otherwise.
		/// </summary>
		public byte[] GetEncoded()
		{
			if (certificateId == null || certificateId.Length == 0)
			{
				byte[] der = GetRawData();
				if (storeType == 13 || storeType == 10)
				{
					certificateId = der;
				}
				else if (der.Length != 0)
				{
					certificateId = ByteUtil.EncodePem(der, "CERTIFICATE");
				}
			}
			return certificateId;
		}

		public byte[] ExportPem()
		{
			return ByteUtil.EncodePem(GetRawData(), "CERTIFICATE");
		}

		public string GetSubject()
		{
			if (certificate == null)
			{
				return subject;
			}
			if (dnFormat == 1)
			{
				return certificate.GetSubjectEncoded();
			}
			return certificate.GetSubject();
		}

		public string GetIssuer()
		{
			if (certificate == null)
			{
				return "";
			}
			if (dnFormat == 1)
			{
				return certificate.GetIssuerEncoded();
			}
			return certificate.GetIssuer();
		}

		/// <summary>The subject as decoded from the DER name, for comparing names.</summary>
		public string GetSubjectName()
		{
			if (certificate == null)
			{
				return "";
			}
			string name = certificate.GetSubjectEncoded();
			return name.Length > 0 ? name : certificate.GetSubject();
		}

		public string GetIssuerName()
		{
			if (certificate == null)
			{
				return "";
			}
			string name = certificate.GetIssuerEncoded();
			return name.Length > 0 ? name : certificate.GetIssuer();
		}

		public string GetSerialNumber()
		{
			return certificate == null ? "" : certificate.GetSerialNumber();
		}

		public string GetThumbprint()
		{
			return certificate == null ? "" : certificate.GetSha1Thumbprint();
		}

		public string GetSignatureAlgorithm()
		{
			return certificate == null ? "" : certificate.GetSignatureAlgorithm();
		}

		public string GetPublicKeyAlgorithm()
		{
			return certificate == null ? "" : certificate.GetPublicKeyAlgorithm();
		}

		public string GetKeyAlgorithm()
		{
			return GetPublicKeyAlgorithm();
		}

		public string GetVersion()
		{
			return certificate == null ? "" : certificate.GetVersion();
		}

		public string GetEffectiveDate()
		{
			return certificate == null ? "" : certificate.GetEffectiveDate();
		}

		public string GetExpirationDate()
		{
			return certificate == null ? "" : certificate.GetExpirationDate();
		}

		public int GetKeySize()
		{
			return certificate == null ? 0 : certificate.GetKeySize();
		}

		public bool IsSelfSigned()
		{
			return HasCertificate() && KeyFileReader.NamesEqual(GetSubjectName(), GetIssuerName());
		}

		/// <summary>
		/// 1 when the time (text such as 06-Mar-2007 09:01:24, or empty for now) is after the
		/// expiration date, -1 when it is before the effective date, 0 in between.
		/// </summary>
		public int GetValidityStatus(string dateTime)
		{
			DateTime now = DateTime.Now;
			if (!string.IsNullOrEmpty(dateTime))
			{
				now = DateTime.Parse(dateTime, System.Globalization.CultureInfo.InvariantCulture);
			}
			DateTime begin = DateTime.Parse(GetEffectiveDate(), System.Globalization.CultureInfo.InvariantCulture);
			DateTime end = DateTime.Parse(GetExpirationDate(), System.Globalization.CultureInfo.InvariantCulture);
			if (DateTime.Compare(now, begin) < 0)
			{
				return -1;
			}
			if (DateTime.Compare(now, end) > 0)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// True when the store made the certificate itself for a key that came without one, as
		/// for a key file; such an entry is no X.509 credential.
		/// </summary>
		public bool IsBareKey()
		{
			return certificate != null && certificate.IsSelected();
		}

		public ObjectList LoadExtensions()
		{
			if (extensions == null && certificate != null)
			{
				extensions = certificate.GetExtensions();
			}
			return extensions;
		}

		/// <summary>The value of the extension with this OID, or an empty array.</summary>
		public byte[] GetExtensionValue(string oid)
		{
			ObjectList list = LoadExtensions();
			if (list != null)
			{
				for (int i = 0; i < list.Count; i++)
				{
					DataEntry extension = (DataEntry)list[i];
					if (oid.Equals(extension.GetName()))
					{
						return extension.GetData();
					}
				}
			}
			return new byte[0];
		}

		/// <summary>The URIs of the full names of the CRL distribution points.</summary>
		public ObjectList GetCrlDistributionPoints()
		{
			ObjectList result = new ObjectList();
			byte[] value = GetExtensionValue("2.5.29.31");
			if (value.Length == 0)
			{
				return result;
			}
			DerStream points = new DerStream(value);
			points.ParseRecursive();
			for (int k = 0; k < points.GetChildCount(); k++)
			{
				DerStream point = points.GetChild(k);
				for (int j = 0; j < point.GetChildCount(); j++)
				{
					// [0] distributionPoint holding [0] fullName; relative names are skipped.
					DerStream field = point.GetChild(j);
					if (field.GetTag() != 160 || field.GetChildCount() == 0)
					{
						continue;
					}
					DerStream names = field.GetChild(0);
					if (names.GetTag() != 160)
					{
						continue;
					}
					for (int n = 0; n < names.GetChildCount(); n++)
					{
						result.Add(Encoding.ASCII.GetString(names.GetChild(n).ReadBytesAt(0)));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Pairs of access method OID and location, in the order of the authority information
		/// access extension.
		/// </summary>
		public ObjectList GetAuthorityInfoAccess()
		{
			ObjectList result = new ObjectList();
			byte[] value = GetExtensionValue("1.3.6.1.5.5.7.1.1");
			if (value.Length == 0)
			{
				return result;
			}
			DerStream accessList = new DerStream(value);
			accessList.ParseRecursive();
			for (int k = 0; k < accessList.GetChildCount(); k++)
			{
				DerStream item = accessList.GetChild(k);
				AccessDescription description = new AccessDescription();
				description.Method = item.GetChild(0).ReadOid();
				description.Decode(item.GetChild(1).GetData(), 0);
				result.Add(description.Method);
				result.Add(description);
			}
			return result;
		}

		/// <summary>The key purpose OIDs, separated by ", ".</summary>
		public string GetExtendedKeyUsage()
		{
			byte[] value = GetExtensionValue("2.5.29.37");
			if (value.Length == 0)
			{
				return "";
			}
			DerStream purposes = new DerStream(value);
			purposes.ParseChildren();
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < purposes.GetChildCount(); i++)
			{
				if (result.Length > 0)
				{
					result.Append(", ");
				}
				result.Append(purposes.GetChild(i).ReadOid());
			}
			return result.ToString();
		}

		/// <summary>1 RSA, 2 DSA, 3 ECDSA, 4 EdDSA, 0 none, 255 other.</summary>
		public int GetKeyType()
		{
			if (store == null)
			{
				return 0;
			}
			if (keyAlgorithm == -1)
			{
				keyAlgorithm = store.GetKeyType();
				if (keyAlgorithm == -1)
				{
					string name = GetPublicKeyAlgorithm();
					if (name == null || name.Length == 0)
					{
						keyAlgorithm = 0;
					}
					else if (name.Equals(RsaAlgorithmName))
					{
						keyAlgorithm = 1;
					}
					else if (name.Equals(DsaAlgorithmName))
					{
						keyAlgorithm = 2;
					}
					else if (name.Equals(EcAlgorithmName))
					{
						keyAlgorithm = 3;
					}
					else if (name.Equals(EdDsaAlgorithmName))
					{
						keyAlgorithm = 4;
					}
					else
					{
						keyAlgorithm = 0xff;
					}
				}
			}
			return keyAlgorithm;
		}

		public AsymmetricKey GetPrivateKey()
		{
			if (store == null)
			{
				return null;
			}
			return store.GetPrivateKey(certificate.GetLocalKeyId());
		}

		public IHandleBase GetPublicKey()
		{
			if (store == null)
			{
				return null;
			}
			return store.GetSigningKey(subject, certificateId);
		}

		/// <summary>The public key as PEM text; empty when the store has none.</summary>
		public string GetPublicKeyData()
		{
			if (store == null)
			{
				return "";
			}
			return store.ExportPublicKeyPem(subject, certificateId);
		}

		/// <summary>The private key as PEM text; empty when there is none.</summary>
		public string GetPrivateKeyText()
		{
			if (store == null)
			{
				return "";
			}
			string text = store.ExportPrivateKey(certificate.GetLocalKeyId());
			return text == null ? "" : text;
		}

		public bool HasPrivateKey()
		{
			if (store == null)
			{
				return false;
			}
			return store.HasPrivateKey(certificate.GetLocalKeyId());
		}

		public string GetKeyContainerName()
		{
			if (!ConnectionDefaults.IsWindows() || store == null)
			{
				return "";
			}
			return store.GetContainerName(certificate.GetLocalKeyId());
		}

		public IntPtr GetNativeHandle()
		{
			if (store == null)
			{
				return IntPtr.Zero;
			}
			return store.GetNativeHandle();
		}

		public IntPtr GetHandle()
		{
			return GetNativeHandle();
		}

		public IntPtr GetContext()
		{
			return GetNativeHandle();
		}

		/// <summary>The chain the store builds for this certificate; null with no store.</summary>
		public CertificateHandle2[] GetChain()
		{
			if (store == null)
			{
				return null;
			}
			try
			{
				return store.GetCertificateChain(certificate.GetLocalKeyId());
			}
			catch (Exception ex)
			{
				throw new CryptoException(0x112, "Unable to retrieve certificate chain: " + CryptoException.GetMessage(ex));
			}
		}

		/// <summary>
		/// The chain built from the certificates of the same file plus the extra PEM
		/// certificates given; the store's own chain when the data is no file or blob.
		/// </summary>
		public CertificateHandle2[] GetChain(string extraCertificates)
		{
			if (pfxStore == null)
			{
				return GetChain();
			}
			try
			{
				List<CertificateHandle2> candidates = new List<CertificateHandle2>(GetStoreCertificates());
				if (!string.IsNullOrEmpty(extraCertificates))
				{
					candidates.AddRange(KeyFileReader.SplitCertificatesFromPem(extraCertificates));
				}
				ObjectList chain = new ObjectList();
				KeyFileReader.BuildChainRecursive(this, candidates, chain);
				CertificateHandle2[] result = new CertificateHandle2[chain.Count];
				for (int i = 0; i < chain.Count; i++)
				{
					result[i] = (CertificateHandle2)chain[i];
				}
				return result;
			}
			catch (Exception ex)
			{
				throw new CryptoException(0x112, "Unable to retrieve certificate chain: " + CryptoException.GetMessage(ex));
			}
		}

		/// <summary>
		/// The certificates and keys of this certificate's file or blob; for a system store the
		/// store's PKCS#12 export under the store password. Anything else cannot be exported.
		/// </summary>
		public CertificateCollection GetKeyContainer()
		{
			if (pfxStore == null)
			{
				pfxStore = new CertificateCollection();
				if (store is CertificateStore2)
				{
					try
					{
						pfxStore.LoadFromBytesWithPassword(store.GetKeyBlob(storePassword), storePassword);
						pfxStore.SelectBySubject(subject);
						return pfxStore;
					}
					catch (Exception)
					{
					}
				}
				throw new CryptoException(0x120, "Cannot export certificate.");
			}
			return pfxStore;
		}

		/// <summary>Every certificate of the same file or blob, this one included.</summary>
		public CertificateHandle2[] GetStoreCertificates()
		{
			if (pfxStore == null)
			{
				return new CertificateHandle2[0];
			}
			ObjectList records = pfxStore.GetCertificates();
			CertificateHandle2[] result = new CertificateHandle2[records.Count];
			for (int i = 0; i < records.Count; i++)
			{
				result[i] = new CertificateHandle2(((CertificateRecord)records[i]).Certificate.GetEncoded());
			}
			return result;
		}

		/// <summary>
		/// The fingerprint of the public key in its SSH wire form, as hex pairs joined by colons;
		/// empty when the key type is none of RSA, DSA, ECDSA and EdDSA.
		/// </summary>
		public string GetHashFingerprint(string hashName)
		{
			byte[] blob;
			try
			{
				blob = GetSshPublicKeyBlob();
			}
			catch (CryptoException)
			{
				return "";
			}
			if (blob.Length == 0)
			{
				return "";
			}
			if (!hashName.Equals("SHA1", StringComparison.OrdinalIgnoreCase) && !hashName.Equals("SHA256", StringComparison.OrdinalIgnoreCase))
			{
				hashName = "MD5";
			}
			string hex = KeyFileReader.ComputeHashString(hashName.ToUpperInvariant(), blob);
			StringBuilder fingerprint = new StringBuilder();
			for (int i = 0; i + 1 < hex.Length; i += 2)
			{
				if (i > 0)
				{
					fingerprint.Append(':');
				}
				fingerprint.Append(hex, i, 2);
			}
			return fingerprint.ToString();
		}

		public string GetMd5Thumbprint()
		{
			return GetHashFingerprint("MD5");
		}

		public string GetSha1Thumbprint()
		{
			return GetHashFingerprint("SHA1");
		}

		public string GetSha256Thumbprint()
		{
			return GetHashFingerprint("SHA256");
		}

		/// <summary>
		/// The public key as the SSH public key blob (RFC 4253 6.6, RFC 5656, RFC 8709): the
		/// fields in the order each key type defines.
		/// </summary>
		private byte[] GetSshPublicKeyBlob()
		{
			MemoryStream blob = new MemoryStream();
			int type = GetKeyType();
			if (type == 1)
			{
				object value = KeyFileReader.GetRsaParametersCore(this, true);
				if (value == null)
				{
					return new byte[0];
				}
				System.Security.Cryptography.RSAParameters rsa = (System.Security.Cryptography.RSAParameters)value;
				WriteSshString(blob, Encoding.ASCII.GetBytes("ssh-rsa"));
				WriteSshMpint(blob, rsa.Exponent);
				WriteSshMpint(blob, rsa.Modulus);
			}
			else if (type == 2)
			{
				object value = KeyFileReader.GetDsaParameters(this);
				if (value == null)
				{
					return new byte[0];
				}
				System.Security.Cryptography.DSAParameters dsa = (System.Security.Cryptography.DSAParameters)value;
				WriteSshString(blob, Encoding.ASCII.GetBytes("ssh-dss"));
				WriteSshMpint(blob, dsa.P);
				WriteSshMpint(blob, dsa.Q);
				WriteSshMpint(blob, dsa.G);
				WriteSshMpint(blob, dsa.Y);
			}
			else if (type == 3)
			{
				EcCurveInfo ec = (EcCurveInfo)KeyFileReader.GetEcParametersCore(this, true);
				if (ec == null)
				{
					return new byte[0];
				}
				// Curve ids 0, 1 and 2 are P-256, P-384 and P-521.
				string curveName = ec.Curve == 0 ? "nistp256" : ec.Curve == 1 ? "nistp384" : "nistp521";
				WriteSshString(blob, Encoding.ASCII.GetBytes("ecdsa-sha2-" + curveName));
				WriteSshString(blob, Encoding.ASCII.GetBytes(curveName));
				byte[] point = new byte[1 + ec.X.Length + ec.Y.Length];
				point[0] = 4;
				Array.Copy(ec.X, 0, point, 1, ec.X.Length);
				Array.Copy(ec.Y, 0, point, 1 + ec.X.Length, ec.Y.Length);
				WriteSshString(blob, point);
			}
			else if (type == 4)
			{
				EcCurveInfo ed = (EcCurveInfo)KeyFileReader.GetEdParameters(this);
				if (ed == null)
				{
					return new byte[0];
				}
				// Curve id 3 is Ed25519; the other Edwards curve is Ed448.
				WriteSshString(blob, Encoding.ASCII.GetBytes(ed.Curve == 3 ? "ssh-ed25519" : "ssh-ed448"));
				WriteSshString(blob, ed.EdPublicKey);
			}
			return blob.ToArray();
		}

		private static void WriteSshString(MemoryStream stream, byte[] data)
		{
			stream.WriteByte((byte)(data.Length >> 24));
			stream.WriteByte((byte)(data.Length >> 16));
			stream.WriteByte((byte)(data.Length >> 8));
			stream.WriteByte((byte)data.Length);
			stream.Write(data, 0, data.Length);
		}

		/// <summary>An unsigned big-endian integer as an SSH mpint: no leading zeros but one
		/// before a set top bit.</summary>
		private static void WriteSshMpint(MemoryStream stream, byte[] value)
		{
			int start = 0;
			while (start < value.Length && value[start] == 0)
			{
				start++;
			}
			int length = value.Length - start;
			bool pad = length > 0 && (value[start] & 0x80) != 0;
			byte[] data = new byte[length + (pad ? 1 : 0)];
			Array.Copy(value, start, data, pad ? 1 : 0, length);
			WriteSshString(stream, data);
		}

		private static byte[] CopyOf(byte[] data)
		{
			if (data == null)
			{
				return new byte[0];
			}
			return (byte[])data.Clone();
		}

		// The names App.Crypto.Support calls this object by (it knows it as KeyMaterial).

		public string _LrA(string hashName)
		{
			return GetHashFingerprint(hashName);
		}

		public string _DYb()
		{
			return GetSubjectName();
		}

		public string _lzb()
		{
			return GetIssuerName();
		}

		public IHandleBase _rTb()
		{
			return GetPublicKey();
		}

		public bool _4lB()
		{
			return HasPrivateKey();
		}

		public int _KlA()
		{
			return GetKeyType();
		}

		// The names the security-key dialog (SecurityKeyForm) calls a key on a token by.

		/// <summary>The key's PKCS#11 id (CKA_ID) in hex.</summary>
		public string GetKeyId()
		{
			return ByteUtil.ToHex((byte[])GetAttributes()[ShroudedKeyEntry.KeyIdKey]);
		}

		public bool _jnA()
		{
			return HasPrivateKey();
		}

		public string _OKc()
		{
			return GetKeyAlgorithm();
		}

		public int _xuB()
		{
			return GetKeySize();
		}

		public string _HiB()
		{
			return GetKeyId();
		}

		public object Clone()
		{
			// A shallow copy: the clone shares the store and the descriptor.
			return MemberwiseClone();
		}
	}
}
