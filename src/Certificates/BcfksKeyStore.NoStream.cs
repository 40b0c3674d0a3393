/*
 * Reads a password-protected BCFKS key store from bytes: Load checks the outer integrity MAC over
 * the still-encrypted store, decrypts the store, and walks its entries, collecting certificates
 * and PEM-encoded private keys into the public lists. Every protecting key comes from DeriveKey,
 * which combines the password stored by Load with a purpose string, so the MAC key, the store key
 * and each entry key differ even under one password. CalculateMac and Decrypt both read PBKDF2
 * parameters (salt, iteration count, optional key size, PRF) and return null when a cryptographic
 * step throws. After a successful Load, PrimaryEntry wraps the first certificate and Certificate
 * holds the first private key.
 */
#nullable disable
#pragma warning disable CS1591

using System;

using FileSystem;

namespace Certificates
{
	/**
	 * Load a BCFKS KeyStore
	 */
	internal class BcfksKeyStore
	{
		/// <summary>
		/// Filled by ParseEntry with the certificate chains attached to private-key entries, in
		/// store order.
		/// </summary>
		public ObjectList Certificates = new ObjectList();
		/// <summary>
		/// PEM strings labelled PRIVATE KEY, one per private-key entry, added by ParsePrivateKey.
		/// </summary>
		public ObjectList PrivateKeys = new ObjectList();
		/// <summary>
		/// Set to the input only after Load has parsed everything; it stays empty for empty input
		/// or a failed load.
		/// </summary>
		public byte[] RawData = ConfigurableProvider.EmptyBytes;
		private string _password = "";
		private string _privateKeyAlgorithm = "";

		/// <summary>
		/// Entry type codes compared against each entry's first element; CertificateEntryType (0)
		/// is also used inside Load as a plain child index.
		/// </summary>
		private const int CertificateEntryType = 0;
		private const int PrivateKeyEntryType = 1;
		private const int SecretKeyEntryType = 2;
		private const int ProtectedPrivateKeyEntryType = 3;
		private const int ProtectedSecretKeyEntryType = 4;
		public CertificateEntry PrimaryEntry;
		public KeyMaterial Certificate;

		public void Load(byte[] data, string password)
		{
			// Null or empty input returns silently and leaves every field at its default.
			if (data == null || data.Length == 0)
			{
				return;
			}

			// Must be stored before any MAC or decryption step, because DeriveKey reads the
			// password from this field.
			_password = password;

			AsnBuffer store = new AsnBuffer(data);
			store.ParseChildren(); // ASN.1Sequence

			// The outer sequence needs the encrypted store as child 0 and the integrity block as
			// child 1.
			if (store.GetChildCount() < 2)
			{
				throw new CngException(447, "No more data.");
			}

			store.GetChild(CertificateEntryType).ParseChildren();
			if (store.GetChild(CertificateEntryType).GetChildCount() != 2)
			{
				throw new CngException(447, "No more data.");
			}

			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			// Child 0 of the store element is the protection algorithm identifier; its parameters
			// drive Decrypt further down.
			protection.DecodeComplete(store.GetChild(CertificateEntryType).GetChild(CertificateEntryType).GetData());

			if (!protection.ObjectId.Id.Equals("1.2.840.113549.1.5.13"))
			{
				throw new CngException("BCFKS KeyStore cannot recognize protection algorithm.");
			}

			// Child 1 of the store element is an octet string holding the encrypted content.
			store.GetChild(CertificateEntryType).GetChild(1).ParseChildren();
			byte[] encryptedContent = store.GetChild(CertificateEntryType).GetChild(1).ReadBytes();
			store.GetChild(1).ParseChildren();
			// The integrity block has three parts: the MAC algorithm identifier, the
			// key-derivation identifier for the MAC key, and the stored MAC value.
			if (store.GetChild(1).GetChildCount() != 3)
			{
				throw new CngException(447, "No more data.");
			}

			AlgorithmIdentifier2 macAlgorithm = new AlgorithmIdentifier2();
			macAlgorithm.DecodeComplete(store.GetChild(1).GetChild(0).GetData());
			string macAlgorithmOid = macAlgorithm.ObjectId.Id;

			// macAlgorithm is reused for the second part, the key-derivation identifier handed to
			// CalculateMac.
			macAlgorithm = new AlgorithmIdentifier2();
			macAlgorithm.DecodeComplete(store.GetChild(1).GetChild(1).GetData());
			store.GetChild(1).GetChild(2).ParseChildren();

			byte[] storedMac = store.GetChild(1).GetChild(2).ReadBytes();
			// The MAC covers the raw encoding of the still-encrypted store element, so integrity
			// is checked before any decryption is attempted.
			byte[] calculatedMac = CalculateMac(store.GetChild(0).Data, macAlgorithmOid, macAlgorithm);
			if (!ByteArrayHelper.AreEqual(storedMac, calculatedMac))
			{
				throw new CngException("BCFKS KeyStore corrupted: MAC calculation failed.");
			}
			// Decrypt returns null instead of throwing when key derivation or the cipher fails,
			// hence the null check after it.
			byte[] content = Decrypt(encryptedContent, "STORE_ENCRYPTION", protection.Parameters);

			if (content == null)
			{
				throw new CngException("Decrypted failed.");
			}

			store = new AsnBuffer(content);
			store.ParseChildren();

			// The decrypted content is a sequence: child 0 version, children 2 and 3 two times,
			// child 4 the entry list; child 1 is not read. The values are discarded, so these
			// calls only require that the fields decode.
			store.GetChild(CertificateEntryType).ReadInteger(); // version

			ByteArrayHelper.ParseTime(store.GetChild(2).ReadBytes());
			ByteArrayHelper.ParseTime(store.GetChild(3).ReadBytes());

			store.GetChild(4).ParseChildren();
			// Each entry is expanded into its children first, because ParseEntry indexes them
			// directly.
			for (int i = 0; i < store.GetChild(4).GetChildCount(); i++)
			{
				store.GetChild(4).GetChild(i).ParseChildren();
				ParseEntry(store.GetChild(4).GetChild(i));
			}

			RawData = data;
			// The first collected certificate, which belongs to the first private-key entry's
			// chain, becomes the primary entry; a store with no certificates throws.
			PrimaryEntry = Certificates.Count == 0 ? null : new CertificateEntry((ExtendedCertificateOrCertificate)Certificates[0]);

			if (PrimaryEntry == null)
			{
				throw new CngException("error");
			}

			Certificate = new KeyMaterial();
			// Imports the first PEM string in PrivateKeys, the one ParsePrivateKey added for the
			// first private-key entry.
			CertificateEncoder.ImportKeyText(Certificate, (String)PrivateKeys[0]);
		}

		/// <summary>
		/// An entry holds type, name, creation time, last-modified time, value and, when it has six
		/// children, user data; only the type and value change any state. Private-key types, plain
		/// or protected, decode the value as an encrypted key plus a certificate chain; secret-key
		/// types go to ParseSecretKey; every other type value throws.
		/// </summary>
		private void ParseEntry(AsnBuffer entry)
		{
			int type = entry.GetChild(0).ReadInteger();
			ByteArrayHelper.Utf8ToString(entry.GetChild(1).ReadBytes());
			ByteArrayHelper.ParseTime(entry.GetChild(2).ReadBytes()); // Creation date
			ByteArrayHelper.ParseTime(entry.GetChild(3).ReadBytes()); // Last date 
			byte[] value = entry.GetChild(4).ReadBytes();

			if (entry.GetChildCount() == 6)
			{
				ByteArrayHelper.Utf8ToString(entry.GetChild(5).ReadBytes()); // User data
			}

			if (type == PrivateKeyEntryType || type == ProtectedPrivateKeyEntryType)
			{
				AsnBuffer keyData = new AsnBuffer(value);
				keyData.ParseChildren();
				keyData.GetChild(0).ParseChildren();
				ParsePrivateKey(keyData.GetChild(0));

				keyData.GetChild(1).ParseChildren();
				// The key goes to PrivateKeys and its chain to Certificates, so across entries
				// both lists grow in store order.
				for (int i = 0; i < keyData.GetChild(1).GetChildCount(); i++)
				{
					ExtendedCertificateOrCertificate certificate = new ExtendedCertificateOrCertificate();
					certificate.DecodeComplete(keyData.GetChild(1).GetChild(i).GetData());
					Certificates.Add(certificate);
				}
			}
			else if (type == SecretKeyEntryType || type == ProtectedSecretKeyEntryType)
			{
				AsnBuffer secretData = new AsnBuffer(value);

				secretData.ParseChildren();
				ParseSecretKey(secretData);
			}
			else
			{
				throw new CngException("BCFKS KeyStore unable to recover secret key: type not recognized");
			}
		}

		/// <summary>
		/// Decrypts a secret key with the SECRET_KEY_ENCRYPTION purpose and reads its algorithm OID
		/// and key bytes without keeping either.
		/// </summary>
		private void ParseSecretKey(AsnBuffer entry)
		{
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeComplete(entry.GetChild(0).GetData());

			if (!protection.ObjectId.Id.Equals("1.2.840.113549.1.5.13"))
			{
				throw new CngException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			byte[] encrypted = entry.GetChild(1).ReadBytes();
			byte[] decrypted = Decrypt(encrypted, "SECRET_KEY_ENCRYPTION", protection.Parameters);

			AsnBuffer secretKey = new AsnBuffer(decrypted);
			secretKey.ParseAll();
			secretKey.GetChild(0).ReadObjectIdString();
			secretKey.GetChild(1).ReadBytes();
		}

		/// <summary>
		/// Decrypts with the PRIVATE_KEY_ENCRYPTION purpose, decodes the result as a key-info
		/// structure, records its algorithm OID in _privateKeyAlgorithm and appends the re-encoded
		/// structure to PrivateKeys as PEM text.
		/// </summary>
		private void ParsePrivateKey(AsnBuffer entry)
		{
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeComplete(entry.GetChild(0).GetData());

			if (!protection.ObjectId.Id.Equals("1.2.840.113549.1.5.13"))
			{
				throw new CngException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			byte[] encrypted = entry.GetChild(1).ReadBytes();
			byte[] decrypted = Decrypt(encrypted, "PRIVATE_KEY_ENCRYPTION", protection.Parameters);

			CertificationRequest privateKeyInfo = new CertificationRequest();
			privateKeyInfo.DecodeComplete(decrypted);

			_privateKeyAlgorithm = privateKeyInfo.Subject.ObjectId.Id;

			PrivateKeys.Add(ByteArrayHelper.BytesToString(ByteArrayHelper.EncodePem(privateKeyInfo.GetBytes(), "PRIVATE KEY")));
		}

		/// <summary>
		/// Derives the MAC key from the password with purpose INTEGRITY_CHECK and returns the
		/// HMAC-SHA512 of data. The MAC OID must be the one mapped to HMACSHA512 below; an unknown
		/// MAC OID, or any exception while deriving the key or hashing, is swallowed by the catch
		/// and the method returns null.
		/// </summary>
		private byte[] CalculateMac(byte[] data, string macAlgorithmOid, AlgorithmIdentifier2 pbkdf)
		{
			byte[] salt = null;
			int iterations = 0;
			int keySize = 0;

			AlgorithmIdentifier2 prf = new AlgorithmIdentifier2();

			// An unrecognized key-derivation OID throws here, outside the try, so this error
			// reaches the caller instead of becoming null.
			if (!pbkdf.ObjectId.Id.Equals("1.2.840.113549.1.5.12"))
			{
				throw new CngException("BCFKS KeyStore: unrecognized MAC PBKD.");
			}
			AsnBuffer parameters = new AsnBuffer(pbkdf.Parameters.GetBytes());

			parameters.ParseAll(); // sequence of params
			salt = parameters.GetChild(0).ReadBytes(); // salt
			iterations = parameters.GetChild(1).ReadInteger(); // iteration count
			// Three parameters mean salt, iterations, PRF; four mean salt, iterations, key size,
			// PRF. With three, keySize keeps its initial 0.
			if (parameters.GetChildCount() == 3)
			{
				prf.DecodeComplete(parameters.GetChild(2).GetData());
			}
			else if (parameters.GetChildCount() == 4)
			{
				keySize = parameters.GetChild(2).ReadInteger(); // key size
				prf.DecodeComplete(parameters.GetChild(3).GetData()); // prf
			}

			try
			{
				if (!macAlgorithmOid.Equals("1.2.840.113549.2.11"))
				{
					throw new CngException("HMAC algorithm \"" + macAlgorithmOid + "\" is not supported.");
				}

				System.Security.Cryptography.KeyedHashAlgorithm hmac = CryptoCompat.CreateKeyedHashAlgorithm("HMACSHA512");
				CryptoCompat.SetKeyedHashKey(hmac, DeriveKey("INTEGRITY_CHECK", salt, iterations, keySize, prf.ObjectId.Id));

				return hmac.ComputeHash(data);
			}
			catch (Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// parameters holds two sequences: child 0 is the key-derivation algorithm with salt,
		/// iteration count, optional key size and PRF; child 1 is the cipher OID with nonce and tag
		/// length. Key size defaults to 32 bytes and tag length to 12 bytes when not given. data is
		/// AES-CCM ciphertext with the tag appended; the method returns the plaintext, or null if
		/// creating the cipher or decrypting throws.
		/// </summary>
		private byte[] Decrypt(byte[] data, string purpose, Asn1Element parameters)
		{
			byte[] salt = null;
			int iterations = 0;
			int keySize = 32;
			AlgorithmIdentifier2 prf = new AlgorithmIdentifier2();

			byte[] nonce = null;
			int tagLength = 12;

			AsnBuffer scheme = new AsnBuffer(parameters.GetBytes());

			scheme.ParseAll();
			if (scheme.GetChild(0).GetChild(0).ReadObjectIdString().Equals("1.2.840.113549.1.5.12"))
			{
				salt = scheme.GetChild(0).GetChild(1).GetChild(0).ReadBytes();
				iterations = scheme.GetChild(0).GetChild(1).GetChild(1).ReadInteger();
				if (scheme.GetChild(0).GetChild(1).GetChildCount() == 3)
				{
					prf.DecodeComplete(scheme.GetChild(0).GetChild(1).GetChild(2).GetData());
				}
				else if (scheme.GetChild(0).GetChild(1).GetChildCount() == 4)
				{
					keySize = scheme.GetChild(0).GetChild(1).GetChild(2).ReadInteger(); // key size
					prf.DecodeComplete(scheme.GetChild(0).GetChild(1).GetChild(3).GetData()); // prf
				}
			}
			// Only this cipher OID supplies a nonce and tag length; for any other OID nonce stays
			// null and tagLength stays 12.
			if (scheme.GetChild(1).GetChild(0).ReadObjectIdString().Equals("2.16.840.1.101.3.4.1.47"))
			{
				nonce = scheme.GetChild(1).GetChild(1).GetChild(0).ReadBytes();
				tagLength = scheme.GetChild(1).GetChild(1).GetChild(1).ReadInteger();
			}

			byte[] key = DeriveKey(purpose, salt, iterations, keySize, prf.ObjectId.Id);

			try
			{
				AeadAlgorithm cipher = (AeadAlgorithm)CryptoCompat.CreateSymmetricAlgorithm("AES-CCM");
				// The tag size is given in bits, so a 12-byte tag becomes 96.
				cipher.SetTagSize(8 * tagLength);

				byte[] tag = new byte[tagLength];
				// The tag is the last tagLength bytes of data: with 100 bytes and tagLength 12,
				// bytes 88 to 99 form the tag and bytes 0 to 87 are the ciphertext passed to the
				// decryptor.
				StreamUtil.CopyArray(data, data.Length - tagLength, tag, 0, tag.Length);

				return cipher.CreateDecryptor(key, nonce, null, tag).TransformFinalBlock(data, 0, data.Length - tagLength);
			}
			catch (Exception)
			{
			}

			return null;
		}

		/// <summary>
		/// The PBKDF2 secret is the password bytes followed by the purpose bytes, both from
		/// GetPasswordBytes, so each purpose string yields a different key from the same password,
		/// salt and iteration count. The PRF OID picks HMAC-SHA512 or HMAC-SHA3-512; any other OID,
		/// or an exception during derivation, returns null.
		/// </summary>
		private byte[] DeriveKey(string purpose, byte[] salt, int iterations, int keySize, string prfOid)
		{
			byte[] passwordBytes = GetPasswordBytes(_password);
			byte[] purposeBytes = GetPasswordBytes(purpose);

			byte[] secret = new byte[passwordBytes.Length + purposeBytes.Length];
			StreamUtil.CopyArray(passwordBytes, 0, secret, 0, passwordBytes.Length);
			StreamUtil.CopyArray(purposeBytes, 0, secret, passwordBytes.Length, purposeBytes.Length);

			if (prfOid.Equals("1.2.840.113549.2.11"))
			{
				try
				{
					return CryptoCompat.DeriveKeyPbkdf2(iterations, "HMACSHA512", secret, salt, keySize);
				}
				catch (Exception)
				{
				}
				return null;
			}
			else if (prfOid.Equals("2.16.840.1.101.3.4.2.16"))
			{
				try
				{
					return CryptoCompat.DeriveKeyPbkdf2(iterations, "HMACSHA3_512", secret, salt, keySize);
				}
				catch (Exception)
				{
				}
				return null;
			}
			return null;
		}

		/// <summary>
		/// Writes each char as two big-endian bytes and leaves two trailing zero bytes, because the
		/// array has room for one more char than the text: "ab" gives 00 61 00 62 00 00. An empty
		/// string gives an empty array with no terminator; text must not be null.
		/// </summary>
		public static byte[] GetPasswordBytes(string text)
		{
			if (text.Length > 0)
			{
				byte[] bytes = new byte[(text.Length + 1) * 2];
				for (int i = 0; i != text.Length; i++)
				{
					bytes[i * 2] = (byte)(text[i] >> 8);
					bytes[i * 2 + 1] = (byte)text[i];
				}
				return bytes;
			}
			return new byte[0];
		}
	}
}
