/*
 * Turns key material in several encodings into a CryptoKeyStore: JSON Web Keys, PEM (PKCS#1, SEC1,
 * PKCS#8 and SubjectPublicKeyInfo), encrypted PKCS#8, SSH2 encrypted keys, OpenSSH public lines
 * and private keys, and Windows CryptoAPI key blobs. The parsing paths set KeyType (1 RSA, 2 DSA,
 * 3 ECDSA, 4 EdDSA/OKP curves) and then fill the matching RsaKey, DsaKey, EcdsaKey or EdDsaKey
 * fields; later steps branch on KeyType, so it is assigned first. PEM entry points choose a path
 * from the header text and pass the DER body to ParsePrivateKeyAsn1 or the inline public-key
 * parser. Encrypted formats are decrypted first and the plaintext is parsed like an unencrypted
 * key. Failures are raised as CryptoException with code 271 or 280; ParseCapiKeyBlob alone builds
 * and returns a new store.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Sftp
{
	internal partial class KeyFileReader
	{
		/// <summary>
		/// Reads a JSON Web Key into the store. The first pass looks only at "kty" to pick the key
		/// type; the second pass walks every top-level property and routes it by that type, so
		/// "kty" is resolved before any member is interpreted. Unknown "kty" values or curve names
		/// throw code 271, and required public members are checked once the loop has finished.
		/// </summary>
		public static void LoadJwk(CryptoKeyStore keyStore, string json)
		{
			// The reader is put into a permissive mode before loading, so slightly malformed JSON
			// can still be parsed; the selection paths below all start at "/json/".
			JsonKeyReader reader = new JsonKeyReader(null, new object());
			reader.SetMode(1);
			reader.SetLenient(true);
			reader.SetTolerant(true);
			reader.Load(json);
			string kty;
			// A missing "kty" throws; the three accepted values map RSA to 1, EC to 3 and OKP to
			// 4, and any other value throws code 271 before any key field is touched.
			if (reader.TrySelect("/json/kty"))
			{
				kty = reader.GetValue();
				if (kty.Equals("RSA"))
				{
					keyStore.KeyType = 1;
				}
				else if (kty.Equals("EC"))
				{
					keyStore.KeyType = 3;
				}
				else
				{
					if (!kty.Equals("OKP"))
					{
						throw new CryptoException(271, "Unsupported 'kty'.");
					}
					keyStore.KeyType = 4;
				}
			}
			else
			{
				throw new CryptoException(271, "No 'kty' found.");
			}
			// Reselects the root so GetChildren returns every property of the key object; each
			// name is then selected on its own to read its string value.
			reader.Select("/json/");
			Runtime2.ObjectList children = reader.GetChildren();
			for (int i = 0; i < children.Count; i++)
			{
				JsonProperty property = (JsonProperty)children[i];
				string name = property.GetName();
				reader.Select("/json/" + name);
				string value = reader.GetValue();
				// EC members: "crv" becomes a curve id (for example "P-384" gives 1), and "x", "y"
				// and "d" are Base64Url-decoded into the point coordinates and the private scalar.
				// Any other member name is ignored here but still recorded as metadata below.
				if (keyStore.KeyType == 3)
				{
					if (name.Equals("crv"))
					{
						if ("P-256".Equals(value))
						{
							keyStore.EcdsaKey.CurveId = 0;
						}
						else if ("P-384".Equals(value))
						{
							keyStore.EcdsaKey.CurveId = 1;
						}
						else if ("P-521".Equals(value))
						{
							keyStore.EcdsaKey.CurveId = 2;
						}
						else if ("secp256k1".Equals(value))
						{
							keyStore.EcdsaKey.CurveId = 10;
						}
						else if ("BP-256".Equals(value))
						{
							keyStore.EcdsaKey.CurveId = 14;
						}
						else if ("BP-384".Equals(value))
						{
							keyStore.EcdsaKey.CurveId = 16;
						}
						else
						{
							if (!"BP-512".Equals(value))
							{
								throw new CryptoException(271, "Unsupported 'crv' value.");
							}
							keyStore.EcdsaKey.CurveId = 17;
						}
					}
					else if (name.Equals("x"))
					{
						keyStore.EcdsaKey.X = ByteUtil.Base64UrlDecode(value);
					}
					else if (name.Equals("y"))
					{
						keyStore.EcdsaKey.Y = ByteUtil.Base64UrlDecode(value);
					}
					else if (name.Equals("d"))
					{
						keyStore.EcdsaKey.D = ByteUtil.Base64UrlDecode(value);
					}
				}
				if (keyStore.KeyType == 1)
				{
					// For RSA every member value, whatever its name, is Base64Url-decoded before
					// the name is checked; only n, e, d, p, q, dp, dq and qi are stored.
					byte[] bytes = ByteUtil.Base64UrlDecode(value);
					if (name.Equals("n"))
					{
						keyStore.RsaKey.Modulus = bytes;
					}
					else if (name.Equals("e"))
					{
						keyStore.RsaKey.Exponent = bytes;
					}
					else if (name.Equals("d"))
					{
						keyStore.RsaKey.D = bytes;
					}
					else if (name.Equals("p"))
					{
						keyStore.RsaKey.P = bytes;
					}
					else if (name.Equals("q"))
					{
						keyStore.RsaKey.Q = bytes;
					}
					else if (name.Equals("dp"))
					{
						keyStore.RsaKey.DP = bytes;
					}
					else if (name.Equals("dq"))
					{
						keyStore.RsaKey.DQ = bytes;
					}
					else if (name.Equals("qi"))
					{
						keyStore.RsaKey.InverseQ = bytes;
					}
				}
				// OKP members: "crv" picks one of four curve ids, "x" is the public key and "d"
				// the private key.
				if (keyStore.KeyType == 4)
				{
					if (name.Equals("crv"))
					{
						if ("Ed25519".Equals(value))
						{
							keyStore.EdDsaKey.CurveId = 3;
						}
						else if ("Ed448".Equals(value))
						{
							keyStore.EdDsaKey.CurveId = 4;
						}
						else if ("X25519".Equals(value))
						{
							keyStore.EdDsaKey.CurveId = 5;
						}
						else
						{
							if (!"X448".Equals(value))
							{
								throw new CryptoException(271, "Unsupported 'crv' value.");
							}
							keyStore.EdDsaKey.CurveId = 6;
						}
					}
					else if (name.Equals("x"))
					{
						keyStore.EdDsaKey.PublicKey = ByteUtil.Base64UrlDecode(value);
					}
					else if (name.Equals("d"))
					{
						keyStore.EdDsaKey.PrivateKey = ByteUtil.Base64UrlDecode(value);
					}
				}
				// Every property, used or not, is also kept as a string in the metadata under
				// "JWK_" plus the current element name plus "_" plus the property name.
				DictionaryHelper.SetValue(keyStore.Metadata, "JWK_" + reader.GetCurrentName() + "_" + name, value);
			}
			// Only the public members are required: an RSA key needs n and e, an EC key needs x
			// and y, so a public-only JWK loads without d. An OKP key and a missing EC "crv" are
			// not checked here.
			if (keyStore.KeyType == 1)
			{
				if (keyStore.RsaKey.Modulus == null || keyStore.RsaKey.Exponent == null)
				{
					throw new CryptoException(271, "RSA's 'n' and/or 'e' header is missing.");
				}
			}
			if (keyStore.KeyType == 3 && (keyStore.EcdsaKey.X == null || keyStore.EcdsaKey.Y == null))
			{
				throw new CryptoException(271, "ECDSA's 'x' and/or 'y' header is missing.");
			}
		}

		public static void LoadPemKey(CryptoKeyStore keyStore, string pem)
		{
			// A text containing "PRIVATE KEY" anywhere is parsed as private, anything else as
			// public; the parsed result is then handed to ImportKey.
			ImportKey(keyStore, (!pem.Contains("PRIVATE KEY")) ? ParsePublicPem(pem) : ParsePrivatePem(pem));
		}

		/// <summary>
		/// Loads an unencrypted or password-protected PKCS#8 private key. When encrypted is true
		/// the outer EncryptedPrivateKeyInfo is read for the scheme, salt, iteration count and
		/// cipher, the payload is decrypted, and the plaintext PrivateKeyInfo then goes through the
		/// same type detection as the unencrypted path. Any exception, including the ones thrown
		/// inside, is rethrown as code 271 with "Failed to decode PKCS8 private key: " in front of
		/// its message.
		/// </summary>
		public static void LoadPkcs8Private(CryptoKeyStore keyStore, byte[] data, bool fixPadding, bool encrypted, string password)
		{
			DerStream der = null;
			try
			{
				// EnsureDerPadding runs before any DER parsing, so the encrypted and plain paths
				// both see the adjusted bytes.
				if (fixPadding)
				{
					data = EnsureDerPadding(data);
				}
				if (encrypted)
				{
					// Element 1 of the outer sequence is the encrypted octet string, which
					// replaces data; the first element of the algorithm identifier is the
					// encryption scheme OID.
					der = new DerStream(data);
					data = der.ReadSubAt(0).ReadBytesAt(1);
					string schemeOid = der.ReadSubAt(0).ReadSubAt(0).ReadOid();
					DerStream kdfParams = null;
					string cipherName = "";
					byte[] iv = null;
					byte[] salt = null;
					int iterations = 0;
					string hashName = "";
					// PBES2 branch: the scheme parameters hold a key-derivation identifier (OID
					// plus salt, iteration count and an optional PRF) and a cipher identifier (OID
					// plus IV).
					if (schemeOid.Equals("1.2.840.113549.1.5.13"))
					{
						string kdfOid = der.ReadSubAt(0).ReadSubAt(0).ReadSubAt(1).ReadSubAt(0).ReadOid();
						kdfParams = der.ReadSubAt(0).ReadSubAt(0).ReadSubAt(1).ReadSubAt(0)
							.ReadSubAt(1);
						salt = kdfParams.ReadValue();
						iterations = kdfParams.ReadIntValue();
						// HMAC-SHA1 is the default PRF; the optional third KDF parameter switches
						// it to HMAC-SHA256 only for that OID, and if the element is absent the
						// read throws and the default is kept.
						hashName = "hmacsha1";
						try
						{
							if (kdfParams.ReadSubAt(2).ReadOid().Equals("1.2.840.113549.2.9"))
							{
								hashName = "hmacsha256";
							}
						}
						catch (Exception)
						{
						}
						DerStream cipherParams = der.ReadSubAt(0).ReadSubAt(0).ReadSubAt(1).ReadSubAt(1);
						cipherName = cipherParams.ReadOid();
						iv = cipherParams.ReadValue();
						if (!kdfOid.Equals("1.2.840.113549.1.5.12") || !schemeOid.Equals("1.2.840.113549.1.5.13"))
						{
							throw new CryptoException(271, "Failed to decode PKCS8 private key: Unsupported PBKDF or PBES2 algorithm.");
						}
						// Only three cipher OIDs are mapped to names the decryptor understands:
						// 3DES-CBC, AES-128-CBC and AES-256-CBC; any other throws with the OID in
						// the message.
						if (cipherName.Equals("1.2.840.113549.3.7"))
						{
							cipherName = "DES-EDE3-CBC";
						}
						else if (cipherName.Equals("2.16.840.1.101.3.4.1.2"))
						{
							cipherName = "AES-128-CBC";
						}
						else
						{
							if (!cipherName.Equals("2.16.840.1.101.3.4.1.42"))
							{
								throw new CryptoException(271, "Failed to decode PKCS8 private key: Unsupported encryption algorithm. (OID: " + cipherName + ")");
							}
							cipherName = "AES-256-CBC";
						}
					}
					else
					{
						// PBES1 branch: the parameters are just salt and iteration count, and the
						// scheme OID fixes both cipher and digest (DES or RC2 with MD2, MD5 or
						// SHA1). The IV stays null here.
						kdfParams = der.ReadSubAt(0).ReadSubAt(0).ReadSubAt(1);
						salt = kdfParams.ReadValue();
						iterations = kdfParams.ReadIntValue();
						if (schemeOid.Equals("1.2.840.113549.1.5.1"))
						{
							cipherName = "DES-CBC";
							hashName = "MD2";
						}
						else if (schemeOid.Equals("1.2.840.113549.1.5.4"))
						{
							cipherName = "RC2-CBC";
							hashName = "MD2";
						}
						else if (schemeOid.Equals("1.2.840.113549.1.5.3"))
						{
							cipherName = "DES-CBC";
							hashName = "MD5";
						}
						else if (schemeOid.Equals("1.2.840.113549.1.5.6"))
						{
							cipherName = "RC2-CBC";
							hashName = "MD5";
						}
						else if (schemeOid.Equals("1.2.840.113549.1.5.10"))
						{
							cipherName = "DES-CBC";
							hashName = "SHA1";
						}
						else
						{
							if (!schemeOid.Equals("1.2.840.113549.1.5.11"))
							{
								throw new CryptoException(271, "Failed to decode PKCS8 private key: Unsupported pbesType oid: " + schemeOid + ".");
							}
							cipherName = "RC2-CBC";
							hashName = "SHA1";
						}
					}
					// The derived key material, cipher and digest go to DecryptPemPayload; the
					// result must be a plain PrivateKeyInfo for the following OID lookup to
					// succeed.
					data = DecryptPemPayload(data, password, cipherName, salt, false, hashName, iterations, iv);
				}
				// The algorithm OID inside the PrivateKeyInfo decides the key type, and
				// LoadPrivateKeyWithType then parses the fields.
				int keyType = GetKeyTypeFromOid(ReadAlgorithmOid(data));
				LoadPrivateKeyWithType(keyStore, keyType, data);
			}
			catch (Exception ex)
			{
				throw new CryptoException(271, "Failed to decode PKCS8 private key: " + CryptoException.GetMessage(ex));
			}
		}

		/// <summary>
		/// Loads a key in the "SSH2 ENCRYPTED PRIVATE" layout: a fixed 32-bit header value, a
		/// key-type string, a cipher name and an encrypted body. After decryption the body is read
		/// as a sequence of multiple-precision integers whose order depends on the key family.
		/// Because a wrong password yields garbage rather than an error from the decryptor, any
		/// read failure in the body is reported as code 280 "Password was incorrect".
		/// </summary>
		public static void LoadSsh2EncryptedKey(CryptoKeyStore keyStore, byte[] data, string password)
		{
			data = EnsureDerPadding(data);
			DataBuffer buffer = new DataBuffer(data);
			// The first 32-bit value must equal this constant; anything else is rejected with code
			// 271 before the password is used.
			if (buffer.ReadUInt32() != 1064303083)
			{
				string headerMessage = "Cannot open certificate store: Invalid header in \"SSH2 ENCRYPTED PRIVATE\" data.";
				throw new CryptoException(271, headerMessage);
			}
			// The next 32-bit value is read only to move past it.
			buffer.ReadUInt32();
			string keyType = buffer.ReadString();
			string cipherName = buffer.ReadString();
			data = buffer.ReadBytes();
			// The whole body is decrypted with the cipher named in the header; no salt is passed.
			data = DecryptPem(data, password, cipherName, null, true);
			// The type string is lowercased with the invariant culture so the ordinal prefix
			// checks below match regardless of the header's case.
			keyType = keyType.ToLower(CultureInfo.InvariantCulture);
			DataBuffer keyBuffer = new DataBuffer(data);
			if (keyType.StartsWith("if-modn{sign{rsa", StringComparison.Ordinal))
			{
				try
				{
					keyStore.KeyType = 1;
					// A 32-bit value precedes the RSA integers and is skipped; the integers are
					// then read in the order exponent, D, modulus, InverseQ, Q, P.
					keyBuffer.ReadUInt32();
					keyStore.RsaKey.Exponent = keyBuffer.ReadMpInt();
					keyStore.RsaKey.D = keyBuffer.ReadMpInt();
					keyStore.RsaKey.Modulus = keyBuffer.ReadMpInt();
					keyStore.RsaKey.InverseQ = keyBuffer.ReadMpInt();
					keyStore.RsaKey.Q = keyBuffer.ReadMpInt();
					keyStore.RsaKey.P = keyBuffer.ReadMpInt();
				}
				catch (Exception)
				{
					string rsaMessage = "Error decoding key: Password was incorrect.";
					throw new CryptoException(280, rsaMessage);
				}
			}
			else if (keyType.StartsWith("dl-modp{sign{dsa", StringComparison.Ordinal))
			{
				try
				{
					keyStore.KeyType = 2;
					// Two 32-bit values precede the DSA integers; the order read is P, G, Q, Y, X.
					keyBuffer.ReadUInt32();
					keyBuffer.ReadUInt32();
					keyStore.DsaKey.P = keyBuffer.ReadMpInt();
					keyStore.DsaKey.G = keyBuffer.ReadMpInt();
					keyStore.DsaKey.Q = keyBuffer.ReadMpInt();
					keyStore.DsaKey.Y = keyBuffer.ReadMpInt();
					keyStore.DsaKey.X = keyBuffer.ReadMpInt();
				}
				catch (Exception)
				{
					string dsaMessage = "Error decoding key: Password was incorrect.";
					throw new CryptoException(280, dsaMessage);
				}
			}
			else
			{
				// An "ec-modp" type carries only the curve name and the private scalar; the scalar
				// is padded to the curve's key size and the public point is computed from it.
				if (!keyType.StartsWith("ec-modp", StringComparison.Ordinal))
				{
					throw new CryptoException(280, "Unsupported key type.");
				}
				try
				{
					keyStore.KeyType = 3;
					keyBuffer.ReadUInt32();
					keyBuffer.ReadUInt32();
					keyStore.EcdsaKey.CurveId = EcCurveLookup.FromName(keyBuffer.ReadString());
					keyStore.EcdsaKey.D = EcCurveInfo.PadToSize(keyBuffer.ReadMpInt(), keyStore.EcdsaKey.GetKeySize());
					keyStore.EcdsaKey.ComputePublicKey();
				}
				catch (Exception)
				{
					string ecMessage = "Error decoding key: Password was incorrect.";
					throw new CryptoException(280, ecMessage);
				}
			}
		}

		/// <summary>
		/// Parses one line in the OpenSSH public-key text form "algorithm base64 [comment]". Only
		/// the eight listed algorithm prefixes, each followed by a space, are accepted; others
		/// throw code 271.
		/// </summary>
		public static void LoadSshPublicKey(CryptoKeyStore keyStore, string line)
		{
			line = line.Trim();
			if (line.StartsWith("ssh-rsa ", StringComparison.Ordinal) || line.StartsWith("ssh-dsa ", StringComparison.Ordinal) || line.StartsWith("ssh-dss ", StringComparison.Ordinal) || line.StartsWith("ssh-ed25519 ", StringComparison.Ordinal) || line.StartsWith("ssh-ed448 ", StringComparison.Ordinal) || line.StartsWith("ecdsa-sha2-nistp256 ", StringComparison.Ordinal) || line.StartsWith("ecdsa-sha2-nistp384 ", StringComparison.Ordinal) || line.StartsWith("ecdsa-sha2-nistp521 ", StringComparison.Ordinal))
			{
				// Splits at the first two spaces. For "ssh-rsa AAAAB3 user@host" keyStart is 8,
				// the second space ends the key token, and "user@host" is stored as the "Comment"
				// metadata; without a second space the token runs to the end of the line and no
				// comment is stored.
				int spaceIndex = line.IndexOf(' ');
				int keyStart = spaceIndex + 1;
				spaceIndex = line.IndexOf(' ', keyStart);
				if (spaceIndex > 0 && ByteUtil.Substring(line, spaceIndex + 1, line.Length).Trim().Length > 0)
				{
					DictionaryHelper.SetValue(keyStore.Metadata, "Comment", ByteUtil.Substring(line, spaceIndex + 1, line.Length).Trim());
				}
				line = ByteUtil.Substring(line, keyStart, (spaceIndex > 0) ? spaceIndex : line.Length);
				// The key token is converted to bytes and parsed as an SSH wire-format key blob.
				LoadSshPublicBlob(keyStore, ByteUtil.GetBytes(line));
				return;
			}
			string message = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
			throw new CryptoException(271, message);
		}

		/// <summary>
		/// Reads an SSH wire-format public key: a type string followed by length-prefixed fields in
		/// the order that type defines. A failure reading the type string is wrapped as code 271;
		/// failures in the fields after it are reported as code 280.
		/// </summary>
		public static void LoadSshPublicBlob(CryptoKeyStore keyStore, byte[] blob)
		{
			// The blob is passed through EnsureDerPadding before any string is read from it.
			blob = EnsureDerPadding(blob);
			DataBuffer buffer = new DataBuffer(blob);
			string keyType = "";
			try
			{
				keyType = buffer.ReadString();
			}
			catch (CryptoException innerException)
			{
				string structureMessage = "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.";
				throw new CryptoException(innerException, 271, structureMessage);
			}
			if (ByteUtil.EqualsOrdinal(keyType, "ssh-rsa"))
			{
				try
				{
					keyStore.KeyType = 1;
					// RSA blobs carry the public exponent before the modulus.
					keyStore.RsaKey.Exponent = buffer.ReadBytes();
					keyStore.RsaKey.Modulus = buffer.ReadBytes();
				}
				catch (Exception)
				{
					string rsaMessage = "Error decoding key: Password was incorrect.";
					throw new CryptoException(280, rsaMessage);
				}
			}
			else if (ByteUtil.EqualsOrdinal(keyType, "ssh-dss"))
			{
				try
				{
					keyStore.KeyType = 2;
					// DSA blobs carry P, Q, G and Y in that order.
					keyStore.DsaKey.P = buffer.ReadBytes();
					keyStore.DsaKey.Q = buffer.ReadBytes();
					keyStore.DsaKey.G = buffer.ReadBytes();
					keyStore.DsaKey.Y = buffer.ReadBytes();
				}
				catch (Exception)
				{
					string dsaMessage = "Error decoding key: Password was incorrect.";
					throw new CryptoException(280, dsaMessage);
				}
			}
			else if (keyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
			{
				try
				{
					keyStore.KeyType = 3;
					// ECDSA blobs repeat the curve identifier as a string and then carry the
					// encoded public point.
					keyStore.EcdsaKey.CurveId = EcCurveLookup.FromName(buffer.ReadString());
					keyStore.EcdsaKey.SetPublicPoint(buffer.ReadBytes());
				}
				catch (Exception)
				{
					string ecMessage = "Error decoding key: Password was incorrect.";
					throw new CryptoException(280, ecMessage);
				}
			}
			else
			{
				if (!ByteUtil.EqualsOrdinal(keyType, "ssh-ed25519") && !ByteUtil.EqualsOrdinal(keyType, "ssh-ed448"))
				{
					string algorithmMessage = "Cannot open certificate store: Unrecognized SSH public key algorithm.";
					throw new CryptoException(271, algorithmMessage);
				}
				keyStore.KeyType = 4;
				// Ed25519 maps to curve id 3 and Ed448 to 4; the private key is cleared so the
				// store holds only the public key read here.
				keyStore.EdDsaKey.CurveId = (ByteUtil.EqualsOrdinal(keyType, "ssh-ed25519") ? 3 : 4);
				keyStore.EdDsaKey.PublicKey = buffer.ReadBytes();
				keyStore.EdDsaKey.PrivateKey = null;
			}
		}

		/// <summary>
		/// Reads an "openssh-key-v1" private key: a header with cipher, KDF and KDF options, a
		/// public key section that is skipped, and a private section that is bcrypt/AES-encrypted
		/// or plain. The private section starts with two 32-bit check values that must be equal,
		/// then the key type and its fields. CryptoException instances pass through unchanged; any
		/// other exception is rethrown as code 271 with "Failed to decode OpenSSH private key: " in
		/// front.
		/// </summary>
		public static void LoadOpenSshPrivateKey(CryptoKeyStore keyStore, byte[] data, string password)
		{
			try
			{
				// Defaults used when the KDF is "none": an empty salt and zero rounds.
				// DeriveOpenSshKey fills the 32-byte key and the IV buffer in place.
				byte[] salt = new byte[0];
				byte[] key = new byte[32];
				byte[] iv = new byte[BrainpoolP384Id];
				int rounds = 0;
				DataBuffer buffer = new DataBuffer(data);
				// The magic is a zero-terminated string; any other value stops parsing
				// immediately.
				string magic = buffer.ReadCString();
				if (!ByteUtil.EqualsOrdinal(magic, "openssh-key-v1"))
				{
					throw new CryptoException("Error decoding MAGIC.");
				}
				string cipherName = buffer.ReadString().ToLower(CultureInfo.InvariantCulture);
				string kdfName = buffer.ReadString();
				// With KDF "none" the options string is read and discarded. Otherwise the options
				// hold a length, the salt and the round count.
				if (ByteUtil.EqualsOrdinal(kdfName, "none"))
				{
					buffer.ReadString();
				}
				else
				{
					buffer.ReadUInt32();
					salt = buffer.ReadBytes();
					rounds = buffer.ReadUInt32();
				}
				// Two 32-bit values are skipped here; the following reads walk the public key
				// fields one by one instead of reading them as a single blob.
				buffer.ReadUInt32();
				buffer.ReadUInt32();
				DeriveOpenSshKey(password, kdfName, salt, rounds, key, iv);
				// The public key section is only consumed to reach the private section. The number
				// of fields skipped depends on its type, and an unknown type throws code 271.
				string publicKeyType = buffer.ReadString();
				if (ByteUtil.EqualsOrdinal(publicKeyType, "ssh-rsa"))
				{
					buffer.ReadBytes();
					buffer.ReadBytes();
				}
				else if (ByteUtil.EqualsOrdinal(publicKeyType, "ssh-dss"))
				{
					buffer.ReadBytes();
					buffer.ReadBytes();
					buffer.ReadBytes();
					buffer.ReadBytes();
				}
				else if (publicKeyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
				{
					buffer.ReadString();
					buffer.ReadBytes();
				}
				else if (ByteUtil.EqualsOrdinal(publicKeyType, "ssh-ed25519") || ByteUtil.EqualsOrdinal(publicKeyType, "ssh-ed448"))
				{
					buffer.ReadBytes();
				}
				else
				{
					throw new CryptoException(271, "Cannot open certificate store: Unrecognized SSH private key algorithm.");
				}
				// Length of the private section. It is used for decryption only when the KDF is
				// "bcrypt"; otherwise the section is read directly from the buffer.
				int encryptedLength = buffer.ReadUInt32();
				// Only AES ciphers whose names contain "-cbc" or "-ctr" are accepted. Padding is
				// disabled because the private section is already a whole number of blocks, and
				// the buffer is replaced with the decrypted bytes.
				if (ByteUtil.EqualsOrdinal(kdfName, "bcrypt"))
				{
					SymmetricAlgorithm symmetricAlgorithm = null;
					if (!cipherName.StartsWith("aes", StringComparison.Ordinal))
					{
						throw new CryptoException("Unsupported cipher name: " + cipherName);
					}
					try
					{
						symmetricAlgorithm = BigNumberHelper.CreateSymmetric("aes");
					}
					catch (Exception createException)
					{
						throw new CryptoException(271, CryptoException.GetMessage(createException));
					}
					if (cipherName.IndexOf("-cbc", StringComparison.Ordinal) > 0)
					{
						BigNumberHelper.SetMode(symmetricAlgorithm, CipherMode.CBC);
					}
					else
					{
						if (cipherName.IndexOf("-ctr", StringComparison.Ordinal) <= 0)
						{
							throw new CryptoException("Unsupported cipher name: " + cipherName);
						}
						BigNumberHelper.SetMode(symmetricAlgorithm, (CipherMode)6);
					}
					BigNumberHelper.SetPadding(symmetricAlgorithm, PaddingMode.None);
					ICryptoTransform decryptor = symmetricAlgorithm.CreateDecryptor(key, iv);
					byte[] decrypted = decryptor.TransformFinalBlock(buffer.ReadRaw(encryptedLength), 0, encryptedLength);
					buffer = new DataBuffer(decrypted);
				}
				// These two 32-bit check values must match; a wrong passphrase shows up here as a mismatch.
				if (buffer.ReadUInt32() != buffer.ReadUInt32())
				{
					throw new CryptoException(280, "Error decoding key: Password was incorrect.");
				}
				// The private fields follow the check values. RSA is stored in the order n, e, d,
				// InverseQ, p, q.
				string keyType = buffer.ReadString();
				if (ByteUtil.EqualsOrdinal(keyType, "ssh-rsa"))
				{
					keyStore.KeyType = 1;
					keyStore.RsaKey.Modulus = buffer.ReadBytes();
					keyStore.RsaKey.Exponent = buffer.ReadBytes();
					keyStore.RsaKey.D = buffer.ReadBytes();
					keyStore.RsaKey.InverseQ = buffer.ReadBytes();
					keyStore.RsaKey.P = buffer.ReadBytes();
					keyStore.RsaKey.Q = buffer.ReadBytes();
				}
				else if (ByteUtil.EqualsOrdinal(keyType, "ssh-dss"))
				{
					keyStore.KeyType = 2;
					keyStore.DsaKey.P = buffer.ReadBytes();
					keyStore.DsaKey.Q = buffer.ReadBytes();
					keyStore.DsaKey.G = buffer.ReadBytes();
					keyStore.DsaKey.Y = buffer.ReadBytes();
					keyStore.DsaKey.X = buffer.ReadBytes();
				}
				else if (keyType.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
				{
					keyStore.KeyType = 3;
					keyStore.EcdsaKey.CurveId = EcCurveLookup.FromName(buffer.ReadString());
					keyStore.EcdsaKey.SetPublicPoint(buffer.ReadBytes());
					// The ECDSA private scalar is left-padded to the curve's key size after the
					// curve and public point are set, because GetKeySize depends on the curve.
					keyStore.EcdsaKey.D = EcCurveInfo.PadToSize(buffer.ReadBytes(), keyStore.EcdsaKey.GetKeySize());
				}
				else if (ByteUtil.EqualsOrdinal(keyType, "ssh-ed25519"))
				{
					// The second field holds private and public halves together; only the first
					// half is kept as the private key (a 64-byte field gives 32 bytes). The
					// trailing comment goes into metadata under "comment".
					byte[] publicKey = buffer.ReadBytes();
					byte[] keyPair = buffer.ReadBytes();
					string comment = buffer.ReadString();
					byte[] privateKey = new byte[keyPair.Length / 2];
					Array.Copy(keyPair, 0, privateKey, 0, privateKey.Length);
					keyStore.KeyType = 4;
					keyStore.EdDsaKey.CurveId = 3;
					keyStore.EdDsaKey.PrivateKey = privateKey;
					keyStore.EdDsaKey.PublicKey = publicKey;
					DictionaryHelper.SetValue(keyStore.Metadata, "comment", comment);
				}
				else if (ByteUtil.EqualsOrdinal(keyType, "ssh-ed448"))
				{
					byte[] publicKey = buffer.ReadBytes();
					byte[] keyPair = buffer.ReadBytes();
					string comment = buffer.ReadString();
					byte[] privateKey = new byte[keyPair.Length / 2];
					Array.Copy(keyPair, 0, privateKey, 0, privateKey.Length);
					keyStore.KeyType = 4;
					keyStore.EdDsaKey.CurveId = 4;
					keyStore.EdDsaKey.PrivateKey = privateKey;
					keyStore.EdDsaKey.PublicKey = publicKey;
					DictionaryHelper.SetValue(keyStore.Metadata, "comment", comment);
				}
				else
				{
					throw new CryptoException(271, "Cannot open certificate store: Unrecognized SSH private key algorithm.");
				}
			}
			catch (CryptoException ex)
			{
				throw ex;
			}
			catch (CryptographicException cryptoException)
			{
				throw new CryptoException(271, "Failed to decode OpenSSH private key: " + CryptoException.GetMessage(cryptoException));
			}
			catch (Exception otherException)
			{
				throw new CryptoException(271, "Failed to decode OpenSSH private key: " + CryptoException.GetMessage(otherException));
			}
		}

		/// <summary>
		/// Loads a public key from PEM. Headers naming RSA, DSA or EC select the key type directly;
		/// a plain "PUBLIC KEY" header is read as SubjectPublicKeyInfo and its algorithm OID picks
		/// the type. The DER body is then parsed recursively and the fields for that type are read.
		/// Parse errors are gathered and rethrown as code 280 "Error decoding key: ".
		/// </summary>
		public static void LoadPublicKeyPem(CryptoKeyStore keyStore, string pem)
		{
			byte[] der = null;
			bool isPkcs8 = false;
			if (pem.Contains("RSA PUBLIC"))
			{
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "RSA PUBLIC KEY");
				keyStore.KeyType = 1;
			}
			else if (pem.Contains("DSA PUBLIC"))
			{
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "DSA PUBLIC KEY");
				keyStore.KeyType = 2;
			}
			else if (pem.Contains("EC PUBLIC"))
			{
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "EC PUBLIC KEY");
				keyStore.KeyType = 3;
			}
			else
			{
				if (!pem.Contains("PUBLIC KEY"))
				{
					throw new CryptoException(271, "Unknown key format.");
				}
				// For SubjectPublicKeyInfo the algorithm OID maps RSA, DSA and EC public-key OIDs
				// to types 1–3, and the four Edwards/Montgomery OIDs to type 4; anything else
				// throws code 271.
				isPkcs8 = true;
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "PUBLIC KEY");
				string algorithmOid = ReadCurveOid(der);
				if (algorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					keyStore.KeyType = 1;
				}
				else if (algorithmOid.Equals("1.2.840.10040.4.1"))
				{
					keyStore.KeyType = 2;
				}
				else if (algorithmOid.Equals("1.2.840.10045.2.1"))
				{
					keyStore.KeyType = 3;
				}
				else
				{
					if (!algorithmOid.Equals("1.3.101.112") && !algorithmOid.Equals("1.3.101.113") && !algorithmOid.Equals("1.3.101.110") && !algorithmOid.Equals("1.3.101.111"))
					{
						string oidMessage = "Unknown algorithm OID: " + algorithmOid;
						throw new CryptoException(271, oidMessage);
					}
					keyStore.KeyType = 4;
				}
			}
			string error = "";
			try
			{
				DerStream stream = new DerStream(der);
				stream.ParseRecursive();
				// The isPkcs8 flag picks the layout: for a SubjectPublicKeyInfo the RSA modulus
				// and exponent sit in a sequence inside the bit string, while an "RSA PUBLIC KEY"
				// body is that sequence itself.
				if (keyStore.KeyType == 1)
				{
					if (isPkcs8)
					{
						if (!"1.2.840.113549.1.1.1".Equals(ReadCurveOid(der)))
						{
							throw new Exception("Invalid PKCS8 RSA key data.");
						}
						stream = new DerStream(stream.GetChild(1).ReadBitStringValue());
						stream.ParseRecursive();
						keyStore.RsaKey.Modulus = stream.GetChild(0).ReadValue();
						keyStore.RsaKey.Exponent = stream.GetChild(1).ReadValue();
					}
					else
					{
						keyStore.RsaKey.Modulus = stream.GetChild(0).ReadValue();
						keyStore.RsaKey.Exponent = stream.GetChild(1).ReadValue();
					}
				}
				else if (keyStore.KeyType == 2)
				{
					if (isPkcs8)
					{
						if (!"1.2.840.10040.4.1".Equals(ReadCurveOid(der)))
						{
							throw new Exception("Invalid PKCS8 DSA key data");
						}
						// In a SubjectPublicKeyInfo, DSA P, Q and G come from the algorithm
						// parameters and Y from the bit string.
						keyStore.DsaKey.P = stream.GetChild(0).GetChild(1).GetChild(0).ReadValue();
						keyStore.DsaKey.Q = stream.GetChild(0).GetChild(1).GetChild(1).ReadValue();
						keyStore.DsaKey.G = stream.GetChild(0).GetChild(1).GetChild(2).ReadValue();
						stream = new DerStream(stream.GetChild(1).ReadBitStringValue());
						stream.ParseRecursive();
						keyStore.DsaKey.Y = stream.ReadValue();
					}
					else
					{
						keyStore.DsaKey.P = stream.GetChild(0).ReadValue();
						keyStore.DsaKey.Q = stream.GetChild(1).ReadValue();
						keyStore.DsaKey.G = stream.GetChild(2).ReadValue();
						keyStore.DsaKey.Y = stream.GetChild(3).ReadValue();
					}
				}
				else if (keyStore.KeyType == 3)
				{
					// The EC branch has no separate layout for an "EC PUBLIC KEY" header: the body
					// must also carry the EC public-key algorithm OID, or the key is rejected.
					if (!"1.2.840.10045.2.1".Equals(ReadCurveOid(der)))
					{
						throw new Exception("Invalid PKCS8 ECC key data");
					}
					// Tag 48 is a DER SEQUENCE, meaning explicit curve parameters, which are
					// parsed and mapped to a curve id; otherwise the parameters are a named-curve
					// OID.
					if (stream.GetChild(0).GetChild(1).GetTag() == 48)
					{
						EcCurve curve = ParseEcPrivateKey(stream.GetChild(0).GetChild(1).ReadValue());
						keyStore.EcdsaKey.CurveId = EcCurveLookup.FromCurve(curve);
					}
					else
					{
						keyStore.EcdsaKey.SetCurveOid(stream.GetChild(0).GetChild(1).ReadOid());
					}
					keyStore.EcdsaKey.SetPublicPoint(stream.GetChild(1).ReadBitStringValue());
				}
				else
				{
					if (keyStore.KeyType != 4)
					{
						throw new CryptoException(280, "Unknown key type.");
					}
					// For type 4 the curve comes from the algorithm OID and the public key from
					// the bit string.
					keyStore.EdDsaKey.SetCurveOid(stream.GetChild(0).GetChild(0).ReadOid());
					keyStore.EdDsaKey.PublicKey = stream.GetChild(1).ReadBitStringValue();
				}
			}
			catch (Exception ex)
			{
				// The error message is kept and thrown after the try block, so every failure
				// leaves with code 280 and the same prefix.
				error = CryptoException.GetMessage(ex);
			}
			if (!ByteUtil.IsNullOrEmpty(error))
			{
				throw new CryptoException(280, "Error decoding key: " + error);
			}
		}

		/// <summary>
		/// Loads an unencrypted private key from PEM. RSA, DSA and EC headers select PKCS#1-style
		/// or SEC1 layouts; a plain "PRIVATE KEY" header is PKCS#8, whose algorithm OID sets the
		/// type using the same OID table as the public loader. ParsePrivateKeyAsn1 reads the
		/// fields.
		/// </summary>
		public static void LoadPemPrivateKey(CryptoKeyStore keyStore, string pem)
		{
			byte[] der = null;
			bool isPkcs8 = false;
			if (pem.Contains("RSA PRIVATE"))
			{
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "RSA PRIVATE KEY");
				keyStore.KeyType = 1;
			}
			else if (pem.Contains("DSA PRIVATE"))
			{
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "DSA PRIVATE KEY");
				keyStore.KeyType = 2;
			}
			else if (pem.Contains("EC PRIVATE"))
			{
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "EC PRIVATE KEY");
				keyStore.KeyType = 3;
			}
			else
			{
				if (!pem.Contains("PRIVATE KEY"))
				{
					throw new CryptoException(271, "Unknown key format.");
				}
				isPkcs8 = true;
				der = ByteUtil.ExtractPemBody(ByteUtil.GetBytes(pem), "PRIVATE KEY");
				string algorithmOid = ReadAlgorithmOid(der);
				if (algorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					keyStore.KeyType = 1;
				}
				else if (algorithmOid.Equals("1.2.840.10040.4.1"))
				{
					keyStore.KeyType = 2;
				}
				else if (algorithmOid.Equals("1.2.840.10045.2.1"))
				{
					keyStore.KeyType = 3;
				}
				else
				{
					if (!algorithmOid.Equals("1.3.101.112") && !algorithmOid.Equals("1.3.101.113") && !algorithmOid.Equals("1.3.101.110") && !algorithmOid.Equals("1.3.101.111"))
					{
						string oidMessage = "Unknown algorithm OID: " + algorithmOid;
						throw new CryptoException(271, oidMessage);
					}
					keyStore.KeyType = 4;
				}
			}
			ParsePrivateKeyAsn1(keyStore, der, isPkcs8);
		}

		/// <summary>
		/// Sets the given type and treats the DER as PKCS#8 exactly when an algorithm OID can be
		/// read from it.
		/// </summary>
		public static void LoadPrivateKeyWithType(CryptoKeyStore keyStore, int keyType, byte[] der)
		{
			keyStore.KeyType = keyType;
			ParsePrivateKeyAsn1(keyStore, der, ReadAlgorithmOid(der) != "");
		}

		/// <summary>
		/// Reads private key fields from parsed DER for the KeyType already in the store. PKCS#8
		/// bodies are unwrapped from the PrivateKeyInfo octet string (child 2) before reading,
		/// except DSA, whose domain parameters come from the outer algorithm identifier. Every
		/// failure, including an unknown type, is rethrown as code 280 with "Error decoding key: "
		/// in front.
		/// </summary>
		private static void ParsePrivateKeyAsn1(CryptoKeyStore keyStore, byte[] der, bool isPkcs8)
		{
			string error = "";
			try
			{
				DerStream stream = new DerStream(der);
				stream.ParseRecursive();
				if (keyStore.KeyType == 1)
				{
					if (isPkcs8)
					{
						if (!"1.2.840.113549.1.1.1".Equals(ReadAlgorithmOid(der)))
						{
							throw new Exception("Invalid PKCS8 RSA key data");
						}
						// In both RSA layouts child 0 is the version, so children 1 to 8 are n, e,
						// d, p, q, dp, dq and InverseQ.
						stream = new DerStream(stream.GetChild(2).ReadValue());
						stream.ParseRecursive();
						keyStore.RsaKey.Modulus = stream.GetChild(1).ReadValue();
						keyStore.RsaKey.Exponent = stream.GetChild(2).ReadValue();
						keyStore.RsaKey.D = stream.GetChild(3).ReadValue();
						keyStore.RsaKey.P = stream.GetChild(4).ReadValue();
						keyStore.RsaKey.Q = stream.GetChild(5).ReadValue();
						keyStore.RsaKey.DP = stream.GetChild(6).ReadValue();
						keyStore.RsaKey.DQ = stream.GetChild(7).ReadValue();
						keyStore.RsaKey.InverseQ = stream.GetChild(8).ReadValue();
					}
					else
					{
						keyStore.RsaKey.Modulus = stream.GetChild(1).ReadValue();
						keyStore.RsaKey.Exponent = stream.GetChild(2).ReadValue();
						keyStore.RsaKey.D = stream.GetChild(3).ReadValue();
						keyStore.RsaKey.P = stream.GetChild(4).ReadValue();
						keyStore.RsaKey.Q = stream.GetChild(5).ReadValue();
						keyStore.RsaKey.DP = stream.GetChild(6).ReadValue();
						keyStore.RsaKey.DQ = stream.GetChild(7).ReadValue();
						keyStore.RsaKey.InverseQ = stream.GetChild(8).ReadValue();
					}
				}
				else if (keyStore.KeyType == 2)
				{
					if (isPkcs8)
					{
						if (!"1.2.840.10040.4.1".Equals(ReadAlgorithmOid(der)))
						{
							throw new Exception("Invalid PKCS8 DSA key data");
						}
						// PKCS#8 DSA takes P, Q and G from the algorithm parameters and X from the
						// inner octet string; Y is not set on this path.
						keyStore.DsaKey.P = stream.GetChild(1).GetChild(1).GetChild(0).ReadValue();
						keyStore.DsaKey.Q = stream.GetChild(1).GetChild(1).GetChild(1).ReadValue();
						keyStore.DsaKey.G = stream.GetChild(1).GetChild(1).GetChild(2).ReadValue();
						stream = new DerStream(stream.GetChild(2).ReadValue());
						stream.ParseRecursive();
						keyStore.DsaKey.X = stream.ReadValue();
					}
					else
					{
						// The traditional DSA layout is version, P, Q, G, Y, X.
						keyStore.DsaKey.P = stream.GetChild(1).ReadValue();
						keyStore.DsaKey.Q = stream.GetChild(2).ReadValue();
						keyStore.DsaKey.G = stream.GetChild(3).ReadValue();
						keyStore.DsaKey.Y = stream.GetChild(4).ReadValue();
						keyStore.DsaKey.X = stream.GetChild(5).ReadValue();
					}
				}
				else
				{
					if (keyStore.KeyType != 3)
					{
						if (keyStore.KeyType != 4)
						{
							throw new CryptoException(280, "Unknown key type.");
						}
						// The curve comes from the algorithm identifier's OID; the private key
						// octet string wraps a second octet string holding the raw private key.
						keyStore.EdDsaKey.SetCurveOid(stream.GetChild(1).GetChild(0).ReadOid());
						DerStream privateKeyStream = new DerStream(stream.GetChild(2).ReadValue());
						privateKeyStream.ParseChildren();
						keyStore.EdDsaKey.PrivateKey = privateKeyStream.ReadValue();
						for (int i = 3; stream.GetChildCount() > i; i++)
						{
							// An optional public key follows at index 3 or later as a primitive
							// context-specific [1] element; any match overwrites PublicKey before
							// ComputePublicKey runs.
							if ((stream.GetChild(i).GetTag() & 0x20) != 32 && (stream.GetChild(i).GetTag() & 0x81) == 129)
							{
								keyStore.EdDsaKey.PublicKey = stream.GetChild(i).ReadValue();
							}
						}
						keyStore.EdDsaKey.ComputePublicKey();
					}
					else
					{
						EcCurve curve;
						// For PKCS#8 the curve comes from the algorithm parameters (explicit
						// sequence or named OID), and parsing then moves into the inner EC private
						// key structure.
						if (isPkcs8)
						{
							if (!"1.2.840.10045.2.1".Equals(ReadAlgorithmOid(der)))
							{
								throw new Exception("Invalid PKCS8 ECC key data");
							}
							if (stream.GetChild(1).GetChild(1).GetTag() == 48)
							{
								curve = ParseEcPrivateKey(stream.GetChild(1).GetChild(1).ReadValue());
								keyStore.EcdsaKey.CurveId = EcCurveLookup.FromCurve(curve);
							}
							else
							{
								keyStore.EcdsaKey.SetCurveOid(stream.GetChild(1).GetChild(1).ReadOid());
							}
							stream = stream.GetChild(2).ReadSub();
							stream.ParseRecursive();
						}
						// Child 1 of the EC private key structure is the private scalar. Optional
						// [0] parameters and [1] public key follow: four children means both are
						// present, three means the tag of the third tells which one.
						keyStore.EcdsaKey.D = stream.GetChild(1).ReadValue();
						DerStream parameters = null;
						DerStream publicKey = null;
						if (stream.GetChildCount() == 4)
						{
							parameters = stream.GetChild(2).GetChild(0);
							publicKey = stream.GetChild(3).GetChild(0);
						}
						else if (stream.GetChildCount() == 3)
						{
							// Both checks require a constructed tag; a low tag number of 0 marks
							// the parameters and 1 marks the public key.
							if ((stream.GetChild(2).GetTag() & 0x20) == 32 && (stream.GetChild(2).GetTag() & 0xF) == 0)
							{
								parameters = stream.GetChild(2).GetChild(0);
							}
							if ((stream.GetChild(2).GetTag() & 0x20) == 32 && (stream.GetChild(2).GetTag() & 0xF) == 1)
							{
								publicKey = stream.GetChild(2).GetChild(0);
							}
						}
						if (parameters != null)
						{
							// Parameters with the 0x10 bit set are a SEQUENCE of explicit curve
							// data; otherwise they are read as a named-curve OID, which overrides
							// a curve set from PKCS#8 parameters.
							if ((parameters.GetTag() & 0x10) == 16)
							{
								curve = ParseEcPrivateKey(parameters.ReadValue());
								keyStore.EcdsaKey.CurveId = EcCurveLookup.FromCurve(curve);
							}
							else
							{
								keyStore.EcdsaKey.SetCurveOid(parameters.ReadOid());
							}
						}
						if (publicKey != null)
						{
							keyStore.EcdsaKey.SetPublicPoint(publicKey.ReadBitStringValue());
						}
					}
				}
			}
			catch (Exception ex)
			{
				error = CryptoException.GetMessage(ex);
			}
			if (!ByteUtil.IsNullOrEmpty(error))
			{
				throw new CryptoException(280, "Error decoding key: " + error);
			}
		}

		public static void LoadLegacyPemKey(CryptoKeyStore keyStore, string pem)
		{
			// Same public/private split as LoadPemKey, but parsed with the legacy parsers before
			// ImportKey.
			ImportKey(keyStore, (!pem.Contains("PRIVATE KEY")) ? ParseLegacyPublicPem(pem) : ParseLegacyPrivatePem(pem));
		}

		public static void LoadPemKeyAuto(CryptoKeyStore keyStore, string pem)
		{
			// Only these four header texts go to the legacy path; every other PEM, including "RSA
			// PUBLIC" handled elsewhere by LoadPublicKeyPem, goes through LoadPemKey.
			if (pem.Contains("BEGIN RSA PRIVATE KEY") || pem.Contains("BEGIN RSA PUBLIC KEY") || pem.Contains("BEGIN DSA PRIVATE KEY") || pem.Contains("BEGIN EC PRIVATE KEY"))
			{
				LoadLegacyPemKey(keyStore, pem);
			}
			else
			{
				LoadPemKey(keyStore, pem);
			}
		}

		/// <summary>
		/// Builds a new store from a Windows CryptoAPI private key blob. The four-byte magic at
		/// offset 8 selects RSA or DSS, the bit length at offset 12 sets the field sizes, and the
		/// little-endian integers are reversed into big-endian order. Missing values are computed
		/// from the ones read, and any other magic throws code 280.
		/// </summary>
		public static CryptoKeyStore ParseCapiKeyBlob(byte[] blob)
		{
			CryptoKeyStore keyStore = new CryptoKeyStore();
			string magic = ByteUtil.ReadAscii(blob, 8, 4);
			int bitLength = BitConverter.ToInt32(blob, 12);
			int byteLength = bitLength / 8;
			if (magic == "RSA2")
			{
				keyStore.KeyType = 1;
				// Offsets for a 2048-bit key (byteLength 256, halfLength 128): exponent at 16 (4
				// bytes), modulus at 20 (256), P at 276, Q at 404, DP at 532, DQ at 660 (128
				// each), and D at 916 (256). The 128 bytes at 788 are not read.
				int halfLength = byteLength / 2;
				keyStore.RsaKey.Exponent = ByteUtil.Slice(blob, 16, 4);
				keyStore.RsaKey.Modulus = ByteUtil.Slice(blob, 20, halfLength * 2);
				keyStore.RsaKey.P = ByteUtil.Slice(blob, 20 + halfLength * 2, halfLength);
				keyStore.RsaKey.Q = ByteUtil.Slice(blob, 20 + halfLength * 3, halfLength);
				keyStore.RsaKey.DP = ByteUtil.Slice(blob, 20 + halfLength * 4, halfLength);
				keyStore.RsaKey.DQ = ByteUtil.Slice(blob, 20 + halfLength * 5, halfLength);
				keyStore.RsaKey.D = ByteUtil.Slice(blob, 20 + halfLength * 7, halfLength * 2);
				Array.Reverse(keyStore.RsaKey.Exponent);
				Array.Reverse(keyStore.RsaKey.Modulus);
				Array.Reverse(keyStore.RsaKey.P);
				Array.Reverse(keyStore.RsaKey.Q);
				Array.Reverse(keyStore.RsaKey.DP);
				Array.Reverse(keyStore.RsaKey.DQ);
				Array.Reverse(keyStore.RsaKey.D);
				// InverseQ is computed as Q⁻¹ mod P from the reversed values instead of being read
				// from the blob.
				BigNumber q = new BigNumber(1, keyStore.RsaKey.Q);
				BigNumber p = new BigNumber(1, keyStore.RsaKey.P);
				keyStore.RsaKey.InverseQ = q.ModInverse(p).ToByteArray();
				return keyStore;
			}
			if (magic == "DSS2")
			{
				keyStore.KeyType = 2;
				// Offsets for a 1024-bit key (byteLength 128): P at 16 (128 bytes), Q at 144 (20),
				// G at 164 (128) and X at 292 (20).
				keyStore.DsaKey.P = ByteUtil.Slice(blob, 16, bitLength / 8);
				keyStore.DsaKey.Q = ByteUtil.Slice(blob, 16 + byteLength, 20);
				keyStore.DsaKey.G = ByteUtil.Slice(blob, 36 + byteLength, byteLength);
				keyStore.DsaKey.X = ByteUtil.Slice(blob, 36 + byteLength * 2, 20);
				Array.Reverse(keyStore.DsaKey.P);
				Array.Reverse(keyStore.DsaKey.Q);
				Array.Reverse(keyStore.DsaKey.G);
				Array.Reverse(keyStore.DsaKey.X);
				// The public value Y is computed as G^X mod P, since only the private value is
				// read from the blob.
				BigNumber g = new BigNumber(1, keyStore.DsaKey.G);
				BigNumber p = new BigNumber(1, keyStore.DsaKey.P);
				BigNumber x = new BigNumber(1, keyStore.DsaKey.X);
				keyStore.DsaKey.Y = g.ModPow(x, p).ToByteArray();
				return keyStore;
			}
			string message = "The certificate could not be decoded: corrupt key blob.";
			throw new CryptoException(280, message);
		}
	}
}
