/*
 * Reads a password-protected PKCS #12 (PFX) store, from bytes or from a file path, and serves its
 * certificates and private keys. Load stores the password and input, then ParsePfx walks the
 * authenticated safe and hands each plain or decrypted safe-contents block to ParseSafeContents.
 * That step adds certificates to the inherited Entries list and records key bags in the private
 * keys list, still encrypted. Keys are decrypted only when requested, through DecryptWithFallback
 * and Decrypt. FindKey matches keys to certificates by LocalKeyId. Each key read also overwrites
 * the shared keyAlgorithmOid field, which ExportPrivateKey checks right after NormalizePrivateKey
 * sets it.
 */
using System;
using System.Configuration.Install;
using System.Management;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web;


namespace Sftp {
	internal class Pkcs12Store: CertificateProvider {

		/// <summary>
		/// When true, FindKey falls back to the first key if no LocalKeyId matches. HasPrivateKey
		/// then reports true for any id once the store holds a key.
		/// </summary>
		public bool UseFirstKeyFallback;
		/// <summary>
		/// Algorithm OID of the most recently read private key. NormalizePrivateKey, GetKeyType and
		/// GetPrivateKey write it, and ExportPrivateKey reads it straight after
		/// NormalizePrivateKey.
		/// </summary>
		private string keyAlgorithmOid = "";
		/// <summary>
		/// Key entries in the order their bags appear in the file. Index 0 serves GetKeyType and
		/// the FindKey fallback.
		/// </summary>
		private Runtime2.ObjectList keys = new Runtime2.ObjectList();

		protected internal Pkcs12Store() {}

		protected internal Pkcs12Store(bool useFirstKeyFallback) {
			UseFirstKeyFallback = useFirstKeyFallback;
		}

		public override void Load(int type, byte[] data, string password)
		{
			// These three are stored before any early return, so even an empty store keeps the
			// password for decryption and the type and raw data (the path, for type 2) that
			// CreateCertificate uses.
			Password = password;
			RawData = ByteUtil.Clone(data);
			StoreType = type;
			// For type 2 the data holds a file path. A missing or empty file leaves the store with
			// no entries and raises no error.
			if (type == 2) {
				byte[] fileData = KeyFileReader.ReadAllBytes(ByteUtil.GetString(data));
				if (fileData == null || fileData.Length == 0) return;
				data = fileData;
			}
			else {
				if (data.Length == 0) return;
			}
			// Input that is not already DER is converted with DecodeFormat before the PFX parser
			// sees it.
			if (!ByteUtil.IsDerEncoded(data)) data = ByteUtil.DecodeFormat(1, data);
			
			try
			{
				// Encrypted safe contents are decrypted during parsing, so a wrong password
				// surfaces here as a CryptoException. Other exception types are not caught.
				ParsePfx(data);
			}
			catch(CryptoException e){
				// Errors with code FipsPbes1ErrorCode are passed through unchanged; all others are reworded as a
				// bad format or a wrong password.
				if(e.GetCode() == FipsPbes1ErrorCode) throw e;
				throw new CryptoException(e, "Cannot open certificate store: Invalid format or the specified password is not correct.");
			}
		}

		/// <summary>
		/// Authenticated-safe content that is not an octet string leaves authSafe empty, so nothing
		/// is loaded. Each ContentInfo is either parsed directly or decrypted with the store
		/// password and then parsed. Other content kinds are skipped.
		/// </summary>
		private void ParsePfx(byte[] data) {
			Asn1Sequence authSafe;
			Asn1Item contentInfo;
			PfxPacket pfx;

			pfx = new PfxPacket();
			pfx.Decode(data);
			authSafe = new Asn1Sequence();
			if (pfx.AuthenticatedSafe.ExplicitContent.InnerValue is Asn1OctetString) {
				authSafe.Decode(((Asn1OctetString)pfx.AuthenticatedSafe.ExplicitContent.InnerValue).ContentOctets);
			}
			for (int i = 0; i < authSafe.Count(); i++) {
				contentInfo = (Asn1Item)authSafe.Get(i);
				if (contentInfo.ExplicitContent.InnerValue is Asn1OctetString) {
					ParseSafeContents(((Asn1OctetString)contentInfo.ExplicitContent.InnerValue).ContentOctets);
				}
				else if (contentInfo.ExplicitContent.InnerValue is EncryptedData) {
					EncryptedData encrypted = (EncryptedData)contentInfo.ExplicitContent.InnerValue;
					string algorithm = encrypted.EncryptedContentInfo.ContentEncryptionAlgorithm.AlgorithmOid.Oid;
					Asn1Value parameters = encrypted.EncryptedContentInfo.ContentEncryptionAlgorithm.Params;
					byte[] decrypted = DecryptWithFallback(encrypted.EncryptedContentInfo.EncryptedOctets.ContentOctets, algorithm, parameters);
					ParseSafeContents(decrypted);
				}
			}
		}

		/// <summary>
		/// Certificate bags become CertificateEntry items and key bags become KeyEntry items, both
		/// appended in bag order. Bags of any other kind are ignored. Keys are not decrypted here.
		/// </summary>
		private void ParseSafeContents(byte[] data) {
			int i;
			Asn1SetReader bags;
			CertificateEntry entry;

			bags = new Asn1SetReader();
			bags.Decode(data);
			for (i = 0; i < bags.Count(); i++) {
				Asn1Attribute bag = (Asn1Attribute)bags.Get(i);
				if (bag.BagContent.InnerValue is CertificateBagValue) {
					CertificateBagValue certBag = (CertificateBagValue)bag.BagContent.InnerValue;
					// Only certificate bags with this certificate-type OID are decoded. Any other
					// certificate bag is skipped without error.
					if (certBag.CertTypeOid.Oid.Equals("1.2.840.113549.1.9.22.1")) {
						CertificateData certificate = new CertificateData();
						certificate.Decode(((Asn1OctetBytes)certBag.CertificateValue.InnerValue).ContentOctets);
						entry = new CertificateEntry();
						// The local key id and friendly name are read the same way for
						// certificates and keys, which is what lets FindKey pair a certificate
						// with its key.
						entry.LocalKeyId = GetAttribute(bag.Attributes.ItemList, "1.2.840.113549.1.9.21");
						entry.FriendlyName = GetAttribute(bag.Attributes.ItemList, "1.2.840.113549.1.9.20");
						entry.Certificate = certificate;
						Entries.Add(entry);
					}
				}
				else if (bag.BagContent.InnerValue is EncryptedKeyBag) {
					// The encrypted bag is stored as-is. Decryption waits until
					// NormalizePrivateKey, GetKeyType or GetPrivateKey needs the key.
					KeyEntry encryptedKey = new KeyEntry();
					encryptedKey.LocalKeyId = GetAttribute(bag.Attributes.ItemList, "1.2.840.113549.1.9.21");
					encryptedKey.FriendlyName = GetAttribute(bag.Attributes.ItemList, "1.2.840.113549.1.9.20");
					encryptedKey.KeyBag = (EncryptedKeyBag)bag.BagContent.InnerValue;
					keys.Add(encryptedKey);
				}
				else if (bag.BagContent.InnerValue is PlainKeyBag) {
					KeyEntry plainKey = new KeyEntry();
					plainKey.LocalKeyId = GetAttribute(bag.Attributes.ItemList, "1.2.840.113549.1.9.21");
					plainKey.FriendlyName = GetAttribute(bag.Attributes.ItemList, "1.2.840.113549.1.9.20");
					plainKey.PlainKey = (PlainKeyBag)bag.BagContent.InnerValue;
					keys.Add(plainKey);
				}
			}
		}

		/// <summary>
		/// Uses the first attribute whose OID matches, and only the first value of its set. If that
		/// value does not have the expected tag, the scan continues. Returns "" when no attribute
		/// qualifies.
		/// </summary>
		private string GetAttribute(Runtime2.ObjectList attributes, string oid) {
			int i;
			Asn1AttributeEntry attribute;
			Asn1Value value;
			byte[] bytes;
			string name;

			for (i = 0; i < attributes.Count; i++) {
				attribute = (Asn1AttributeEntry)attributes[i];
				if (attribute.TypeOid.Oid.Equals(oid)) {
					value = attribute.ValueSet.Get(0);
					bytes = value.ContentOctets;
					// The key id bytes are turned into an integer and then into a decimal string,
					// so key ids are compared as these strings in FindKey.
					if (oid.Equals("1.2.840.113549.1.9.21") && value.TagValue == 4) {
						return "" + ByteUtil.ToInt32(bytes, 0, bytes.Length);
					}
					else if (oid.Equals("1.2.840.113549.1.9.20") && value.TagValue == 30) {
						// The friendly name is decoded as UTF-16BE, and trailing NUL characters
						// are trimmed one at a time. For example, "Key1\0\0" becomes "Key1".
						name = ByteUtil.GetString(bytes, "UTF-16BE");
						while(name.Length > 0 && name[name.Length-1] == 0) name = ByteUtil.Substring(name, 0, name.Length-1);
						return name;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Subject "*" picks the last entry, and a hash match overrides a subject match. If nothing
		/// matches, "" is returned.
		/// </summary>
		public override string ExportPublicKeyPem(string subject, byte[] hash)
		{
			CertificateEntry entry, found;

			found = null;
			// The loop never breaks, so a later matching entry replaces an earlier one. The
			// subject test is an ordinal substring search on normalized distinguished names.
			for (int i = 0; i < Entries.Count; i++) {
				entry = (CertificateEntry)Entries[i];
				if (subject.Equals("*")) {
					found = entry;
				}
				else if(KeyFileReader.NormalizeDistinguishedName(CertificateProvider.GetSubject(entry.Certificate)).IndexOf(KeyFileReader.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1) {
						found = entry;
				}
				if (ByteUtil.BytesEqual(hash, GetRawBytes(entry.Certificate))) found = entry;
			}
			if (found == null) return "";
			// Despite the method name, the value returned is the common name from the chosen
			// certificate's subject.
			return CertificateProvider.GetSubjectCommonName(found.Certificate);
		}

		/// <summary>
		/// An empty password can be encoded either as "" or as "\0". If the first try does not give
		/// well-formed DER or fails, the other form is tried, and the stored password is always restored.
		/// </summary>
		private byte[] DecryptWithFallback(byte[] data, string algorithm, Asn1Value parameters)
		{
			string savedPassword;
			byte[] result = null;
			CryptoException failure = null;

			// First attempt with the stored password. A failure is kept, not thrown, only when the
			// password is one of the two empty forms and the error is not the FIPS code.
			try {
				result = Decrypt(data, algorithm, parameters);
			}
			catch(CryptoException ex) {
				if (ex.GetCode() == FipsPbes1ErrorCode || !(Password.Equals("") || Password.Equals("\0"))) throw;
				failure = ex;
			}
			// Example: with Password "" and output that is not well-formed DER, the retry uses
			// "\0". The retry result replaces the first only if it is well-formed. Errors from the
			// retry are swallowed.
			if (Password.Equals("") || Password.Equals("\0")) {
				if (result == null || !DerStream.IsWellFormed(result)) {
					savedPassword = Password;
					try {
						if(Password.Equals("")) Password = "\0"; else Password = "";
						byte[] retry = Decrypt(data, algorithm, parameters);
						if (DerStream.IsWellFormed(retry)) result = retry;
					}
					catch(Exception) {
					}
					finally
					{
						Password = savedPassword;
					}
				}
			}
			// If both attempts failed, the first error is the one reported. If only the retry
			// failed, the first result is returned even when it is not well-formed.
			if (result == null && failure != null) throw failure;
			return result;
		}

		/// <summary>
		/// Handles PBES2 via KeyFileReader and, outside FIPS mode, the PBES1 schemes named by the
		/// listed OIDs. Both password-based paths read Password directly, which is why
		/// DecryptWithFallback swaps it temporarily.
		/// </summary>
		private byte[] Decrypt(byte[] data, string algorithm, Asn1Value parameters)
		{
			DerStream pbes2, kdfParams, scheme;
			byte[] salt, iv, paramBytes;
			int iterations, keyBits;
			string prf, cipher;
			Pkcs12Params pkcs12Params;

			if(algorithm.Equals("1.2.840.113549.1.5.13")) {
				pbes2 = new DerStream(parameters.ContentOctets);
				// The first element of the PBES2 parameters holds the key-derivation function, and
				// its second element is the parameter sequence: salt, iteration count, an optional
				// integer, then the PRF. The second element of the PBES2 parameters is the cipher
				// OID with its IV.
				kdfParams = pbes2.ReadSubAt(0).ReadSubAt(1);
				salt = kdfParams.ReadValue();
				iterations = kdfParams.ReadIntValue();

				// The optional integer field is present only when the next tag is 2. It is read
				// and discarded.
				if(kdfParams.PeekByte() == 2) kdfParams.ReadIntValue();

				prf = kdfParams.ReadSub().ReadOid();
				scheme = pbes2.ReadSubAt(1);
				cipher = scheme.ReadOid();
				iv = scheme.ReadValue();

				// Only this one PRF OID is accepted. Any other PRF fails with code 271 before any
				// decryption is attempted.
				if(prf.Equals("1.2.840.113549.2.9")) prf = "hmacsha256";
				else throw new CryptoException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid="+prf);

				if(cipher.Equals("2.16.840.1.101.3.4.1.42")) cipher = "AES-256-CBC";
				else if(cipher.Equals("2.16.840.1.101.3.4.1.2")) cipher = "AES-128-CBC";
				else if(cipher.Equals("1.2.840.113549.3.7")) cipher = "DES-EDE3-CBC";
				else throw new CryptoException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid="+cipher);
				
				// The payload is decrypted with the store password, the mapped cipher name, and
				// the salt, PRF, iteration count and IV read above.
				return KeyFileReader.DecryptPemPayload(data, Password, cipher, salt, false, prf, iterations, iv);
			}
			// PBES1 schemes are refused in FIPS mode with code FipsPbes1ErrorCode, which callers pass through
			// unchanged.
			if (ConnectionDefaults.FipsEnabled) throw new CryptoException(FipsPbes1ErrorCode, "PBES1 algorithm " + algorithm + " is not supported in FIPS mode.");

			// keyBits stays 0 for an unlisted PBES1 OID. That case later returns
			// ConnectionDefaults.NoBytes, which callers receive as a result, not an error.
			keyBits = 0;
			if (algorithm.Equals("1.2.840.113549.1.12.1.1")) keyBits = 128;
			else if (algorithm.Equals("1.2.840.113549.1.12.1.2")) keyBits = 40;
			else if (algorithm.Equals("1.2.840.113549.1.12.1.3")) keyBits = 192;
			else if (algorithm.Equals("1.2.840.113549.1.12.1.4")) keyBits = 128;
			else if (algorithm.Equals("1.2.840.113549.1.12.1.5")) keyBits = 128;
			else if(algorithm.Equals("1.2.840.113549.1.12.1.6")) keyBits = 40;

			// The parameters are re-encoded so they can be decoded as the salt and iteration-count
			// structure.
			paramBytes = parameters.Encode();
			pkcs12Params = new Pkcs12Params();
			pkcs12Params.Decode(paramBytes);

			// A SHA1-based generator derives the key and an 8-byte IV from the same salt and
			// iteration count. The key length is keyBits/8, for example 128→16, 40→5 and 192→24
			// bytes.
			Pbkdf2Generator generator = new Pbkdf2Generator();
			generator.SetSalt(pkcs12Params.SaltOctets.ContentOctets);
			generator.SetHashName("SHA1");
			generator.SetPassword(Password);

			try {
				byte[] key = generator.GenerateKey(pkcs12Params.IterationCount.Value, keyBits/8);
				byte[] keyIv = generator.GenerateIV(pkcs12Params.IterationCount.Value, 8);
				CryptoService service = new CryptoService();
				string cipherName = "";

				if(algorithm.Equals("1.2.840.113549.1.12.1.1") || algorithm.Equals("1.2.840.113549.1.12.1.2")) cipherName = "rc4";
				else if(algorithm.Equals("1.2.840.113549.1.12.1.3") || algorithm.Equals("1.2.840.113549.1.12.1.4")) cipherName = "tripledes";
				else if(algorithm.Equals("1.2.840.113549.1.12.1.5") || algorithm.Equals("1.2.840.113549.1.12.1.6")) cipherName = "rc2";
				else return ConnectionDefaults.NoBytes;
				
				// Decryption runs in CBC mode with PKCS7 padding over the whole buffer.
				service.InitializeSymmetric(cipherName, key, keyIv, true, CipherMode.CBC, PaddingMode.PKCS7);
				return service.DecryptSymmetricBlock(data, 0, data.Length, true);
			}
			catch(Exception ex) {
				// Any other failure, including a padding error from a wrong password, becomes code
				// 271. Load then rewords it into its own message.
				if (ex is CryptoException && ((CryptoException)ex).GetCode() == FipsPbes1ErrorCode) throw (CryptoException) ex;
				throw new CryptoException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <summary>
		/// The password can only be supplied through Load, because this override always throws.
		/// </summary>
		public override void SetPassword(string password) {
			throw new CryptoException(FeatureUnavailableError, "Not implemented.");
		}

		/// <summary>
		/// Returns the first key whose LocalKeyId equals the argument exactly, or the first key
		/// overall when the fallback is on, or null.
		/// </summary>
		private KeyEntry FindKey(string localKeyId)
		{
			int i;
			for (i = 0; i < keys.Count; i++) {
				KeyEntry key = (KeyEntry)keys[i];
				if (key.LocalKeyId.Equals(localKeyId)) {
					return key;
				}
			}
			if (UseFirstKeyFallback && keys.Count > 0) {
				return (KeyEntry)keys[0];
			}
			return null;
		}

		public override string ExportPrivateKey(string localKeyId)
		{
			KeyEntry key;
			byte[] keyData;

			// A missing key and any later failure, including a wrong password, both surface as the
			// same error code 289.
			key = this.FindKey(localKeyId);
			if (key == null) throw new CryptoException(289, "Unable to parse private key");

			try {
				// The encrypted bag is used when present; otherwise the plain key bag is used.
				keyData = NormalizePrivateKey(key.KeyBag, key.PlainKey);
				// These are the same five OIDs NormalizePrivateKey rebuilds. Any other algorithm
				// yields an empty string, not an error.
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") || keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {
					return ByteUtil.DecodeText(ByteUtil.EncodePem(keyData, "PRIVATE KEY"));
				}
				else return "";
			}
			catch(Exception) {
				throw new CryptoException(289, "Unable to parse private key");
			}
		}

		/// <summary>
		/// Decrypts or encodes the key into a PrivateKeyInfo, records its algorithm OID, and
		/// re-encodes a fresh PrivateKeyInfo holding only the fields set below. Returns null for
		/// other algorithms.
		/// </summary>
		private byte[] NormalizePrivateKey(EncryptedKeyBag bag, PlainKeyBag plainKey)
		{
			byte[] decrypted = null;
			string algorithm;
			Asn1Value parameters;

			if (bag != null) {
				algorithm = bag.EncryptionAlgorithm.AlgorithmOid.Oid;
				parameters = bag.EncryptionAlgorithm.Params;
				decrypted = DecryptWithFallback(bag.EncryptedKeyOctets.ContentOctets, algorithm, parameters);
			}
			else if (plainKey != null) {
				decrypted = plainKey.Encode();
			}
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.Decode(decrypted);
			keyAlgorithmOid = info.PrivateKeyAlgorithm.AlgorithmOid.Oid;

			// For RSA, a new structure is built with version 0, only the algorithm OID copied, and
			// the key octets. Any other fields take the defaults of a new PrivateKeyInfo.
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) {
				byte[] rsaKey = ByteUtil.Clone(info.PrivateKeyOctets.ContentOctets);
				info = new PrivateKeyInfo();
				info.KeyVersion.Value = 0;
				info.PrivateKeyAlgorithm.AlgorithmOid.Oid = keyAlgorithmOid;
				info.PrivateKeyOctets.ContentOctets = rsaKey;
				return ByteUtil.Clone(info.Encode());
			}
			// For DSA and EC, the whole algorithm identifier, including its parameters, is carried
			// over with version 0.
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
				byte[] keyValue = ByteUtil.Clone(info.PrivateKeyOctets.ContentOctets);
				PrivateKeyInfo rebuilt = new PrivateKeyInfo();
				rebuilt.KeyVersion.Value = 0;
				rebuilt.PrivateKeyAlgorithm = info.PrivateKeyAlgorithm;
				rebuilt.PrivateKeyOctets.ContentOctets = keyValue;
				return ByteUtil.Clone(rebuilt.Encode());
			}
			// For Ed keys, version 1 is written along with a public key. If the source has no
			// public key, one is computed from the private key octets on the curve named by the
			// OID.
			if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {
				byte[] edKey = ByteUtil.Clone(info.PrivateKeyOctets.ContentOctets);
				PrivateKeyInfo rebuilt = new PrivateKeyInfo();
				rebuilt.KeyVersion.Value = 1;
				rebuilt.PrivateKeyAlgorithm = info.PrivateKeyAlgorithm;
				rebuilt.PrivateKeyOctets.ContentOctets = edKey;
				if (info.EncodedPublicKey == null || info.EncodedPublicKey.Length == 0) {
					EcCurveInfo curve = new EcCurveInfo();
					curve.SetCurveOid(info.PrivateKeyAlgorithm.AlgorithmOid.Oid);
					DerStream keyStream = new DerStream(edKey);
					curve.EdPrivateKey = keyStream.ReadValue();
					curve.ComputePublicKey();
					DerStream publicKey = new DerStream();
					// Tag 129 writes the public key as a context-specific [1] primitive field.
					publicKey.WriteBytesWithTag(curve.EdPublicKey, 129);
					info.EncodedPublicKey = publicKey.GetEncoded();
				}
				rebuilt.EncodedPublicKey = info.EncodedPublicKey;
				return ByteUtil.Clone(rebuilt.Encode());
			}
			return null;
		}

		public override bool HasPrivateKey(string localKeyId)
		{
			// Because this goes through FindKey, the first-key fallback applies here too.
			return FindKey(localKeyId) != null;
		}

		public override string GetContainerName(string localKeyId)
		{
			KeyEntry key = FindKey(localKeyId);
			// Returns the key bag's friendly name, or "" when no key is found.
			if (key != null) return key.FriendlyName;
			return "";
		}

		/// <summary>
		/// Reads only the first key, encrypted or plain. Returns 1 for RSA, 2 for DSA,
		/// 3 for EC and 4 for EdDSA; returns -1 when there are no keys or the algorithm is unknown.
		/// </summary>
		public override int GetKeyType() {
			// The key is decrypted again on every call. Decryption errors are not caught here, and
			// keyAlgorithmOid is updated as a side effect.
			if (keys.Count > 0) {
				EncryptedKeyBag bag = ((KeyEntry)keys[0]).KeyBag;
				PrivateKeyInfo info = ((KeyEntry)keys[0]).PlainKey;
				if (bag != null) {
					string algorithm = bag.EncryptionAlgorithm.AlgorithmOid.Oid;
					Asn1Value parameters = bag.EncryptionAlgorithm.Params;
					byte[] decrypted = DecryptWithFallback(bag.EncryptedKeyOctets.ContentOctets, algorithm, parameters);
					info = new PrivateKeyInfo();
					info.Decode(decrypted);
				}
				keyAlgorithmOid = info.PrivateKeyAlgorithm.AlgorithmOid.Oid;
				if(keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")){
					return 1;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) {
					return 2;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
					return 3;
				}
				if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {
					return 4;
				}
			}
			return -1;
		}

		public override AsymmetricKey GetPrivateKey(string localKeyId)
		{
			KeyEntry key;
			byte[] decrypted;
			string algorithm;
			Asn1Value parameters;
			AsymmetricKeyParameters keyParameters;
			AsymmetricKeyFactory factory;
			PrivateKeyInfo info;
			
			
			// The requested key is located the same way as in ExportPrivateKey, and a missing key
			// fails with the same code 289.
			key = FindKey(localKeyId);
			if (key == null) throw new CryptoException(289, "Unable to parse private key");
			try
			{
				decrypted = null;
				info = null;
				if (key.KeyBag != null) {
					algorithm = key.KeyBag.EncryptionAlgorithm.AlgorithmOid.Oid;
					parameters = key.KeyBag.EncryptionAlgorithm.Params;
					decrypted = DecryptWithFallback(key.KeyBag.EncryptedKeyOctets.ContentOctets, algorithm, parameters);
				} else if(key.PlainKey != null) {
					// A plain bag is used as it is, with no decryption; its encoding is kept for
					// the EC and Ed keys below.
					info = key.PlainKey;
					decrypted = key.PlainKey.Encode();
				}

				// info is still null only on the encrypted path. There the decrypted bytes are
				// decoded here.
				if(info == null) {
					info = new PrivateKeyInfo(); info.Decode(decrypted);
				}
				keyAlgorithmOid = info.PrivateKeyAlgorithm.AlgorithmOid.Oid;

				// RSA keys are built from the eight CRT fields, each read as a positive big
				// integer because of the sign argument 1.
				if(keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) {
					PrivateKeyInfoBuilder rsa = new PrivateKeyInfoBuilder();
					rsa.Decode(info.PrivateKeyOctets.ContentOctets);
					BigNumber modulus = new BigNumber(1, rsa.N.ContentOctets);
					BigNumber publicExponent = new BigNumber(1, rsa.E.ContentOctets);
					BigNumber privateExponent = new BigNumber(1, rsa.D.ContentOctets);
					BigNumber prime1 = new BigNumber(1, rsa.P.ContentOctets);
					BigNumber prime2 = new BigNumber(1, rsa.Q.ContentOctets);
					BigNumber exponent1 = new BigNumber(1, rsa.DP.ContentOctets);
					BigNumber exponent2 = new BigNumber(1, rsa.DQ.ContentOctets);
					BigNumber coefficient = new BigNumber(1, rsa.InverseQ.ContentOctets);
					keyParameters = new RsaKeyParameters(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
					factory = AsymmetricKeyFactory.GetInstance("RSA");
					return factory.CreatePrivateKey(keyParameters);
				}
				else if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) {
					DsaAlgorithmBuilder dsaParams = new DsaAlgorithmBuilder();
					dsaParams.Decode(info.PrivateKeyAlgorithm.Params.Encode());
					DsaPrivateKeyAsn dsaKey = new DsaPrivateKeyAsn();
					dsaKey.Decode(info.PrivateKeyOctets.ContentOctets);
					BigNumber privateValue = new BigNumber(1, dsaKey.ContentOctets);
					BigNumber p = new BigNumber(1, dsaParams.Prime.ContentOctets);
					BigNumber q = new BigNumber(1, dsaParams.Subprime.ContentOctets);
					BigNumber g = new BigNumber(1, dsaParams.Generator.ContentOctets);
					keyParameters = new DsaKeyParameters(privateValue, p, q, g);
					factory = AsymmetricKeyFactory.GetInstance("DSA");
					return factory.CreatePrivateKey(keyParameters);
				}
				else if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
					CryptoKeyStore store = new CryptoKeyStore();
					KeyFileReader.LoadPrivateKeyWithType(store, 3, decrypted);
					return KeyFileReader.CreateKeyMaterial(store, HostFilter)._QeA();
				}
				else if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {
					CryptoKeyStore store = new CryptoKeyStore();
					KeyFileReader.LoadPrivateKeyWithType(store, 4, decrypted);
					return KeyFileReader.CreateKeyMaterial(store, HostFilter)._QeA();
				}
				// Unknown algorithms yield null. Every exception above is reported as code 289.
				return null;
			}
			catch(Exception)
			{
				throw new CryptoException(289, "Unable to parse private key");
			}
		}

		/// <summary>
		/// Emits each certificate as PEM with its subject, issuer and thumbprint. The last argument
		/// says whether FindKey finds a key for its LocalKeyId, so the first-key fallback can make
		/// this true for every entry.
		/// </summary>
		public override void ExportTo(CertificateCollector collector) {
			CertificateData certificate;
			int i;

			for(i = 0; i < Entries.Count; i++) {
				certificate = ((CertificateEntry)Entries[i]).Certificate;
				collector.AddCertificate(ByteUtil.EncodePem(GetRawBytes(certificate), "CERTIFICATE"), CertificateProvider.GetSubject(certificate), GetIssuer(certificate), GetThumbprint(certificate), HasPrivateKey(((CertificateEntry)Entries[i]).LocalKeyId));
			}
		}
	
		public override IHandleBase GetSigningKey(string subject, byte[] hash) {
			CertificateEntry found, entry;
			
			found = null;
			// Entries is reordered in place before matching, which also changes the order later
			// callers see.
			KeyFileReader.OrderCertificates(Entries);
			for (int i = 0; i < Entries.Count; i++) {
				entry = (CertificateEntry)Entries[i];
				if (subject.Equals("*")) {
					found = entry;
				}
				else {
					// This subject test is a case-sensitive ordinal substring search without the
					// name normalization that ExportPublicKeyPem applies. Later matches and hash
					// matches replace earlier ones.
					if(CertificateProvider.GetSubject(entry.Certificate).IndexOf(subject, StringComparison.Ordinal) > -1) {
						found = entry;
					}
				}
				if (ByteUtil.BytesEqual(hash, GetRawBytes(entry.Certificate))) found = entry;
			}
			if(found == null) return null;
			return GetKeyForCertificate(found.Certificate);
		}

		public override void CreateCertificate(string subject, int keyType, int keySize, int serial, CertificateHandle2 issuer, CertificateDescriptor descriptor, Runtime2.ObjectList extensions, string reserved, int validity, string keyUsage, string extendedKeyUsage, string subjectAltName, string signatureAlgorithm)
		{
			byte[] encoded;
			Runtime2.LocalFileWriter writer;

			try {
				// The new key and certificate are encoded with the store password.
				encoded = KeyFileReader.CreateKeyEncoding(subject, keyType, Password, keySize, serial, issuer, descriptor, extensions, validity, keyUsage, extendedKeyUsage, subjectAltName, signatureAlgorithm);

				// A file-backed store (type 2) writes the encoding to the path kept in RawData.
				// Otherwise RawData is replaced. Entries are not reloaded either way.
				if(StoreType == 2) {
					writer = new Runtime2.LocalFileWriter(ByteUtil.GetString(RawData));
					writer.Write(encoded);
					writer.Close();
				}
				else {
					RawData = ByteUtil.Clone(encoded);
				}
			}
			catch(Exception ex) {
				// Any failure is rewrapped as code 291 with the original message.
				throw new CryptoException(291, CryptoException.GetMessage(ex));
			}
		}
	}

	/// <summary>
	/// One key bag from the store. ParseSafeContents sets exactly one of KeyBag or PlainKey, and a
	/// bag without a local-key-id attribute keeps LocalKeyId as "".
	/// </summary>
	internal class KeyEntry
	{
		internal EncryptedKeyBag KeyBag;
		internal string LocalKeyId = "";
		internal string FriendlyName = "";
		internal PlainKeyBag PlainKey;
	}

}
