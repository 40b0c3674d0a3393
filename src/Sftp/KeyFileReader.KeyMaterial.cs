namespace Sftp {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Security.Cryptography;
	using System.Text;

	internal partial class KeyFileReader {

		/// <summary>
		/// The key objects of a loaded key. An RSA key with e, p and q gets its CRT values, any
		/// that are missing computed from d. Incomplete key data fails with code 280.
		/// </summary>
		public static KeyMaterial CreateKeyMaterial(CryptoKeyStore key, string provider) {
			KeyMaterial result;
			if (key.KeyType == 1) {
				RSAParameters rsa = key.RsaKey;
				BigNumber n = ToNumber(rsa.Modulus), e = ToNumber(rsa.Exponent), d = ToNumber(rsa.D);
				if (n == null) {
					throw new CryptoException(280, "RSA key data contained no modulus.");
				}
				if (e == null && d == null) {
					throw new CryptoException(280, "RSA key data contained no public or private values.");
				}
				result = new PrivateKeyHolder();
				try {
					if (e != null) {
						result.PublicKey = new RsaPublicKeyData(n, e);
					}
					if (d != null) {
						BigNumber p = ToNumber(rsa.P), q = ToNumber(rsa.Q), dp = ToNumber(rsa.DP), dq = ToNumber(rsa.DQ), inverseQ = ToNumber(rsa.InverseQ);
						if (e != null && p != null && q != null) {
							if (dp == null) {
								dp = d.Mod(p.Subtract(BigNumber.One));
							}
							if (dq == null) {
								dq = d.Mod(q.Subtract(BigNumber.One));
							}
							if (inverseQ == null) {
								inverseQ = q.ModInverse(p);
							}
							result.PrivateKey = new RsaKey(n, e, d, p, q, dp, dq, inverseQ);
						}
						else {
							result.PrivateKey = new RsaKey(n, e, d, null, null, null, null, null);
						}
					}
				}
				catch (Exception) {
					throw new CryptoException(280, "Could not validate RSA key data.");
				}
			}
			else if (key.KeyType == 2) {
				DSAParameters dsa = key.DsaKey;
				BigNumber p = ToNumber(dsa.P), q = ToNumber(dsa.Q), g = ToNumber(dsa.G), y = ToNumber(dsa.Y), x = ToNumber(dsa.X);
				if (p == null || q == null || g == null) {
					throw new CryptoException(280, "DSA key data contained no domain parameters.");
				}
				if (y == null && x == null) {
					throw new CryptoException(280, "DSA key data contained no public or private values.");
				}
				result = new DsaKey(p, q, g, y, x);
				DsaParamsData domain = new DsaParamsData(p, q, g);
				if (y != null) {
					result.PublicKey = new DsaPublicKeyData(y, domain);
				}
				if (x != null) {
					result.PrivateKey = new DsaPrivateKeyData(x, domain);
				}
			}
			else if (key.KeyType == 3) {
				EcCurveInfo ec = key.EcdsaKey;
				if (ec.CurveId == -1) {
					throw new CryptoException(280, "EC key data contained no EC parameter.");
				}
				bool hasPoint = ec.X != null && ec.Y != null && ec.X.Length > 0 && ec.Y.Length > 0;
				bool hasPrivate = ec.D != null && ec.D.Length > 0;
				if (!hasPoint && !hasPrivate) {
					throw new CryptoException(280, "EC key data contained no public or private values.");
				}
				result = new KeyMaterial();
				EcCurve curve = new EcCurve(ec.CurveId);
				byte[] point = null;
				if (hasPoint) {
					EcPublicKeyData publicKey = new EcPublicKeyData(curve, new EcPoint(new BigNumber(1, ec.X), new BigNumber(1, ec.Y)));
					result.PublicKey = publicKey;
					point = publicKey.EncodePoint();
				}
				if (hasPrivate) {
					result.PrivateKey = new EcPrivateKeyData(new BigNumber(1, ec.D), curve, point);
				}
			}
			else if (key.KeyType == 4) {
				EcCurveInfo ed = key.EdDsaKey;
				if (ed.CurveId == -1) {
					throw new CryptoException(280, "EdDSA key data contained no curve.");
				}
				result = new KeyMaterial();
				EdCurveInfo curve = new EdCurveInfo(ed.CurveId);
				if (ed.PublicKey != null && ed.PublicKey.Length > 0) {
					result.PublicKey = new EdPublicKeyData(curve, ed.PublicKey);
				}
				if (ed.PrivateKey != null && ed.PrivateKey.Length > 0) {
					result.PrivateKey = new EdPrivateKeyData(curve, ed.PrivateKey);
				}
			}
			else {
				return null;
			}
			result.KeyType = key.KeyType;
			result.KeySize = key.KeySize();
			return result;
		}

		/// <summary>The lock around the shared cipher objects of the key file decryptors.</summary>
		internal static object SyncLock() {
			return syncRoot;
		}

		/// <summary>The certificate bundles already read, by path.</summary>
		private static CacheStore SharedCache {
			get { return cache; }
		}

		/// <summary>The key pair of a PKCS#8 "PRIVATE KEY" (or encrypted) PEM text.</summary>
		public static KeyMaterial ParsePrivatePem(string pem) {
			CryptoKeyStore key = new CryptoKeyStore();
			LoadPemPrivateKey(key, pem);
			return CreateKeyMaterial(key, "");
		}

		/// <summary>The public key of a "PUBLIC KEY" (SubjectPublicKeyInfo) PEM text.</summary>
		public static KeyMaterial ParsePublicPem(string pem) {
			CryptoKeyStore key = new CryptoKeyStore();
			LoadPublicKeyPem(key, pem);
			return CreateKeyMaterial(key, "");
		}

		public static KeyMaterial ParseLegacyPrivatePem(string pem) {
			return ParsePrivatePem(pem);
		}

		public static KeyMaterial ParseLegacyPublicPem(string pem) {
			return ParsePublicPem(pem);
		}

		/// <summary>
		/// The key as PKCS#8 PEM text: "PRIVATE KEY" when the private part is there, otherwise
		/// "PUBLIC KEY".
		/// </summary>
		public static string ExportPkcs8Default(CryptoKeyStore key) {
			if (!key.HasKeyData()) {
				return ExportPkcs8PublicKey(key);
			}
			return ExportPkcs8PrivateKey(key, "");
		}

		public static string ExportPkcs8PublicKey(CryptoKeyStore key) {
			KeyMaterial material = CreateKeyMaterial(key, "");
			if (material == null || material.GetPublicKey() == null) {
				throw new CryptoException(288, "Cannot export to PKCS8.");
			}
			return ToPemText(material.GetPublicKey().GetEncoded(), "PUBLIC KEY");
		}

		/// <summary>
		/// The private key as PKCS#8; with a password as an "ENCRYPTED PRIVATE KEY" under PBES2
		/// (PBKDF2 with HMAC-SHA1, 2048 iterations, DES-EDE3-CBC).
		/// </summary>
		public static string ExportPkcs8PrivateKey(CryptoKeyStore key, string password) {
			KeyMaterial material = CreateKeyMaterial(key, "");
			if (material == null || material.GetPrivateKey() == null) {
				throw new CryptoException(288, "Cannot export to PKCS8.");
			}
			byte[] privateKeyInfo = material.GetPrivateKey().GetEncoded();
			if (string.IsNullOrEmpty(password)) {
				return ToPemText(privateKeyInfo, "PRIVATE KEY");
			}
			return ToPemText(EncryptPrivateKeyInfo(password, privateKeyInfo), "ENCRYPTED PRIVATE KEY");
		}

		private static byte[] EncryptPrivateKeyInfo(string password, byte[] privateKeyInfo) {
			const int iterations = 2048;
			byte[] salt = new byte[8];
			byte[] iv = new byte[8];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
				random.GetBytes(salt);
				random.GetBytes(iv);
			}
			byte[] encrypted = EncryptPemPayload(privateKeyInfo, password, "DES-EDE3-CBC", salt, false, "hmacsha1", iterations, iv);
			DerStream info = new DerStream();
			info.BeginSequence();
			info.BeginSequence();
			info.WriteOidString("1.2.840.113549.1.5.13");
			info.BeginSequence();
			info.BeginSequence();
			info.WriteOidString("1.2.840.113549.1.5.12");
			info.BeginSequence();
			info.WriteOctetString(salt);
			info.WriteInteger(iterations);
			info.EndSequence();
			info.EndSequence();
			info.BeginSequence();
			info.WriteOidString("1.2.840.113549.3.7");
			info.WriteOctetString(iv);
			info.EndSequence();
			info.EndSequence();
			info.EndSequence();
			info.WriteOctetString(encrypted);
			info.EndSequence();
			return info.GetEncoded();
		}

		/// <summary>
		/// Reads a PuTTY key file (.ppk, versions 1 to 3). A version 3 file encrypted with
		/// aes256-cbc takes its key and IV from Argon2 over the passphrase.
		/// </summary>
		public static void ImportPuttyKey(CryptoKeyStore key, string text, string password) {
			System.Collections.Hashtable headers = new System.Collections.Hashtable();
			System.Collections.Hashtable sections = new System.Collections.Hashtable();
			if (!ParsePuttyKeyFile(text, headers, sections)) {
				throw new CryptoException(271, "Cannot open certificate store: PPK encoding method is unknown.");
			}
			string encryption = (string)headers["Encryption"];
			string publicText = (string)sections["Public"];
			string privateText = (string)sections["Private"];
			byte[] derivedKey = null;
			if (headers.ContainsKey("PuTTY-User-Key-File-3") && "aes256-cbc".Equals(encryption, StringComparison.OrdinalIgnoreCase)) {
				if (ConnectionDefaults.FipsMode) {
					throw new CryptoException(4001, Ppk3FipsUnsupportedMessage);
				}
				try {
					Certificates.Argon2Hasher hasher = new Certificates.Argon2Hasher();
					hasher.SetVariantByName((string)headers["Key-Derivation"]);
					hasher.SetMemoryCost(int.Parse((string)headers["Argon2-Memory"], CultureInfo.InvariantCulture));
					hasher.SetPasses(int.Parse((string)headers["Argon2-Passes"], CultureInfo.InvariantCulture));
					hasher.SetParallelism(int.Parse((string)headers["Argon2-Parallelism"], CultureInfo.InvariantCulture));
					hasher.SetSalt(HexToBytes((string)headers["Argon2-Salt"]));
					byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
					derivedKey = hasher.DeriveKey(passwordBytes, 0, passwordBytes.Length);
				}
				catch (Exception) {
					throw new CryptoException(280, WrongPasswordError);
				}
			}
			DataBuffer privateBuffer = new DataBuffer(DecryptAes256Payload(Convert.FromBase64String(privateText), derivedKey, password, encryption));
			DataBuffer publicBuffer = new DataBuffer(Convert.FromBase64String(publicText));
			string algorithm;
			try {
				algorithm = publicBuffer.ReadString();
			}
			catch (Exception ex) {
				throw new CryptoException(ex, 271, "Cannot open certificate store: Unknown key structure. Please verify that the PEM data is correctly encoded.");
			}
			try {
				if (algorithm.Equals(RsaKeyType, StringComparison.OrdinalIgnoreCase)) {
					key.KeyType = 1;
					RSAParameters rsa = new RSAParameters();
					rsa.Exponent = publicBuffer.ReadBytes();
					rsa.Modulus = publicBuffer.ReadBytes();
					// The private section holds d, p, q and q^-1 mod p.
					rsa.D = privateBuffer.ReadBytes();
					rsa.P = privateBuffer.ReadBytes();
					rsa.Q = privateBuffer.ReadBytes();
					rsa.InverseQ = privateBuffer.ReadBytes();
					key.RsaKey = rsa;
				}
				else if (algorithm.Equals(DsaKeyType, StringComparison.OrdinalIgnoreCase)) {
					key.KeyType = 2;
					DSAParameters dsa = new DSAParameters();
					dsa.P = publicBuffer.ReadBytes();
					dsa.Q = publicBuffer.ReadBytes();
					dsa.G = publicBuffer.ReadBytes();
					dsa.Y = publicBuffer.ReadBytes();
					dsa.X = privateBuffer.ReadBytes();
					key.DsaKey = dsa;
				}
				else if (algorithm.Equals(Ed25519KeyType, StringComparison.OrdinalIgnoreCase) || algorithm.Equals(Ed448KeyType, StringComparison.OrdinalIgnoreCase)) {
					key.KeyType = 4;
					key.EdDsaKey.CurveId = algorithm.Equals(Ed25519KeyType, StringComparison.OrdinalIgnoreCase) ? 3 : 4;
					key.EdDsaKey.PublicKey = publicBuffer.ReadBytes();
					key.EdDsaKey.PrivateKey = privateBuffer.ReadBytes();
				}
				else if (algorithm.Equals(EcdsaP256KeyType, StringComparison.OrdinalIgnoreCase) || algorithm.Equals(EcdsaP384KeyType, StringComparison.OrdinalIgnoreCase) || algorithm.Equals(EcdsaP521KeyType, StringComparison.OrdinalIgnoreCase)) {
					key.KeyType = 3;
					key.EcdsaKey.CurveId = EcCurveLookup.FromName(publicBuffer.ReadString());
					key.EcdsaKey.SetPublicPoint(publicBuffer.ReadBytes());
					key.EcdsaKey.D = privateBuffer.ReadBytes();
				}
				else {
					throw new CryptoException(271, "Cannot open certificate store: Unrecognized SSH public key algorithm.");
				}
			}
			catch (CryptoException ex) {
				if (ex.GetCode() == 271) {
					throw;
				}
				throw new CryptoException(280, WrongPasswordError);
			}
			catch (Exception) {
				throw new CryptoException(280, WrongPasswordError);
			}
		}

		/// <summary>
		/// The key and IV of an encrypted OpenSSH private key: bcrypt_pbkdf (as OpenSSH defines
		/// it) over the passphrase and salt, 48 bytes whose first key.Length bytes are the key and
		/// whose bytes from 32 on are the IV. Any other KDF name leaves both as they are.
		/// </summary>
		public static void DeriveOpenSshKey(string password, string kdfName, byte[] salt, int rounds, byte[] key, byte[] iv) {
			if (!"bcrypt".Equals(kdfName, StringComparison.OrdinalIgnoreCase)) {
				return;
			}
			if (ConnectionDefaults.FipsMode) {
				throw new CryptoException(4001, "OpenSSH formatted keys are not supported in FIPS compliance mode.");
			}
			const int length = 48;
			byte[] derived = new byte[length];
			byte[] output = new byte[32];
			byte[] temp = new byte[32];
			// Each 32-byte block contributes every stride-th byte of the result.
			int stride = (length + 31) / 32;
			int amount = (length + stride - 1) / stride;
			HashAlgorithm sha = BigNumberHelper.CreateHash("SHA512");
			byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
			sha.Initialize();
			sha.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);
			byte[] passwordHash = BigNumberHelper.GetHash(sha);
			byte[] countSalt = new byte[salt.Length + 4];
			Array.Copy(salt, countSalt, salt.Length);
			int remaining = length;
			for (int counter = 1; remaining > 0; counter++) {
				countSalt[salt.Length] = (byte)(counter >> 24);
				countSalt[salt.Length + 1] = (byte)(counter >> 16);
				countSalt[salt.Length + 2] = (byte)(counter >> 8);
				countSalt[salt.Length + 3] = (byte)counter;
				sha.Initialize();
				sha.TransformFinalBlock(countSalt, 0, countSalt.Length);
				Certificates.BlowfishAlgorithm.BcryptHash(passwordHash, BigNumberHelper.GetHash(sha), output);
				Array.Copy(output, temp, temp.Length);
				for (int round = 1; round < rounds; round++) {
					sha.Initialize();
					sha.TransformFinalBlock(temp, 0, temp.Length);
					Certificates.BlowfishAlgorithm.BcryptHash(passwordHash, BigNumberHelper.GetHash(sha), temp);
					for (int j = 0; j < output.Length; j++) {
						output[j] ^= temp[j];
					}
				}
				int written = Math.Min(amount, remaining);
				for (int i = 0; i < written; i++) {
					int destination = i * stride + (counter - 1);
					if (destination >= length) {
						written = i;
						break;
					}
					derived[destination] = output[i];
				}
				remaining -= written;
			}
			Array.Copy(derived, 0, key, 0, key.Length);
			Array.Copy(derived, 32, iv, 0, iv.Length);
		}

		public static KeyMaterial _7IC(CryptoKeyStore key, string provider) {
			return CreateKeyMaterial(key, provider);
		}

		/// <summary>Puts the numbers of the key objects back into a key store.</summary>
		public static void ImportKey(CryptoKeyStore keyStore, KeyMaterial key) {
			keyStore.Reset();
			keyStore.KeyType = key.GetKeyType();
			if (key.GetKeyType() == 1) {
				RSAParameters rsa = new RSAParameters();
				RsaKey privateKey = key.GetPrivateKey() as RsaKey;
				RsaPublicKeyData publicKey = key.GetPublicKey() as RsaPublicKeyData;
				if (publicKey != null) {
					rsa.Modulus = ToUnsigned(publicKey.GetHandle());
					rsa.Exponent = ToUnsigned(publicKey.GetProvider());
				}
				if (privateKey != null) {
					rsa.Modulus = ToUnsigned(privateKey.GetHandle());
					rsa.Exponent = ToUnsigned(privateKey.GetPublicExponent());
					rsa.D = ToUnsigned(privateKey.GetCollection());
					rsa.P = ToUnsigned(privateKey.GetP());
					rsa.Q = ToUnsigned(privateKey.GetQ());
					rsa.DP = ToUnsigned(privateKey.GetDP());
					rsa.DQ = ToUnsigned(privateKey.GetDQ());
					rsa.InverseQ = ToUnsigned(privateKey.GetInverseQ());
				}
				keyStore.RsaKey = rsa;
			}
			else if (key.GetKeyType() == 2) {
				DSAParameters dsa = new DSAParameters();
				DsaParamsData domain = null;
				DsaPublicKeyData publicKey = key.GetPublicKey() as DsaPublicKeyData;
				DsaPrivateKeyData privateKey = key.GetPrivateKey() as DsaPrivateKeyData;
				if (publicKey != null) {
					dsa.Y = ToUnsigned(publicKey.GetComposite());
					domain = publicKey.GetParameters();
				}
				if (privateKey != null) {
					dsa.X = ToUnsigned(privateKey.GetX());
					domain = privateKey.GetParameters();
				}
				if (domain != null) {
					dsa.P = ToUnsigned(domain.GetP());
					dsa.Q = ToUnsigned(domain.GetQ());
					dsa.G = ToUnsigned(domain.GetG());
				}
				keyStore.DsaKey = dsa;
			}
			else if (key.GetKeyType() == 3) {
				EcPublicKeyData publicKey = key.GetPublicKey() as EcPublicKeyData;
				EcPrivateKeyData privateKey = key.GetPrivateKey() as EcPrivateKeyData;
				EcCurve curve = privateKey != null ? privateKey.GetCurve() : publicKey != null ? publicKey.GetCurve() : null;
				if (curve != null) {
					keyStore.EcdsaKey.CurveId = EcCurveLookup.GetCurveId(curve);
				}
				int length = EcCurveInfo.GetKeyLength(keyStore.EcdsaKey.CurveId);
				if (publicKey != null) {
					keyStore.EcdsaKey.X = EcCurveInfo.PadToLength(ToUnsigned(publicKey.GetPoint().GetX()), length);
					keyStore.EcdsaKey.Y = EcCurveInfo.PadToLength(ToUnsigned(publicKey.GetPoint().GetY()), length);
				}
				if (privateKey != null) {
					keyStore.EcdsaKey.D = EcCurveInfo.PadToLength(ToUnsigned(privateKey.GetD()), length);
				}
			}
			else if (key.GetKeyType() == 4) {
				EdPublicKeyData publicKey = key.GetPublicKey() as EdPublicKeyData;
				EdPrivateKeyData privateKey = key.GetPrivateKey() as EdPrivateKeyData;
				if (publicKey != null) {
					keyStore.EdDsaKey.CurveId = publicKey.GetCurve().GetCurveId();
					keyStore.EdDsaKey.PublicKey = publicKey.GetKeyBytes();
				}
				if (privateKey != null) {
					keyStore.EdDsaKey.CurveId = privateKey.GetCurve().GetCurveId();
					keyStore.EdDsaKey.PrivateKey = privateKey.GetKeyBytes();
				}
			}
		}

		/// <summary>The public key of a key store as a "PUBLIC KEY" PEM block with CRLF lines.</summary>
		public static string GetPublicKeyPem(CryptoKeyStore key) {
			KeyMaterial material = CreateKeyMaterial(key, "");
			if (material == null || material.GetPublicKey() == null) {
				return "";
			}
			return ToPemText(material.GetPublicKey().GetEncoded(), "PUBLIC KEY");
		}

		internal static string ToPemText(byte[] der, string label) {
			return ByteUtil.GetString(ByteUtil.EncodePem(der, label));
		}

		private static BigNumber ToNumber(byte[] value) {
			if (value == null || value.Length == 0) {
				return null;
			}
			return new BigNumber(1, value);
		}

		private static byte[] ToUnsigned(BigNumber value) {
			return value == null ? null : KeyEncoding.Unsigned(value);
		}

		/// <summary>
		/// A distinguished name in one form for comparing: attribute types upper-cased and named
		/// (S becomes ST, EMAIL and EMAILADDRESS become E, TITLE becomes T), "#hex" values decoded,
		/// the attributes sorted and joined by commas, so "CN=a, O=b, C=US" becomes
		/// "C=US,CN=a,O=b". Text that is no distinguished name comes back unchanged.
		/// </summary>
		public static string NormalizeDistinguishedName(string name) {
			try {
				List<string> types = new List<string>();
				List<string> values = new List<string>();
				int position = 0;
				while (position < name.Length) {
					string type = ReadNameToken(name, ref position);
					string equals = ReadNameToken(name, ref position);
					if (type == null || equals == null || !equals.Equals("=")) {
						return name;
					}
					string value = ReadNameToken(name, ref position);
					if (value == null) {
						return name;
					}
					if (type.StartsWith("OID.", StringComparison.OrdinalIgnoreCase) && IsOidText(type.Substring(4))) {
						type = type.Substring(4);
					}
					if (IsOidText(type) && Asn1Value.LookupOidName(type) != null) {
						type = Asn1Value.LookupOidName(type);
					}
					type = type.ToUpper(CultureInfo.InvariantCulture);
					if (type.Equals("S")) {
						type = "ST";
					}
					else if (type.Equals("EMAIL") || type.Equals("EMAILADDRESS")) {
						type = "E";
					}
					else if (type.Equals("TITLE")) {
						type = "T";
					}
					if (value.StartsWith("#", StringComparison.Ordinal)) {
						Asn1Value element = new Asn1Value();
						element.SetCheckTagOnDecode(false);
						element.Decode(HexToBytes(value.Substring(1)));
						element.UseDecodedTag();
						value = DecodeStringByKind(element);
					}
					types.Add(type);
					values.Add(value);
					string separator = ReadNameToken(name, ref position);
					if (separator == null) {
						break;
					}
					if (!separator.Equals(",")) {
						return name;
					}
				}
				// Sorted by type, then value.
				int[] order = new int[types.Count];
				for (int i = 0; i < order.Length; i++) {
					order[i] = i;
				}
				Array.Sort(order, (a, b) => {
					int c = string.CompareOrdinal(types[a], types[b]);
					return c != 0 ? c : string.CompareOrdinal(values[a], values[b]);
				});
				StringBuilder result = new StringBuilder();
				foreach (int i in order) {
					if (result.Length > 0) {
						result.Append(',');
					}
					result.Append(types[i]).Append('=').Append(values[i]);
				}
				return result.ToString();
			}
			catch (Exception) {
				return name;
			}
		}

		public static string NormalizeName(string name) {
			return NormalizeDistinguishedName(name);
		}

		public static string NormalizeSubject(string name) {
			return NormalizeDistinguishedName(name);
		}

		public static string _nN(string name) {
			return NormalizeDistinguishedName(name);
		}

		/// <summary>Whether part occurs in the name, as given or with both normalized.</summary>
		public static bool SubjectMatches(string part, string name) {
			if (name.IndexOf(part, StringComparison.Ordinal) >= 0) {
				return true;
			}
			return NormalizeDistinguishedName(name).IndexOf(NormalizeDistinguishedName(part), StringComparison.Ordinal) >= 0;
		}

		public static bool SubjectsMatch(string part, string name) {
			return SubjectMatches(part, name);
		}

		/// <summary>Whether two distinguished names are the same once normalized.</summary>
		public static bool NamesEqual(string first, string second) {
			if (first == null || second == null) {
				return first == second;
			}
			return first.Equals(second) || NormalizeDistinguishedName(first).Equals(NormalizeDistinguishedName(second), StringComparison.OrdinalIgnoreCase);
		}

		public static int FindSubjectIndex(Collections.ObjectList entries, string subject) {
			return FindCertificateIndex(entries, subject);
		}

		/// <summary>
		/// Reads one token of a distinguished name: "=", ",", a quoted value, or text up to the
		/// next unescaped "=" or ","; null at the end or at an unclosed quote.
		/// </summary>
		private static string ReadNameToken(string text, ref int position) {
			while (position < text.Length && char.IsWhiteSpace(text[position])) {
				position++;
			}
			if (position >= text.Length) {
				return null;
			}
			int start = position;
			char first = text[position];
			if (first == '=' || first == ',') {
				position++;
				return first.ToString();
			}
			if (first == '"') {
				for (int i = position + 1; i < text.Length; i++) {
					if (text[i] == '\\') {
						i++;
					}
					else if (text[i] == '"') {
						position = i + 1;
						return text.Substring(start, position - start);
					}
				}
				return null;
			}
			int end = position;
			while (end < text.Length) {
				if (text[end] == '\\') {
					end += 2;
					continue;
				}
				if (text[end] == ',' || text[end] == '=') {
					break;
				}
				end++;
			}
			end = Math.Min(end, text.Length);
			position = end;
			return text.Substring(start, end - start).TrimEnd();
		}

		private static bool IsOidText(string value) {
			int digits = 0, dots = 0;
			foreach (char c in value) {
				if (c >= '0' && c <= '9') {
					digits++;
				}
				else if (c == '.' && digits > 0) {
					digits = 0;
					dots++;
				}
				else {
					return false;
				}
			}
			return dots > 0 && digits > 0;
		}

		private static byte[] HexToBytes(string hex) {
			byte[] result = new byte[hex.Length / 2];
			for (int i = 0; i < result.Length; i++) {
				result[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}
			return result;
		}
	}
}
