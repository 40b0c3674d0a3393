/*
 * Wraps a certificate and the store it came from, using the Windows certificate APIs for store
 * types below 6 and deferring to the CertificateProvider base class for types 6 and above, a split
 * most overridden methods check first. For the Windows types, Load or OpenWindowsStore opens a
 * native store handle from a store name, a PFX file or PFX bytes. A Find method then selects one
 * certificate, and its context is kept in certContext for the key, chain and export methods.
 * FindCertificate and SaveCertificate record SelectedSubject and LastResult, which are later used
 * to locate issuer certificates when signing. Reset frees the context and closes the store, first
 * deleting its certificates when this object owns a temporary store.
 */
using System;
using System.Runtime.InteropServices;
using Collections;
using nsoftware.Sys.Internal.Public;

namespace Sftp
{
	#region CertificateStore


	/// <summary>
	/// This class represents a certificate. In addition, it acts as a store which may contain multiple
	/// certificates.
	/// </summary>

	internal class CertificateStore : CertificateProvider, ICertificateProvider, IDisposable
	{

		/// <summary>
		/// When true, Reset deletes every certificate in storeHandle before closing it.
		/// OpenWindowsStore sets it after opening a PFX store and ImportActiveKeyIntoStore after
		/// reopening its exported PFX. ImportPfx clears it on its temporary store so that store is
		/// only closed.
		/// </summary>
		public
		bool OwnsTempStore;


		#region Private Instance Variables

		/// <summary>
		/// Issuer chosen by SaveCertificate; when set, SignWithIssuer searches this handle's
		/// provider for the signing certificate instead of this store.
		/// </summary>
		private CertificateHandle2 issuerCertificate;

		/// <summary>
		/// Extra flags OR-ed into the PFX import flags in OpenWindowsStore; ImportPfx sets them on
		/// its temporary store.
		/// </summary>
		private uint storeFlags;

		/// <summary>
		/// Native store opened by OpenWindowsStore or ImportActiveKeyIntoStore; zero means no
		/// store, and FindInStore and FindCertInStore then fall back to certContext alone.
		/// </summary>
		protected nint storeHandle = System.IntPtr.Zero;
		/// <summary>
		/// Context of the currently selected certificate, set by FindCertificate, GetNativeHandle
		/// and ReleaseNativeHandle and read by the key, chain and export methods; Reset frees it
		/// and sets it back to zero.
		/// </summary>
		private nint certContext = System.IntPtr.Zero;

		internal string Alias = "";
		private ObjectList certificateList = new ObjectList();

		/// <summary>
		/// When false, OpenWindowsStore adds one more flag to the PFX import flags; defaults to
		/// true.
		/// </summary>
		private bool exportPrivateKeys = true;

		#endregion

		#region Public Methods

		public CertificateStore()
		{
		}
		/// <summary>
		/// Only a managed dispose releases the native context and store through Reset; the base
		/// class runs its own disposal either way.
		/// </summary>
		public override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Reset();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Sets the storeType property from outside the class.
		/// </summary>		
		public void SetStoreType(int storeType)
		{
			// Valid types are 0 through 23; 24 or -1, for example, is rejected with error 202 and
			// the stored type stays unchanged.
			if (((storeType < 0 || storeType >= 24)))
			{
				throw new CryptoException(202, "Invalid cert store type.");
			}

			this.StoreType = storeType;

		}

		/// <summary>
		/// Gets the value of the storeType property outside the class.
		/// </summary>
		///<returns>The store type.</returns>
		public int GetStoreType()
		{
			return this.StoreType;
		}
		/// <summary>
		/// Takes a byte array as a parameter to load into the cert store.
		/// </summary>		
		public void LoadBytes(byte[] data)
		{
			this.LoadFromBuffer(data, 0, data.Length);

		}

		/// <summary>
		/// Takes a byte array as a parameter to load into the cert store.
		/// </summary>		
		public void LoadFromBuffer(byte[] data, int offset, int length)
		{
			// The copy is kept as RawData so that GetData returns what was passed; an empty buffer
			// clears the store through Reset instead of loading.
			this.RawData = ByteUtil.CopyRange(data, offset, length);
			if (data == null || data.Length == 0)
			{
				this.Reset();
				return;
			}

			// Loads with the currently set StoreType and Password, so SetStoreType and
			// SetStorePassword must be called before loading.
			this.Load(this.StoreType, this.RawData, this.Password);
		}

		/// <summary>
		/// Returns the data the store was last loaded from.
		/// </summary>
		public byte[] GetData()
		{
			return this.RawData;
		}

		/// <summary>
		/// Sets the store password.
		/// </summary>		
		public void SetStorePassword(string password)
		{
			this.Password = password;
		}

		/// <summary>
		/// Returns the store password from outside the class.
		/// </summary>
		///<returns>The store password.</returns>
		public String GetPassword()
		{
			// A null password is reported as an empty string rather than null.
			if (this.Password == null)
			{
				return "";
			}
			else
			{
				return this.Password;
			}
		}

		/// <summary>
		/// Set the storeFlags.
		/// </summary>
		/// <param name="flags">The store flags</param>
		public void SetFlags(uint flags)
		{
			this.storeFlags = flags;
		}

		/// <summary>
		/// Get the storeFlags.
		/// </summary>
		/// <returns>The store flags</returns>
		public uint GetFlags()
		{
			return this.storeFlags;
		}

		/// <summary>
		/// Overridden to return -1 if the cert was loaded from encoded instead of a store.
		/// </summary>
		/// <returns></returns>
		public override int GetKeyType()
		{
			// Below type 6 the store itself gives no key type. -1 marks that a certificate context
			// is selected, so GetKeyTypeFor infers the type from the public key algorithm; 0 means
			// nothing is selected.
			if (StoreType >= 6)
				return base.GetKeyType();
			if (certContext != IntPtr.Zero)
				return -1;
			else
				return 0;
		}

		/// <summary>
		/// Returns a list of the certificates in the cert chain
		/// </summary>
		public override CertificateHandle2[] GetCertificateChain(string subject)
		{
			// Collects the certificates of every simple chain built for the selected certificate,
			// in the order the native chain context lists them; an empty array is returned when no
			// native handle can be obtained.
			System.Collections.ArrayList chain = new System.Collections.ArrayList();
			IntPtr handle = this.GetNativeHandle();
			if (handle != System.IntPtr.Zero)
			{
				IntPtr chainContext = System.IntPtr.Zero;
				try
				{
					chainContext = CertMgrLib.GetChainContext(handle);
				}
				catch (NSSystemException e)
				{
					throw new CryptoException(e, 274, e.Message);
				}
				try
				{
					IntPtr simpleChain = CertMgrLib.GetChain(chainContext);
					int chainCount = CertMgrLib.GetChainCount(chainContext);
					for (int i = 0; i < chainCount; i++)
					{
						IntPtr element = CertMgrLib.GetChainElem(simpleChain);
						int elementCount = CertMgrLib.GetChainElemCount(simpleChain);
						// The inner loop stops early at an element whose certificate context is
						// zero, so only the certificates before it are collected.
						for (int j = 0; (j < elementCount) && (CertMgrLib.GetCertContext(element) != System.IntPtr.Zero); element = CertMgrLib.GetNextChainElem(element), j++)
						{
							IntPtr context = CertMgrLib.GetCertContext(element);
							CertificateHandle2 certificate = new CertificateHandle2(CreateCertificateInfo(context));
							chain.Add(certificate);
						}
						simpleChain = CertMgrLib.GetNextChain(simpleChain);
					}
				}
				finally
				{
					if (chainContext != System.IntPtr.Zero)
					{
						WinSSL.CertFreeCertificateChain(chainContext);
					}
				}
			}
			return (CertificateHandle2[])chain.ToArray(typeof(CertificateHandle2));
		}

		internal IntPtr GetStoreHandle()
		{
			return this.storeHandle;
		}

		/// <summary>
		/// Loads a certificate store of the given type.
		/// </summary>
		public override void Load(int storeType, byte[] data, string password)
		{
			// Types 6 and above use the base provider; every lower type goes through the Windows
			// certificate store.
			if (storeType >= 6)
			{
				base.Load(storeType, data, password);
				return;
			}
			this.OpenWindowsStore(storeType, data, password, false);
		}

		internal void OpenWindowsStore(int storeType, byte[] data, string password, bool readOnly)
		{
			// Reset runs first, so any previous context and store are released before a new one is
			// opened, even if opening then fails.
			this.Reset();

			// Types 4 and 5 are rejected here with FeatureUnavailableError.
			if ((storeType == 4 || storeType == 5))
			{
				string message = "Functionality not available: cannot open certificate store type \"" + storeType + "\" in Windows.";
				throw new CryptoException(FeatureUnavailableError, message);
			}

			// With null data no store is opened, but the type, data and password below are still
			// recorded.
			if (data != null)
			{
				switch (storeType)
				{
					// Types 0 and 1 treat the data as a store name string. They differ only in the
					// base flag chosen, and readOnly adds one more flag before
					// OpenExistingStoreFlag is added.
					case 0:
					case 1:
						int flags = 0;
						if (storeType == 0)
							flags |= 65536;
						else
							flags |= 131072;
						if (readOnly)
							flags |= 32768;
						flags |= OpenExistingStoreFlag;
						this.storeHandle = CryptoApi.OpenCertStore(flags, ByteUtil.GetString(data));
						break;
					// Type 2 treats the data as a file name whose contents are the PFX, and type 3
					// as the PFX bytes themselves; input that is not DER is first converted with
					// DecodeFormat.
					case 2:
					case 3:
						System.OperatingSystem os = System.Environment.OSVersion;
						// PFX loading is refused on Windows CE with a major version below 5.
						if (((os.Platform == System.PlatformID.WinCE) && (os.Version.Major < 5)))
						{
							string message = "Functionality not available: PFX stores are not supported on Windows CE before version 5.0.";
							throw new CryptoException(FeatureUnavailableError, message);
						}
						byte[] pfxData = data;
						if (storeType == 2)
						{
							pfxData = KeyFileReader.ReadAllBytes(ByteUtil.GetString(data));
						}
						if (!ByteUtil.IsDerEncoded(pfxData))
						{
							pfxData = ByteUtil.DecodeFormat(1, pfxData);
						}
						try
						{
							uint pfxFlags = this.storeFlags | (uint)((this.exportPrivateKeys) ? 0 : 32768);
							this.storeHandle = CertLib.OpenPFXStore(pfxData, password, pfxFlags);
						}
						catch (NSSystemException e)
						{
							throw new CryptoException(e, 271, e.Message);
						}
						// A store opened from a PFX is temporary, so Reset will delete its
						// certificates before closing it.
						this.OwnsTempStore = true;
						break;
				}
			}

			this.StoreType = storeType;
			this.RawData = data;
			this.Password = password;
		}

		#endregion

		#region Lookup Methods

		public override CertificateDescriptor FindByThumbprint(string thumbprint)
		{
			return FindCertificate("", "", "", null, thumbprint);
		}

		public override CertificateDescriptor FindBySubjectAndHash(string subject, byte[] hash)
		{
			return this.FindCertificate("", "", subject, hash, null);
		}

		public override CertificateDescriptor FindByIssuerAndSerial(string issuer, string serial)
		{
			return FindCertificate(issuer, serial, "", null, null);
		}

		/// <summary>
		/// SelectedSubject and a copy of the hash are recorded before the lookup, because
		/// SignWithIssuer and GetNativeHandle later search with them. A non-empty thumbprint takes
		/// precedence over issuer, serial and subject. The resulting context, possibly zero,
		/// becomes certContext, and a zero context yields an empty descriptor.
		/// </summary>
		protected internal override CertificateDescriptor FindCertificate(string issuer, string serial, string subject, byte[] hash, string thumbprint)
		{
			this.SelectedSubject = subject;
			this.LastResult = ByteUtil.Clone(hash);
			if (StoreType >= 6)
			{
				return base.FindCertificate(issuer, serial, this.SelectedSubject, this.LastResult, thumbprint);
			}
			if (thumbprint != null && thumbprint.Length > 0)
			{
				// The thumbprint is a hex string, decoded to raw bytes for the native lookup.
				byte[] thumbprintBytes = ByteUtil.FromHex(thumbprint);
				this.certContext = CertLib.FindCertThumbprint(this.storeHandle, thumbprintBytes);
				return CreateCertificateInfo(this.certContext);
			}
			this.certContext = FindCertHandle(issuer, serial, this.SelectedSubject, this.LastResult);
			return CreateCertificateInfo(this.certContext);
		}

		public nint FindCertHandle(String issuer, String serial, String subject, byte[] hash)
		{
			try
			{
				// Issuer and serial are used only when both are non-empty. Otherwise the search is
				// by subject and hash, with the last argument true only for the PFX types 2 and 3.
				if (issuer.Length > 0 && serial.Length > 0)
				{
					return CertLib.FindCertIssuer(this.storeHandle, issuer, serial);
				}
				if (hash != null && hash.Length > 0)
				{
					// A hash stored in encrypted form is decrypted before it is compared.
					hash = KeyFileReader.DecryptIfEncrypted(hash);
				}
				return CertLib.FindCert(this.storeHandle, subject, hash, this.StoreType == 3 || this.StoreType == 2);
			}
			catch (NSSystemException e)
			{
				throw new CryptoException(e, 272, e.Message);
			}
		}

		/// <summary>
		/// Builds a descriptor whose setters each receive one value read from the context, plus
		/// MD5, SHA1 and SHA256 hash strings computed over the DER encoding; a zero context returns
		/// an empty descriptor.
		/// </summary>
		private static CertificateDescriptor CreateCertificateInfo(System.IntPtr context)
		{
			CertificateDescriptor info = new CertificateDescriptor();
			if (context == System.IntPtr.Zero)
			{
				return info;
			}

			byte[] encoded = CertLib.GetDEREncoded(context);
			info._End(encoded);
			info._z9b(CertLib.GetEffectiveDate(context));
			info._HCc(CertLib.GetExpirationDate(context));
			info._IpA(GetExtensions(context));
			info._c4B(CertLib.GetIssuer(context));
			info._B1A(KeyFileReader.EncodeBytes(CertLib.GetIssuerAsn(context), true));
			info._SCC(CertLib.GetPublicKeyAlgorithm(context));
			info._QGC(CertLib.GetPublicKeyLength(context));
			info._2gC(CertLib.GetSerialNumber(context));
			info._kDA(CertLib.GetSignatureAlgorithm(context));
			info._xKb(CertLib.GetSubject(context));
			info._1e(KeyFileReader.EncodeBytes(CertLib.GetSubjectAsn(context), true));

			info._3Yb(KeyFileReader.ComputeHashString("MD5", encoded));
			info._S5C(KeyFileReader.ComputeHashString("SHA1", encoded));
			info._SFA(KeyFileReader.ComputeHashString("SHA256", encoded));
			info._uSd(CertLib.GetVersion(context));
			info._XWA(CertLib.GetFriendlyName(context));

			return info;
		}

		public int GetKeyAlgorithmId()
		{
			return this.GetKeyTypeFor(this.certContext);
		}


		/// <summary>
		/// Maps the public key algorithm of an encoded certificate to the key type codes used
		/// throughout this class: RSA_RSA gives 1, X957_DSA gives 2, IdEcPublicKey gives 3, a null
		/// name gives 0 and any other name gives 255. When GetKeyType returns anything but -1, that
		/// value is used unchanged.
		/// </summary>
		private int GetKeyTypeFor(System.IntPtr context)
		{
			int keyType = GetKeyType();
			if (keyType == -1)
			{
				// Loaded from encoded - guess type
				string algorithm = CertLib.GetPublicKeyAlgorithm(context);
				if (algorithm == null)
				{
					keyType = 0;
				}
				else if (algorithm.Equals("RSA_RSA"))
				{
					keyType = 1;
				}
				else if (algorithm.Equals("X957_DSA"))
				{
					keyType = 2;
				}
				else if (algorithm.Equals("IdEcPublicKey"))
				{
					keyType = 3;
				}
				else
				{
					keyType = 255;
				}
			}
			return keyType;
		}

		/// <summary>
		/// Returns the shared empty array from ConnectionDefaults when no public key can be built,
		/// so callers get an empty encoding rather than null.
		/// </summary>
		private byte[] GetPublicKeyBytes(System.IntPtr context)
		{
			byte[] result = ConnectionDefaults.NoBytes;
			IHandleBase publicKey = this.GetPublicKey(context);
			if (publicKey != null)
			{
				result = publicKey.GetEncoded();
			}
			return result;
		}

		public IHandleBase GetPublicKeyInfo()
		{
			return this.GetPublicKey(this.certContext);
		}

		/// <summary>
		/// Rebuilds a managed public key from the certificate's subject public key info according
		/// to GetKeyTypeFor; a zero context or a key type other than 1, 2 or 3 gives null.
		/// </summary>
		private IHandleBase GetPublicKey(System.IntPtr context)
		{
			IHandleBase publicKey = null;
			if (context != System.IntPtr.Zero)
			{
				CERT_PUBLIC_KEY_INFO keyInfo = CertLib.GetSubjectPublicKeyInfo(context);
				int keyType = this.GetKeyTypeFor(context);
				byte[] keyBlob = CertLib.GetPublicKeyBlob(keyInfo);
				if (keyType == 1)
				{
					CryptoKeyStore keyStore = new CryptoKeyStore();
					// For RSA the key blob is wrapped as an "RSA PUBLIC KEY" PEM so that it goes
					// through the same PEM loader as key files.
					KeyFileReader.LoadPublicKeyPem(keyStore, ByteUtil.DecodeText(ByteUtil.EncodePem(keyBlob, "RSA PUBLIC KEY")));
					publicKey = KeyFileReader.CreateKeyMaterial(keyStore, "")._wIA();
				}
				else if (keyType == 2)
				{
					// For DSA the key blob holds the public value Y as one DER integer, while the
					// algorithm parameters hold a sequence of p, q and g; TrimToValue steps into
					// that sequence so the three reads return them in order.
					DerStream reader = new DerStream(keyBlob);
					BigNumber publicValue = new BigNumber(1, reader.ReadValue());
					byte[] parameterBytes = CertLib.GetParamBuff(keyInfo);
					reader = new DerStream(parameterBytes);
					reader.TrimToValue();
					BigNumber prime = new BigNumber(1, reader.ReadValue());
					BigNumber subprime = new BigNumber(1, reader.ReadValue());
					BigNumber generator = new BigNumber(1, reader.ReadValue());
					AsymmetricKeyParameters keyParameters = new DsaPublicKeyParameters(publicValue, prime, subprime, generator);
					AsymmetricKeyFactory factory = AsymmetricKeyFactory.GetInstance("DSA");
					publicKey = factory.CreatePublicKey(keyParameters);

				}
				else if (keyType == 3)
				{
					CryptoKeyStore ecStore = new CryptoKeyStore();
					byte[] curveParameters = CertLib.GetParamBuff(keyInfo);
					// For EC a SubjectPublicKeyInfo is assembled by hand and then loaded as an "EC
					// PUBLIC KEY" PEM. It is an outer sequence holding an algorithm sequence and a
					// bit string with the key; the algorithm sequence holds the EC public key OID
					// followed by the raw curve parameters.
					DerStream writer = new DerStream();
					writer.BeginSequence();
					writer.BeginSequence();
					writer.WriteOidString("1.2.840.10045.2.1 ");
					writer.WriteRawBytes(curveParameters);
					writer.EndSequence();
					writer.WriteBitStringWithTag(keyBlob, 3);
					writer.EndSequence();
					byte[] encoded = writer.GetEncoded();
					KeyFileReader.LoadPublicKeyPem(ecStore, ByteUtil.DecodeText(ByteUtil.EncodePem(encoded, "EC PUBLIC KEY")));
					publicKey = KeyFileReader.CreateKeyMaterial(ecStore, "")._wIA();
				}
			}

			return publicKey;
		}


		public override string ExportPublicKeyPem(string subject, byte[] hash)
		{
			if (StoreType >= 6)
			{
				return base.ExportPublicKeyPem(subject, hash);
			}
			// Looks up a fresh context by subject and hash rather than using certContext, so the
			// context it gets can be freed in the finally block while the selection is left
			// untouched.
			IntPtr context = this.FindCertHandle("", "", subject, hash);
			try
			{
				byte[] keyBytes = this.GetPublicKeyBytes(context);
				return ByteUtil.DecodeText(ByteUtil.EncodePem(keyBytes, "PUBLIC KEY"));
			}
			finally
			{
				if (context != IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(context);
				}
			}
		}


		/// <summary>
		/// Walks the extensions by passing each returned extension pointer back in as the previous
		/// one, starting from zero, for exactly the count the context reports.
		/// </summary>
		private static ObjectList GetExtensions(nint context)
		{
			ObjectList extensions = new ObjectList();
			nint extension = System.IntPtr.Zero;
			int count = CertLib.GetExtensionCount(context);
			for (int i = 0; i < count; i++)
			{
				extension = CertLib.GetNextExtension(context, extension);
				string oid = CertLib.GetExtensionOid(extension);
				byte[] value = CertLib.GetExtensionValue(extension);
				bool critical = CertLib.GetExtensionCritical(extension);
				extensions.Add(new DataEntry(oid, value, critical));
			}
			return extensions;
		}

		/// <summary>
		/// Returns the private key of the certificate as a PEM-encoded string.
		/// </summary>
		///<returns>The PEM-encoded private key.</returns>
		public override string ExportPrivateKey(string password)
		{
			if (StoreType >= 6)
			{
				return base.ExportPrivateKey(password);
			}

			// With no private key the result is a PEM block around an empty body.
			byte[] keyBytes = ConnectionDefaults.NoBytes;
			AsymmetricKey key = this.GetPrivateKey(password);
			if (key != null)
			{
				keyBytes = key.GetEncoded();
			}
			return ByteUtil.DecodeText(ByteUtil.EncodePem(keyBytes, "PRIVATE KEY"));
		}

		public override AsymmetricKey GetPrivateKey(string password)
		{
			if (StoreType >= 6)
			{
				return base.GetPrivateKey(password);
			}

			AsymmetricKey result = null;
			// Without a selected context the method returns null. The private key is acquired for
			// the certificate and exported either through the NCrypt calls (keySpec -1) or through
			// CryptExportKey. Both paths end in a CryptoAPI private key blob that is parsed below,
			// except the NCrypt fallback, which returns directly.
			if (this.certContext != System.IntPtr.Zero)
			{
				System.IntPtr userKey = System.IntPtr.Zero;
				bool callerFree = false;
				System.IntPtr provider = System.IntPtr.Zero;
				int keySpec = 0;
				int blobLength = 0;
				int keyType = this.GetKeyTypeFor(this.certContext);
				// Four-byte little-endian encoding of 3, written as the NCrypt "Export Policy"
				// property before exporting.
				byte[] exportPolicy = ByteUtil.ToLittleEndian(3L, 4);
				try
				{
					if (!WinSSL.CryptAcquireCertificatePrivateKey(this.certContext, 65537, ref provider, ref keySpec, ref callerFree))
					{
						throw new CryptoApiException(RtlLib.GetLastError(), RtlLib.FormatLastError());
					}
					byte[] blob = null;
					if (keySpec == -1)
					{
						WinSSL.NCryptSetProperty.Invoke(provider, "Export Policy", exportPolicy, exportPolicy.Length, 0);
						byte[] buffer = new byte[12000];
						int exportedLength = 0;
						// The export goes into a fixed 12000-byte buffer, and exportedLength
						// reports how much of it was filled.
						WinSSL.NCryptExportKey.Invoke(provider, System.IntPtr.Zero, "CAPIPRIVATEBLOB", System.IntPtr.Zero, buffer, 12000, out exportedLength, 0);
						if (exportedLength != 0)
						{
							blob = ByteUtil.CopyRange(buffer, 0, exportedLength);
						}
						else
						{
							// When the CAPIPRIVATEBLOB export yields nothing, GetKeyBlob exports
							// the certificate and key as a PFX with the password "-", and the PFX
							// is read back. RSA or DSA parameters are taken from it, or an ECDSA
							// key is returned directly; null is returned if none of the three is
							// present.
							byte[] pfx = this.GetKeyBlob("-");
							CertificateCollection collection = new CertificateCollection();
							collection.LoadFromBytesWithPassword(pfx, "-");
							AsymmetricKeyParameters parameters = null;
							AsymmetricKeyFactory factory = null;
							if (collection.HasRsaKey())
							{
								System.Security.Cryptography.RSAParameters rsaParameters = collection.ExportRsaPrivateParameters();
								parameters = new RsaKeyParameters(new BigNumber(+1, rsaParameters.Modulus),
											new BigNumber(+1, rsaParameters.Exponent),
											new BigNumber(+1, rsaParameters.D),
											new BigNumber(+1, rsaParameters.P),
											new BigNumber(+1, rsaParameters.Q),
											new BigNumber(+1, rsaParameters.DP),
											new BigNumber(+1, rsaParameters.DQ),
											new BigNumber(+1, rsaParameters.InverseQ));
								factory = AsymmetricKeyFactory.GetInstance("RSA");
							}
							else if (collection.HasDsaKey())
							{
								System.Security.Cryptography.DSAParameters dsaParameters = collection.ExportDsaPrivateParameters();
								parameters = new DsaKeyParameters(new BigNumber(+1, dsaParameters.X),
											new BigNumber(+1, dsaParameters.P),
											new BigNumber(+1, dsaParameters.Q),
											new BigNumber(+1, dsaParameters.G));
								factory = AsymmetricKeyFactory.GetInstance("DSA");
							}
							else if (collection.HasEcdsaKey())
							{
								return KeyFileReader.CreateKeyMaterial(collection.GetActiveKey(), "")._QeA();
							}
							if (factory == null)
								return null;
							return factory.CreatePrivateKey(parameters);

						}
					}
					else
					{
						if (!WinSSL.CryptGetUserKey(provider, keySpec, ref userKey))
						{
							throw new CryptoApiException(RtlLib.GetLastError(), RtlLib.FormatLastError());
						}
						// The first CryptExportKey call passes a null buffer only to learn the
						// blob length. A failure that leaves the length at 0 is reported as a
						// non-exportable key, with the trailing newline trimmed from the system
						// message.
						if (!WinSSL.CryptExportKey(userKey, System.IntPtr.Zero, 7, 0, null, ref blobLength) && blobLength == 0)
						{
							string error = RtlLib.FormatLastError();
							if (error.EndsWith(System.Environment.NewLine, System.StringComparison.Ordinal))
							{
								// Removes the last two characters, the length of a Windows CR-LF
								// line ending.
								error = error.Substring(0, error.Length - 2);
							}
							throw new CryptoApiException(RtlLib.GetLastError(), "Failed to export private key: The private key must be marked as exportable (" + error + ").");
						}
						blob = new byte[blobLength];
						if (!WinSSL.CryptExportKey(userKey, System.IntPtr.Zero, 7, 0, blob, ref blobLength))
						{
							throw new CryptoApiException(RtlLib.GetLastError(), RtlLib.FormatLastError());
						}
					}

					AsymmetricKeyParameters keyParameters = null;
					AsymmetricKeyFactory keyFactory = null;
					// The blob follows the CryptoAPI private key blob layout: an 8-byte header, a
					// four-character magic at offset 8, the key length in bits at offset 12 and
					// the key data from offset 16 on. Every number is stored least significant
					// byte first, which is why each field is read through ReadReversed.
					string magic = ByteUtil.GetAsciiString(blob, 8, 4);
					int bitLength = System.BitConverter.ToInt32(blob, 12);
					int byteLength = bitLength / 8;
					// For a 2048-bit RSA key, byteLength is 256 and half is 128. The exponent sits
					// at 16 (4 bytes) and the modulus at 20 (256). P is at 276, Q at 404, DP at
					// 532, DQ at 660 and InverseQ at 788 (128 bytes each), and D is at 916 (256).
					// Key types other than 1 and 2 leave result null.
					if (keyType == 1)
					{
						if (magic != "RSA2")
						{
							string message = "The certificate could not be decoded: corrupt RSA key blob.";
							throw new CryptoException(280, message);
						}
						int half = byteLength / 2;
						BigNumber exponent = new BigNumber(1, this.ReadReversed(blob, 16, 4));
						BigNumber modulus = new BigNumber(1, this.ReadReversed(blob, 20, half * 2));								// Modulus
						BigNumber prime1 = new BigNumber(1, this.ReadReversed(blob, 20 + half * 2, half));								// P
						BigNumber prime2 = new BigNumber(1, this.ReadReversed(blob, 20 + half * 3, half));								// Q
						BigNumber exponent1 = new BigNumber(1, this.ReadReversed(blob, 20 + half * 4, half));								// DP
						BigNumber exponent2 = new BigNumber(1, this.ReadReversed(blob, 20 + half * 5, half));								// DQ
						BigNumber coefficient = new BigNumber(1, this.ReadReversed(blob, 20 + half * 6, half));								// InverseQ
						BigNumber privateExponent = new BigNumber(1, this.ReadReversed(blob, 20 + half * 7, half * 2)); 									// D
						keyParameters = new RsaKeyParameters(modulus, exponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
						keyFactory = AsymmetricKeyFactory.GetInstance("RSA");
					}
					else if (keyType == 2)
					{
						if (magic != "DSS2")
						{
							string message = "The certificate could not be decoded: corrupt DSA key blob.";
							throw new CryptoException(280, message);
						}
						// For a 1024-bit DSA key, byteLength is 128: P is read at 16 (128 bytes),
						// Q at 144 (20), G at 164 (128) and X at 292 (20).
						BigNumber dsaP = new BigNumber(1, this.ReadReversed(blob, 16, bitLength / 8));												// P
						BigNumber dsaQ = new BigNumber(1, this.ReadReversed(blob, 16 + byteLength, 20));														// Q
						BigNumber dsaG = new BigNumber(1, this.ReadReversed(blob, 16 + byteLength + 20, byteLength));													// G
						BigNumber dsaX = new BigNumber(1, this.ReadReversed(blob, 16 + byteLength + 20 + byteLength, 20));											// X
						keyParameters = new DsaKeyParameters(dsaX, dsaP, dsaQ, dsaG);
						keyFactory = AsymmetricKeyFactory.GetInstance("DSA");
					}
					if (keyFactory != null)
						result = keyFactory.CreatePrivateKey(keyParameters);
				}
				finally
				{
					// Only the CryptoAPI key handle is destroyed here; it stays zero on the NCrypt
					// path.
					if (userKey != System.IntPtr.Zero)
					{
						WinSSL.CryptDestroyKey(userKey);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Copies length bytes from offset and reverses the copy, leaving data unchanged.
		/// </summary>
		private byte[] ReadReversed(byte[] data, int offset, int length)
		{
			byte[] result = ByteUtil.CopyRange(data, offset, length);
			System.Array.Reverse(result);
			return result;
		}

		/// <summary>
		/// Whether private keys are exported along with the certificates of a PFX store.
		/// </summary>
		public bool IsExportable()
		{
			return this.exportPrivateKeys;
		}


		/// <summary>
		/// See IsExportable.
		/// </summary>
		public void SetExportable(bool value)
		{
			this.exportPrivateKeys = value;
		}

		// <summary>
		// Returns true if a private key is present in the store.
		// </summary>
		public override bool HasPrivateKey(String subject)
		{
			// Below type 6, a certificate has a private key when property 6 of its context reports
			// a non-zero size; ExportTo applies the same test to each certificate.
			if (StoreType >= 6)
				return base.HasPrivateKey(subject);
			if (this.certContext == System.IntPtr.Zero)
			{
				return false;
			}
			int size = 0;
			WinSSL.CertGetCertificateContextProperty(certContext, 6, System.IntPtr.Zero, ref size);
			return size > 0;
		}

		public override String GetContainerName(String subject)
		{
			if (StoreType >= 6)
				return base.GetContainerName(subject);
			// Reads the container name from certContext, so a certificate must already be
			// selected.
			return CertLib.GetPrivateKeyContainer(certContext);
		}

		internal void AddToStore(System.IntPtr context, int disposition)
		{
			try
			{
				// The disposition is passed unchanged to the native add call.
				CertLib.AddCertificateToStore(this.storeHandle, context, disposition);
			}
			catch (NSSystemException e)
			{
				throw new CryptoException(e, 282, e.Message);
			}
		}

		internal void AddEncodedToStore(System.Byte[] encoded, int encoding, ref System.IntPtr context)
		{
			try
			{
				CertLib.AddEncodedCertToStore(this.storeHandle, encoded, encoding, ref context);
			}
			catch (NSSystemException e)
			{
				throw new CryptoException(e, 282, e.Message);
			}
		}

		/// <summary>
		/// Without a native store this acts as a one-item enumeration over certContext. A zero
		/// previous returns certContext, a previous equal to certContext returns zero, and a zero
		/// certContext ends at once. With a store, findType and previous drive
		/// CertFindCertificateInStore.
		/// </summary>
		internal nint FindInStore(int encoding, int findType, System.IntPtr previous)
		{
			if (this.storeHandle == System.IntPtr.Zero)
			{
				if (previous != this.certContext)
				{
					return this.certContext;
				}
				return System.IntPtr.Zero;
			}
			return WinSSL.CertFindCertificateInStore(this.storeHandle, encoding, 0, findType, System.IntPtr.Zero, previous);
		}

		internal void DeleteFromStore(nint context)
		{
			if (!WinSSL.CertDeleteCertificateFromStore(context))
			{
				throw new CryptoException(287, "Can't delete certificate.");
			}

		}

		/// <summary>
		/// Below type 6 this changes no password. It deletes the selected certificate, if any, from
		/// its store and clears certContext; a failed delete throws error 287.
		/// </summary>
		public override void SetPassword(string password)
		{
			if (StoreType >= 6)
			{
				base.SetPassword(password);
				return;
			}
			if (this.certContext != System.IntPtr.Zero)
			{
				if (!WinSSL.CertDeleteCertificateFromStore(this.certContext))
				{
					string message = "Can't delete certificate.";
					throw new CryptoException(287, message);
				}
			}
			this.certContext = System.IntPtr.Zero;
		}

		/// <summary>
		/// Enumerates the certificates through FindInStore, feeding each result back as the
		/// previous one until zero comes back. Each goes to the collector as PEM with its subject,
		/// issuer, serial and whether a private key property is present. Pending errors are raised
		/// before every step, after SetLastError(null) clears any earlier one.
		/// </summary>
		public override void ExportTo(CertificateCollector collector)
		{
			if (StoreType >= 6)
			{
				base.ExportTo(collector);
				return;
			}
			// iterate through cert store
			this.SetLastError(null);
			int encoding = 65537;
			System.IntPtr current = System.IntPtr.Zero;
			System.IntPtr previous = System.IntPtr.Zero;
			String serial;
			while (true) {
				this.ThrowPendingErrors();
				current = this.FindInStore(encoding, 0, previous);
				previous = current;
				if (current == System.IntPtr.Zero) {
					return;
				}
				this.ThrowPendingErrors();
				String subject = CertLib.GetSubject(current);
				String issuer = CertLib.GetIssuer(current);
				serial = CertLib.GetSerialNumber(current);
				int size = 0;
				WinSSL.CertGetCertificateContextProperty(current, 6, System.IntPtr.Zero,
					ref size);
				byte[] encoded = CertLib.GetDEREncoded(current);
				encoded = ByteUtil.EncodePem(encoded, "CERTIFICATE");
				collector.AddCertificate(encoded, subject, issuer, serial, (size > 0));
			}

		}

		public override byte[] GetKeyBlob(string password)
		{
			// A temporary store receives only the selected certificate, so the PFX export holds
			// just that certificate and its key. The size hint passed to the export is twice the
			// public key length.
			System.IntPtr store = WinSSL.CertOpenStore(2, 0, System.IntPtr.Zero, 0, null);
			System.IntPtr context = this.GetNativeHandle();
			if (context == System.IntPtr.Zero)
			{
				throw new CryptoException(272, "Cannot find certificate.");
			}
			if (!WinSSL.CertAddCertificateContextToStore(store, context, 3))
			{
				throw new CryptoException(282, "Can't add certificate to store.");
			}
			try
			{
				byte[] pfx;
				CRYPT_BLOB blob = new CRYPT_BLOB();
				pfx = ConnectionDefaults.NoBytes;
				try
				{
					pfx = CertMgrLib.GetPFXExportCertStore(CertLib.GetPublicKeyLength(context) * 2, store, blob, password, 4u);
				}
				catch (NSSystemException exc)
				{
					throw new CryptoException(exc, 288, exc.Message);
				}
				return pfx;
			}
			finally
			{
				if (store != System.IntPtr.Zero)
				{
					WinSSL.CertCloseStore(store, 0);
				}
			}
		}

		public void ImportPfx(byte[] pfxData, string subject, string password, int disposition)
		{
			string message;
			// A PFX store cannot take imports, so types 2 and 3 are rejected with error 282.
			if ((2 == StoreType || 3 == StoreType))
			{
				message = "Cannot import certificates into a PFX store.";
				throw new CryptoException(282, message);
			}
			CertificateStore pfxStore = new CertificateStore();
			IntPtr context = IntPtr.Zero;
			try
			{
				// The temporary store is opened as type 3 from the bytes, with flag 32 when this
				// store is type 1, as other type-1 paths in this class do.
				pfxStore.SetFlags((uint)(StoreType == 1 ? 32 : 0));
				pfxStore.Load(3, pfxData, password);
				// Clearing OwnsTempStore makes the final Reset only close the temporary store
				// rather than first deleting its certificates.
				pfxStore.OwnsTempStore = false;
				// The certificate is picked by subject alone. The found context is freed after
				// being added, and the temporary store is reset even if adding fails.
				context = pfxStore.FindCertHandle("", "", subject, null);
				this.AddToStore(context, disposition);
			}
			finally
			{
				if (context != IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(context);
				}
				pfxStore.Reset();
			}
		}

		public void ImportP7b(byte[] data, string subject, int disposition)
		{

			nint context = System.IntPtr.Zero;
			nint p7bStore = System.IntPtr.Zero;
			try
			{
				string text = ByteUtil.GetString(data);
				// Accepts PEM with a PKCS7 header or bare base64; anything else is passed through
				// as binary.
				if (text.Contains("-----BEGIN PKCS7-----"))
				{
					data = ByteUtil.DecodePem(data, "PKCS7");
				}
				else if (KeyFileReader.IsBase64String(text))
				{
					data = ByteUtil.FromBase64(text);
				}
				p7bStore = CertLib.OpenP7BCertStore(data);
				// The first certificate matching the subject is added to this store, and the P7B
				// store and the found context are both released afterwards.
				context = CertLib.FindCert(p7bStore, subject, null, false);
				this.AddToStore(context, disposition);
			}
			finally
			{
				if (p7bStore != System.IntPtr.Zero)
				{
					WinSSL.CertCloseStore(p7bStore, 0);
				}
				if (context != System.IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(context);
				}
			}
		}

		public void ImportCertificate(byte[] data, int encoding)
		{
			nint context = IntPtr.Zero;
			try
			{
				string text = ByteUtil.GetString(data);
				// PEM input is converted to DER first; any other input is added as given, with the
				// caller's encoding value.
				if (text.IndexOf("-----BEGIN CERTIFICATE-----") >= 0)
				{
					data = ByteUtil.DecodePem(data, "CERTIFICATE");
				}
				this.AddEncodedToStore(data, encoding, ref context);
			}
			finally
			{
				if (context != IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(context);
				}
			}
		}

		/// <summary>
		/// Links a new certificate to a key persisted in the platform crypto provider. The private
		/// key becomes a CAPI blob, and a container named by the hex of 16 random bytes is set on
		/// the certificate context. The key is imported under that same name and the certificate is
		/// added to this store. ECDSA keys use key spec 2, all others 1.
		/// </summary>
		public void CreatePlatformCertificate(CryptoKeyStore keyStore, byte[] encoded, int disposition, string password)
		{
			String providerName = "Microsoft Platform Crypto Provider";
			byte[] privateKeyBlob = KeyFileReader.BuildCapiKeyBlob(keyStore);
			uint flags = (uint)(StoreType == 1 ? 32 : 0);
			int keySpec = (keyStore.IsEcdsa() ? 2 : 1);

			IntPtr context = WinSSL.CertCreateCertificateContext(65537, encoded, encoded.Length);
			LogBuilder session = new LogBuilder();
			byte[] containerSeed = CryptoService.GetRandomBytes(16);
			session.AppendBytes(containerSeed);
			session.ConvertToHex();
			CertMgrLib.CertSetCertificateContextProperty(session.GetText(), providerName, 0, 0, context);
			NativeKeychain.ImportPersistedKey(session.GetText(), privateKeyBlob, flags, keySpec, providerName, KeyFileReader.GetLegacyBlobType(keyStore.KeyType), password);
			this.AddToStore(context, disposition);
		}

		/// <summary>
		/// Exports the persisted key in the selected certificate's container, parses it from its
		/// CAPI blob, packs it with the certificate into a PFX and reads that back into a new
		/// collection.
		/// </summary>
		public CertificateCollection LoadPlatformKey(CertificateAsn certificate, string password, string keyName, string keyOptions, string format, string options)
		{
			String providerName = "Microsoft Platform Crypto Provider";
			String containerName = this.GetContainerName("");
			byte[] keyData = NativeKeychain.ExportPersistedKey(containerName, providerName, keyName, keyOptions);
			CryptoKeyStore keyStore = KeyFileReader.ParseCapiKeyBlob(keyData);
			byte[] encoded = KeyFileReader.ExportPfx(certificate, password, keyStore, null, format, options);
			CertificateCollection collection = new CertificateCollection();
			KeyFileReader.ParseKeyData(collection, encoded, password);
			return collection;
		}

		/// <summary>
		/// Only the subject, serial, dates, provider, key flags and signature algorithm are passed
		/// on; the certificate is self-signed with a newly generated key.
		/// </summary>
		public override void CreateCertificate(string subject, int serialNumber, int daysOffset, int validityDays, CertificateHandle2 issuer, CertificateDescriptor info, ObjectList extensions,
			string provider, int keyFlags, string signatureAlgorithm, string reserved1, string reserved2, string reserved3)
		{
			this.CreateCertificateCore(subject, serialNumber, daysOffset, validityDays, provider, keyFlags, true, signatureAlgorithm);
		}

		public override void SaveCertificate(string subject, int serialNumber, int daysOffset, int validityDays, CertificateHandle2 issuer, CertificateDescriptor info, ObjectList extensions,
			string provider, int keyFlags, string signatureAlgorithm, string reserved1, string reserved2)
		{
			// The issuer's subject and identifier are stored so that SignWithIssuer can find the
			// issuer certificate in the issuer's own store.
			this.SelectedSubject = issuer.GetSelectedSubject();
			this.LastResult = issuer.GetCertificateId();
			this.issuerCertificate = issuer;
			this.CreateCertificateCore(subject, serialNumber, daysOffset, validityDays, provider, keyFlags, false, signatureAlgorithm);
		}

		/// <summary>
		/// Creates a key container named after the current tick count and generates a key with
		/// keySpec 1 in it, then builds the certificate info. It signs with that key (self-signed,
		/// issuer name equal to subject name) or with the issuer's key. The result is added to this
		/// store, and the container and provider are recorded on the stored context so the key can
		/// be found later.
		/// </summary>
		internal void CreateCertificateCore(string subject, int serialNumber, int daysOffset, int validityDays, string provider, int keyFlags, bool selfSigned, string signatureAlgorithm)
		{
			IntPtr context = IntPtr.Zero;
			CAPIBlob nameBlob = new CAPIBlob();
			CryptoProviderContext keyContext = new CryptoProviderContext();
			int keySpec = 1;
			CERT_INFO info = new CERT_INFO();
			try
			{
				string containerName = System.DateTime.Now.Ticks + "";
				uint providerFlags = 8;
				// Store type 1 adds the machine-level flag; every other type uses the default
				// flag.
				if (this.GetStoreType() == 1)
					providerFlags |= 32;
				keyContext.AcquireContextFull(provider, containerName, providerFlags);
				keyContext.GenerateKey(keySpec, (uint)keyFlags);
				try
				{
					nameBlob.EncodeName(subject);
				}
				catch (NSSystemException e1)
				{
					throw new CryptoException(e1, 283, e1.Message);
				}
				info = this.CreateCertInfo(nameBlob.GetBlob(), serialNumber, daysOffset, validityDays, KeyFileReader.GetSignatureOid(signatureAlgorithm));
				// 3000 is the buffer size given to the public key export; the signed encoding is
				// later trimmed from a buffer of the same size to the length the signing call
				// reports.
				int size = 3000;
				try
				{
					CertMgrLib.CryptExportPublicKeyInfo(size, keyContext.GetProviderHandle(), keySpec, ref info.SubjectPublicKeyInfo);
				}
				catch (NSSystemException e1)
				{
					throw new CryptoException(e1, 283, e1.Message);
				}
				byte[] encoded = new byte[size];
				if (selfSigned)
				{
					info.Issuer = nameBlob.GetBlob();
					try
					{
						CertMgrLib.CryptSignAndEncodeCertificate(keyContext.GetProviderHandle(), keySpec, info, info.SignatureAlgorithm,
							encoded, ref size);
						encoded = ByteUtil.CopyRange(encoded, 0, size);
					}
					catch (NSSystemException e1)
					{
						throw new CryptoException(e1, 283, e1.Message);
					}
				}
				else
				{
					encoded = this.SignWithIssuer(info);
				}

				// The encoded certificate is added with encoding value 3, the same value the
				// container-based ImportCertificate uses.
				this.AddEncodedToStore(encoded, 3, ref context);
				try
				{
					CertMgrLib.CertSetCertificateContextProperty(containerName, provider,
						(uint)(StoreType == 1 ? 32 : 0), keySpec, context);
				}
				catch (NSSystemException e2)
				{
					throw new CryptoException(e2, 282, e2.Message);
				}
			}
			finally
			{
				if (context != IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(context);
				}
				// The serial number and signature algorithm OID buffers are allocated with
				// AllocHGlobal in CreateCertInfo and must be freed here.
				if (info.SerialNumber.pbData != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(info.SerialNumber.pbData);
				}
				unsafe
				{
					if (info.SignatureAlgorithm.pszObjId != null)
					{
						Marshal.FreeHGlobal((IntPtr)info.SignatureAlgorithm.pszObjId);
					}
				}
			}
		}

		private CERT_INFO CreateDefaultCertInfo(CRYPT_BLOB subject, int serialNumber, int daysOffset, int validityDays)
		{
			// Uses the same signature OID string that SignData picks for "sha1".
			return this.CreateCertInfo(subject, serialNumber, daysOffset, validityDays, "1.2.840.113549.1.1.5");
		}

		private CERT_INFO CreateCertInfo(CRYPT_BLOB subject, int serialNumber, int daysOffset, int validityDays, string algorithmOid)
		{
			var info = new CERT_INFO();
			info.dwVersion = 2;
			info.cExtension = 0;
			info.Subject = subject;
			// A zero serial is replaced by the low 32 bits of the current tick count; either way
			// the serial is the four bytes BitConverter.GetBytes gives for an int.
			if (serialNumber == 0)
			{
				var now = DateTime.Now;
				serialNumber = (int)now.Ticks;
			}
			var serialBytes = BitConverter.GetBytes(serialNumber);
			info.SerialNumber.pbData = Marshal.AllocHGlobal(serialBytes.Length);
			Marshal.Copy(serialBytes, 0, info.SerialNumber.pbData, serialBytes.Length);
			info.SerialNumber.cbData = serialBytes.Length;
			// The OID is written as a null-terminated ASCII string, the form
			// SetCertInfoSignatureAlg receives.
			byte[] algorithm = ByteUtil.GetAsciiBytes(algorithmOid + "\0");
			CertMgrLib.SetCertInfoSignatureAlg(algorithm, ref info);
			// Validity is relative to the current UTC time: daysOffset -1 with validityDays 365
			// gives a certificate valid from one day ago until 364 days from now. Each date is
			// converted through SYSTEMTIME to a FILETIME.
			DateTime notBefore = DateTime.UtcNow.AddDays(daysOffset);
			MYFILETIME fileTime = new MYFILETIME();
			SYSTEMTIME systemTime = new SYSTEMTIME();
			systemTime.wYear = (short)notBefore.Year;
			systemTime.wMonth = (short)notBefore.Month;
			systemTime.wDay = (short)notBefore.Day;
			systemTime.wHour = (short)notBefore.Hour;
			systemTime.wMinute = (short)notBefore.Minute;
			systemTime.wSecond = (short)notBefore.Second;
			systemTime.wMilliseconds = (short)notBefore.Millisecond;
			systemTime.wDayOfWeek = (short)notBefore.DayOfWeek;
			RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			info.NotBefore = fileTime;
			var notAfter = notBefore.AddDays(validityDays);
			systemTime.wYear = (short)notAfter.Year;
			systemTime.wMonth = (short)notAfter.Month;
			systemTime.wDay = (short)notAfter.Day;
			systemTime.wHour = (short)notAfter.Hour;
			systemTime.wMinute = (short)notAfter.Minute;
			systemTime.wSecond = (short)notAfter.Second;
			systemTime.wMilliseconds = (short)notAfter.Millisecond;
			systemTime.wDayOfWeek = (short)notAfter.DayOfWeek;
			RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			info.NotAfter = fileTime;
			return info;
		}

		public override string SignData(byte[] request, int serialNumber, int daysOffset, int validityDays, string hashAlgorithm)
		{
			byte[] requestDer;
			try
			{
				// Accepts either PEM label for a certificate request, trying "NEW CERTIFICATE
				// REQUEST" first and falling back on any exception.
				requestDer = ByteUtil.DecodePem(request, "NEW CERTIFICATE REQUEST");
			}
			catch (Exception)
			{
				requestDer = ByteUtil.DecodePem(request, "CERTIFICATE REQUEST");
			}
			int size = 2048;
			byte[] decoded = new byte[size];
			// The request is decoded into a fixed 2048-byte buffer, and a failed decode throws
			// CSystemException.
			if (!WinSSL.CryptDecodeObject(65537, 4, requestDer, decoded.Length, 0, decoded, ref size))
			{
				throw new CSystemException();
			}
			CERT_REQUEST_INFO requestInfo = CertMgrLib.SetCSR(decoded);
			// Hash names are compared case-insensitively, and any name not listed keeps the sha1
			// OID.
			string algorithmOid = "1.2.840.113549.1.1.5";
			if (hashAlgorithm.ToLower().Equals("md2"))
			{
				algorithmOid = "1.2.840.113549.1.1.2";
			}
			else if (hashAlgorithm.ToLower().Equals("md5"))
			{
				algorithmOid = "1.2.840.113549.1.1.4";
			}
			else if (hashAlgorithm.ToLower().Equals("sha1"))
			{
				algorithmOid = "1.2.840.113549.1.1.5";
			}
			else if (hashAlgorithm.ToLower().Equals("sha256"))
			{
				algorithmOid = "1.2.840.113549.1.1.11";
			}
			else if (hashAlgorithm.ToLower().Equals("sha384"))
			{
				algorithmOid = "1.2.840.113549.1.1.12";
			}
			else if (hashAlgorithm.ToLower().Equals("sha512"))
			{
				algorithmOid = "1.2.840.113549.1.1.13";
			}
			// Only the request's subject and public key are carried into the certificate; the
			// issuer name and signature come from SignWithIssuer.
			CERT_INFO info = this.CreateCertInfo(requestInfo.Subject, serialNumber, daysOffset, validityDays, algorithmOid);
			info.SubjectPublicKeyInfo = requestInfo.SubjectPublicKeyInfo;
			byte[] signed = this.SignWithIssuer(info);
			byte[] pem = ByteUtil.EncodePem(signed, "CERTIFICATE");
			return ByteUtil.DecodeText(pem);
		}

		private byte[] SignWithIssuer(CERT_INFO info)
		{
			int size = 3000;
			byte[] buffer = new byte[size];
			// Searches the issuer handle's provider when SaveCertificate set one, and this store
			// otherwise; a provider that is not a CertificateStore leaves no store to search and
			// ends in error 144.
			CertificateStore issuerStore = this.issuerCertificate != null ? this.issuerCertificate.GetProvider() as CertificateStore : this;
			IntPtr issuerContext = IntPtr.Zero;
			if (issuerStore != null)
			{
				// Finds the issuer by the recorded SelectedSubject and LastResult.
				issuerContext = issuerStore.FindCertHandle("", "", this.SelectedSubject, this.LastResult);
			}
			if (issuerContext == IntPtr.Zero || CertMgrLib.GetCertInfo(issuerContext) == IntPtr.Zero)
			{
				throw new CryptoException(144, "Can't find Issuer certificate.");
			}
			// The issuer name of the new certificate is taken from the issuer certificate through
			// GetIssuerBlob.
			info.Issuer = CertMgrLib.GetIssuerBlob(issuerContext);
			IntPtr provider = IntPtr.Zero;
			int keySpec = 0;
			bool callerFree = false;
			// Failure to acquire the issuer's private key throws error 286.
			if (!WinSSL.CryptAcquireCertificatePrivateKey(issuerContext,
				1, ref provider, ref keySpec, ref callerFree))
			{
				string message = "Cannot acquire Issuer private key.";
				throw new CryptoException(286, message);
			}
			try
			{
				CertMgrLib.CryptSignAndEncodeCertificate(provider, keySpec, info, info.SignatureAlgorithm, buffer, ref size);
			}
			catch (NSSystemException e3)
			{
				throw new CryptoException(e3, 283, e3.Message);
			}
			// The buffer holds 3000 bytes, and the result is trimmed to the size the signing call
			// reports.
			byte[] result = new byte[size];
			Array.Copy(buffer, 0, result, 0, size);
			return result;
		}

		public override void ImportCertificate(byte[] data, string container, string provider, int keySpec)
		{
			IntPtr context = System.IntPtr.Zero;
			// Any key spec other than 2 is treated as 1.
			int spec = keySpec == 2 ? 2 : 1;
			CryptoProviderContext keyContext = new CryptoProviderContext();
			try
			{
				keyContext.AcquireContextWithContainer(provider, container);
				byte[] encoded = ByteUtil.DecodePem(data, "CERTIFICATE");
				// With a container given, the container's public key must equal the certificate's
				// subject public key bit string, or error 282 is thrown; native errors during this
				// comparison are ignored and the import goes on.
				if (!ByteUtil.IsNullOrEmpty(container))
				{
					try
					{
						int size = 3000;
						CERT_PUBLIC_KEY_INFO keyInfo = new CERT_PUBLIC_KEY_INFO();
						CertMgrLib.CryptExportPublicKeyInfo(size,
							keyContext.GetProviderHandle(), spec, ref keyInfo);
						byte[] containerKey = CertLib.GetPublicKeyBlob(keyInfo);
						var certificateData = new CertificateData();
						certificateData.Decode(encoded);
						byte[] certificateKey = null;
						if (certificateData.CertificateStructure != null)
							certificateKey = new DerStream(certificateData.CertificateStructure.ToBeSigned.SubjectKeyInfo.PublicKey.Encode()).ReadBitStringValue();
						if (certificateKey != null && !ByteUtil.BytesEqual(containerKey, certificateKey))
						{
							throw new CryptoException(282, "The public key doesn't match!");
						}
					}
					catch (NSSystemException)
					{
					}
				}
				// The certificate is then added and bound to the container and provider with no
				// extra flags.
				this.AddEncodedToStore(encoded, 3, ref context);
				try
				{
					CertMgrLib.CertSetCertificateContextProperty(container, provider, 0, spec, context);
				}

				catch (NSSystemException e)
				{
					throw new CryptoException(e, 282, e.Message);
				}
			}
			finally
			{
				if (context != System.IntPtr.Zero)
				{
					WinSSL.CertFreeCertificateContext(context);
				}
			}
		}

		public override IHandleBase GetSigningKey(string subject, byte[] hash)
		{
			if (StoreType >= 6)
				return base.GetSigningKey(subject, hash);
			// Below type 6 this returns the selected certificate's public key, not a private key.
			return this.GetPublicKey(this.certContext);
		}

		#endregion

		#region Store Access Methods

		/// <summary>
		/// Creates a certificate context from the data read for the given string.
		/// </summary>
		protected internal static nint CertFromString(string data)
		{
			// The string is read through KeyFileReader.ReadAllBytes, the same call type 2 stores
			// use for their PFX files, and the bytes are decoded as a certificate.
			return CertFromBytes(KeyFileReader.ReadAllBytes(data));
		}

		protected internal static nint CertFromBytes(byte[] data)
		{
			if (((data == null) || (data.Length == 0)))
			{
				string message = "The certificate could not be decoded: certificate data is empty.";
				throw new CryptoException(280, message);
			}

			// Encrypted data is decrypted first; a context that cannot be created is reported with
			// error 280 and the system's last error text.
			data = KeyFileReader.DecryptIfEncrypted(data);

			System.IntPtr context = WinSSL.CertCreateCertificateContext(65537, data, data.Length);
			if ((context == System.IntPtr.Zero))
			{
				string message = "The certificate could not be decoded: " + NSSystem.FormatLastError();
				throw new CryptoException(280, message);
			}
			return context;
		}

		public override IntPtr GetNativeHandle()
		{
			// For managed store types the native context is created on demand from the first entry
			// whose subject equals SelectedSubject. FindCertInStore may then return a store-held
			// context, importing the active private key into a temporary store when needed, and
			// ReleaseNativeHandle swaps that context in.
			if (certContext == IntPtr.Zero && StoreType >= 6)
			{
				CertificateEntry found = null;
				for (int i = 0; i < Entries.Count; i++)
				{
					CertificateEntry entry = (CertificateEntry)Entries.ElementAt(i);
					if (CertificateProvider.GetSubject(entry.Certificate).Equals(SelectedSubject))
					{
						found = entry;
						break;
					}
				}
				if (found != null)
				{
					certContext = CertFromBytes(GetRawBytes(found.Certificate));
					ReleaseNativeHandle(FindCertInStore(CertificateProvider.GetSubject(found.Certificate)));
				}
			}
			return certContext;
		}

		/// <summary>
		/// Makes certContext a duplicate of handle and frees the previous context, so the caller
		/// keeps ownership of the handle it passed. Passing the current context again does nothing,
		/// and passing zero frees and clears it.
		/// </summary>
		public override void ReleaseNativeHandle(IntPtr handle)
		{
			if (certContext == handle)
				return;
			if (certContext != IntPtr.Zero)
				WinSSL.CertFreeCertificateContext(certContext);
			if (handle != IntPtr.Zero)
				handle = WinSSL.CertDuplicateCertificateContext(handle);
			certContext = handle;
		}

		/// <summary>
		/// Appends length bytes of data from offset, padding with zero bytes when data is shorter.
		/// For length 128 and a 127-byte value, one zero byte is added; in the little-endian blob
		/// it becomes a high-order byte. A longer value is cut to length.
		/// </summary>
		private void WritePadded(ByteBuffer buffer, byte[] data, int offset, int length)
		{
			int padding = 0;
			if (data.Length - offset < length)
			{
				padding = length - (data.Length - offset);
				length -= padding;
			}
			buffer.Append(data, offset, length);
			for (int i = 0; i < padding; i++)
			{
				buffer.AppendByte(0);
			}
		}

		/// <summary>
		/// Used when a certificate has no native store but the active key holds a private key. The
		/// key is written as a CryptoAPI private key blob, imported into a named key container and
		/// bound to certContext. It is then exported with the certificate as a PFX with password
		/// "-" and reopened as a temporary PFX store in storeHandle.
		/// </summary>
		private void ImportActiveKeyIntoStore()
		{
			CryptoProviderContext context = new CryptoProviderContext();
			CryptoProviderContext deleteContext = new CryptoProviderContext();
			IntPtr memoryStore = IntPtr.Zero;
			uint flags = 0;
			int keySpec = 1;

			Version version = System.Environment.OSVersion.Version;
			// OS version 5.0 starts with flag 32; on other versions the first acquisition uses no
			// flags, and flag 32 is tried only if it fails.
			if (version.Major == 5 && version.Minor == 0)
			{
				flags = 32;
			}

			String provider = null;
			byte[] keyBlob = null;

			if (this.ActiveKey is PrivateKeyHolder)
			{
				// Construct the private key blob.
				RsaKey rsaKey = (RsaKey)this.ActiveKey.PrivateKey;
				// The bit length is rounded up to a multiple of 8. A 2047-bit modulus gives 2048,
				// so the modulus and private exponent take 256 bytes and each of the five
				// half-size values takes 128.
				int bitLength = (rsaKey.GetHandle().BitLength() + 7) / 8 * 8;
				ByteBuffer blob = new ByteBuffer();
				// Fixed header bytes followed by the "RSA2" magic, the rounded bit length and the
				// public exponent, the same layout GetPrivateKey reads back.
				blob.Write(new byte[] { 7, 2, 0, 0, 0x00, 0xa4, 0x00, 0x00 });
				blob.Write(ByteUtil.GetAsciiBytes("RSA2"));       
				blob.Write(BitConverter.GetBytes(bitLength));        
				// public exponent
				blob.Write(BitConverter.GetBytes(rsaKey.GetPublicExponent().IntValue()));
				// modulus
				WritePadded(blob, ReverseBytes(rsaKey.GetHandle().ToByteArray()), 0, bitLength / 8);
				// prime 1
				WritePadded(blob, ReverseBytes(rsaKey.GetP().ToByteArray()), 0, bitLength / 16);
				// prime 2
				WritePadded(blob, ReverseBytes(rsaKey.GetQ().ToByteArray()), 0, bitLength / 16);
				// exponent 1 (exponent mod (prime1 - 1)
				WritePadded(blob, ReverseBytes(rsaKey.GetDP().ToByteArray()), 0, bitLength / 16);
				// exponent 2 (exponent mod (prime2 - 1))
				WritePadded(blob, ReverseBytes(rsaKey.GetDQ().ToByteArray()), 0, bitLength / 16);
				// coefficient 
				WritePadded(blob, ReverseBytes(rsaKey.GetInverseQ().ToByteArray()), 0, bitLength / 16);
				// private exponent
				WritePadded(blob, ReverseBytes(rsaKey.GetCollection().ToByteArray()), 0, bitLength / 8);
				keyBlob = blob.ToArray();
			}
			else if (this.ActiveKey is DsaKey)
			{
				DsaKey dsaKey = (DsaKey)this.ActiveKey;
				// DSA values have leading zero bytes trimmed, and their lengths in bits are
				// written into the header. ReverseBytes reverses in place, so each value is cloned
				// before being appended least significant byte first.
				byte[] prime = BigNumberHelper.TrimLeadingZeros(dsaKey.P.ToByteArray());
				byte[] subprime = BigNumberHelper.TrimLeadingZeros(dsaKey.Q.ToByteArray());
				byte[] generator = BigNumberHelper.TrimLeadingZeros(dsaKey.G.ToByteArray());
				byte[] publicValue = BigNumberHelper.TrimLeadingZeros(dsaKey.Y.ToByteArray());
				byte[] privateValue = BigNumberHelper.TrimLeadingZeros(dsaKey.X.ToByteArray());
				ByteBuffer blob = new ByteBuffer();
				blob.Write(new byte[] { 7, 3, 0, 0, 0x00, 0x22, 0x00, 0x00 });
				blob.Write(ByteUtil.GetAsciiBytes("DSS4"));
				blob.Write(BitConverter.GetBytes(prime.Length * 8));
				blob.Write(BitConverter.GetBytes(subprime.Length * 8));
				blob.Write(new byte[4]);
				blob.Write(BitConverter.GetBytes(privateValue.Length * 8));
				blob.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
				blob.Write(new byte[20]);
				blob.Append(ReverseBytes(ByteUtil.Clone(prime)), 0, prime.Length);
				blob.Append(ReverseBytes(ByteUtil.Clone(subprime)), 0, subprime.Length);
				blob.Append(ReverseBytes(ByteUtil.Clone(generator)), 0, generator.Length);
				blob.Append(ReverseBytes(ByteUtil.Clone(publicValue)), 0, publicValue.Length);
				blob.Append(ReverseBytes(ByteUtil.Clone(privateValue)), 0, privateValue.Length);
				keyBlob = blob.ToArray();

				provider = "Microsoft Base DSS Cryptographic Provider";
				keySpec = 2;
			}
			// The container name comes from the blob array's GetHashCode, which for arrays is
			// reference based.
			String containerName = "pem_key_" + keyBlob.GetHashCode();
			CryptoProviderContext.ParseProviderType(ref provider);
			try
			{
				try
				{
					context.AcquireContextFull(provider, containerName, flags);
				}
				catch (Exception)
				{
					flags = 32;
					context.AcquireContextFull(provider, containerName, flags);

				}
				context.ImportKeyWithFlags(keyBlob, 1);
				ByteUtil._VPb(containerName);
				CertMgrLib.CertSetCertificateContextProperty(containerName, provider, flags, keySpec, certContext);
				memoryStore = WinSSL.CertOpenStore(2, 0, System.IntPtr.Zero, 0, null);
				if (!WinSSL.CertAddCertificateContextToStore(memoryStore, certContext, 3))
				{
					throw new CryptoApiException(NSSystem.GetLastError(), "Can't add certificate to store.");
				}
				// The PFX export uses the password "-", the same one the reopened store is given
				// and the one GetPrivateKey's fallback uses with GetKeyBlob.
				byte[] pfx = WinSSL.PFXExportCertStore(memoryStore, "-", 4);
				if ((pfx == null))
				{
					throw new CryptoApiException(NSSystem.GetLastError(), "Can't export certificate.");
				}
				try
				{
					this.storeHandle = CertLib.OpenPFXStore(pfx, "-");
				}
				catch (NSSystemException f)
				{
					throw new CryptoException(f, 271, f.Message);
				}
				this.OwnsTempStore = true;
			}
			finally
			{
				if (memoryStore != IntPtr.Zero)
				{
					WinSSL.CertCloseStore(memoryStore, 0);
				}
				// Whether or not the import succeeded, deleteContext acquires the same container
				// again with flag 16 added.
				deleteContext.AcquireContextFull(provider, containerName, flags | 16);
			}
		}

		public IntPtr FindCertInStore(String subject)
		{
			// Without a native store, certContext is returned as is unless a private key is
			// available; in that case the key is imported into a temporary store and the lookup
			// runs there.
			if (this.storeHandle == System.IntPtr.Zero)
			{
				if (this.certContext != System.IntPtr.Zero && ActiveKey.GetPrivateKey() != null)
				{
					this.ImportActiveKeyIntoStore(); // Workaround to enable use of private key.
				}
				else
				{
					return this.certContext;
				}
			}
			// Look it up in the store!
			try
			{
				return CertLib.FindCert(this.storeHandle, subject, null);
			}
			catch (NSSystemException e)
			{
				throw new CryptoException(e, 274, e.Message);
			}
		}

		/// <summary>
		/// Reverses in place and returns the same array, so callers that need the original keep a
		/// clone.
		/// </summary>
		private static byte[] ReverseBytes(byte[] data)
		{
			System.Array.Reverse(data, 0, data.Length);
			return data;
		}

		/// <summary>
		/// Frees the selected context, deletes all certificates from an owned temporary store,
		/// closes the store and clears every handle, the ownership flag and Alias. A second call
		/// finds every handle zero and does nothing.
		/// </summary>
		public override void Reset()
		{
			if (this.certContext != System.IntPtr.Zero)
			{
				WinSSL.CertFreeCertificateContext(this.certContext);
			}
			if (this.OwnsTempStore)
			{
				CertLib.DeleteCertificatesFromStore(this.storeHandle);
			}
			if (this.storeHandle != System.IntPtr.Zero)
			{
				WinSSL.CertCloseStore(this.storeHandle, 0);
			}
			this.storeHandle = System.IntPtr.Zero;
			this.OwnsTempStore = false;
			this.certContext = System.IntPtr.Zero;
			this.Alias = "";
		}

		#endregion
	}

	#endregion // CertificateStore
}
