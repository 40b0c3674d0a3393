/*
 * Gathers static helpers for SSH and X.509 key handling: ASN.1 time and name conversion,
 * extraction of RSA, DSA, EC and EdDSA key parameters, XML key export, certificate trust checks,
 * PEM-style symmetric encryption and decryption, and PKCS#8 PrivateKeyInfo building. Each
 * Get*Parameters method reads the keys from a CertificateHandle2, drops the parts the certificate
 * lacks, and hands the rest to the matching Build*Parameters method, whose result ToXmlKeyString
 * turns into XML. ResolveCertificateTrust picks a platform path and, for the store and file paths,
 * compares the chain's last certificate with root lists cached in SharedCache through
 * ApplyTrustChain. The decrypt paths run their cipher transform under the lock from SyncLock().
 */
namespace Sftp {
	internal partial class KeyFileReader {
		public const int DefaultAlgorithmCode = 99;
		public const int ZeroTag = 0;
		public const int OneTag = 1;
		public const int TwoTag = 2;
		public const int ThreeTag = 3;
		public const int FourTag = 4;
		public const int FiveTag = 5;
		public const int SixTag = 6;
		public const int SevenTag = 7;
		public const int EightTag = 8;
		public const int NineTag = 9;
		public const int Secp256k1Id = 10;
		public const int ElevenTag = 11;
		public const int KeyLengthOffset = 12;
		public const int SshPublicKeyNoHeaderFormat = 13;
		public const int BrainpoolP256Id = 14;
		public const int ContextTagNumberMask = 15;
		public const int BrainpoolP384Id = 16;
		public const int BrainpoolP512Id = 17;
		/// <summary>
		/// UtcTimeTag and GeneralizedTimeTag are the tag values that ParseAsn1Time checks and
		/// FormatTimeField writes back to its caller.
		/// </summary>
		public const int EighteenTag = 18;
		public const int JwkProtectedFormat = 19;
		public const int BcfksFormat = 20;
		public const int BcfksFallbackFormat = 21;
		public const int BcfksProtectedFormat = 22;
		public const int UtcTimeTag = 23;
		public const int GeneralizedTimeTag = 24;
		/// <summary>
		/// Has the same value as the -1 curve-id sentinel that BuildEcParameters and
		/// BuildEdParameters write out as a literal.
		/// </summary>
		public const int NotFound = -1;
		public const int ModeZero = 0;
		public const int ModeOne = 1;
		public const int ModeTwo = 2;
		public const int ModeThree = 3;
		public const int ModeFour = 4;
		public const int AllBitsMask = 255;
		public const int FlagNone = 0;
		public const int FlagBitZero = 1;
		public const int FlagBitOne = 1;
		public const int FlagBitTwo = 2;
		public const int FlagBitFour = 4;
		public const int FlagBitEight = 8;
		public const string EcdsaP256KeyType = "ecdsa-sha2-nistp256";
		public const string EcdsaP384KeyType = "ecdsa-sha2-nistp384";
		public const string EcdsaP521KeyType = "ecdsa-sha2-nistp521";
		public const string RsaKeyType = "ssh-rsa";
		public const string DsaKeyType = "ssh-dss";
		public const string Ed25519KeyType = "ssh-ed25519";
		public const string Ed448KeyType = "ssh-ed448";
		public const string OpenSshKeyMagic = "openssh-key-v1";
		/// <summary>
		/// Semicolon-separated, which is the separator LoadCertificateFiles splits on when it is
		/// given a list in this form.
		/// </summary>
		public const string CaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
		private const int InitialState = 0;
		private const int ReadyState = 1;
		private const int ParsingState = 2;
		private const int CompletedState = 3;
		private const int FailedState = 4;
		private const int CancelledState = 5;
		private const int MaxRetries = 100;

		/// <summary>
		/// Any tag other than GeneralizedTimeTag is treated as the two-digit-year form, so the
		/// caller must pass the tag that came with the string.
		/// </summary>
		public static System.DateTime ParseAsn1Time(int tag, string str) {
			if (tag == GeneralizedTimeTag) {
				// The formats run from hour precision up to milliseconds, with and without a
				// trailing Z, and the last argument to ParseWithFormats is passed as true.
				string[] formats = new string[9] {
					"yyyyMMddHH",
					"yyyyMMddHHmm",
					"yyyyMMddHHmmss",
					"yyyyMMddHHmmss.fff",
					"yyyyMMddHHZ",
					"yyyyMMddHHmmZ",
					"yyyyMMddHHmmssZ",
					"yyyyMMddHHmmss.ffZ",
					"yyyyMMddHHmmss.fffZ"
				};
				return TimeStamp.ParseWithFormats(str, formats, true);
			}

			// Reads the first two characters as the year, so for a string that starts with 49 the
			// value becomes "20" plus the string before parsing. A string that starts with 50 or
			// higher is passed on unchanged.
			int year = ByteUtil.ParseInt(ByteUtil.Substring(str, 0, 2));
			if (year < 50) {
				str = "20" + str;
			}
			return TimeStamp.ParseDateTime(str);
		}

		/// <summary>
		/// Encodes the name text with DistinguishedName.EncodeName and loads the result into a new
		/// buffer. EncodeBufferWithFlag goes the other way.
		/// </summary>
		public static global::ByteBuffer CreateDataBuffer(string s) {
			global::ByteBuffer encodedName = new global::ByteBuffer();
			encodedName.Load(DistinguishedName.EncodeName(s));
			return encodedName;
		}

		public static string EncodeBuffer(global::ByteBuffer encodedName) {
			return EncodeBufferWithFlag(encodedName, false);
		}

		/// <summary>
		/// Re-encodes the buffer and decodes it back to text. reverseOrder is passed straight to
		/// DecodeName, and unknown attributes are never written as hex on this path.
		/// </summary>
		public static string EncodeBufferWithFlag(global::ByteBuffer encodedName, bool reverseOrder) {
			return DistinguishedName.DecodeName(encodedName.Encode(), false, reverseOrder);
		}

		/// <summary>
		/// Same decoding as EncodeBufferWrapped, but it starts from raw bytes rather than a buffer.
		/// The component order is never reversed here.
		/// </summary>
		public static string EncodeBytes(byte[] encodedName, bool unknownAsHex) {
			return DistinguishedName.DecodeName(encodedName, unknownAsHex, false);
		}

		public static string EncodeBufferWrapped(global::ByteBuffer encodedName, bool unknownAsHex) {
			return DistinguishedName.DecodeName(encodedName.Encode(), unknownAsHex, false);
		}

		/// <summary>
		/// Tag 30 is decoded as UTF-16BE, and tag 12 (compared through KeyLengthOffset, which holds
		/// 12) as UTF-8. Every other tag falls back to ByteUtil.DecodeText.
		/// </summary>
		private static string DecodeStringByKind(Asn1Value asn) {
			if (asn.Tag == 30) {
				return ByteUtil.DecodeWithEncoding(asn.Value, "UTF-16BE");
			}
			if (asn.Tag == KeyLengthOffset) {
				return ByteUtil.DecodeUtf8(asn.Value);
			}
			return ByteUtil.DecodeText(asn.Value);
		}

		/// <summary>
		/// tag works as an out parameter and must have at least one element. Any year below 2050
		/// gets UtcTimeTag and a two-digit-year string, and later years get GeneralizedTimeTag and
		/// a four-digit-year string. Both strings end in Z, and both are formatted with the
		/// invariant culture so the digits never depend on locale.
		/// </summary>
		public static string FormatTimeField(System.DateTime time, int[] tag) {
			string fmtUTC = time.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
			string fmtUTC2 = time.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
			if (time.Year < 2050) {
				tag[0] = UtcTimeTag;
				return fmtUTC;
			}
			tag[0] = GeneralizedTimeTag;
			return fmtUTC2;
		}

		public static object GetRsaParameters(CertificateHandle2 certificate) {
			return GetRsaParametersCore(certificate, false);
		}

		/// <summary>
		/// With publicOnly set, the private key is never fetched. Even when it is fetched, it is
		/// dropped if HasPrivateKey reports false. The public key is dropped when the certificate's
		/// public key data is empty.
		/// </summary>
		public static object GetRsaParametersCore(CertificateHandle2 certificate, bool publicOnly) {
			IShellCollectionProvider privateKey;
			if (publicOnly) {
				privateKey = null;
			} else {
				privateKey = (IShellCollectionProvider)certificate.GetPrivateKey();
			}
			IShellProvider publicKey = (IShellProvider)certificate.GetPublicKey();
			if (certificate.GetPublicKeyData().Length <= 0) {
				publicKey = null;
			}
			if (!certificate.HasPrivateKey()) {
				privateKey = null;
			}
			return BuildRsaParameters(privateKey, publicKey);
		}

		/// <summary>
		/// Returns null only when both keys are null. Otherwise it returns a boxed RSAParameters,
		/// which callers must unbox.
		/// </summary>
		public static object BuildRsaParameters(IShellCollectionProvider privateKey, IShellProvider publicKey) {
			if (privateKey == null && publicKey == null) {
				return null;
			}
			System.Security.Cryptography.RSAParameters rSAParameters = default(System.Security.Cryptography.RSAParameters);
			if (publicKey != null) {
				rSAParameters.Modulus = ToByteArray(publicKey.GetHandle());
				rSAParameters.Exponent = ToByteArray(publicKey.GetProvider());
			}
			// This runs after the public branch, so the private key's modulus replaces the one
			// taken from the public key.
			if (privateKey != null) {
				rSAParameters.Modulus = ToByteArray(privateKey.GetHandle());
				rSAParameters.D = ToByteArray(privateKey.GetCollection());
				// Only an RsaKey supplies the exponent and CRT values. Any other private key
				// leaves them null, and WriteXmlElement later skips null fields.
				if (privateKey is RsaKey) {
					RsaKey rsaKey = (RsaKey)(object)privateKey;
					rSAParameters.Exponent = ToByteArray(rsaKey.GetPublicExponent());
					rSAParameters.P = ToByteArray(rsaKey.GetP());
					rSAParameters.Q = ToByteArray(rsaKey.GetQ());
					rSAParameters.DP = ToByteArray(rsaKey.GetDP());
					rSAParameters.DQ = ToByteArray(rsaKey.GetDQ());
					rSAParameters.InverseQ = ToByteArray(rsaKey.GetInverseQ());
				}
			}
			return rSAParameters;
		}

		/// <summary>
		/// Unlike the RSA and EC variants, this one always asks the certificate for the private
		/// key. It then discards that key when HasPrivateKey is false.
		/// </summary>
		public static object GetDsaParameters(CertificateHandle2 certificate) {
			DsaPrivateKeyData privateKey = (DsaPrivateKeyData)(object)certificate.GetPrivateKey();
			IComposite publicKey = (IComposite)(object)certificate.GetPublicKey();
			if (certificate.GetPublicKeyData().Length <= 0) {
				publicKey = null;
			}
			if (!certificate.HasPrivateKey()) {
				privateKey = null;
			}
			return BuildDsaParameters(privateKey, publicKey);
		}

		/// <summary>
		/// Returns a boxed DSAParameters, or null when neither key is present.
		/// </summary>
		public static object BuildDsaParameters(DsaPrivateKeyData privateKey, IComposite publicKey) {
			if (privateKey == null && publicKey == null) {
				return null;
			}
			System.Security.Cryptography.DSAParameters dSAParameters = default(System.Security.Cryptography.DSAParameters);
			DsaParamsData domain = null;
			if (publicKey != null) {
				dSAParameters.Y = ToByteArray(publicKey.GetComposite());
				domain = publicKey.GetParameters();
			}
			// The private key's domain parameters replace the public key's, so P, G and Q come
			// from the private key whenever both are present.
			if (privateKey != null) {
				dSAParameters.X = ToByteArray(privateKey.GetX());
				domain = privateKey.GetParameters();
			}
			if (domain != null) {
				dSAParameters.P = ToByteArray(domain.GetP());
				dSAParameters.G = ToByteArray(domain.GetG());
				dSAParameters.Q = ToByteArray(domain.GetQ());
			}
			return dSAParameters;
		}

		public static object GetEcParameters(CertificateHandle2 certificate) {
			return GetEcParametersCore(certificate, false);
		}

		public static object GetEcParametersCore(CertificateHandle2 certificate, bool publicOnly) {
			EcPrivateKeyData privateKey;
			if (publicOnly) {
				privateKey = null;
			} else {
				privateKey = (EcPrivateKeyData)certificate.GetPrivateKey();
			}
			EcPublicKeyData publicKey = (EcPublicKeyData)certificate.GetPublicKey();
			if (certificate.GetPublicKeyData().Length <= 0) {
				publicKey = null;
			}
			if (!certificate.HasPrivateKey()) {
				privateKey = null;
			}
			return BuildEcParameters(privateKey, publicKey);
		}

		/// <summary>
		/// Fills an EcCurveInfo whose D, X and Y are each left-padded to the length GetKeyLength
		/// gives for the curve id. The result is null only when both keys are null.
		/// </summary>
		public static object BuildEcParameters(EcPrivateKeyData privateKey, EcPublicKeyData publicKey) {
			if (privateKey == null && publicKey == null) {
				return null;
			}
			EcCurveInfo info = new EcCurveInfo();
			EcCurve curve = null;
			int curveId = -1;
			// The private key's curve is looked up first, and the public branch repeats the lookup
			// only if the id is still -1.
			if (privateKey != null) {
				curve = privateKey.GetCurve();
				curveId = EcCurveLookup.GetCurveId(curve);
				info.D = EcCurveInfo.PadToLength(ToByteArray(privateKey.GetD()), EcCurveInfo.GetKeyLength(curveId));
			}
			if (publicKey != null) {
				curve = publicKey.GetCurve();
				if (curveId == -1) {
					curveId = EcCurveLookup.GetCurveId(curve);
				}
				// Each coordinate is padded separately, so X and Y always share the curve's length
				// even when the big number had fewer leading bytes.
				info.X = EcCurveInfo.PadToLength(ToByteArray(publicKey.GetPoint().GetX()), EcCurveInfo.GetKeyLength(curveId));
				info.Y = EcCurveInfo.PadToLength(ToByteArray(publicKey.GetPoint().GetY()), EcCurveInfo.GetKeyLength(curveId));
			}
			// curve is non-null whenever either key was given, so an unknown curve always throws
			// here instead of returning an EcCurveInfo without a curve id.
			if (curve != null) {
				if (curveId == -1) {
					throw new CryptoException(280, "Error decoding key: Unsupported EC algorithm.");
				}
				info.Curve = curveId;
			}
			return info;
		}

		public static object GetEdParameters(CertificateHandle2 certificate) {
			EdPrivateKeyData privateKey = (EdPrivateKeyData)(object)certificate.GetPrivateKey();
			EdPublicKeyData publicKey = (EdPublicKeyData)(object)certificate.GetPublicKey();
			if (certificate.GetPublicKeyData().Length <= 0) {
				publicKey = null;
			}
			if (!certificate.HasPrivateKey()) {
				privateKey = null;
			}
			return BuildEdParameters(privateKey, publicKey);
		}

		/// <summary>
		/// Stores the raw EdDSA key bytes in the same EcCurveInfo type used for EC keys. The curve
		/// id comes from the private key's curve when there is one, otherwise from the public key's
		/// curve.
		/// </summary>
		public static object BuildEdParameters(EdPrivateKeyData privateKey, EdPublicKeyData publicKey) {
			if (privateKey == null && publicKey == null) {
				return null;
			}
			EcCurveInfo info = new EcCurveInfo();
			EdCurveInfo curve = null;
			int curveId = -1;
			if (privateKey != null) {
				curve = privateKey.GetCurve();
				curveId = curve.GetCurveId();
				info.EdPrivateKey = privateKey.GetKeyBytes();
			}
			if (publicKey != null) {
				curve = publicKey.GetCurve();
				if (curveId == -1) {
					curveId = curve.GetCurveId();
				}
				info.EdPublicKey = publicKey.GetKeyBytes();
			}
			// At least one key is non-null at this point, so this throws only when GetCurveId
			// itself returned -1.
			if (curveId == -1) {
				throw new CryptoException(280, "Error decoding key: Unsupported EdDSA algorithm.");
			}
			info.Curve = curveId;
			return info;
		}

		/// <summary>
		/// Key type 1 takes the RSA path and 2 the DSA path. Any other type, a null certificate, or
		/// a certificate with no usable key yields an empty string rather than an error.
		/// </summary>
		public static string ToXmlKeyString(CertificateHandle2 certificate, bool includePrivate) {
			if (certificate == null) {
				return "";
			}
			if (certificate.GetKeyType() == 1) {
				// The private key is fetched whenever the certificate has one. includePrivate only
				// decides whether the private fields are written out.
				object rsaObject = GetRsaParameters(certificate);
				if (rsaObject == null) {
					return "";
				}
				System.Security.Cryptography.RSAParameters parameters = (System.Security.Cryptography.RSAParameters)rsaObject;
				return RsaToXml(parameters, includePrivate);
			}
			if (certificate.GetKeyType() == 2) {
				object dsaObject = GetDsaParameters(certificate);
				if (dsaObject == null) {
					return "";
				}
				System.Security.Cryptography.DSAParameters parameters2 = (System.Security.Cryptography.DSAParameters)dsaObject;
				return DsaToXml(parameters2, includePrivate);
			}
			return "";
		}

		/// <summary>
		/// Normalizes the parameters before writing. Each field goes through WriteXmlElement, so
		/// null or empty values produce no element at all.
		/// </summary>
		public static string RsaToXml(System.Security.Cryptography.RSAParameters rsa, bool includePrivate) {
			Runtime2.TextBuilder sb = new Runtime2.TextBuilder();
			BigNumberHelper.NormalizeRsa(ref rsa);
			sb.Append("<RSAKeyValue>");
			WriteXmlElement(sb, "Modulus", rsa.Modulus);
			WriteXmlElement(sb, "Exponent", rsa.Exponent);
			if (includePrivate) {
				WriteXmlElement(sb, "P", rsa.P);
				WriteXmlElement(sb, "Q", rsa.Q);
				WriteXmlElement(sb, "DP", rsa.DP);
				WriteXmlElement(sb, "DQ", rsa.DQ);
				WriteXmlElement(sb, "InverseQ", rsa.InverseQ);
				WriteXmlElement(sb, "D", rsa.D);
			}
			sb.Append("</RSAKeyValue>");
			return sb.ToText();
		}

		/// <summary>
		/// J is written even when includePrivate is false. Only X is held back in that case.
		/// </summary>
		public static string DsaToXml(System.Security.Cryptography.DSAParameters dsa, bool includePrivate) {
			BigNumberHelper.NormalizeDsa(ref dsa);
			Runtime2.TextBuilder sb = new Runtime2.TextBuilder();
			sb.Append("<DSAKeyValue>");
			WriteXmlElement(sb, "P", dsa.P);
			WriteXmlElement(sb, "Q", dsa.Q);
			WriteXmlElement(sb, "G", dsa.G);
			WriteXmlElement(sb, "Y", dsa.Y);
			WriteXmlElement(sb, "J", dsa.J);
			if (includePrivate) {
				WriteXmlElement(sb, "X", dsa.X);
			}
			sb.Append("</DSAKeyValue>");
			return sb.ToText();
		}

		/// <summary>
		/// Writes an element only for non-null, non-empty values, with the value as base64. For
		/// example, the bytes 01 00 01 are written as &lt;Exponent&gt;AQAB&lt;/Exponent&gt;.
		/// </summary>
		private static void WriteXmlElement(Runtime2.TextBuilder builder, string name, byte[] value) {
			if (value != null && value.Length > 0) {
				builder.Append("<" + name + ">");
				builder.Append(ByteUtil.ToText(ByteUtil.EncodeBase64(value, false)));
				builder.Append("</" + name + ">");
			}
		}

		/// <summary>
		/// Turns a null number into a null array so the Build methods can pass optional key parts
		/// straight through.
		/// </summary>
		private static byte[] ToByteArray(BigNumber number) {
			if (number == null) {
				return null;
			}
			return number.ToByteArray();
		}

		/// <summary>
		/// Any exception while opening or reading the store is swallowed. The caller gets whatever
		/// certificates were added before the failure, possibly none, and the store is closed in
		/// every case.
		/// </summary>
		private static System.Collections.Generic.List<CertificateHandle2> ReadCertificateStore(string storeName, System.Security.Cryptography.X509Certificates.StoreLocation location) {
			System.Security.Cryptography.X509Certificates.X509Store x509Store = null;
			System.Collections.Generic.List<CertificateHandle2> list = new System.Collections.Generic.List<CertificateHandle2>();
			try {
				x509Store = new System.Security.Cryptography.X509Certificates.X509Store(storeName, location);
				x509Store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
				System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator enumerator = x509Store.Certificates.GetEnumerator();
				while (enumerator.MoveNext()) {
					System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate = enumerator.Current;
					list.Add(new CertificateHandle2(x509Certificate.RawData));
				}
			}
			catch (System.Exception) {
			}
			finally {
				if (x509Store != null) {
					x509Store.Close();
				}
			}
			return list;
		}

		/// <summary>
		/// Reads the CurrentUser Root store, plus LocalMachine when includeMachine is set, and then
		/// the CA stores unless ConnectionDefaults says to skip them.
		/// </summary>
		public static System.Collections.Generic.List<CertificateHandle2> GetSystemRootCertificates(bool includeMachine) {
			// Once "WINDOWS_CAS" is cached, every later call returns that list whatever
			// includeMachine it passes. The first call decides which stores are in it.
			System.Collections.Generic.List<CertificateHandle2> list = SharedCache.Get("WINDOWS_CAS");
			if (list != null) {
				return list;
			}
			list = new System.Collections.Generic.List<CertificateHandle2>();
			list.AddRange(ReadCertificateStore("Root", System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser));
			if (includeMachine) {
				list.AddRange(ReadCertificateStore("Root", System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine));
			}
			if (!ConnectionDefaults.SkipIntermediateStores()) {
				list.AddRange(ReadCertificateStore("CA", System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser));
				if (includeMachine) {
					list.AddRange(ReadCertificateStore("CA", System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine));
				}
			}
			SharedCache.Put("WINDOWS_CAS", list);
			return list;
		}

		/// <summary>
		/// Runs entirely under a lock on SharedCache so concurrent callers share one cache per
		/// bundle path. Missing files are skipped, and the result is the concatenation of each
		/// file's certificates, so duplicates across files are kept.
		/// </summary>
		public static System.Collections.Generic.List<CertificateHandle2> LoadCertificateFiles(string paths) {
			System.Collections.Generic.List<CertificateHandle2> result;
			lock (SharedCache) {
				System.Collections.Generic.List<CertificateHandle2> list = new System.Collections.Generic.List<CertificateHandle2>();
				string[] bundlePaths = ByteUtil.Split(paths, ";", true, false);
				SharedCache.Retain(bundlePaths);
				string[] array2 = bundlePaths;
				foreach (string text in array2) {
					Runtime2.LocalFileInfo file = new Runtime2.LocalFileInfo(text);
					if (file.Exists()) {
						// Each file's parsed certificates are cached under its path, so a file is
						// read only once unless the cache drops it.
						System.Collections.Generic.List<CertificateHandle2> fileCertificates = SharedCache.Get(text);
						if (fileCertificates != null) {
							list.AddRange(fileCertificates);
							continue;
						}
						fileCertificates = new System.Collections.Generic.List<CertificateHandle2>();
						try {
							CertificateCollection collection = new CertificateCollection();
							// Each bundle is parsed with an empty password.
							collection.LoadFromBytesWithPassword(ByteUtil.ReadFileBytes(text), "");
							Runtime2.ObjectList certificates = collection.GetCertificates();
							for (int j = 0; j < certificates.Count; j++) {
								CertificateData data = ((CertificateRecord)certificates.Get(j)).Data;
								fileCertificates.Add(new CertificateHandle2(data.GetBytes()));
							}
							// The cache is filled only after the whole file parsed. A file that
							// throws contributes nothing and is not cached, so it is parsed again
							// on the next call.
							SharedCache.Put(text, fileCertificates);
							list.AddRange(fileCertificates);
						}
						catch (System.Exception) {
						}
					}
				}
				result = list;
			}
			return result;
		}

		/// <summary>
		/// Passes the encoded chain with the leaf first. The caller maps the returned code to a
		/// status.
		/// </summary>
		internal static int EvaluateClientTrust(byte[][] chain) {
			return Authentication.AppleNativeMethods.EvaluateTrust(true, null, chain);
		}

		internal static bool IsCfAvailable() {
			return Authentication.AppleNativeMethods.IsLoaded();
		}

		/// <summary>
		/// A zero handle leaves status and detail untouched. Otherwise the copied key reference is
		/// released in the finally block, even when reading the attributes throws.
		/// </summary>
		public static void QueryKeyAttributes(System.IntPtr handle, ref int status, ref int detail) {
			System.IntPtr zero = System.IntPtr.Zero;
			if (handle != System.IntPtr.Zero) {
				try {
					zero = NativeKeychain.CopyKeyRef(handle);
					NativeKeychain.KeyAttributes attributes = NativeKeychain.GetAttributes(zero);
					status = attributes.Status;
					detail = attributes.Detail;
				}
				finally {
					if (zero != System.IntPtr.Zero) {
						NativeKeychain.Release(zero);
					}
				}
			}
		}

		/// <summary>
		/// status and detail act as one-element out arrays and may be null, in which case local
		/// arrays are used and only the return value reports the result. chain must not be empty.
		/// The result is true only when status[0] ends at 0.
		/// </summary>
		public static bool ResolveCertificateTrust(CertificateHandle2[] chain, bool useNativeHandle, bool includeMachine, string caFiles, int[] status, int[] detail) {
			if (status == null) {
				int[] newStatus = new int[1];
				status = newStatus;
			}
			// Starts with the 32 flag set, so every path that cannot confirm trust, including an
			// unsupported platform, returns false.
			status[0] = 32;
			if (ConnectionDefaults.IsWindows()) {
				if (useNativeHandle) {
					if (detail == null) {
						int[] newDetail = new int[1];
						detail = newDetail;
					}
					status[0] = 0;
					// Here status is reset to 0 and then overwritten by the native attributes of
					// the leaf, chain[0], instead of being checked against the stores.
					QueryKeyAttributes(chain[0].GetNativeHandle(), ref status[0], ref detail[0]);
				}
				else {
					System.Collections.Generic.List<CertificateHandle2> list = GetSystemRootCertificates(includeMachine);
					// Only the last certificate of the chain is compared with the store roots. The
					// leaf is not checked on this path.
					ApplyTrustChain(chain[chain.Length - 1].GetEncoded(), list, status);
				}
			}
			else if (IsCfAvailable()) {
				byte[][] encodedChain = new byte[chain.Length][];
				for (int i = 0; i < chain.Length; i++) {
					encodedChain[i] = chain[i].GetEncoded();
				}
				int trustResult = EvaluateClientTrust(encodedChain);
				int[] array4 = status;
				int num2 = 0;
				// Codes 1 and 4 from the native evaluation both count as trusted and are mapped to
				// 0. Any other code is stored unchanged, so a nonzero code means untrusted.
				switch (trustResult) {
				case 1:
				case 4:
					trustResult = 0;
					break;
				}
				array4[num2] = trustResult;
			}
			else if (System.Environment.OSVersion.Platform == System.PlatformID.Unix && !ByteUtil.IsNullOrEmpty(caFiles)) {
				// This branch runs only on Unix when caFiles is non-empty. The bundle list is used
				// in place of the Windows stores, with the same last-certificate check.
				System.Collections.Generic.List<CertificateHandle2> fileRoots = LoadCertificateFiles(caFiles);
				ApplyTrustChain(chain[chain.Length - 1].GetEncoded(), fileRoots, status);
			}
			return status[0] == 0;
		}

		/// <summary>
		/// Clears the 32 bit in status[0] when the certificate matches a root byte for byte, or
		/// when it was signed by a root whose subject equals its issuer. For example, starting from
		/// 32, the operation 32 &amp; -33 gives 0.
		/// </summary>
		public static void ApplyTrustChain(byte[] encoded, System.Collections.Generic.List<CertificateHandle2> roots, int[] status) {
			for (int i = 0; i < roots.Count; i++) {
				byte[] rootEncoded = roots[i].GetEncoded();
				if (ByteBuffer.AreEqual(encoded, rootEncoded)) {
					status[0] &= -33;
					return;
				}
			}
			// The certificate is parsed only after no exact byte match was found. A parse failure
			// here is not caught and reaches the caller.
			CertificateHandle2 certificate = new CertificateHandle2(encoded);
			for (int i = 0; i < roots.Count; i++) {
				if (!certificate.GetIssuer().Equals(roots[i].GetSubject())) {
					continue;
				}
				bool verified = false;
				// A signature check that throws counts as unverified, so the loop moves on to the
				// next root with the same subject. The first root that verifies stops the loop.
				try {
					verified = VerifyCertificateSignature(encoded, roots[i].GetEncoded());
				}
				catch (System.Exception) {
				}
				if (verified) {
					status[0] &= -33;
					break;
				}
			}
		}

		/// <summary>
		/// Open failures become CryptoException 303. Read failures and short reads become 305, and
		/// the reader is always closed, with close errors ignored.
		/// </summary>
		public static byte[] ReadAllBytes(string path) {
			Runtime2.LocalFileReader fs = null;
			try {
				fs = new Runtime2.LocalFileReader(path);
			}
			catch (System.IO.IOException) {
				string message = "Could not open file (" + path + ").";
				throw new CryptoException(303, message);
			}
			Runtime2.LocalFileInfo fileInfo = new Runtime2.LocalFileInfo(path);
			// The buffer size is taken from the file length at this moment, and the loop reads
			// until it is full or Read returns 0.
			byte[] contents = new byte[(int)fileInfo.Length];
			int bytesRead = 0;
			int totalRead = 0;
			try {
				while ((bytesRead = fs.Read(contents, totalRead, contents.Length - totalRead)) > 0 && totalRead < contents.Length) {
					totalRead += bytesRead;
				}
			}
			catch (System.IO.IOException) {
				throw new CryptoException(305, "Could not read file contents (" + path + ").");
			}
			finally {
				try {
					fs.Close();
				}
				catch (System.IO.IOException) {
				}
			}
			// A file that ends before the expected length is reported as an unexpected EOF instead
			// of returning a partly filled array.
			if (totalRead < contents.Length) {
				string message2 = "Could not read file contents: Reached unexpected EOF (" + path + ").";
				throw new CryptoException(305, message2);
			}
			return contents;
		}

		/// <summary>
		/// Null or empty data gives an empty string. A hash that cannot be created or computed is
		/// swallowed, so the result is the encoding of the empty array rather than an exception.
		/// </summary>
		public static string ComputeHashString(string algorithm, byte[] data) {
			if (data == null || data.Length == 0) {
				return "";
			}
			byte[] bytes = ConnectionDefaults.EmptyBytes;
			try {
				System.Security.Cryptography.HashAlgorithm hashAlgorithm = BigNumberHelper.CreateHash(algorithm);
				bytes = hashAlgorithm.ComputeHash(data);
			}
			catch (System.Exception) {
			}
			return ByteUtil.DecodeText(ByteUtil.EncodeRange(8, bytes, 0, bytes.Length));
		}

		/// <summary>
		/// When ParsePemBlocks accepts the text, the bytes of the first parsed block are returned.
		/// Any other input comes back as the same array.
		/// </summary>
		protected internal static byte[] DecryptIfEncrypted(byte[] data) {
			Runtime2.ObjectList headers = new Runtime2.ObjectList();
			Runtime2.ObjectList names = new Runtime2.ObjectList();
			Runtime2.ObjectList blocks = new Runtime2.ObjectList();
			if (ParsePemBlocks(ByteUtil.ToText(data), headers, names, blocks)) {
				return (byte[])blocks[0];
			}
			return data;
		}

		/// <summary>
		/// Input that ByteUtil.IsDerEncoded accepts is returned as the same array. Anything else
		/// goes through ByteUtil.PadLeft with 1.
		/// </summary>
		public static byte[] EnsureDerPadding(byte[] data) {
			if (!ByteUtil.IsDerEncoded(data)) {
				data = ByteUtil.PadLeft(1, data);
			}
			return data;
		}

		/// <summary>
		/// Uses the default derivation, with no hash name, 0 iterations and no explicit IV.
		/// </summary>
		public static byte[] DecryptPem(byte[] data, string password, string algorithm, byte[] salt, bool separateIv) {
			return DecryptPemPayload(data, password, algorithm, salt, separateIv, null, 0, null);
		}

		/// <summary>
		/// A null algorithm or "none" returns data unchanged. Otherwise the key is derived from the
		/// password and salt, and the data is decrypted with 3DES, AES, DES or RC2. Failures come
		/// back as CryptoException 271 with the cause attached, except the FIPS refusal, which
		/// keeps its own code 9999.
		/// </summary>
		public static byte[] DecryptPemPayload(byte[] data, string password, string algorithm, byte[] salt, bool separateIv, string hashAlgorithm, int iterations, byte[] iv) {
			if (algorithm != null && !ByteUtil.EqualsIgnoreCase(algorithm, "none")) {
				System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm = null;
				byte[] key = null;
				byte[] derivedIv = null;
				string text = "";
				int keyLength = 0;
				bool splitKeyAndIv = false;
				System.Security.Cryptography.PaddingMode paddingMode = System.Security.Cryptography.PaddingMode.None;
				// The 3DES names are matched case-sensitively, unlike the others. Only
				// DES-EDE3-CBC gets PKCS7 padding, while 3des-cbc and DES-EDE3-CFB are decrypted
				// with no padding.
				if (algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB")) {
					text = "3des";
					keyLength = 24;
					if (algorithm.Equals("DES-EDE3-CBC")) {
						paddingMode = System.Security.Cryptography.PaddingMode.PKCS7;
					}
				}
				else if (ByteUtil.EqualsIgnoreCase(algorithm, "AES-128-CBC")) {
					text = "aes";
					keyLength = 16;
					paddingMode = System.Security.Cryptography.PaddingMode.PKCS7;
				}
				else if (ByteUtil.EqualsIgnoreCase(algorithm, "AES-256-CBC")) {
					text = "aes";
					keyLength = 32;
					paddingMode = System.Security.Cryptography.PaddingMode.PKCS7;
				}
				else {
					// Any name not matched so far except DES-CBC and RC2-CBC is rejected here,
					// before any cipher object is created.
					if (!ByteUtil.EqualsIgnoreCase(algorithm, "DES-CBC") && !ByteUtil.EqualsIgnoreCase(algorithm, "RC2-CBC")) {
						string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
						throw new CryptoException(271, message);
					}
					// DES and RC2 derive 16 bytes that are later split into an 8-byte key and an
					// 8-byte IV.
					text = ((!ByteUtil.EqualsIgnoreCase(algorithm, "DES-CBC")) ? "rc2" : "des");
					keyLength = 16;
					paddingMode = System.Security.Cryptography.PaddingMode.PKCS7;
					splitKeyAndIv = true;
				}
				key = new byte[keyLength];
				if (separateIv) {
					derivedIv = new byte[8];
				}
				try {
					symmetricAlgorithm = BigNumberHelper.CreateSymmetric(text);
				}
				catch (System.Exception e) {
					throw new CryptoException(271, CryptoException.GetMessage(e));
				}
				// CFB is chosen only by an exact ordinal "CFB" suffix, so a lower-case suffix gets
				// CBC.
				BigNumberHelper.SetMode(symmetricAlgorithm, algorithm.EndsWith("CFB", System.StringComparison.Ordinal) ? System.Security.Cryptography.CipherMode.CFB : System.Security.Cryptography.CipherMode.CBC);
				BigNumberHelper.SetPadding(symmetricAlgorithm, paddingMode);
				try {
					byte[] rgbSalt = salt;
					// A hash name containing "hmac" selects PBKDF2 over the full salt. Any other
					// hash name, or none, uses KeyDeriver, which FIPS mode refuses.
					if (!ByteUtil.IsNullOrEmpty(hashAlgorithm) && hashAlgorithm.Contains("hmac")) {
						key = CryptoService.DerivePbkdf2Key(hashAlgorithm, ByteUtil.GetBytes(password), rgbSalt, iterations, key.Length);
					}
					else {
						if (ConnectionDefaults.FipsMode) {
							throw new CryptoException(9999, "PBKDF1 is not supported in FIPS approved mode");
						}
						// Only the KeyDeriver path cuts the salt to its first 8 bytes. The IV
						// chosen below still uses the full salt.
						if (salt != null && salt.Length > 8) {
							rgbSalt = ByteUtil.Slice(salt, 0, 8);
						}
						KeyDeriver deriver = new KeyDeriver();
						if (hashAlgorithm != null) {
							deriver.SetHashAlgorithm(hashAlgorithm);
						}
						deriver.SetPassword(password);
						deriver.SetSalt(rgbSalt);
						deriver.DeriveKey(iterations, key, null, separateIv);
					}
					// The IV is chosen in this order: an explicit non-empty iv wins over the
					// derived or salt IV, and the DES/RC2 split below wins over both. For
					// AES-128-CBC with a 16-byte salt and no iv, the whole salt is the IV.
					byte[] effectiveIv = (separateIv ? derivedIv : salt);
					if (iv != null && iv.Length > 0) {
						effectiveIv = iv;
					}
					// For DES and RC2, bytes 8 to 15 of the derived key become the IV and bytes 0
					// to 7 become the key, whatever IV was chosen above.
					if (splitKeyAndIv) {
						effectiveIv = ByteUtil.Slice(key, 8, 8);
						key = ByteUtil.Slice(key, 0, 8);
					}
					System.Security.Cryptography.ICryptoTransform cryptoTransform;
					// The decryptor is created and run under the shared SyncLock, so these
					// transforms never run at the same time.
					lock (KeyFileReader.SyncLock()) {
						cryptoTransform = symmetricAlgorithm.CreateDecryptor(key, effectiveIv);
						data = cryptoTransform.TransformFinalBlock(data, 0, data.Length);
					}
				}
				catch (System.Exception ex) {
					// The FIPS refusal is rethrown with code 9999 so the caller can tell it apart
					// from an ordinary decryption failure, which is wrapped as 271.
					if (ex is CryptoException && ((CryptoException)ex).GetCode() == 9999) {
						throw (CryptoException)ex;
					}
					string message = "Cannot open certificate store: Could not decrypt data (" + CryptoException.GetMessage(ex) + ").";
					throw new CryptoException(ex, 271, message);
				}
			}
			return data;
		}

		/// <summary>
		/// Passes an empty algorithm, which EncryptPemPayload treats as 3DES, with default
		/// derivation and the salt as IV.
		/// </summary>
		public static byte[] EncryptPem(byte[] data, string password, byte[] salt) {
			return EncryptPemPayload(data, password, "", salt, false, null, 0, null);
		}

		/// <summary>
		/// Accepts only the 3DES names and the two AES-CBC names, and always derives the key with
		/// KeyDeriver, even when hashAlgorithm names an HMAC. Any failure is reported as
		/// CryptoException 271 without the inner exception attached.
		/// </summary>
		public static byte[] EncryptPemPayload(byte[] data, string password, string algorithm, byte[] salt, bool separateIv, string hashAlgorithm, int iterations, byte[] iv) {
			System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm = null;
			byte[] key = null;
			byte[] derivedIv = null;
			string text = "";
			int keyLength = 0;
			// An empty or null algorithm defaults to 3DES with a 24-byte key. Unlike decryption,
			// every mode here but CFB uses PKCS7 padding.
			if (ByteUtil.IsNullOrEmpty(algorithm) || algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB")) {
				text = "3des";
				keyLength = 24;
			}
			else if (ByteUtil.EqualsIgnoreCase(algorithm, "AES-128-CBC")) {
				text = "aes";
				keyLength = 16;
			}
			else {
				if (!ByteUtil.EqualsIgnoreCase(algorithm, "AES-256-CBC")) {
					string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
					throw new CryptoException(271, message);
				}
				text = "aes";
				keyLength = 32;
			}
			key = new byte[keyLength];
			if (separateIv) {
				derivedIv = new byte[8];
			}
			try {
				symmetricAlgorithm = BigNumberHelper.CreateSymmetric(text);
			}
			catch (System.Exception e) {
				throw new CryptoException(271, CryptoException.GetMessage(e));
			}
			BigNumberHelper.SetMode(symmetricAlgorithm, algorithm.EndsWith("CFB", System.StringComparison.Ordinal) ? System.Security.Cryptography.CipherMode.CFB : System.Security.Cryptography.CipherMode.CBC);
			BigNumberHelper.SetPadding(symmetricAlgorithm, algorithm.EndsWith("CFB", System.StringComparison.Ordinal) ? System.Security.Cryptography.PaddingMode.None : System.Security.Cryptography.PaddingMode.PKCS7);
			try {
				KeyDeriver deriver = new KeyDeriver();
				if (hashAlgorithm != null) {
					deriver.SetHashAlgorithm(hashAlgorithm);
				}
				deriver.SetPassword(password);
				// The salt is cut to 8 bytes for derivation only. The IV below, unless separateIv
				// or iv overrides it, is the full salt, so AES needs a 16-byte salt.
				if (salt != null && salt.Length > 8) {
					deriver.SetSalt(ByteUtil.Slice(salt, 0, 8));
				}
				else {
					deriver.SetSalt(salt);
				}
				deriver.DeriveKey(iterations, key, null, separateIv);
				byte[] effectiveIv = (separateIv ? derivedIv : salt);
				if (iv != null && iv.Length > 0) {
					effectiveIv = iv;
				}
				// Unlike decryption, encryption is not wrapped in SyncLock.
				System.Security.Cryptography.ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor(key, effectiveIv);
				data = cryptoTransform.TransformFinalBlock(data, 0, data.Length);
			}
			catch (System.Exception e) {
				string message = "Could not encrypt data (" + CryptoException.GetMessage(e) + ").";
				throw new CryptoException(271, message);
			}
			return data;
		}

		/// <summary>
		/// An 8-byte random salt serves both as the derivation salt and, through EncryptPem, as the
		/// 3DES IV. It is written into the DEK-Info header so the decrypt side can recover both.
		/// </summary>
		public static byte[] EncryptPemWithHeader(byte[] data, string header, string password) {
			byte[] salt = BigNumberHelper.RandomBytes(8);
			byte[] encrypted = EncryptPem(data, password, salt);
			// The header fixes DES-EDE3-CBC because EncryptPem always encrypts with 3DES, and that
			// name gets PKCS7 on decryption, matching the padding used here.
			string prefix = "Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC," + ByteUtil.ToText(ByteUtil.EncodeWithCase(8, salt, true)) + "\r\n\r\n";
			return ByteUtil.WrapPem(encrypted, header, 5, 64, prefix);
		}

		/// <summary>
		/// A null algorithm or "none" returns data unchanged. Only aes256-cbc, in any case, is
		/// accepted, with CBC and no padding, so data must be a multiple of 16 bytes.
		/// </summary>
		public static byte[] DecryptAes256Payload(byte[] data, byte[] keyMaterial, string password, string algorithm) {
			if (algorithm != null && !ByteUtil.EqualsIgnoreCase(algorithm, "none")) {
				algorithm = algorithm.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				System.Security.Cryptography.SymmetricAlgorithm symmetricAlgorithm = null;
				if (algorithm.Equals("aes256-cbc")) {
					try {
						symmetricAlgorithm = BigNumberHelper.CreateSymmetric("aes");
					}
					catch (System.Exception e) {
						throw new CryptoException(271, CryptoException.GetMessage(e));
					}
					BigNumberHelper.SetMode(symmetricAlgorithm, System.Security.Cryptography.CipherMode.CBC);
					BigNumberHelper.SetPadding(symmetricAlgorithm, System.Security.Cryptography.PaddingMode.None);
					try {
						byte[] rgbKey = new byte[32];
						byte[] rgbIV = new byte[16];
						// When keyMaterial is given it must hold at least 48 bytes: bytes 0 to 31
						// are the key and bytes 32 to 47 the IV.
						if (keyMaterial != null) {
							for (int i = 0; i < 32; i++) {
								rgbKey[i] = keyMaterial[i];
							}
							for (int i = 0; i < 16; i++) {
								rgbIV[i] = keyMaterial[32 + i];
							}
						}
						else {
							// Builds the 32-byte key from two SHA-1 digests of a 4-byte counter
							// followed by the password bytes. The first digest, from counter 0,
							// gives bytes 0 to 19. The second, from counter 1, gives its first 12
							// bytes as bytes 20 to 31, since 20 plus 12 makes 32.
							byte[] bytes = ByteUtil.GetBytes(password);
							System.Security.Cryptography.HashAlgorithm hashAlgorithm = BigNumberHelper.CreateHash("SHA1");
							byte[] firstCounter = new byte[4];
							// TransformBlock also copies the four counter bytes into rgbKey at
							// this offset. They are overwritten right after by the digest copy, so
							// that copy must come after it.
							hashAlgorithm.TransformBlock(firstCounter, 0, 4, rgbKey, 0);
							hashAlgorithm.TransformFinalBlock(bytes, 0, bytes.Length);
							DictionaryHelper.CopyBytes(BigNumberHelper.GetHash(hashAlgorithm), 0, rgbKey, 0, 20);
							// The hash is reset before the second counter so the two digests are
							// independent.
							hashAlgorithm.Initialize();
							byte[] secondCounter = new byte[4] {
								0,
								0,
								0,
								1
							};
							hashAlgorithm.TransformBlock(secondCounter, 0, 4, rgbKey, 20);
							hashAlgorithm.TransformFinalBlock(bytes, 0, bytes.Length);
							DictionaryHelper.CopyBytes(BigNumberHelper.GetHash(hashAlgorithm), 0, rgbKey, 20, 12);
						}
						System.Security.Cryptography.ICryptoTransform cryptoTransform;
						lock (KeyFileReader.SyncLock()) {
							cryptoTransform = symmetricAlgorithm.CreateDecryptor(rgbKey, rgbIV);
							data = cryptoTransform.TransformFinalBlock(data, 0, data.Length);
						}
					}
					catch (System.Exception ex) {
						string message = "Cannot open certificate store: Could not decrypt data (" + CryptoException.GetMessage(ex) + ").";
						throw new CryptoException(ex, 271, message);
					}
				}
				else {
					string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
					throw new CryptoException(271, message);
				}
			}
			return data;
		}

		/// <summary>
		/// Wraps a PKCS#1 RSA private key, version 0 with no other primes, in a version 0
		/// PrivateKeyInfo under the rsaEncryption OID.
		/// </summary>
		private static PrivateKeyInfo BuildRsaPrivateKeyInfo(System.Security.Cryptography.RSAParameters rsa) {
			PrivateKeyInfoBuilder rsaPrivateKey = new PrivateKeyInfoBuilder();
			rsaPrivateKey.Version.IntValue = 0;
			rsaPrivateKey.Modulus.Value = ToAsnInteger(rsa.Modulus);
			rsaPrivateKey.PublicExponent.Value = ToAsnInteger(rsa.Exponent);
			rsaPrivateKey.PrivateExponent.Value = ToAsnInteger(rsa.D);
			rsaPrivateKey.Prime1.Value = ToAsnInteger(rsa.P);
			rsaPrivateKey.Prime2.Value = ToAsnInteger(rsa.Q);
			rsaPrivateKey.Exponent1.Value = ToAsnInteger(rsa.DP);
			rsaPrivateKey.Exponent2.Value = ToAsnInteger(rsa.DQ);
			rsaPrivateKey.Coefficient.Value = ToAsnInteger(rsa.InverseQ);
			rsaPrivateKey.OtherPrimeInfos.IsSet = false;
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.Version.IntValue = 0;
			info.Algorithm.AlgorithmId.Oid = "1.2.840.113549.1.1.1";
			info.PrivateKey.Value = rsaPrivateKey.Encode();
			info.Attributes.IsSet = true;
			return info;
		}

		/// <summary>
		/// The domain values P, Q and G go into the algorithm parameters, and the private key field
		/// holds only the encoded X integer.
		/// </summary>
		private static PrivateKeyInfo BuildDsaPrivateKeyInfo(System.Security.Cryptography.DSAParameters dsa) {
			DsaAlgorithmBuilder dsaParameters = new DsaAlgorithmBuilder();
			dsaParameters.G.Value = ToAsnInteger(dsa.G);
			dsaParameters.P.Value = ToAsnInteger(dsa.P);
			dsaParameters.Q.Value = ToAsnInteger(dsa.Q);
			DsaPrivateKeyAsn dsaPrivateKey = new DsaPrivateKeyAsn();
			dsaPrivateKey.Value = ToAsnInteger(dsa.X);
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.Version.IntValue = 0;
			info.Algorithm.AlgorithmId.Oid = "1.2.840.10040.4.1";
			info.Algorithm.Parameters = dsaParameters;
			info.PrivateKey.Value = dsaPrivateKey.Encode();
			info.Attributes.IsSet = true;
			return info;
		}

		/// <summary>
		/// Edwards keys get the raw key bytes in an octet string and no algorithm parameters. Other
		/// curves get an ECPrivateKey structure under id-ecPublicKey, with the curve OID as the
		/// parameter.
		/// </summary>
		private static PrivateKeyInfo BuildEcPrivateKeyInfo(EcCurveInfo key) {
			PrivateKeyInfo info = new PrivateKeyInfo();
			info.Version.IntValue = 0;
			if (key.IsEdwards()) {
				DerStream stream = new DerStream();
				stream.WriteOctetString(key.EdPrivateKey);
				info.PrivateKey.Value = stream.GetEncoded();
				info.Algorithm.AlgorithmId.Oid = key.GetCurveOid();
				info.Algorithm.Parameters.IsSet = false;
				info.Attributes.IsSet = false;
				// When an EdDSA public key is present, the version becomes 1 and the public key is
				// added under tag 129, which is 0x81.
				if (key.HasEdPublicKey()) {
					info.Version.IntValue = 1;
					stream = new DerStream();
					stream.WriteBytesWithTag(key.EdPublicKey, 129);
					info.PublicKey = stream.GetEncoded();
				}
			}
			else {
				DerStream stream = new DerStream();
				stream.BeginSequence();
				stream.WriteInteger(1);
				// The private scalar is left-padded to the curve's length so short values still
				// fill the full field.
				byte[] privateBytes = EcCurveInfo.PadToLength(key.D, EcCurveInfo.GetKeyLength(key.GetCurveCode()));
				stream.WriteBytesWithTag(privateBytes, 4);
				byte[] publicBytes = key.EncodePublicPoint(false);
				// The public point goes in a bit string inside the constructed tag 161, which is
				// 0xA1. No curve parameters are written inside this structure, because the outer
				// algorithm identifier carries them.
				stream.BeginConstructed(161);
				stream.WriteBitStringWithTag(publicBytes, 3);
				stream.EndConstructed();
				stream.EndSequence();
				info.PrivateKey.Value = stream.GetEncoded();
				AsnObjectIdentifier curveOid = new AsnObjectIdentifier();
				curveOid.Oid = key.GetCurveOid();
				info.Algorithm.AlgorithmId.Oid = "1.2.840.10045.2.1";
				info.Algorithm.Parameters = curveOid;
				info.Attributes.IsSet = true;
			}
			return info;
		}

		/// <summary>
		/// Settles the key algorithm name, creates the key store, builds the PKCS hierarchy and
		/// then encodes it with the password and the chosen encryption and MAC algorithms.
		/// </summary>
		public static byte[] CreateKeyEncoding(string storeType, int version, string password, int iterations, int macIterations, CertificateHandle2 certificate, CertificateDescriptor descriptor, Runtime2.ObjectList chain, int keySize, string label, string keyAlgorithm, string encryptionAlgorithm, string macAlgorithm) {
			// When no algorithm is given, the certificate's public key algorithm is checked first,
			// then the descriptor's, and RSA is used if neither matches. An EC key always maps to
			// ECDSA_P256 and an EdDSA key to Ed25519, whatever curve it uses.
			if (ByteUtil.IsNullOrEmpty(keyAlgorithm)) {
				keyAlgorithm = "RSA";
				if (certificate != null && certificate.GetPublicKeyAlgorithm().Equals("X957_DSA")) {
					keyAlgorithm = "DSA";
				}
				else if (certificate != null && certificate.GetPublicKeyAlgorithm().Equals("IdEcPublicKey")) {
					keyAlgorithm = "ECDSA_P256";
				}
				else if (certificate != null && certificate.GetPublicKeyAlgorithm().Equals("EdDSA")) {
					keyAlgorithm = "Ed25519";
				}
				else if (descriptor != null && descriptor.GetAlgorithm().Equals("X957_DSA")) {
					keyAlgorithm = "DSA";
				}
				else if (descriptor != null && descriptor.GetAlgorithm().Equals("IdEcPublicKey")) {
					keyAlgorithm = "ECDSA_P256";
				}
				else if (descriptor != null && descriptor.GetAlgorithm().Equals("EdDSA")) {
					keyAlgorithm = "Ed25519";
				}
			}
			else if (ByteUtil.EqualsIgnoreCase(keyAlgorithm, "X957_DSA")) {
				keyAlgorithm = "DSA";
			}
			CryptoKeyStore keyStore = CreateKeyStore(keyAlgorithm, keySize);
			CertificateAsn pKCSHierarchy = BuildPkcsHierarchy(keyStore, storeType, version, iterations, macIterations, certificate, chain, label);
			return EncodeHierarchy(pKCSHierarchy, password, keyStore, certificate, encryptionAlgorithm, macAlgorithm);
		}
	}
}
