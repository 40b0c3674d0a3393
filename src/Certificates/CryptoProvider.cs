/*
 * Chooses and holds the process-wide crypto provider, which hands out hash, HMAC, random,
 * symmetric and asymmetric algorithm objects by name. The abstract CryptoProvider keeps one static
 * current provider. It starts as a DefaultCryptoProvider, SetFipsMode or SetDefaultProvider
 * replace it, and GetDefaultProvider returns it to callers. Each concrete provider pairs name
 * lists, which the Supports* checks search ignoring case, with Create* methods that map a
 * lowercased name to an algorithm object or throw CryptographicException. DefaultCryptoProvider
 * builds its own classes such as RsaManaged or Sha256Hash; the FIPS, platform and CNG providers
 * mostly build framework or Cng* classes; ReflectedCryptoProvider forwards each call by reflection
 * to an object whose type is named at run time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;

namespace Certificates
{
	/// <summary>
	/// Subclasses supply six name lists and six factory methods. The base turns the lists into
	/// Supports* checks and, in its static part, owns the choice of provider.
	/// </summary>
	abstract class CryptoProvider
	{
		#region Crypto service provider factory
		/// <summary>
		/// Mode codes accepted by CreateProvider; any other integer falls back to the default
		/// provider.
		/// </summary>
		const int ModeDefault = 1;
		const int ModeFips = 2;
		const int ModePlatform = 3;
		const int ModeCng = 4;

		/// <summary>
		/// Shared by all callers. Only SetDefaultProvider (also reached through SetFipsMode)
		/// replaces it, and GetDefaultProvider and IsFipsCompliant read it. Until one of the
		/// setters runs, a DefaultCryptoProvider is in effect.
		/// </summary>
		static CryptoProvider _currentCryptoProvider = new DefaultCryptoProvider();

		/// <summary>
		/// Thin wrappers over the IDictionary indexer and Activator.CreateInstance that add no
		/// checks of their own, so a null dictionary, an absent key or a type without a public
		/// parameterless constructor behaves exactly as the underlying call does.
		/// </summary>
		public static object GetDictionaryValue (IDictionary dictionary, object key)
		{
			return dictionary[key];
		}

		public static void SetDictionaryValue (IDictionary dictionary, object key, object value)
		{
			dictionary[key] = value;
		}

		public static object CreateInstanceOf (System.Type type)
		{
			return Activator.CreateInstance(type);
		}

		/// <summary>
		/// True builds a FipsCryptoProvider and false a DefaultCryptoProvider, replacing whatever
		/// was set before, a reflected provider included. On a non-Windows system true makes
		/// CreateProvider throw before SetDefaultProvider runs, so the current provider stays as it
		/// was.
		/// </summary>
		public static void SetFipsMode (bool enabled)
		{

			SetDefaultProvider	(CreateProvider(enabled ? ModeFips : ModeDefault));
		}

		/// <summary>
		/// Uses a type test, so a subclass of FipsCryptoProvider also counts, while a provider
		/// loaded by reflection never does, whatever algorithms it offers.
		/// </summary>
		public static bool IsFipsCompliant() {
			return _currentCryptoProvider is FipsCryptoProvider;
		}

		/// <summary>
		/// Accepts either a ready CryptoProvider or a string. Any other value, null included,
		/// matches neither branch and leaves the current provider unchanged.
		/// </summary>
		public static void SetDefaultProvider(object value)
		{
			if (value is CryptoProvider)
			{
				_currentCryptoProvider = (CryptoProvider) value;
			}
			else if (value is string)
			{
				string strValue = (string) value;

				// An empty string or the default provider's name selects a fresh
				// DefaultCryptoProvider, and the FIPS provider's name selects FipsCryptoProvider.
				// Both names are compared through ByteArrayHelper.EqualsIgnoreCase.
				if (strValue == null || strValue.Length == 0 || ByteArrayHelper.EqualsIgnoreCase(strValue, DefaultCryptoProvider.DefaultProviderName))
				{
					_currentCryptoProvider = new DefaultCryptoProvider();
				}
				else if (ByteArrayHelper.EqualsIgnoreCase(strValue, FipsCryptoProvider.FipsProviderName))
				{
					_currentCryptoProvider = new FipsCryptoProvider();
				}
				else
				{
					// Any other string is handed to ReflectedCryptoProvider as a type name. If
					// that type cannot be loaded or constructed, the failure is wrapped in a
					// CngException with code 202. The assignment never completes, so the earlier
					// provider remains current.
					try
					{
						_currentCryptoProvider = new ReflectedCryptoProvider(strValue);
					}
					catch (Exception e)
					{
						throw new CngException(
							e, 202, "Could not set default crypto provider: " + CngException.GetFullMessage(e));
					}
				}
			}
		}

		public static CryptoProvider GetDefaultProvider()
		{
			return _currentCryptoProvider;
		}

		/// <summary>
		/// Maps a mode code to a new provider instance without touching the current provider. The
		/// platform test comes first: on a non-Windows system ModeFips and ModeCng throw, while
		/// ModePlatform, ModeDefault and unknown codes still return a provider.
		/// </summary>
		public static CryptoProvider CreateProvider (int mode)
		{
			if (!ConfigurableProvider.IsWindows())
			{
				if (ModeFips == mode)
				{
					throw new CryptographicException("FIPS mode is supported for Windows only.");
				}
				else if (ModeCng == mode)
				{
					throw new CryptographicException("CNG is supported for Windows only.");
				}
			}

			if (ModeFips == mode)
			{
				return new FipsCryptoProvider();
			}
			else if (ModePlatform == mode)
			{
				return new PlatformCryptoProvider();
			}
			else if (ModeCng == mode)
			{
				return new CngCryptoProvider();
			}

			// ModeDefault and any unrecognised code, for example 0 or 5, end here.
			return new DefaultCryptoProvider();
		}

		#endregion

		/// <summary>
		/// Linear search of a provider's name list that ignores case. Each entry reached is cast to
		/// string, so a non-string entry throws InvalidCastException, which the Supports* callers
		/// turn into false.
		/// </summary>
		bool ContainsName (System.Collections.IList list, string algorithmName)
		{
			for (int i = 0; i < list.Count; ++i)
			{
				if (CryptoCompat.EqualsIgnoreCase(algorithmName, (string) list[i]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Each Supports* method swallows every exception from fetching or searching its list and
		/// answers false. For a reflected provider whose list method is missing or fails, the
		/// algorithm therefore reads as unsupported. The Create* methods have no such guard and
		/// throw.
		/// </summary>
		public bool SupportsAsymmetricAlgorithm (string algorithmName)
		{
			try { return ContainsName(GetAsymmetricAlgorithmNames(), algorithmName); } catch (Exception) { }
			return false;
		}

		public bool SupportsHashAlgorithm (string algorithmName)
		{
			try { return ContainsName(GetHashAlgorithmNames(), algorithmName); } catch (Exception) { }
			return false;
		}

		public bool SupportsTlsHashAlgorithm (string algorithmName)
		{
			try { return ContainsName(GetTlsHashAlgorithmNames(), algorithmName); } catch (Exception) { }
			return false;
		}

		public bool SupportsKeyedHashAlgorithm (string algorithmName)
		{
			try { return ContainsName(GetKeyedHashAlgorithmNames(), algorithmName); } catch (Exception) { }
			return false;
		}

		public bool SupportsRandomGenerator (string algorithmName)
		{
			try { return ContainsName(GetRandomGeneratorNames(), algorithmName); } catch (Exception) { }
			return false;
		}

		public bool SupportsSymmetricAlgorithm (string algorithmName)
		{
			try { return ContainsName(GetSymmetricAlgorithmNames(), algorithmName); } catch (Exception) { }
			return false;
		}

		/// <summary>
		/// Contract for subclasses: the Get*Names lists feed the Supports* checks, and each Create*
		/// returns a new algorithm object for a name or throws CryptographicException. Lists and
		/// factories are written separately in each subclass, so a change to one has to be mirrored
		/// in the other by hand.
		/// </summary>
		public abstract string GetProviderName();
		public abstract System.Collections.IList GetAsymmetricAlgorithmNames();
		public abstract System.Collections.IList GetHashAlgorithmNames();
		public abstract System.Collections.IList GetTlsHashAlgorithmNames();
		public abstract System.Collections.IList GetKeyedHashAlgorithmNames();
		public abstract System.Collections.IList GetRandomGeneratorNames();
		public abstract System.Collections.IList GetSymmetricAlgorithmNames();
		public abstract System.Security.Cryptography.AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithmName);
		public abstract System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(string algorithmName);
		public abstract System.Security.Cryptography.HashAlgorithm CreateTlsHashAlgorithm(string algorithmName);
		public abstract System.Security.Cryptography.KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithmName);
		public abstract System.Security.Cryptography.RandomNumberGenerator CreateRandomNumberGenerator(string algorithmName);
		public abstract System.Security.Cryptography.SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithmName);
	}

	/// <summary>
	/// Has the widest name lists and mostly builds this library's own algorithm classes rather than
	/// framework ones.
	/// </summary>
	class DefaultCryptoProvider : CryptoProvider
	{
		public const string DefaultProviderName = "/n software Default Crypto Provider";

		/// <summary>
		/// The constructor fills these lists once, and the Get*Names methods return them by
		/// reference, so a caller that adds to a returned list changes this instance's answers.
		/// </summary>
		IList asymmetricAlgorithms = new ArrayList();
		IList hashAlgorithms = new ArrayList();
		IList keyedHashAlgorithms = new ArrayList();
		IList randomNumberGenerators = new ArrayList();
		IList symmetricAlgorithms = new ArrayList();

		public override string GetProviderName() {
			return DefaultProviderName;
		}

		public DefaultCryptoProvider ()
		{
			asymmetricAlgorithms.Add("rsa");
			asymmetricAlgorithms.Add("dsa");
			asymmetricAlgorithms.Add("elgamal");
			asymmetricAlgorithms.Add("ecdsa");
			asymmetricAlgorithms.Add("eddsa");

			// Both hyphenated and plain spellings are listed because ContainsName compares whole
			// strings, ignoring only case: "SHA-256" matches "sha-256" but not "sha256".
			hashAlgorithms.Add("sha1");
			hashAlgorithms.Add("sha256");
			hashAlgorithms.Add("sha-256");
			hashAlgorithms.Add("sha384");
			hashAlgorithms.Add("sha-384");
			hashAlgorithms.Add("sha512");
			hashAlgorithms.Add("sha-512");
			hashAlgorithms.Add("sha224");
			hashAlgorithms.Add("sha-224");
			hashAlgorithms.Add("md2");
			hashAlgorithms.Add("md4");
			hashAlgorithms.Add("md5");
			hashAlgorithms.Add("md5sha1");

			keyedHashAlgorithms.Add("hmacsha1");
			keyedHashAlgorithms.Add("hmacsha256");
			keyedHashAlgorithms.Add("hmacmd5");
			keyedHashAlgorithms.Add("hmacsha224");
			keyedHashAlgorithms.Add("hmacsha384");
			keyedHashAlgorithms.Add("hmacsha512");
			keyedHashAlgorithms.Add("hmacripemd160");
			keyedHashAlgorithms.Add("umac");

			randomNumberGenerators.Add("rng");
			randomNumberGenerators.Add("rc4");
			randomNumberGenerators.Add("hash_drbg");

			symmetricAlgorithms.Add("aes");
			symmetricAlgorithms.Add("aesgcm");
			symmetricAlgorithms.Add("3des");
			symmetricAlgorithms.Add("tripledes");
			symmetricAlgorithms.Add("des");
			symmetricAlgorithms.Add("cast5");
			symmetricAlgorithms.Add("cast128");
			symmetricAlgorithms.Add("blowfish");
			symmetricAlgorithms.Add("arcfour");
			symmetricAlgorithms.Add("chacha20-poly1305");
			symmetricAlgorithms.Add("aes-ccm");
			symmetricAlgorithms.Add("rc2");
		}

		public override System.Collections.IList GetAsymmetricAlgorithmNames() {
			return asymmetricAlgorithms;
		}

		public override System.Collections.IList GetHashAlgorithmNames() {
			return hashAlgorithms;
		}

		/// <summary>
		/// In this provider TLS hashing shares the ordinary hash list and factory.
		/// </summary>
		public override System.Collections.IList GetTlsHashAlgorithmNames() {
			return GetHashAlgorithmNames();
		}

		public override System.Collections.IList GetKeyedHashAlgorithmNames() {
			return keyedHashAlgorithms;
		}

		public override System.Collections.IList GetRandomGeneratorNames() {
			return randomNumberGenerators;
		}

		public override System.Collections.IList GetSymmetricAlgorithmNames() {
			return symmetricAlgorithms;
		}

		public override System.Security.Cryptography.AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithmName) {
			// Lowercasing with the invariant culture makes matching ignore case without depending
			// on the current culture's casing rules.
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("rsa")) {
				return new RsaManaged();
			}
			if (name.Equals("dsa")) {
				return new DsaAlgorithm();
			}
			if (name.Equals("elgamal")) {
				return new ElGamalAlgorithm();
			}
			// Every elliptic-curve name here, ecdh, ecies and eddsa included, leads to the same
			// CipherCore class.
			if (name.Equals("ecc") || name.Equals("ecdsa") || name.Equals("ecdh") || name.Equals("ecies") || name.Equals("eddsa")) {
				return new CipherCore();
			}
			// Unknown names throw rather than return null, so this factory never hands back null.
			throw new CryptographicException("Could not create asymmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(string algorithmName)
		{
			// Checks run in order and the first match wins. For example, "SHA-256" becomes
			// "sha-256", matches the Sha256Hash branch, and gives the same result as "sha256".
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("sha1") || name.Equals("sha-1")) {
				return new Sha1Hash();
			}
			if (name.Equals("md2")) {
				return new Md2Algorithm();
			}
			if (name.Equals("md4")) {
				return new Md4Algorithm();
			}
			if (name.Equals("md5")) {
				return new Md5Algorithm();
			}
			if (name.Equals("md5sha1")) {
				return new Md5Sha1Algorithm();
			}
			if (name.Equals("sha224") || name.Equals("sha-224")) {
				return new Sha224Hash();
			}
			if (name.Equals("sha256") || name.Equals("sha-256")) {
				return new Sha256Hash();
			}
			if (name.Equals("sha384") || name.Equals("sha-384")) {
				return new Sha384Hash();
			}
			if (name.Equals("sha512") || name.Equals("sha-512")) {
				return new Sha512Hash();
			}
			if (name.Equals("sha512/224") || name.Equals("sha-512/224")) {
				return new Sha512_224Hash();
			}
			if (name.Equals("sha512/256") || name.Equals("sha-512/256")) {
				return new Sha512_256Hash();
			}
			if (name.Equals("ripemd160") || name.Equals("ripemd-160") || name.Equals("md160")) {
				return new RipeMd160Hasher();
			}
			if (name.Equals("sha3_224") || name.Equals("sha3-224")) {
				return new Sha3_224Hash();
			}
			if (name.Equals("sha3_256") || name.Equals("sha3-256")) {
				return new Sha3_256Hash();
			}
			if (name.Equals("sha3_384") || name.Equals("sha3-384")) {
				return new Sha3_384Hash();
			}
			if (name.Equals("sha3_512") || name.Equals("sha3-512")) {
				return new KeccakHash();
			}
			if (name.Equals("shake256")) {
				return new Keccak512Hash();
			}
			if (name.Equals("shake128")) {
				return new Shake128Hash();
			}
			if (name.Equals("blake2b")) {
				return new Blake2bAlgorithm();
			}
			
			throw new CryptographicException("Could not create hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.HashAlgorithm CreateTlsHashAlgorithm(string algorithmName)
		{
			return CreateHashAlgorithm(algorithmName);
		}

		public override System.Security.Cryptography.KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithmName)
		{
			// Hyphens are removed before lowercasing. For example, "HMAC-SHA-256" becomes
			// "HMACSHA256", then "hmacsha256", and yields HmacSha256. The error message also shows
			// the hyphen-free name.
			algorithmName = algorithmName.Replace("-", "");
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("hmacsha1")) {
				return new HmacSha1();
			}
			if (name.Equals("hmacmd5")) {
				return new HmacMd5();
			}
			if (name.Equals("hmacsha256")) {
				return new HmacSha256();
			}
			if (name.Equals("hmacsha224")) {
				return new HmacSha224();
			}
			if (name.Equals("hmacsha384")) {
				return new HmacSha384();
			}
			if (name.Equals("hmacsha512")) {
				return new HmacSha512();
			}
			if (name.Equals("hmacripemd160")) {
				return new HmacRipemd160();
			}

			throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.RandomNumberGenerator CreateRandomNumberGenerator(string algorithmName)
		{
			// "rng" returns the framework's RNGCryptoServiceProvider, while the other two names
			// build this library's classes.
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("rng")) {
				return new System.Security.Cryptography.RNGCryptoServiceProvider();
			}
			if (name.Equals("rc4")) {
				return new Rc4KeyStream();
			}
			if (name.Equals("hash_drbg")) {
				return new HashDrbg();
			}

			throw new CryptographicException("Could not create random number generator: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithmName)
		{
			// Matched after invariant lowercasing, and several names have an alias: "3des" and
			// "tripledes" both give TripleDesCore, and "rc4" and "arcfour" both give KeystreamXor.
			string name = algorithmName.ToLower(CultureInfo.InvariantCulture);
			if (name.Equals("aes")) {
				return new AesCore();
			}
			if (name.Equals("3des") || name.Equals("tripledes")) {
				return new TripleDesCore();
			}
			if (name.Equals("des")) {
				return new DesAlgorithm();
			}
			if (name.Equals("rc2")) {
				return new Rc2Engine();
			}
			if (name.Equals("cast5") || name.Equals("cast128")) {
				return new Cast5Algorithm();
			}
			if (name.Equals("blowfish")) {
				return new BlowfishAlgorithm();
			}
			if (name.Equals("twofish")) {
				return new TwofishAlgorithm();
			}
			if (name.Equals("idea")) {
				return new IdeaAlgorithm();
			}
			if (name.Equals("rc4") || name.Equals("arcfour")) {
				return new KeystreamXor();
			}
			if (name.Equals("tea")) {
				return new TeaCore();
			}
			if (name.Equals("xtea") || name.Equals("blocktea")) {
				return new XteaAlgorithm();
			}
			if (name.Equals("xxtea") || name.Equals("correctedblocktea")) {
				return new XxteaAlgorithm();
			}
			if (name.Equals("rijndael")) {
				return new RijndaelAlgorithm();
			}
			if (name.Equals("aes-gcm")) {
				return new GcmMode();
			}
			if (name.Equals("aes-ccm")) {
				return new CcmFormatter();
			}
			if (name.Equals("aes-ocb")) {
				return new AesOcbAlgorithm();
			}
			if (name.Equals("chacha20")) {
				return new Rijndael512Cipher();
			}
			if (name.Equals("chacha20-poly1305")) {
				return new AesGcmAlgorithm();
			}
			if (name.Equals("salsa20")) {
				return new ChaCha20Algorithm();
			}

			throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}
	}

	/// <summary>
	/// The FIPS compliant crypto provider.
	/// </summary>
	class FipsCryptoProvider : CryptoProvider
	{
		/// <summary>
		/// The name SetDefaultProvider compares against to select this provider.
		/// </summary>
		public const string FipsProviderName = "/n software Default FIPS-Compliant Crypto Provider";

		/// <summary>
		/// These framework types are loaded by assembly-qualified name, and Type.GetType returns
		/// null when the type or its assembly cannot be found, so each field may be null. A null
		/// FipsAesType removes "aes" from both the symmetric list and creation.
		/// </summary>
		readonly static protected System.Type FipsAesType = System.Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		readonly static protected System.Type FipsSha256Type = System.Type.GetType("System.Security.Cryptography.SHA256CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		readonly static protected System.Type FipsSha384Type = System.Type.GetType("System.Security.Cryptography.SHA384CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		readonly static protected System.Type FipsSha512Type = System.Type.GetType("System.Security.Cryptography.SHA512CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

		ArrayList asymmetricAlgorithms = new ArrayList();
		ArrayList hashAlgorithms = new ArrayList();
		ArrayList tlsHashAlgorithms = new ArrayList();
		ArrayList keyedHashAlgorithms = new ArrayList();
		ArrayList randomNumberGenerators = new ArrayList();
		ArrayList symmetricAlgorithms = new ArrayList();

		public override string GetProviderName() {
			return FipsProviderName;
		}

		/// <summary>
		/// Builds the lists once. Their entries depend on which framework types loaded and on the
		/// operating system, so the same code can report different support on different machines.
		/// </summary>
		public FipsCryptoProvider ()
		{
			asymmetricAlgorithms.Add("rsa");
			asymmetricAlgorithms.Add("dsa");
			asymmetricAlgorithms.Add("ecdsa");

			hashAlgorithms.Add("sha1");
			hashAlgorithms.Add("sha256");
			hashAlgorithms.Add("sha-256");
			hashAlgorithms.Add("sha384");
			hashAlgorithms.Add("sha-384");
			hashAlgorithms.Add("sha512");
			hashAlgorithms.Add("sha-512");

			keyedHashAlgorithms.Add("hmacsha1");
			keyedHashAlgorithms.Add("hmacsha256");
			keyedHashAlgorithms.Add("hmacsha384");
			keyedHashAlgorithms.Add("hmacsha512");

			randomNumberGenerators.Add("rng");

			if (FipsAesType != null) {
				symmetricAlgorithms.Add("aes");
			}
			symmetricAlgorithms.Add("3des");
			symmetricAlgorithms.Add("tripledes");
			// "aes-gcm" is listed only on Windows with a major version above 5 that is not Windows
			// CE; for example 6.1 qualifies and 5.1 does not.
			if (ConfigurableProvider.IsWindows()) {
				if ((System.Environment.OSVersion.Version.Major > 5) && (System.Environment.OSVersion.Platform != System.PlatformID.WinCE)) {
					symmetricAlgorithms.Add("aes-gcm");
				}
			}

			// AddRange copies only the hash entries present at this moment, so it must follow the
			// filling of the hash list. md5 and md5sha1 are then added for TLS only and stay out
			// of the plain hash list.
			tlsHashAlgorithms.AddRange(hashAlgorithms);
			tlsHashAlgorithms.Add("md5");
			tlsHashAlgorithms.Add("md5sha1");
		}

		public override System.Collections.IList GetAsymmetricAlgorithmNames() {
			return asymmetricAlgorithms;
		}

		public override System.Collections.IList GetHashAlgorithmNames() {
			return hashAlgorithms;
		}

		public override System.Collections.IList GetTlsHashAlgorithmNames() {
			return tlsHashAlgorithms;
		}

		public override System.Collections.IList GetKeyedHashAlgorithmNames() {
			return keyedHashAlgorithms;
		}

		public override System.Collections.IList GetRandomGeneratorNames() {
			return randomNumberGenerators;
		}

		public override System.Collections.IList GetSymmetricAlgorithmNames() {
			return symmetricAlgorithms;
		}

		public override System.Security.Cryptography.AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithmName) {
			string name = algorithmName.ToLower();
			if (name.Equals("rsa")) {
				return new System.Security.Cryptography.RSACryptoServiceProvider();
			}
			if (name.Equals("dsa")) {
				return new System.Security.Cryptography.DSACryptoServiceProvider();
			}
			// EndsWith accepts any name ending in "ecdsa", such as "ecdsa" or "p256ecdsa", while
			// "ecdh" must match exactly. Both produce CngECDsa.
			if (name.EndsWith("ecdsa", StringComparison.Ordinal) || name.Equals("ecdh")) {
				return new CngECDsa();
			}
			throw new CryptographicException("Could not create asymmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(string algorithmName)
		{
			string name = algorithmName.ToLower();
			if (name.Equals("sha1")) {
				return new System.Security.Cryptography.SHA1CryptoServiceProvider();
			}
			if (name.Equals("sha256") || name.Equals("sha-256")) {
				// The instance comes from the loaded type through Activator. If that type field is
				// null, Activator.CreateInstance throws ArgumentNullException rather than
				// CryptographicException.
				return (System.Security.Cryptography.HashAlgorithm) Activator.CreateInstance(FipsSha256Type);
			}
			if (name.Equals("sha384") || name.Equals("sha-384")) {
				return (System.Security.Cryptography.HashAlgorithm) Activator.CreateInstance(FipsSha384Type);
			}
			if (name.Equals("sha512") || name.Equals("sha-512")) {
				return (System.Security.Cryptography.HashAlgorithm) Activator.CreateInstance(FipsSha512Type);
			}
			// md5 and md2 get a message that names FIPS mode, other unknown names get the generic
			// one, and both cases throw CryptographicException.
			if (name.Equals("md5") || name.Equals("md2")) {
				throw new CryptographicException("Hash algorithm \"" + algorithmName
					+ "\" is not supported in FIPS compliance mode.");
			}
			throw new CryptographicException("Could not create hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		/// <summary>
		/// md5 and md5sha1 are handled with this library's classes before delegating, so TLS code
		/// can still use them while CreateHashAlgorithm refuses md5. Every other name goes through
		/// the FIPS hash factory.
		/// </summary>
		public override System.Security.Cryptography.HashAlgorithm CreateTlsHashAlgorithm(string algorithmName) {
			string name = algorithmName.ToLower();
			if (name.Equals("md5")) {
				return new Md5Algorithm();
			}
			if (name.Equals("md5sha1")) {
				return new Md5Sha1Algorithm();
			}
			return CreateHashAlgorithm(algorithmName);
		}

		public override System.Security.Cryptography.KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithmName)
		{
			string name = algorithmName.ToLower();
			if (name.Equals("hmacsha1")) {
				return new System.Security.Cryptography.HMACSHA1();
			}
			// hmacsha1 works on any system. The SHA-2 HMACs come from CNG classes and need the
			// same Windows version test as "aes-gcm"; otherwise those names fall through to the
			// exception. Unlike the default provider, hyphens are not removed, so "hmac-sha256"
			// does not match.
			if (ConfigurableProvider.IsWindows()) {
				if ((System.Environment.OSVersion.Version.Major > 5) && (System.Environment.OSVersion.Platform != System.PlatformID.WinCE)) {
					if (name.Equals("hmacsha256")) {
						return new CngHmacSha256();
					}
					if (name.Equals("hmacsha384")) {
						return new CngHmacSha384();
					}
					if (name.Equals("hmacsha512")) {
						return new CngHmacSha512();
					}
				}
			}

			throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.RandomNumberGenerator CreateRandomNumberGenerator(string algorithmName)
		{
			if (algorithmName.ToLower().Equals("rng")) {
				return new System.Security.Cryptography.RNGCryptoServiceProvider();
			}
			throw new CryptographicException("Could not create random number generator: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithmName)
		{
			string name = algorithmName.ToLower();
			// When FipsAesType is null, "aes" skips this branch and ends at the exception.
			if (name.Equals("aes") && FipsAesType != null) {
				return (System.Security.Cryptography.SymmetricAlgorithm) Activator.CreateInstance(FipsAesType);
			}
			if (name.Equals("3des") || name.Equals("tripledes")) {
				return new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			}
			else if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "aes-gcm") && ConfigurableProvider.IsWindows()) {
				// This branch compares the caller's original string through
				// ByteArrayHelper.EqualsIgnoreCase and tests only IsWindows, not the version.
				return new CngAesGcm();
			}

			throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}
	}

	/// <summary>
	/// Offers AES and a few hashes through framework classes only.
	/// </summary>
	class PlatformCryptoProvider : CryptoProvider
	{
		public const string PlatformProviderName = "/n software Default Platform Crypto Provider";

		/// <summary>
		/// Each is null when the named type cannot be loaded. AES is available if either
		/// AesServiceType or RijndaelType is present.
		/// </summary>
		readonly static private System.Type AesServiceType = System.Type.GetType("System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		readonly static private System.Type RijndaelType = System.Type.GetType("System.Security.Cryptography.RijndaelManaged, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

		readonly static protected System.Type PlatformSha256Type = System.Type.GetType("System.Security.Cryptography.SHA256CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		readonly static protected System.Type PlatformSha384Type = System.Type.GetType("System.Security.Cryptography.SHA384CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
		readonly static protected System.Type PlatformSha512Type = System.Type.GetType("System.Security.Cryptography.SHA512CryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

		System.Collections.ArrayList asymmetricAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList hashAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList tlsHashAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList keyedHashAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList randomNumberGenerators = new System.Collections.ArrayList();
		System.Collections.ArrayList symmetricAlgorithms = new System.Collections.ArrayList();

		/// <summary>
		/// Only the symmetric list gets an entry. The other lists stay empty, so every other
		/// Supports* query on this provider returns false.
		/// </summary>
		public PlatformCryptoProvider ()
		{
			if ((AesServiceType != null) || (RijndaelType != null)) {
				symmetricAlgorithms.Add("aes");
			}
		}

		public override System.Collections.IList GetAsymmetricAlgorithmNames() {
			return asymmetricAlgorithms;
		}

		public override System.Collections.IList GetHashAlgorithmNames() {
			return hashAlgorithms;
		}

		public override System.Collections.IList GetTlsHashAlgorithmNames() {
			return tlsHashAlgorithms;
		}

		public override System.Collections.IList GetKeyedHashAlgorithmNames() {
			return keyedHashAlgorithms;
		}

		public override System.Collections.IList GetRandomGeneratorNames() {
			return randomNumberGenerators;
		}

		public override System.Collections.IList GetSymmetricAlgorithmNames() {
			return symmetricAlgorithms;
		}

		public override string GetProviderName() {
			return PlatformProviderName;
		}

		/// <summary>
		/// Asymmetric creation always throws in this provider, as do random and keyed-hash creation
		/// below.
		/// </summary>
		public override System.Security.Cryptography.AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithmName)
		{
			throw new CryptographicException("Could not create asymmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.RandomNumberGenerator CreateRandomNumberGenerator(string algorithmName)
		{
			throw new CryptographicException("Could not create random number generator: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithmName)
		{
			// AesServiceType is preferred, and RijndaelType is used only when it is absent.
			if (algorithmName.ToLower().Equals("aes")) {
				if (AesServiceType != null) {
					return (System.Security.Cryptography.SymmetricAlgorithm) Activator.CreateInstance(AesServiceType);
				}
				if (RijndaelType != null) {
					System.Security.Cryptography.SymmetricAlgorithm algo = (System.Security.Cryptography.SymmetricAlgorithm) Activator.CreateInstance(RijndaelType);
					// Fixes block and feedback size at 128 bits, the AES block size, whatever
					// defaults the loaded type has.
					algo.BlockSize = 128;
					algo.FeedbackSize = 128;
					return algo;
				}
			}
			throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.HashAlgorithm CreateTlsHashAlgorithm(string algorithmName)
		{
			return CreateHashAlgorithm(algorithmName);
		}

		/// <summary>
		/// Builds sha1, SHA-2 in both spellings and md5 from framework classes, and
		/// CreateTlsHashAlgorithm uses this same factory. The SHA-2 branches go through Activator
		/// with the loaded types, so a null type throws ArgumentNullException.
		/// </summary>
		public override System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(string algorithmName)
		{
			string name = algorithmName.ToLower();
			if (name.Equals("sha1")) {
				return new System.Security.Cryptography.SHA1CryptoServiceProvider();
			}
			if (name.Equals("sha256") || name.Equals("sha-256")) {
				return (System.Security.Cryptography.HashAlgorithm) Activator.CreateInstance(PlatformSha256Type);
			}
			if (name.Equals("sha384") || name.Equals("sha-384")) {
				return (System.Security.Cryptography.HashAlgorithm) Activator.CreateInstance(PlatformSha384Type);
			}
			if (name.Equals("sha512") || name.Equals("sha-512")) {
				return (System.Security.Cryptography.HashAlgorithm) Activator.CreateInstance(PlatformSha512Type);
			}
			if (name.Equals("md5")) {
				return new System.Security.Cryptography.MD5CryptoServiceProvider();
			}
			throw new CryptographicException("Could not create hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithmName)
		{
			throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}
	}

	/// <summary>
	/// Uses CNG-backed classes for AES, ECDSA/ECDH and RSA. Hash, keyed-hash and random creation
	/// always throw.
	/// </summary>
	class CngCryptoProvider : CryptoProvider
	{
		public const string CngProviderName = "/n software Default CNG Crypto Provider";

		System.Collections.ArrayList asymmetricAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList hashAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList tlsHashAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList keyedHashAlgorithms = new System.Collections.ArrayList();
		System.Collections.ArrayList randomNumberGenerators = new System.Collections.ArrayList();
		System.Collections.ArrayList symmetricAlgorithms = new System.Collections.ArrayList();

		/// <summary>
		/// Fills only the symmetric and asymmetric lists; the hash, TLS hash, keyed-hash and random
		/// lists stay empty.
		/// </summary>
		public CngCryptoProvider ()
		{
			symmetricAlgorithms.Add("aes");
			asymmetricAlgorithms.Add("ecdsa");
			asymmetricAlgorithms.Add("ecdh");
			asymmetricAlgorithms.Add("rsa");
		}

		public override System.Collections.IList GetAsymmetricAlgorithmNames() {
			return asymmetricAlgorithms;
		}

		public override System.Collections.IList GetHashAlgorithmNames() {
			return hashAlgorithms;
		}

		public override System.Collections.IList GetTlsHashAlgorithmNames() {
			return tlsHashAlgorithms;
		}

		public override System.Collections.IList GetKeyedHashAlgorithmNames() {
			return keyedHashAlgorithms;
		}

		public override System.Collections.IList GetRandomGeneratorNames() {
			return randomNumberGenerators;
		}

		public override System.Collections.IList GetSymmetricAlgorithmNames() {
			return symmetricAlgorithms;
		}

		public override string GetProviderName() {
			return CngProviderName;
		}

		public override System.Security.Cryptography.AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithmName)
		{
			string name = algorithmName.ToLower();
			// "ecdsa" and "ecdh" both produce CngECDsa.
			if (name.Equals("ecdsa") || name.Equals("ecdh")) {
				return new CngECDsa();
			}
			if (name.Equals("rsa")) {
				return new CngRsa();
			}
			throw new CryptographicException("Could not create asymmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.RandomNumberGenerator CreateRandomNumberGenerator(string algorithmName)
		{
			throw new CryptographicException("Could not create random number generator: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithmName)
		{
			if (algorithmName.ToLower().Equals("aes")) {
				return new CngAesCbc();
			}
			// "aes-gcm" is matched on the original string and only on Windows; on any other system
			// it reaches the exception.
			if (ByteArrayHelper.EqualsIgnoreCase(algorithmName, "aes-gcm") && ConfigurableProvider.IsWindows()) {
				return new CngAesGcm();
			}
			throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.HashAlgorithm CreateTlsHashAlgorithm(string algorithmName)
		{
			return CreateHashAlgorithm(algorithmName);
		}

		public override System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(string algorithmName)
		{
			throw new CryptographicException("Could not create hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}

		public override System.Security.Cryptography.KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithmName)
		{
			throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithmName
				+ "\" not supported.");
		}
	}

	/// <summary>
	/// A CryptoProvider based on a user-specified crypto service provider.
	/// </summary>
	class ReflectedCryptoProvider : CryptoProvider
	{
		/// <summary>
		/// Upper-cases only the first character with invariant rules; for example,
		/// "getHashAlgorithms" becomes "GetHashAlgorithms", and a name already starting upper-case
		/// is returned unchanged. An empty name would throw IndexOutOfRangeException at chars[0],
		/// so only fixed non-empty names are passed in.
		/// </summary>
		static string Capitalize (string name)
		{
			char[] chars = name.ToCharArray();
			if (!Char.IsUpper(chars[0]))
			{
				name = Char.ToUpper(chars[0], CultureInfo.InvariantCulture).ToString() + name.Substring(1);
			}
			return name;
		}

		/// <summary>
		/// Looks up a public method by the capitalised name and the runtime types of the arguments,
		/// then invokes it. Every failure is reported as the same CryptographicException: GetMethod
		/// returning null, a null argument, or an exception from the invoked method.
		/// </summary>
		static object InvokeMethod (object cryptoProvider, string methodName, object[] arguments)
		{
			try
			{
				methodName = Capitalize(methodName);

				// Null arguments means a parameterless call, and the empty type array makes
				// GetMethod look for an overload without parameters.
				System.Type[] parameterTypes = new System.Type[arguments == null ? 0 : arguments.Length];

				if (arguments != null)
				{
					for (int i = 0; i < arguments.Length; i++)
					{
						parameterTypes[i] = arguments[i].GetType();
					}
				}

				System.Reflection.MethodInfo methodInfo = cryptoProvider.GetType().GetMethod(methodName, parameterTypes);
				
				return methodInfo.Invoke(cryptoProvider, arguments);
			}
			catch (Exception)
			{
				throw new CryptographicException("Could not call method \"" + methodName + "\": method does not exist.");
			}
			
		}

		/// <summary>
		/// The wrapped object of the named type, created once in the constructor; every call is
		/// forwarded to it.
		/// </summary>
		readonly object _provider;
		string _providerName = "";

		/// <summary>
		/// Calls a method that takes one string argument and re-wraps any failure with the
		/// requested kind and name. For example, a failure gives "Could not create instance of hash
		/// algorithm "sha256": " followed by the full inner message.
		/// </summary>
		static object CreateByName (object cryptoProvider, string methodName, string acquireeName, string acquireeKind)
		{
			try
			{
				return InvokeMethod(cryptoProvider, methodName, new object[] { acquireeName });
			}
			catch (Exception e)
			{
				throw new CryptographicException("Could not create instance of " + acquireeKind + " \""
					+ acquireeName + "\": " + CngException.GetFullMessage(e));
			}
		}

		/// <summary>
		/// providerName is resolved with Type.GetType, so it must be loadable from here, usually as
		/// an assembly-qualified name, and the type needs a public parameterless constructor. An
		/// unresolved name gives null, and Activator.CreateInstance then throws, which
		/// SetDefaultProvider wraps.
		/// </summary>
		public ReflectedCryptoProvider(string providerName)
		{
			_provider = Activator.CreateInstance(System.Type.GetType(providerName));
			_providerName = providerName;
		}

		public override string GetProviderName() {
			return _providerName;
		}

		/// <summary>
		/// Each list method calls the provider's method with the capitalised name, for example
		/// GetAsymmetricAlgorithms, and casts the result to IList. A result of another type throws
		/// InvalidCastException.
		/// </summary>
		public override System.Collections.IList GetAsymmetricAlgorithmNames() {
			return (System.Collections.IList) InvokeMethod(_provider, "getAsymmetricAlgorithms", null);
		}

		public override System.Collections.IList GetHashAlgorithmNames() {
			return (System.Collections.IList) InvokeMethod(_provider, "getHashAlgorithms", null);
		}

		/// <summary>
		/// InvokeMethod turns both a missing method and a failing one into CryptographicException,
		/// so either case falls back to the plain hash list.
		/// </summary>
		public override System.Collections.IList GetTlsHashAlgorithmNames() {
			try
			{
				return (System.Collections.IList) InvokeMethod(_provider, "getTLSHashAlgorithms", null);
			}
			catch (CryptographicException)
			{
				return GetHashAlgorithmNames(); // workaround for cryptographic service providers which do not implement this method
			}
		}

		public override System.Collections.IList GetKeyedHashAlgorithmNames() {
			return (System.Collections.IList) InvokeMethod(_provider, "getKeyedHashAlgorithms", null);
		}

		public override System.Collections.IList GetRandomGeneratorNames() {
			return (System.Collections.IList) InvokeMethod(_provider, "getRandomNumberGenerators", null);
		}

		public override System.Collections.IList GetSymmetricAlgorithmNames() {
			return (System.Collections.IList) InvokeMethod(_provider, "getSymmetricAlgorithms", null);
		}

		/// <summary>
		/// Each factory calls the provider's Get*Algorithm(string) method and casts the result to
		/// the expected framework base class.
		/// </summary>
		public override System.Security.Cryptography.AsymmetricAlgorithm CreateAsymmetricAlgorithm(string algorithmName)
		{
			return (System.Security.Cryptography.AsymmetricAlgorithm) CreateByName(_provider, "getAsymmetricAlgorithm", algorithmName, "asymmetric algorithm");
		}

		public override System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(string algorithmName)
		{
			return (System.Security.Cryptography.HashAlgorithm) CreateByName(_provider, "getHashAlgorithm", algorithmName, "hash algorithm");
		}

		/// <summary>
		/// Any CryptographicException from the TLS factory falls back to CreateHashAlgorithm with
		/// the same name, whether the method is missing or it refused the name.
		/// </summary>
		public override System.Security.Cryptography.HashAlgorithm CreateTlsHashAlgorithm(string algorithmName)
		{
			try
			{
				return (System.Security.Cryptography.HashAlgorithm) CreateByName(_provider, "getTLSHashAlgorithm", algorithmName, "tls hash algorithm");
			}
			catch (CryptographicException)
			{
				return CreateHashAlgorithm(algorithmName);
			}
		}

		public override System.Security.Cryptography.KeyedHashAlgorithm CreateKeyedHashAlgorithm(string algorithmName)
		{
			return (System.Security.Cryptography.KeyedHashAlgorithm) CreateByName(_provider, "getKeyedHashAlgorithm", algorithmName, "keyed hash algorithm");
		}

		public override System.Security.Cryptography.RandomNumberGenerator CreateRandomNumberGenerator(string algorithmName)
		{
			return (System.Security.Cryptography.RandomNumberGenerator) CreateByName(_provider, "getRandomNumberGenerator", algorithmName, "random number generator");
		}

		public override System.Security.Cryptography.SymmetricAlgorithm CreateSymmetricAlgorithm(string algorithmName)
		{
			return (System.Security.Cryptography.SymmetricAlgorithm) CreateByName(_provider, "getSymmetricAlgorithm", algorithmName, "symmetric algorithm");
		}
		
	}
}
