/*
 * Converts keys and certificate requests between text and binary encodings. It reads a certificate
 * signing request from a file or from PEM/DER text, checks its signature, and loads it into a
 * CertificateManager, optionally producing a readable dump. It also writes keys as PKCS#1 or
 * PKCS#8 PEM (optionally password-protected), as a PuTTY PPK file and as JWK JSON. In the
 * conversion and export methods, the numeric KeyType on KeyMaterial chooses the branch: 1 for RSA,
 * 2 for DSA, 3 for ECDSA and 4 for EdDSA. CreateKeyFromState turns that state into validated key
 * objects, and ToSeparatedHex is the shared hex formatter behind DescribePublicKey and the request
 * dump.
 */
using FileSystem;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Certificates
{
	internal partial class CertificateEncoder
	{
		/// <summary>
		/// Reads a whole file into memory in chunks. A missing file is not an error and returns
		/// ConfigurableProvider.EmptyBytes. Any failure while opening or reading becomes
		/// CngException 305, naming the file; the original exception's message is not kept.
		/// </summary>
		public static byte[] ReadFileBytes(string path)
		{
			FileHandle file = new FileHandle(path);
			if (!file.Exists()) return ConfigurableProvider.EmptyBytes;
			// The chunk size is 1 << (6 + 10) = 65536 bytes, because + binds tighter than << in
			// C#.
			ByteBuffer buffer = new ByteBuffer(); byte[] chunk = new byte[1 << 6 + 10]; int read = 0; FileReader reader = null;
			try
			{
				reader = new FileReader(file);
				// Loops until Read returns 0 or less. Only the first `read` bytes of each chunk
				// are appended, so a short final read does not copy stale bytes left from the
				// previous chunk.
				while ((read = reader.Read(chunk)) > 0)
				{
					buffer.AppendRange(chunk, 0, read);
				}
				// The reader is closed here on success and again in the finally block. Exceptions
				// from that second close are swallowed, so a double close cannot replace the
				// result or the 305 error.
				reader.Close();
			} catch (Exception) { throw new CngException(305, "Could not read file (" + file.GetName() + ")."); }
			finally { if (reader != null) { try { reader.Close(); } catch (Exception) { } } }
			return buffer.ToArray();
		}
		/// <summary>
		/// The request argument is either a path or the request text itself; an existing file wins.
		/// Labelled PEM is tried first, and otherwise the text's bytes are taken as raw DER. After
		/// decoding, the signature is checked before anything is built. Each stage wraps its error
		/// in its own CngException (303 for the file, 0 for parsing and verification). The report
		/// is written to output[0] only when output is non-null and non-empty.
		/// </summary>
		public static CertificateManager ParseCertificateRequest(string request, string[] output)
		{
			CertificateManager manager = null;
			if (new FileHandle(request).Exists())
			{
				try
				{
					// From here on, request holds the file contents instead of the path. The PEM
					// and DER fallbacks below therefore work the same for both kinds of input.
					request = ByteArrayHelper.ToText(ReadFileBytes(request));
				}
				catch (Exception ex)
				{
					throw new CngException(303, "Failed to open CSR file. (Error: " + CngException.GetMessage(ex) + ")");
				}
			}
			// Both PEM labels are accepted, the one with NEW first. A null result from GetPemData
			// means the label was not found and moves to the next fallback.
			byte[] der = GetPemData(request, "NEW CERTIFICATE REQUEST"); if (der == null) { der = GetPemData(request, "CERTIFICATE REQUEST"); }
			if (der == null) { der = ByteArrayHelper.ToBytes(request); }
			KeyContainer csr = new KeyContainer();
			// DecodeComplete fills the Header, Body and Attributes parts of csr that the signature
			// check and certificate setup below read from.
			try { csr.DecodeComplete(der); } catch (Exception ex) { throw new CngException(0, "Failed to parse CSR ASN.1 data. (Error: " + CngException.GetMessage(ex) + ")"); }
			try
			{
				// Verify Signature ________________________________ 
				AsnBuffer asn = new AsnBuffer(der); byte[] requestInfo = asn.ReadBytesAt(0); asn = new AsnBuffer(requestInfo); asn.SkipElements(1);
				// signedData is the leading part of requestInfo up to the end of its first
				// element. These are the bytes the signature must cover, and they are checked
				// against csr.Attributes.Content (with its leading zero stripped), using the hash
				// named by the OID in csr.Body.
				byte[] signedData = ByteArrayHelper.SubArray(requestInfo, 0, asn.GetPosition());
				// GetPublicKeyParameters only handles RSA and DSA keys, and
				// MapSignatureHashAlgorithm throws on unknown OIDs. Both failures end up in the
				// same "Failed to verify CSR signature" error.
				if (!CryptoCompat.VerifyData(GetPublicKeyParameters(csr.Header.PublicKeyInfo), CryptoCompat.StripLeadingZero(csr.Attributes.Content), signedData, MapSignatureHashAlgorithm(csr.Body.Oid.Value))) { throw new Exception("Verify Failed."); }
			}
			catch (Exception ex) { throw new CngException(0, "Failed to verify CSR signature. (Error: " + CngException.GetMessage(ex) + ")"); }
			// Certificate ________________________________ 
			manager = new CertificateManager(ByteArrayHelper.ToBytes(PublicKeyToPem(csr.Header.PublicKeyInfo))); manager.GetCertificate().SetIsRequest(true); manager.GetCertificate().SetVersion(csr.Header.Version.Value.ToString() ?? "");
			manager.GetCertificate().SetSignatureAlgorithm(GetSignatureAlgorithmName(csr.Body.Oid.Value));
			manager.GetCertificate().SetSubject(FormatDistinguishedName(csr.Header.Subject.Names));
			manager.GetCertificate().SetSubjectReversed(FormatDistinguishedNameReversed(csr.Header.Subject.Names, true));
			// The extension request attribute is parsed once, and the same list goes both to the
			// certificate and to the report's Attributes section.
			ObjectList extensions = BuildExtensionList(ParseExtensionRequest(csr.Header.RequestAttributes));
			manager.GetCertificate().SetExtensions(extensions);
			if (output != null && output.Length > 0)
			{
				// The hex sections are built into the template first. The numbered placeholders
				// are filled afterwards by Replace, in order from {0} to {5}.
				string template = "Certificate Request:\n    Data:\n" +
					"        Version: {0} (0x{1})\n" +
					"        Subject: {2}\n" +
					"        Subject Public Key Info:\n" +
					"            Public Key Algorithm: {3}\n" +
					"                Public-Key: ({4} bit)\n" + DescribePublicKey(csr.Header.PublicKeyInfo, "                ", AesBlockSize, "\n") +
					"        Attributes:\n" + FormatRequestedExtensions("        ", extensions) + FormatExtensions("        ", csr.Header.RequestAttributes) +
					"    Signature Algorithm: {5}\n" + ToSeparatedHex(csr.Attributes.Content, "         ", ":", false, AesBlockSize, "\n");

				// {0} and {1} show the request's version as decimal and as hex. {2} is filled from
				// manager.GetIssuerDistinguishedName, and {3} and {5} add the OID in parentheses
				// after the algorithm name.
				output[0] = template.Replace("{0}", csr.Header.Version.Value.ToString() ?? "")
					.Replace("{1}", ByteArrayHelper.IntToHex(csr.Header.Version.Value))
					.Replace("{2}", manager.GetIssuerDistinguishedName())
					.Replace("{3}", manager.GetKeyAlgorithmName() + " (" + csr.Header.PublicKeyInfo.AlgorithmId.Oid.Value + ")")
					.Replace("{4}", manager.GetKeySize().ToString() ?? "")
					.Replace("{5}", GetSignatureAlgorithmName(csr.Body.Oid.Value) + " (" + csr.Body.Oid.Value + ")");
			}
			return manager;
		}
		/// <summary>
		/// Writes each byte as two hex digits followed by separator, and starts a new prefixed line
		/// every bytesPerLine bytes. For example, bytes AB 01 FF with prefix "  ", separator ":"
		/// and two bytes per line give "  ab:01:" + lineEnd + "  ff:" + lineEnd. Empty data yields
		/// just lineEnd. bytesPerLine must be nonzero, or the % throws DivideByZeroException.
		/// </summary>
		public static string ToSeparatedHex(byte[] data, string prefix, string separator, bool upperCase, int bytesPerLine, string lineEnd)
		{
			StringBuilder text = new StringBuilder(); int index = 0; char[] digits = upperCase ? new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' } : new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
			while (index < data.Length)
			{
				if (index % bytesPerLine == 0)
				{
					text.Append(prefix);
				}
				// The high nibble comes first: (0xAB & 0xF0) >> 4 = 0xA, then 0xAB & 0xF = 0xB.
				text.Append(digits[(data[index] & 0xf0) >> 4]);
				text.Append(digits[data[index] & 0xf]);
				text.Append(separator);
				index++;
				// The line break is added only when more bytes follow. The final line then gets
				// exactly one lineEnd from the Append after the loop, not two.
				if ((index % bytesPerLine) == 0 && index < data.Length)
				{
					text.Append(lineEnd);
				}
			}
			text.Append(lineEnd);
			return text.ToString();
		}
		/// <summary>
		/// Builds the indented key section of the request dump. RSA keys list modulus and exponent,
		/// DSA keys list the public value and the P, Q and G domain parameters, and any other key
		/// is dumped as raw data. A failure inside the RSA or DSA branch appends an error marker to
		/// the partial text instead of throwing.
		/// </summary>
		public static string DescribePublicKey(SubjectPublicKeyInfo info, string indent, int bytesPerLine, string lineEnd)
		{
			StringBuilder text = new StringBuilder();
			Asn1Element publicKey = info.PublicKey;
			if (publicKey is RsaPublicKey rsa)
			{
				try
				{
					text.Append(indent + "Modulus:\n");
					text.Append(ToSeparatedHex(rsa.Modulus.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
					text.Append(indent + "Exponent: ");
					// The exponent is shown as an int. IntValue is used both for the decimal text
					// and for the hex text in parentheses.
					BigNumber exponent = new BigNumber(1, rsa.Exponent.Content);
					text.Append(exponent.IntValue().ToString() + " (0x");
					text.Append(ByteArrayHelper.IntToHex(exponent.IntValue())); text.Append(")\n");
				}
				catch (Exception) { text.Append(indent + "Error!!!"); }
			}
			else if (publicKey is Asn1BigInteger dsaY)
			{
				try
				{
					// For DSA, only the public value Y sits in the key field. P, Q and G are
					// decoded from the algorithm identifier's parameters.
					DsaParameters parameters = new DsaParameters(); parameters.DecodeComplete(info.AlgorithmId.Parameters.GetBytes());
					text.Append(indent + "pub:\n");
					text.Append(ToSeparatedHex(dsaY.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
					text.Append(indent + "P:\n");
					text.Append(ToSeparatedHex(parameters.P.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
					text.Append(indent + "Q:\n");
					text.Append(ToSeparatedHex(parameters.Q.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
					text.Append(indent + "G:\n");
					text.Append(ToSeparatedHex(parameters.G.Content, indent + "    ", ":", false, bytesPerLine, lineEnd));
				}
				catch (Exception) { text.Append(indent + "Error!!!"); }
			}
			else
			{
				// This fallback branch formats with AesBlockSize bytes per line and "\n", not with
				// the caller's bytesPerLine and lineEnd.
				text.Append(indent + "Data:\n");
				text.Append(ToSeparatedHex(publicKey.Content, indent + "    ", ":", false, AesBlockSize, "\n"));
			}
			return text.ToString();
		}
		/// <summary>
		/// Returns a boxed RSAParameters or DSAParameters, holding only public fields, for
		/// CryptoCompat.VerifyData. Any other key type, or any failure reading the RSA or DSA
		/// fields, throws CngException 0.
		/// </summary>
		public static object GetPublicKeyParameters(SubjectPublicKeyInfo info)
		{
			Asn1Element publicKey = info.PublicKey;
			object result;
			if (publicKey is RsaPublicKey rsa)
			{
				try
				{
					result = new System.Security.Cryptography.RSAParameters { Modulus = rsa.Modulus.Content, Exponent = rsa.Exponent.Content };
				}
				catch (Exception) { throw new CngException(0, "Failed to parse RSA public key."); }
			}
			else if (publicKey is Asn1BigInteger dsaY)
			{
				try
				{
					DsaParameters parameters = new DsaParameters(); parameters.DecodeComplete(info.AlgorithmId.Parameters.GetBytes());
					result = new System.Security.Cryptography.DSAParameters { Y = dsaY.Content, P = parameters.P.Content, Q = parameters.Q.Content, G = parameters.G.Content };
				}
				catch (Exception) { throw new CngException(0, "Failed to parse DSA public key."); }
			}
			else { throw new CngException(0, "Failed to parse public key."); }
			return result;
		}
		/// <summary>
		/// Maps a signature algorithm OID to the hash name used for verification. A null oid throws
		/// NullReferenceException at the first Equals, and any unlisted OID, including the ECDSA
		/// ones, throws CngException 0.
		/// </summary>
		public static string MapSignatureHashAlgorithm(string oid)
		{
			if (oid.Equals("1.2.840.10040.4.3")) return "SHA1"; // with DSA
			if (oid.Equals("2.16.840.1.101.3.4.3.2")) return "SHA256";        // with DSA    
			if (oid.Equals("1.2.840.113549.1.1.5")) return "SHA1";  // RSA
			if (oid.Equals("1.2.840.113549.1.1.11")) return "SHA256"; // RSA
			if (oid.Equals("1.2.840.113549.1.1.12")) return "SHA384"; // RSA 
			if (oid.Equals("1.2.840.113549.1.1.13")) return "SHA512"; // RSA 
			// ECDSA
			// NOT SUPPORTED OIDS : "1.2.840.10045.4.1" "1.2.840.10045.4.3.1" "1.2.840.10045.4.3.2" "1.2.840.10045.4.3.3" "1.2.840.10045.4.3.4";
			throw new CngException(0, "Unknown signature Hash algorithm: " + oid + ".");
		}
		/// <summary>
		/// Wraps a PKCS#8 PrivateKeyInfo in an EncryptedPrivateKeyInfo using PBES2 with PBKDF2
		/// (2048 iterations, fresh random 8-byte salt) and DES-EDE3-CBC (fresh random 8-byte IV).
		/// The ASN.1 is built from the inside out: each group of fields is written to a buffer and
		/// then closed as a sequence before being nested in the next buffer.
		/// </summary>
		public static byte[] EncryptPrivateKeyPbes2(string password, byte[] privateKeyInfo)
		{
			int iterations = 2048;
			string pbes2Oid = "1.2.840.113549.1.5.13"; // PBES2 OID
			string pbkdf2Oid = "1.2.840.113549.1.5.12"; // PBKDF2 OID
			string cipherOid = "1.2.840.113549.3.7";    // DES-EDE3-CBC OID
			byte[] salt = CryptoCompat.GenerateRandomBytes(8);
			byte[] iv = CryptoCompat.GenerateRandomBytes(8);
			// salt
			AsnBuffer outer = new AsnBuffer(); outer.WriteOctetString(salt); outer.WriteInteger(iterations); outer.BeginSequence();
			// PBKDF2's algorithm identifier is its OID followed by the salt and iteration-count
			// sequence built just above.
			AsnBuffer inner = new AsnBuffer(); inner.WriteObjectId(pbkdf2Oid); inner.WriteSubBuffer(outer); inner.BeginSequence();
			outer = new AsnBuffer(); outer.WriteSubBuffer(inner);
			// iv
			inner = new AsnBuffer(); inner.WriteObjectId(cipherOid); inner.WriteOctetString(iv); inner.BeginSequence();
			// This sequence holds the key derivation identifier and then the cipher identifier
			// with its IV. That is the PBES2 parameters block.
			outer.WriteSubBuffer(inner); outer.BeginSequence();
			// PBES2
			inner = new AsnBuffer(); inner.WriteObjectId(pbes2Oid); inner.WriteSubBuffer(outer); inner.BeginSequence();
			// EncryptedPrivateKeyInfo
			outer = new AsnBuffer(); outer.WriteSubBuffer(inner);
			// The same salt, IV and iteration count written into the header are passed here. If
			// they differed, the header would not describe how to decrypt the data.
			byte[] encrypted = EncryptPrivateKeyCore(privateKeyInfo, password, "DES-EDE3-CBC", salt, false, "hmacsha1", iterations, iv);

			// The encrypted bytes follow the algorithm identifier as an octet string, and the
			// outer sequence closes the whole structure.
			outer.WriteOctetString(encrypted); outer.BeginSequence(); return outer.GetEncodedBytes();
		}
		/// <summary>
		/// Re-encodes a private key PEM as PKCS#1 "RSA PRIVATE KEY" or "DSA PRIVATE KEY". If
		/// password is non-empty, the PEM block is encrypted. Keys of any other type return an
		/// empty string.
		/// </summary>
		public static string ConvertKeyToPkcs1Pem(string pem, string password)
		{
			KeyMaterial key = new KeyMaterial();
			ParsePrivateKeyPem(key, pem);
			if (key.KeyType == 1)
			{
				// Going through CreateKeyFromState runs the key's Validate before export.
				// Components that were empty in the source stay null in the parameters below.
				RsaKeyData rsa = (RsaKeyData)CreateKeyFromState(key, "");

				System.Security.Cryptography.RSAParameters parameters = new System.Security.Cryptography.RSAParameters();
				parameters.Exponent = rsa.PublicExponent == null ? null : rsa.PublicExponent.ToByteArray(); parameters.Modulus = rsa.Modulus == null ? null : rsa.Modulus.ToByteArray();
				parameters.D = rsa.PrivateExponent == null ? null : rsa.PrivateExponent.ToByteArray();
				parameters.DP = rsa.Exponent1 == null ? null : rsa.Exponent1.ToByteArray(); parameters.DQ = rsa.Exponent2 == null ? null : rsa.Exponent2.ToByteArray();
				parameters.P = rsa.Prime1 == null ? null : rsa.Prime1.ToByteArray(); parameters.Q = rsa.Prime2 == null ? null : rsa.Prime2.ToByteArray();
				parameters.InverseQ = rsa.Coefficient == null ? null : rsa.Coefficient.ToByteArray();
				if (ByteArrayHelper.IsNullOrEmpty(password))
				{
					return RsaToPem(parameters);
				}
				else
				{
					// The unencrypted PEM is decoded back to DER so that EncryptPemBlock can
					// re-wrap it under the same label with the password.
					return ByteArrayHelper.ToText(EncryptPemBlock(ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(RsaToPem(parameters)), "RSA PRIVATE KEY"), "RSA PRIVATE KEY", password));
				}
			}
			if (key.KeyType == 2)
			{
				DsaKeyData dsa = (DsaKeyData)CreateKeyFromState(key, "");

				System.Security.Cryptography.DSAParameters parameters = new System.Security.Cryptography.DSAParameters();
				parameters.P = dsa.PrimeP == null ? null : dsa.PrimeP.ToByteArray(); parameters.Q = dsa.PrimeQ == null ? null : dsa.PrimeQ.ToByteArray();
				parameters.G = dsa.Generator == null ? null : dsa.Generator.ToByteArray(); parameters.X = dsa.PrivateValue == null ? null : dsa.PrivateValue.ToByteArray();
				parameters.Y = dsa.PublicValue == null ? null : dsa.PublicValue.ToByteArray();
				if (ByteArrayHelper.IsNullOrEmpty(password))
				{
					return DsaToPem(parameters);
				}
				else
				{
					return ByteArrayHelper.ToText(EncryptPemBlock(ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(DsaToPem(parameters)), "DSA PRIVATE KEY"), "DSA PRIVATE KEY", password));
				}
			}
			return "";
		}
		/// <summary>
		/// Re-emits a "PRIVATE KEY" PEM either unchanged in content or, when password is non-empty,
		/// PBES2-encrypted under the "ENCRYPTED PRIVATE KEY" label.
		/// </summary>
		public static string ConvertPkcs8Pem(string pem, string password)
		{
			byte[] privateKeyInfo = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(pem), "PRIVATE KEY");
			if (ByteArrayHelper.IsNullOrEmpty(password))
			{
				return ByteArrayHelper.ToText(ByteArrayHelper.EncodePem(privateKeyInfo, "PRIVATE KEY"));
			}
			byte[] encrypted = EncryptPrivateKeyPbes2(password, privateKeyInfo);
			return ByteArrayHelper.ToText(ByteArrayHelper.EncodePem(encrypted, "ENCRYPTED PRIVATE KEY"));
		}
		/// <summary>
		/// Builds a SubjectPublicKeyInfo by exporting the key's public PEM through ExportPkcs8 and
		/// decoding that DER again. The RSA and DSA parameters are normalized in place through ref,
		/// so the caller's key is changed as a side effect.
		/// </summary>
		public static SubjectPublicKeyInfo ExtractPublicKey(KeyMaterial key)
		{
			SubjectPublicKeyInfo info = new SubjectPublicKeyInfo();
			if (key.IsRsa())
			{
				CryptoCompat.NormalizeRsaParameters(ref key.RsaData);
			}
			if (key.IsDsa())
			{
				CryptoCompat.NormalizeDsaParameters(ref key.DsaData);
			}
			byte[] der = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(ExportPkcs8(key)), "PUBLIC KEY");
			info.DecodeComplete(der);
			return info;
		}
		/// <summary>
		/// The reverse of ExtractPublicKey: the DER of info is wrapped as a "PUBLIC KEY" PEM and
		/// imported into key.
		/// </summary>
		public static void SetPublicKey(KeyMaterial key, SubjectPublicKeyInfo info)
		{
			string pem = ByteArrayHelper.ToAsciiString(ByteArrayHelper.EncodePem(info.GetBytes(), "PUBLIC KEY"));
			ImportKeyText(key, pem);
		}
		/// <summary>
		/// Parses a private key PEM into fresh KeyMaterial and returns the validated key object.
		/// ImportPemKeyText below does the same steps.
		/// </summary>
		public static AsymmetricKeyData ImportPemKey(string pem)
		{
			KeyMaterial key = new KeyMaterial();
			ParsePrivateKeyPem(key, pem);
			return CreateKeyFromState(key, "");
		}
		/// <summary>
		/// Parses a public key PEM into fresh KeyMaterial. ImportKeyBlobText below does the same
		/// steps.
		/// </summary>
		public static AsymmetricKeyData ImportKeyBlob(string pem)
		{
			KeyMaterial key = new KeyMaterial();
			ParsePublicKeyPem(key, pem);
			return CreateKeyFromState(key, "");
		}
		public static AsymmetricKeyData ImportPemKeyText(string pem)
		{
			KeyMaterial key = new KeyMaterial();
			ParsePrivateKeyPem(key, pem);
			return CreateKeyFromState(key, "");
		}
		public static AsymmetricKeyData ImportKeyBlobText(string pem)
		{
			KeyMaterial key = new KeyMaterial();
			ParsePublicKeyPem(key, pem);
			return CreateKeyFromState(key, "");
		}
		/// <summary>
		/// Copies the raw components of key into a key object chosen by KeyType and runs its
		/// Validate with context. Null or empty arrays are skipped, so the object holds only the
		/// fields the source had. A KeyType outside 1 to 4 returns null.
		/// </summary>
		public static AsymmetricKeyData CreateKeyFromState(KeyMaterial key, string context)
		{
			AsymmetricKeyData result = null;
			if (key.KeyType == 1)
			{
				RsaKeyData rsa = new RsaKeyData();
				if (key.RsaData.Modulus != null && key.RsaData.Modulus.Length > 0) { rsa.Modulus = new BigNumber(1, key.RsaData.Modulus); }
				if (key.RsaData.Exponent != null && key.RsaData.Exponent.Length > 0) { rsa.PublicExponent = new BigNumber(1, key.RsaData.Exponent); }
				if (key.RsaData.D != null && key.RsaData.D.Length > 0) { rsa.PrivateExponent = new BigNumber(1, key.RsaData.D); }
				if (key.RsaData.P != null && key.RsaData.P.Length > 0) { rsa.Prime1 = new BigNumber(1, key.RsaData.P); }
				if (key.RsaData.Q != null && key.RsaData.Q.Length > 0) { rsa.Prime2 = new BigNumber(1, key.RsaData.Q); }
				if (key.RsaData.DP != null && key.RsaData.DP.Length > 0) { rsa.Exponent1 = new BigNumber(1, key.RsaData.DP); }
				if (key.RsaData.DQ != null && key.RsaData.DQ.Length > 0) { rsa.Exponent2 = new BigNumber(1, key.RsaData.DQ); }
				if (key.RsaData.InverseQ != null && key.RsaData.InverseQ.Length > 0) { rsa.Coefficient = new BigNumber(1, key.RsaData.InverseQ); }
				rsa.Validate(context);
				result = rsa;
			}
			else if (key.KeyType == 3)
			{
				EcKeyData ec = new EcKeyData();
				// The public point is taken only when both X and Y are present. The curve id is
				// set only together with the point, so a private-only EC key keeps the default
				// CurveId of EcKeyData.
				if ((key.EcdsaData.X != null && key.EcdsaData.Y != null) && (key.EcdsaData.X.Length > 0 && key.EcdsaData.Y.Length > 0)) { ec.PublicX = new BigNumber(1, key.EcdsaData.X); ec.PublicY = new BigNumber(1, key.EcdsaData.Y); ec.CurveId = key.EcdsaData.CurveId; }
				if (key.EcdsaData.D != null && key.EcdsaData.D.Length > 0) { ec.PrivateKeyValue = new BigNumber(1, key.EcdsaData.D); }
				ec.Validate(context);
				result = ec;
			}
			else if (key.KeyType == 4)
			{
				// For EdDSA, the key's "comment" property is passed to the constructor, with null
				// turned into an empty string.
				string comment = (string)PlatformUtil.SyncedGet(key.Properties, "comment");
				result = new EdDsaKeyData(key.EddsaData.CurveId, key.EddsaData.PublicKey, key.EddsaData.PrivateKey, comment == null ? "" : comment, context);
			}
			else if (key.KeyType == 2)
			{
				DsaKeyData dsa = new DsaKeyData();
				if (key.DsaData.P != null && key.DsaData.P.Length > 0) { dsa.PrimeP = new BigNumber(1, key.DsaData.P); }
				if (key.DsaData.Q != null && key.DsaData.Q.Length > 0) { dsa.PrimeQ = new BigNumber(1, key.DsaData.Q); }
				if (key.DsaData.G != null && key.DsaData.G.Length > 0) { dsa.Generator = new BigNumber(1, key.DsaData.G); }
				if (key.DsaData.Y != null && key.DsaData.Y.Length > 0) { dsa.PublicValue = new BigNumber(1, key.DsaData.Y); }
				if (key.DsaData.X != null && key.DsaData.X.Length > 0) { dsa.PrivateValue = new BigNumber(1, key.DsaData.X); }
				dsa.Validate(context);
				result = dsa;
			}
			return result;
		}
		/// <summary>
		/// Writes a PuTTY-User-Key-File-2 text: the header, base64 public and private blobs with
		/// their line counts, and an HMAC-SHA-1 MAC. The private blob is padded before the MAC, and
		/// encrypted only after it, so the MAC covers the padded plaintext. An empty passphrase
		/// gives "none" encryption; a null passphrase throws at its first Length check.
		/// </summary>
		public static byte[] ExportPuttyKey(KeyMaterial key, string passphrase, string comment)
		{
			// PuTTY PPK file format
			string algorithm = "";
			string keyComment = comment;
			string mac = "";
			string encryption = passphrase.Length > 0 ? "aes256-cbc" : "none";

			ByteBuffer3 privateBlob = new ByteBuffer3();
			ByteBuffer3 publicBlob = new ByteBuffer3();
			TimeValue timestamp = new TimeValue();
			int keyType = key.KeyType;
			if (keyType == 1)
			{
				algorithm = SshRsaName;
				// An empty comment is replaced by a default made of the key type and today's date,
				// here "rsa-key-" plus yyyyMMdd.
				if (keyComment.Length == 0) { keyComment = "rsa-key-" + timestamp.Format("yyyyMMdd"); }
				publicBlob.WriteString(SshRsaName);
				publicBlob.WriteBlob(key.RsaData.Exponent);
				publicBlob.WriteBlob(key.RsaData.Modulus);
				// RSA private blob order is D, P, Q, InverseQ. DP and DQ are not written.
				privateBlob.WriteBlob(key.RsaData.D);
				privateBlob.WriteBlob(key.RsaData.P);
				privateBlob.WriteBlob(key.RsaData.Q);
				privateBlob.WriteBlob(key.RsaData.InverseQ);
			}
			else if (keyType == 2)
			{
				algorithm = SshDssName;
				if (keyComment.Length == 0) { keyComment = "dsa-key-" + timestamp.Format("yyyyMMdd"); }
				publicBlob.WriteString(SshDssName);
				publicBlob.WriteBlob(key.DsaData.P);
				publicBlob.WriteBlob(key.DsaData.Q);
				publicBlob.WriteBlob(key.DsaData.G);
				publicBlob.WriteBlob(key.DsaData.Y);
				privateBlob.WriteBlob(key.DsaData.X);
			}
			else if (keyType == 3)
			{
				if (keyComment.Length == 0) { keyComment = "ecdsa-key-" + timestamp.Format("yyyyMMdd"); }
				int curve = key.EcdsaData.CurveId;
				// CurveId 0, 1 and 2 select P-256, P-384 and P-521. Each writes its SSH key type
				// name and then the curve name into the public blob. Any other curve throws
				// CngException 283.
				if (curve == 0)
				{
					algorithm = EcdsaP256KeyType; publicBlob.WriteString(EcdsaP256KeyType); publicBlob.WriteString("nistp256"); // sha256
				}
				else if (curve == 1)
				{
					algorithm = EcdsaP384KeyType; publicBlob.WriteString(EcdsaP384KeyType); publicBlob.WriteString("nistp384"); // sha384
				}
				else if (curve == 2)
				{
					algorithm = EcdsaP521KeyType; publicBlob.WriteString(EcdsaP521KeyType); publicBlob.WriteString("nistp521"); // sha512
				}
				else { throw new CngException(283, "Unsupported algorithm."); }
				// Public Key
				byte[] point = key.EcdsaData.EncodePoint(false);
				publicBlob.WriteBlob(point); // EC uses curveName instead of exponent and modulus.
							 // Private Key
				privateBlob.WriteMpint(key.EcdsaData.D, 0, key.EcdsaData.D.Length);
			}
			else if (keyType == 4)
			{
				byte[] publicKey = key.EddsaData.PublicKey;
				// CurveId 3 selects the Ed25519 name. Every other EdDSA curve id is written as
				// Ed448.
				string name = key.EddsaData.CurveId == 3 ? SshEd25519Name : SshEd448Name; algorithm = name;
				if (keyComment.Length == 0) { keyComment = (key.EddsaData.CurveId == 3 ? "ed25519-key-" : "ed448-key-") + timestamp.Format("yyyyMMdd"); }
				publicBlob.WriteString(name);
				publicBlob.WriteBlob(publicKey);
				byte[] privateKey = key.EddsaData.PrivateKey;
				// The EdDSA private key is written as a 4-byte length followed by the raw bytes,
				// not as an mpint as in the EC branch.
				privateBlob.WriteUInt32(privateKey.Length);
				privateBlob.AppendBytes(privateKey);
			}
			else
			{
				throw new CngException("Unsupported key algorithm.");
			}
			if (passphrase.Length > 0)
			{
				// Rounds the blob length up to the next multiple of AesBlockSize and takes the
				// difference. With a 16-byte block, for example, a 100-byte blob needs 112 - 100 =
				// 12 padding bytes. An already aligned blob needs 0.
				int padding = (privateBlob.GetLength() + AesBlockSize - 1) / AesBlockSize * AesBlockSize - privateBlob.GetLength();
				if (padding > 0)
				{
					// Add Padding
					try
					{
						// Padding bytes are the leading bytes of the blob's own SHA-1 hash. This
						// requires padding to stay within the hash length, which holds while
						// AesBlockSize does not exceed it.
						byte[] hash = HashComputer2.ComputeHashByName("SHA1", privateBlob.ToArray()); privateBlob.AppendBytesRange(hash, 0, padding);
					}
					catch (CryptographicException ex) { throw new CngException(283, CngException.GetMessage(ex)); }
				}
			}
			try
			{
				CipherParameter macKey = new CipherParameter();
				// The MAC key is SHA-1 of this fixed text with the passphrase appended when there
				// is one.
				macKey.SetText("putty-private-key-file-mac-key");
				if (passphrase.Length > 0) { macKey.Append(passphrase); }

				ByteBuffer3 macData = new ByteBuffer3();
				// The MAC input is algorithm, encryption, comment, public blob and private blob,
				// each length-prefixed, in that order. Changing any header value after this point
				// would make the stored MAC wrong.
				macData.WriteString(algorithm);//algorithm
				macData.WriteString(encryption); //encryption format with AES-256 in CBC mode.
				macData.WriteString(keyComment); //comment           
				macData.WriteBlob(publicBlob.ToArray());
				macData.WriteBlob(privateBlob.ToArray());
				KeyedHashAlgorithm hmac = CryptoCompat.CreateKeyedHashAlgorithm("HMACSHA1"); // HMAC-SHA-1 authentication
				hmac.Initialize();
				CryptoCompat.SetKeyedHashKey(hmac, HashComputer2.ComputeHashByName("SHA1", macKey.GetBytes()));
				hmac.TransformFinalBlock(macData.ToArray(), 0, macData.GetLength());
				mac = ByteArrayHelper.BytesToHex(CryptoCompat.GetHashValue(hmac));
			}
			catch (CryptographicException ex) { throw new CngException(283, CngException.GetMessage(ex)); }
			CipherParameter privateData = new CipherParameter();
			if (passphrase.Length > 0)
			{
				try
				{
					// AES-256 in CBC mode with all blank IVs
					byte[] aesKey = new byte[CurveBrainpoolP224T1 + BitLengthOffset]; // 32 bytes (256 bit) key
					byte[] iv = new byte[AesBlockSize]; // 16 bytes (128 bit) for 128 bit block (AES),                 
					byte[] data = privateBlob.ToArray();
					// encryption is "aes256-cbc" whenever a passphrase is set, so this branch
					// always runs inside the passphrase block.
					if (ByteArrayHelper.EqualsIgnoreCase(encryption, "aes256-cbc"))
					{ // Support aes256-cbc only!
						SymmetricAlgorithm aes = CryptoCompat.CreateSymmetricAlgorithm("aes");
						// key_material = SHA-1("\0\0\0\0" + passphrase) + SHA-1("\0\0\0\1" + passphrase)
						ByteBuffer3 keyInput = new ByteBuffer3(); keyInput.WriteUInt32(0); keyInput.AppendBytes(ByteArrayHelper.ToUtf8Bytes(passphrase));
						byte[] firstHash = HashComputer2.ComputeHashByName("SHA1", keyInput.ToArray());
						keyInput.Reset(); keyInput.WriteUInt32(1); keyInput.AppendBytes(ByteArrayHelper.ToUtf8Bytes(passphrase));
						byte[] secondHash = HashComputer2.ComputeHashByName("SHA1", keyInput.ToArray());
						// The AES key is the leading CurveBrainpoolP224T1 bytes of the first hash
						// followed by the leading BitLengthOffset bytes of the second.
						Buffer.BlockCopy(firstHash, 0, aesKey, 0, CurveBrainpoolP224T1);
						Buffer.BlockCopy(secondHash, 0, aesKey, CurveBrainpoolP224T1, BitLengthOffset);
						ArrayClearer.Fill<byte>(iv, 0);
						aes.Mode = System.Security.Cryptography.CipherMode.CBC;
						// No cipher padding is added. The data must already be a whole number of
						// blocks, which the padding step above ensures.
						aes.Padding = System.Security.Cryptography.PaddingMode.None;
						ICryptoTransform encryptor = aes.CreateEncryptor(aesKey, iv);
						try
						{
							data = encryptor.TransformFinalBlock(data, 0, data.Length);
							privateData.AppendBytes(data);
						}
						catch (Exception ex) { throw new CngException(283, CngException.GetMessage(ex)); }
					}
				}
				catch (CryptographicException ex) { throw new CngException(271, "Failed to encode PPK private key: " + CngException.GetMessage(ex)); }
			}
			else { privateData.AppendBytes(privateBlob.ToArray()); }
			Base64 publicEncoder = new Base64(null, new object()); // encapsulate public key with base64 format.
			Base64 privateEncoder = new Base64(null, new object()); // encapsulate private key with base64 format.
			// Both blobs use the same Base64 settings: mode 1, 64-character lines and line-ending
			// style 2.
			publicEncoder.SetInput(publicBlob.ToArray(), 0, publicBlob.GetLength()); publicEncoder.SetMode(1); publicEncoder.SetLineLength(64); publicEncoder.SetLineEnding(2);
			privateEncoder.SetInput(privateData.GetBytes(), 0, privateData.GetLength()); privateEncoder.SetMode(1); privateEncoder.SetLineLength(64); privateEncoder.SetLineEnding(2);
			// A trailing CRLF from the encoder is removed, because the header text below adds its
			// own after each base64 section.
			string publicLines = ByteArrayHelper.ToAsciiString(publicEncoder.Encode()); if (publicLines.EndsWith("\r\n", StringComparison.Ordinal)) { publicLines = ByteArrayHelper.Substring(publicLines, 0, publicLines.Length - 2); }
			string privateLines = ByteArrayHelper.ToAsciiString(privateEncoder.Encode()); if (privateLines.EndsWith("\r\n", StringComparison.Ordinal)) { privateLines = ByteArrayHelper.Substring(privateLines, 0, privateLines.Length - 2); }
			return ByteArrayHelper.ToBytes("PuTTY-User-Key-File-2: " + algorithm + "\r\n" +
				"Encryption: " + encryption + "\r\n" +
				"Comment: " + keyComment + "\r\n" +
				"Public-Lines: " + ((publicBlob.GetLength() + 47) / 48).ToString() + "\r\n" + publicLines + "\r\n" +
				"Private-Lines: " + ((privateData.GetLength() + 47) / 48).ToString() + "\r\n" + privateLines + "\r\n" +
				"Private-MAC: " + mac + "\r\n");

		}
		/// <summary>
		/// Builds JWK JSON by string concatenation, choosing kty and members by KeyType. After the
		/// key members, it copies extra members from key properties whose names start with "JWK_".
		/// With includePrivate set for RSA, key.RsaData is replaced by the full private parameters,
		/// so the caller's key is updated.
		/// </summary>
		public static string ExportJwk(KeyMaterial key, bool includePrivate)
		{
			CipherParameter jwk = new CipherParameter();
			jwk.Append("{");
			if (key.KeyType == 1) //RSA
			{
				jwk.Append("\"kty\":\"RSA\"");
				// Leading zero bytes are stripped from each RSA integer before base64url encoding.
				jwk.Append(",\"n\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.Modulus)) + "\"");
				jwk.Append(",\"e\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.Exponent)) + "\"");
				if (includePrivate)
				{
					key.RsaData = key.ExportRsaPrivateParameters();
					jwk.Append(",\"d\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.D)) + "\"");
					jwk.Append(",\"p\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.P)) + "\"");
					jwk.Append(",\"q\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.Q)) + "\"");
					jwk.Append(",\"dp\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.DP)) + "\"");
					jwk.Append(",\"dq\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.DQ)) + "\"");
					jwk.Append(",\"qi\":\"" + ByteArrayHelper.Base64UrlEncode(StripLeadingZero(key.RsaData.InverseQ)) + "\"");
				}
			}
			else if (key.KeyType == 3) //ECDSA
			{
				jwk.Append("\"kty\":\"EC\"");
				// Each CurveId maps to a JWK crv name by comparison with the constants used here.
				// An unmatched id throws CngException 283.
				if (key.EcdsaData.CurveId == 0) { jwk.Append(",\"crv\":\"P-256\""); }
				else if (key.EcdsaData.CurveId == 1) { jwk.Append(",\"crv\":\"P-384\""); }
				else if (key.EcdsaData.CurveId == 2) { jwk.Append(",\"crv\":\"P-521\""); }
				else if (key.EcdsaData.CurveId == Secp256k1CurveId) { jwk.Append(",\"crv\":\"secp256k1\""); }
				else if (key.EcdsaData.CurveId == Brainpool256CurveId) { jwk.Append(",\"crv\":\"BP-256\""); }
				else if (key.EcdsaData.CurveId == AesBlockSize) { jwk.Append(",\"crv\":\"BP-384\""); }
				else if (key.EcdsaData.CurveId == Brainpool512CurveId) { jwk.Append(",\"crv\":\"BP-512\""); }
				else { throw new CngException(283, "Unsupported algorithm."); }
				// X, Y and D are left-padded to the curve's coordinate size, so short values still
				// encode to the fixed length.
				byte[] x = EcPointUtil.PadToLength(key.EcdsaData.X, key.EcdsaData.GetCoordinateSize());
				byte[] y = EcPointUtil.PadToLength(key.EcdsaData.Y, key.EcdsaData.GetCoordinateSize());
				jwk.Append(",\"x\":\"" + ByteArrayHelper.Base64UrlEncode(x) + "\"");
				jwk.Append(",\"y\":\"" + ByteArrayHelper.Base64UrlEncode(y) + "\"");
				byte[] d = EcPointUtil.PadToLength(key.EcdsaData.D, key.EcdsaData.GetCoordinateSize());
				if (includePrivate) { jwk.Append(",\"d\":\"" + ByteArrayHelper.Base64UrlEncode(d) + "\""); }
			}
			else if (key.KeyType == 4) //ed25519/ed448
			{
				jwk.Append("\"kty\":\"OKP\"");
				// CurveId 3 to 6 map to Ed25519, Ed448, X25519 and X448. Any other id throws
				// CngException 283.
				if (key.EddsaData.CurveId == 3) { jwk.Append(",\"crv\":\"Ed25519\""); }
				else if (key.EddsaData.CurveId == 4) { jwk.Append(",\"crv\":\"Ed448\""); }
				else if (key.EddsaData.CurveId == 5) { jwk.Append(",\"crv\":\"X25519\""); }
				else if (key.EddsaData.CurveId == 6) { jwk.Append(",\"crv\":\"X448\""); }
				else { throw new CngException(283, "Unsupported algorithm."); }
				jwk.Append(",\"x\":\"" + ByteArrayHelper.Base64UrlEncode(key.EddsaData.PublicKey) + "\"");
				if (includePrivate) { jwk.Append(",\"d\":\"" + ByteArrayHelper.Base64UrlEncode(key.EddsaData.PrivateKey) + "\""); }
			}
			else { throw new CngException(288, "Unsupported key algorithm."); }
			if (key.Properties != null && PlatformUtil.DictionaryCount(key.Properties) > 0)
			{
				System.Collections.IEnumerator keys = PlatformUtil.DictionaryKeys(key.Properties);
				while (keys.MoveNext())
				{
					string name = (string)keys.Current;
					if (name.StartsWith("JWK_", StringComparison.Ordinal))
					{
						// The value type code is parsed from the text just after the "JWK_"
						// prefix, and the member name is everything from index 6 on.
						int valueType = (int)ByteArrayHelper.ParseLong(ByteArrayHelper.Substring(name, 4, 5)); name = ByteArrayHelper.SubstringFrom(name, 6);
						if (!"kty".Equals(name))
						{
							// kty and the members written above for this key type are skipped, so
							// the output does not repeat a member.
							if ((key.KeyType == 1 && ("n".Equals(name) || "e".Equals(name) || "d".Equals(name) || "p".Equals(name))) ||
								("q".Equals(name) || "dp".Equals(name) || "dq".Equals(name) || "qi".Equals(name)) ||
								(key.KeyType == 3 && ("crv".Equals(name) || "x".Equals(name) || "y".Equals(name) || "d".Equals(name))) ||
								(key.KeyType == 4 && ("crv".Equals(name) || "x".Equals(name) || "d".Equals(name))))
							{
								continue;
							}
							// Type 5 is written as JSON null and type 2 as a quoted string. Every
							// other type is inserted as is, so the stored value must already be
							// valid JSON.
							if (valueType == 5) { jwk.AppendFormat(",\"%s\":null", name); }
							else if (valueType == 2) { jwk.AppendFormat(",\"%s\":\"%s\"", name, PlatformUtil.SyncedGet(key.Properties, keys.Current)); }
							else { jwk.AppendFormat(",\"%s\":%s", name, PlatformUtil.SyncedGet(key.Properties, keys.Current)); }
						}
					}
				}
			}
			jwk.Append("}");
			return jwk.ToText();
		}
		/// <summary>
		/// When HasKeyData is false, the public PKCS#8 PEM is returned. Otherwise the private PEM
		/// is returned without encryption, because the password is empty.
		/// </summary>
		public static string ExportPkcs8Default(KeyMaterial key)
		{
			if (!key.HasKeyData()) { return ExportPkcs8(key); } else { return ExportEncryptedPkcs8(key, ""); }
		}
		/// <summary>
		/// Exports the public key as PEM for each supported KeyType. The true flag is passed to the
		/// EC and EdDSA writers here, and false in the private export below.
		/// </summary>
		public static string ExportPkcs8(KeyMaterial key)
		{
			switch (key.KeyType)
			{
				case 1: return RsaToPkcs8Pem(key.ExportRsaPublicParameters());
				case 2: return DsaToPkcs8Pem(key.ExportDsaPublicParameters());
				case 3: return EcKeyToPem(key.ExportEcdsaPublicParameters(), true);
				case 4: return EdKeyToPem(key.ExportEddsaPublicParameters(), true);
				default: throw new CngException(288, "Cannot export to PKCS8.");
			}
		}
		/// <summary>
		/// Exports the private key as a PKCS#8 PEM. A non-empty password decodes that PEM back to
		/// PrivateKeyInfo and re-wraps it through EncryptPrivateKeyPbes2 as "ENCRYPTED PRIVATE
		/// KEY".
		/// </summary>
		public static string ExportEncryptedPkcs8(KeyMaterial key, string password)
		{
			string pem;
			switch (key.KeyType)
			{
				case 1: pem = RsaToPkcs8Pem(key.ExportRsaPrivateParameters()); break;
				case 2: pem = DsaToPkcs8Pem(key.ExportDsaPrivateParameters()); break;
				case 3: pem = EcKeyToPem(key.ExportEcdsaPrivateParameters(), false); break;
				case 4: pem = EdKeyToPem(key.ExportEddsaPrivateParameters(), false); break;
				default: throw new CngException(288, "Cannot export to PKCS8.");
			}
			if (ByteArrayHelper.IsNullOrEmpty(password)) { return pem; }
			byte[] privateKeyInfo = ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(pem), "PRIVATE KEY");
			byte[] encrypted = EncryptPrivateKeyPbes2(password, privateKeyInfo);
			return ByteArrayHelper.ToText(ByteArrayHelper.EncodePem(encrypted, "ENCRYPTED PRIVATE KEY"));
		}
		/// <summary>
		/// Follows the same choice as ExportPkcs8Default: public PKCS#1 when HasKeyData is false,
		/// otherwise unencrypted private PKCS#1.
		/// </summary>
		public static string ExportPkcs1Default(KeyMaterial key)
		{
			if (!key.HasKeyData()) { return ExportPkcs1(key); } else { return ExportEncryptedPkcs1(key, ""); }
		}
		/// <summary>
		/// PKCS#1 export only covers RSA and DSA. EC and EdDSA keys throw CngException 288.
		/// </summary>
		public static string ExportPkcs1(KeyMaterial key)
		{
			if (key.KeyType == 1) return RsaToPem(key.ExportRsaPublicParameters());
			if (key.KeyType == 2) return DsaToPem(key.ExportDsaPublicParameters());
			throw new CngException(288, "Cannot export to PKCS#1.");
		}
		/// <summary>
		/// Exports private RSA or DSA parameters as traditional PEM. With a password, the DER is
		/// re-wrapped under the same label by EncryptPemBlock, as in ConvertKeyToPkcs1Pem.
		/// </summary>
		public static string ExportEncryptedPkcs1(KeyMaterial key, string password)
		{
			if (key.KeyType == 1)
			{
				System.Security.Cryptography.RSAParameters parameters = key.ExportRsaPrivateParameters();
				if (ByteArrayHelper.IsNullOrEmpty(password)) { return RsaToPem(parameters); }
				return ByteArrayHelper.ToText(EncryptPemBlock(ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(RsaToPem(parameters)), "RSA PRIVATE KEY"), "RSA PRIVATE KEY", password));
			}
			if (key.KeyType == 2)
			{
				System.Security.Cryptography.DSAParameters parameters = key.ExportDsaPrivateParameters();
				if (ByteArrayHelper.IsNullOrEmpty(password)) { return DsaToPem(parameters); }
				return ByteArrayHelper.ToText(EncryptPemBlock(ByteArrayHelper.DecodePem(ByteArrayHelper.ToBytes(DsaToPem(parameters)), "DSA PRIVATE KEY"), "DSA PRIVATE KEY", password));
			}
			throw new CngException(288, "Cannot export to PKCS#1.");
		}
	}
}
