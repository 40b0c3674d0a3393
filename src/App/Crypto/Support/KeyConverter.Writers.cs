/*
 * Converts keys and certificate requests between in-memory forms and text formats. A CSR is read
 * from a file path or from text, decoded from PEM or DER, checked against the public key it
 * carries, and copied into a KeyMaterial, with an optional OpenSSL-style text dump. Keys described
 * by a KeyAlgorithmSpec are written out in several formats: PKCS#1 or PKCS#8 PEM (optionally
 * password-protected), PuTTY PPK v2, JWK JSON, and OpenSSH or SSH2 public key text. The spec's
 * KeyType chooses the RSA (1), DSA (2), EC (3) or EdDSA (4) branch. Several exporters read the
 * spec's parameter fields directly, and ExportJwk and ParsePublicKey overwrite some of them, so
 * callers should not expect the spec to stay unchanged.
 */
using System;
using KeyMaterial = Sftp.CertificateHandle2;
using System.Collections;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
namespace App.Crypto.Support
{
	partial class KeyConverter
	{
		#region Private Key Parse.

				
		/// <summary>
		/// source may be the path of an existing file or the CSR text itself. details, when
		/// non-null and non-empty, receives the text dump in its first slot. Every decode or
		/// verification failure is rethrown as CacheFormatException, so a returned request always
		/// passed its signature check.
		/// </summary>
		public static KeyMaterial ReadCertificateRequest(string source, string[] details)
		{
			KeyMaterial request = null;

			// If the path exists, source is replaced by the file's text. Otherwise the string
			// itself is treated as PEM or DER content.
			if (ThreadHelper.IsExistingFile(source))
			{
				try { source = TextUtilities.GetString(ReadFileBytes(source)); }
				catch(Exception ex) { throw new CacheFormatException(303, "Failed to open CSR file. (Error: " + CacheFormatException.GetErrorMessage(ex) + ")"); }
			}
			
			// The PEM labels are tried in order. If neither block is found, the string's own bytes
			// go to the decoder as DER.
			byte[] data = DecodePemBlock(source, "NEW CERTIFICATE REQUEST");
			if (data == null) { data = DecodePemBlock(source, "CERTIFICATE REQUEST"); }
			if (data == null) { data = TextUtilities.GetBytes(source); }

			CsrDocument csr = new CsrDocument();

			// The structured decode runs first, so malformed input is reported as a parse error
			// before any signature work starts.
			try { csr.Decode(data); }
			catch (Exception ex) { throw new CacheFormatException(0, "Failed to parse CSR ASN.1 data. (Error: " + CacheFormatException.GetErrorMessage(ex) + ")"); }

			try
			{
				// The signature covers only the encoded request info, which is the first element
				// of the outer sequence. Re-parsing from that element and skipping one element
				// leaves the position at its end, so CopyOfRange keeps exactly the signed
				// encoding, tag and length included.
				Asn1Node node = new Asn1Node(data);
				byte[] infoBytes = node.GetElementBytes(0);
				node = new Asn1Node(infoBytes);
				node.Skip(1);
				byte[] signedData = TextUtilities.CopyOfRange(infoBytes, 0, node.GetPosition());

				// The key that checks the signature is the one inside the request itself. A
				// signature OID unknown to GetHashAlgorithmName throws there, is caught below, and
				// is reported as a verification failure. A leading zero byte is trimmed from the
				// signature value before the check.
				if (!CryptoHelper.VerifyData(ToPublicKeyParameters(csr.RequestInfo.SubjectPublicKeyInfo), CryptoHelper.TrimLeadingZeroByte(csr.Signature.Value), signedData, GetHashAlgorithmName(csr.SignatureAlgorithm.ObjectId.Id)))
				{
					throw new Exception("Verify Failed.");
				}
			}
			catch (Exception ex)
			{
				throw new CacheFormatException(0, "Failed to verify CSR signature. (Error: " + CacheFormatException.GetErrorMessage(ex) + ")");
			}

			// The result is built from the subject public key in SPKI PEM form and then flagged as
			// a request. The remaining fields are copied from the decoded structure.
			request = new KeyMaterial(TextUtilities.GetBytes(ExportPublicKeyPem(csr.RequestInfo.SubjectPublicKeyInfo)));
			request.GetInfo().SetIsRequest(true);
			// The version number is stored as a decimal string. The dump below shows it again, in
			// hex, in the {1} slot.
			request.GetInfo().SetVersion("" + csr.RequestInfo.Version.Number);
			request.GetInfo().SetSignatureAlgorithm(GetAlgorithmDisplayName(csr.SignatureAlgorithm.ObjectId.Id));
			request.GetInfo().SetSubject(ToDistinguishedName(csr.RequestInfo.Subject.Names));
			request.GetInfo().SetSubjectReversed(FormatDistinguishedNameReversed(csr.RequestInfo.Subject.Names, true));
			// The attributes are converted once. The same list is stored on the request and used
			// in the text dump, so the two always match.
			ArrayHelpers.ObjectList attributes = ToObjectList(ReadAttributes(csr.RequestInfo.Attributes));
			request.GetInfo().SetAttributes(attributes);

			if ((details != null) && (details.Length > 0))
			{
				// FormatPublicKeyDetails, the attribute and extension text, and the signature hex
				// are embedded while the template is built. The {0} to {5} markers are filled in
				// afterwards.
				string text = "Certificate Request:\n" +
					"    Data:\n" +
					"        Version: {0} (0x{1})\n" +
					"        Subject: {2}\n" +
					"        Subject Public Key Info:\n" +
					"            Public Key Algorithm: {3}\n" +
					"                Public-Key: ({4} bit)\n" +
					FormatPublicKeyDetails(csr.RequestInfo.SubjectPublicKeyInfo, "                ", AesBlockSize, "\n") +
					"        Attributes:\n" +
					FormatAttributes("        ", attributes) +
					FormatExtensions("        ", csr.RequestInfo.Attributes) +
					"    Signature Algorithm: {5}\n" +
					FormatHexBytes(csr.Signature.Value, "         ", ":", false, AesBlockSize, "\n");

				// Version, subject, algorithm name and key size are read back from the KeyMaterial
				// rather than from the raw CSR. The dump therefore shows what the request object
				// reports, with the raw OIDs appended in parentheses.
				details[0] = text.Replace("{0}", "" + request.GetVersion()).Replace("{1}", TextUtilities.ToHex(csr.RequestInfo.Version.Number)).Replace("{2}", "" + request.GetSubject())
					.Replace("{3}", request.GetPublicKeyAlgorithm() + " (" + csr.RequestInfo.SubjectPublicKeyInfo.AlgorithmInfo.ObjectId.Id + ")").Replace("{4}", "" + request.GetKeySize())
					.Replace("{5}", request.GetSignatureAlgorithm() + " (" + csr.SignatureAlgorithm.ObjectId.Id + ")");
			}

			return request;
		}

		/// <summary>
		/// Writes each byte as two hex digits followed by separator, and begins each line with
		/// prefix. bytesPerLine must be positive, since it is used as a modulus. Example: bytes AB
		/// 01 FF with prefix "  ", separator ":" and bytesPerLine 2 give "  ab:01:\n  ff:\n". Empty
		/// data gives just newLine.
		/// </summary>
		public static string FormatHexBytes(byte[] data, string prefix, string separator, bool upperCase, int bytesPerLine, string newLine)
		{
			StringBuilder builder = new StringBuilder();
			int index = 0;
			char[] digits = upperCase ? new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' }
				: new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };

			while (index < data.Length)
			{
				// A prefix is written at the start of every line, including the first.
				if ((index % bytesPerLine) == 0) { builder.Append(prefix); }
				// The high nibble is shifted down to index the digit table. The low nibble is
				// masked on the next line.
				builder.Append(digits[(data[index] & 0xF0) >> 4]);
				builder.Append(digits[data[index] & LowNibbleMask]);
				builder.Append(separator);
				index++;
				// A line break is added only when a line is full and more bytes follow. This keeps
				// a full last line from producing a blank line before the final newLine.
				if (((index % bytesPerLine) == 0) && (index < data.Length)) { builder.Append(newLine); }
			}
			// The final newLine is always appended, so callers can concatenate blocks directly.
			builder.Append(newLine);

			return builder.ToString();
		}

		/// <summary>
		/// Produces the indented key section of the CSR dump. RSA keys show modulus and exponent,
		/// DSA keys show the public value and the domain parameters P, Q and G, and any other key
		/// type falls back to a raw hex dump of the key value.
		/// </summary>
		public static string FormatPublicKeyDetails(PublicKeyInfo keyInfo, string indent, int bytesPerLine, string newLine)
		{
			StringBuilder builder = new StringBuilder();
			Asn1Value keyData = keyInfo.KeyData;

			if (keyData is RsaPublicKey)
			{
				// A failure inside a branch appends an error marker instead of throwing, so the
				// rest of the dump is still produced.
				try
				{
					builder.Append(indent + "Modulus:\n");
					builder.Append(FormatHexBytes(((RsaPublicKey)keyData).Modulus.Value, indent + "    ", ":", false, bytesPerLine, newLine));
					builder.Append(indent + "Exponent: ");
					// The exponent bytes are read as a positive integer and printed in decimal and
					// hex. Example: bytes 01 00 01 print as "65537 (0x" followed by ToHex's
					// rendering and ")".
					BigIntegerValue exponent = new BigIntegerValue(1, ((RsaPublicKey)keyData).Exponent.Value);
					builder.Append(exponent.LongValue() + " (0x");
					builder.Append(TextUtilities.ToHex(exponent.LongValue()));
					builder.Append(")\n");
				}
				catch (Exception) { builder.Append(indent + "Error!!!"); }
			}
			else if (keyData is DsaPublicKey)
			{
				try
				{
					// DSA domain parameters are stored in the algorithm identifier, not in the key
					// value. They are re-encoded there and decoded with the DSA parameter reader.
					DsaParameterReader parameters = new DsaParameterReader();
					parameters.Decode(keyInfo.AlgorithmInfo.Parameters.Encode());
					builder.Append(indent + "pub:\n");
					builder.Append(FormatHexBytes(((DsaPublicKey)keyData).Value, indent + "    ", ":", false, bytesPerLine, newLine));
					builder.Append(indent + "P:\n");
					builder.Append(FormatHexBytes(parameters.P.Value, indent + "    ", ":", false, bytesPerLine, newLine));
					builder.Append(indent + "Q:\n");
					builder.Append(FormatHexBytes(parameters.Q.Value, indent + "    ", ":", false, bytesPerLine, newLine));
					builder.Append(indent + "G:\n");
					builder.Append(FormatHexBytes(parameters.G.Value, indent + "    ", ":", false, bytesPerLine, newLine));
				}
				catch (Exception) { builder.Append(indent + "Error!!!"); }
			}
			else
			{
				// The fallback branch dumps the raw key value with fixed line settings instead of
				// the caller's bytesPerLine and newLine.
				builder.Append(indent + "Data:\n");
				builder.Append(FormatHexBytes(keyData.Value, indent + "    ", ":", false, AesBlockSize, "\n"));
			}

			return builder.ToString();
		}

		/// <summary>
		/// Returns a boxed RSAParameters or DSAParameters, so callers must check which type they
		/// received. Any other key type, or a failure while reading fields, throws
		/// CacheFormatException.
		/// </summary>
		public static object ToPublicKeyParameters(PublicKeyInfo keyInfo)
		{
			Asn1Value keyData = keyInfo.KeyData;
			DsaParameterReader parameters;
			object result;
			if (keyData is RsaPublicKey)
			{
				try
				{
					// The modulus and exponent are used as the raw big-endian values held in the
					// key structure.
					result = new RSAParameters()
					{
						Modulus = ((RsaPublicKey)keyData).Modulus.Value,
						Exponent = ((RsaPublicKey)keyData).Exponent.Value
					};
				}
				catch (Exception)
				{
					throw new CacheFormatException(0, "Failed to parse RSA public key.");
				}
			}
			else if (keyData is DsaPublicKey)
			{
				try
				{
					parameters = new DsaParameterReader();
					parameters.Decode(keyInfo.AlgorithmInfo.Parameters.Encode());
					// Y comes from the key value, and P, Q and G come from the decoded algorithm
					// parameters. This matches the split used in FormatPublicKeyDetails.
					result = new DSAParameters()
					{
						Y = ((DsaPublicKey)keyData).Value,
						P = parameters.P.Value,
						Q = parameters.Q.Value,
						G = parameters.G.Value
					};
				}
				catch (Exception) { throw new CacheFormatException(0, "Failed to parse DSA public key."); }
			}
			else
			{
				throw new CacheFormatException(0, "Failed to parse public key.");
			}
			return result;
		}

		/// <summary>
		/// Maps a signature algorithm OID to the hash name used by CryptoHelper.VerifyData.
		/// Matching is exact and case-sensitive on the dotted string. Any OID not listed throws.
		/// </summary>
		public static string GetHashAlgorithmName(string oid)
		{
			if (oid.Equals("1.2.840.10040.4.3")) { return "SHA1"; }
			if (oid.Equals("2.16.840.1.101.3.4.3.2")) { return "SHA256"; }
			if (oid.Equals("1.2.840.113549.1.1.5")) { return "SHA1"; }
			if (oid.Equals("1.2.840.113549.1.1.11")) { return "SHA256"; }
			if (oid.Equals("1.2.840.113549.1.1.12")) { return "SHA384"; }
			if (oid.Equals("1.2.840.113549.1.1.13")) { return "SHA512"; }
			throw new CacheFormatException(0, "Unknown signature Hash algorithm: " + oid + ".");
		}

		#endregion Private Key Parse.

		#region Key Writter.

		/// <summary>
		/// Wraps DER private key bytes in a password-encrypted PKCS#8 structure. The bytes are
		/// encrypted with EncryptPemPrivateKey, and the PBES2 parameters (PBKDF2 salt and iteration
		/// count, cipher OID and IV) are written beside the ciphertext. No PRF identifier is
		/// written, which in PBKDF2 parameters means the default HMAC-SHA1, matching the "hmacsha1"
		/// passed below.
		/// </summary>
		public static byte[] EncryptPkcs8Key(string password, byte[] keyData)
		{
			int iterations = 2048;
			string pbes2Oid = "1.2.840.113549.1.5.13";
			string pbkdf2Oid = "1.2.840.113549.1.5.12";
			string cipherOid = "1.2.840.113549.3.7";
			// Salt and IV are fresh random values on each call. They are written into the
			// structure and also passed to the encryption, so a reader can rebuild the same key
			// from the password.
			byte[] salt = CryptoHelper.GenerateRandomBytes(8);
			byte[] iv = CryptoHelper.GenerateRandomBytes(8);
			// inner and outer are reused as the structure is built from the inside out. First
			// SEQ{salt, iterations}, then SEQ{pbkdf2Oid, that}.
			Asn1Node inner = new Asn1Node();
			inner.AddOctetString(salt);
			inner.AddInteger(iterations);
			inner.EndSequence();
			Asn1Node outer = new Asn1Node();
			outer.AddObjectId(pbkdf2Oid);
			outer.AddNode(inner);
			outer.EndSequence();
			// This step collects the key-derivation SEQ and SEQ{cipherOid, iv} into the PBES2
			// parameters sequence. That sequence becomes the content of SEQ{pbes2Oid, params}.
			inner = new Asn1Node();
			inner.AddNode(outer);
			outer = new Asn1Node();
			outer.AddObjectId(cipherOid);
			outer.AddOctetString(iv);
			outer.EndSequence();
			inner.AddNode(outer);
			inner.EndSequence();
			outer = new Asn1Node();
			outer.AddObjectId(pbes2Oid);
			outer.AddNode(inner);
			outer.EndSequence();
			// The outermost sequence holds the algorithm identifier followed by an OCTET STRING of
			// the ciphertext.
			inner = new Asn1Node();
			inner.AddNode(outer);
			// The iteration count, salt and IV must be the same values recorded above, or
			// decryption with the written parameters would fail.
			byte[] encrypted = EncryptPemPrivateKey(keyData, password, "DES-EDE3-CBC", salt, false, "hmacsha1", iterations, iv);
			inner.AddOctetString(encrypted);
			inner.EndSequence();
			return inner.ToByteArray();
		}

		/// <summary>
		/// Parses a PEM private key and writes it back in traditional PKCS#1 form. The output is
		/// encrypted when password is non-empty. Key types other than RSA and DSA give an empty
		/// string, not an exception.
		/// </summary>
		public static string ExportPrivateKeyPem(string pem, string password)
		{
			KeyAlgorithmSpec spec = new KeyAlgorithmSpec();
			LoadPemKey(spec, pem);

			if (spec.KeyType == 1)
			{
				// The RSAParameters are rebuilt from the parsed big integers as unsigned byte
				// arrays. Missing components stay null.
				RsaPrivateKeyData rsaKey = (RsaPrivateKeyData)CreateKeyObject(spec, "");
				RSAParameters rsaParameters;
				rsaParameters = new RSAParameters();
				rsaParameters.Exponent = (rsaKey.PublicExponent == null) ? null : rsaKey.PublicExponent.ToUnsignedByteArray();
				rsaParameters.Modulus = (rsaKey.Modulus == null) ? null : rsaKey.Modulus.ToUnsignedByteArray();
				rsaParameters.D = (rsaKey.PrivateExponent == null) ? null : rsaKey.PrivateExponent.ToUnsignedByteArray();
				rsaParameters.DP = (rsaKey.Exponent1 == null) ? null : rsaKey.Exponent1.ToUnsignedByteArray();
				rsaParameters.DQ = (rsaKey.Exponent2 == null) ? null : rsaKey.Exponent2.ToUnsignedByteArray();
				rsaParameters.P = (rsaKey.Prime1 == null) ? null : rsaKey.Prime1.ToUnsignedByteArray();
				rsaParameters.Q = (rsaKey.Prime2 == null) ? null : rsaKey.Prime2.ToUnsignedByteArray();
				rsaParameters.InverseQ = (rsaKey.Coefficient == null) ? null : rsaKey.Coefficient.ToUnsignedByteArray();
				if (TextUtilities.IsNullOrEmpty(password)) { return ToPkcs1RsaPem(rsaParameters); }
				// The encrypted form reuses the plain PEM. It is encoded, decoded back to DER
				// under the same label, and then re-encoded with encryption headers by
				// EncodePemEncryptedKey.
				byte[] encoded = EncodePemEncryptedKey(TextUtilities.DecodePem(TextUtilities.GetBytes(ToPkcs1RsaPem(rsaParameters)), "RSA PRIVATE KEY"), "RSA PRIVATE KEY", password);
				return TextUtilities.GetString(encoded);
			}
			else if (spec.KeyType == 2)
			{
				DsaPrivateKeyData dsaKey = (DsaPrivateKeyData)CreateKeyObject(spec, "");
				DSAParameters dsaParameters;
				dsaParameters = new DSAParameters();
				dsaParameters.P = (dsaKey.P == null) ? null : dsaKey.P.ToUnsignedByteArray();
				dsaParameters.Q = (dsaKey.Q == null) ? null : dsaKey.Q.ToUnsignedByteArray();
				dsaParameters.G = (dsaKey.G == null) ? null : dsaKey.G.ToUnsignedByteArray();
				dsaParameters.X = (dsaKey.X == null) ? null : dsaKey.X.ToUnsignedByteArray();
				dsaParameters.Y = (dsaKey.Y == null) ? null : dsaKey.Y.ToUnsignedByteArray();
				if (TextUtilities.IsNullOrEmpty(password)) { return ToPkcs1DsaPem(dsaParameters); }
				byte[] dsaEncoded = EncodePemEncryptedKey(TextUtilities.DecodePem(TextUtilities.GetBytes(ToPkcs1DsaPem(dsaParameters)), "DSA PRIVATE KEY"), "DSA PRIVATE KEY", password);
				return TextUtilities.GetString(dsaEncoded);
			}

			return "";
		}

		/// <summary>
		/// Accepts only a "PRIVATE KEY" PEM block. It is re-encoded unchanged when password is
		/// empty, or wrapped by EncryptPkcs8Key under the encrypted label otherwise.
		/// </summary>
		public static string ExportPkcs8PrivateKey(string pem, string password)
		{
			byte[] keyData = TextUtilities.DecodePem(TextUtilities.GetBytes(pem), "PRIVATE KEY");

			if (TextUtilities.IsNullOrEmpty(password)) { return TextUtilities.GetString(TextUtilities.EncodePem(keyData, "PRIVATE KEY")); }

			byte[] encrypted = EncryptPkcs8Key(password, keyData);

			return TextUtilities.GetString(TextUtilities.EncodePem(encrypted, "ENCRYPTED PRIVATE KEY"));
		}

		/// <summary>
		/// Gets a decoded SubjectPublicKeyInfo by exporting the spec as public-key PEM and decoding
		/// that. The PEM step is the only path between the two forms here.
		/// </summary>
		public static PublicKeyInfo ParsePublicKey(KeyAlgorithmSpec spec)
		{
			PublicKeyInfo keyInfo = new PublicKeyInfo();

			// The normalize calls take the spec's key fields by ref, so the caller's spec is
			// changed in place before export.
			if (spec.HasRsaKey()) { CryptoHelper.NormalizeRsaParameters(ref spec.RsaKey); }
			if (spec.HasDsaKey()) { CryptoHelper.NormalizeDsaParameters(ref spec.DsaKey); }

			byte[] data = TextUtilities.DecodePem(TextUtilities.GetBytes(ExportPkcs8Plain(spec)), "PUBLIC KEY");

			keyInfo.Decode(data);

			return keyInfo;
		}

		/// <summary>
		/// Does the reverse of ParsePublicKey. The structure is re-encoded as public-key PEM and
		/// loaded into the existing spec.
		/// </summary>
		public static void AssignPublicKey(KeyAlgorithmSpec spec, PublicKeyInfo keyInfo)
		{
			string pem = TextUtilities.GetAsciiString(TextUtilities.EncodePem(keyInfo.Encode(), "PUBLIC KEY"));
			
			LoadPublicKeyPem(spec, pem);
		}

		/// <summary>
		/// Loads the PEM into a fresh spec and builds the key object with an empty passphrase.
		/// ParsePemKeyData below follows the same steps, and the OpenSSH pair does the same with
		/// LoadOpenSshKey.
		/// </summary>
		public static KeyObject ParsePemKey(string text)
		{
			KeyAlgorithmSpec spec = new KeyAlgorithmSpec();
			LoadPemKey(spec, text);

			return CreateKeyObject(spec, "");
		}

		public static KeyObject ParseOpenSshKey(string text)
		{
			KeyAlgorithmSpec spec = new KeyAlgorithmSpec();
			LoadOpenSshKey(spec, text);

			return CreateKeyObject(spec, "");
		}
		public static KeyObject ParsePemKeyData(string text)
		{
			KeyAlgorithmSpec spec = new KeyAlgorithmSpec();
			LoadPemKey(spec, text);

			return CreateKeyObject(spec, "");
		}

		public static KeyObject ParseOpenSshKeyData(string text)
		{
			KeyAlgorithmSpec spec = new KeyAlgorithmSpec();
			LoadOpenSshKey(spec, text);

			return CreateKeyObject(spec, "");
		}

		/// <summary>
		/// Converts the spec's raw big-endian arrays into key objects. Each array becomes a
		/// positive big integer (sign 1). Null or empty arrays leave that component unset, so
		/// public-only specs give key objects without private parts. An unrecognized KeyType
		/// returns null.
		/// </summary>
		public static KeyObject CreateKeyObject(KeyAlgorithmSpec spec, string passphrase)
		{
			KeyObject key = null;

			if (spec.KeyType == 1)
			{
				RsaPrivateKeyData rsaKey = new RsaPrivateKeyData();
				if ((spec.RsaKey.Modulus != null) && (spec.RsaKey.Modulus.Length > 0)) { rsaKey.Modulus = new BigIntegerValue(1, spec.RsaKey.Modulus); }
				if ((spec.RsaKey.Exponent != null) && (spec.RsaKey.Exponent.Length > 0)) { rsaKey.PublicExponent = new BigIntegerValue(1, spec.RsaKey.Exponent); }
				if ((spec.RsaKey.D != null) && (spec.RsaKey.D.Length > 0)) { rsaKey.PrivateExponent = new BigIntegerValue(1, spec.RsaKey.D); }
				if ((spec.RsaKey.P != null) && (spec.RsaKey.P.Length > 0)) { rsaKey.Prime1 = new BigIntegerValue(1, spec.RsaKey.P); }
				if ((spec.RsaKey.Q != null) && (spec.RsaKey.Q.Length > 0)) { rsaKey.Prime2 = new BigIntegerValue(1, spec.RsaKey.Q); }
				if ((spec.RsaKey.DP != null) && (spec.RsaKey.DP.Length > 0)) { rsaKey.Exponent1 = new BigIntegerValue(1, spec.RsaKey.DP); }
				if ((spec.RsaKey.DQ != null) && (spec.RsaKey.DQ.Length > 0)) { rsaKey.Exponent2 = new BigIntegerValue(1, spec.RsaKey.DQ); }
				if ((spec.RsaKey.InverseQ != null) && (spec.RsaKey.InverseQ.Length > 0)) { rsaKey.Coefficient = new BigIntegerValue(1, spec.RsaKey.InverseQ); }
				rsaKey.SetPassphrase(passphrase);
				key = rsaKey;
			}
			else if (spec.KeyType == 3)
			{
				EcCurveResolver ecKey = new EcCurveResolver();
				// The EC public point and curve are set only when both X and Y are present. A spec
				// with only D keeps the resolver's default curve.
				if ((spec.EcKey.X != null) && (spec.EcKey.Y != null) && (spec.EcKey.X.Length > 0) && (spec.EcKey.Y.Length > 0))
				{
					ecKey.X = new BigIntegerValue(1, spec.EcKey.X);
					ecKey.Y = new BigIntegerValue(1, spec.EcKey.Y);
					ecKey.Curve = spec.EcKey.CurveId;
				}
				if ((spec.EcKey.D != null) && (spec.EcKey.D.Length > 0)) { ecKey.D = new BigIntegerValue(1, spec.EcKey.D); }
				ecKey.SetPassphrase(passphrase);
				key = ecKey;
			}
			else if (spec.KeyType == 4)
			{
				// The EdDSA key takes its comment from the spec attributes. A missing comment
				// becomes an empty string.
				string comment = (string)ThreadHelper.GetValue(spec.Attributes, "comment");
				key = new EdKey(spec.EdKeyInfo.CurveId, spec.EdKeyInfo.PublicKey, spec.EdKeyInfo.PrivateKey, (comment == null) ? "" : comment, passphrase);
			}
			else if (spec.KeyType == 2)
			{
				DsaPrivateKeyData dsaKey = new DsaPrivateKeyData();
				if ((spec.DsaKey.P != null) && (spec.DsaKey.P.Length > 0)) { dsaKey.P = new BigIntegerValue(1, spec.DsaKey.P); }
				if ((spec.DsaKey.Q != null) && (spec.DsaKey.Q.Length > 0)) { dsaKey.Q = new BigIntegerValue(1, spec.DsaKey.Q); }
				if ((spec.DsaKey.G != null) && (spec.DsaKey.G.Length > 0)) { dsaKey.G = new BigIntegerValue(1, spec.DsaKey.G); }
				if ((spec.DsaKey.Y != null) && (spec.DsaKey.Y.Length > 0)) { dsaKey.Y = new BigIntegerValue(1, spec.DsaKey.Y); }
				if ((spec.DsaKey.X != null) && (spec.DsaKey.X.Length > 0)) { dsaKey.X = new BigIntegerValue(1, spec.DsaKey.X); }
				dsaKey.SetPassphrase(passphrase);
				key = dsaKey;
			}

			return key;
		}

		/// <summary>
		/// Writes a PuTTY-User-Key-File-2 text file. password must be non-null: empty means "none",
		/// and anything else means AES-256-CBC. An empty comment is replaced by a key-type prefix
		/// plus the current date as yyyyMMdd.
		/// </summary>
		public static byte[] ExportPuttyKey(KeyAlgorithmSpec spec, string password, string comment)
		{
			string algorithm = "";
			string keyComment = comment;
			string mac = "";
			string encryption = ((password.Length > 0) ? "aes256-cbc" : "none");
			BinaryBuffer privateBlob = new BinaryBuffer();
			BinaryBuffer publicBlob = new BinaryBuffer();
			Asn1TimeCodec timeCodec = new Asn1TimeCodec();
			int keyType = spec.KeyType;
			if (keyType == 1)
			{
				algorithm = KeyConverter.SshRsaName;
				if (keyComment.Length == 0) { keyComment = "rsa-key-" + timeCodec.Format("yyyyMMdd"); }
				// The public blob follows SSH wire order: name, then e and n for RSA, or p, q, g
				// and y for DSA. The private blob for RSA holds d, p, q and the inverse of q.
				publicBlob.WriteString(KeyConverter.SshRsaName);
				publicBlob.WriteBytes(spec.RsaKey.Exponent);
				publicBlob.WriteBytes(spec.RsaKey.Modulus);
				privateBlob.WriteBytes(spec.RsaKey.D);
				privateBlob.WriteBytes(spec.RsaKey.P);
				privateBlob.WriteBytes(spec.RsaKey.Q);
				privateBlob.WriteBytes(spec.RsaKey.InverseQ);
			}
			else if (keyType == 2)
			{
				algorithm = KeyConverter.SshDssName;
				if (keyComment.Length == 0) { keyComment = "dsa-key-" + timeCodec.Format("yyyyMMdd"); }
				publicBlob.WriteString(KeyConverter.SshDssName);
				publicBlob.WriteBytes(spec.DsaKey.P);
				publicBlob.WriteBytes(spec.DsaKey.Q);
				publicBlob.WriteBytes(spec.DsaKey.G);
				publicBlob.WriteBytes(spec.DsaKey.Y);
				privateBlob.WriteBytes(spec.DsaKey.X);
			}
			else if (keyType == 3)
			{
				if (keyComment.Length == 0) { keyComment = "ecdsa-key-" + timeCodec.Format("yyyyMMdd"); }
				int curveId = spec.EcKey.CurveId;
				// Only curve ids 0, 1 and 2 are accepted. Each writes the key type name and then
				// the curve name, and any other curve throws.
				if (curveId == 0)
				{
					algorithm = KeyConverter.EcdsaP256Algorithm;
					publicBlob.WriteString(KeyConverter.EcdsaP256Algorithm);
					publicBlob.WriteString("nistp256");
				}
				else if (curveId == 1)
				{
					algorithm = KeyConverter.EcdsaP384Algorithm;
					publicBlob.WriteString(KeyConverter.EcdsaP384Algorithm);
					publicBlob.WriteString("nistp384");
				}
				else if (curveId == 2)
				{
					algorithm = KeyConverter.EcdsaP521Algorithm;
					publicBlob.WriteString(KeyConverter.EcdsaP521Algorithm);
					publicBlob.WriteString("nistp521");
				}
				else
				{
					throw new CacheFormatException(283, "Unsupported algorithm.");
				}
				byte[] point;

				// The public point is written uncompressed. For the private part, D is written
				// with WriteBlock.
				point = spec.EcKey.EncodePoint(false);
				publicBlob.WriteBytes(point);
				privateBlob.WriteBlock(spec.EcKey.D, 0, spec.EcKey.D.Length);
			}
			else if (keyType == 4)
			{
				byte[] publicKey = spec.EdKeyInfo.PublicKey;
				string name = (spec.EdKeyInfo.CurveId == 3) ? KeyConverter.SshEd25519Name : KeyConverter.SshEd448Name;
				algorithm = name;
				if (keyComment.Length == 0) { keyComment = ((spec.EdKeyInfo.CurveId == 3) ? "ed25519-key-" : "ed448-key-") + timeCodec.Format("yyyyMMdd"); }
				publicBlob.WriteString(name);
				publicBlob.WriteBytes(publicKey);
				byte[] privateKey = spec.EdKeyInfo.PrivateKey;
				// The EdDSA private key is written as an explicit 32-bit length followed by the
				// raw bytes.
				privateBlob.WriteInt32(privateKey.Length);
				privateBlob.WriteRaw(privateKey);
			}
			else
			{
				throw new CacheFormatException("Unsupported key algorithm.");
			}

			if (password.Length > 0)
			{
				// When encrypting, the private blob is rounded up to a whole cipher block. Example
				// with a 16-byte block: 147 bytes round to 160, so 13 padding bytes are needed.
				int paddedLength = (privateBlob.Length() + AesBlockSize - 1) / AesBlockSize * AesBlockSize;
				int padding = paddedLength - privateBlob.Length();
				if (padding > 0)
				{
					try
					{
						// The padding bytes are taken from the SHA-1 hash of the unpadded blob.
						// This step must run before the MAC, because the MAC covers the padded
						// plaintext.
						byte[] padBytes = HashUtils.ComputeHash("SHA1", privateBlob.ToArray());
						privateBlob.Append(padBytes, 0, padding);
					}
					catch (CryptographicException ex) { throw new CacheFormatException(283, CacheFormatException.GetErrorMessage(ex)); }
				}
			}

			try
			{
				// The MAC key is the SHA-1 hash of the fixed label, with the password appended
				// when one is set.
				ByteBuffer3 macKeySource = new ByteBuffer3();
				macKeySource.AppendAscii("putty-private-key-file-mac-key");
				if (password.Length > 0) { macKeySource.Append(password); }
				// The MAC input is algorithm, encryption, comment, public blob and private blob,
				// each length-prefixed. This order matches the headers written at the end.
				BinaryBuffer macData = new BinaryBuffer();
				macData.WriteString(algorithm);
				macData.WriteString(encryption);
				macData.WriteString(keyComment);
				macData.WriteBytes(publicBlob.ToArray());
				macData.WriteBytes(privateBlob.ToArray());
				KeyedHashAlgorithm hmac = CryptoHelper.CreateKeyedHashAlgorithm("HMACSHA1");
				hmac.Initialize();
				CryptoHelper.SetKeyedHashKey(hmac, HashUtils.ComputeHash("SHA1", macKeySource.ToArray()));
				hmac.TransformFinalBlock(macData.ToArray(), 0, macData.Length());
				mac = TextUtilities.ToHexString(CryptoHelper.GetHashValue(hmac));
			}
			catch (CryptographicException ex) { throw new CacheFormatException(283, CacheFormatException.GetErrorMessage(ex)); }

			ByteBuffer3 privateData = new ByteBuffer3();
			if (password.Length > 0)
			{
				try
				{
					byte[] key = new byte[32];
					byte[] iv = new byte[AesBlockSize];
					byte[] data = privateBlob.ToArray();
					if (TextUtilities.EqualsIgnoreCase(encryption, "aes256-cbc"))
					{
						SymmetricAlgorithm cipher = CryptoHelper.CreateSymmetricAlgorithm("aes");
						BinaryBuffer hashInput = new BinaryBuffer();
						// The AES key comes from SHA-1 over a 32-bit counter 0 plus the UTF-8
						// password, and then over counter 1 plus the password. Bytes from the two
						// hashes are concatenated into the 32-byte key.
						hashInput.WriteInt32(0);
						hashInput.WriteRaw(TextUtilities.GetUtf8Bytes(password));
						byte[] firstHash = HashUtils.ComputeHash("SHA1", hashInput.ToArray());
						hashInput.Clear();
						hashInput.WriteInt32(1);
						hashInput.WriteRaw(TextUtilities.GetUtf8Bytes(password));
						byte[] secondHash = HashUtils.ComputeHash("SHA1", hashInput.ToArray());
						ArrayHelpers.ByteBuffer.Copy(firstHash, 0, key, 0, Sha1DigestLength);
						ArrayHelpers.ByteBuffer.Copy(secondHash, 0, key, Sha1DigestLength, KeyTailLength);
						// The IV is all zeros. Padding is turned off because the blob was already
						// padded to a block multiple above, so no extra block is added.
						ArrayHelpers.ArrayUtil.Fill<byte>(iv, 0);
						CryptoHelper.SetCipherMode(cipher, CipherMode.CBC);
						CryptoHelper.SetPaddingMode(cipher, PaddingMode.None);
						ICryptoTransform transform = cipher.CreateEncryptor(key, iv);
						try
						{
							data = transform.TransformFinalBlock(data, 0, data.Length);
							privateData.AppendBytes(data);
						}
						catch(Exception ex) { throw new CacheFormatException(283, CacheFormatException.GetErrorMessage(ex)); }
					}
				}
				catch (CryptographicException ex) { throw new CacheFormatException(271, "Failed to encode PPK private key: " + CacheFormatException.GetErrorMessage(ex)); }
			}
			else { privateData.AppendBytes(privateBlob.ToArray()); }

			// Both blobs are base64-encoded and wrapped at 64 characters per line. That is 48
			// source bytes per line, which is what the line counts below rely on.
			Base64Encoder publicEncoder = new Base64Encoder(null, new object());
			publicEncoder.Write(publicBlob.ToArray(), 0, publicBlob.Length());
			publicEncoder.SetLineMode(1);
			publicEncoder.SetLineLength(64);
			publicEncoder.SetLineEnding(2);

			Base64Encoder privateEncoder = new Base64Encoder(null, new object());
			privateEncoder.Write(privateData.ToArray(), 0, privateData.Length());
			privateEncoder.SetLineMode(1);
			privateEncoder.SetLineLength(64);
			privateEncoder.SetLineEnding(2);

			string publicLines = TextUtilities.GetAsciiString(publicEncoder.GetEncoded());
			// The trailing line break is removed so that the "\r\n" added when the file is
			// assembled does not leave an empty line.
			if (publicLines.EndsWith("\r\n", StringComparison.Ordinal)) { publicLines = TextUtilities.Substring(publicLines, 0, publicLines.Length - 2); }

			string privateLines = TextUtilities.GetAsciiString(privateEncoder.GetEncoded());
			if (privateLines.EndsWith("\r\n", StringComparison.Ordinal)) { privateLines = TextUtilities.Substring(privateLines, 0, privateLines.Length - 2); }

			// Line counts round up by 48 bytes per line. Example: a 279-byte public blob gives
			// (279 + 47) / 48 = 6 lines. The private count uses the encrypted length, which equals
			// the padded length when encrypting.
			return TextUtilities.GetBytes("PuTTY-User-Key-File-2: " + algorithm + "\r\n" + "Encryption: " + encryption + "\r\n" + "Comment: " + keyComment + "\r\n" + "Public-Lines: " + (publicBlob.Length() + 47) / 48 + "\r\n" +
				publicLines + "\r\n" + "Private-Lines: " + (privateData.Length() + 47) / 48 + "\r\n" + privateLines + "\r\n" + "Private-MAC: " + mac + "\r\n");
		}

		/// <summary>
		/// Builds JWK JSON by appending text. kty, the key members and, when includePrivate is set,
		/// the private members are written, followed by any extra members stored in the spec
		/// attributes. Unsupported key types or curves throw CacheFormatException.
		/// </summary>
		public static string ExportJwk(KeyAlgorithmSpec spec, bool includePrivate)
		{
			ByteBuffer3 builder = new ByteBuffer3();
			builder.Append("{");
			if (spec.KeyType == 1)
			{
				builder.Append("\"kty\":\"RSA\"");
				// Big-endian values have leading zero bytes trimmed before base64url encoding.
				builder.Append(",\"n\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.Modulus)) + "\"");
				builder.Append(",\"e\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.Exponent)) + "\"");
				if (includePrivate)
				{
					// The private RSA parameters are written back into spec.RsaKey, so the
					// caller's spec changes as a side effect.
					spec.RsaKey = spec.GetRsaPrivateParameters();
					builder.Append(",\"d\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.D)) + "\"");
					builder.Append(",\"p\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.P)) + "\"");
					builder.Append(",\"q\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.Q)) + "\"");
					builder.Append(",\"dp\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.DP)) + "\"");
					builder.Append(",\"dq\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.DQ)) + "\"");
					builder.Append(",\"qi\":\"" + TextUtilities.Base64UrlEncode(TrimLeadingZeros(spec.RsaKey.InverseQ)) + "\"");
				}
			}
			else if (spec.KeyType == 3)
			{
				builder.Append("\"kty\":\"EC\"");
				if (spec.EcKey.CurveId == 0) { builder.Append(",\"crv\":\"P-256\""); }
				else if (spec.EcKey.CurveId == 1) { builder.Append(",\"crv\":\"P-384\""); }
				else if (spec.EcKey.CurveId == 2) { builder.Append(",\"crv\":\"P-521\""); }
				else if (spec.EcKey.CurveId == KeyConverter.EnumeratedTag) { builder.Append(",\"crv\":\"secp256k1\""); }
				else if (spec.EcKey.CurveId == KeyConverter.BrainpoolP256CurveId) { builder.Append(",\"crv\":\"BP-256\""); }
				else if (spec.EcKey.CurveId == KeyConverter.AesBlockSize) { builder.Append(",\"crv\":\"BP-384\""); }
				else if (spec.EcKey.CurveId == KeyConverter.BrainpoolP512CurveId) { builder.Append(",\"crv\":\"BP-512\""); }
				else { throw new CacheFormatException(283, "Unsupported algorithm."); }

				// EC coordinates are left-padded to the curve's field size, so short values keep
				// full length.
				byte[] xBytes = AsnKeyBuilder.PadToLength(spec.EcKey.X, spec.EcKey.GetFieldSize());
				byte[] yBytes = AsnKeyBuilder.PadToLength(spec.EcKey.Y, spec.EcKey.GetFieldSize());
				builder.Append(",\"x\":\"" + TextUtilities.Base64UrlEncode(xBytes) + "\"");
				builder.Append(",\"y\":\"" + TextUtilities.Base64UrlEncode(yBytes) + "\"");

				// D is padded whether or not it is included in the output.
				byte[] dBytes = AsnKeyBuilder.PadToLength(spec.EcKey.D, spec.EcKey.GetFieldSize());
				if (includePrivate) { builder.Append(",\"d\":\"" + TextUtilities.Base64UrlEncode(dBytes) + "\""); }
			}
			else if (spec.KeyType == 4)
			{
				builder.Append("\"kty\":\"OKP\"");
				if (spec.EdKeyInfo.CurveId == 3) { builder.Append(",\"crv\":\"Ed25519\""); }
				else if (spec.EdKeyInfo.CurveId == 4) { builder.Append(",\"crv\":\"Ed448\""); }
				else if (spec.EdKeyInfo.CurveId == 5) { builder.Append(",\"crv\":\"X25519\""); }
				else if (spec.EdKeyInfo.CurveId == 6) { builder.Append(",\"crv\":\"X448\""); }
				else { throw new CacheFormatException(283, "Unsupported algorithm."); }

				// For OKP keys the public and private keys are written as raw bytes, without
				// trimming.
				builder.Append(",\"x\":\"" + TextUtilities.Base64UrlEncode(spec.EdKeyInfo.PublicKey) + "\"");
				if (includePrivate) { builder.Append(",\"d\":\"" + TextUtilities.Base64UrlEncode(spec.EdKeyInfo.PrivateKey) + "\""); }
			}
			else
			{
				throw new CacheFormatException(288, "Unsupported key algorithm.");
			}

			// Stored attributes named "JWK_" are added as extra members. Members already written
			// above are skipped so none appears twice.
			if ((spec.Attributes != null) && (ThreadHelper.GetCount(spec.Attributes) > 0))
			{
				IEnumerator keys = ThreadHelper.GetKeys(spec.Attributes);
				while (keys.MoveNext())
				{
					string name = (string)keys.Current;
					if (name.StartsWith("JWK_", StringComparison.Ordinal))
					{
						// The character after "JWK_" is the value type, and the member name starts
						// at index 6. Example: "JWK_2_kid" gives type 2 and member "kid". Type 5
						// writes null, type 2 writes a quoted string, and any other type writes
						// the value unquoted.
						int valueType = (int)TextUtilities.ParseLong(TextUtilities.Substring(name, 4, 5));
						name = TextUtilities.SubstringFrom(name, 6);
						if ("kty".Equals(name)) { continue; }
						else if ((spec.KeyType == 1) && ("n".Equals(name) || "e".Equals(name) || "d".Equals(name) || "p".Equals(name))) { continue; }
						else if ("q".Equals(name) || "dp".Equals(name) || "dq".Equals(name) || "qi".Equals(name)) { continue; }
						else if ((spec.KeyType == 3) && ("crv".Equals(name) || "x".Equals(name) || "y".Equals(name) || "d".Equals(name))) { continue; }
						else if ((spec.KeyType == 4) && ("crv".Equals(name) || "x".Equals(name) || "d".Equals(name))) { continue; }
						else if (valueType == 5) { builder.AppendFormat(",\"%s\":null", new object[] { name }); }
						else if (valueType == 2) { builder.AppendFormat(",\"%s\":\"%s\"", new object[] { name, ThreadHelper.GetValue(spec.Attributes, keys.Current) }); }
						else { builder.AppendFormat(",\"%s\":%s", new object[] { name, ThreadHelper.GetValue(spec.Attributes, keys.Current) }); }
					}
				}
			}
			builder.Append("}");

			return builder.GetText();
		}

		/// <summary>
		/// A private spec goes through the encrypted path with an empty password, which returns
		/// unencrypted private PKCS#8. A public spec gives public-key PEM.
		/// </summary>
		public static string ExportPkcs8(KeyAlgorithmSpec spec)
		{
			if (!spec.IsPrivate()) { return ExportPkcs8Plain(spec); }
			else { return ExportPkcs8Encrypted(spec, ""); }
		}

		/// <summary>
		/// Only public parameters are exported, whatever private parts the spec holds.
		/// </summary>
		public static string ExportPkcs8Plain(KeyAlgorithmSpec spec)
		{
			switch (spec.KeyType)
			{
				case 1: return ToPkcs8RsaPem(spec.GetRsaPublicParameters());
				case 2: return ToPkcs8DsaPem(spec.GetDsaPublicParameters());
				case 3: return ToPkcs8EcPem(spec.GetEcPublicKey(), true);
				case 4: return ToPkcs8EdPem(spec.GetEdPublicKey(), true);
				default: throw new CacheFormatException(288, "Cannot export to PKCS8.");
			}
		}

		/// <summary>
		/// The private key is first written as plain PKCS#8 PEM. With a non-empty password, that
		/// PEM is decoded back to DER and wrapped by EncryptPkcs8Key under the encrypted label.
		/// </summary>
		public static string ExportPkcs8Encrypted(KeyAlgorithmSpec spec, string password)
		{
			string pem;
			switch (spec.KeyType)
			{
				case 1: pem = ToPkcs8RsaPem(spec.GetRsaPrivateParameters()); break;
				case 2: pem = ToPkcs8DsaPem(spec.GetDsaPrivateParameters()); break;
				case 3: pem = ToPkcs8EcPem(spec.GetEcPrivateKey(), false); break;
				case 4: pem = ToPkcs8EdPem(spec.GetEdPrivateKey(), false); break;
				default: throw new CacheFormatException(288, "Cannot export to PKCS8.");
			}

			if (TextUtilities.IsNullOrEmpty(password)) { return pem; }

			byte[] keyData = TextUtilities.DecodePem(TextUtilities.GetBytes(pem), "PRIVATE KEY");
			byte[] encrypted = EncryptPkcs8Key(password, keyData);

			return TextUtilities.GetString(TextUtilities.EncodePem(encrypted, "ENCRYPTED PRIVATE KEY"));
		}

		/// <summary>
		/// This works the same way as ExportPkcs8, but only for RSA and DSA. Other key types throw
		/// from the called exporters.
		/// </summary>
		public static string ExportPkcs1(KeyAlgorithmSpec spec)
		{
			if (!spec.IsPrivate()) { return ExportPkcs1Plain(spec); }
			else { return ExportPkcs1Encrypted(spec, ""); }
		}

		public static string ExportPkcs1Plain(KeyAlgorithmSpec spec)
		{
			if (spec.KeyType == 1) { return ToPkcs1RsaPem(spec.GetRsaPublicParameters()); }
			else if (spec.KeyType == 2) { return ToPkcs1DsaPem(spec.GetDsaPublicParameters()); }
			else { throw new CacheFormatException(288, "Cannot export to PKCS#1."); }
		}

		/// <summary>
		/// The password handling matches ExportPrivateKeyPem, but the parameters come directly from
		/// the spec instead of from parsed PEM.
		/// </summary>
		public static string ExportPkcs1Encrypted(KeyAlgorithmSpec spec, string password)
		{
			if (spec.KeyType == 1)
			{
				RSAParameters rsaParameters = spec.GetRsaPrivateParameters();
				if (TextUtilities.IsNullOrEmpty(password)) { return ToPkcs1RsaPem(rsaParameters); }
				byte[] encoded = EncodePemEncryptedKey(TextUtilities.DecodePem(TextUtilities.GetBytes(ToPkcs1RsaPem(rsaParameters)), "RSA PRIVATE KEY"), "RSA PRIVATE KEY", password);
				return TextUtilities.GetString(encoded);
			}
			else if (spec.KeyType == 2)
			{
				DSAParameters dsaParameters = spec.GetDsaPrivateParameters();
				if (TextUtilities.IsNullOrEmpty(password)) { return ToPkcs1DsaPem(dsaParameters); }
				byte[] dsaEncoded = EncodePemEncryptedKey(TextUtilities.DecodePem(TextUtilities.GetBytes(ToPkcs1DsaPem(dsaParameters)), "DSA PRIVATE KEY"), "DSA PRIVATE KEY", password);
				return TextUtilities.GetString(dsaEncoded);
			}
			else { throw new CacheFormatException(288, "Cannot export to PKCS#1."); }
		}

		/// <summary>
		/// Builds the SSH public key blob in wire format. It is returned either in SSH2 armored
		/// form, wrapped at width, or as a one-line OpenSSH entry. A null comment is treated as
		/// empty.
		/// </summary>
		public static string ExportSshPublicKey(KeyAlgorithmSpec spec, bool ssh2Format, int width, string comment)
		{
			if (comment == null) { comment = ""; }
			BinaryBuffer blob = new BinaryBuffer();
			if (spec.KeyType == 1)
			{
				blob.WriteString(KeyConverter.SshRsaName);
				blob.WriteBytes(spec.RsaKey.Exponent);
				blob.WriteBytes(spec.RsaKey.Modulus);
			}
			else if (spec.KeyType == 2)
			{
				blob.WriteString(KeyConverter.SshDssName);
				blob.WriteBytes(spec.DsaKey.P);
				blob.WriteBytes(spec.DsaKey.Q);
				blob.WriteBytes(spec.DsaKey.G);
				blob.WriteBytes(spec.DsaKey.Y);
			}
			else if (spec.KeyType == 3)
			{
				if (spec.EcKey.GetCurveId() == 0) { blob.WriteString(KeyConverter.EcdsaP256Algorithm); }
				else if (spec.EcKey.GetCurveId() == 1) { blob.WriteString(KeyConverter.EcdsaP384Algorithm); }
				else if (spec.EcKey.GetCurveId() == 2) { blob.WriteString(KeyConverter.EcdsaP521Algorithm); }
				else { throw new CacheFormatException(288, "Unsupported key algorithm"); }
				// The curve name follows the key type name. The coordinates are padded to the
				// field size before the uncompressed point is encoded.
				blob.WriteString(EcCurveResolver.GetCurveName(spec.EcKey.GetCurveId()));
				AsnKeyBuilder point = new AsnKeyBuilder();
				point.CurveId = spec.EcKey.GetCurveId();
				point.X = AsnKeyBuilder.PadToLength(spec.EcKey.X, point.GetFieldSize());
				point.Y = AsnKeyBuilder.PadToLength(spec.EcKey.Y, point.GetFieldSize());
				blob.WriteBytes(point.EncodePoint(false));
			}
			else if (spec.KeyType == 4)
			{
				if (spec.EdKeyInfo.GetCurveId() == 3) { blob.WriteString(KeyConverter.SshEd25519Name); }
				else if (spec.EdKeyInfo.GetCurveId() == 4) { blob.WriteString(KeyConverter.SshEd448Name); }
				else { throw new CacheFormatException(288, "Invalid EdDSA algorithm."); }

				blob.WriteBytes(spec.EdKeyInfo.PublicKey);
			}
			else
			{
				throw new CacheFormatException(288, "Unsupported key algorithm");
			}

			// The SSH2 form puts the blob under the given label along with the width and comment.
			// The one-line form is built below.
			if (ssh2Format) { return TextUtilities.GetString(TextUtilities.EncodeSsh2PublicKey(blob.ToArray(), "SSH2 PUBLIC KEY", 4, width, comment)); }
			else
			{
				// Unsupported curves already threw while the blob was built, so each case reaching
				// here sets a prefix.
				string line = "";
				if (spec.KeyType == 1) { line = "ssh-rsa "; }
				else if (spec.KeyType == 2) { line = "ssh-dss "; }
				else if (spec.KeyType == 3)
				{
					if (spec.EcKey.GetCurveId() == 0) { line = "ecdsa-sha2-nistp256 "; }
					else if (spec.EcKey.GetCurveId() == 1) { line = "ecdsa-sha2-nistp384 "; }
					else if (spec.EcKey.GetCurveId() == 2) { line = "ecdsa-sha2-nistp521 "; }
				}
				else if (spec.KeyType == 4)
				{
					if (spec.EdKeyInfo.GetCurveId() == 3) { line = "ssh-ed25519 "; }
					else if (spec.EdKeyInfo.GetCurveId() == 4) { line = "ssh-ed448 "; }
				}

				// Line breaks added by the base64 encoder are removed so the key stays on one
				// line.
				line += TextUtilities.GetAsciiString(TextUtilities.Base64Encode(blob.ToArray())).Replace("\r\n", "");

				// The comment is appended after a single space only when non-empty, so there is no
				// trailing space otherwise.
				if (comment.Length > 0) { line = line + " " + comment; }
				return line;
			}
		}

		#endregion Key Writter.
	}
}
