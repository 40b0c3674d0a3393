/*
 * Decodes asymmetric keys from SSH public key blobs, OpenSSH private key files, PEM and DER
 * structures and a byte-reversed "RSA2"/"DSS2" binary blob into a shared KeyMaterial. It also
 * writes such blobs back out, and maps a store's contents to an export format name. Every loader
 * sets KeyMaterial.KeyType first (1 RSA, 2 DSA, 3 ECDSA, 4 EdDSA) and then fills only the matching
 * RsaData, DsaData, EcdsaData or EddsaData fields. PEM paths choose the type from the header text
 * or, for generic headers, from the algorithm OID, then walk the DER with AsnBuffer; SSH paths
 * read length-prefixed fields strictly in wire order with ByteBuffer3. Decoding failures are
 * raised as CngException, with 271 used for unrecognized structures or algorithms and 280 for
 * content that cannot be decoded.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace Certificates
{
	/// <summary> Utility methods for cert format converter </summary>
	internal partial class CertificateEncoder
	{
		#region LoadSshPublicKey
		
		/// <summary> Decodes an SSH public key blob. </summary>
		/// <param name="key">KeyMaterial to receive decoded key.</param>
		/// <param name="data">SSH public key data.</param>
		public static void LoadSshPublicKey(KeyMaterial key, byte[] data)
		{
			data = EnsureLeadingByte(data);
			
			ByteBuffer3 reader = new ByteBuffer3(data);
			string algorithm = "";
			
			try
			{
				// The first field is the algorithm name string; if even that cannot be read, the
				// blob is treated as an unknown structure (271), keeping the original exception as
				// the inner one.
				algorithm = reader.ReadStringDefault();
			}
			catch (CngException ex)
			{
				string message = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
				throw new CngException(ex, 271, message);
			}
			
			// Each branch reads the remaining fields in the order they follow the name in the
			// blob, e.g. for "ssh-rsa" the exponent comes before the modulus, so the reads cannot
			// be reordered.
			if (ByteArrayHelper.StringEquals(algorithm, CertificateEncoder.SshRsaName))
			{
				try
				{
					// KeyType is assigned before the reads, so a failed read leaves the type set
					// with only some fields filled before the 280 exception is thrown.
					key.KeyType = 1;
					key.RsaData.Exponent = reader.ReadBlob(); // Exponent
					key.RsaData.Modulus = reader.ReadBlob(); // Modulus
				}
				catch (Exception) {
					string message = "Error decoding key: Password was incorrect.";
					throw new CngException(280, message);
				}
			}
			else if (ByteArrayHelper.StringEquals(algorithm, CertificateEncoder.SshDssName))
			{
				try
				{
					// DSA public blobs carry p, q, g and y in that order, each as a
					// length-prefixed blob.
					key.KeyType = 2;
					key.DsaData.P = reader.ReadBlob(); // P
					key.DsaData.Q = reader.ReadBlob(); // Q
					key.DsaData.G = reader.ReadBlob(); // G
					key.DsaData.Y = reader.ReadBlob(); // Y
				}
				catch (Exception) {
					string message = "Error decoding key: Password was incorrect.";
					throw new CngException(280, message);
				}
			}
			else if (algorithm.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
			{
				// Matched by prefix, e.g. "ecdsa-sha2-nistp256"; the blob repeats the curve name
				// as its own string, and that inner name, not the suffix of the prefix, sets
				// CurveId.
				try
				{
					key.KeyType = 3;
					key.EcdsaData.CurveId = EcKeyData.GetCurveIdByName(reader.ReadStringDefault());
					key.EcdsaData.SetPublicPoint(reader.ReadBlob());
				}
				catch (Exception) {
					string message = "Error decoding key: Password was incorrect.";
					throw new CngException(280, message);
				}
			}
			else if (ByteArrayHelper.StringEquals(algorithm, CertificateEncoder.SshEd25519Name) || ByteArrayHelper.StringEquals(algorithm, CertificateEncoder.SshEd448Name))
			{
				// CurveId 3 marks Ed25519 and 4 Ed448. This branch has no try block, so a short
				// blob surfaces as whatever ReadBlob throws. PrivateKey is cleared so the object
				// holds only the public half just read.
				key.KeyType = 4;
				key.EddsaData.CurveId = ByteArrayHelper.StringEquals(algorithm, CertificateEncoder.SshEd25519Name) ? 3 : 4;
				key.EddsaData.PublicKey = reader.ReadBlob();
				key.EddsaData.PrivateKey = null;
			}
			else {
				// Any other algorithm name, including an empty one, ends here with 271.
				string message = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
				throw new CngException(271, message);
			}
		}
		
		#endregion
		
		#region DecodeOpenSshPrivateKey
		
		// Private key may be encrypted with a passphrase
		public static void DecodeOpenSshPrivateKey(KeyMaterial key, byte[] data, string passphrase)
		{
			// The whole parse runs in one try: CngExceptions pass through unchanged, while
			// cryptographic and other exceptions are wrapped as 271 with their message appended.
			try
			{
				// These defaults stay in effect when the kdf is "none": an empty salt and zero
				// rounds are still passed to DeriveBcryptKey, whose output is only used on the
				// bcrypt path.
				byte[] salt = new byte[0];
				byte[] derivedKey = new byte[32];
				byte[] iv = new byte[CertificateEncoder.AesBlockSize];
				int rounds = 0;

				ByteBuffer3 reader = new ByteBuffer3(data);

				// The magic is read as a NUL-terminated string, not a length-prefixed one, so it
				// must be read with ReadCString before any other field.
				if (!ByteArrayHelper.StringEquals(reader.ReadCString(), CertificateEncoder.OpenSshV1Magic))
					throw new CngException("Error decoding MAGIC.");
				
				// The cipher name is lowercased once here so the later "aes", "-cbc" and "-ctr"
				// tests accept names such as "AES256-CTR".
				string cipherName = reader.ReadStringDefault().ToLower(CultureInfo.InvariantCulture);	// cipher name
				string kdfName = reader.ReadStringDefault();	// key derivation function
				
				// Officially only 'none' if cipher name is 'none' but we accept variations of 'none'
				if (ByteArrayHelper.StringEquals(kdfName, "none"))
				{
					// With kdf "none" the kdf options field is an empty string; it is still read
					// so the reader stays aligned with the fields that follow.
					reader.ReadStringDefault();	// skip over 'none'
				}
				else
				{
					// Otherwise the options field wraps a salt blob and a uint32 round count; its
					// outer length is skipped and the two inner values are read directly.
					reader.ReadUInt32();	// skip over length of kdf string
					salt = reader.ReadBlob();	// raw salt
					rounds = reader.ReadUInt32();	// rounds
				}
				
				reader.ReadUInt32();	// skip over number of keys (1)
				reader.ReadUInt32();	// skip over total length of keypair block.
				
				// Derive key and IV from passphrase and salt.
				DeriveBcryptKey(passphrase, kdfName, salt, rounds, derivedKey, iv);
				
				// It's possible that key has no signature in some cases, e.g. when we use as authorized_keys file.
				// We have to determine iif the key is signed or not.
				string publicAlgorithm = reader.ReadStringDefault(); // Peek at the algorithm name
				
				// The public key section is parsed only to move the reader past it; every value is
				// discarded because the private section repeats the public fields.
				if (ByteArrayHelper.StringEquals(publicAlgorithm, SshRsaName))
				{
					reader.ReadBlob();  // public exponent
					reader.ReadBlob();  // public modulus
				}
				else if (ByteArrayHelper.StringEquals(publicAlgorithm, SshDssName))
				{
					reader.ReadBlob();  // public P
					reader.ReadBlob();  // public Q
					reader.ReadBlob();  // public G
					reader.ReadBlob();  // public Y
				}
				else if (publicAlgorithm.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
				{
					reader.ReadStringDefault();  // public algo name
					reader.ReadBlob();  // public point
				}
				else if (ByteArrayHelper.StringEquals(publicAlgorithm, CertificateEncoder.SshEd25519Name) || ByteArrayHelper.StringEquals(publicAlgorithm, CertificateEncoder.SshEd448Name))
				{
					reader.ReadBlob();  // public key
				}
				else
				{
					throw new CngException(271, "Cannot open certificate store: Unrecognized SSH private key algorithm.");
				}

				// Length of the private section. It is only used to size the bcrypt decryption;
				// for unencrypted keys the reader simply continues into the section's contents.
				int encryptedLength = reader.ReadUInt32();  // length of encrypted section
				string algorithm;				
							
				// Only kdf "bcrypt" triggers decryption; any other non-"none" kdf name skips it,
				// and the check-int test below then reads the section as stored.
				if (ByteArrayHelper.StringEquals(kdfName, "bcrypt"))
				{
					SymmetricAlgorithm cipher = null;
					
					if (!cipherName.StartsWith("aes", StringComparison.Ordinal))
						throw new CngException("Unsupported cipher name: " + cipherName);
					
					try
					{
						// A failure to create the AES instance is turned into 271 with the
						// underlying message.
						cipher = CryptoCompat.CreateSymmetricAlgorithm("aes");
					}
					catch (Exception ex)
					{
						throw new CngException(271, CngException.GetMessage(ex));
					}
					
					// IndexOf > 0 requires the mode suffix to follow the key-size part, e.g.
					// "aes128-cbc" has "-cbc" at index 6; anything other than CBC or CTR is
					// rejected.
					if (cipherName.IndexOf("-cbc", StringComparison.Ordinal) > 0)
						CryptoCompat.SetSymmetricMode(cipher, CipherMode.CBC);
					else if (cipherName.IndexOf("-ctr", StringComparison.Ordinal) > 0)
						CryptoCompat.SetSymmetricMode(cipher, (CipherMode) 6); // CTR mode has no CipherMode member
					else
						throw new CngException("Unsupported cipher name: " + cipherName);
					
					// No padding is removed: exactly encryptedLength bytes are decrypted, so that
					// length must be a whole number of AES blocks, or the transform throws and the
					// general catch reports 271.
					CryptoCompat.SetSymmetricPadding(cipher, PaddingMode.None);

					// The key and IV used here are the ones DeriveBcryptKey wrote into derivedKey
					// and iv from the passphrase, salt and rounds.
					byte[] decrypted = cipher.CreateDecryptor(derivedKey, iv).TransformFinalBlock(reader.ReadBytes(encryptedLength), 0, encryptedLength);

					// The reader is reset and pointed at the plaintext, so all later reads (check
					// ints, private fields, comment) come from the decrypted bytes starting at
					// offset 0.
					reader.Reset();
					reader.SetSegment(decrypted, 0, decrypted.Length);
				}
				
				// These are the two check ints, which must match. A wrong passphrase shows up
				// here as a mismatch.
				int checkInt1 = reader.ReadUInt32();
				// For unencrypted keys the two ints are read in place; with the wrong derived key
				// the decrypted ints differ, and the 280 raised here passes through the outer
				// catch unchanged.
				int checkInt2 = reader.ReadUInt32();  // check ints
				if (checkInt1 != checkInt2)
					throw new CngException(280, "Error decoding key: Password was incorrect.");
				
				algorithm = reader.ReadStringDefault(); // get algorithm name
				
				// RSA private fields follow in the order n, e, d, iqmp, p, q; DP and DQ are not
				// present in this layout and are left untouched.
				if (ByteArrayHelper.StringEquals(algorithm, SshRsaName))
				{
					key.KeyType = 1;
					key.RsaData.Modulus = reader.ReadBlob();
					key.RsaData.Exponent = reader.ReadBlob();
					key.RsaData.D = reader.ReadBlob();
					key.RsaData.InverseQ = reader.ReadBlob();
					key.RsaData.P = reader.ReadBlob();
					key.RsaData.Q = reader.ReadBlob();
				}
				else if (ByteArrayHelper.StringEquals(algorithm, SshDssName))
				{
					// DSA private fields follow as p, q, g, y and then the private x.
					key.KeyType = 2;
					key.DsaData.P = reader.ReadBlob();
					key.DsaData.Q = reader.ReadBlob();
					key.DsaData.G = reader.ReadBlob();
					key.DsaData.Y = reader.ReadBlob();
					key.DsaData.X = reader.ReadBlob();
				}
				else if (algorithm.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
				{
					// The curve name, public point and private scalar follow; the scalar is
					// decoded using the curve's field size, so CurveId must be set before it is
					// read.
					key.KeyType = 3;
					key.EcdsaData.CurveId = EcKeyData.GetCurveIdByName(reader.ReadStringDefault());
					key.EcdsaData.SetPublicPoint(reader.ReadBlob());
					key.EcdsaData.D = EcPointUtil.DecodePrivateScalar(reader.ReadBlob(), key.EcdsaData.GetFieldSize());
				}
				else if (ByteArrayHelper.StringEquals(algorithm, SshEd25519Name))
				{
					// The second blob holds the private part followed by the public part, so only
					// its first half is kept, e.g. a 64-byte blob yields a 32-byte private key.
					// The comment is stored under "comment" in Properties, where ExportKey's
					// OpenSSH branch reads it back.
					byte[] publicKey = reader.ReadBlob(); // raw public key
					byte[] combined = reader.ReadBlob(); // combined public + private key
					string comment = reader.ReadStringDefault(); // comment
					byte[] privateKey = new byte[combined.Length / 2];
					
					Asn1Io.ArrayHelper.CopyArray(combined, 0, privateKey, 0, privateKey.Length);
					
					key.KeyType = 4;
					key.EddsaData.CurveId = 3;
					key.EddsaData.PrivateKey = privateKey;
					key.EddsaData.PublicKey = publicKey;

					PlatformUtil.SyncedSet(key.Properties, "comment", comment);
				}
				else if (ByteArrayHelper.StringEquals(algorithm, SshEd448Name))
				{
					// The same halving applies to Ed448, e.g. a 114-byte combined blob yields 57
					// private bytes; CurveId 4 marks Ed448.
					byte[] publicKey = reader.ReadBlob(); // raw public key
					byte[] combined = reader.ReadBlob(); // combined public + private key
					string comment = reader.ReadStringDefault(); // comment
					byte[] privateKey = new byte[combined.Length / 2];
					
					Asn1Io.ArrayHelper.CopyArray(combined, 0, privateKey, 0, privateKey.Length);
					
					key.KeyType = 4;
					key.EddsaData.CurveId = 4;
					key.EddsaData.PrivateKey = privateKey;
					key.EddsaData.PublicKey = publicKey;

					PlatformUtil.SyncedSet(key.Properties, "comment", comment);
				}
				else
				{
					// Only the Ed25519 and Ed448 branches consume the trailing comment; other
					// algorithms stop after their key fields.
					throw new CngException(271, "Cannot open certificate store: Unrecognized SSH private key algorithm.");
				}
			}
			catch (CngException ex)
			{
				// Rethrowing CngException here keeps codes such as 280 from the check-int test
				// instead of letting the general catch below replace them with 271.
				throw ex;
			}
			catch (CryptographicException ex)
			{
				// CryptographicException typically comes from the AES transform, e.g. a section
				// length that is not a multiple of the block size.
				throw new CngException(271, "Failed to decode OpenSSH private key: " + CngException.GetMessage(ex));
			}
			catch (Exception ex)
			{
				throw new CngException(271, "Failed to decode OpenSSH private key: " + CngException.GetMessage(ex));
			}
		}
		
		#endregion
		
		#region ParsePublicKeyPem
		/// <summary>
		/// Decodes a PEM public key into key: the header text chooses the type or marks a
		/// SubjectPublicKeyInfo wrapper, and the DER is then walked by type. Every failure after
		/// the header stage is reported as 280 with the inner message.
		/// </summary>
		public static void ParsePublicKeyPem(KeyMaterial key, string text)
		{
			byte[] der = null;
			bool isPkcs8 = false;
			string error;

			// The specific headers must be tested before the generic "PUBLIC KEY", since every one
			// of them also contains that text; "-----BEGIN PUBLIC KEY-----" reaches only the
			// fourth branch.
			if (text.Contains("RSA PUBLIC")) {
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "RSA PUBLIC KEY");
				key.KeyType = 1;
			}
			else if (text.Contains("DSA PUBLIC")) {
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "DSA PUBLIC KEY");
				key.KeyType = 2;
			}
			else if (text.Contains("EC PUBLIC")) {
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "EC PUBLIC KEY");
				key.KeyType = 3;
			}
			else if (text.Contains("PUBLIC KEY")) {
				// The generic header means a SubjectPublicKeyInfo: an AlgorithmIdentifier SEQUENCE
				// followed by a BIT STRING, whose algorithm OID decides the key type.
				isPkcs8 = true;
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "PUBLIC KEY");
				
				string oid = ReadPublicKeyOid(der);
				
				// These are the standard rsaEncryption, id-dsa and id-ecPublicKey OIDs.
				if (oid.Equals("1.2.840.113549.1.1.1")) {
					key.KeyType = 1;
				}
				else if (oid.Equals("1.2.840.10040.4.1")) {
					key.KeyType = 2;
				}
				else if (oid.Equals("1.2.840.10045.2.1")) {
					key.KeyType = 3;
				}
				else if (oid.Equals("1.3.101.112") ||
						 oid.Equals("1.3.101.113") ||
						 oid.Equals("1.3.101.110") ||
						 oid.Equals("1.3.101.111")) {
					// The 1.3.101.x arcs cover Ed25519, Ed448, X25519 and X448, and all four are
					// stored as KeyType 4.
					key.KeyType = 4;
				}
				else {
					string message = "Unknown algorithm OID: " + oid;
					throw new CngException(271, message);
				}
			}
			else {
				// Text with none of these headers is rejected before any DER work.
				throw new CngException(271, "Unknown key format.");
			}

			// Errors from the DER walk are collected into this string; an empty string after the
			// try means success.
			error = "";
			
			try
			{
				AsnBuffer asn = new AsnBuffer(der);
				asn.ParseAll();	// SEQUENCE
				
				if (key.KeyType == 1) {
					if (isPkcs8)
					{
						// The OID is checked again on the DER, then the BIT STRING (child 1) is
						// parsed as an inner SEQUENCE holding the modulus and then the exponent.
						if (!"1.2.840.113549.1.1.1".Equals(ReadPublicKeyOid(der))) throw new Exception("Invalid PKCS8 RSA key data.");
						asn = new AsnBuffer(asn.GetChild(1).ReadBitString());
						asn.ParseAll();
						key.RsaData.Modulus = asn.GetChild(0).ReadBytes();
						key.RsaData.Exponent = asn.GetChild(1).ReadBytes();
					}
					else
					{
						// A PKCS#1 RSAPublicKey is itself the SEQUENCE of modulus and exponent, so
						// no unwrapping is needed.
						key.RsaData.Modulus = asn.GetChild(0).ReadBytes();
						key.RsaData.Exponent = asn.GetChild(1).ReadBytes();
					}
				}
				else if (key.KeyType == 2) {
					if (isPkcs8)
					{
						if (!"1.2.840.10040.4.1".Equals(ReadPublicKeyOid(der))) throw new Exception("Invalid PKCS8 DSA key data");
						// For DSA the p, q and g parameters sit in the AlgorithmIdentifier's
						// parameter SEQUENCE, while the BIT STRING holds a single INTEGER y, read
						// from the parsed buffer itself.
						key.DsaData.P = asn.GetChild(0).GetChild(1).GetChild(0).ReadBytes();
						key.DsaData.Q = asn.GetChild(0).GetChild(1).GetChild(1).ReadBytes();
						key.DsaData.G = asn.GetChild(0).GetChild(1).GetChild(2).ReadBytes();
						asn = new AsnBuffer(asn.GetChild(1).ReadBitString());
						asn.ParseAll();
						key.DsaData.Y = asn.ReadBytes();
					}
					else
					{
						// A traditional DSA public key is a flat SEQUENCE of p, q, g and y.
						key.DsaData.P = asn.GetChild(0).ReadBytes();
						key.DsaData.Q = asn.GetChild(1).ReadBytes();
						key.DsaData.G = asn.GetChild(2).ReadBytes();
						key.DsaData.Y = asn.GetChild(3).ReadBytes();
					}
				}
				else if (key.KeyType == 3) {
					// decode pubkey

					if (!"1.2.840.10045.2.1".Equals(ReadPublicKeyOid(der))) throw new Exception("Invalid PKCS8 ECC key data");
					// EC keys are always read as SubjectPublicKeyInfo, even under an "EC PUBLIC
					// KEY" header. A parameter tag of 48 (SEQUENCE) means explicit domain
					// parameters, mapped to a CurveId; otherwise the parameter is a named-curve
					// OID.
					if (asn.GetChild(0).GetChild(1).GetCurrentTag() == 48)
					{
						EcDomainParameters domain = ParseEcdsaKey(asn.GetChild(0).GetChild(1).ReadBytes());
						key.EcdsaData.CurveId = EcKeyData.GetCurveIdOf(domain);
					}
					else
					{
						key.EcdsaData.SetCurveOid(asn.GetChild(0).GetChild(1).ReadObjectIdString());
					}
					
					// The BIT STRING content is the encoded public point.
					key.EcdsaData.SetPublicPoint(asn.GetChild(1).ReadBitString());
				}
				else if (key.KeyType == 4) {
					// decode pubkey
					
					key.EddsaData.SetCurveOid(asn.GetChild(0).GetChild(0).ReadObjectIdString());
					// The EdDSA AlgorithmIdentifier holds only the curve OID, and the BIT STRING
					// holds the raw public key bytes.
					key.EddsaData.PublicKey = asn.GetChild(1).ReadBitString();
				}
				else {
					throw new CngException(280, "Unknown key type.");
				}
			}
			catch (Exception ex)
			{
				// Any exception, including a CngException with code 271, is reduced to its message
				// and rethrown below as 280.
				error = CngException.GetMessage(ex);
			}

			if (!ByteArrayHelper.IsNullOrEmpty(error))
				throw new CngException(280, "Error decoding key: " + error);
		}

		#endregion

		#region ParsePrivateKeyPem
		/// <summary>
		/// Decodes a PEM private key using the same header-then-OID dispatch as ParsePublicKeyPem,
		/// then hands the DER and the PKCS#8 flag to ParsePrivateKeyDer.
		/// </summary>
		public static void ParsePrivateKeyPem(KeyMaterial key, string text)
		{
			byte[] der = null;
			bool isPkcs8 = false;

			// Specific headers are tested before the generic "PRIVATE KEY", since each of them
			// also contains that text.
			if (text.Contains("RSA PRIVATE")) {
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "RSA PRIVATE KEY");
				key.KeyType = 1;
			}
			else if (text.Contains("DSA PRIVATE")) {
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "DSA PRIVATE KEY");
				key.KeyType = 2;
			}
			else if (text.Contains("EC PRIVATE"))  {
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "EC PRIVATE KEY");
				key.KeyType = 3;
			}
			else if (text.Contains("PRIVATE KEY")) {
				isPkcs8 = true;
				der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(text), "PRIVATE KEY");
				
				// For a generic header the type comes from the PrivateKeyInfo algorithm OID, with
				// the same OID-to-type mapping as for public keys.
				string oid = ReadPrivateKeyOid(der);
				
				if (oid.Equals("1.2.840.113549.1.1.1")) {
					key.KeyType = 1;
				}
				else if (oid.Equals("1.2.840.10040.4.1")) {
					key.KeyType = 2;
				}
				else if (oid.Equals("1.2.840.10045.2.1")) {
					key.KeyType = 3;
				}
				else if (oid.Equals("1.3.101.112") ||
				         oid.Equals("1.3.101.113") ||
					     oid.Equals("1.3.101.110") ||
					     oid.Equals("1.3.101.111"))
				{
					key.KeyType = 4;
				}
				else {
					string message = "Unknown algorithm OID: " + oid;
					throw new CngException(271, message);
				}
			}
			else {
				throw new CngException(271, "Unknown key format.");
			}

			// ParsePrivateKeyDer relies on KeyType already being set here.
			ParsePrivateKeyDer(key, der, isPkcs8);
		}
		
		#endregion
		
		#region LoadKeyBlob
		
		/// <summary> Decodes a PKCS#1 PEM or PKCS#8 PEM private key file. </summary>
		/// <param name="key">KeyMaterial to receive decoded cert.</param>
		/// <param name="keyType">The type of the PEM private key file. 1 is RSA, 2 is DSA, 3 is ECC</param>
		/// <param name="data">The key data.</param>
		public static void LoadKeyBlob(KeyMaterial key, int keyType, byte[] data)
		{
			// The caller's keyType is used as given; only the PKCS#8 flag is worked out from the
			// data.
			key.KeyType = keyType;
			// The data counts as PKCS#8 whenever a private key OID can be read from it, i.e.
			// ReadPrivateKeyOid returns a non-empty string.
			ParsePrivateKeyDer(key, data, ReadPrivateKeyOid(data) != "");
		}
		/// <summary>
		/// Walks private key DER according to key.KeyType, handling both PKCS#8 PrivateKeyInfo and
		/// the traditional per-algorithm layouts. Every failure, including an unknown type, is
		/// rethrown as 280 with the underlying message.
		/// </summary>
		private static void ParsePrivateKeyDer(KeyMaterial key, byte[] data, bool isPkcs8)
		{
			string error = "";
			
			try
			{
				AsnBuffer asn = new AsnBuffer(data);
				asn.ParseAll();	// SEQUENCE 
				
				if (key.KeyType == 1)	// RSA 
				{
					if (isPkcs8)
					{
						// PrivateKeyInfo is version, AlgorithmIdentifier and an OCTET STRING
						// (child 2) that holds the RSAPrivateKey; the first child of that inner
						// sequence is its own version, so the fields start at index 1.
						if (!"1.2.840.113549.1.1.1".Equals(ReadPrivateKeyOid(data))) throw new Exception("Invalid PKCS8 RSA key data");
						asn = new AsnBuffer(asn.GetChild(2).ReadBytes());
						asn.ParseAll();
						key.RsaData.Modulus = asn.GetChild(1).ReadBytes();
						key.RsaData.Exponent = asn.GetChild(2).ReadBytes();
						key.RsaData.D = asn.GetChild(3).ReadBytes();
						key.RsaData.P = asn.GetChild(4).ReadBytes();
						key.RsaData.Q = asn.GetChild(5).ReadBytes();
						key.RsaData.DP = asn.GetChild(6).ReadBytes();
						key.RsaData.DQ = asn.GetChild(7).ReadBytes();
						key.RsaData.InverseQ = asn.GetChild(8).ReadBytes();
					}
					else
					{
						// A traditional RSA key is the RSAPrivateKey SEQUENCE itself, so the same
						// indices 1 to 8 apply without unwrapping.
						key.RsaData.Modulus = asn.GetChild(1).ReadBytes();
						key.RsaData.Exponent = asn.GetChild(2).ReadBytes();
						key.RsaData.D = asn.GetChild(3).ReadBytes();
						key.RsaData.P = asn.GetChild(4).ReadBytes();
						key.RsaData.Q = asn.GetChild(5).ReadBytes();
						key.RsaData.DP = asn.GetChild(6).ReadBytes();
						key.RsaData.DQ = asn.GetChild(7).ReadBytes();
						key.RsaData.InverseQ = asn.GetChild(8).ReadBytes();
					}
				}
				else if (key.KeyType == 2)	// DSA
				{
					if (isPkcs8)
					{
						if (!"1.2.840.10040.4.1".Equals(ReadPrivateKeyOid(data))) throw new Exception("Invalid PKCS8 DSA key data");
						// In PKCS#8 DSA the domain parameters sit in the AlgorithmIdentifier, and
						// the OCTET STRING holds only the INTEGER x; Y is not set on this path.
						key.DsaData.P = asn.GetChild(1).GetChild(1).GetChild(0).ReadBytes();
						key.DsaData.Q = asn.GetChild(1).GetChild(1).GetChild(1).ReadBytes();
						key.DsaData.G = asn.GetChild(1).GetChild(1).GetChild(2).ReadBytes();
						asn = new AsnBuffer(asn.GetChild(2).ReadBytes());
						asn.ParseAll();
						key.DsaData.X = asn.ReadBytes();
					}
					else
					{
						// A traditional DSA key is version, p, q, g, y and x.
						key.DsaData.P = asn.GetChild(1).ReadBytes();
						key.DsaData.Q = asn.GetChild(2).ReadBytes();
						key.DsaData.G = asn.GetChild(3).ReadBytes();
						key.DsaData.Y = asn.GetChild(4).ReadBytes();
						key.DsaData.X = asn.GetChild(5).ReadBytes();
					}
				}
				else if (key.KeyType == 3)	// ECC
				{
					if (isPkcs8)
					{
						if (!"1.2.840.10045.2.1".Equals(ReadPrivateKeyOid(data))) throw new Exception("Invalid PKCS8 ECC key data");
						
						// Tag 48 marks explicit domain parameters, which are mapped to a CurveId;
						// otherwise the parameter is a named-curve OID.
						if (asn.GetChild(1).GetChild(1).GetCurrentTag() == 48 /*SEQ*/)
						{
							EcDomainParameters domain = ParseEcdsaKey(asn.GetChild(1).GetChild(1).ReadBytes()); 
							key.EcdsaData.CurveId = EcKeyData.GetCurveIdOf(domain);
						}
						else
						{
							key.EcdsaData.SetCurveOid(asn.GetChild(1).GetChild(1).ReadObjectIdString());
						}

						// The OCTET STRING holds an ECPrivateKey, so from here both the PKCS#8 and
						// traditional paths read the same inner structure.
						asn = asn.GetChild(2).ReadSubBuffer();
						asn.ParseAll();
					}
										
					// add the privkey
					key.EcdsaData.D = asn.GetChild(1).ReadBytes();
					
					// The optional curve parameters and public point of an ECPrivateKey are found
					// below; either may be missing, in which case that part of EcdsaData is left
					// unchanged.
					AsnBuffer curveNode = null;
					AsnBuffer pointNode = null;
					
					// check to see if context tags are available
					if (asn.GetChildCount() == 4) // curve parameters and public key both present
					{
						// Four children are version, private key, [0] parameters and [1] public
						// key; each explicit tag wraps a single child, hence GetChild(0).
						curveNode = asn.GetChild(2).GetChild(0);
						pointNode = asn.GetChild(3).GetChild(0);
					}
					else if (asn.GetChildCount() == 3) // only one of them present
					{
						// With only three children, the third tag tells which field is present:
						// the constructed bit 0x20 with low nibble 0 marks [0] parameters, and low
						// nibble 1 marks [1] public key. For example 0xA0 sets curveNode and 0xA1
						// sets pointNode.
						if ((asn.GetChild(2).GetCurrentTag() & 0x20) == 0x20 && ((asn.GetChild(2).GetCurrentTag() & CertificateEncoder.LowNibbleMask) == 0))
						{
							curveNode = asn.GetChild(2).GetChild(0);
						}

						if ((asn.GetChild(2).GetCurrentTag() & 0x20) == 0x20 && ((asn.GetChild(2).GetCurrentTag() & CertificateEncoder.LowNibbleMask) == 1))
						{
							pointNode = asn.GetChild(2).GetChild(0);
						}
					}
					
					// add curve
					if (curveNode != null)
					{
						// The tag test separates explicit curve parameters, which are parsed and
						// mapped to a CurveId, from a named-curve OID.
						if ((curveNode.GetCurrentTag() & CertificateEncoder.AesBlockSize) == CertificateEncoder.AesBlockSize) // explicit curve parameters
						{
							EcDomainParameters domain = ParseEcdsaKey(curveNode.ReadBytes());
							key.EcdsaData.CurveId = EcKeyData.GetCurveIdOf(domain);
						}
						else
						{
							key.EcdsaData.SetCurveOid(curveNode.ReadObjectIdString());
						}
					}
					
					// add public point
					if (pointNode != null)
						key.EcdsaData.SetPublicPoint(pointNode.ReadBitString());
				}
				else if (key.KeyType == 4)	// Ed25519 / Ed448
				{
					// The curve OID comes from the AlgorithmIdentifier (child 1), which has no
					// parameters.
					key.EddsaData.SetCurveOid(asn.GetChild(1).GetChild(0).ReadObjectIdString());
					
					// The privateKey OCTET STRING wraps another OCTET STRING, so it is parsed once
					// more to reach the raw private key bytes.
					AsnBuffer privateNode = new AsnBuffer(asn.GetChild(2).ReadBytes());
					
					privateNode.ParseChildren();
					key.EddsaData.PrivateKey = privateNode.ReadBytes();
					
					// Optional fields after index 2 are scanned: a primitive tag with bits 0x81
					// set is the [1] public key, while the constructed [0] attributes are skipped.
					// If more than one child matches, the last one wins.
					for (int i = 3; asn.GetChildCount() > i; i++)
					{
						if ((asn.GetChild(i).GetCurrentTag() & 0x20) != 0x20 && (asn.GetChild(i).GetCurrentTag() & 0x81) == 0x81)
						{
							key.EddsaData.PublicKey = asn.GetChild(i).ReadBytes();
						}
					}
					
					// FinalizeKey runs after the private key, and the public key if one was
					// present, have been stored.
					key.EddsaData.FinalizeKey();
				}
				else {
					throw new CngException(280, "Unknown key type.");
				}
			}
			catch (Exception ex)
			{
				error = CngException.GetMessage(ex);
			}

			if (!ByteArrayHelper.IsNullOrEmpty(error)) throw new CngException(280, "Error decoding key: " + error);
		}
		
		#endregion
		
		#region LoadPemKey
		
		/// <summary> Decodes a PEM key string. </summary>
		/// <param name="key">KeyMaterial to receive the decoded key data.</param>
		/// <param name="text">PEM key data.</param>
		public static void LoadPemKey(KeyMaterial key, string text)
		{
			// Text containing "PRIVATE KEY" goes through ImportPemKey, and anything else through
			// ImportKeyBlob; the resulting blob is then copied into key by the ImportKeyBlob
			// overload.
			AsymmetricKeyData blob = null;

			if(text.Contains("PRIVATE KEY"))
			{
				blob = ImportPemKey(text);
			}
			else
			{
				blob = ImportKeyBlob(text);
			}
			
			ImportKeyBlob(key, blob);
		}
		
		#endregion
		
		#region LoadAnyKey
		/// <summary> Decodes a public/private key file. </summary>
		/// <param name="key">KeyMaterial to receive decoded key.</param>
		/// <param name="text">Public/private key file string.</param>
		public static void LoadAnyKey(KeyMaterial key, string text)
		{
			// Only these four traditional headers are routed through LoadPemKey; all other text,
			// including generic "PUBLIC KEY"/"PRIVATE KEY" PEM and SSH formats, goes to
			// ImportKeyText.
			if (text.Contains("BEGIN RSA PRIVATE KEY") ||
				text.Contains("BEGIN RSA PUBLIC KEY") ||
				text.Contains("BEGIN DSA PRIVATE KEY") ||
				text.Contains("BEGIN EC PRIVATE KEY"))
			{
				LoadPemKey(key, text);
				return;
			}
			
			ImportKeyText(key, text);
		}
		
		#endregion
		
		#region FromPuttyBlob
		/// <summary> Decodes a private key in binary private key blob format. </summary>
		/// <param name="data">Private key blob data.</param>
		/// <returns>The decoded key.</returns>
		public static KeyMaterial FromPuttyBlob(byte[] data)
		{
			// Reads a blob whose numeric fields are stored least significant byte first, which is
			// why each component is reversed after it is sliced out.
			KeyMaterial key = new KeyMaterial();
			// The four-character magic at offset 8 selects the layout; any other magic ends in the
			// 280 error at the end.
			string magic = ByteArrayHelper.GetString(data, 8, 4);
			int bitLength = BitConverter.ToInt32(data, BitLengthOffset);
			int byteLength = bitLength / 8;
			string message;
			
			if (magic == "RSA2")
			{
				key.KeyType = 1;

				// Components are sized from the bit length, e.g. 2048 bits gives byteLength 256
				// and half 128. The modulus takes 256 bytes after the base offset, followed by P,
				// Q, DP and DQ at 128 bytes each.
				int half = byteLength / 2;
				key.RsaData.Exponent = ByteArrayHelper.SubArray(data, CertificateEncoder.AesBlockSize, 4);
				key.RsaData.Modulus = ByteArrayHelper.SubArray(data, CertificateEncoder.CurveBrainpoolP224T1, half * 2);
				key.RsaData.P = ByteArrayHelper.SubArray(data, CertificateEncoder.CurveBrainpoolP224T1 + half * 2, half);
				key.RsaData.Q = ByteArrayHelper.SubArray(data, CertificateEncoder.CurveBrainpoolP224T1 + half * 3, half);
				key.RsaData.DP = ByteArrayHelper.SubArray(data, CertificateEncoder.CurveBrainpoolP224T1 + half * 4, half);
				key.RsaData.DQ = ByteArrayHelper.SubArray(data, CertificateEncoder.CurveBrainpoolP224T1 + half * 5, half);
				// The stored coefficient at offset half*6 is skipped, and D is read from half*7
				// with the full modulus length; e.g. at 2048 bits D spans 896 to 1152 past the
				// base offset.
				key.RsaData.D = ByteArrayHelper.SubArray(data, CertificateEncoder.CurveBrainpoolP224T1 + half * 7, half * 2);

				// Reversing puts each component back into the byte order that BigNumber and the
				// other key fields use.
				Array.Reverse(key.RsaData.Exponent);
				Array.Reverse(key.RsaData.Modulus);
				Array.Reverse(key.RsaData.P);
				Array.Reverse(key.RsaData.Q);
				Array.Reverse(key.RsaData.DP);
				Array.Reverse(key.RsaData.DQ);
				Array.Reverse(key.RsaData.D);

				// InverseQ is recomputed as q^-1 mod p from the reversed P and Q rather than read
				// from the blob.
				BigNumber q = new BigNumber(1, key.RsaData.Q);
				BigNumber p = new BigNumber(1, key.RsaData.P);
				key.RsaData.InverseQ = q.ModInverse(p).ToByteArrayUnsigned();

				return key;
			}
			
			if (magic == "DSS2")
			{
				key.KeyType = 2;

				// P and G are byteLength long, while Q and X use the fixed length
				// CurveBrainpoolP224T1, whatever bitLength is.
				key.DsaData.P = ByteArrayHelper.SubArray(data, CertificateEncoder.AesBlockSize, bitLength / 8);
				key.DsaData.Q = ByteArrayHelper.SubArray(data, CertificateEncoder.AesBlockSize + byteLength, CertificateEncoder.CurveBrainpoolP224T1);
				key.DsaData.G = ByteArrayHelper.SubArray(data, 36 + byteLength, byteLength);
				key.DsaData.X = ByteArrayHelper.SubArray(data, 36 + byteLength * 2, CertificateEncoder.CurveBrainpoolP224T1);

				Array.Reverse(key.DsaData.P);
				Array.Reverse(key.DsaData.Q);
				Array.Reverse(key.DsaData.G);
				Array.Reverse(key.DsaData.X);

				BigNumber g = new BigNumber(1, key.DsaData.G);
				BigNumber p = new BigNumber(1, key.DsaData.P);
				BigNumber x = new BigNumber(1, key.DsaData.X);
				// Y is not read; it is derived as g^x mod p from the decoded parameters.
				key.DsaData.Y = g.ModPow(x, p).ToByteArrayUnsigned();
				
				return key;
			}
			
			message = "The certificate could not be decoded: corrupt key blob.";
			throw new CngException(280, message);
		}
		#endregion
		
		#region ToPuttyBlob

		/// <summary> Exports public/private keys in a binary private key blob format. </summary>
		/// <param name="key">KeyMaterial which has the key to export.</param>
		/// <returns></returns>
		public static byte[] ToPuttyBlob(KeyMaterial key)
		{
			// Writes RSA or DSA private parameters in the reversed-byte blob layout that
			// FromPuttyBlob reads for RSA; the private key must be exportable from key.
			ByteBuffer buffer = new ByteBuffer();
			
			if (key.IsRsa())
			{
				RSAParameters rsa = key.ExportRsaPrivateParameters();
				// Parameters are normalized before any lengths are taken, since every field width
				// below is derived from the modulus length.
				CryptoCompat.NormalizeRsaParameters(ref rsa);

				// The modulus bit count plus 8 is rounded down to a multiple of 512, e.g. 256
				// bytes gives (2048+8)/512*512 = 2048, and a 257-byte modulus with a leading zero
				// also gives 2048.
				int bitLength = ((rsa.Modulus.Length * 8) + 8) / 512 * 512;
				BigNumber p = new BigNumber(1, rsa.P);
				BigNumber inverseQ = new BigNumber(1, rsa.InverseQ);
				// The coefficient is written as InverseQ reduced mod p.
				BigNumber coefficient = inverseQ.Mod(p);

				buffer.Append(new byte[] {7, 2, 0, 0, 0, 0xa4, 0, 0});
				buffer.AppendText("RSA2");
				buffer.Append(ByteArrayHelper.IntToBytes(bitLength, 4));
				
				int exponent = ByteArrayHelper.BytesToInt(rsa.Exponent, 0, 4); // we'll use computer floor
				
				buffer.Append(ByteArrayHelper.IntToBytes(exponent, 4));

				// The modulus and D take bitLength/8 bytes and the CRT parts bitLength/16, e.g.
				// 256 and 128 bytes for a 2048-bit key.
				WritePaddedComponent(buffer, rsa.Modulus, bitLength / 8);
				WritePaddedComponent(buffer, rsa.P, bitLength / 16);
				WritePaddedComponent(buffer, rsa.Q, bitLength / 16);
				WritePaddedComponent(buffer, rsa.DP, bitLength / 16);
				WritePaddedComponent(buffer, rsa.DQ, bitLength / 16);

				byte[] coefficientBytes = CryptoCompat.ToMinimalBytes(coefficient);
				WritePaddedComponent(buffer, coefficientBytes, bitLength / 16);
				WritePaddedComponent(buffer, rsa.D, bitLength / 8);

				return buffer.ToArray();
			}
			
			if (key.IsDsa())
			{
				DSAParameters dsa = key.ExportDsaPrivateParameters();
				CryptoCompat.NormalizeDsaParameters(ref dsa);
				
				// Leading zero bytes are stripped so the lengths written in the header are the
				// true byte lengths.
				byte[] p = CryptoCompat.StripLeadingZero(dsa.P);
				byte[] q = CryptoCompat.StripLeadingZero(dsa.Q);
				byte[] g = CryptoCompat.StripLeadingZero(dsa.G);
				byte[] y = CryptoCompat.StripLeadingZero(dsa.Y);
				byte[] x = CryptoCompat.StripLeadingZero(dsa.X);
				
				// G and Y are padded to a 64-bit-aligned width, e.g. a 128-byte p gives
				// (1024+8)/64*64 = 1024 bits, i.e. 128 bytes.
				int paddedBits = ((p.Length * 8) + 8) / 64 * 64;

				buffer.Append(new byte[] {7, 3, 0, 0, 0, 0x22, 0, 0});
				buffer.AppendText("DSS4");
				buffer.Append(ByteArrayHelper.IntToBytes(p.Length * 8, 4));
				buffer.Append(ByteArrayHelper.IntToBytes(q.Length * 8, 4));
				buffer.Append(new byte[4]);
				
				buffer.Append(ByteArrayHelper.IntToBytes(x.Length * 8, 4));
				buffer.Append(new byte[] {CertificateEncoder.ByteMask, CertificateEncoder.ByteMask, CertificateEncoder.ByteMask, CertificateEncoder.ByteMask});
				buffer.Append(new byte[CertificateEncoder.CurveBrainpoolP224T1]);

				// P, Q and X are written at their own lengths, so only G and Y receive zero
				// padding.
				WritePaddedComponent(buffer, p, p.Length);
				WritePaddedComponent(buffer, q, q.Length);
				WritePaddedComponent(buffer, g, paddedBits / 8);
				WritePaddedComponent(buffer, y, paddedBits / 8);
				WritePaddedComponent(buffer, x, x.Length);

				return buffer.ToArray();
			}
			
			// A key that is neither RSA nor DSA yields the empty array rather than an exception.
			return ConfigurableProvider.EmptyBytes;
		}

		/// <summary>
		/// Appends data reversed and zero-padded to length bytes, e.g. 126 bytes into a 128-byte
		/// slot gives the reversed bytes followed by two zeros. Data longer than length is cut to
		/// its first length bytes after reversal, i.e. the high-order end of the original is
		/// dropped.
		/// </summary>
		private static void WritePaddedComponent(ByteBuffer buffer, byte[] data, int length)
		{
			int padding = 0;

			if (data.Length < length)
			{
				padding = length - data.Length;
				length -= padding;
			}

			// The caller's array is reversed in place, so it is left in reversed order after the
			// call.
			Array.Reverse(data);

			buffer.AppendRange(data, 0, length);

			for (int i = 0; i < padding; i++)
			{
				buffer.AppendByte(0);
			}
		}
		#endregion

		#region ConvertPemToPkcs1
		/// <summary>
		/// Parses any text ImportKeyText accepts and re-exports the key in PKCS1 form.
		/// </summary>
		public static string ConvertPemToPkcs1(string text)
		{
			KeyMaterial key = new KeyMaterial();
			ImportKeyText(key, text);
			
			return ExportKeyInFormat(key, "PKCS1");
		}
		#endregion
		
		#region ConvertToPpkText
		/// <summary>
		/// Parses the key text and returns the PPK export as a string, encrypted with passphrase
		/// and labelled with comment.
		/// </summary>
		public static string ConvertToPpkText(string text, string passphrase, string comment)
		{
			KeyMaterial key = new KeyMaterial();
			ImportKeyText(key, text);
			
			byte[] ppk = ExportPuttyKey(key, passphrase, comment);
			// ExportPuttyKey returns bytes, which are turned back into text here.
			return ByteArrayHelper.BytesToString(ppk);
		}
		#endregion
		
		#region ExportKey
		/// <summary>
		/// This method allows one to save an X509 certificate to an arbitrary certificate format.
		/// </summary>
		/// <param name="store">The store to save as the specified format.</param>
        /// <param name="format">The specified format</param>
        /// <param name="includePrivateKey">True to export the private key.</param>
        /// <param name="passphrase">The private key passphrase.</param>
        /// <param name="options">Parameters for the SSH2 PuTTY formats.</param>
        /// <returns>The algorithm-specific private key.</returns>
		[SuppressMessage("Performance", "CA1507:Use nameof to express symbol names", Justification = "<Pending>")]
		public static byte[] ExportKey(Pkcs12Store store, string format, bool includePrivateKey, string passphrase, Hashtable options)
		{
			// A store with no content cannot be exported at all, and a private key held as a
			// secret entry cannot be exported in any format.
			if (store.IsEmpty()) throw new CngException(288, "A valid certificate must be loaded before exporting.");
			if (includePrivateKey && store.HasSecretEntry()) throw new CngException(288, "Cannot export PKCS#11 certificate's private key");
			// A missing "Comment" option becomes an empty string, which is used by the SSH public
			// key, SSH2 private key and PPK exports.
			string comment = PlatformUtil.SyncedGet(options, "Comment") == null ? "" : (string)PlatformUtil.SyncedGet(options, "Comment");

			// Format names are compared whole, except the OpenSSH and SSH2 forms, which match by
			// lowercase prefix and accept a "|N" suffix for line length (e.g. "OpenSSH|64"), with
			// 72 as the default. The JWK branch replaces the active key's Properties with the
			// "CertAttrs" option before exporting.
			if (ByteArrayHelper.StringEquals(format, "Auto"))
			{
				// Auto takes the first case that applies: an empty array when a certificate bag is
				// present and a private key is requested, then the certificate as PEM, then the
				// active key as PKCS8, encrypted with passphrase if a private key is requested.
				if (store.HasCertificateBag() && includePrivateKey) return ConfigurableProvider.EmptyBytes;
				else if (store.GetCurrentCertificateData().Length != 0) return ByteArrayHelper.EncodePem(store.GetCurrentCertificateData(), "CERTIFICATE");
                else if (store.HasPrivateKeyEntry()) {if (includePrivateKey) { if (!store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to PKCS8 private key format."); return ByteArrayHelper.ToBytes(ExportEncryptedPkcs8(store.GetActiveKey(), passphrase)); } else return ByteArrayHelper.ToBytes(ExportPkcs8(store.GetActiveKey()));}
			}
			else if (ByteArrayHelper.StringEquals(format, "PFX") || ByteArrayHelper.StringEquals(format, "PKCS12"))
			{
				// A key-only store is wrapped in a self-signed certificate whose subject comes
				// from the "FakeCertSubject" option; the key is included in the PKCS#12 only if it
				// has key data.
				if (store.HasCertificateBag()) return ConfigurableProvider.EmptyBytes;
                else if (store.HasPrivateKeyEntry()) {SignerInfo2 signer = CreateSelfSignedCertificate(store.GetActiveKey(), (string)PlatformUtil.SyncedGet(options, "FakeCertSubject")); if (!store.GetActiveKey().HasKeyData()) return ExportPkcs12(signer, passphrase, null, null); else return ExportPkcs12(signer, passphrase, store.GetActiveKey(), null);}
                else if (store.HasPlainCertificateEntry()) return ExportPkcs12(store.GetCurrentCertificate().Content.SignerInfo, passphrase, null, null);
			}
			else if (ByteArrayHelper.StringEquals(format, "P7B")) {if (store.HasShroudedKeyEntry()) return store.GetRawData(); else if(store.HasPrivateKeyEntry()) throw new CngException(288, "Cannot export key to P7B format."); else {ContentInfoBody content = Pkcs7Certificates.CreateEmptyMessage(); Pkcs7Certificates.AddCertificate(content, store.GetCurrentCertificateData()); return content.GetBytes(); }}
			else if (ByteArrayHelper.StringEquals(format, "X509")) {if(store.HasPrivateKeyEntry()) throw new CngException(288, "Cannot export key to X509 format."); else return ByteArrayHelper.EncodePem(store.GetCurrentCertificateData(), "CERTIFICATE");}
			else if (ByteArrayHelper.StringEquals(format, "XML")) {if(!includePrivateKey && store.GetCurrentCertificateData().Length != 0) return ByteArrayHelper.ToBytes("<X509Data><X509Certificate>" + ByteArrayHelper.BytesToString(ByteArrayHelper.Base64Encode(store.GetCurrentCertificateData())) + "</X509Certificate></X509Data>"); else if (store.GetActiveKey() != null) {if (includePrivateKey && !store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to XML private key format."); if (store.HasRsaKey()) {if(!includePrivateKey) return ByteArrayHelper.ToBytes(RsaToXml(store.ExportRsaPublicParameters(), false)); else return ByteArrayHelper.ToBytes(RsaToXml(store.ExportRsaParameters(), true)); }else if (store.HasDsaKey()) {if(!includePrivateKey) return ByteArrayHelper.ToBytes(DsaToXml(store.ExportDsaPublicParameters(), false)); else return ByteArrayHelper.ToBytes(DsaToXml(store.ExportDsaParameters(), true)); } else throw new CngException(288, "Cannot export ECDSA key or EdDSA key to XML format."); }}
			else if (ByteArrayHelper.StringEquals(format, "PKCS8")) {if (store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to PKCS8 format."); else if (includePrivateKey) {if (!store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to PKCS8 private key format."); return ByteArrayHelper.ToBytes(ExportEncryptedPkcs8(store.GetActiveKey(), passphrase)); }else return ByteArrayHelper.ToBytes(ExportPkcs8(store.GetActiveKey()));}
			else if (ByteArrayHelper.StringEquals(format, "PEM"))
			{
				// PEM resolves to PKCS1 for RSA and DSA and to PKCS8 otherwise, by recursing with
				// a concrete format. When includePrivateKey is set and no active key exists, PKCS8
				// is chosen, which reports the error.
				if (includePrivateKey) return ExportKey(store, store.GetActiveKey() != null && (store.GetActiveKey().IsRsa() || store.GetActiveKey().IsDsa()) ? "PKCS1" : "PKCS8", true, passphrase, options);
				else if (store.GetCurrentCertificate() != null) return ExportKey(store, "X509", false, passphrase, options);
				else if (store.GetActiveKey() != null) return ExportKey(store, store.GetActiveKey().IsRsa() || store.GetActiveKey().IsDsa() ? "PKCS1" : "PKCS8", false, passphrase, options);
			}
			else if (ByteArrayHelper.StringEquals(format, "PKCS1")) {if (store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to PKCS1 format.");  else if (includePrivateKey) {if (!store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to PKCS1/PEM private key format."); return ByteArrayHelper.ToBytes(ExportEncryptedPkcs1(store.GetActiveKey(), passphrase)); }else return ByteArrayHelper.ToBytes(ExportPkcs1(store.GetActiveKey()));}
			else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("openssh", StringComparison.Ordinal)) {if (store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to OpenSSH format."); if (includePrivateKey) {if (!store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to OpenSSHPrivateKey format."); string keyComment = PlatformUtil.SyncedGet(store.GetActiveKey().Properties, "comment") == null ? "" : (string)PlatformUtil.SyncedGet(store.GetActiveKey().Properties, "comment"); return ByteArrayHelper.ToBytes(ExportOpenSshPrivateKey(store.GetActiveKey(), passphrase, keyComment)); }else {string[] parts = ByteArrayHelper.Split(format, "|", true); int lineLength = parts.Length > 1 ? int.Parse(parts[1]) : 72; return ByteArrayHelper.ToBytes(ExportPublicKey(store.GetActiveKey(), false, lineLength, comment)); }}
			else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2publickey", StringComparison.Ordinal)) {if (store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to SSH2PublicKey format."); else {string[] parts = ByteArrayHelper.Split(format, "|", true); int lineLength = parts.Length > 1 ? int.Parse(parts[1]) : 72; return ByteArrayHelper.ToBytes(ExportPublicKey(store.GetActiveKey(), true, lineLength, comment)); }}
			else if (format.ToLower(CultureInfo.InvariantCulture).StartsWith("ssh2privatekey", StringComparison.Ordinal)) {if (store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to SSH2PublicKey format."); else {string[] parts = ByteArrayHelper.Split(format, "|", true); int lineLength = parts.Length > 1 ? int.Parse(parts[1]) : 72; return ByteArrayHelper.ToBytes(ExportSsh2PrivateKey(store.GetActiveKey(), lineLength, comment, passphrase)); }}
			else if (ByteArrayHelper.StringEquals(format, "JWK")) {if (store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to JWK format."); else {store.GetActiveKey().Properties = (Hashtable)PlatformUtil.SyncedGet(options, "CertAttrs"); if (includePrivateKey && !store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to JWK private key format."); return ByteArrayHelper.ToBytes(ExportJwk(store.GetActiveKey(), includePrivateKey)); }}
			else if (ByteArrayHelper.StringEquals(format, "PPK")) {if(store.GetActiveKey() == null) throw new CngException(288, "Cannot export certificate to PPK format."); else if (!store.HasPrivateKeyMaterial()) throw new CngException(288, "Cannot export public key to PPK format."); else return ExportPuttyKey(store.GetActiveKey(), passphrase, comment);}

			// Reached for unknown names and also when a known branch returns nothing, e.g. Auto or
			// PFX with none of the entries they test for, or PEM with neither a certificate nor an
			// active key.
			throw new CngException(292, "Unsupported export format: " + format);
		}

		#endregion
	}
}
