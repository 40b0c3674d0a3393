/*
 * Routes hashing, HMAC, RSA, DSA, EC/EdDSA, symmetric ciphers, random bytes, Diffie-Hellman,
 * PBKDF2 and extendable output to one of several engine objects, choosing the engine from the
 * global FIPS flag and a provider number. Each setup call (Create, Import, Set or Initialize)
 * validates the algorithm name, records an integer id in algorithmId and replaces the single impl
 * field. Later calls cast impl to the interface for their family, so they must follow the matching
 * setup call on the same instance. Static helpers look up digest, key and block sizes and generate
 * keys or random bytes on throwaway instances.
 */
using System;
using System.Security.Cryptography;
using System.Globalization;

namespace Certificates
{
    /// <summary>
    /// Holds one active engine at a time: the last setup call overwrites both algorithmId and impl,
    /// so one instance cannot hash and encrypt at once. A second engine needs a new instance or
    /// CloneHash.
    /// </summary>
    internal class CryptoProvider2
    {
        /// <summary>
        /// Algorithm ids, state markers and provider numbers share one int space, and several
        /// values coincide: AesCipher and CipherNone are both 0, and each Alias equals its partner,
        /// so a switch can list only one of each pair. Some constants are also read as plain
        /// numbers elsewhere: GetDigestSizeById returns ChaCha20Poly1305Cipher, Sha512_224Hash,
        /// Md4Hash, Sha3_256Hash and HmacSha256Id as byte counts, and SetSymmetricIv compares IV
        /// length to RijndaelCipher. Renumbering any of them changes those results.
        /// </summary>
        public const int AesCipher = 0;
        public const int CipherNone = 0;
        public const int DesCipher = 1;
        public const int TripleDesCipher = 2;
        public const int Cast5Cipher = 3;
        public const int BlowfishCipher = 4;
        public const int TwofishCipher = 5;
        public const int IdeaCipher = 6;
        public const int Rc4Cipher = 7;
        public const int Rc2Cipher = 8;
        public const int TeaCipher = 9;
        public const int XteaCipher = 10;
        public const int XxteaCipher = 11;
        public const int RijndaelCipher = 12;
        public const int ChaCha20Cipher = 13;
        public const int Salsa20Cipher = 14;
        public const int Salsa20CipherAlias = 14;
        public const int AesGcmCipher = 15;
        public const int ChaCha20Poly1305Cipher = 16;
        public const int RsaState = 17;
        public const int DsaState = 18;
        public const int EdDsaState = 22;
        /// <summary>
        /// Hash ids run without gaps from 23 to 45. Release finds hash states by testing the range
        /// Sha1HashId..Blake2bHash, so a new digest id must stay inside it.
        /// </summary>
        public const int Sha1HashId = 23;
        public const int Sha1HashAlias = 23;
        public const int Md5Hash = 24;
        public const int Sha256Hash = 25;
        public const int Sha224Hash = 26;
        public const int Sha512Hash = 27;
        public const int Sha512_224Hash = 28;
        public const int Sha512_256Hash = 29;
        public const int Sha384Hash = 30;
        public const int Ripemd160Hash = 31;
        public const int Md4Hash = 32;
        public const int Md2Hash = 33;
        public const int Md5Sha1Hash = 34;
        public const int Sha3_224Hash = 35;
        public const int Sha3_256Hash = 36;
        public const int Sha3_384Hash = 37;
        public const int Sha3_512Hash = 38;
        public const int Shake128Hash = 39;
        public const int Shake256Hash = 40;
        public const int Keccak224Hash = 41;
        public const int Keccak256Hash = 42;
        public const int Keccak384Hash = 43;
        public const int Keccak512Hash = 44;
        public const int Blake2bHash = 45;
        public const int Blake2bHashAlias = 45;
        /// <summary>
        /// HMAC ids run from 46 to 52, the range Release tests with HmacSha1Id..HmacRipemd160Id.
        /// </summary>
        public const int HmacSha1Id = 46;
        public const int HmacSha1IdAlias = 46;
        public const int HmacMd5Id = 47;
        public const int HmacSha256Id = 48;
        public const int HmacSha224Id = 49;
        public const int HmacSha512Id = 50;
        public const int HmacSha384Id = 51;
        public const int HmacRipemd160Id = 52;
        public const int HmacRipemd160IdAlias = 52;
        /// <summary>
        /// State markers for the extendable-output engine and the random generator; Release has no
        /// clear step for either.
        /// </summary>
        public const int StreamingHashState = 53;
        public const int RandomGeneratorState = 54;
        /// <summary>
        /// Marks an instance with no algorithm set; the id and size lookups also return it when a
        /// name or id is not recognised.
        /// </summary>
        public const int Unknown = -1;
        /// <summary>
        /// Provider numbers taken by the setup methods: 0 selects managed engines and 2 the CSP
        /// wrappers. 1 picks CngSymmetricProvider in InitializeSymmetric and, as ModeOne, CNG in
        /// the EdDSA methods; hash and HMAC setup throw for 1 outside FIPS mode.
        /// </summary>
        public const int ProviderManaged = 0;
        public const int ProviderNative = 1;
        public const int ProviderCsp = 2;
        /// <summary>
        /// Names accepted by SetRandomGenerator after lowercasing; rc4 is also reused by the
        /// symmetric name tables.
        /// </summary>
        public const string RngAlgorithmName = "rng";
        public const string HashDrbgAlgorithmName = "hash_drbg";
        public const string Rc4AlgorithmName = "rc4";
        /// <summary>
        /// ModeZero and ModeOne equal ProviderManaged and ProviderNative. CreateHash passes
        /// ModeZero as its provider, and GenerateDhKeyPair uses them as array indices 0 and 1.
        /// </summary>
        public const int ModeZero = 0;
        public const int ModeOne = 1;
        /// <summary>
        /// Id of the algorithm or state last set up, Unknown until then. Release and SetSymmetricIv
        /// branch on it, and InitializeExtendable reads it to decide whether the existing engine
        /// can be kept.
        /// </summary>
        private int algorithmId;
        /// <summary>
        /// The active engine. Its runtime type depends on the setup call and on FIPS mode, and the
        /// accessors below cast it to the interface each family needs.
        /// </summary>
        private Object impl;
        /// <summary>
        /// Each accessor is a plain cast. If impl is null it returns null and the member call that
        /// follows throws NullReferenceException. If impl belongs to another family the cast throws
        /// InvalidCastException, which is how FinishHash on an RSA instance fails.
        /// </summary>
        private IChunkStream HashImpl() { return (IChunkStream)impl; }
        private IMacComputer MacImpl() { return (IMacComputer)impl; }
        private IRsaKeyHolder RsaImpl() { return (IRsaKeyHolder)impl; }
        private IDsaSigner DsaImpl() { return (IDsaSigner)impl; }
        private ICipherEngine EcImpl() { return (ICipherEngine)impl; }
        private SymmetricProviderBase CipherImpl() { return (SymmetricProviderBase)impl; }
        private ExtendableOutputEngine XofImpl() { return (ExtendableOutputEngine)impl; }
        private RandomNumberGenerator RandomImpl() { return (RandomNumberGenerator)impl; }
        /// <summary>
        /// Starts unset; no engine exists until one of the setup calls runs.
        /// </summary>
        public CryptoProvider2()
        {
            // this class is for internal use only so we don't check
            // for errors like a null pointer
            algorithmId = Unknown;
            impl = null;
        }
        /// <summary>
        /// True only between construction and the first setup call. Release does not reset
        /// algorithmId, so an instance stays set after it.
        /// </summary>
        public bool IsUnset()
        {
            return algorithmId == Unknown;
        }
        /// <summary>
        /// Returns the raw id, which may be a cipher, hash, HMAC or state marker, or -1.
        /// </summary>
        public int GetAlgorithmState()
        {
            return algorithmId;
        }
        /// <summary>
        /// Clears key or digest state only for families that have a clear step: RSA, DSA, EdDSA,
        /// any hash id in 23..45 and any HMAC id in 46..52. Cipher, random and extendable-output
        /// states are left alone, and algorithmId and impl keep their values in every case.
        /// </summary>
        public void Release()
        {
            // A CryptographicException from the engine's clear step is swallowed, so Release does
            // not fail for that reason; other exception types still propagate.
            try
            {
                if ( algorithmId ==  RsaState ) {
                    RsaImpl().ClearRsaKey();
                }
                else if ( algorithmId ==  DsaState ) {
                    DsaImpl().ClearKey();
                }
                else if ( algorithmId ==  EdDsaState ) {
                    EcImpl().Reset();
                }
                else if ( algorithmId >= Sha1HashId && algorithmId <= Blake2bHash ) {
                    HashImpl().Flush();
                }
                else if ( algorithmId >= HmacSha1Id && algorithmId <= HmacRipemd160Id ) {
                    MacImpl().Reset();
                }
            } catch (CryptographicException) {}
        }
        /// <summary>
        /// Every FIPS branch in this class reads this global flag at call time. Changing it between
        /// setup and use can send later calls through different checks than the ones the engine was
        /// created under.
        /// </summary>
        public static bool IsFipsMode()
        {
            return ConfigurableProvider.UseFipsCompliance;
        }
        /// <summary>
        /// Returns what the hash engine yields when read. It must follow CreateHash or
        /// CreateHashWithProvider on this instance.
        /// </summary>
        public byte[] FinishHash()
        {
            return HashImpl().ReadBytes();
        }
        /// <summary>
        /// Passes ModeZero (0), which is the managed provider outside FIPS mode.
        /// </summary>
        public void CreateHash(String algorithm)
        {
            CreateHashWithProvider(algorithm, ModeZero);
        }
        public void CreateHashWithProvider(String algorithm, int provider)
        {
            // Lowercased with the invariant culture so that lookups of names such as SHA-256 do
            // not depend on the current locale.
            string name = algorithm.ToLower(CultureInfo.InvariantCulture);
            // Validation runs first, so an unknown name or a FIPS or CSP refusal throws before
            // algorithmId or impl change.
            ValidateHashAlgorithm(name, provider);
            // The id is stored before the engine is picked. An unsupported provider number below
            // therefore throws with algorithmId already updated and impl unchanged.
            algorithmId = GetHashId(name);
            // In FIPS mode HashSelector is always used, and ModeOne (1) only turns on its
            // fallback. Outside FIPS, 2 gives DigestWrapper, 0 gives HashComputer, and 1 is
            // refused.
            if ( IsFipsMode() ) {
                impl = new HashSelector();
                if ( provider == ModeOne ) {
                    ((HashSelector)impl).SetUseFallback(true);
                }
            }
            else if ( provider ==  ProviderCsp ) {
                impl = new DigestWrapper();
            }
            else if ( provider ==  ProviderManaged ) {
                impl = new HashComputer();
            }
            else {
                throw new CryptographicException("Unsupported provider.");
            }
            // The lowered, validated name is handed to the new engine before any data is written.
            HashImpl().WriteString(name);
        }
        /// <summary>
        /// Hashes the whole array, so data must not be null.
        /// </summary>
        public void HashBlock(byte[] data, bool isLast)
        {
            HashBlockRange(data, 0, data.Length, isLast);
        }
        /// <summary>
        /// isLast marks the final chunk for the engine; offset and count are passed through
        /// unchecked here.
        /// </summary>
        public void HashBlockRange(byte[] data, int offset, int count, bool isLast)
        {
            HashImpl().WriteBytes(data, offset, count, isLast);
        }
        /// <summary>
        /// Looks up the output size in bytes from the stored id, for example 64 for SHA-512. An
        /// HMAC or other non-hash state gives -1.
        /// </summary>
        public int GetHashSize()
        {
            return GetDigestSizeById(algorithmId);
        }
        /// <summary>
        /// The copy gets the same id and whatever the engine's Clone returns, and the original is
        /// left as it was. On a non-hash instance the HashImpl cast fails.
        /// </summary>
        public CryptoProvider2 CloneHash()
        {
            CryptoProvider2 enc = new CryptoProvider2();
            enc.algorithmId = algorithmId;
            enc.impl = HashImpl().Clone();
            return enc;
        }
        /// <summary>
        /// Applies three gates. The name must map to a known id. In FIPS mode only SHA-1, SHA-256,
        /// SHA-384 and SHA-512 pass. With the CSP provider outside FIPS, MD5 is allowed as well.
        /// Any other provider accepts every known id at this stage.
        /// </summary>
        private void ValidateHashAlgorithm(string algorithm, int provider)
        {
            int id = GetHashId(algorithm);
            if ( id == Unknown ) {
                throw new CryptographicException("Could not create hash algorithm: \"" + algorithm + "\" not supported.");
            }
            if ( IsFipsMode() ) {
                switch ( id ) {
                    // Sha1HashAlias equals Sha1HashId (23), so this case covers both the sha1 and
                    // sha-1 spellings.
                    case Sha1HashAlias:
                    case Sha256Hash:
                    case Sha384Hash:
                    case Sha512Hash:
                        break;
                    default:
                        throw new CryptographicException("Hash algorithm \"" + algorithm + "\" is not supported in FIPS compliance mode.");
                }
            }
            else if ( provider ==  ProviderCsp ) {
                if ( id != Sha1HashAlias && id != Sha256Hash && id != Sha384Hash && id != Sha512Hash && id != Md5Hash ) {
                    throw new CryptographicException("Could not create hash algorithm: \"" + algorithm + "\" not supported.");
                }
            }
        }
        /// <summary>
        /// GetHashId matches lowercase names without lowering its input. This static lookup
        /// therefore returns -1 for a name such as SHA256 unless the caller lowercases it first.
        /// </summary>
        public static int GetHashDigestSize(string algorithm)
        {
            return GetDigestSizeById(GetHashId(algorithm));
        }
        /// <summary>
        /// Returns digest length in bytes. Several cases return another constant whose value is the
        /// byte count: ChaCha20Poly1305Cipher is 16, Sha512_224Hash 28, Md4Hash 32, Sha3_256Hash 36
        /// and HmacSha256Id 48. For example Sha256Hash returns Md4Hash, that is 32. Unrecognised
        /// ids, HMAC ids included, return -1.
        /// </summary>
        public static int GetDigestSizeById(int id)
        {
            switch ( id ) {
            case Sha1HashId:   
                return 20;
            case Md5Hash:   
                return ChaCha20Poly1305Cipher;
            case Sha256Hash: 
                return Md4Hash;
            case Sha224Hash: 
                // Sha224Hash yields 28 through Sha512_224Hash's value; the SHA3 and Keccak 224
                // cases below do the same.
                return Sha512_224Hash;
            case Sha512Hash: 
                return 64;
            case Sha512_224Hash: 
                return Sha512_224Hash;
            case Sha512_256Hash: 
                return Md4Hash;
            case Sha384Hash: 
                // Sha384Hash yields 48 through HmacSha256Id's value, and the 384-bit SHA3 and
                // Keccak cases reuse it.
                return HmacSha256Id;
            case Sha3_224Hash: 
                return Sha512_224Hash;
            case Sha3_256Hash: 
                return Md4Hash;
            case Sha3_384Hash: 
                return HmacSha256Id;
            case Sha3_512Hash: 
                return 64;
            case Keccak224Hash: 
                return Sha512_224Hash;
            case Keccak256Hash: 
                return Md4Hash;
            case Keccak384Hash: 
                return HmacSha256Id;
            case Keccak512Hash: 
                return 64;
            case Shake128Hash: 
                // Shake128 and Shake256 report fixed sizes here, 32 and 64 bytes.
                return Md4Hash;
            case Shake256Hash: 
                return 64;
            case Md4Hash: 
                return ChaCha20Poly1305Cipher;
            case Md2Hash: 
                return ChaCha20Poly1305Cipher;
            case Md5Sha1Hash: 
                // 36 is the 16 MD5 bytes plus the 20 SHA-1 bytes.
                return Sha3_256Hash;
            case Blake2bHash:    
                return 64;
            case Ripemd160Hash:    
                return 20;
            default: 
                return Unknown;
            }
        }
        /// <summary>
        /// Returns the MAC from the HMAC engine. It must follow CreateKeyedHash or
        /// CreateKeyedHashWithProvider.
        /// </summary>
        public byte[] FinishKeyedHash()
        {
            return MacImpl().GetMac();
        }
        /// <summary>
        /// Defaults to the managed provider, which still becomes HmacWrapper in FIPS mode.
        /// </summary>
        public void CreateKeyedHash(String algorithm, byte[] key)
        {
            CreateKeyedHashWithProvider(algorithm, key, ProviderManaged);
        }
        public void CreateKeyedHashWithProvider(String algorithm, byte[] key, int provider)
        {
            string lowered = algorithm.ToLower(CultureInfo.InvariantCulture);
            ValidateKeyedHashAlgorithm(lowered, provider);
            algorithmId = GetKeyedHashId(lowered);
            // FIPS mode and the CSP provider share HmacWrapper. Provider 1 outside FIPS throws
            // after algorithmId has already been set.
            if ( IsFipsMode() || provider ==  ProviderCsp ) {
                impl = new HmacWrapper();
            }
            else if ( provider ==  ProviderManaged ) {
                impl = new HmacComputer();
            }
            else {
                throw new CryptographicException("Unsupported provider.");
            }
            // The lowered name was used only for validation and id lookup; SetAlgorithm receives
            // the caller's original spelling and the key.
            MacImpl().SetAlgorithm(algorithm, key);
        }
        /// <summary>
        /// Feeds the whole array, with isLast marking the last chunk; HMAC has no offset/count
        /// form.
        /// </summary>
        public void KeyedHashBlock(byte[] data, bool isLast)
        {
            MacImpl().MacBlock(data, isLast);
        }
        /// <summary>
        /// GetKeyedHashId drops hyphens and case, so HMAC-SHA256 and hmacsha256 both pass the first
        /// gate. Under FIPS or CSP only the SHA-1, SHA-256, SHA-384 and SHA-512 variants survive.
        /// On Windows with major version 5 or lower, or on Windows CE, the SHA-2 variants are
        /// refused as well, which leaves only HMAC-SHA1.
        /// </summary>
        private void ValidateKeyedHashAlgorithm(string algorithm, int provider)
        {
            int id = GetKeyedHashId(algorithm);
            if ( id == Unknown ) {
                throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
            }
            if ( IsFipsMode() || provider ==  ProviderCsp ) {
                if ( id != HmacSha1Id && id != HmacSha256Id && id != HmacSha512Id && id != HmacSha384Id ) {
                    throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
                }
                if ( ConfigurableProvider.IsWindows() ) {
                    if ( Environment.OSVersion.Version.Major <= 5 || Environment.OSVersion.Platform ==  PlatformID.WinCE ) {
                        if ( id == HmacSha256Id || id == HmacSha512Id || id == HmacSha384Id ) {
                            throw new CryptographicException("Could not create keyed hash algorithm: \"" + algorithm + "\" not supported.");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Wraps an existing native key handle under an empty key name.
        /// </summary>
        public void CreateRsaFromHandle(IntPtr handle)
        {
            CreateRsaFromHandleNamed(handle, "");
        }
        /// <summary>
        /// Always uses CngRsa, whatever the FIPS flag. The id and engine are set before the import,
        /// so a failed import leaves the instance marked as RSA.
        /// </summary>
        public void CreateRsaFromHandleNamed(IntPtr handle, String name)
        {
            impl = new CngRsa();
            algorithmId = RsaState;
            ((CngRsa)impl).ImportKeyHandle(handle, name);
        }
        /// <summary>
        /// In FIPS mode, a private key that has P and Q but lacks any of DP, DQ or InverseQ goes to
        /// CngRsa. Every other key, public-only ones included, goes to RsaFipsEngine. Outside FIPS
        /// RsaAdapter takes every key.
        /// </summary>
        public void ImportRsaParameters(RSAParameters parameters)
        {
            algorithmId = RsaState;
            if ( IsFipsMode() ) {
                if ( parameters.P != null && parameters.Q != null && ( parameters.DP == null || parameters.DQ == null || parameters.InverseQ == null ) ) {
                    impl = new CngRsa();
                }
                else {
                    impl = new RsaFipsEngine();
                }
            }
            else {
                impl = new RsaAdapter();
            }
           RsaImpl().ImportRsaKey(parameters); 
        }
        /// <summary>
        /// Passes useOaep false, so the FIPS OAEP checks in RsaEncryptOaep are skipped and the null
        /// arguments go to the engine.
        /// </summary>
        public byte[] RsaEncrypt(byte[] data)
        {
            return RsaEncryptOaep(data, false, null, null, null);
        }
        /// <summary>
        /// Outside FIPS, or without OAEP, the arguments go straight to the engine. In FIPS with
        /// OAEP both hash names must pass ValidateRsaHashName, and a non-empty label or any hash
        /// other than SHA1 needs the key moved to CngRsa by EnsureWindowsRsa; off Windows that
        /// throws. This path dereferences the label and both names, so none may be null.
        /// </summary>
        public byte[] RsaEncryptOaep(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm)
        {
            if ( IsFipsMode() && useOaep ) {
                ValidateRsaHashName(hashAlgorithm);
                ValidateRsaHashName(mgfHashAlgorithm);
                // Example: an empty label with SHA1 for both names keeps the current engine, while
                // an empty label with SHA256 switches to CngRsa on Windows.
                if ( label .Length != 0 || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !mgfHashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") ) {
                    if ( !EnsureWindowsRsa() ) {
                        if ( label .Length != 0 ) {
                            throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode.");
                        }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return RsaImpl().EncryptData(data, useOaep, label, hashAlgorithm, mgfHashAlgorithm);
        }
        public byte[] RsaDecrypt(byte[] data)
        {
            return RsaDecryptOaep(data, false, null, null, null);
        }
        /// <summary>
        /// Runs the same FIPS checks as RsaEncryptOaep, with the same possible switch to CngRsa,
        /// before decrypting.
        /// </summary>
        public byte[] RsaDecryptOaep(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm)
        {
            if ( IsFipsMode() && useOaep ) {
                ValidateRsaHashName(hashAlgorithm);
                ValidateRsaHashName(mgfHashAlgorithm);
                if ( label .Length != 0 || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") || !mgfHashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") ) {
                    if ( !EnsureWindowsRsa() ) {
                        if ( label .Length != 0 ) {
                            throw new CryptographicException("RSA error: Could not encrypt with RSA: OAEP parameters are not supported in .NET FIPS mode.");
                        }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return RsaImpl().DecryptData(data, useOaep, label, hashAlgorithm, mgfHashAlgorithm);
        }
        /// <summary>
        /// Signs without PSS. The message hash name doubles as the MGF name, and a salt length of
        /// -1 is passed for the engine to interpret.
        /// </summary>
        public byte[] RsaSignHash(byte[] hash, String hashAlgorithm)
        {
            return RsaSignWithPadding(hash, hashAlgorithm, false, hashAlgorithm, -1);
        }
        /// <summary>
        /// FIPS checks run in this order: a key of at least 2048 bits by GetRsaKeySize, a hash name
        /// ValidateRsaHashName accepts, then CngRsa through EnsureWindowsRsa for PSS or any hash
        /// other than SHA1. The MGF name is not validated here. Example: a 2048-bit key with SHA256
        /// on Windows is moved to CngRsa and signed there, while off Windows it throws the
        /// SHA1-only error.
        /// </summary>
        public byte[] RsaSignWithPadding(byte[] hash, String hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength)
        {
            if ( IsFipsMode() ) {
                if ( GetRsaKeySize() < 2048 ) {
                    throw new CryptographicException("RSA error: Could not generate signature: FIPS mode requires that the RSA modulus size for signature generation must be 2048 bits or more, but the size is only " + GetRsaKeySize().ToString() + " bits.");
                }
                ValidateRsaHashName(hashAlgorithm);
                if ( usePss || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") ) {
                    if ( !EnsureWindowsRsa() ) {
                        if ( usePss ) {
                            throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode.");
                        }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return RsaImpl().SignHash(hash, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength);
        }
        /// <summary>
        /// Uses the same defaults as RsaSignHash, with verifyOption set to true for the engine.
        /// </summary>
        public bool RsaVerifyHash(byte[] hash, byte[] signature, String hashAlgorithm)
        {
            return RsaVerifyWithPadding(hash, signature, hashAlgorithm, false, hashAlgorithm, -1, true);
        }
        /// <summary>
        /// Applies the same FIPS gates as signing, except that no minimum key size is checked for
        /// verification.
        /// </summary>
        public bool RsaVerifyWithPadding(byte[] hash, byte[] signature, String hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool verifyOption)
        {
            if ( IsFipsMode() ) {
                ValidateRsaHashName(hashAlgorithm);
                if ( usePss || !hashAlgorithm.ToUpper(CultureInfo.InvariantCulture).Equals("SHA1") ) {
                    if ( !EnsureWindowsRsa() ) {
                        if ( usePss ) {
                            throw new CryptographicException("RSA error: RSA PSS is not supported in FIPS mode.");
                        }
                        throw new CryptographicException("RSA error: The RSA hash algorithm is not supported in .NET FIPS mode. Only SHA1 is supported.");
                    }
                }
            }
            return RsaImpl().VerifyHashSignature(hash, signature, hashAlgorithm, usePss, mgfHashAlgorithm, saltLength, verifyOption);
        }
        /// <summary>
        /// Strips leading zero bytes from the modulus, rounds the remaining byte count up to a
        /// multiple of 8 bytes and converts it to bits, so results are multiples of 64. Example: a
        /// 257-byte modulus with one leading zero gives 256 bytes, (256+7)/8*8 = 256, times 8 =
        /// 2048. A 255-byte modulus also rounds up to 2048, and an all-zero modulus keeps its full
        /// length.
        /// </summary>
        public static int GetRsaKeySizeBits(RSAParameters parameters)
        {
            int significantLength = parameters.Modulus.Length;
            for ( int i = 0; i < parameters.Modulus.Length; i++ ) {
                if ( parameters.Modulus[i] != 0 ) {
                    significantLength -= i;
                    break;
                }
            }
            return ((significantLength + 7) / 8 * 8) * 8;
        }
        /// <summary>
        /// Exports the current key on every call to size it; RsaSignWithPadding calls it a second
        /// time to build its error message.
        /// </summary>
        public int GetRsaKeySize()
        {
            return GetRsaKeySizeBits(RsaImpl().ExportRsaKey());
        }
        /// <summary>
        /// Returns true if the engine already is, or now becomes, CngRsa. On Windows the key is
        /// exported from the current engine and imported into a new CngRsa that replaces impl, so
        /// every later call on this instance uses it. Off Windows nothing changes, and false lets
        /// the caller raise its own error.
        /// </summary>
        private bool EnsureWindowsRsa()
        {
            if ( impl is CngRsa )
                return true;
            if ( ConfigurableProvider.IsWindows() ) {
                CngRsa _win = new CngRsa();
                _win.ImportRsaKey(RsaImpl().ExportRsaKey());
                impl = _win;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a throwaway engine, the FIPS one or the default, and returns the parameters it
        /// exports for the requested size.
        /// </summary>
        public static RSAParameters GenerateRsaKey(int bits)
        {
            if ( IsFipsMode() ) {
                RsaFipsEngine _fips = new RsaFipsEngine();
                return _fips.ExportRsaKeyAt(bits);
            }
            RsaAdapter _default = new RsaAdapter();
            return _default.ExportRsaKeyAt(bits);
        }
        /// <summary>
        /// Accepts a null or empty name. Otherwise the comparison ignores case and allows SHA1,
        /// SHA256, SHA384, SHA512 and RAW. Every call in this class sits inside an IsFipsMode
        /// branch, which the error text reflects.
        /// </summary>
        public static void ValidateRsaHashName(string hashAlgorithm)
        {
            if ( hashAlgorithm == null || hashAlgorithm.Length == 0 )
                return;
            hashAlgorithm = hashAlgorithm.ToUpper(CultureInfo.InvariantCulture);
            if ( hashAlgorithm.Equals("SHA1") || hashAlgorithm.Equals("SHA256") || hashAlgorithm.Equals("SHA384") || hashAlgorithm.Equals("SHA512") || hashAlgorithm.Equals("RAW") ) {
                return;
            }
            throw new CryptographicException("RSA error: The hash algorithm is not supported in FIPS mode: " + hashAlgorithm);
        }
        /// <summary>
        /// FIPS mode stores the key in CngDsaKey, otherwise in DsaAdapter.
        /// </summary>
        public void ImportDsaParameters(DSAParameters parameters)
        {
            algorithmId = DsaState;
            if ( IsFipsMode() ) {
                impl = new CngDsaKey();
            }
            else {
                impl = new DsaAdapter();
            }
            DsaImpl().ImportKey(parameters);
        }
        /// <summary>
        /// Forwards ProviderManaged (0) as the provider argument to the engine's SignData.
        /// </summary>
        public byte[] DsaSign(byte[] hash, String hashAlgorithm)
        {
            return DsaSignInternal(hash, hashAlgorithm, ProviderManaged);
        }
        /// <summary>
        /// In FIPS mode only 2048- or 3072-bit keys may sign, measured with GetDsaKeySize. The
        /// provider number is passed on to the engine and not used here.
        /// </summary>
        public byte[] DsaSignInternal(byte[] hash, String hashAlgorithm, int provider)
        {
            if ( IsFipsMode() ) {
                if ( GetDsaKeySize() != 2048 && GetDsaKeySize() != 3072 ) {
                    throw new CryptographicException("DSA error: Could not generate signature: FIPS mode requires that the DSA key size for signature generation must be 2048 or 3072 bits, but the size is " + GetDsaKeySize().ToString() + " bits.");
                }
            }
            return DsaImpl().SignData(hash, hashAlgorithm, provider);
        }
        /// <summary>
        /// FIPS verification also accepts 1024-bit keys, so a 1024-bit key can verify here but not
        /// sign.
        /// </summary>
        public bool DsaVerify(byte[] hash, byte[] signature, String hashAlgorithm)
        {
            if ( IsFipsMode() ) {
                if ( GetDsaKeySize() != 1024 && GetDsaKeySize() != 2048 && GetDsaKeySize() != 3072 ) {
                    throw new CryptographicException("DSA error: Could not verify signature: FIPS mode requires that the DSA key size for signature verification must be 1024, 2048 or 3072 bits, but the size is " + GetDsaKeySize().ToString() + " bits.");
                }
            }
            return DsaImpl().VerifyData(hash, signature, hashAlgorithm);
        }
        /// <summary>
        /// Rounds P's bit length plus 8 down to a multiple of 64. Example: a 128-byte P gives
        /// (1024+8)/64*64 = 1024. A 129-byte P with a leading zero gives (1032+8)/64*64 = 1024 as
        /// well, and a 256-byte P gives 2048.
        /// </summary>
        public int GetDsaKeySize()
        {
            return ((DsaImpl().ExportParameters().P.Length * 8) + 8) / 64 * 64;
        }
        public DSAParameters ExportDsaParameters()
        {
            return DsaImpl().ExportParameters();
        }
        /// <summary>
        /// Works like GenerateRsaKey: a throwaway CngDsaKey in FIPS mode, or a DsaAdapter
        /// otherwise, produces the parameters.
        /// </summary>
        public static DSAParameters GenerateDsaKey(int bits)
        {
            if ( IsFipsMode() ) {
                CngDsaKey _fips = new CngDsaKey();
                return _fips.ExportParametersFor(bits);
            }
            DsaAdapter _default = new DsaAdapter();
            return _default.ExportParametersFor(bits);
        }
        public void CreateEdDsaFromHandle(IntPtr handle)
        {
            CreateEdDsaFromHandleNamed(handle, "");
        }
        /// <summary>
        /// Always uses CngECDsa, regardless of FIPS mode or curve.
        /// </summary>
        public void CreateEdDsaFromHandleNamed(IntPtr handle, String name)
        {
            impl = new CngECDsa();
            algorithmId = EdDsaState;
            ((CngECDsa)impl).ImportKeyHandle(handle, name);
        }
        public void SetEdDsaKey(EcPointUtil key)
        {
            SetEdDsaKeyWithMode(key, ProviderManaged);
        }
        /// <summary>
        /// FIPS mode or provider ModeOne (1) uses CngECDsa and refuses curve ids 3 and 4 with the
        /// EdDSA message; otherwise AsymmetricCipherAdapter takes any curve id. algorithmId is set
        /// to EdDsaState before those checks, so a refusal still leaves it set.
        /// </summary>
        public void SetEdDsaKeyWithMode(EcPointUtil key, int provider)
        {
            algorithmId = EdDsaState;
            if ( IsFipsMode() ) {
                if ( key.CurveId ==  3 || key.CurveId ==  4 ) {
                    throw new CryptographicException("EdDSA is unsupported in FIPS mode.");
                }
                impl = new CngECDsa();
            }
            else {
                if ( provider ==  ModeOne ) {
                    if ( key.CurveId ==  3 || key.CurveId ==  4 ) {
                        throw new CryptographicException("EdDSA is unsupported in CNG.");
                    }
                    impl = new CngECDsa();
                }
                else {
                    impl = new AsymmetricCipherAdapter();
                }
            }
            EcImpl().Initialize(key);
        }
        /// <summary>
        /// Returns the engine's state object; SetEdDsaCurveId writes to the object this returns.
        /// </summary>
        public EcPointUtil GetEdDsaKey() {
            return EcImpl().GetState();
        }
        /// <summary>
        /// Assigns the curve id on the object GetState returns and yields the assigned value.
        /// Whether the engine sees the change depends on GetState handing back its own object.
        /// </summary>
        public int SetEdDsaCurveId(int curveId) {
            return EcImpl().GetState().CurveId = curveId;
        }
        public byte[] EdDsaSign(byte[] data)
        {
            return EdDsaSignWithContext(data, ProviderManaged);
        }
        /// <summary>
        /// SetMode runs before every signature made through this path; EdDsaSign passes
        /// ProviderManaged (0) as the mode.
        /// </summary>
        public byte[] EdDsaSignWithContext(byte[] data, int mode)
        {
            EcImpl().SetMode(mode);
            return EcImpl().SignHash(data);
        }
        /// <summary>
        /// No mode is set here, unlike the signing path.
        /// </summary>
        public bool EdDsaVerify(byte[] data, byte[] signature)
        {
            return EcImpl().VerifyHash(data, signature);
        }
        /// <summary>
        /// Signs data that is not pre-hashed, with an empty context array rather than null.
        /// </summary>
        public byte[] SignEdDsaDefault(byte[] data)
        {
            return SignEdDsaWithContext(data, false, new byte[0]);
        }
        public byte[] SignEdDsaWithContext(byte[] data, bool preHashed, byte[] context)
        {
            return EcImpl().SignEddsa(data, preHashed, context);
        }
        public bool VerifyEdDsaDefault(byte[] data, byte[] signature)
        {
            return VerifyEdDsaWithContext(data, signature, false, new byte[0]);
        }
        /// <summary>
        /// Forwards all four arguments unchanged to the engine's VerifySignature.
        /// </summary>
        public bool VerifyEdDsaWithContext(byte[] data, byte[] signature, bool preHashed, byte[] context)
        {
            return EcImpl().VerifySignature(data, signature, preHashed, context);
        }
        /// <summary>
        /// Forwards the key, the length and the three buffers unchanged to the engine's DeriveKey;
        /// nothing is checked here.
        /// </summary>
        public byte[] EdDsaSignPreHashed(EcPointUtil publicKey, int length, byte[] data1, byte[] data2, byte[] data3)
        {
            return EcImpl().DeriveKey(publicKey, length, data1, data2, data3);
        }
        /// <summary>
        /// Replaces a null or empty hash name with SHA256 before the call goes to the engine's
        /// WrapKey.
        /// </summary>
        public byte[] EdDsaSignWithDomain(EcPointUtil publicKey, String hashAlgorithm, byte[] data1, byte[] data2, byte[] data3, byte[] data4, byte[] data5)
        {
            if ( hashAlgorithm == null || hashAlgorithm.Length == 0 ) {
                hashAlgorithm = "SHA256";
            }
           return EcImpl().WrapKey(publicKey, hashAlgorithm, data1, data2, data3, data4, data5);
        }
        /// <summary>
        /// Creates a key with the managed provider (0).
        /// </summary>
        public static EcPointUtil CreateEdDsaKey(int curveId)
        {
            return CreateEdDsaKeyWithMode(curveId, ProviderManaged);
        }
        /// <summary>
        /// Uses the same engine choice as SetEdDsaKeyWithMode, on a throwaway engine: FIPS mode or
        /// ModeOne refuse curve ids 3 and 4, and the returned state comes from GetStateAt.
        /// </summary>
        public static EcPointUtil CreateEdDsaKeyWithMode(int curveId, int provider)
        {
            if ( IsFipsMode() ) {
                if ( curveId ==  3 || curveId ==  4 ) {
                    throw new CryptographicException("EdDSA is unsupported in FIPS mode.");
                }
                CngECDsa _cng = new CngECDsa();
                return _cng.GetStateAt(curveId);
            }
            if ( provider ==  ModeOne ) {
                if ( curveId ==  3 || curveId ==  4 ) {
                    throw new CryptographicException("EdDSA is unsupported in CNG.");
                }
                CngECDsa _cng = new CngECDsa();
                return _cng.GetStateAt(curveId);
            }
            else {
                AsymmetricCipherAdapter _ec = new AsymmetricCipherAdapter();
                return _ec.GetStateAt(curveId);
            }
        }
        /// <summary>
        /// Validates the lowered name against provider, mode, padding and options, stores the id,
        /// then picks the engine. In FIPS mode every provider maps to SymmetricCipherFactory.
        /// Otherwise 2 gives SystemCipherTransform, 0 CipherNameTransform and 1
        /// CngSymmetricProvider, and anything else throws. The encrypt flag set here fixes the
        /// direction of every later Transform call.
        /// </summary>
        public void InitializeSymmetric(String algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int provider, String options)
        {
            string lowered = algorithm.ToLower(CultureInfo.InvariantCulture);
            ValidateSymmetricAlgorithm(lowered, provider, mode, padding, options);
            algorithmId = GetSymmetricId(lowered);
            if ( IsFipsMode() ) {
                impl = new SymmetricCipherFactory();
            }
            else if ( provider ==  ProviderCsp ) {
                impl = new SystemCipherTransform();
            }
            else if ( provider ==  ProviderManaged ) {
                impl = new CipherNameTransform();
            }
            else if ( provider ==  ProviderNative ) {
                impl = new CngSymmetricProvider();
            }
            else {
                throw new CryptographicException("Unsupported provider.");
            }
            CipherImpl().InitializeTransform(lowered, key, iv, encrypt, mode, padding, options);
        }
        /// <summary>
        /// Encrypt, decrypt and both Final variants all call the same Transform. Direction comes
        /// from InitializeSymmetric, and isLast marks the final block for the engine.
        /// </summary>
        public byte[] SymmetricEncrypt(byte[] data, int offset, int count, bool isLast)
        {
            return CipherImpl().Transform(data, offset, count, isLast);
        }
        public byte[] SymmetricDecrypt(byte[] data, int offset, int count, bool isLast)
        {
            return CipherImpl().Transform(data, offset, count, isLast);
        }
        /// <summary>
        /// In FIPS mode with AES-GCM the IV must be 12 bytes, the value of RijndaelCipher, which is
        /// the 96 bits the message names. Other engines and algorithms accept any length at this
        /// point.
        /// </summary>
        public void SetSymmetricIv(byte[] iv, int count, byte[] additional)
        {
            if ( CipherImpl() is SymmetricCipherFactory && algorithmId ==  AesGcmCipher && iv.Length != RijndaelCipher ) {
                throw new CryptographicException("Invalid IV size: Windows CNG requires that the IV size for AES-GCM must be 96 bits.");
            }
            CipherImpl().SetIv(iv, count, additional);
        }
        /// <summary>
        /// Identical to SymmetricEncrypt. The Final name does not force isLast, so callers must
        /// pass true themselves.
        /// </summary>
        public byte[] SymmetricEncryptFinal(byte[] data, int offset, int count, bool isLast)
        {
            return CipherImpl().Transform(data, offset, count, isLast);
        }
        public byte[] SymmetricDecryptFinal(byte[] data, int offset, int count, bool isLast)
        {
            return CipherImpl().Transform(data, offset, count, isLast);
        }
        /// <summary>
        /// FIPS mode allows only the AesCipher, TripleDesCipher and AesGcmCipher ids, so aes-ccm
        /// and aes-ocb pass as AES, and it refuses CTS and every OFB mode. The CSP provider allows
        /// a fixed list, and the managed and native providers accept every known id.
        /// </summary>
        private void ValidateSymmetricAlgorithm(String algorithm, int provider, CipherMode mode, PaddingMode padding, String options)
        {
            int id = GetSymmetricId(algorithm);
            if ( id == Unknown ) {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
            }
            if ( IsFipsMode() ) {
                switch ( id ) {
                    case AesCipher:
                    case TripleDesCipher:
                    case AesGcmCipher:
                        if ( mode ==  CipherMode.CTS ) {
                            throw new CryptographicException("CipherMode CTS is not supported in FIPS compliance mode.");
                        }
                        // This check only picks a more specific message, because the next check
                        // refuses OFB anyway. options must be non-null whenever mode is OFB.
                        if ( mode ==  CipherMode.OFB && options.Contains("FeedbackSize=8") ) {
                            throw new CryptographicException("CipherMode 8OFB is not supported in FIPS compliance mode.");
                        }
                        if ( mode ==  CipherMode.OFB ) {
                            throw new CryptographicException("CipherMode OFB is not supported in .NET FIPS compliance mode.");
                        }
                        break;
                    default:
                        throw new CryptographicException("Symmetric algorithm \"" + algorithm + "\" is not supported in FIPS compliance mode." );
                }
            }
            else if ( provider ==  ProviderCsp ) {
                if ( id != AesCipher && id != DesCipher && id != TripleDesCipher && id != Cast5Cipher && id != BlowfishCipher && id != Rc4Cipher && id != AesGcmCipher && id != ChaCha20Poly1305Cipher && id != Rc2Cipher) {
                    throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
                }
            }
        }
        /// <summary>
        /// Returns {private, public}. Outside FIPS the private value is bits/8 random bytes, so
        /// bits is cut to whole bytes (1020 gives 127), and the public value is generator raised to
        /// it mod prime. ModeZero and ModeOne serve as indices 0 and 1, and ModeOne as the
        /// BigNumber constructor's first argument.
        /// </summary>
        public static BigNumber[] GenerateDhKeyPair(BigNumber generator, BigNumber prime, int bits)
        {
            if ( IsFipsMode() ) {
                return Sftp.DiffieHellmanHelper.GenerateDhKeyPair(generator, prime, bits);
            }
            BigNumber[] _default = new BigNumber[2];
            _default[ModeZero] = new BigNumber(ModeOne, GenerateRandomBytesStatic(bits / 8));
            _default[ModeOne] = generator.ModPow(_default[ModeZero], prime);
            return _default;
        }
        /// <summary>
        /// Outside FIPS the secret is peerPublic raised to privateKey mod prime, and other is
        /// ignored. FIPS mode delegates to DiffieHellmanHelper and wraps its bytes in a BigNumber.
        /// </summary>
        public static BigNumber ComputeDhSharedSecret(BigNumber peerPublic, BigNumber privateKey, BigNumber prime, BigNumber other)
        {
            if ( IsFipsMode() ) {
                return new BigNumber(ModeOne, Sftp.DiffieHellmanHelper.DeriveAgreementSecret(peerPublic, privateKey, prime, other));
            }
            return peerPublic.ModPow(privateKey, prime);
        }
        /// <summary>
        /// Allocates count bytes and fills them; with no generator set the array is returned just
        /// as allocated.
        /// </summary>
        public byte[] GenerateRandomBytes(int count)
        {
            byte[] result = new byte[count];
            FillRandomBytes(result, 0, count);
            return result;
        }
        /// <summary>
        /// count is clamped to the space left after offset. When no generator is set, the buffer is
        /// left unchanged and no error is raised. Bytes are drawn with GetBytes, so every value,
        /// zero included, can come out.
        /// </summary>
        public void FillRandomBytes(byte[] buffer, int offset, int count)
        {
            // A count larger than the space after offset is cut to fit: buffer length 10, offset 4
            // and count 8 give 6.
            count = Math.Min(count, buffer.Length - offset);
            byte[] bytes = new byte[count];
            // RandomImpl casts impl, so if the instance currently holds a hash, cipher or key
            // engine this throws InvalidCastException instead of skipping.
            if ( RandomImpl() != null ) {
                RandomImpl().GetBytes(bytes);
                Array.Copy(bytes, 0, buffer, offset, count);
            }
        }
        /// <summary>
        /// ConfigurableProvider.RngAlgorithm equal to 2 selects the hash_drbg name; any other value
        /// selects rng.
        /// </summary>
        public void SetDefaultRandomGenerator()
        {
            SetRandomGenerator(ConfigurableProvider.RngAlgorithm ==  ProviderCsp ? HashDrbgAlgorithmName : RngAlgorithmName);
        }
        /// <summary>
        /// The id is set first. FIPS mode ignores the name and uses RNGCryptoServiceProvider.
        /// Otherwise hash_drbg and rng pick their generators, and any other name leaves impl as it
        /// was. An existing generator of the wanted type is kept rather than rebuilt.
        /// </summary>
        public void SetRandomGenerator(String algorithm)
        {
            algorithmId = RandomGeneratorState;
            // we lazily construct when needed as not everyone uses a RNG
            String cipher = algorithm.ToLower(CultureInfo.InvariantCulture);
            if ( IsFipsMode() ) {
                if ( impl == null || !(impl is RNGCryptoServiceProvider) ) {
                    impl = new RNGCryptoServiceProvider();
                }
            }
            else {
                if ( cipher.Equals(HashDrbgAlgorithmName) ) {
                    if ( impl == null || !(impl is HashDrbg) ) {
                        // If building HashDrbg throws a CryptographicException, the system
                        // generator is used instead, so the hash_drbg name does not guarantee a
                        // HashDrbg.
                        try {
                            impl = new HashDrbg();
                        } catch (CryptographicException) {
                            impl = new RNGCryptoServiceProvider();
                        }
                    }
                }
                else if ( cipher.Equals(RngAlgorithmName) ) {
                    if ( impl == null || !(impl is RNGCryptoServiceProvider) ) {
                        impl = new RNGCryptoServiceProvider();
                    }
                }
            }
        }
        /// <summary>
        /// Each call builds a new instance with the default generator.
        /// </summary>
        public static byte[] GenerateRandomBytesStatic(int count)
        {
            byte[] result = new byte[count];
            FillRandomBytesStatic(result, 0, count);
            return result;
        }
        public static void FillRandomBytesStatic(byte[] buffer, int offset, int count)
        {
            // Creates a new CryptoProvider2 and a new generator object on every call.
            CryptoProvider2 ctx = new CryptoProvider2();
            ctx.SetDefaultRandomGenerator();
            ctx.FillRandomBytes(buffer, offset, count);
        }
        /// <summary>
        /// FIPS mode needs a salt of at least 16 bytes and Windows, and passes iterations first to
        /// FipsPbkdf2. Otherwise the managed deriver receives keyLength in bits, so a keyLength of
        /// 32 becomes 256.
        /// </summary>
        public static byte[] DeriveKeyPbkdf2(String hashAlgorithm, byte[] password, byte[] salt, int iterations, int keyLength)
        {
            if ( IsFipsMode() ) {
                if ( salt.Length < 16 ) {
                    throw new CryptographicException("Salt too short. FIPS mode requires that salt must be at least 16 bytes (128 bits), but the salt is only " + salt.Length.ToString() + " bytes.");
                }
                if ( ConfigurableProvider.IsWindows() ) {
                    return FipsPbkdf2.DeriveKeyPbkdf2(iterations, hashAlgorithm, password, salt, keyLength);
                }
                else {
                    throw new CryptographicException("FIPS compliant PBKDF2 is supported for Windows only.");
                }
            }
            Pbkdf2KeyDeriver gen = new Pbkdf2KeyDeriver();
            gen.SetAlgorithmName(hashAlgorithm);
            gen.SetDerivedKeyLength(keyLength * 8);
            gen.SetPassword(password);
            gen.SetIterationCount(iterations);
            gen.SetSalt(salt);
            return gen.ComputeKey();
        }
        public byte[] FinishExtendable()
        {
            return XofImpl().Finish();
        }
        /// <summary>
        /// Starts extendable output with a fixed size argument of 128 and the given data.
        /// </summary>
        public void AbsorbExtendable(byte[] data)
        {
            InitializeExtendable(data, 128);
        }
        /// <summary>
        /// Reuses the extendable-output engine when this instance already holds one; any other
        /// state is replaced by a new engine. Initialize then runs with the data and size each
        /// time.
        /// </summary>
        public void InitializeExtendable(byte[] data, int bits)
        {
            if ( algorithmId !=  StreamingHashState ) {
                impl = new ExtendableOutputEngine();
            }
            algorithmId = StreamingHashState;
            XofImpl().Initialize(data, bits);
        }
        /// <summary>
        /// Must follow InitializeExtendable. Before that, impl may be null or another engine, and
        /// the cast or the call fails.
        /// </summary>
        public void AbsorbData(byte[] data)
        {
            XofImpl().Absorb(data);
        }
        public void AbsorbDataRange(byte[] data, int offset, int count)
        {
            XofImpl().Absorb(data, offset, count);
        }
        /// <summary>
        /// Calls the engine's AbsorbFinal rather than Absorb.
        /// </summary>
        public void AbsorbBuffer(byte[] data)
        {
            XofImpl().AbsorbFinal(data);
        }
        /// <summary>
        /// Uses exact, case-sensitive matches, and the instance callers lowercase the name first.
        /// Most digests accept a hyphenated and a plain spelling, and RIPEMD-160 also answers to
        /// md160. Keccak, SHAKE, MD2, MD4, md5sha1 and BLAKE2b have one spelling each.
        /// </summary>
        private static int GetHashId(String name)
        {
            if ( name.Equals("sha1") || name.Equals("sha-1") ) {
                return Sha1HashId;
            }
            if ( name.Equals("md5") ) {
                return Md5Hash;
            }
            if ( name.Equals("sha256") || name.Equals("sha-256") ) {
                return Sha256Hash;
            }
            if ( name.Equals("sha224") || name.Equals("sha-224") ) {
                return Sha224Hash;
            }
            if ( name.Equals("sha512") || name.Equals("sha-512") ) {
                return Sha512Hash;
            }
            if ( name.Equals("sha512/224") || name.Equals("sha-512/224") ) {
                return Sha512_224Hash;
            }
            if ( name.Equals("sha512/256") || name.Equals("sha-512/256") ) {
                return Sha512_256Hash;
            }
            if ( name.Equals("sha384") || name.Equals("sha-384") ) {
                return Sha384Hash;
            }
            if ( name.Equals("sha3_224") || name.Equals("sha3-224") ) {
                return Sha3_224Hash;
            }
            if ( name.Equals("sha3_256") || name.Equals("sha3-256") ) {
                return Sha3_256Hash;
            }
            if ( name.Equals("sha3_384") || name.Equals("sha3-384") ) {
                return Sha3_384Hash;
            }
            if ( name.Equals("sha3_512") || name.Equals("sha3-512") ) {
                return Sha3_512Hash;
            }
            if ( name.Equals("keccak224") ) {
                return Keccak224Hash;
            }
            if ( name.Equals("keccak256") ) {
                return Keccak256Hash;
            }
            if ( name.Equals("keccak384") ) {
                return Keccak384Hash;
            }
            if ( name.Equals("keccak512") ) {
                return Keccak512Hash;
            }
            if ( name.Equals("shake128") ) {
                return Shake128Hash;
            }
            if ( name.Equals("shake256") ) {
                return Shake256Hash;
            }
            if ( name.Equals("md4") ) {
                return Md4Hash;
            }
            if ( name.Equals("md2") ) {
                return Md2Hash;
            }
            if ( name.Equals("md5sha1") ) {
                return Md5Sha1Hash;
            }
            if ( name.Equals("blake2b") ) {
                return Blake2bHash;
            }
            if ( name.Equals("ripemd160") || name.Equals("ripemd-160") || name.Equals("md160") ) {
                return Ripemd160Hash;
            }
            return Unknown;
        }
        /// <summary>
        /// Lowercases and removes every hyphen before matching, so hmac-sha-256 matches hmacsha256.
        /// </summary>
        private static int GetKeyedHashId(String algorithm)
        {
            String normalized = algorithm.ToLower(CultureInfo.InvariantCulture);
            normalized = normalized.Replace("-", "");
            if ( normalized.Equals("hmacsha1") ) {
                return HmacSha1Id;
            }
            if ( normalized.Equals("hmacmd5") ) {
                return HmacMd5Id;
            }
            if ( normalized.Equals("hmacsha256") ) {
                return HmacSha256Id;
            }
            if ( normalized.Equals("hmacsha224") ) {
                return HmacSha224Id;
            }
            if ( normalized.Equals("hmacsha384") ) {
                return HmacSha384Id;
            }
            if ( normalized.Equals("hmacsha512") ) {
                return HmacSha512Id;
            }
            if ( normalized.Equals("hmacripemd160") ) {
                return HmacRipemd160Id;
            }
            return Unknown;
        }
        /// <summary>
        /// aes-ccm and aes-ocb share AesCipher's id, so the size checks and FIPS rules treat them
        /// as plain AES.
        /// </summary>
        private static int GetSymmetricId(String algorithm)
        {
            String name = algorithm.ToLower(CultureInfo.InvariantCulture);
            if ( name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb") ) {
                return AesCipher;
            }
            if ( name.Equals("3des") || name.Equals("tripledes") ) {
                return TripleDesCipher;
            }
            if ( name.Equals("des") ) {
                return DesCipher;
            }
            if ( name.Equals("rc2") ) {
                return Rc2Cipher;
            }
            if ( name.Equals("cast5") || name.Equals("cast128") ) {
                return Cast5Cipher;
            }
            if ( name.Equals("blowfish") ) {
                return BlowfishCipher;
            }
            if ( name.Equals("twofish") ) {
                return TwofishCipher;
            }
            if ( name.Equals("idea") ) {
                return IdeaCipher;
            }
            if ( name.Equals(Rc4AlgorithmName) || name.Equals("arcfour") ) {
                return Rc4Cipher;
            }
            if ( name.Equals("tea") ) {
                return TeaCipher;
            }
            if ( name.Equals("xtea") || name.Equals("blocktea") ) {
                return XteaCipher;
            }
            if ( name.Equals("xxtea") || name.Equals("correctedblocktea") ) {
                return XxteaCipher;
            }
            if ( name.Equals("rijndael") ) {
                return RijndaelCipher;
            }
            if ( name.Equals("chacha20") ) {
                return ChaCha20Cipher;
            }
            if ( name.Equals("salsa20") ) {
                return Salsa20Cipher;
            }
            if ( name.Equals("aes-gcm") ) {
                return AesGcmCipher;
            }
            if ( name.Equals("chacha20-poly1305") ) {
                return ChaCha20Poly1305Cipher;
            }
            return Unknown;
        }
        /// <summary>
        /// Inverse of GetSymmetricId, returning the first spelling of each name. An unknown id
        /// gives an empty string, and id 0 always gives aes.
        /// </summary>
        private static String GetSymmetricName(int id)
        {
            if ( id ==  AesCipher ) {
                return "aes";
            }
            if ( id ==  TripleDesCipher ) {
                return "3des";
            }
            if ( id ==  DesCipher ) {
                return "des";
            }
            if ( id ==  Rc2Cipher ) {
                return "rc2";
            }
            if ( id ==  Cast5Cipher ) {
                return "cast5";
            }
            if ( id ==  BlowfishCipher ) {
                return "blowfish";
            }
            if ( id ==  TwofishCipher ) {
                return "twofish";
            }
            if ( id ==  IdeaCipher ) {
                return "idea";
            }
            if ( id ==  Rc4Cipher ) {
                return Rc4AlgorithmName;
            }
            if ( id ==  TeaCipher ) {
                return "tea";
            }
            if ( id ==  XteaCipher ) {
                return "xtea";
            }
            if ( id ==  XxteaCipher ) {
                return "xxtea";
            }
            if ( id ==  RijndaelCipher ) {
                return "rijndael";
            }
            if ( id ==  ChaCha20Cipher ) {
                return "chacha20";
            }
            if ( id ==  Salsa20Cipher ) {
                return "salsa20";
            }
            if ( id ==  AesGcmCipher ) {
                return "aes-gcm";
            }
            if ( id ==  ChaCha20Poly1305Cipher ) {
                return "chacha20-poly1305";
            }
            return "";
        }
        /// <summary>
        /// Gives the default key size in bits for each name, for example 256 for AES and 128 for
        /// 3DES; unknown names give -1. Each default passes IsValidKeySize, except that RC2's 64
        /// passes only when AllowWeakKeyLengths is set.
        /// </summary>
        public static int GetSymmetricKeySizeByName(String algorithm)
        {
            String name = algorithm.ToLower(CultureInfo.InvariantCulture);
            if ( name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb") ) {
                return 256;
            }
            if ( name.Equals("3des") || name.Equals("tripledes") ) {
                return 128;
            }
            if ( name.Equals("des") ) {
                return 64;
            }
            if ( name.Equals("rc2") ) {
                return 64;
            }
            if ( name.Equals("cast5") || name.Equals("cast128") ) {
                return 128;
            }
            if ( name.Equals("blowfish") ) {
                return 128;
            }
            if ( name.Equals("twofish") ) {
                return 256;
            }
            if ( name.Equals("idea") ) {
                return 128;
            }
            if ( name.Equals(Rc4AlgorithmName) || name.Equals("arcfour") ) {
                return 128;
            }
            if ( name.Equals("tea") ) {
                return 128;
            }
            if ( name.Equals("xtea") || name.Equals("blocktea") ) {
                return 128;
            }
            if ( name.Equals("xxtea") || name.Equals("correctedblocktea") ) {
                return 128;
            }
            if ( name.Equals("rijndael") ) {
                return 256;
            }
            if ( name.Equals("chacha20") ) {
                return 256;
            }
            if ( name.Equals("salsa20") ) {
                return 256;
            }
            if ( name.Equals("aes-gcm") ) {
                return 256;
            }
            if ( name.Equals("chacha20-poly1305") ) {
                return 256;
            }
            return Unknown;
        }
        /// <summary>
        /// Gives block size in bits. Stream ciphers report fixed values here: 64 for RC4 and 512
        /// for ChaCha20 and Salsa20.
        /// </summary>
        public static int GetSymmetricBlockSizeByName(String algorithm)
        {
            String name = algorithm.ToLower(CultureInfo.InvariantCulture);
            if ( name.Equals("aes") || name.Equals("aes-ccm") || name.Equals("aes-ocb") ) {
                return 128;
            }
            if ( name.Equals("3des") || name.Equals("tripledes") ) {
                return 64;
            }
            if ( name.Equals("des") ) {
                return 64;
            }
            if ( name.Equals("rc2") ) {
                return 64;
            }
            if ( name.Equals("cast5") || name.Equals("cast128") ) {
                return 64;
            }
            if ( name.Equals("blowfish") ) {
                return 64;
            }
            if ( name.Equals("twofish") ) {
                return 128;
            }
            if ( name.Equals("idea") ) {
                return 64;
            }
            if ( name.Equals(Rc4AlgorithmName) || name.Equals("arcfour") ) {
                return 64;
            }
            if ( name.Equals("tea") ) {
                return 64;
            }
            if ( name.Equals("xtea") || name.Equals("blocktea") ) {
                return 64;
            }
            if ( name.Equals("xxtea") || name.Equals("correctedblocktea") ) {
                return 64;
            }
            if ( name.Equals("rijndael") ) {
                return 128;
            }
            if ( name.Equals("chacha20") ) {
                return 512;
            }
            if ( name.Equals("salsa20") ) {
                return 512;
            }
            if ( name.Equals("aes-gcm") ) {
                return 128;
            }
            if ( name.Equals("chacha20-poly1305") ) {
                return 128;
            }
            return Unknown;
        }
        /// <summary>
        /// GetSymmetricId lowercases, so names are matched regardless of case.
        /// </summary>
        public static bool IsValidBlockSize(String algorithm, int size)
        {
            return IsValidBlockSizeById(GetSymmetricId(algorithm), size);
        }
        /// <summary>
        /// Each id sets an inclusive range and a step. Step 0 means any size in the range, which is
        /// a single value when min equals max. An unknown id keeps 0, 0, 0, so only size 0 passes.
        /// Example: Rijndael allows 128, 192 and 256, and 160 fails the step test.
        /// </summary>
        public static bool IsValidBlockSizeById(int id, int size)
        {
            int min = 0;
            int max = 0;
            int step = 0;
            if ( id == AesCipher || id == AesGcmCipher ) {
                min = 128;
                max = 128;
                step = 0;
            }
            else if ( id == DesCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == IdeaCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == Rc2Cipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == Rc4Cipher ) {
                min = 8;
                max = 2048;
                step = 8;
            }
            else if ( id == TripleDesCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == BlowfishCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == TwofishCipher ) {
                min = 128;
                max = 128;
                step = 0;
            }
            else if ( id == Cast5Cipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == TeaCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == XteaCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == XxteaCipher ) {
                // XXTEA has no upper limit: any multiple of 32 from 64 up passes.
                min = 64;
                max = int.MaxValue;
                step = 32;
            }
            else if ( id == RijndaelCipher ) {
                min = 128;
                max = 256;
                step = 64;
            }
            else if ( id == ChaCha20Cipher ) {
                min = 512;
                max = 512;
                step = 0;
            }
            else if ( id == ChaCha20Poly1305Cipher ) {
                min = 512;
                max = 512;
                step = 0;
            }
            else if ( id == Salsa20Cipher ) {
                min = 512;
                max = 512;
                step = 0;
            }
            if ( size < min || size > max || (step != 0 && size % step != 0) ) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Names are matched regardless of case, as in IsValidBlockSize.
        /// </summary>
        public static bool IsValidKeySize(String algorithm, int size)
        {
            return IsValidKeySizeById(GetSymmetricId(algorithm), size);
        }
        /// <summary>
        /// Applies the same range-and-step test to key sizes. Example: AES allows 128, 192 or 256,
        /// while AES-GCM accepts any multiple of 8 from 128 to 256, such as 136.
        /// </summary>
        public static bool IsValidKeySizeById(int id, int size)
        {
            int min = 0;
            int max = 0;
            int step = 0;
            if ( id == AesCipher || id == RijndaelCipher ) {
                min = 128;
                max = 256;
                step = 64;
            }
            else if ( id == AesGcmCipher ) {
                min = 128;
                max = 256;
                step = 8;
            }
            else if ( id == DesCipher ) {
                min = 64;
                max = 64;
                step = 0;
            }
            else if ( id == IdeaCipher ) {
                min = 128;
                max = 128;
                step = 0;
            }
            else if ( id == Rc2Cipher ) {
                // RC2, RC4, Blowfish and CAST5 raise their minimum to 112 bits unless
                // ConfigurableProvider.AllowWeakKeyLengths is set.
                min = ConfigurableProvider.AllowWeakKeyLengths ? 8 : 112;
                max = 128;
                step = 8;
            }
            else if ( id == Rc4Cipher ) {
                min = ConfigurableProvider.AllowWeakKeyLengths ? 8 : 112;
                max = 2048;
                step = 8;
            }
            else if ( id == TripleDesCipher ) {
                min = 128;
                max = 192;
                step = 64;
            }
            else if ( id == BlowfishCipher ) {
                min = ConfigurableProvider.AllowWeakKeyLengths ? 32 : 112;
                max = 448;
                // A step of 1 lets any whole bit count from the minimum up to 448 through.
                step = 1;
            }
            else if ( id == TwofishCipher ) {
                min = 128;
                max = 256;
                step = 8;
            }
            else if ( id == Cast5Cipher ) {
                min = ConfigurableProvider.AllowWeakKeyLengths ? 40 : 112;
                max = 128;
                step = 8;
            }
            else if ( id == TeaCipher || id == XteaCipher || id == XxteaCipher ) {
                min = 128;
                max = 128;
                step = 0;
            }
            else if ( id == ChaCha20Cipher || id == ChaCha20Poly1305Cipher ) {
                min = 256;
                max = 256;
                step = 0;
            }
            else if ( id == Salsa20Cipher ) {
                // Salsa20 takes exactly 128 or 256.
                min = 128;
                max = 256;
                step = 128;
            }
            if ( size < min || size > max || (step != 0 && size % step != 0) ) {
                return false;
            }
            return true;
        }
    }
}
