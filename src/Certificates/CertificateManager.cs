/*
 * Loads one certificate from a certificate store chosen by a numeric store type and exposes its
 * fields, extensions, keys, chain and export forms. Constructors first apply optional
 * newline-separated config text, then Load records the store type, data, PIN, subject and id. Load
 * then builds the store through CreateStore and fetches the certificate either by a configured
 * thumbprint or by subject and id. Extension reads and edits go through a list pulled lazily from
 * the certificate and cached in `extensions`. Key, chain and export calls hand the certificate's
 * serial number, or the subject and id, to the store. Dispose disconnects and drops the store,
 * after which store-backed getters return empty results.
 */
using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography;

namespace Certificates {
	/// <summary>
	/// There are two ways to load a certificate. One is a constructor that takes store data. The
	/// other is the default constructor followed by SetStoreType, SetStoreName and SetStorePin,
	/// then SetSubject or SetCertificateId. Either of those last two loads the certificate and
	/// locks the store setters.
	/// </summary>
	internal class CertificateManager : CloneableObject, IListingSource, IDisposable
	{

		/// <summary>
		/// Each mask pairs by index with the name at the same index in KeyUsageNames. Both arrays
		/// hold eight entries, one per bit of a byte, from the most significant bit down.
		/// </summary>
		protected internal static int[] KeyUsageBits = {0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01};

		protected internal static String[] KeyUsageNames = { "Digital Signatures", "Key Authentication", "Key Encryption", "Data Encryption", "Key Agreement", "Certificate Signing", "Key Signing", "Encryption Only" };

		/// <summary>
		/// A composite format with six arguments, where integers are zero-padded and argument 1 is
		/// inserted as is. For example, 6, "Mar", 2007, 9, 1, 24 gives "06-Mar-2007 09:01:24".
		/// </summary>
		public const String DateTimeFormat = "{0:D2}-{1}-{2:D4} {3:D2}:{4:D2}:{5:D2}";

		/// <summary>
		/// GetKeyAlgorithmCode compares GetKeyAlgorithmName against these four names and maps them
		/// to codes 1, 2, 3 and 4 in this order.
		/// </summary>
		public const String RsaAlgorithmName = "RSA_RSA";
		public const String DsaAlgorithmName = "X957_DSA";
		public const String EcAlgorithmName = "IdEcPublicKey";
		public const String EdDsaAlgorithmName = "EdDSA";

        /// <summary>
        /// These are values for dnFormat. The DN getters only test for 1, so every other value
        /// behaves like the default.
        /// </summary>
        public const int DnFormatDefault = 0;
        public const int DnFormatAlternate = 1;
        public const int DnFormatExtended = 2;

        public const int KeyStorageDefault = 0;
        public const int KeyStorageMachine = 1;

		/// <summary>
		/// Returns a new four-entry array on every call, so callers may change it freely.
		/// </summary>
		String[] IListingSource.GetEntryNames() {
			String[] propList = {"StoreType","Store","StorePassword","Subject"};
			return propList;
		}

		bool IListingSource.HasMore() {
			return true;
		}

        /// <summary>
        /// Disconnect runs before Dispose, and the field is then nulled, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (store != null)
            {
                store.Disconnect();
                store.Dispose();
                store = null;
            }
        }

		/// <summary>
		/// encodedData caches GetRawData's result. Load empties it so the next read recomputes it
		/// from the newly loaded certificate.
		/// </summary>
		private byte[] certificateId = LineEndings.EmptyByteArray;
		private byte[] encodedData = LineEndings.EmptyByteArray;
		/// <summary>
		/// Holds whatever Load received as store data and is handed to the store's SendRequest and
		/// to PKCS#12 parsing. It starts as the ASCII bytes of "MY".
		/// </summary>
		private byte[] storeName = ByteArrayHelper.ToAsciiBytes("MY");											// StoreName
		/// <summary>
		/// Load and SetStorePin set this to the store PIN, SetAlias overrides it, and GetAlias maps
		/// null to "".
		/// </summary>
		private String alias= "";

		/// <summary>
		/// Load assigns the subject name here, and GetPassword returns it.
		/// </summary>
		private String password = "";
		private String storePassword = "";										// StorePassword
		private String subject = "";										// Subject
		/// <summary>
		/// -1 means the code has not been worked out yet. GetKeyAlgorithmCode fills it in and keeps
		/// it.
		/// </summary>
		private int keyAlgorithm = -1;										// the algorithm
		/// <summary>
		/// Starts as the inverse of the global platform setting. The constructor's PKCS#12 probe or
		/// a UseInternalSecurityAPI config entry can change it.
		/// </summary>
		private bool useInternalSecurityApi = !ConfigurableProvider.UsePlatformSecurityApi;
		private bool persistPfxKey = true;

		/// <summary>
		/// When thumbprint is non-empty, Load looks the certificate up by it instead of by subject
		/// and id. configText keeps the last text passed to ApplyConfig, even if that text is
		/// empty.
		/// </summary>
		private String thumbprint = "", configText = "";
        /// <summary>
        /// When true and the store type is neither 0 nor 1, Load also parses the store data as
        /// PKCS#12 into pfxStore.
        /// </summary>
        private bool initMyCertStore = true;
        private int storeType;													// StoreType
		/// <summary>
		/// True only after the default constructor or SetPropertySettable(true). It gates
		/// SetExtension and the extension and key setters.
		/// </summary>
		private bool propertySettable;												// blnNew
		private CertificateAttributes certificate;											// X509Ex Certificate
        /// <summary>
        /// Stays null until LoadExtensions fetches it from the certificate. SetExtension and
        /// SetKeyUsageFlags then edit this list in place.
        /// </summary>
        private Asn1Io.ChunkList extensions;									// X509v3 Extensions
        private IConnectionHandle store;
        /// <summary>
        /// Set by Load, SetSubject and SetCertificateId. Once it is true, every store setter throws
        /// 0x122.
        /// </summary>
        private bool loaded = false;
		private Pkcs12Store pfxStore;                           // Used in some cases for exporting an unloaded PFX.
		private int dnFormat = 0;
        /// <summary>
        /// Passed to Pkcs12Store2 in CreateStore, and it makes Load call FillMissingKeyAlias on
        /// pfxStore.
        /// </summary>
        private bool loadAnyPfxKey = false;

		/// <summary>
		/// No store is created here. SetStorePin or SetSubject builds one later from the fields set
		/// at that point.
		/// </summary>
		public CertificateManager()
		{
			propertySettable = true;
			certificate = new CertificateAttributes();
		}

		/// <summary>
		/// Wraps existing attributes without a store, so the store-backed getters return empty
		/// values or null.
		/// </summary>
		public CertificateManager(CertificateAttributes attributes)
		{
			certificate = attributes;
			propertySettable = false;
		}

		public CertificateManager(int type, byte[] storeData, String storePin, String subjectName, byte[] id) : this(type,storeData,storePin,subjectName,id,"")
		{
		}

		public CertificateManager(int type, byte[] storeData, String storePin, String subjectName, byte[] id, String config) : this()
		{
			propertySettable = false;
            // Type 99 asks for detection: the data is parsed as PKCS#12 with the PIN, and the
            // parser's last status becomes the real type. If parsing throws, the error is ignored
            // and 99 goes on to Load, where CreateStore's ">= 6" branch picks CertificateStore.
            if (type == 99)
            {
                try
                {
                    Pkcs12Store probe = new Pkcs12Store();
                    probe.LoadFromBytesWithPassword(storeData, storePin);
                    type = probe.GetLastStatus();

                    if (probe.HasCertificateBag())
                    {
                        // An EdDSA or ECDSA active key forces the internal API. This runs before
                        // ApplyConfig, so a UseInternalSecurityAPI entry in config still wins.
                        if (probe.GetActiveKey().IsEddsa() || probe.GetActiveKey().IsEcdsa())
                        {
                            useInternalSecurityApi = true;
                        }
                    }
                }
                catch (Exception)
                {
                }

            }
            // Config is applied before Load, and without a reload, so Thumbprint, InitMyCertStore
            // and LoadAnyPFXKey already shape this first load.
            ApplyConfig(config, false);
			Load(type,storeData,storePin,subjectName,id);
		}

		public CertificateManager(int type, byte[] storeData, String storePin, String subjectName) : this(type,storeData,storePin,subjectName,LineEndings.EmptyByteArray)
		{
		}

		public CertificateManager(int type, byte[] storeData, String storePin, String subjectName, String config) : this(type,storeData,storePin,subjectName,LineEndings.EmptyByteArray,config)
		{
		}

		public CertificateManager(int type, String storeData, String storePin, String subjectName) : this(type,ByteArrayHelper.ToUtf8Bytes(storeData),storePin,subjectName,LineEndings.EmptyByteArray)
		{
		}

		public CertificateManager(int type, String storeData, String storePin, String subjectName, String config) : this(type,ByteArrayHelper.ToUtf8Bytes(storeData),storePin,subjectName,LineEndings.EmptyByteArray,config)
		{
		}

		public CertificateManager(int type, String storeData, String storePin, byte[] id) : this(type,ByteArrayHelper.ToUtf8Bytes(storeData),storePin,"",id)
		{
		}

		public CertificateManager(int type, byte[] storeData, String storePin, byte[] id) : this(type,storeData,storePin,"",id)
		{
		}

		/// <summary>
		/// Raw bytes load as store type 9, with an empty PIN and the subject "*". Type 9 reaches
		/// the CertificateStore branch of CreateStore.
		/// </summary>
		public CertificateManager(byte[] data) : this(9,data,"","*",LineEndings.EmptyByteArray)
		{
		}

		/// <summary>
		/// Text is converted to UTF-8 and loads as store type 8, again with an empty PIN and the
		/// subject "*".
		/// </summary>
		public CertificateManager(String data) : this(8,ByteArrayHelper.ToUtf8Bytes(data),"","*",LineEndings.EmptyByteArray)
		{
		}

        /// <summary>
        /// Each config line is parsed into a ConfigItem and matched by name. The first unknown name
        /// throws 0xca, while settings from earlier lines stay applied. With reload set, Load runs
        /// again using the fields already recorded.
        /// </summary>
        private void ApplyConfig(String config, bool reload)
        {
            configText = config;
            // Empty config only records itself and returns, so LoadConfig("") does not reload.
            if (ByteArrayHelper.IsNullOrEmpty(config))
            {
                return;
            }
            foreach (String text2 in ByteArrayHelper.Split(config, "\n", true, false))
            {
                String text3 = text2;
                // Strips a trailing carriage return so CRLF-separated text parses the same as LF
                // text.
                if (text3.EndsWith("\r", StringComparison.Ordinal))
                {
                    text3 = ByteArrayHelper.Substring(text3, 0, text3.Length - 1);
                }
                ConfigItem item = new ConfigItem(text3);
                if (item.NameEquals("PersistPFXKey"))
                {
                    persistPfxKey = item.GetBoolValue();
                }
                else if (item.NameEquals("UseInternalSecurityAPI"))
                {
                    useInternalSecurityApi = item.GetBoolValue();
                }
                else if (item.NameEquals("DNFormat"))
                {
                    dnFormat = item.GetIntValue();
                }
                else if (item.NameEquals("InitMyCertStore"))
                {
                    initMyCertStore = item.GetBoolValue();
                }
                else if (item.NameEquals("Thumbprint"))
                {
                    thumbprint = item.GetRawValue();
                }
                else if (item.NameEquals("LoadAnyPFXKey"))
                {
                    loadAnyPfxKey = item.GetBoolValue();
                }
                else
                {
                    throw new CngException(0xca, "Unknown config property name \"" + item.GetName() + "\".");
                }
            }
            if (reload)
            {
                Load(storeType, storeName, storePassword, subject, certificateId);
            }
        }

		/// <summary>
		/// Records the inputs, clears the encoding cache and sets alias to the PIN. It then creates
		/// the store and fetches the certificate. loaded becomes true only at the end, so if any
		/// step throws, the setters stay usable.
		/// </summary>
		private void Load(int type, byte[] storeData, String storePin, String subjectName, byte[] id) {
			storeType = type;
			storeName = ByteArrayHelper.Copy(storeData);
			storePassword = storePin;
			subject = subjectName;
			certificateId = ByteArrayHelper.Copy(id);
			encodedData = LineEndings.EmptyByteArray;
			alias = storePin;
			CreateStore();
			if(thumbprint != null && thumbprint.Length > 0)
				certificate = store.GetHost(thumbprint);
			else
				certificate = store.GetHostWithKey(subjectName,id);
			// Only off Windows, and only for store types 0 and 1, does a certificate with an empty
			// thumbprint count as not found. Every other case accepts whatever the store returned.
			if(!ConfigurableProvider.IsWindows())
			{
				if(type == 0 || type == 1)
				{
					if(ByteArrayHelper.IsNullOrEmpty(certificate.GetThumbprint()))
					{
						throw new CngException(0x110,"Cannot find specified certificate.");
					}
				}
			}
            // Parses the same store data a second time as PKCS#12 and selects the subject. No
            // exception here is caught, so a failed parse aborts the constructor.
            if (initMyCertStore && type != 0 && type != 1)
            {
                pfxStore = new Pkcs12Store();
                pfxStore.LoadFromBytesWithPassword(storeData, storePin);
                pfxStore.SelectBySubject(subjectName);
                if (loadAnyPfxKey)
                {
                    pfxStore.FillMissingKeyAlias();
                }
            }
            password = subjectName;
            loaded = true;
        }

		/// <summary>
		/// The type tests run in order: 11 or 12, then 0 or 1, then anything 6 or above, then 2 or
		/// 3. Types 4, 5 and negatives throw 0x10f. For example, 13 skips the first branch and gets
		/// CertificateStore. The new store then receives the type, the store data and the PIN.
		/// </summary>
		private void CreateStore()
		{
            if ((storeType == 11 || storeType == 12)) {
				store = new Pkcs7Certificates();
				} else if ((storeType == 0 || storeType == 1)) {
				store = new CertificateStore2();
				} else if ((storeType >= 6)) {
				store = new CertificateStore();
				} else if ((storeType == 3 || storeType == 2)) {
				store = new Pkcs12Store2(loadAnyPfxKey);
				} else {
                    throw new CngException(0x10f,"Store type not supported.");
				}
			store.SendRequest(storeType,storeName,storePassword);
		}

		/// <summary>
		/// Replaces the current certificate with the store's lookup by name and owner. It needs a
		/// store to exist.
		/// </summary>
		public void LoadContainer(String name, String owner) {
			certificate = store.GetHostWithOwner(name,owner);
		}

		public String GetConfigText() {
			return configText;
		}

		public CertificateAttributes GetCertificate() {
			return certificate;
		}

		/// <summary>
		/// Does nothing when no certificate is loaded. Otherwise it passes the certificate's serial
		/// number to the store.
		/// </summary>
		public void RemoveFromStore() {
			if(certificate != null)
				store.CloseChannel(certificate.GetSerialNumber());
		}

		public IConnectionHandle GetStoreProvider() {
			return store;
		}

		/// <summary>
		/// Without a store, this returns a new empty Hashtable instead of null.
		/// </summary>
		public Hashtable GetAttributes() {
			if(store != null)
				return store.GetProperties();
			return new Hashtable();
		}

		public bool IsPropertySettable() {
			return propertySettable;
		}

		public void SetPropertySettable(bool value) {
			propertySettable = value;
		}

		public byte[] GetStoreNameBytes() {
			return storeName;
		}

		public String GetStorePin() {
			return storePassword;
		}

		public int GetStoreType() {
			return storeType;
		}

		/// <summary>
		/// Reads from the certificate through GetSubjectNameValue, not from the subject field set
		/// by Load or SetSubject.
		/// </summary>
		public String GetSubjectName() {
			return GetSubjectNameValue();
		}

		/// <summary>
		/// Every store setter follows the same rule: it throws 0x122 once a certificate has been
		/// loaded.
		/// </summary>
		public void SetStoreType(int value) {
			if(loaded)
			{
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			storeType = value;
		}

		public void SetStoreName(byte[] value) {
            if (loaded) {
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			storeName = ByteArrayHelper.Copy(value);
		}

		public void SetStoreNameRange(byte[] value, int offset, int length) {
            if (loaded) {
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			storeName = ByteArrayHelper.CopyRange(value,offset,length);
		}

		/// <summary>
		/// Rebuilds the store immediately from the current storeType and storeName, so those must
		/// be set before the PIN.
		/// </summary>
		public void SetStorePin(String value) {
            if (loaded) {
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			storePassword = value;
			alias = value;
			CreateStore();
		}

		/// <summary>
		/// Looks the certificate up with the current certificateId and marks the object loaded.
		/// After this, SetCertificateId throws, so whichever of the two is called first does the
		/// load.
		/// </summary>
		public void SetSubject(String value) {
            if (loaded) {
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			subject = value;
			if(store == null) {
				CreateStore();
			}
			certificate = store.GetHostWithKey(value,certificateId);
			loaded = true;
		}

		/// <summary>
		/// Unlike SetSubject, this does not create a store, so SetStorePin or SetSubject must have
		/// built one first. The lookup uses the current subject.
		/// </summary>
		public void SetCertificateId(byte[] value) {
            if (loaded) {
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			certificateId = ByteArrayHelper.Copy(value);
			certificate = store.GetHostWithKey(subject,value);
			loaded = true;
		}

		public void SetCertificateIdRange(byte[] value, int offset, int length) {
            if (loaded) {
				throw new CngException(0x122,"This field cannot be set if a certificate is already loaded.");
			}
			certificateId = ByteArrayHelper.CopyRange(value,offset,length);
			certificate = store.GetHostWithKey(subject,certificateId);
			loaded = true;
		}

		public void LoadConfig(String config) {
			ApplyConfig(config,true);
		}

		/// <summary>
		/// Returns the cached archive when there is one. Otherwise only a CertificateStore2 store,
		/// used for types 0 and 1, can provide one, through a token fetched with the PIN. Any
		/// failure is swallowed, the cache is reset to null and 0x120 is thrown, so a later call
		/// tries again.
		/// </summary>
		public Pkcs12Store ExportArchive() {
            if (pfxStore == null)
            {
                pfxStore = new Pkcs12Store();
                if (store is CertificateStore2)
                {
                    CertificateStore2 tokenStore = (CertificateStore2)store;

                    try
                    {
                        byte[] encodedPF = tokenStore.GetToken(storePassword);
                        pfxStore.LoadFromBytesWithPassword(encodedPF, storePassword);
                        pfxStore.SelectBySubject(subject);
                        return pfxStore;
                    }
                    catch (Exception)
                    {
                    }
                }
                pfxStore = null;
                throw new CngException(0x120, "Cannot export certificate.");
            }
            else
            {
                return pfxStore;
            }
		}

		/// <summary>
		/// Returns the certificate chain of the current certificate.
		/// </summary>
		/// <param name="extraCertificates">Encoded certificates to add to the candidates for the chain.</param>
		/// <returns>An array of the certificates that build the chain</returns>
		public CertificateManager[] BuildChain(String extraCertificates) {
            // With no archive, the chain comes from the store instead. Otherwise every archive
            // certificate, plus any extra ones, is joined as PEM text, and CollectChainNodes
            // builds the chain from that text into `chain`. Any exception is rethrown as 0x112
            // carrying the original message.
            if (pfxStore == null)
            {
                return GetChain();
            }
            try {
				String pemText = "";
				Asn1Io.ChunkList chain = new Asn1Io.ChunkList();
                Asn1Io.ChunkList no = pfxStore.GetCertificateList();
                for (int num2 = 0; num2 < no.Count; num2++)
                {
                    pemText = pemText + ByteArrayHelper.ToUtf8String(ByteArrayHelper.ToPem(((CertificateEntry)no[num2]).CertificateBlock.Certificate.GetBytes(), "CERTIFICATE"));
                }

                if (!ByteArrayHelper.IsNullOrEmpty(extraCertificates))
                {
                    Pkcs12Store extraStore = new Pkcs12Store();
                    // The extra certificates are parsed as encoded text into a separate archive,
                    // and only their certificate list is used.
                    extraStore.LoadFromEncodedString(extraCertificates);
                    Asn1Io.ChunkList extraList = extraStore.GetCertificateList();
                    for (int i = 0; i < extraList.Count; i++) {
                        pemText += ByteArrayHelper.ToUtf8String(ByteArrayHelper.ToPem(((CertificateEntry)extraList[i]).CertificateBlock.Certificate.GetBytes(),"CERTIFICATE"));
                    }
				}
				CertificateEncoder.CollectChainNodes(this,pemText,chain);
				return (CertificateManager[]) chain.ToArray(typeof(CertificateManager));
			} catch (Exception ex) {
				throw new CngException(0x112,"Unable to retrieve certificate chain: " + CngException.GetMessage(ex));
			}
		}

		/// <summary>
		/// Returns the certificate chain of the current certificate. Null is returned
		///     if no store is open.
		/// </summary>
		/// <returns>An array of the certificates that build the chain or null</returns>
		public CertificateManager[] GetChain() {
            if (store == null) {
				return null;
			}
			try {
				// The store builds the chain from the certificate's serial number.
				return store.GetRoutes(certificate.GetSerialNumber());
			} catch (Exception ex) {
				throw new CngException(0x112,"Unable to retrieve certificate chain: " + CngException.GetMessage(ex));
			}
		}

		public void SetAlias(String value) {
			alias = value;
		}

		public String GetAlias() {
			if(alias == null)
				return "";
			return alias;
		}

		/// <summary>
		/// When CertificateEncoder.CallCount is exactly 1, this returns PEM output that may include
		/// the private key. Any other count returns GetRawData's cached encoding.
		/// </summary>
		public byte[] GetEncodedData() {
            if (CertificateEncoder.CallCount == 1)
            {
                return GetPemWithKey();
            }
            return GetRawData();
        }

        public byte[] GetRawData()
        {
            // The encoded form is computed once and cached in encodedData. Types 13 and 10 keep
            // DER bytes, while others store PEM. An empty certificate leaves the cache empty, so the
            // next call recomputes it.
            if (encodedData == null || encodedData.Length == 0)
            {
                byte[] ab = GetCertificateBytes();
                if (storeType == 13 || storeType == 10)
                {
                    encodedData = ab;
                }
                else if (ab.Length != 0)
                {
                    encodedData = ByteArrayHelper.ToPem(ab, "CERTIFICATE");
                }
            }
            return encodedData;
		}

        /// <summary>
        /// Returns the certificate chain as a PKCS#7 message.
        /// </summary>
        public byte[] GetChainPkcs7()
        {
            CertificateManager[] leaf = GetChain();

            ContentInfoBody ms = Pkcs7Certificates.CreateEmptyMessage();
            // GetChain returns null when no store is open; the message then holds no certificates.
            for (int i = 0; leaf != null && i < leaf.Length; i++) {
                // Each chain entry adds its own certificate bytes, in the order GetChain returned
                // them.
                byte[] der = leaf[i].GetCertificateBytes();

                 Pkcs7Certificates.AddCertificate(ms, der);
            }
            return ms.GetBytes();
        }

        public byte[] GetPemWithKey()
        {
            return GetPem(true);
        }
        /// <summary>
        /// Returns empty for a missing certificate. When the certificate is imported or its issuer
        /// DN is empty, this returns key text: the private form if requested and available,
        /// otherwise the public form. In all other cases the DER bytes are base64-encoded inside
        /// X509Data and X509Certificate tags. The text is returned as ASCII bytes.
        /// </summary>
        public byte[] GetPem(bool includePrivateKey)
        {
            if (certificate == null) {
                return LineEndings.EmptyByteArray;
            }
			byte[] der = GetCertificateBytes();
            String text = "";
            if (certificate.IsImported() || GetIssuerDistinguishedName() == "") {
                if (includePrivateKey) {
                    text = GetPemPrivateKeyText();
                }
                if (ByteArrayHelper.IsNullOrEmpty(text)) {
                    text = GetPemPublicText();
                }
            } else {
                text = "<X509Data><X509Certificate>";
                text = text + ByteArrayHelper.ToAsciiString(ByteArrayHelper.EncodeBase64(der,0,der.Length,true,0x48));
                text = text + "</X509Certificate></X509Data>";
            }
			return ByteArrayHelper.ToAsciiBytes(text);
		}

		/// <summary>
		/// Picks the store's key text according to withKey and imports it into a KeyMaterial with
		/// the store attributes attached. It returns CertificateEncoder.ExportJwk's output as
		/// bytes.
		/// </summary>
		public byte[] ExportPkcs7(bool withKey) {
			String keyText = withKey ? GetPkcs7WithKey() : GetPrivateKeyString();
			KeyMaterial key = new KeyMaterial();
			CertificateEncoder.ImportKeyText(key,keyText);
			key.Properties = GetAttributes();
			return ByteArrayHelper.ToBytes(CertificateEncoder.ExportJwk(key,withKey));
		}

		public byte[] ExportPkcs7WithKeys() {
			return ExportPkcs7(true);
		}

		/// <summary>
		/// Returns the encoded certificate. It does not include
		///     the private key.
		/// </summary>
		/// <returns>the encoded certificate</returns>
		public byte[] GetCertificateBytes() {
			// The bytes come from certificate.GetSalt(). GetRawData, GetPem and GetChainPkcs7 all
			// treat them as the DER encoding of the certificate.
			if(certificate == null) {
				return LineEndings.EmptyByteArray;
			} else {
				return certificate.GetSalt();
			}
		}

		/// <summary>
		/// Returns a string representation of the Subject Alternative Names.
		/// </summary>
		/// <returns>A string representation of the Subject Alternative Names.</returns>
		public String GetSubjectAltNames() {
			// Reads the subjectAltName extension and skips general names that have no textValue.
			// The rest are joined with ", ", so two DNS names give "a.example, b.example". A
			// missing extension gives "".
			String names = "";
			byte[] encoded = GetExtensionValue("2.5.29.17");
			if (encoded != null && encoded.Length != 0) {
				GeneralNames generalNames = new GeneralNames();
				generalNames.DecodeComplete(encoded);
				for (int i = 0; i < generalNames.GetElementCount(); i++) {
					GeneralName name = (GeneralName) generalNames.GetElement(i);
					if (name.textValue != null) {
						if (names.Length > 0) {
							names = names + ", ";
						}
						names = names + name.textValue;
					}
				}
			}
			return names;
		}

		/// <summary>
		/// Returns the bytes of the Subject Key Identifier.
		/// </summary>
		/// <returns>the bytes of the Subject Key Identifier. An empty array is returned if
		///     the extension does not exist.</returns>
		public byte[] GetSubjectKeyIdentifier() {
			// Reads the subjectKeyIdentifier extension and unwraps its octet string. A one-byte
			// value cannot hold both a tag and a length, so it throws. An empty value is returned
			// as is.
			byte[] encoded = GetExtensionValue("2.5.29.14");
			if (encoded != null && encoded.Length != 0) {
				if (encoded.Length > 1) {
					Asn1OctetString octets = new Asn1OctetString();
					octets.DecodeComplete(encoded);
					return octets.Content;
				} else {
					throw new CngException("Unrecognized subject key identifier");
				}
			}
			return encoded;
		}

		public String GetSubjectAltNameText() {
			byte[] encoded = GetExtensionValue("2.5.29.17");
			if (encoded != null && encoded.Length != 0) {
				return CertificateEncoder.FormatSubjectAltNames(encoded);
			}
			return "";
		}

		public void SetSubjectAltNames(String value) {
			GeneralNames names = CertificateEncoder.ParseSubjectAltNames(value);
			SetExtension("2.5.29.17",names.GetBytes());
		}

		/// <summary>
		/// Loads the extension list on first use and returns the value of the first entry whose OID
		/// matches. It returns an empty array when there is no certificate or no match.
		/// </summary>
		public byte[] GetExtensionValue(String oid) {
			byte[] value = LineEndings.EmptyByteArray;
			if (extensions == null) {
				LoadExtensions();
			}
			if (extensions != null) {
				for (int i = 0; i < extensions.Count; i++) {
					CertExtension extension = (CertExtension) extensions[i];
					if (oid.Equals(extension.GetOid())) {

						value = extension.GetValue();
						break;
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Replaces the value of the first extension with this OID, or appends a new entry if none
		/// exists. If there is no certificate to read extensions from, nothing is recorded.
		/// </summary>
		public void SetExtension(String oid, byte[] value) {
            if (!propertySettable) {
                throw new CngException(0xca, "This property may not be set when a certificate is loaded.");
            }
            if (extensions == null) {
				LoadExtensions();
			}
			if (extensions != null) {
				for (int i = 0; i < extensions.Count; i++) {
					CertExtension extension = (CertExtension) extensions[i];
					if (oid.Equals(extension.GetOid())) {
						extension.SetValue(value);
						return;
					}
				}
				extensions.Add(new CertExtension(oid,ByteArrayHelper.Copy(value),false));
			}
		}

		/// <summary>
		/// Returns a list of extensions that are contained in the certificate.
		/// </summary>
		/// <returns>A list of extensions</returns>
		public Asn1Io.ChunkList LoadExtensions() {
			// Fetches the list only once. While no certificate is loaded it stays null, so later
			// calls try again.
			if (extensions == null && certificate != null) {
				extensions = certificate.GetKeyInfo();
			}
			return extensions;
		}

        /// <summary>
        /// Walks the CRL distribution points extension. The outer tag 160 is the context-specific
        /// [0] distributionPoint field, and the inner 160 selects its fullName choice. Only
        /// fullName entries add results: each general name's content bytes are added as an ASCII
        /// string.
        /// </summary>
        public Asn1Io.ChunkList GetCrlDistributionPoints()
        {
            Asn1Io.ChunkList result = new Asn1Io.ChunkList();
            byte[] bArray = this.GetExtensionValue("2.5.29.31");

            if (bArray.Length == 0)
            {
                return result;
            }

            AsnBuffer points = new AsnBuffer(bArray);
            points.ParseAll();
            for (int k = 0; k < points.GetChildCount(); k++)
            {
                AsnBuffer item = points.GetChild(k);
                for (int j = 0; j < item.GetChildCount(); j++)
                {
                    AsnBuffer field = item.GetChild(j);
                    if (field.GetCurrentTag() == 160)
                    {
                        AsnBuffer number = field.GetChild(0);
                        if (number.GetCurrentTag() == 160)
                        {
                            AsnBuffer fullNames = number;
                            for (int n = 0; n < fullNames.GetChildCount(); n++)
                            {
                                result.Add(ByteArrayHelper.ToAsciiString(fullNames.GetChild(n).ReadBytesAt(0)));
                            }
                        }
                        else if (number.GetCurrentTag() == 161)
                        {
                        }
                    }
                    else if (field.GetCurrentTag() == 161)
                    {
                    }
                    else
                    {
                        field.GetCurrentTag();
                    }
                }
            }
            return result;
        }

		public Asn1Io.ChunkList GetAuthorityInfoAccess() {
            Asn1Io.ChunkList result = new Asn1Io.ChunkList();
            // Each access description adds two entries, the access-method OID string and then a
            // decoded GeneralName. So index 2k holds the method and 2k+1 the location, and the
            // list has twice as many entries as descriptions.
            byte[] bArray = GetExtensionValue("1.3.6.1.5.5.7.1.1");

            if (bArray != null && bArray.Length != 0) {
                AsnBuffer accessList = new AsnBuffer(bArray);
                accessList.ParseAll();
                for (int k = 0; k < accessList.GetChildCount(); k++) {
                    AsnBuffer item = accessList.GetChild(k);
                    String number = item.GetChild(0).ReadObjectIdString();
                    GeneralName location = new GeneralName();
                    location.DecodeComplete(item.GetChild(1).Data);
                    result.Add((Object)number);
                    result.Add((Object)location);
				}
			}
            return result;
        }

		/// <summary>
		/// Returns the extended key usage for the certificate.
		/// </summary>
		public String GetExtendedKeyUsage() {
			// When the extension is missing, CertificateEncoder.FormatKeyPurposes receives an
			// empty array.
			return CertificateEncoder.FormatKeyPurposes(GetExtensionValue("2.5.29.37"));
		}

		public void SetExtendedKeyUsage(string value)
		{
			if (!propertySettable)
			{
				throw new CngException(0xca, "This property may not be set when a certificate is loaded.");
			}
			// The extended key usage is encoded from text and stored through SetExtension, which
			// replaces any existing value.
			SetExtension("2.5.29.37", CertificateEncoder.EncodeKeyPurposes(value));
		}

		public String GetIssuerName() {
            if (certificate == null) {
				return "";
			} else {
				return certificate.GetDescription();
			}
		}

		/// <summary>
		/// Returns the date and time when the certificate becomes valid.
		/// </summary>
		/// <returns>The date as text.</returns>
		public String GetNotBefore() {
            if (certificate == null) {
				return "";
			} else {
				// The returned text is what CheckValidityAt parses as the start date, so it must
				// be in a form TimeValue.Parse accepts.
				return certificate.GetFriendlyName();
			}
		}

		/// <summary>
		/// Returns the date and time that the certificate expires.
		/// </summary>
		/// <returns>The date as text.</returns>
		public String GetNotAfter() {
            if (certificate == null) {
				return "";
			} else {
				// CheckValidityAt parses this text as the end date.
				return certificate.GetIssuer();
			}
		}

		/// <summary>
		/// Returns an integer indicating whether the system time is before the expiration
		///     date, after the expiration date, or in between begin and expire dates.
		/// </summary>
		/// <returns> Returns 1 if the the current system date time is after the expiration date,
		///     or -1 if the current system date time is before the begin date, or 0 if
		///     current system date time falls between begin and expire dates.</returns>
		public int CheckValidityNow() {
			return CheckValidityAt("");
		}

		/// <summary>
		/// Returns an integer indicating whether a particular date and time is before the expiration
		///     date, after the expiration date, or in between begin and expire dates.
		/// </summary>
		/// <remarks>
		///     This method does not check if the certificate has an expired trust chain.
		///     It only compares to expiration date of the certificate and the specified time.
		/// </remarks>
		/// <param name="dateTime">A date and time such as 06-Mar-2007 09:01:24, or empty for the current time.</param>
		/// <returns> Returns 1 if the specified date time is after the certificate expiration date,
		///     or -1 if the specified date time is before the begin date, or 0 is the
		///     date falls between begin and expire dates.</returns>
		public int CheckValidityAt(String dateTime) {
            // The current time is formatted and parsed again, which drops fractions of a second so
            // it compares at the same precision as the text dates. Both bounds are inclusive. For
            // example, with a range of 01-Jan-2020 to 01-Jan-2021, the end time itself returns 0,
            // and only a later time returns 1.
            int compareResult1 = 0;
            int compareResult2 = 0;
            DateTime cur = TimeValue.Parse(TimeValue.FormatNow("dd-MMM-yyyy HH:mm:ss"));
            if (!ByteArrayHelper.IsNullOrEmpty(dateTime)) {
				cur = TimeValue.Parse(dateTime);
			}
			DateTime begin = TimeValue.Parse(GetNotBefore());
			DateTime end = TimeValue.Parse(GetNotAfter());
            compareResult1 = DateTime.Compare(cur, begin);
            if (compareResult1 < 0)
            {
                return -1;
            }
            compareResult2 = DateTime.Compare(cur, end);
            if (compareResult2 > 0)
            {
                return 1;
            }
            return 0;
		}

		/// <summary>
		/// Returns the issuer's Distinguished Name (DN)
		/// </summary>
		/// <returns>The issuer's DN</returns>
		public String GetIssuerDistinguishedName() {
            // Without a certificate this falls back to the subject field. Otherwise dnFormat 1
            // picks GetLabel and any other value picks GetEmail. GetPem treats an empty result as
            // a cue to export key text.
            if (certificate == null)
            {
                return subject;

            } 
            else if (dnFormat == 1) {
				return certificate.GetLabel();
			}
			return certificate.GetEmail();
		}

        public String GetPassword()
        {
            return password;
        }

		/// <summary>
		/// Returns the subject's DN (Distinguished Name)
		/// </summary>
		/// <returns>The DN</returns>
		public String GetSubjectDistinguishedName() {
            if (certificate == null) {
				return "";
			}
			// dnFormat 1 picks the certificate's GetAlias form. Every other value uses GetSubject.
			if(dnFormat == 1) {
				return certificate.GetAlias();
			}
			return certificate.GetSubject();
		}
		
		/// <summary>
		/// Splits the DN on commas outside double quotes, drops empty pieces, and reverses their
		/// order. It renames S= to ST= and E= to emailAddress=, then joins the pieces with ",". For
		/// example, CN=a, O="b, c", S=x becomes ST=x,O="b, c",CN=a. A DN with no comma is returned
		/// unchanged, without renaming.
		/// </summary>
		public String NormalizeDistinguishedName() {
			String dn = certificate.GetAlias();
			if (ByteArrayHelper.IsNullOrEmpty(dn) || !dn.Contains(",")) {
				return dn;
			}
			bool inQuotes = false;
			StringBuilder part = new StringBuilder();
			Asn1Io.ChunkList parts = new Asn1Io.ChunkList();
			for (int i = 0; i < dn.Length; i++) {
				char c = dn[i];
				if (inQuotes) {
					if (c == '"') {
						inQuotes = false;
						part.Append(c);
						continue;
					}
					part.Append(c);
					continue;
				}
				if (c == '"') {
					inQuotes = true;
					part.Append(c);
					continue;
				}
				if (c == ',') {
					if (part.Length > 0) {
						parts.Add(part.ToString());
						part = new StringBuilder();
						continue;
					}
					continue;
				}
				part.Append(c);
			}
			if (part.Length > 0) {
				parts.Add(part.ToString());
			}
			StringBuilder moStringBuilder = new StringBuilder();
			for (int j = parts.Count - 1; j >= 0; j--) {
				String item = parts[j].ToString().Trim();
				if (!ByteArrayHelper.IsNullOrEmpty(item)) {
					if (item.StartsWith("S=",StringComparison.Ordinal)) {
						item = "ST=" + ByteArrayHelper.SubstringFrom(item,2);
					} else if (item.StartsWith("E=",StringComparison.Ordinal)) {
						item = "emailAddress=" + ByteArrayHelper.SubstringFrom(item,2);
					}
					moStringBuilder.Append(item);
					if (j > 0) {
						moStringBuilder.Append(",");
					}
				}
			}
			return moStringBuilder.ToString();
		}

		public String GetPrivateKeyContainer() {
			// Returns the store's path only on Windows with an open store. Otherwise it returns
			// "".
			if (!ConfigurableProvider.IsWindows() || store == null) {
				return "";
			}
			return store.GetPath(certificate.GetSerialNumber());
		}

		/// <summary>
		/// Returns true if the store has a corresponding private key.
		/// </summary>
		public bool HasPrivateKey() {
            if (store == null) {
				return false;
			}
			// The store answers by the certificate's serial number.
			return store.HasEntry(certificate.GetSerialNumber());
		}
		
		public String GetExportWithKey() {
            // The same CallCount test as GetEncodedData: a count of 1 selects the text from
            // CertificateEncoder, and any other count selects the store's text.
            if (CertificateEncoder.CallCount == 1) {
				return GetPemPrivateKeyText();
			}
			return GetPkcs7WithKey();
		}
		
		public String GetExportWithoutKey() {
            if (CertificateEncoder.CallCount == 1) {
				return GetPemPublicText();
			}
			return GetPrivateKeyString();
		}

		public String GetPkcs7WithKey() {
			if (store == null) {
				return "";
			}
			// The store's label for the certificate's serial number.
			return store.GetLabel(certificate.GetSerialNumber());
		}

		public String GetPrivateKeyString() {
            if (store == null) {
				return "";
			}
			// Looked up by the subject and certificate id, not by serial number.
			return store.GetSignature(subject, certificateId);
		}

		public String GetPemPrivateKeyText() {
            // Returns "" when the store has no private key, so GetPem can fall back to the public
            // text.
            if (store == null || !HasPrivateKey()) {
				return "";
			}
			return CertificateEncoder.ExportPublicKeyXml(this,true);
		}

		public String GetPemPublicText() {
            if (store == null) {
				return "";
			}
			return CertificateEncoder.ExportPublicKeyXml(this,false);
		}
		
		
		/// <summary>
		/// Prefers the store's own code and only maps the algorithm name when the store reports -1.
		/// An empty name gives 0, and an unknown name gives 0xff. For example, "X957_DSA" gives 2.
		/// The result is cached, except for the 0 returned when there is no store.
		/// </summary>
		public int GetKeyAlgorithmCode() {
			if (store == null) {
				return 0;
			}
			if (keyAlgorithm == -1) {
				keyAlgorithm = store.GetCount();
				if (keyAlgorithm == -1) {
					String name = GetKeyAlgorithmName();
					if (name == null || name.Length == 0) {
						keyAlgorithm = 0;
					} else if (name.Equals(RsaAlgorithmName)) {
						keyAlgorithm = 1;
					} else if (name.Equals(DsaAlgorithmName)) {
						keyAlgorithm = 2;
					} else if (name.Equals(EcAlgorithmName)) {
						keyAlgorithm = 3;
					} else if (name.Equals(EdDsaAlgorithmName)) {
						keyAlgorithm = 4;
					} else {
						keyAlgorithm = 0xff;
					}
				}
			}
			return keyAlgorithm;
		}

		public String GetKeyAlgorithmName() {
			if(certificate == null)
				return "";
			// This value is what GetKeyAlgorithmCode compares with the four algorithm name
			// constants.
			return certificate.GetThumbprint();
		}

		/// <summary>
		/// Requires a settable object and does nothing when no certificate is present.
		/// </summary>
		public void SetKeyContainerName(String value) {
			if (!propertySettable) {
				throw new CngException(0xca, "This property may not be set when a certificate is loaded.");
			}
            if (certificate != null)
            {
                certificate.SetThumbprint(value);
            }
		}

		/// <summary>
		/// Returns the size in number of bits of the public key
		/// </summary>
		/// <returns>The size in number of bits of the public key</returns>
		public int GetKeySize() {
            if (certificate == null) {
				return 0;
			}
			return certificate.GetIterationCount();
		}

		public String GetSignatureAlgorithm() {
            if (certificate == null) {
				return "";
			}
			return certificate.GetOrganization();
		}

        public String GetPublicKeyHash()
        {
            if (certificate == null) {
                return "";
            }
            return certificate.GetCommonName();
        }

        public String GetThumbprintSha1() {
			return certificate.GetCountry();
		}

		public String GetSubjectNameValue() {
			return certificate.GetLocality();
		}

		public String GetPublicKeyOid() {
			return certificate.GetState();
		}

		/// <summary>
		/// Returns the key usage for the certificate.
		/// </summary>
		/// <returns>The key usage.</returns>
		public String GetKeyUsageText() {
			return CertificateEncoder.FormatKeyUsageFlags(GetKeyUsageFlags());
		}

		public void SetKeyUsageText(string value)
		{
			if (!propertySettable)
			{
				throw new CngException(0xca, "This property may not be set when a certificate is loaded.");
			}
			SetKeyUsageFlags(CertificateEncoder.ParseKeyUsageFlags(value));
		}

		/// <summary>
		/// Decodes the key usage bit string and keeps the low eight bits of its content read as an
		/// integer. For one-byte content 0xA0, the result is 160, whose bits 0x80 and 0x20 match
		/// "Digital Signatures" and "Key Encryption" in KeyUsageBits.
		/// </summary>
		public int GetKeyUsageFlags() {
			byte[] encoded = GetExtensionValue("2.5.29.15");
			if (encoded == null || encoded.Length == 0) {
				return 0;
			}
			Asn1BitString bits = new Asn1BitString();
			bits.DecodeComplete(encoded);
			return ByteArrayHelper.ReadInt(bits.Content,0,bits.Content.Length) & 0xff;
		}

		/// <summary>
		/// A positive value is stored as two-byte bit string content, and GetKeyUsageFlags later
		/// masks it to eight bits. Zero or a negative value removes the first key usage extension,
		/// if there is one, instead of storing an empty one.
		/// </summary>
		public void SetKeyUsageFlags(int flags)
		{
			if (!propertySettable)
			{
				throw new CngException(0xca, "This property may not be set when a certificate is loaded.");
			}
			if (flags > 0)
			{
				Asn1BitString bits = new Asn1BitString();
				bits.Content = ByteArrayHelper.ToBigEndianBytes(flags, 2);
				SetExtension("2.5.29.15", bits.GetBytes());
				return;
			}
			if (extensions == null)
			{
				LoadExtensions();
			}
			if (extensions != null)
			{
				for (int i = 0; i < extensions.Count; i++)
				{
					CertExtension j = (CertExtension)this.extensions[i];
					if ("2.5.29.15".Equals(j.GetOid()))
					{
						extensions.RemoveAt(i);
						return;
					}
				}
			}
		}

		public String GetAuthorityKeyIdentifier() {
            if (certificate == null) {
				return "";
			}
			return certificate.GetTitle();
		}

		/// <summary>
		/// The store looks the private key up by the certificate's serial number.
		/// </summary>
		public IPrivateKey GetPrivateKey() {
			if (store == null) {
				return null;
			}
			return store.GetEntryStore(certificate.GetSerialNumber());
		}

		public IPublicKey GetPublicKey() {
			if (store == null) {
				return null;
			}
			// The public key is looked up by subject and id, unlike the private key.
			return store.GetBufferSource(subject,certificateId);
		}

		private ISessionContext GetRsaPrivateKey() {
			IPrivateKey key = GetPrivateKey();
			// A null key also fails this type test, so a missing private key throws the same error
			// as a key of another algorithm.
			if (!(key is ISessionContext)) {
				throw new CngException(0x0, "Private key found with algorithm other than RSA.");
			}
			return (ISessionContext) key;
		}

		public byte[] GetRsaModulus() {
			return GetRsaPrivateKey().GetSessionHandle().ToByteArray();
		}
		public byte[] GetRsaExponent() {
			return GetRsaPrivateKey().GetSourceToken().ToByteArray();
		}
		/// <summary>
		/// Without a store, this returns IntPtr.Zero.
		/// </summary>
		public IntPtr GetNativeHandle() {
			if (store == null) {
				return IntPtr.Zero;
			}
			return store.GetHandle();
		}
		public void SetNativeHandle(IntPtr handle) {
		}
		public String GetMd5Thumbprint() {
			return GetHashFingerprint("MD5");
		}
        public String GetSha1Thumbprint()
        {
            return GetHashFingerprint("SHA1");
        }

        public String GetSha256Thumbprint()
        {
            return GetHashFingerprint("SHA256");
        }

        /// <summary>
        /// Builds an SSH-style public key blob, an algorithm name followed by length-prefixed
        /// fields, and hashes it with the named algorithm. Any CngException produces "", while
        /// other exceptions propagate.
        /// </summary>
        public String GetHashFingerprint(String hashName) {
			String fingerprint = "";
            try
            {
                ByteBuffer3 buffer = new ByteBuffer3();
                IPublicKey publicKey = GetPublicKey();
                // When the store has no public key but does return private key text, a temporary
                // type 9 manager is built from that text and its public key is used.
                if (publicKey == null && GetPrivateKeyString().Length > 0)
                {
                    CertificateManager fallback = new CertificateManager(ByteArrayHelper.ToBytes(GetPrivateKeyString()));
                    publicKey = fallback.GetPublicKey();
                }
                if (publicKey != null)
                {
                    if (GetKeyAlgorithmCode() == 1)
                    {
                        RsaPublicKey rsaKey = (RsaPublicKey)publicKey;
                        if (rsaKey == null && GetPrivateKeyString().Length > 0)
                        {
                            CertificateManager fallbackCert = new CertificateManager(ByteArrayHelper.ToBytes(GetPrivateKeyString()));
                            rsaKey = (RsaPublicKey)fallbackCert.GetPublicKey();
                        }
                        if (rsaKey != null)
                        {
                            // The RSA blob holds the type name, the modulus and then the
                            // GetSourceToken value.
                            buffer.WriteString("ssh-rsa");
                            buffer.WriteBlob(rsaKey.GetModulus().ToByteArray());
                            buffer.WriteBlob(rsaKey.GetSourceToken().ToByteArray());
                        }
                    }
                    else if (GetKeyAlgorithmCode() == 2)
                    {
                        DsaPublicKey dsaKey = (DsaPublicKey)publicKey;
                        if (dsaKey != null)
                        {
                            // The DSA blob holds the type name, then p, q and g, then the public
                            // value y.
                            buffer.WriteString("ssh-dss");
                            buffer.WriteBlob(dsaKey.GetParameters().GetP().ToByteArray());
                            buffer.WriteBlob(dsaKey.GetParameters().GetQ().ToByteArray());
                            buffer.WriteBlob(dsaKey.GetParameters().GetG().ToByteArray());
                            buffer.WriteBlob(dsaKey.GetY().ToByteArray());
                        }
                    }
                    else if (GetKeyAlgorithmCode() == 3)
                    {
                        IRecordSourceProvider ecKey = (IRecordSourceProvider)publicKey;
                        if (ecKey != null) {
							EcPointUtil point = new EcPointUtil();
							// Both coordinates are padded to the curve's field length so the point
							// has a fixed size. The name written is "ecdsa-sha2-" plus the curve
							// name, followed by the curve name itself and the encoded point.
							point.CurveId = EcKeyData.GetCurveIdOf(ecKey.GetCurveOid());
							point.X = EcPointUtil.Pad(EcKeyData.ToBytesOrNull(ecKey.GetRecordSet().GetAffineX()),point.GetFieldLength());
							point.Y = EcPointUtil.Pad(EcKeyData.ToBytesOrNull(ecKey.GetRecordSet().GetAffineY()),point.GetFieldLength());
							String curveName = EcKeyData.GetCurveName(point.CurveId);
							buffer.WriteString("ecdsa-sha2-" + curveName);
							buffer.WriteString(curveName);
							buffer.WriteBlob(point.Encode(false));
						}
                    }
                    else if (GetKeyAlgorithmCode() == 4)
                    {
                        EdDsaPublicKey edKey = (EdDsaPublicKey)publicKey;
                        if (edKey != null) {
							EcPointUtil edPoint = new EcPointUtil();
							edPoint.CurveId = edKey.GetAlgorithm().GetCurveId();
							edPoint.KeyBytes = edKey.GetKeyBytes();
                            // Curve id 3 writes "ssh-ed25519". Any other id writes "ssh-ed448".
                            if (edPoint.CurveId == 3)
                            {
                                buffer.WriteString("ssh-ed25519");
                            }
                            else
                            {
                                // Edwards448
                                buffer.WriteString("ssh-ed448");
                            }

                            buffer.WriteBlob(edPoint.KeyBytes);
						}
                    }
                }
                if (buffer.GetLength() > 0)
                {
                    byte[] blob = buffer.ToArray();
                    int hashAlgorithm;
                    // Names are compared ignoring case. Any name other than SHA1 or SHA256, MD5
                    // included, selects the last code.
                    if (ByteArrayHelper.EqualsIgnoreCase(hashName, "SHA1"))
                    {
                        hashAlgorithm = 7;
                    }
                    else if (ByteArrayHelper.EqualsIgnoreCase(hashName, "SHA256"))
                    {
                        hashAlgorithm = 15;
                    }
                    else
                    {
                        hashAlgorithm = 6;
                    }

                    byte[] digest = ByteArrayHelper.Encode(8, ByteArrayHelper.Encode(hashAlgorithm, blob));

                    // Reads the encoded digest two characters at a time and puts ":" between the
                    // pairs, so six characters "a1b2c3" become "a1:b2:c3".
                    int index = 0;
                    while (index < digest.Length)
                    {
                        fingerprint += ((char)digest[index++]).ToString();
                        fingerprint += ((char)digest[index++]).ToString();
                        if (index < digest.Length)
                        {
                            fingerprint += ":";
                        }
                    }

                }
            } catch (CngException)
            {
            }
            return fingerprint;
		}

		public bool IsCertificateAuthority() {
			// This reads the same IsImported flag that GetPem uses to choose key text.
			return certificate != null && certificate.IsImported();
		}
		public String GetEdwardsPrivateKey() {
			// Only algorithm code 4 is considered. A private key of another type makes the cast
			// throw.
			if (GetKeyAlgorithmCode() == 4) {
				EdDsaPrivateKey edKey = (EdDsaPrivateKey) GetPrivateKey();
				if (edKey != null) {
					return edKey.GetContext();
				}
			}
			return "";
		}

		/// <summary>
		/// Parses storeName as PKCS#12 afresh on every call, independent of pfxStore. It only works
		/// when the store data is a PKCS#12 archive, and parse errors propagate.
		/// </summary>
		public String GetSubjectCommonName() {
			Pkcs12Store pfx = new Pkcs12Store();
			pfx.LoadFromBytesWithPassword(storeName,storePassword);
			pfx.SelectBySubject(subject);
			if (pfx.GetCurrentCertificate() != null) {
				return pfx.GetCurrentCertificate().CertificateBlock.Certificate.TbsCertificate.Subject.CommonName.Value.Text;
			}
			return "";
		}

		/// <summary>
		/// Parses the archive the same way as GetSubjectCommonName, but returns the issuer text.
		/// </summary>
		public String GetIssuerCommonName() {
			Pkcs12Store pfx = new Pkcs12Store();
			pfx.LoadFromBytesWithPassword(storeName,storePassword);
			pfx.SelectBySubject(subject);
			if (pfx.GetCurrentCertificate() != null) {
				return pfx.GetCurrentCertificate().CertificateBlock.Certificate.TbsCertificate.Issuer.Value.Text;
			}
			return "";
		}

		/// <summary>
		/// Checks only the first 5000 bytes. A byte outside 43..122, the range from '+' to 'z' that
		/// spans the base64 alphabet, returns the data unchanged, except for space, tab, CR and LF.
		/// For example, DER data starting 0x30 0x82 stops at 0x82. Otherwise the whole array is
		/// base64-decoded.
		/// </summary>
		internal static byte[] DecodeIfPemText(byte[] data) {
			int limit;
			if (data.Length < 5000) {
				limit = data.Length;
			} else {
				limit = 5000;
			}
			for (int i = 0; i < limit; i++) {
				if ((data[i] < 43 && data[i] != 32 && data[i] != 13 && data[i] != 10 && data[i] != 9) || data[i] > 122) {
					return data;
				}
			}
			return ByteArrayHelper.DecodeBase64(data);
		}

		/// <summary>
		///     Specifies whether to use the internal (i.e. built-in) cryptographic
		///     API rather than the platform API.
		/// </summary>
		/// <param name="value">if set to <c>true</c>, the internal API is used.</param>
		public void SetUseInternalSecurityApi(bool value) {
			useInternalSecurityApi = value;
		}

		public bool IsUsingInternalSecurityApi() {
			// The internal API is also used whenever the global platform setting is off, whatever
			// this object's field says.
			return useInternalSecurityApi || !ConfigurableProvider.UsePlatformSecurityApi;
		}
		
		public bool IsSmartCardStore() {
			// Types 20 and 23 count as smart card stores. In CreateStore both fall in the ">= 6"
			// branch.
			return storeType == 20 || storeType == 23;
		}

        public override Object Clone()
        {
            // MemberwiseClone copies fields shallowly, so the clone shares the store, certificate,
            // extension list and archive. Disposing either copy disconnects the store for both.
            return this.MemberwiseClone();
        }
    }
}
