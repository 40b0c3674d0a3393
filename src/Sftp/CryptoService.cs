/*
 * Wraps hashing, HMAC, RSA, DSA, EdDSA, symmetric ciphers, Poly1305 and random generation behind
 * one object whose behaviour depends on which initializer ran last. Each initializer lowercases
 * and validates the algorithm name against the global FIPS setting and a provider selector (0
 * default, 1 CNG, 2 managed). It then records a numeric id in _stateId and stores a backend object
 * in the untyped _provider field. Operation methods reach that backend through private getters
 * that cast _provider to the interface they need, so an operation must follow the matching
 * initializer on the same instance. Static helpers map names to ids, sizes and valid ranges, and
 * produce keys, Diffie-Hellman values, PBKDF2 output and random numbers without touching instance
 * state.
 */
using System;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// An instance holds one primitive at a time. Calling another initializer overwrites _stateId
	/// and in most cases _provider, so earlier state is lost. Nothing here synchronizes access to
	/// the two fields.
	/// </summary>
	internal class CryptoService
	{
		/// <summary>
		/// A -1 id with a null provider is the uninitialized state that IsUninitialized reports.
		/// FillRandomBytes also treats a null provider as "write nothing".
		/// </summary>
		public CryptoService()
		{
			this._stateId = -1;
			this._provider = null;
		}

		/// <summary>
		/// These getters do no checking. The explicit cast yields null when _provider is null and
		/// throws InvalidCastException when _provider holds an object that does not implement the
		/// requested type, so each operation depends on the matching initializer having run.
		/// </summary>
		private IChunkStream GetHashProvider()
		{
			return (IChunkStream)this._provider;
		}

		private IMacComputer GetKeyedHashProvider()
		{
			return (IMacComputer)this._provider;
		}

		private IRsaKeyHolder GetRsaProvider()
		{
			return (IRsaKeyHolder)this._provider;
		}

		private Certificates.IDsaSigner GetDsaSigner()
		{
			return (Certificates.IDsaSigner)this._provider;
		}

		private ICipherEngine GetEdDsaProvider()
		{
			return (ICipherEngine)this._provider;
		}

		private SymmetricProviderBase GetSymmetricProvider()
		{
			return (SymmetricProviderBase)this._provider;
		}

		private ExtendableOutputEngine GetPoly1305Provider()
		{
			return (ExtendableOutputEngine)this._provider;
		}

		private RandomNumberGenerator GetRandomGenerator()
		{
			return (RandomNumberGenerator)this._provider;
		}

		/// <summary>
		/// Looks only at _stateId. Some initializers set the id before a step that can throw, so a
		/// failed initializer can leave a non-negative id next to the previous provider.
		/// </summary>
		public bool IsUninitialized()
		{
			return this._stateId == -1;
		}

		public int GetStateId()
		{
			return this._stateId;
		}

		/// <summary>
		/// Releases or resets the backend chosen by _stateId. RSA and DSA clear their key, EdDSA
		/// resets, hashes flush and HMACs reset. The instance keeps its id and provider afterwards.
		/// </summary>
		public void FinishOperation()
		{
			// A CryptographicException raised during cleanup is swallowed, so finishing never
			// surfaces that type. Other exceptions, including an InvalidCastException from a
			// getter, still propagate.
			try
			{
				bool isRsa = this._stateId == 17;
				if (isRsa)
				{
					this.GetRsaProvider().ClearRsaKey();
				}
				else
				{
					bool isDsa = this._stateId == 18;
					if (isDsa)
					{
						this.GetDsaSigner().ClearKey();
					}
					else
					{
						bool isEdDsa = this._stateId == 22;
						if (isEdDsa)
						{
							this.GetEdDsaProvider().Reset();
						}
						else
						{
							// 23–45 covers every id GetHashId can return and 46–52 every id
							// GetKeyedHashId can return. Symmetric ids 0–16, Poly1305 (53), random
							// (54) and -1 fall through, and nothing is done for them.
							bool isHash = this._stateId >= 23 && this._stateId <= 45;
							if (isHash)
							{
								this.GetHashProvider().Flush();
							}
							else
							{
								bool isKeyedHash = this._stateId >= 46 && this._stateId <= 52;
								if (isKeyedHash)
								{
									this.GetKeyedHashProvider().Reset();
								}
							}
						}
					}
				}
			}
			catch (CryptographicException)
			{
			}
		}

		/// <summary>
		/// Read afresh on every call rather than cached, so each check uses the setting current at
		/// that moment, which can differ from the setting used when the backend was chosen.
		/// </summary>
		public static bool IsFipsMode()
		{
			return ConnectionDefaults.FipsMode;
		}

		/// <summary>
		/// Returns the output of the hash backend set up by InitializeHash. Despite its name it
		/// works only after a hash initializer; after any other initializer the cast in
		/// GetHashProvider fails.
		/// </summary>
		public byte[] GetSymmetricResult()
		{
			return this.GetHashProvider().ReadBytes();
		}

		/// <summary>
		/// Uses provider 0, which outside FIPS mode selects HashComputer.
		/// </summary>
		public void InitializeHash(string algorithm)
		{
			this.InitializeHashWithProvider(algorithm, 0);
		}

		public void InitializeHashWithProvider(string algorithm, int provider)
		{
			// Lowercasing with the invariant culture lets "SHA-256" and "sha-256" resolve alike in
			// GetHashId, which matches exact lowercase strings only.
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			this.ValidateHashAlgorithm(name, provider);
			// The id is stored after validation but before the backend is chosen. If the provider
			// check below throws, _stateId already holds the new hash id while _provider is
			// unchanged.
			this._stateId = CryptoService.GetHashId(name);
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// In FIPS mode every provider value yields a HashSelector and none throws. Only
				// provider 1 switches it to fallback; 0, 2 and unknown values use it as is.
				this._provider = new HashSelector();
				bool useCng = provider == 1;
				if (useCng)
				{
					((HashSelector)this._provider).SetUseFallback(true);
				}
			}
			else
			{
				// Outside FIPS mode, 2 selects DigestWrapper and 0 selects HashComputer. Any other
				// value, including 1 (CNG), throws, because no CNG hash backend exists on this
				// path.
				bool useManaged = provider == 2;
				if (useManaged)
				{
					this._provider = new DigestWrapper();
				}
				else
				{
					bool useDefault = provider == 0;
					if (useDefault)
					{
						this._provider = new HashComputer();
					}
					else
					{
						throw new CryptographicException("Unsupported provider.");
					}
				}
			}
			// The backend receives the lowercased name, including the dash spellings GetHashId
			// accepts, such as "sha-512/256".
			this.GetHashProvider().WriteString(name);
		}

		public void AppendHashData(byte[] data, bool final)
		{
			// Hashes the whole array. final is passed through unchanged for the backend to
			// interpret.
			this.AppendHashDataRange(data, 0, data.Length, final);
		}

		public void AppendHashDataRange(byte[] data, int offset, int count, bool final)
		{
			this.GetHashProvider().WriteBytes(data, offset, count, final);
		}

		/// <summary>
		/// Size in bytes for the current id, e.g. 48 after InitializeHash("SHA-384"). Any non-hash
		/// id, or -1, falls to the table default and returns -1.
		/// </summary>
		public int GetHashSize()
		{
			return CryptoService.GetHashSizeById(this._stateId);
		}

		/// <summary>
		/// Works only while the instance holds a hash backend, because GetHashProvider is cast
		/// unconditionally. The copy gets the same id and whatever the backend's own Clone returns.
		/// </summary>
		public CryptoService Clone()
		{
			return new CryptoService
			{
				_stateId = this._stateId,
				_provider = this.GetHashProvider().Clone()
			};
		}

		/// <summary>
		/// Rejects names unknown to GetHashId, then narrows the set by mode. In FIPS mode the
		/// provider value is not checked here; outside FIPS only the managed provider is narrowed.
		/// </summary>
		private void ValidateHashAlgorithm(string algorithm, int provider)
		{
			int id = CryptoService.GetHashId(algorithm);
			bool unknown = id == -1;
			if (unknown)
			{
				throw new CryptographicException("Could not create hash algorithm: \"" + algorithm + "\" not supported.");
			}
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// The FIPS allow-list is ids 23, 25, 30 and 27: sha1, sha256, sha384 and sha512
				// with their dash forms. For example, "md5" or "sha3-256" throw here.
				bool notFipsApproved = id != 23 && id != 25 && id != 30 && id != 27;
				if (notFipsApproved)
				{
					throw new CryptographicException("Hash algorithm \"" + algorithm + "\" is not supported in FIPS compliance mode.");
				}
			}
			else
			{
				// The managed provider accepts the four FIPS digests plus md5 (24). Providers 0
				// and 1 accept every known name at this stage, and provider 1 is rejected later in
				// the initializer.
				bool notManaged = provider == 2 && id != 23 && id != 25 && id != 30 && id != 27 && id != 24;
				if (notManaged)
				{
					throw new CryptographicException("Could not create hash algorithm: \"" + algorithm + "\" not supported.");
				}
			}
		}

		/// <summary>
		/// The name is not lowercased here, so "SHA256" maps to -1 while "sha256" maps to 32.
		/// </summary>
		public static int GetHashSizeByName(string algorithm)
		{
			return CryptoService.GetHashSizeById(CryptoService.GetHashId(algorithm));
		}

		/// <summary>
		/// Digest lengths in bytes keyed by the hash ids; unknown ids give -1. md5sha1 (34) is 36,
		/// the md5 entry 16 plus the sha1 entry 20. shake128 and shake256 have fixed lengths of 32
		/// and 64 here.
		/// </summary>
		public static int GetHashSizeById(int id)
		{
			switch (id)
			{
			case 23:
				return 20;
			case 24:
				return 16;
			case 25:
				return 32;
			case 26:
				return 28;
			case 27:
				return 64;
			case 28:
				return 28;
			case 29:
				return 32;
			case 30:
				return 48;
			case 35:
				return 28;
			case 36:
				return 32;
			case 37:
				return 48;
			case 38:
				return 64;
			case 41:
				return 28;
			case 42:
				return 32;
			case 43:
				return 48;
			case 44:
				return 64;
			case 39:
				return 32;
			case 40:
				return 64;
			case 32:
				return 16;
			case 33:
				return 16;
			case 34:
				return 36;
			case 45:
				return 64;
			case 31:
				return 20;
			default:
				return -1;
			}
		}

		/// <summary>
		/// Reads the result from the HMAC backend. It requires a prior keyed-hash initializer on
		/// this instance.
		/// </summary>
		public byte[] GetKeyedHashValue()
		{
			return this.GetKeyedHashProvider().GetMac();
		}

		public void InitializeKeyedHash(string algorithm, byte[] key)
		{
			this.InitializeKeyedHashWithProvider(algorithm, key, 0);
		}

		/// <summary>
		/// Validates first, then stores the HMAC id, picks the backend and finally keys it. A throw
		/// from SetAlgorithm leaves the new id and an unkeyed backend in place.
		/// </summary>
		public void InitializeKeyedHashWithProvider(string algorithm, byte[] key, int provider)
		{
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			this.ValidateKeyedHashAlgorithm(name, provider);
			this._stateId = CryptoService.GetKeyedHashId(name);
			// In FIPS mode, or when provider 2 is requested, HmacWrapper is used. Outside FIPS,
			// provider 0 gives HmacComputer and any other value, including 1, throws after
			// _stateId was already set.
			bool useCng = CryptoService.IsFipsMode() || provider == 2;
			if (useCng)
			{
				this._provider = new HmacWrapper();
			}
			else
			{
				bool useDefault = provider == 0;
				if (useDefault)
				{
					this._provider = new HmacComputer();
				}
				else
				{
					throw new CryptographicException("Unsupported provider.");
				}
			}
			// Unlike the hash path, the caller's original spelling is passed, not the lowercased
			// name that was validated.
			this.GetKeyedHashProvider().SetAlgorithm(algorithm, key);
		}

		/// <summary>
		/// Feeds the whole array; there is no offset or count variant for keyed hashes.
		/// </summary>
		public void AppendKeyedHashData(byte[] data, bool final)
		{
			this.GetKeyedHashProvider().MacBlock(data, final);
		}

		/// <summary>
		/// Dashes are stripped in GetKeyedHashId, so "HMAC-SHA-256" passes the same way as
		/// "hmacsha256".
		/// </summary>
		private void ValidateKeyedHashAlgorithm(string algorithm, int provider)
		{
			int id = CryptoService.GetKeyedHashId(algorithm);
			bool unknown = id == -1;
			if (unknown)
			{
				throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
			}
			bool restricted = CryptoService.IsFipsMode() || provider == 2;
			if (restricted)
			{
				// The restricted path (FIPS or managed provider) allows only ids 46, 48, 51 and
				// 50: HMAC with sha1, sha256, sha384 and sha512.
				bool unsupported = id != 46 && id != 48 && id != 51 && id != 50;
				if (unsupported)
				{
					throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
				}
				if (ConnectionDefaults.IsWindows())
				{
					// On Windows with a major version of 5 or less, or on WinCE, only hmacsha1
					// survives: 48, 51 and 50 are rejected below. Other platforms skip this check.
					bool modernWindows = Environment.OSVersion.Version.Major > 5 && !(Environment.OSVersion.Platform == PlatformID.WinCE);
					if (!modernWindows)
					{
						bool needsNewerSystem = id == 48 || id == 51 || id == 50;
						if (needsNewerSystem)
						{
							throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
						}
					}
				}
			}
		}

		public void ImportCngKey(IntPtr handle)
		{
			this.ImportCngKeyWithName(handle, "");
		}

		public void ImportCngKeyWithName(IntPtr handle, string name)
		{
			// The provider is assigned before the id, and the FIPS setting is not consulted: a key
			// handle always lands in CngRsa.
			this._provider = new CngRsa();
			this._stateId = 17;
			((CngRsa)this._provider).ImportKeyHandle(handle, name);
		}

		/// <summary>
		/// Picks the RSA backend from the mode and from which fields the parameters carry, then
		/// imports the key into it.
		/// </summary>
		public void ImportRsaParameters(RSAParameters parameters)
		{
			this._stateId = 17;
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// A key that has P and Q but lacks any of DP, DQ or InverseQ goes to CngRsa in
				// FIPS mode. Public-only keys (P or Q null) and full private keys use
				// RsaFipsEngine.
				bool missingCrtValues = parameters.P != null && parameters.Q != null && (parameters.DP == null || parameters.DQ == null || parameters.InverseQ == null);
				if (missingCrtValues)
				{
					this._provider = new CngRsa();
				}
				else
				{
					this._provider = new RsaFipsEngine();
				}
			}
			else
			{
				this._provider = new RsaAdapter();
			}
			this.GetRsaProvider().ImportRsaKey(parameters);
		}

		/// <summary>
		/// PKCS#1 v1.5 path: with useOaep false the FIPS block below is skipped, so the null OAEP
		/// arguments are never dereferenced.
		/// </summary>
		public byte[] RsaEncrypt(byte[] data)
		{
			return this.RsaEncryptWithPadding(data, false, null, null, null);
		}

		public byte[] RsaEncryptWithPadding(byte[] data, bool useOaep, byte[] oaepParameters, string hashAlgorithm, string mgfHashAlgorithm)
		{
			// Only OAEP in FIPS mode is checked. With OAEP in FIPS mode, oaepParameters,
			// hashAlgorithm and mgfHashAlgorithm must be non-null, because .Length and ToUpper are
			// called on them after ValidateRsaHashAlgorithm lets null through.
			bool checkFips = CryptoService.IsFipsMode() && useOaep;
			if (checkFips)
			{
				CryptoService.ValidateRsaHashAlgorithm(hashAlgorithm);
				CryptoService.ValidateRsaHashAlgorithm(mgfHashAlgorithm);
				// CNG is needed whenever a label is present or either hash is not SHA1. For
				// example, SHA256 with an empty label needs CNG, while SHA1/SHA1 with an empty
				// label stays on the current backend.
				bool needsCng = oaepParameters.Length > 0 || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !mgfHashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1");
				if (needsCng)
				{
					// EnsureCngRsa can swap _provider for a CngRsa holding the same key. The swap
					// persists for later calls on this instance.
					bool cngUnavailable = !this.EnsureCngRsa();
					if (cngUnavailable)
					{
						// The error names the label first when one was given, otherwise the hash.
						bool hasOaepParameters = oaepParameters.Length > 0;
						if (hasOaepParameters)
						{
							throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode.");
						}
						throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
					}
				}
			}
			return this.GetRsaProvider().EncryptData(data, useOaep, oaepParameters, hashAlgorithm, mgfHashAlgorithm);
		}

		public byte[] RsaDecrypt(byte[] data)
		{
			return this.RsaDecryptWithPadding(data, false, null, null, null);
		}

		/// <summary>
		/// Applies the same FIPS OAEP checks and CNG switch as encryption before delegating to the
		/// backend.
		/// </summary>
		public byte[] RsaDecryptWithPadding(byte[] data, bool useOaep, byte[] oaepParameters, string hashAlgorithm, string mgfHashAlgorithm)
		{
			bool checkFips = CryptoService.IsFipsMode() && useOaep;
			if (checkFips)
			{
				CryptoService.ValidateRsaHashAlgorithm(hashAlgorithm);
				CryptoService.ValidateRsaHashAlgorithm(mgfHashAlgorithm);
				bool needsCng = oaepParameters.Length > 0 || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !mgfHashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1");
				if (needsCng)
				{
					bool cngUnavailable = !this.EnsureCngRsa();
					if (cngUnavailable)
					{
						bool hasOaepParameters = oaepParameters.Length > 0;
						if (hasOaepParameters)
						{
							throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode.");
						}
						throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
					}
				}
			}
			return this.GetRsaProvider().DecryptData(data, useOaep, oaepParameters, hashAlgorithm, mgfHashAlgorithm);
		}

		/// <summary>
		/// PKCS#1 v1.5 signature: the hash name doubles as the MGF hash, and -1 is passed as salt
		/// length; neither matters without PSS.
		/// </summary>
		public byte[] RsaSignHash(byte[] hash, string hashAlgorithm)
		{
			return this.RsaSignHashWithPadding(hash, hashAlgorithm, false, hashAlgorithm, -1);
		}

		public byte[] RsaSignHashWithPadding(byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// GetRsaKeySize rounds up to a multiple of 64 bits. A 255-byte modulus therefore
				// counts as 2048 and passes, while a 1024-bit key throws.
				int keySize = this.GetRsaKeySize();
				bool keyTooSmall = keySize < 2048;
				if (keyTooSmall)
				{
					throw new CryptographicException("RSA error: Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + this.GetRsaKeySize().ToString() + " bits.");
				}
				CryptoService.ValidateRsaHashAlgorithm(hashAlgorithm);
				// PSS or any non-SHA1 hash requires the CNG backend in FIPS mode. Plain SHA1
				// signing stays on whatever backend imported the key.
				bool needsCng = usePss || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1");
				if (needsCng)
				{
					bool cngUnavailable = !this.EnsureCngRsa();
					if (cngUnavailable)
					{
						bool isPss = usePss;
						if (isPss)
						{
							throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode.");
						}
						throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
					}
				}
			}
			return this.GetRsaProvider().SignHash(hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength);
		}

		/// <summary>
		/// Defaults: PKCS#1 v1.5, MGF hash equal to the signing hash, salt length -1 and strict
		/// true.
		/// </summary>
		public bool RsaVerifyHash(byte[] hash, byte[] signature, string hashAlgorithm)
		{
			return this.RsaVerifyHashWithPadding(hash, signature, hashAlgorithm, false, hashAlgorithm, -1, true);
		}

		public bool RsaVerifyHashWithPadding(byte[] hash, byte[] signature, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool strict)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			// Verification in FIPS mode checks the hash and PSS rules like signing, but applies no
			// minimum modulus size.
			if (fipsMode)
			{
				CryptoService.ValidateRsaHashAlgorithm(hashAlgorithm);
				bool needsCng = usePss || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1");
				if (needsCng)
				{
					bool cngUnavailable = !this.EnsureCngRsa();
					if (cngUnavailable)
					{
						bool isPss = usePss;
						if (isPss)
						{
							throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode.");
						}
						throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
					}
				}
			}
			return this.GetRsaProvider().VerifyHashSignature(hash, signature, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, strict);
		}

		/// <summary>
		/// Counts the modulus length in bytes after leading zero bytes, then rounds up to whole
		/// 8-byte units and converts to bits. When every byte is zero, the full array length is
		/// kept. Modulus must be non-null.
		/// </summary>
		public static int GetRsaModulusBits(RSAParameters parameters)
		{
			int length = parameters.Modulus.Length;
			for (int i = 0; i < length; i++)
			{
				bool nonZero = parameters.Modulus[i] != 0;
				if (nonZero)
				{
					length -= i;
					break;
				}
			}
			// Example: 257 bytes with one leading zero gives 256, then (256 + 7) / 8 = 32 units,
			// times 8 bytes times 8 bits = 2048. 255 bytes also gives 2048, and 129 bytes gives 17
			// × 64 = 1088.
			return (length + 7) / 8 * 8 * 8;
		}

		/// <summary>
		/// Exports the key from the backend on every call; the signing check above calls it twice
		/// when it throws.
		/// </summary>
		public int GetRsaKeySize()
		{
			return CryptoService.GetRsaModulusBits(this.GetRsaProvider().ExportRsaKey());
		}

		/// <summary>
		/// Returns true when a CNG RSA backend is, or has just been made, the current provider. Off
		/// Windows it returns false and leaves _provider untouched.
		/// </summary>
		private bool EnsureCngRsa()
		{
			bool isCng = this._provider is CngRsa;
			bool result;
			if (isCng)
			{
				result = true;
			}
			else
			{
				bool isWindows = ConnectionDefaults.IsWindows();
				if (isWindows)
				{
					CngRsa cngRsa = new CngRsa();
					// The current key is moved by exporting it and importing it into a fresh
					// CngRsa. The old backend object is dropped when _provider is reassigned.
					cngRsa.ImportRsaKey(this.GetRsaProvider().ExportRsaKey());
					this._provider = cngRsa;
					result = true;
				}
				else
				{
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Fills the parameter struct through ref using a throwaway CngRsa. Any provider value
		/// other than 1 throws, whatever the FIPS setting.
		/// </summary>
		public static void CompleteRsaParameters(ref RSAParameters parameters, int provider)
		{
			bool useCng = provider == 1;
			if (useCng)
			{
				CngRsa cngRsa = new CngRsa();
				cngRsa.CompleteParameters(ref parameters);
			}
			else
			{
				throw new CryptographicException("RSA error: CompleteParameters is only supported for CNG RSA.");
			}
		}

		/// <summary>
		/// Static key generation on a fresh engine of the backend the mode selects. No instance
		/// state is involved, and keySize is forwarded unchecked.
		/// </summary>
		public static RSAParameters GenerateRsaParameters(int keySize)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			RSAParameters result;
			if (fipsMode)
			{
				RsaFipsEngine fipsRsa = new RsaFipsEngine();
				result = fipsRsa.ExportRsaKeyAt(keySize);
			}
			else
			{
				RsaAdapter managedRsa = new RsaAdapter();
				result = managedRsa.ExportRsaKeyAt(keySize);
			}
			return result;
		}

		/// <summary>
		/// Null or empty names pass. Otherwise the uppercased name must be SHA1, SHA256, SHA384,
		/// SHA512 or RAW; "sha-256" with a dash is rejected. The message mentions FIPS, but the
		/// method itself does not check the mode.
		/// </summary>
		public static void ValidateRsaHashAlgorithm(string algorithm)
		{
			bool isEmpty = algorithm == null || algorithm.Length == 0;
			if (!isEmpty)
			{
				algorithm = algorithm.ToUpper(CultureInfo.InvariantCulture);
				bool supported = algorithm.Equals("SHA1") || algorithm.Equals("SHA256") || algorithm.Equals("SHA384") || algorithm.Equals("SHA512") || algorithm.Equals("RAW");
				if (!supported)
				{
					throw new CryptographicException("RSA error: The hash algorithm is not supported in FIPS mode: " + algorithm);
				}
			}
		}

		/// <summary>
		/// Sets the DSA id first, then imports through CngDsaKey in FIPS mode or DsaAdapter
		/// otherwise.
		/// </summary>
		public void ImportDsaParameters(DSAParameters parameters)
		{
			this._stateId = 18;
			if (CryptoService.IsFipsMode())
			{
				this._provider = new CngDsaKey();
			}
			else
			{
				this._provider = new DsaAdapter();
			}
			this.GetDsaSigner().ImportKey(parameters);
		}

		public byte[] DsaSignData(byte[] data, string hashAlgorithm)
		{
			// Signature format 0 is the default handed to the backend.
			return this.DsaSignDataWithAlgorithm(data, hashAlgorithm, 0);
		}

		public byte[] DsaSignDataWithAlgorithm(byte[] data, string hashAlgorithm, int format)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// FIPS signing accepts only the 2048 and 3072 sizes as computed by GetDsaKeySize;
				// a 1024-bit key throws here although it would pass verification.
				bool invalidKeySize = this.GetDsaKeySize() != 2048 && this.GetDsaKeySize() != 3072;
				if (invalidKeySize)
				{
					throw new CryptographicException("DSA error: Could not generate signature: FIPS mode requires that the DSA key size for signature generation must be 2048 or 3072 bits, but the size is " + this.GetDsaKeySize().ToString() + " bits.");
				}
			}
			return this.GetDsaSigner().SignData(data, hashAlgorithm, format);
		}

		public bool DsaVerifyData(byte[] data, byte[] signature, string hashAlgorithm)
		{
			// FIPS verification also accepts 1024. Outside FIPS mode GetDsaKeySize is not called,
			// so any key size reaches the backend.
			bool invalidKeySize = CryptoService.IsFipsMode() && this.GetDsaKeySize() != 1024 && this.GetDsaKeySize() != 2048 && this.GetDsaKeySize() != 3072;
			if (invalidKeySize)
			{
				throw new CryptographicException("DSA error: Could not verify signature: FIPS mode requires that the DSA key size for signature verification must be 1024, 2048 or 3072 bits, but the size is " + this.GetDsaKeySize().ToString() + " bits.");
			}
			return this.GetDsaSigner().VerifyData(data, signature, hashAlgorithm);
		}

		public int GetDsaKeySize()
		{
			// Bits of P plus 8, truncated to a multiple of 64. For 128 bytes, (1024 + 8) / 64 × 64
			// = 1024. For 256 bytes, 2056 → 2048. A 257-byte P with a leading zero gives 2064 →
			// 2048. The parameters are re-exported on each call.
			return (this.GetDsaSigner().ExportParameters().P.Length * 8 + 8) / 64 * 64;
		}

		public DSAParameters ExportDsaParameters()
		{
			return this.GetDsaSigner().ExportParameters();
		}

		/// <summary>
		/// Static parameter generation on a fresh backend picked by the mode, like
		/// GenerateRsaParameters.
		/// </summary>
		public static DSAParameters GenerateDsaParameters(int keySize)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			DSAParameters result;
			if (fipsMode)
			{
				CngDsaKey cngDsa = new CngDsaKey();
				result = cngDsa.ExportParametersFor(keySize);
			}
			else
			{
				DsaAdapter managedDsa = new DsaAdapter();
				result = managedDsa.ExportParametersFor(keySize);
			}
			return result;
		}

		public void ImportEdDsaKeyHandle(IntPtr handle)
		{
			this.ImportEdDsaKeyHandleWithName(handle, "");
		}

		/// <summary>
		/// A key handle always goes to CngECDsa regardless of the FIPS setting. The provider is set
		/// before the id.
		/// </summary>
		public void ImportEdDsaKeyHandleWithName(IntPtr handle, string name)
		{
			this._provider = new CngECDsa();
			this._stateId = 22;
			((CngECDsa)this._provider).ImportKeyHandle(handle, name);
		}

		public void ImportEdDsaParameters(EcCurveInfo parameters)
		{
			this.ImportEdDsaParametersWithProvider(parameters, 0);
		}

		/// <summary>
		/// Sets id 22 before any check, so a rejected curve leaves the new id with the previous
		/// provider.
		/// </summary>
		public void ImportEdDsaParametersWithProvider(EcCurveInfo parameters, int provider)
		{
			this._stateId = 22;
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// Curve values 3 and 4 are refused both in FIPS mode and with provider 1, each
				// with its own message.
				bool unsupportedCurve = parameters.Curve == 3 || parameters.Curve == 4;
				if (unsupportedCurve)
				{
					throw new CryptographicException("EdDSA is unsupported in FIPS mode.");
				}
				this._provider = new CngECDsa();
			}
			else
			{
				bool useCng = provider == 1;
				if (useCng)
				{
					bool unsupportedCurve = parameters.Curve == 3 || parameters.Curve == 4;
					if (unsupportedCurve)
					{
						throw new CryptographicException("EdDSA is unsupported in CNG.");
					}
					this._provider = new CngECDsa();
				}
				else
				{
					// Every provider value other than 1 outside FIPS, including 2 and unknown
					// values, falls to AsymmetricCipherAdapter without error.
					this._provider = new AsymmetricCipherAdapter();
				}
			}
			this.GetEdDsaProvider().Initialize(parameters);
		}

		/// <summary>
		/// Returns the backend's current curve info; the same call is used by SetEdDsaCurve.
		/// </summary>
		public EcCurveInfo ExportEdDsaParameters()
		{
			return this.GetEdDsaProvider().GetState();
		}

		public int SetEdDsaCurve(int curve)
		{
			// Writes Curve on the object GetState returns and yields the assigned value. The
			// backend sees the change only if GetState hands back its own object rather than a
			// copy.
			return this.GetEdDsaProvider().GetState().Curve = curve;
		}

		public byte[] SignEdDsaData(byte[] data)
		{
			return this.SignEdDsaDataWithFlag(data, 0);
		}

		public byte[] SignEdDsaDataWithFlag(byte[] data, int signatureFormat)
		{
			// The mode is set on the backend right before hashing and signing, so each call
			// chooses its own format; 0 is the default used by SignEdDsaData.
			this.GetEdDsaProvider().SetMode(signatureFormat);
			return this.GetEdDsaProvider().SignHash(data);
		}

		public bool VerifyEdDsaData(byte[] data, byte[] signature)
		{
			// Verifies data against a signature through the backend's VerifyHash, after SetMode
			// was last applied on this instance.
			return this.GetEdDsaProvider().VerifyHash(data, signature);
		}

		public byte[] SignEdDsaMessage(byte[] message)
		{
			// Signs without a context: useContext is false and a zero-length array is passed.
			return this.SignEdDsaMessageWithContext(message, false, new byte[0]);
		}

		public byte[] SignEdDsaMessageWithContext(byte[] message, bool useContext, byte[] context)
		{
			return this.GetEdDsaProvider().SignEddsa(message, useContext, context);
		}

		public bool VerifyEdDsaMessage(byte[] message, byte[] signature)
		{
			// Verifies without a context, mirroring SignEdDsaMessage.
			return this.VerifyEdDsaMessageWithContext(message, signature, false, new byte[0]);
		}

		public bool VerifyEdDsaMessageWithContext(byte[] message, byte[] signature, bool useContext, byte[] context)
		{
			return this.GetEdDsaProvider().VerifySignature(message, signature, useContext, context);
		}

		public byte[] DeriveEdDsaKeyMaterial(EcCurveInfo parameters, int curve, byte[] keyData, byte[] peerData, byte[] extraData)
		{
			// Forwards every argument unchanged to the backend; nothing here checks the curve or
			// the FIPS setting.
			return this.GetEdDsaProvider().DeriveKey(parameters, curve, keyData, peerData, extraData);
		}

		public byte[] SignEdDsaPrehashed(EcCurveInfo parameters, string hashAlgorithm, byte[] data, byte[] context, byte[] key, byte[] publicKey, byte[] extra)
		{
			// When no hash name is given, SHA256 is substituted before the call reaches the
			// backend's WrapKey.
			bool noHashAlgorithm = hashAlgorithm == null || hashAlgorithm.Length == 0;
			if (noHashAlgorithm)
			{
				hashAlgorithm = "SHA256";
			}
			return this.GetEdDsaProvider().WrapKey(parameters, hashAlgorithm, data, context, key, publicKey, extra);
		}

		public static EcCurveInfo CreateEdDsaParameters(int curve)
		{
			return CryptoService.CreateEdDsaParametersWithProvider(curve, 0);
		}

		/// <summary>
		/// Static counterpart of ImportEdDsaParametersWithProvider with the same backend choice and
		/// curve checks, run on a throwaway engine.
		/// </summary>
		public static EcCurveInfo CreateEdDsaParametersWithProvider(int curve, int provider)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			EcCurveInfo result;
			if (fipsMode)
			{
				bool unsupportedCurve = curve == 3 || curve == 4;
				if (unsupportedCurve)
				{
					throw new CryptographicException("EdDSA is unsupported in FIPS mode.");
				}
				CngECDsa cngEdDsa = new CngECDsa();
				result = cngEdDsa.GetStateAt(curve);
			}
			else
			{
				bool useCng = provider == 1;
				if (useCng)
				{
					bool unsupportedCurve = curve == 3 || curve == 4;
					if (unsupportedCurve)
					{
						throw new CryptographicException("EdDSA is unsupported in CNG.");
					}
					CngECDsa cngEdDsa = new CngECDsa();
					result = cngEdDsa.GetStateAt(curve);
				}
				else
				{
					AsymmetricCipherAdapter managedEdDsa = new AsymmetricCipherAdapter();
					result = managedEdDsa.GetStateAt(curve);
				}
			}
			return result;
		}

		public void InitializeSymmetric(string algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding)
		{
			// Uses provider 0 and an empty option string.
			this.InitializeSymmetricWithProvider(algorithm, key, iv, encrypt, mode, padding, 0, "");
		}

		/// <summary>
		/// Validation, id assignment and backend choice follow the same order as the hash
		/// initializer. Options are forwarded to the backend; a null string reaches Contains in
		/// validation only for OFB in FIPS mode.
		/// </summary>
		public void InitializeSymmetricWithProvider(string algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int provider, string options)
		{
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			this.ValidateSymmetricAlgorithm(name, provider, mode, padding, options);
			this._stateId = CryptoService.GetSymmetricId(name);
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// In FIPS mode SymmetricCipherFactory is used for every provider value, and no
				// provider value throws.
				this._provider = new SymmetricCipherFactory();
			}
			else
			{
				// Outside FIPS mode 2 is SystemCipherTransform, 0 CipherNameTransform and 1
				// CngSymmetricProvider. Anything else throws after _stateId has been set.
				bool useManaged = provider == 2;
				if (useManaged)
				{
					this._provider = new SystemCipherTransform();
				}
				else
				{
					bool useDefault = provider == 0;
					if (useDefault)
					{
						this._provider = new CipherNameTransform();
					}
					else
					{
						bool useCng = provider == 1;
						if (useCng)
						{
							this._provider = new CngSymmetricProvider();
						}
						else
						{
							throw new CryptographicException("Unsupported provider.");
						}
					}
				}
			}
			// The lowercased name, not the id, goes to the backend, so "aes-ccm" and "aes-ocb"
			// reach it distinctly although both map to id 0.
			this.GetSymmetricProvider().InitializeTransform(name, key, iv, encrypt, mode, padding, options);
		}

		/// <summary>
		/// All four transform methods make the same call. Direction is fixed by the encrypt flag
		/// given at initialization, not by which method is called.
		/// </summary>
		public byte[] EncryptSymmetricBlock(byte[] data, int offset, int count, bool final)
		{
			return this.GetSymmetricProvider().Transform(data, offset, count, final);
		}

		public byte[] DecryptSymmetricBlock(byte[] data, int offset, int count, bool final)
		{
			return this.GetSymmetricProvider().Transform(data, offset, count, final);
		}

		public void SetSymmetricIv(byte[] iv, int tagSize, byte[] associatedData)
		{
			// Only the FIPS backend with "aes-gcm" (id 15) insists on a 12-byte IV, e.g. a 16-byte
			// IV throws here. Other backends and ids pass the IV straight through.
			bool invalidGcmIv = this.GetSymmetricProvider() is SymmetricCipherFactory && this._stateId == 15 && iv.Length != 12;
			if (invalidGcmIv)
			{
				throw new CryptographicException("Invalid IV size: Windows CNG requires that the IV size for AES-GCM must be 96 bits.");
			}
			this.GetSymmetricProvider().SetIv(iv, tagSize, associatedData);
		}

		public byte[] EncryptSymmetricStream(byte[] data, int offset, int count, bool final)
		{
			return this.GetSymmetricProvider().Transform(data, offset, count, final);
		}

		public byte[] DecryptSymmetricStream(byte[] data, int offset, int count, bool final)
		{
			return this.GetSymmetricProvider().Transform(data, offset, count, final);
		}

		/// <summary>
		/// Rejects names unknown to GetSymmetricId, then applies mode-specific limits. CBC and ECB
		/// with any padding pass in FIPS mode for the allowed ciphers.
		/// </summary>
		private void ValidateSymmetricAlgorithm(string algorithm, int provider, CipherMode mode, PaddingMode padding, string options)
		{
			int id = CryptoService.GetSymmetricId(algorithm);
			bool unknown = id == -1;
			if (unknown)
			{
				throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
			}
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// The FIPS allow-list is ids 0, 2 and 15: aes and its ccm/ocb aliases,
				// 3des/tripledes and aes-gcm.
				bool notFipsApproved = id != 0 && id != 2 && id != 15;
				if (notFipsApproved)
				{
					throw new CryptographicException("Symmetric algorithm \"" + algorithm + "\" is not supported in FIPS compliance mode.");
				}
				bool isCts = mode == CipherMode.CTS;
				if (isCts)
				{
					throw new CryptographicException("CipherMode CTS is not supported in FIPS compliance mode.");
				}
				// The 8-bit-feedback check runs first only to give a more specific message. Both
				// branches reject OFB, so OFB never passes in FIPS mode. The match is
				// case-sensitive on "FeedbackSize=8".
				bool isOfb8 = mode == CipherMode.OFB && options.Contains("FeedbackSize=8");
				if (isOfb8)
				{
					throw new CryptographicException("CipherMode 8OFB is not supported in FIPS compliance mode.");
				}
				bool isOfb = mode == CipherMode.OFB;
				if (isOfb)
				{
					throw new CryptographicException("CipherMode OFB is not supported in .NET FIPS compliance mode.");
				}
			}
			else
			{
				// The managed provider supports ids 0, 1, 2, 3, 4, 7, 15, 16 and 8. For example,
				// "twofish" (5) or "salsa20" (14) with provider 2 throws.
				bool notManaged = provider == 2 && id != 0 && id != 1 && id != 2 && id != 3 && id != 4 && id != 7 && id != 15 && id != 16 && id != 8;
				if (notManaged)
				{
					throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
				}
			}
		}

		/// <summary>
		/// Returns a two-element array. Outside FIPS mode element 0 is the private value and
		/// element 1 is generator^private mod prime.
		/// </summary>
		public static BigNumber[] GenerateDiffieHellmanKeys(BigNumber generator, BigNumber prime, int bits)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			BigNumber[] result;
			if (fipsMode)
			{
				result = DiffieHellmanHelper.GenerateDhKeyPair(generator, prime, bits);
			}
			else
			{
				BigNumber[] keys = new BigNumber[2];
				// The private value is a positive number from bits / 8 random bytes. For example,
				// 2048 gives 256 bytes, while 1023 truncates to 127 bytes, so fractional bytes are
				// dropped.
				keys[0] = new BigNumber(1, CryptoService.GetRandomBytes(bits / 8));
				keys[1] = generator.ModPow(keys[0], prime);
				result = keys;
			}
			return result;
		}

		/// <summary>
		/// Outside FIPS mode the secret is peer^private mod prime. The FIPS path wraps the helper's
		/// bytes as a positive number.
		/// </summary>
		public static BigNumber ComputeDiffieHellmanSecret(BigNumber peerPublicKey, BigNumber privateKey, BigNumber prime, BigNumber generator)
		{
			bool fipsMode = CryptoService.IsFipsMode();
			BigNumber result;
			if (fipsMode)
			{
				result = new BigNumber(1, DiffieHellmanHelper.DeriveAgreementSecret(peerPublicKey, privateKey, prime, generator));
			}
			else
			{
				result = peerPublicKey.ModPow(privateKey, prime);
			}
			return result;
		}

		/// <summary>
		/// Allocates exactly count bytes. With no generator on this instance, the array stays all
		/// zero because FillRandomBytes writes nothing.
		/// </summary>
		public byte[] GenerateRandomBytes(int count)
		{
			byte[] buffer = new byte[count];
			this.FillRandomBytes(buffer, 0, count);
			return buffer;
		}

		/// <summary>
		/// count is clipped to the space after offset, so a request that runs past the end fills
		/// only to the end of the buffer. With no generator set, nothing is written and the buffer
		/// keeps its contents. Every byte value, 0 included, can come out.
		/// </summary>
		public void FillRandomBytes(byte[] buffer, int offset, int count)
		{
			count = Math.Min(count, buffer.Length - offset);
			byte[] random = new byte[count];
			// Requires the provider to be null or a RandomNumberGenerator; after, say, a hash
			// initializer the cast throws InvalidCastException instead of skipping.
			bool hasGenerator = this.GetRandomGenerator() != null;
			if (hasGenerator)
			{
				this.GetRandomGenerator().GetBytes(random);
				Array.Copy(random, 0, buffer, offset, count);
			}
		}

		/// <summary>
		/// RandomGeneratorType 2 selects the hash DRBG; any other value selects the system RNG.
		/// </summary>
		public void SeedRandomFromConfig()
		{
			this.InitializeRandomGenerator((ConnectionDefaults.RandomGeneratorType == 2) ? ("hash_drbg") : ("rng"));
		}

		/// <summary>
		/// Marks the instance as a random source (54) before any work, even if the name is not
		/// recognized.
		/// </summary>
		public void InitializeRandomGenerator(string algorithm)
		{
			this._stateId = 54;
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			bool fipsMode = CryptoService.IsFipsMode();
			if (fipsMode)
			{
				// FIPS mode ignores the requested name and installs RNGCryptoServiceProvider
				// unless one is already present, so an existing generator of that type is reused.
				bool needsRng = this._provider == null || !(this._provider is RNGCryptoServiceProvider);
				if (needsRng)
				{
					this._provider = new RNGCryptoServiceProvider();
				}
			}
			else
			{
				bool isHashDrbg = name.Equals("hash_drbg");
				if (isHashDrbg)
				{
					// A HashDrbg already in place is kept, preserving its internal state across
					// calls; any other provider object is replaced.
					bool needsDrbg = this._provider == null || !(this._provider is HashDrbg);
					if (needsDrbg)
					{
						// If the DRBG cannot be created, the error is passed on, as for the other
						// generators, and the previous provider, possibly null, stays.
						try
						{
							this._provider = new HashDrbg();
						}
						catch (CryptographicException)
						{
							throw;
						}
					}
				}
				else
				{
					// A name that is neither "hash_drbg" nor "rng" leaves _provider as it was, so
					// a fresh instance stays without a generator.
					bool isRng = name.Equals("rng");
					if (isRng)
					{
						bool needsRng = this._provider == null || !(this._provider is RNGCryptoServiceProvider);
						if (needsRng)
						{
							this._provider = new RNGCryptoServiceProvider();
						}
					}
				}
			}
		}

		/// <summary>
		/// Each call builds a new instance, so the generator is created anew and nothing is shared
		/// between calls.
		/// </summary>
		public static byte[] GetRandomBytes(int count)
		{
			byte[] buffer = new byte[count];
			CryptoService.FillRandomBuffer(buffer, 0, count);
			return buffer;
		}

		public static void FillRandomBuffer(byte[] buffer, int offset, int count)
		{
			// The configured generator kind is read at each call, so a change to
			// RandomGeneratorType takes effect on the next call.
			CryptoService service = new CryptoService();
			service.SeedRandomFromConfig();
			service.FillRandomBytes(buffer, offset, count);
		}

		/// <summary>
		/// Packs four random bytes big-endian into an int and clears the sign bit, giving 0 to
		/// int.MaxValue.
		/// </summary>
		public static int GetRandomNonNegativeInt()
		{
			byte[] random = CryptoService.GetRandomBytes(4);
			int value = 0;
			for (int i = 0; i < 4; i++)
			{
				// Example: bytes 0x80, 0x00, 0x00, 0x01 build 0x80000001; the mask below turns
				// that into 1.
				value = (value << 8) + (random[i] & byte.MaxValue);
			}
			return value & int.MaxValue;
		}

		/// <summary>
		/// Returns a value from 0 to bound - 1 for positive bounds. A bound of 1 or 0 takes the
		/// power-of-two branch and yields 0.
		/// </summary>
		public static int GetRandomIntBelow(int bound)
		{
			int value = CryptoService.GetRandomNonNegativeInt();
			int mask = bound - 1;
			bool isPowerOfTwo = (bound & mask) == 0;
			if (isPowerOfTwo)
			{
				// For powers of two the top bits are taken instead of the low ones: bound 8 with
				// value 0x7FFFFFFF gives (8 × 2147483647) >> 31 = 7.
				value = (int)(bound * (long)value >> 31);
			}
			else
			{
				int candidate = value;
				// Rejection loop that keeps results uniform. The sum overflows to negative only
				// for candidates in the incomplete last block. For bound 10, mask is 9, and
				// candidates 2147483640–2147483647 give 2147483640 + 9 < 0, so they are redrawn.
				while (candidate - (value = candidate % bound) + mask < 0)
				{
					candidate = CryptoService.GetRandomNonNegativeInt();
				}
			}
			return value;
		}

		/// <summary>
		/// keyLength is in bytes. The hash name is uppercased before either backend sees it.
		/// </summary>
		public static byte[] DerivePbkdf2Key(string hashAlgorithm, byte[] password, byte[] salt, int iterations, int keyLength)
		{
			hashAlgorithm = hashAlgorithm.ToUpper(CultureInfo.InvariantCulture);
			bool fipsMode = CryptoService.IsFipsMode();
			byte[] result;
			if (fipsMode)
			{
				// FIPS mode needs at least 16 bytes of salt and Windows; both checks run before
				// any derivation, salt first.
				bool saltTooShort = salt.Length < 16;
				if (saltTooShort)
				{
					throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length.ToString() + " bytes.");
				}
				bool notWindows = !ConnectionDefaults.IsWindows();
				if (notWindows)
				{
					throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
				}
				result = FipsPbkdf2.DeriveKeyPbkdf2(iterations, hashAlgorithm, password, salt, keyLength);
			}
			else
			{
				Pbkdf2KeyDeriver generator = new Pbkdf2KeyDeriver();
				generator.SetAlgorithmName(hashAlgorithm);
				// The managed deriver takes bits, so keyLength 32 becomes 256.
				generator.SetDerivedKeyLength(keyLength * 8);
				generator.SetPassword(password);
				generator.SetIterationCount(iterations);
				generator.SetSalt(salt);
				result = generator.ComputeKey();
			}
			return result;
		}

		/// <summary>
		/// Produces the tag from the Poly1305 backend. It requires a prior InitializePoly1305 on
		/// this instance.
		/// </summary>
		public byte[] ComputePoly1305Tag()
		{
			return this.GetPoly1305Provider().Finish();
		}

		public void InitializePoly1305(byte[] key)
		{
			// Default tag size 128.
			this.InitializePoly1305WithTagSize(key, 128);
		}

		public void InitializePoly1305WithTagSize(byte[] key, int tagSize)
		{
			// An instance already in the Poly1305 state keeps its engine and is only re-keyed.
			// From any other state a new engine replaces _provider.
			bool needsProvider = this._stateId != 53;
			if (needsProvider)
			{
				this._provider = new ExtendableOutputEngine();
			}
			this._stateId = 53;
			this.GetPoly1305Provider().Initialize(key, tagSize);
		}

		/// <summary>
		/// Feeds the whole array; the segment variant takes offset and count.
		/// </summary>
		public void AppendPoly1305Data(byte[] data)
		{
			this.GetPoly1305Provider().Absorb(data);
		}

		public void AppendPoly1305DataSegment(byte[] data, int offset, int count)
		{
			this.GetPoly1305Provider().Absorb(data, offset, count);
		}

		/// <summary>
		/// Absorbs a last chunk through the backend's AbsorbFinal; ComputePoly1305Tag then reads
		/// the result.
		/// </summary>
		public void FinalizePoly1305Data(byte[] data)
		{
			this.GetPoly1305Provider().AbsorbFinal(data);
		}

		/// <summary>
		/// Exact, case-sensitive matching on already-lowercased names, with dash and non-dash
		/// aliases for the SHA families. Unknown names give -1.
		/// </summary>
		private static int GetHashId(string name)
		{
			bool isSha1 = name.Equals("sha1") || name.Equals("sha-1");
			int result;
			if (isSha1)
			{
				result = 23;
			}
			else
			{
				bool isMd5 = name.Equals("md5");
				if (isMd5)
				{
					result = 24;
				}
				else
				{
					bool isSha256 = name.Equals("sha256") || name.Equals("sha-256");
					if (isSha256)
					{
						result = 25;
					}
					else
					{
						bool isSha224 = name.Equals("sha224") || name.Equals("sha-224");
						if (isSha224)
						{
							result = 26;
						}
						else
						{
							bool isSha512 = name.Equals("sha512") || name.Equals("sha-512");
							if (isSha512)
							{
								result = 27;
							}
							else
							{
								bool isSha512_224 = name.Equals("sha512/224") || name.Equals("sha-512/224");
								if (isSha512_224)
								{
									result = 28;
								}
								else
								{
									bool isSha512_256 = name.Equals("sha512/256") || name.Equals("sha-512/256");
									if (isSha512_256)
									{
										result = 29;
									}
									else
									{
										bool isSha384 = name.Equals("sha384") || name.Equals("sha-384");
										if (isSha384)
										{
											result = 30;
										}
										else
										{
											bool isSha3_224 = name.Equals("sha3_224") || name.Equals("sha3-224");
											if (isSha3_224)
											{
												result = 35;
											}
											else
											{
												bool isSha3_256 = name.Equals("sha3_256") || name.Equals("sha3-256");
												if (isSha3_256)
												{
													result = 36;
												}
												else
												{
													bool isSha3_384 = name.Equals("sha3_384") || name.Equals("sha3-384");
													if (isSha3_384)
													{
														result = 37;
													}
													else
													{
														bool isSha3_512 = name.Equals("sha3_512") || name.Equals("sha3-512");
														if (isSha3_512)
														{
															result = 38;
														}
														else
														{
															bool isKeccak224 = name.Equals("keccak224");
															if (isKeccak224)
															{
																result = 41;
															}
															else
															{
																bool isKeccak256 = name.Equals("keccak256");
																if (isKeccak256)
																{
																	result = 42;
																}
																else
																{
																	bool isKeccak384 = name.Equals("keccak384");
																	if (isKeccak384)
																	{
																		result = 43;
																	}
																	else
																	{
																		bool isKeccak512 = name.Equals("keccak512");
																		if (isKeccak512)
																		{
																			result = 44;
																		}
																		else
																		{
																			bool isShake128 = name.Equals("shake128");
																			if (isShake128)
																			{
																				result = 39;
																			}
																			else
																			{
																				bool isShake256 = name.Equals("shake256");
																				if (isShake256)
																				{
																					result = 40;
																				}
																				else
																				{
																					bool isMd4 = name.Equals("md4");
																					if (isMd4)
																					{
																						result = 32;
																					}
																					else
																					{
																						bool isMd2 = name.Equals("md2");
																						if (isMd2)
																						{
																							result = 33;
																						}
																						else
																						{
																							bool isMd5Sha1 = name.Equals("md5sha1");
																							if (isMd5Sha1)
																							{
																								result = 34;
																							}
																							else
																							{
																								bool isBlake2b = name.Equals("blake2b");
																								if (isBlake2b)
																								{
																									result = 45;
																								}
																								else
																								{
																									bool isRipemd160 = name.Equals("ripemd160") || name.Equals("ripemd-160") || name.Equals("md160");
																									if (isRipemd160)
																									{
																										result = 31;
																									}
																									else
																									{
																										result = -1;
																									}
																								}
																							}
																						}
																					}
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Lowercases and removes every dash before matching, so "HMAC-SHA-256" becomes
		/// "hmacsha256" and maps to 48. sha512 maps to 50 and sha384 to 51, matching the constants.
		/// </summary>
		private static int GetKeyedHashId(string algorithm)
		{
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			name = name.Replace("-", "");
			bool isHmacSha1 = name.Equals("hmacsha1");
			int result;
			if (isHmacSha1)
			{
				result = 46;
			}
			else
			{
				bool isHmacMd5 = name.Equals("hmacmd5");
				if (isHmacMd5)
				{
					result = 47;
				}
				else
				{
					bool isHmacSha256 = name.Equals("hmacsha256");
					if (isHmacSha256)
					{
						result = 48;
					}
					else
					{
						bool isHmacSha224 = name.Equals("hmacsha224");
						if (isHmacSha224)
						{
							result = 49;
						}
						else
						{
							bool isHmacSha384 = name.Equals("hmacsha384");
							if (isHmacSha384)
							{
								result = 51;
							}
							else
							{
								bool isHmacSha512 = name.Equals("hmacsha512");
								if (isHmacSha512)
								{
									result = 50;
								}
								else
								{
									bool isHmacRipemd160 = name.Equals("hmacripemd160");
									if (isHmacRipemd160)
									{
										result = 52;
									}
									else
									{
										result = -1;
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Lowercases before matching. Aliases share ids: "aes-ccm" and "aes-ocb" map to 0 like
		/// "aes", and "arcfour" maps to 7 like "rc4".
		/// </summary>
		private static int GetSymmetricId(string algorithm)
		{
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			bool isAes = name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb");
			int result;
			if (isAes)
			{
				result = 0;
			}
			else
			{
				bool isTripleDes = name.Equals("3des") || name.Equals("tripledes");
				if (isTripleDes)
				{
					result = 2;
				}
				else
				{
					bool isDes = name.Equals("des");
					if (isDes)
					{
						result = 1;
					}
					else
					{
						bool isRc2 = name.Equals("rc2");
						if (isRc2)
						{
							result = 8;
						}
						else
						{
							bool isCast5 = name.Equals("cast5") || name.Equals("cast128");
							if (isCast5)
							{
								result = 3;
							}
							else
							{
								bool isBlowfish = name.Equals("blowfish");
								if (isBlowfish)
								{
									result = 4;
								}
								else
								{
									bool isTwofish = name.Equals("twofish");
									if (isTwofish)
									{
										result = 5;
									}
									else
									{
										bool isIdea = name.Equals("idea");
										if (isIdea)
										{
											result = 6;
										}
										else
										{
											bool isRc4 = name.Equals("rc4") || name.Equals("arcfour");
											if (isRc4)
											{
												result = 7;
											}
											else
											{
												bool isTea = name.Equals("tea");
												if (isTea)
												{
													result = 9;
												}
												else
												{
													bool isXtea = name.Equals("xtea") || name.Equals("blocktea");
													if (isXtea)
													{
														result = 10;
													}
													else
													{
														bool isXxtea = name.Equals("xxtea") || name.Equals("correctedblocktea");
														if (isXxtea)
														{
															result = 11;
														}
														else
														{
															bool isRijndael = name.Equals("rijndael");
															if (isRijndael)
															{
																result = 12;
															}
															else
															{
																bool isChaCha20 = name.Equals("chacha20");
																if (isChaCha20)
																{
																	result = 13;
																}
																else
																{
																	bool isSalsa20 = name.Equals("salsa20");
																	if (isSalsa20)
																	{
																		result = 14;
																	}
																	else
																	{
																		bool isAesGcm = name.Equals("aes-gcm");
																		if (isAesGcm)
																		{
																			result = 15;
																		}
																		else
																		{
																			bool isChaCha20Poly1305 = name.Equals("chacha20-poly1305");
																			if (isChaCha20Poly1305)
																			{
																				result = 16;
																			}
																			else
																			{
																				result = -1;
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Maps ids back to one canonical lowercase name each, so id 0 gives "aes" even when it
		/// came from "aes-ccm". Ids outside 0–16 give an empty string.
		/// </summary>
		private static string GetSymmetricName(int id)
		{
			bool isAes = id == 0;
			string result;
			if (isAes)
			{
				result = "aes";
			}
			else
			{
				bool isTripleDes = id == 2;
				if (isTripleDes)
				{
					result = "3des";
				}
				else
				{
					bool isDes = id == 1;
					if (isDes)
					{
						result = "des";
					}
					else
					{
						bool isRc2 = id == 8;
						if (isRc2)
						{
							result = "rc2";
						}
						else
						{
							bool isCast5 = id == 3;
							if (isCast5)
							{
								result = "cast5";
							}
							else
							{
								bool isBlowfish = id == 4;
								if (isBlowfish)
								{
									result = "blowfish";
								}
								else
								{
									bool isTwofish = id == 5;
									if (isTwofish)
									{
										result = "twofish";
									}
									else
									{
										bool isIdea = id == 6;
										if (isIdea)
										{
											result = "idea";
										}
										else
										{
											bool isRc4 = id == 7;
											if (isRc4)
											{
												result = "rc4";
											}
											else
											{
												bool isTea = id == 9;
												if (isTea)
												{
													result = "tea";
												}
												else
												{
													bool isXtea = id == 10;
													if (isXtea)
													{
														result = "xtea";
													}
													else
													{
														bool isXxtea = id == 11;
														if (isXxtea)
														{
															result = "xxtea";
														}
														else
														{
															bool isRijndael = id == 12;
															if (isRijndael)
															{
																result = "rijndael";
															}
															else
															{
																bool isChaCha20 = id == 13;
																if (isChaCha20)
																{
																	result = "chacha20";
																}
																else
																{
																	bool isSalsa20 = id == 14;
																	if (isSalsa20)
																	{
																		result = "salsa20";
																	}
																	else
																	{
																		bool isAesGcm = id == 15;
																		if (isAesGcm)
																		{
																			result = "aes-gcm";
																		}
																		else
																		{
																			bool isChaCha20Poly1305 = id == 16;
																			if (isChaCha20Poly1305)
																			{
																				result = "chacha20-poly1305";
																			}
																			else
																			{
																				result = "";
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Default key size in bits for each accepted name, e.g. 256 for AES and 128 for 3DES;
		/// unknown names give -1. The values are independent of the ranges in IsValidKeySizeById.
		/// </summary>
		public static int GetSymmetricKeySize(string algorithm)
		{
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			bool isAes = name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb");
			int result;
			if (isAes)
			{
				result = 256;
			}
			else
			{
				bool isTripleDes = name.Equals("3des") || name.Equals("tripledes");
				if (isTripleDes)
				{
					result = 128;
				}
				else
				{
					bool isDes = name.Equals("des");
					if (isDes)
					{
						result = 64;
					}
					else
					{
						bool isRc2 = name.Equals("rc2");
						if (isRc2)
						{
							result = 64;
						}
						else
						{
							bool isCast5 = name.Equals("cast5") || name.Equals("cast128");
							if (isCast5)
							{
								result = 128;
							}
							else
							{
								bool isBlowfish = name.Equals("blowfish");
								if (isBlowfish)
								{
									result = 128;
								}
								else
								{
									bool isTwofish = name.Equals("twofish");
									if (isTwofish)
									{
										result = 256;
									}
									else
									{
										bool isIdea = name.Equals("idea");
										if (isIdea)
										{
											result = 128;
										}
										else
										{
											bool isRc4 = name.Equals("rc4") || name.Equals("arcfour");
											if (isRc4)
											{
												result = 128;
											}
											else
											{
												bool isTea = name.Equals("tea");
												if (isTea)
												{
													result = 128;
												}
												else
												{
													bool isXtea = name.Equals("xtea") || name.Equals("blocktea");
													if (isXtea)
													{
														result = 128;
													}
													else
													{
														bool isXxtea = name.Equals("xxtea") || name.Equals("correctedblocktea");
														if (isXxtea)
														{
															result = 128;
														}
														else
														{
															bool isRijndael = name.Equals("rijndael");
															if (isRijndael)
															{
																result = 256;
															}
															else
															{
																bool isChaCha20 = name.Equals("chacha20");
																if (isChaCha20)
																{
																	result = 256;
																}
																else
																{
																	bool isSalsa20 = name.Equals("salsa20");
																	if (isSalsa20)
																	{
																		result = 256;
																	}
																	else
																	{
																		bool isAesGcm = name.Equals("aes-gcm");
																		if (isAesGcm)
																		{
																			result = 256;
																		}
																		else
																		{
																			bool isChaCha20Poly1305 = name.Equals("chacha20-poly1305");
																			if (isChaCha20Poly1305)
																			{
																				result = 256;
																			}
																			else
																			{
																				result = -1;
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Block size in bits by name; unknown names give -1. The stream ciphers chacha20 and
		/// salsa20 report 512, and rc4 reports 64.
		/// </summary>
		public static int GetSymmetricBlockSize(string algorithm)
		{
			string name = algorithm.ToLower(CultureInfo.InvariantCulture);
			bool isAes = name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb");
			int result;
			if (isAes)
			{
				result = 128;
			}
			else
			{
				bool isTripleDes = name.Equals("3des") || name.Equals("tripledes");
				if (isTripleDes)
				{
					result = 64;
				}
				else
				{
					bool isDes = name.Equals("des");
					if (isDes)
					{
						result = 64;
					}
					else
					{
						bool isRc2 = name.Equals("rc2");
						if (isRc2)
						{
							result = 64;
						}
						else
						{
							bool isCast5 = name.Equals("cast5") || name.Equals("cast128");
							if (isCast5)
							{
								result = 64;
							}
							else
							{
								bool isBlowfish = name.Equals("blowfish");
								if (isBlowfish)
								{
									result = 64;
								}
								else
								{
									bool isTwofish = name.Equals("twofish");
									if (isTwofish)
									{
										result = 128;
									}
									else
									{
										bool isIdea = name.Equals("idea");
										if (isIdea)
										{
											result = 64;
										}
										else
										{
											bool isRc4 = name.Equals("rc4") || name.Equals("arcfour");
											if (isRc4)
											{
												result = 64;
											}
											else
											{
												bool isTea = name.Equals("tea");
												if (isTea)
												{
													result = 64;
												}
												else
												{
													bool isXtea = name.Equals("xtea") || name.Equals("blocktea");
													if (isXtea)
													{
														result = 64;
													}
													else
													{
														bool isXxtea = name.Equals("xxtea") || name.Equals("correctedblocktea");
														if (isXxtea)
														{
															result = 64;
														}
														else
														{
															bool isRijndael = name.Equals("rijndael");
															if (isRijndael)
															{
																result = 128;
															}
															else
															{
																bool isChaCha20 = name.Equals("chacha20");
																if (isChaCha20)
																{
																	result = 512;
																}
																else
																{
																	bool isSalsa20 = name.Equals("salsa20");
																	if (isSalsa20)
																	{
																		result = 512;
																	}
																	else
																	{
																		bool isAesGcm = name.Equals("aes-gcm");
																		if (isAesGcm)
																		{
																			result = 128;
																		}
																		else
																		{
																			bool isChaCha20Poly1305 = name.Equals("chacha20-poly1305");
																			if (isChaCha20Poly1305)
																			{
																				result = 128;
																			}
																			else
																			{
																				result = -1;
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// GetSymmetricId lowercases, so the name check here is case-insensitive.
		/// </summary>
		public static bool IsValidBlockSize(string algorithm, int size)
		{
			return CryptoService.IsValidBlockSizeById(CryptoService.GetSymmetricId(algorithm), size);
		}

		/// <summary>
		/// Each id sets a minimum, a maximum and a step; step 0 means only the range is checked,
		/// and with equal bounds only one size fits. Ids not listed keep 0, 0, 0, so only size 0 is
		/// valid for them.
		/// </summary>
		public static bool IsValidBlockSizeById(int id, int size)
		{
			int minSize = 0;
			int maxSize = 0;
			int step = 0;
			// AES-GCM (15) shares AES's fixed 128-bit block here.
			bool isAes = id == 0 || id == 15;
			if (isAes)
			{
				minSize = 128;
				maxSize = 128;
				step = 0;
			}
			else
			{
				bool isDes = id == 1;
				if (isDes)
				{
					minSize = 64;
					maxSize = 64;
					step = 0;
				}
				else
				{
					bool isIdea = id == 6;
					if (isIdea)
					{
						minSize = 64;
						maxSize = 64;
						step = 0;
					}
					else
					{
						bool isRc2 = id == 8;
						if (isRc2)
						{
							minSize = 64;
							maxSize = 64;
							step = 0;
						}
						else
						{
							bool isRc4 = id == 7;
							if (isRc4)
							{
								minSize = 8;
								maxSize = 2048;
								step = 8;
							}
							else
							{
								bool isTripleDes = id == 2;
								if (isTripleDes)
								{
									minSize = 64;
									maxSize = 64;
									step = 0;
								}
								else
								{
									bool isBlowfish = id == 4;
									if (isBlowfish)
									{
										minSize = 64;
										maxSize = 64;
										step = 0;
									}
									else
									{
										bool isTwofish = id == 5;
										if (isTwofish)
										{
											minSize = 128;
											maxSize = 128;
											step = 0;
										}
										else
										{
											bool isCast5 = id == 3;
											if (isCast5)
											{
												minSize = 64;
												maxSize = 64;
												step = 0;
											}
											else
											{
												bool isTea = id == 9;
												if (isTea)
												{
													minSize = 64;
													maxSize = 64;
													step = 0;
												}
												else
												{
													bool isXtea = id == 10;
													if (isXtea)
													{
														minSize = 64;
														maxSize = 64;
														step = 0;
													}
													else
													{
														bool isXxtea = id == 11;
														if (isXxtea)
														{
															minSize = 64;
															// XXTEA has no upper bound: any multiple of 32 from
															// 64 up passes, e.g. 96.
															maxSize = int.MaxValue;
															step = 32;
														}
														else
														{
															bool isRijndael = id == 12;
															if (isRijndael)
															{
																minSize = 128;
																maxSize = 256;
																step = 64;
															}
															else
															{
																bool isChaCha20 = id == 13;
																if (isChaCha20)
																{
																	minSize = 512;
																	maxSize = 512;
																	step = 0;
																}
																else
																{
																	bool isSalsa20 = id == 14;
																	if (isSalsa20)
																	{
																		minSize = 512;
																		maxSize = 512;
																		step = 0;
																	}
																	else
																	{
																		bool isChaCha20Poly1305 = id == 16;
																		if (isChaCha20Poly1305)
																		{
																			minSize = 512;
																			maxSize = 512;
																			step = 0;
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// Example: Rijndael (12) has 128–256 with step 64, so 128, 192 and 256 pass while 160
			// fails the modulus test.
			bool invalid = size < minSize || size > maxSize || (step != 0 && size % step != 0);
			return !invalid;
		}

		public static bool IsValidKeySize(string algorithm, int size)
		{
			return CryptoService.IsValidKeySizeById(CryptoService.GetSymmetricId(algorithm), size);
		}

		/// <summary>
		/// Same scheme as the block-size check. Unknown ids keep all zeros and accept only 0.
		/// </summary>
		public static bool IsValidKeySizeById(int id, int size)
		{
			int minSize = 0;
			int maxSize = 0;
			int step = 0;
			// AES and Rijndael accept 128, 192 and 256.
			bool isAes = id == 0 || id == 12;
			if (isAes)
			{
				minSize = 128;
				maxSize = 256;
				step = 64;
			}
			else
			{
				bool isAesGcm = id == 15;
				if (isAesGcm)
				{
					minSize = 128;
					maxSize = 256;
					// AES-GCM accepts any multiple of 8 from 128 to 256, so 136 passes here though
					// it would fail for plain AES.
					step = 8;
				}
				else
				{
					bool isDes = id == 1;
					if (isDes)
					{
						minSize = 64;
						maxSize = 64;
						step = 0;
					}
					else
					{
						bool isIdea = id == 6;
						if (isIdea)
						{
							minSize = 128;
							maxSize = 128;
							step = 0;
						}
						else
						{
							bool isRc2 = id == 8;
							if (isRc2)
							{
								// The RC2, RC4, Blowfish and CAST5 minimums drop below 112 only
								// when AllowShortKeys is set, e.g. RC2 then accepts 8, 16, … up to
								// 128.
								minSize = ((ConnectionDefaults.AllowShortKeys ? 8 : 112));
								maxSize = 128;
								step = 8;
							}
							else
							{
								bool isRc4 = id == 7;
								if (isRc4)
								{
									minSize = ((ConnectionDefaults.AllowShortKeys ? 8 : 112));
									maxSize = 2048;
									step = 8;
								}
								else
								{
									bool isTripleDes = id == 2;
									if (isTripleDes)
									{
										minSize = 128;
										maxSize = 192;
										step = 64;
									}
									else
									{
										bool isBlowfish = id == 4;
										if (isBlowfish)
										{
											minSize = ((ConnectionDefaults.AllowShortKeys ? 32 : 112));
											maxSize = 448;
											// Step 1 lets Blowfish take any bit count in its
											// range, e.g. 113.
											step = 1;
										}
										else
										{
											bool isTwofish = id == 5;
											if (isTwofish)
											{
												minSize = 128;
												maxSize = 256;
												step = 8;
											}
											else
											{
												bool isCast5 = id == 3;
												if (isCast5)
												{
													minSize = ((ConnectionDefaults.AllowShortKeys ? 40 : 112));
													maxSize = 128;
													step = 8;
												}
												else
												{
													bool isTea = id == 9 || id == 10 || id == 11;
													if (isTea)
													{
														minSize = 128;
														maxSize = 128;
														step = 0;
													}
													else
													{
														bool isChaCha20 = id == 13 || id == 16;
														if (isChaCha20)
														{
															minSize = 256;
															maxSize = 256;
															step = 0;
														}
														else
														{
															bool isSalsa20 = id == 14;
															if (isSalsa20)
															{
																minSize = 128;
																maxSize = 256;
																step = 128;
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// Examples: 3DES takes 128 or 192; Salsa20 takes 128 or 256; ChaCha20 and
			// ChaCha20-Poly1305 take exactly 256.
			bool invalid = size < minSize || size > maxSize || (step != 0 && size % step != 0);
			return !invalid;
		}

		/// <summary>
		/// Ids 0–16 are the values GetSymmetricId returns, and they are stored in _stateId after a
		/// symmetric initializer.
		/// </summary>
		public const int AesCipherId = 0;

		public const int ZeroStateId = 0;

		public const int DesCipherId = 1;

		public const int TripleDesCipherId = 2;

		public const int Cast5CipherId = 3;

		public const int BlowfishCipherId = 4;

		public const int TwofishCipherId = 5;

		public const int IdeaCipherId = 6;

		public const int Rc4CipherId = 7;

		public const int Rc2CipherId = 8;

		public const int TeaCipherId = 9;

		public const int XteaCipherId = 10;

		public const int XxteaCipherId = 11;

		public const int RijndaelCipherId = 12;

		public const int ChaCha20CipherId = 13;

		public const int Salsa20CipherId = 14;

		/// <summary>
		/// Same value as Salsa20CipherId.
		/// </summary>
		public const int Salsa20Id = 14;

		public const int AesGcmCipherId = 15;

		public const int ChaCha20Poly1305CipherId = 16;

		/// <summary>
		/// 17, 18 and 22 are the ids the RSA, DSA and EdDSA imports store; FinishOperation
		/// dispatches on them.
		/// </summary>
		public const int RsaStateKeyLoaded = 17;

		public const int DsaStateKeyLoaded = 18;

		public const int EdDsaStateKeyLoaded = 22;

		/// <summary>
		/// 23–45 are the hash ids from GetHashId and the range FinishOperation flushes.
		/// </summary>
		public const int Sha1HashId = 23;

		/// <summary>
		/// Same value as Sha1HashId.
		/// </summary>
		public const int Sha1DigestState = 23;

		public const int Md5HashId = 24;

		public const int Sha256HashId = 25;

		public const int Sha224HashId = 26;

		public const int Sha512HashId = 27;

		public const int Sha512_224HashId = 28;

		public const int Sha512_256HashId = 29;

		public const int Sha384HashId = 30;

		public const int Ripemd160HashId = 31;

		public const int Md4HashId = 32;

		public const int Md2HashId = 33;

		public const int Md5Sha1HashId = 34;

		public const int Sha3_224HashId = 35;

		public const int Sha3_256HashId = 36;

		public const int Sha3_384HashId = 37;

		public const int Sha3_512HashId = 38;

		public const int Shake128HashId = 39;

		public const int Shake256HashId = 40;

		public const int Keccak224HashId = 41;

		public const int Keccak256HashId = 42;

		public const int Keccak384HashId = 43;

		public const int Keccak512HashId = 44;

		public const int Blake2bHashId = 45;

		public const int Blake2bId = 45;

		/// <summary>
		/// 46–52 are the HMAC ids from GetKeyedHashId and the range FinishOperation resets.
		/// </summary>
		public const int HmacSha1Id = 46;

		public const int HmacSha1KeyedId = 46;

		public const int HmacMd5Id = 47;

		public const int HmacSha256Id = 48;

		public const int HmacSha224Id = 49;

		public const int HmacSha512Id = 50;

		public const int HmacSha384Id = 51;

		public const int HmacRipemd160Id = 52;

		public const int HmacRipemd160KeyedId = 52;

		/// <summary>
		/// Set by the Poly1305 initializer; seeing it already set makes the initializer reuse the
		/// existing engine.
		/// </summary>
		public const int Poly1305StateId = 53;

		/// <summary>
		/// Stored by InitializeRandomGenerator for every generator kind, not only the DRBG.
		/// </summary>
		public const int HashDrbgState = 54;

		/// <summary>
		/// Returned by the id lookups for unknown names and used as the uninitialized state.
		/// </summary>
		public const int NoAlgorithmId = -1;

		/// <summary>
		/// Provider selectors read by the initializers. FIPS mode overrides them for hashes and
		/// symmetric ciphers and decides the backend for HMACs, RSA and DSA.
		/// </summary>
		public const int DefaultProvider = 0;

		public const int CngProvider = 1;

		public const int ManagedProvider = 2;

		/// <summary>
		/// Compared after lowercasing in InitializeRandomGenerator; SeedRandomFromConfig passes one
		/// of these two.
		/// </summary>
		public const string RngAlgorithmName = "rng";

		public const string HashDrbgAlgorithmName = "hash_drbg";

		public const string Rc4AlgorithmName = "rc4";

		public const int ZeroKeyMode = 0;

		public const int OneKeyMode = 1;

		/// <summary>
		/// Numeric id of the current primitive or state, -1 when none; see the constant groups
		/// below for the ranges.
		/// </summary>
		private int _stateId;

		/// <summary>
		/// Backend object for the current id, typed only by the casts in the private getters. It is
		/// null until an initializer runs.
		/// </summary>
		private object _provider;
	}
}
