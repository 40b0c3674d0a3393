/*
 * Wraps Windows CNG key storage and primitive calls for DSA, ECDSA, RSA, hashing, HMAC and PBKDF2
 * behind the program's signer, cipher and stream interfaces. Each key class holds a native key
 * handle and a managed copy of its parameters. Parameter exports create a key on first use when no
 * handle exists, then run a two-call export (a size query, then a fill) and parse the native blob
 * field by field into the managed structure. Sign, encrypt and decrypt calls also size their
 * output with a null buffer before the real call. The key classes turn nonzero native status codes
 * into CngException through their own CheckStatus, while the hash classes build the message from
 * the numeric status.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
 partial class CngDsaKey : IDsaSigner
  {
   /// <summary>
   /// Managed copy of the key parameters, overwritten by every ExportParametersCore call.
   /// </summary>
   private DSAParameters _parameters;
 public void ImportKey(DSAParameters parameters)
  {
   ImportKeyBlob(parameters);
  }
 /// <summary>
 /// Returns the cached structure without reading the native key, so it reflects only what was last
 /// stored in _parameters.
 /// </summary>
 public DSAParameters ExportParameters()
  {
   return _parameters;
  } 
 /// <summary>
 /// Always exports with the private part included.
 /// </summary>
 public DSAParameters ExportParametersFor(int keySize)
  {
      return ExportParametersCore(keySize, true);
  } 
public DSAParameters ExportParametersCore(int keySize, bool includePrivate)
      {
            //DSA params
            if (_keyHandle == IntPtr.Zero) { GenerateKey(keySize); }
            // Writes into the cached _parameters, so the returned value and later ExportParameters
            // calls agree.
            ReadKeyBlob(includePrivate, ref _parameters);
            return _parameters;
  } 
 private void ReadKeyBlob(bool includePrivate, ref DSAParameters parameters)
  {
   uint status = 0;
      int blobSize = 0;
      string  blobType = includePrivate ? BCryptNative.DsaPrivateBlob : BCryptNative.DsaPublicBlob;
// The first export passes a null buffer only to learn the blob size in blobSize; the second call
// fills a buffer of exactly that size.
status = NCryptApi.NCryptExportKey(_keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out blobSize, 0);
// CheckStatus throws for every nonzero status, so execution continues past this point only on
// success.
if (status != 0) { CheckStatus(status); }
byte[] blob = new byte[blobSize];
status = NCryptApi.NCryptExportKey(_keyHandle, IntPtr.Zero, blobType, IntPtr.Zero,  blob, blob.Length, out blobSize, 0);
if (status != 0) { CheckStatus(status); }
// Starts from a fresh structure, so fields that the detected layout does not fill stay null.
parameters = new DSAParameters();
            string keyType = "";
            int offset = 0;
      bool isVersion2 = false;
     // The first four bytes select one of four layouts (version 1 or 2, public or private); any
     // other magic throws before any field is read.
     if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.DsaPublicMagic, offset, 4))
              keyType = BCryptNative.DsaPublicBlob;
          else if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.DsaPrivateMagic, offset, 4))
              keyType = BCryptNative.DsaPrivateBlob;
          else if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.DsaPublicMagicV2, offset, 4))
          {
                isVersion2 = true;
                keyType = BCryptNative.DsaPublicBlob;
          }
          else if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.DsaPrivateMagicV2, offset, 4))
          {
                isVersion2 = true;
                keyType = BCryptNative.DsaPrivateBlob;
          }
          else
              throw new CngException("Specified DSA keys are invalid.");

            offset += 4;
            if (!isVersion2) 
            {
                // Version 1 layout: a little-endian key length, a big-endian counter, a 20-byte
                // seed and a 20-byte Q, then P, G and Y of keyLength bytes each, and a 20-byte X
                // in private blobs only. For keyLength 128 the reads land at 4, 8, 12 (seed), 32
                // (Q), 52 (P), 180 (G), 308 (Y) and 436 (X, ending at 456).
                int keyLength = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
                offset += 4;

                // The counter is stored big-endian, unlike the little-endian length fields, so it
                // is read with ReadBigEndian.
                parameters.Counter = (int)ByteArrayHelper.ReadBigEndian(blob, offset, 4);
                offset += 4;

                parameters.Seed = new byte[20];
                Array.Copy(blob, offset, parameters.Seed, 0, 20);
                offset += 20;

                parameters.Q = new byte[20];
                Array.Copy(blob, offset, parameters.Q, 0, 20);
                offset += 20;

                parameters.P = new byte[keyLength];
                Array.Copy(blob, offset, parameters.P, 0, keyLength);
                offset += keyLength;

                parameters.G = new byte[keyLength];
                Array.Copy(blob, offset, parameters.G, 0, keyLength);
                offset += keyLength;

                parameters.Y = new byte[keyLength];
                Array.Copy(blob, offset, parameters.Y, 0, keyLength);
                offset += keyLength;

                // X is read whenever the magic was a private one, independent of the
                // includePrivate argument.
                if (keyType == BCryptNative.DsaPrivateBlob)
                {
                    parameters.X = new byte[20];
                    Array.Copy(blob, offset, parameters.X, 0, 20);
                }
            } 
    else 
            {
                // Version 2 has variable seed and group sizes. The key length sits at offset 4,
                // and the offset then jumps by 12, so the eight bytes after it are passed over
                // unread. seedLength is read at 16, groupSize at 20 and the counter at 24, and the
                // seed starts at 28.
                int keyLength = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
                offset += 12;

                int seedLength = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
                offset += 4;

                int groupSize = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
                offset += 4;

                parameters.Counter = (int)ByteArrayHelper.ReadBigEndian(blob, offset, 4);
                offset += 4;

                parameters.Seed = new byte[seedLength];
                Array.Copy(blob, offset, parameters.Seed, 0, seedLength);
                offset += seedLength;

                // In this layout Q, and X in private blobs, are groupSize bytes long instead of a
                // fixed 20.
                parameters.Q = new byte[groupSize];
                Array.Copy(blob, offset, parameters.Q, 0, groupSize);
                offset += groupSize;

                parameters.P = new byte[keyLength];
                Array.Copy(blob, offset, parameters.P, 0, keyLength);
                offset += keyLength;

                parameters.G = new byte[keyLength];
                Array.Copy(blob, offset, parameters.G, 0, keyLength);
                offset += keyLength;

                parameters.Y = new byte[keyLength];
                Array.Copy(blob, offset, parameters.Y, 0, keyLength);
                offset += keyLength;

                if (keyType == BCryptNative.DsaPrivateBlob)
                {
                    parameters.X = new byte[groupSize];
                    Array.Copy(blob, offset, parameters.X, 0, groupSize);
                }
            }

            // For both layouts, a stored counter of -1 is replaced by Counter 0 and a null Seed.
            if (parameters.Counter == -1)
            {
                parameters.Counter = 0;
                parameters.Seed = null;
            }
    } 
 /// <summary>
 /// Signs the given hash with the native key, using the same size query followed by a fill.
 /// </summary>
 public byte [] SignData(byte[] hash, string hashAlgorithm, int flags) 
        {
      byte[] signature = null;
            uint status = 0;
      int signatureSize = 0;
      // Without a handle there is no key to sign with; unlike export, signing never generates a
      // key.
      if (_keyHandle == IntPtr.Zero)
         throw new CngException("Specified DSA keys are invalid.");

      status = NCryptApi.NCryptSignHash(_keyHandle, IntPtr.Zero, hash, hash.Length, null, 0, out signatureSize, 0);
      if (status != 0) 
        CheckStatus(status);
 // The first call sized this buffer; the second call writes the signature into it.
 signature = new byte[signatureSize];
 status = NCryptApi.NCryptSignHash(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, out signatureSize, 0);
 if (status != 0) 
     CheckStatus(status);
 return signature;
 } 
 /// <summary>
 /// Any nonzero status, not only a mismatched signature, yields false rather than an exception.
 /// </summary>
 public bool VerifyData(byte[] signature, byte[] hash, string hashAlgorithm) 
  {
    if (_keyHandle == IntPtr.Zero) 
     throw new CngException("Specified DSA keys are invalid.");
    return (NCryptApi.NCryptVerifySignature(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, 0) == 0);
  } 
  /// <summary>
  /// Returns normally only on success. Four known codes get a fixed message, and any other code is
  /// shown in hexadecimal without leading zeros, so a status of 0x1234 gives "Inner Error: 0x1234".
  /// </summary>
  private void CheckStatus(uint status)
  {
   if (status == 0) return;
      if (status == 0x80090026u)
	      throw new CngException("Inner Error: The supplied handle is invalid.");
	  if (status == 0x80090028u)
		  throw new CngException("Inner Error: The buffer supplied to a function was too small.");
	  if (status == 0x80090029u)
		  throw new CngException("Inner Error: The requested operation is not supported.");
	  if (status == 0x80090027u)
		  throw new CngException("Inner Error: The parameter is incorrect.");
	  throw new CngException("Inner Error: 0x" + Convert.ToString(status, 16));
  } 
 public CngDsaKey()
  {
 } 
  /// <summary>
  /// Native key handle; zero means no key has been generated or imported yet.
  /// </summary>
  IntPtr _keyHandle = IntPtr.Zero;
  static private string _algorithmName = "DSA";
 }
}

namespace Certificates
{
  partial class CngECDsa : AsymmetricAlgorithm, ICipherEngine
    {
    /// <summary>
    /// Passed to IsValid when parameters are imported, and reported by IsExportable.
    /// </summary>
    private bool _exportable;
    /// <summary>
    /// Selects the output form in SignHashWithKey; only the value 1 changes it.
    /// </summary>
    private int _mode;
    private IntPtr _keyHandle = IntPtr.Zero;
    static private string _secP160k1 = "secP160k1";
    static private string _secP192k1 = "secP192k1";
    static private string _secP224k1 = "secP224k1";
    static private string _secP256k1 = "secP256k1";
    static private string _curveNameProperty = "ECCCurveName";
    public static string HashOperation = "HASH";
    public static string HmacOperation = "HMAC";
    public static string TlsPrfOperation = "TLS_PRF";
    public static string Sp80056AConcatOperation = "SP800_56A_CONCAT";
    public static string TruncateOperation = "TRUNCATE";
    static private string _ecdsaP256 = "ECDSA_P256";
    static private string _ecdsaP384 = "ECDSA_P384";
    static private string _ecdsaP521 = "ECDSA_P521";
    static private string _ecdsa = "ECDSA";
    /// <summary>
    /// Live key state shared by every operation; its CurveId drives the algorithm-name and
    /// curve-name lookups.
    /// </summary>
    EcPointUtil _parameters = new EcPointUtil();
    public void Initialize(EcPointUtil parameters)
    {
        ImportKeyParameters(parameters);
    }

    /// <summary>
    /// GetState and GetCurrentKey both hand out the live object rather than a copy, so a caller's
    /// changes alter this instance's key state.
    /// </summary>
    public EcPointUtil GetState()
    {
        return _parameters;
    }

    /// <summary>
    /// Sets the curve on the stored state before copying, so a state with no public key yet gets a
    /// key generated on that curve; the copy includes the private part.
    /// </summary>
    public EcPointUtil GetStateAt(int curve)
    {
        _parameters.CurveId = curve;
        return CreateKeyCopy(true);
    }

    public byte[] SignHash(byte[] hash)
    {
        return SignHashCore(hash);
    }

    public bool VerifyHash(byte[] hash, byte[] signature)
    {
        return VerifyHashCore(hash, signature);
    }

    /// <summary>
    /// EdDSA is not offered through CNG, so both EdDSA entry points always throw.
    /// </summary>
    public byte[] SignEddsa(byte[] data, bool preHashed, byte[] extra)
    {
        throw new CryptographicException("EdDSA CNG Unsupported");
    }

    public bool VerifySignature(byte[] data, byte[] signature, bool preHashed, byte[] extra)
    {
        throw new CryptographicException("EdDSA CNG Unsupported");
    }
    
    public void SetMode(int mode)
    {
        _mode = mode;
    }

    public void SetCurve(int curve)
    {
        _parameters.CurveId = curve;
    }

    public int GetCurve()
    {
        return _parameters.CurveId;
    }

    public void SetExportable(bool exportable)
    {
        _exportable = exportable;
    }

    public bool IsExportable()
    {
        return _exportable;
    }

    public EcPointUtil GetCurrentKey()
    {
        return _parameters;

    }

    /// <summary>
    /// Generates a key lazily when there is no public point. Only known curves can be generated,
    /// and the fresh key is exported back into _parameters, private part included, before copying.
    /// The result is a new EcPointUtil filled by CopyFrom according to includePrivate.
    /// </summary>
    public EcPointUtil CreateKeyCopy(bool includePrivate)
      {
            if (!_parameters.HasPublicKey())
            {
                if (_parameters.IsKnownCurve())
                {
                    GenerateKey();
                    ExportKeyBlob(true, _keyHandle, ref _parameters);
                }
                else
                {
                    throw new CngException("Cannot create key with CNG.");
                }
            }
            EcPointUtil copy = new EcPointUtil();
            copy.CopyFrom(_parameters, includePrivate);
            return copy;

        } 
        /// <summary>
        /// Forwards to the two-argument overload with an empty string as the second argument.
        /// </summary>
        public void ImportKeyHandle(IntPtr keyHandle)
    {
        ImportKeyHandle(keyHandle, "");
    } 

    
    /// <summary>
    /// Validation runs before anything changes, so invalid input leaves the current key untouched.
    /// The parameters are copied with their private part and imported into _keyHandle, which
    /// replaces any previous key. The provider opened for the import is freed straight away because
    /// only the key handle is kept.
    /// </summary>
    public void ImportKeyParameters(EcPointUtil parameters)
    {
        if (!parameters.IsValid(_exportable))
            throw new CryptographicException("Specified ECC parameters are invalid.");
        _parameters.CopyFrom(parameters, true);
        IntPtr providerHandle = IntPtr.Zero;
        ImportKeyBlob(_parameters, parameters.HasPrivateKey(), false, ref _keyHandle, ref providerHandle);
        NCryptApi.FreeHandle(ref providerHandle);
    } 
    /// <summary>
    /// Checks run in this order: Edwards curves are refused first, then a null hash, then a missing
    /// public coordinate X or Y.
    /// </summary>
    public byte[] SignHashCore(byte[] hash)
    {
      if (_parameters.IsEdwards())
        throw new CngException("EdDSA is not available in CNG.");
      if (hash == null)
             throw new ArgumentNullException("rgbHash");
      if ((_parameters.X == null) || (_parameters.Y == null))
           throw new CryptographicException("Specified ECC parameters are invalid.");
     return SignHashWithKey(hash);
    } 
    /// <summary>
    /// Uses the same checks as SignHashCore, with a null signature also rejected before the
    /// coordinate check.
    /// </summary>
    public bool VerifyHashCore(byte[] hash, byte[] signature)
    {
      if (_parameters.IsEdwards())
              throw new CngException("EdDSA is not available in CNG.");
      if (hash == null)
             throw new ArgumentNullException("rgbHash");
      if (signature == null)
             throw new ArgumentNullException("rgbSignature");
      if ((_parameters.X == null) || (_parameters.Y == null))
           throw new CryptographicException("Specified ECC parameters are invalid.");
     return VerifyHashWithKey(hash, signature);
   } 
   /// <summary>
   /// Chooses the CNG derivation operation from the algorithm number: 7 through 11 give HMAC, 12
   /// gives TLS PRF, 99 gives truncation, and every other number, including the plain hash ids 0 to
   /// 6, uses HASH. For example, algorithm 9 falls within 7..11 and derives with HMAC, while
   /// algorithm 2 uses HASH.
   /// </summary>
   public byte[] DeriveKey(EcPointUtil otherKey, int algorithm, byte[] prependData, byte[] appendData, byte[] extraData)
   {
            if (_parameters.IsX25519() || _parameters.IsX448())
                throw new CryptographicException("X25519/X448 is not supported by CNG.");
            string operation = HashOperation;
            if (algorithm >= 7 && algorithm <= HmacMd5Algorithm)
                operation = HmacOperation;
            else if (algorithm == TlsPrfAlgorithm)
                operation = TlsPrfOperation;
            else if (algorithm == 99)
                operation = TruncateOperation;
            return DeriveWithOperation(otherKey, operation, algorithm, prependData, appendData, extraData);
   } 
    /// <summary>
    /// Routes straight to the SP 800-56A concatenation derivation with the supplied party and
    /// supplementary info fields.
    /// </summary>
    public byte[] WrapKey(EcPointUtil otherKey, string algorithmName, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
    {
        return DeriveSp80056AConcat(otherKey, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
    }
    #region Private Methods
    /// <summary>
    /// Uses the same two-call size query as the DSA signer; the provider output is then reformatted
    /// according to _mode.
    /// </summary>
    private byte[] SignHashWithKey(byte[] hash)
    {
	  byte[] signature = null;
	  uint status = 0;
	  int signatureSize = 0;
      if (_keyHandle == IntPtr.Zero)
                throw new CngException("Specified ECC keys are invalid.");

			  status = NCryptApi.NCryptSignHash(_keyHandle, IntPtr.Zero, hash, hash.Length, null, 0, out signatureSize, 0);
			  if (status != 0) CheckStatus(status);

			  signature = new byte[signatureSize];
			  status = NCryptApi.NCryptSignHash(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, out signatureSize, 0);
			  if (status != 0) CheckStatus(status);

			// In mode 1 the native signature is converted by EcPointUtil.RawSignatureToDer before it is
			// returned; other modes return the provider output unchanged.
			if (_mode == 1)
			{
				signature =EcPointUtil.RawSignatureToDer(signature);
			}
	  return signature;
} 

    /// <summary>
    /// Every incoming signature is converted from DER to raw form using the stored curve id before
    /// the native check, whatever _mode is; any nonzero status returns false.
    /// </summary>
    private bool VerifyHashWithKey(byte[] hash, byte[] signature)
    {
	  if (_keyHandle == IntPtr.Zero)
                throw new CngException("Specified ECC keys are invalid.");
			signature=EcPointUtil.DerSignatureToRaw(signature, _parameters.CurveId);
			return (NCryptApi.NCryptVerifySignature(_keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, 0) == 0);
    } 

    /// <summary>
    /// Imports both keys into temporary handles that share one provider, which the first import
    /// opens and the second reuses. The finally block frees the provider and both key handles on
    /// success and on failure alike. The returned secret handle is not freed here; the caller owns
    /// it.
    /// </summary>
    private IntPtr CreateSecretAgreement(EcPointUtil otherKey)
    {
	  IntPtr secretHandle = IntPtr.Zero;
	  IntPtr privateKeyHandle = IntPtr.Zero;
	  IntPtr publicKeyHandle = IntPtr.Zero;
	  IntPtr providerHandle = IntPtr.Zero;
	  try
	  {
						// Both imports pass true for forAgreement, and only the local key is
						// imported with its private part.
						ImportKeyBlob(_parameters, true, true, ref privateKeyHandle, ref providerHandle);
						ImportKeyBlob(otherKey, false, true, ref publicKeyHandle, ref providerHandle);
						uint status = NCryptApi.NCryptSecretAgreement(privateKeyHandle, publicKeyHandle, out secretHandle, 0);
			if (status != 0) CheckStatus(status);
			return secretHandle;
	  }
	  finally
	  {
			NCryptApi.FreeHandle(ref providerHandle);
			NCryptApi.FreeHandle(ref publicKeyHandle);
			NCryptApi.FreeHandle(ref privateKeyHandle);
	  }
    } 
    /// <summary>
    /// Uses the same size-then-fill export as elsewhere; the raw blob is then handed to
    /// EcPointUtil._if to fill parameters.
    /// </summary>
    private void ExportKeyBlob(bool includePrivate, IntPtr keyHandle, ref EcPointUtil parameters)
    {
	  uint status = 0;
	  int blobSize = 0;
	  string blobType = includePrivate ? "ECCPRIVATEBLOB" : "ECCPUBLICBLOB";
	  status = NCryptApi.NCryptExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out blobSize, 0);
	  if (status != 0) CheckStatus(status);
	  byte[] blob = new byte[blobSize];
	  status = NCryptApi.NCryptExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, blob, blob.Length, out blobSize, 0);
	  if (status != 0) CheckStatus(status);
	  parameters._if(blob);
	} 
        /// <summary>
        /// Frees whatever keyHandle held before the import, so passing a live handle replaces its
        /// key. The provider is opened on demand and left for the caller to free.
        /// </summary>
        private void ImportKeyBlob(EcPointUtil parameters, bool isPrivate, bool forAgreement, ref IntPtr keyHandle, ref IntPtr providerHandle)
    {
	  byte[] blob = EcPointUtil.ToCngKeyBlob(parameters, isPrivate, forAgreement);
	  EnsureProvider(ref providerHandle); 
	  NCryptApi.FreeHandle(ref keyHandle);
	  uint status = NCryptApi.NCryptImportKey(providerHandle, IntPtr.Zero, isPrivate ? "ECCPRIVATEBLOB" : "ECCPUBLICBLOB", IntPtr.Zero, out keyHandle, blob, blob.Length, 0);
	  if (status != 0) CheckStatus(status);
	} 
    /// <summary>
    /// Opens the software key storage provider only while the handle is still zero, which lets
    /// several imports share one provider.
    /// </summary>
    private void EnsureProvider(ref IntPtr providerHandle)
    {
	  uint status = 0;
	  if (providerHandle.Equals(IntPtr.Zero))
	  {
					status = NCryptApi.NCryptOpenStorageProvider(out providerHandle, NCryptApi.SoftwareKeyStorageProvider, 0);
					if (status != 0)
						CheckStatus(status);
	  }
	} 

    private void CheckStatus(uint status)
    {
     if (status == 0) return;
      if (status == 0x80090026u)
          throw new CngException("Inner Error: The supplied handle is invalid.");
      if (status == 0x80090028u)
          throw new CngException("Inner Error: The buffer supplied to a function was too small.");
      if (status == 0x80090029u)
          throw new CngException("Inner Error: The requested operation is not supported.");
      if (status == 0x80090027u)
          throw new CngException("Inner Error: The parameter is incorrect.");
      throw new CngException("Inner Error: 0x" + Convert.ToString(status, 16));
  } 
#endregion

#region AsymmetricAlgorithm
    /// <summary>
    /// Curve ids 0, 1 and 2 map to the P256, P384 and P521 ECDSA names; any other id gets the
    /// generic name.
    /// </summary>
    private string GetAlgorithmName()
    {
	  if (_parameters.CurveId == 0)
		return _ecdsaP256;
	  if (_parameters.CurveId == 1)
			  return _ecdsaP384;
	  if (_parameters.CurveId == 2)
			  return _ecdsaP521;
	  return _ecdsa;
	} 
	/// <summary>
	/// Curve ids 7, 8, 9 and 10 (the value of HmacSha512Algorithm) map to the secP...k1 names;
	/// every other id gives an empty string.
	/// </summary>
	private string GetCurveName()
    {
	  if (_parameters.CurveId == 7)
			  return _secP160k1;
	  if (_parameters.CurveId == 8)
			  return _secP192k1;
	  if (_parameters.CurveId == 9)
			  return _secP224k1;
	  if (_parameters.CurveId == HmacSha512Algorithm)
			  return _secP256k1;
	  return "";
	} 

	/// <summary>
	/// Hash ids 0..3 and HMAC ids 7..10 share names in pairs: 0 and 7 give SHA1, and 3 and 10 give
	/// SHA512. Ids 4 and 5 give MD2 and MD4, 6 and 11 give MD5, and 12 (TLS PRF) or any unknown id
	/// gives an empty string.
	/// </summary>
	private static string GetHashName(int algorithm)
    {
	switch (algorithm)
	{
			  case 0:
			  case 7:
				  return "SHA1";
			  case 1:
			  case 8:
				  return "SHA256";
			  case 2:
			  case 9:
				  return "SHA384";
			  case 3:
			  case HmacSha512Algorithm:
				  return "SHA512";
			  case Md2Algorithm:
				  return "MD2";
			  case Md4Algorithm:
				  return "MD4";
			  case 6:
			  case HmacMd5Algorithm:
				  return "MD5";
			  case TlsPrfAlgorithm:
				  return "";
	}
	  return "";
	} 

	/// <summary>
	/// Only the signature name carries a value: there is no key-exchange name, XML import does
	/// nothing, and XML export returns an empty string.
	/// </summary>
	public override string SignatureAlgorithm
	{
		get { return "ECDsa"; }
	} 
	public override string KeyExchangeAlgorithm
	{
		get { return null; }
	} 
	public override void FromXmlString(string xmlString)
	{
	} 
	public override string ToXmlString(bool includePrivateParameters)
	{
		return "";
	}
    #endregion
 public CngECDsa()
  {
  } 
  /// <summary>
  /// Algorithm ids used by DeriveKey and GetHashName. The values 6 and 7 have no constant but are
  /// still handled by number: 6 as MD5 and 7 as an HMAC over SHA1.
  /// </summary>
  public const int Sha1Algorithm = 0;
  public const int Sha256Algorithm = 1;
  public const int Sha384Algorithm = 2;
  public const int Sha512Algorithm = 3;
  public const int Md2Algorithm = 4;
  public const int Md4Algorithm = 5;
  public const int HmacSha256Algorithm = 8;
  public const int HmacSha384Algorithm = 9;
  public const int HmacSha512Algorithm = 10;
  public const int HmacMd5Algorithm = 11;
  public const int TlsPrfAlgorithm = 12;
    }
}

namespace Certificates
{
  partial class CngHash : IChunkStream
    {
       /// <summary>
       /// Native hash state that HashInput feeds and FinishHash completes.
       /// </summary>
       private IntPtr _hashHandle = IntPtr.Zero;
  private string _algorithmName = "SHA1";
  /// <summary>
  /// Last finished digest; it stays empty until a write with finish set, and Flush resets it to
  /// empty.
  /// </summary>
  private byte[] _digest = new byte[0];

  static private CngProvider _provider = new CngProvider();
  /// <summary>
  /// Data always goes into the running hash; only when finish is true is the digest computed and
  /// stored for ReadBytes.
  /// </summary>
  public void WriteBytes(byte[] data, int offset, int count, bool finish)
    {
	  HashInput(data, offset, count);
	  if (finish)
					_digest = FinishHash();
	} 

	/// <summary>
	/// A slice that is not the whole array is copied into its own buffer because the native call
	/// reads from index 0. For a 10-byte array with offset 2 and count 5, bytes 2 to 6 are copied.
	/// </summary>
	public void HashInput(byte[] data, int offset, int count)
    {
	  byte[] input;
	  if (offset == 0 && data.Length == count)
					input = data;
	  else
	  {
					input = new byte[count];
					Array.Copy(data, offset, input, 0, count);
	  }

	  int status = BCryptNative.BCryptHashData(_hashHandle, input, count, 0);

	  if (status != 0)
					throw new CngException(1005, "Cannot hash data. Error: " + status);
	} 

	private byte[] FinishHash()
    {
	  // The output length is the handle's hash length property, read as a 32-bit integer from the
	  // returned bytes; for SHA256 it is 32.
	  int length = BitConverter.ToInt32(BCryptNative.GetProperty(_hashHandle, BCryptNative.HashLengthProperty), 0);
	  byte[] result = new byte[length];
	  int status = BCryptNative.BCryptFinishHash(_hashHandle, result, length, 0);
	  if (status != 0)
					throw new CngException(1005, "Cannot finish hash. Error: " + status);
	  return result;
	}
	  /// <summary>
	  /// Clears the stored digest before writing the algorithm name through WriteString.
	  /// </summary>
	  public void Flush() 
    {
		_digest = new byte[0];
		WriteString(_algorithmName);
	}
	public byte[] ReadBytes()
    {
        return _digest;
    }
    }
}

namespace Certificates
{
    partial class CngHmac : KeyedHashAlgorithm
    {
        static private CngProvider _provider = new CngProvider();
        private readonly string _algorithmName;
        private IntPtr _hashHandle = IntPtr.Zero;

        /// <summary>
        /// A null key becomes an empty array before Key is assigned, and the output size in bits is
        /// looked up from the algorithm name.
        /// </summary>
        protected CngHmac(string algorithmName, byte[] key)
        {
            _algorithmName = algorithmName;
            if (key == null) { key = new byte[0]; }; Key = key; HashSizeValue = CryptoCompat.GetHashBitLength(algorithmName);
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            // The native keyed hash is created only while the handle is zero, using the Key in
            // effect at that moment.
            if (_hashHandle == IntPtr.Zero) { CreateKeyedHash(_algorithmName, Key); };
            byte[] input;
            if (offset == 0 && data.Length == count) { input = data; } else
            {
              input = new byte[count];
              Array.Copy(data, offset, input, 0, count);
}
          int status = BCryptNative.BCryptHashData(_hashHandle, input, count, 0);if (status != 0) { throw new CngException(1005, "Cannot hash data. Error: " + status); };
        } 

        /// <summary>
        /// Uses the same length query and finish as CngHash.FinishHash and returns the native MAC
        /// bytes.
        /// </summary>
        protected override byte[] HashFinal()
        {
          int length = BitConverter.ToInt32(BCryptNative.GetProperty(_hashHandle, BCryptNative.HashLengthProperty), 0);
          byte[] result = new byte[length];
          int status = BCryptNative.BCryptFinishHash(_hashHandle, result, length, 0);
          if (status != 0)
            throw new CngException(1005, "Cannot finish hash. Error: " + status);
          return result;
         }
    }
}

namespace Certificates
{
  /// <summary>
  /// Fixes the algorithm to SHA256; the parameterless constructor passes null, which the base turns
  /// into an empty key.
  /// </summary>
  class CngHmacSha256 : CngHmac {
        public CngHmacSha256() : this(null) {
	}
	public CngHmacSha256(byte[] key) : base("SHA256", key) {
	}
    
  }
}

namespace Certificates
{
  /// <summary>
  /// Same as the SHA256 variant, with SHA384.
  /// </summary>
  class CngHmacSha384 : CngHmac {
       public CngHmacSha384() : this(null)
	{
	}
	public CngHmacSha384(byte[] key) : base("SHA384", key)
	{
	}
  }
}

namespace Certificates
{
  /// <summary>
  /// Same as the SHA256 variant, with SHA512.
  /// </summary>
  class CngHmacSha512 : CngHmac {
       public CngHmacSha512() : this(null) {
	}
	public CngHmacSha512(byte[] key) : base("SHA512", key)	{
	}
    
  }
}

namespace Certificates
{
    class FipsPbkdf2
    {
        static private CngProvider _provider = new CngProvider();
        /// <summary>
        /// Only four HMAC names are accepted, matched case-sensitively, and each selects the hash
        /// id whose HMAC handle the shared provider supplies. Any other name throws before anything
        /// is allocated. The output is exactly keyLength bytes, filled by the native PBKDF2 call
        /// with the given iteration count.
        /// </summary>
        public static byte[] DeriveKeyPbkdf2(int iterations, string hashAlgorithm, byte[] password, byte[] salt, int keyLength)
        {
            string algorithmId;
            switch (hashAlgorithm) { case "HMACSHA1": algorithmId = BCryptNative.Sha1Algorithm; break; case "HMACSHA384": algorithmId = BCryptNative.Sha384Algorithm; break; case "HMACSHA256": algorithmId = BCryptNative.Sha256Algorithm; break; case "HMACSHA512": algorithmId = BCryptNative.Sha512Algorithm; break; default: throw new CryptographicException("Unsupported PBKDF2 hash algorithm in FIPS compliant mode: " + hashAlgorithm); }
      byte[] derivedKey = new byte[keyLength];
      int status;
      status = BCryptNative.BCryptDeriveKeyPBKDF2(_provider.GetHmacAlgorithmHandle(algorithmId), password, password.Length, salt, salt.Length, iterations, derivedKey, keyLength, 0);
      if (status != 0)
        throw new CngException(1005, "Derive Key Error: " + status);
      return derivedKey;
    }
  }
}

namespace Certificates
{
  partial class CngRsa : AsymmetricAlgorithm, IRsaKeyHolder
  {
    static private string _algorithmName = "RSA";
    private IntPtr _keyHandle = IntPtr.Zero;
    /// <summary>
    /// Managed copy refreshed by ExportParametersCore; ExportRsaKey returns it without reading the
    /// native key.
    /// </summary>
    private RSAParameters _parameters;
    public void ImportRsaKey(RSAParameters parameters)
    {
        ImportKeyBlob(parameters);
    }
    public RSAParameters ExportRsaKey()
    {
        return _parameters;
    }
    public RSAParameters ExportRsaKeyAt(int keySize)
    {
        return ExportParametersCore(keySize, true);
    }
    public RSAParameters ExportParametersCore(int keySize, bool includePrivate)
    {
            // Generates a keySize-bit key only when none exists yet.
            if (_keyHandle == IntPtr.Zero) { GenerateKey(keySize); }
            ReadKeyBlob(includePrivate, ref _parameters);
            return _parameters;
  } 
 /// <summary>
 /// Parses an RSA key blob. After the four-byte magic come five 32-bit lengths: bit length,
 /// exponent length, modulus length and two prime lengths, so the header is 24 bytes in every
 /// form. Public forms carry zero prime lengths, which are skipped.
 /// </summary>
 private void ReadKeyBlob(bool includePrivate, ref RSAParameters parameters)
  {
    uint status = 0;
	  int blobSize = 0;
	  // includePrivate chooses between the full private blob and the public blob, but the plain
	  // private magic is still recognised if the provider returns it.
	  string blobType = 	  includePrivate ? "RSAFULLPRIVATEBLOB" : "RSAPUBLICBLOB";
	  status = NCryptApi.NCryptExportKey(_keyHandle, IntPtr.Zero,blobType,IntPtr.Zero, null, 0, out blobSize, 0);
	  if (status != 0) CheckStatus(status);
	byte[] blob = new byte[blobSize];
	status = NCryptApi.NCryptExportKey(_keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, blob, blob.Length, out blobSize, 0);
	if (status != 0) CheckStatus(status);
	parameters = new RSAParameters();

    string keyType = "";
					int offset = 0;
	// An unrecognised magic leaves keyType empty, and parsing then takes the public path.
	if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.RsaFullPrivateMagic, offset, 4))
						keyType = BCryptNative.RsaFullPrivateBlob;
					else
						if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.RsaPrivateMagic, offset, 4))
							keyType = BCryptNative.RsaPrivateBlob;
						else
							if (ByteBuffer.RegionEquals(blob, 0, BCryptNative.RsaPublicMagic, offset, 4))
								keyType = BCryptNative.RsaPublicBlob;
	offset += 4;
	uint bitLength;
	bitLength = ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
	offset += 4;
	int exponentLength = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
	offset += 4;
	int modulusLength = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
	offset += 4;
	int prime1Length=0, prime2Length=0;
	if (keyType == BCryptNative.RsaFullPrivateBlob || keyType == BCryptNative.RsaPrivateBlob)
	{
	  prime1Length = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
	  offset += 4;
	  prime2Length = (int)ByteArrayHelper.ReadLittleEndianUInt(blob, offset, 4);
	  offset += 4;
	}
	else
	{
	  offset += 8;
	}
	// Worked example: for a 2048-bit full private key with a 3-byte exponent, a 256-byte modulus
	// and 128-byte primes, the fields start at 24 (exponent), 27 (modulus), 283 (P), 411 (Q), 539
	// (DP), 667 (DQ), 795 (InverseQ) and 923 (D, ending at 1179).
	parameters.Exponent = new byte[exponentLength];
	Array.Copy(blob, offset, parameters.Exponent, 0, exponentLength);
	offset += exponentLength;
	parameters.Modulus = new byte[modulusLength];
	Array.Copy(blob, offset, parameters.Modulus, 0, modulusLength);
	offset += modulusLength;
	if (keyType == BCryptNative.RsaFullPrivateBlob || keyType == BCryptNative.RsaPrivateBlob)
	{
	  parameters.P = new byte[prime1Length];
	  Array.Copy(blob, offset, parameters.P, 0, prime1Length);
	  offset += prime1Length;
	  parameters.Q = new byte[prime2Length];
	  Array.Copy(blob, offset, parameters.Q, 0, prime2Length);
	  offset += prime2Length;
	  // Only the full private form carries the CRT values and D. DP and InverseQ use the first
	  // prime's length, DQ uses the second's, and D uses the modulus length.
	  if (keyType == BCryptNative.RsaFullPrivateBlob)
	  {
				parameters.DP = new byte[prime1Length];
				Array.Copy(blob, offset, parameters.DP, 0, prime1Length);
				offset += prime1Length;
				parameters.DQ = new byte[prime2Length];
				Array.Copy(blob, offset, parameters.DQ, 0, prime2Length);
				offset += prime2Length;
				parameters.InverseQ = new byte[prime1Length];
				Array.Copy(blob, offset, parameters.InverseQ, 0, prime1Length);
				offset += prime1Length;
				parameters.D = new byte[modulusLength];
				Array.Copy(blob, offset, parameters.D, 0, modulusLength);
			}
	  }
	} 
        /// <summary>
        /// OAEP requires a non-null label because its Length is read directly, and the hash name is
        /// normalized first. Without OAEP, the PKCS1 padding flag is sent with no padding info.
        /// Both branches size the output with a null buffer and then fill it.
        /// </summary>
        public byte[] EncryptData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string otherAlgorithm)
        {
          byte[] result = null;
          int resultSize = 0;
          uint status = 0;
          if (_keyHandle == IntPtr.Zero)
            throw new CngException("Specified RSA keys are invalid.");

          if (useOaep)
          {
            BCryptNative.OaepPadding paddingInfo;
            paddingInfo = new BCryptNative.OaepPadding();
            paddingInfo.pszAlgId = NormalizeHashAlgorithm(hashAlgorithm);
            paddingInfo.pbLabel = label;
            paddingInfo.cbLabel = label.Length;
            status = NCryptApi.EncryptOaep(_keyHandle, data, data.Length, ref paddingInfo, null, 0, out resultSize, NCryptApi.PadOaepFlag);
            if (status != 0) CheckStatus(status);
            result = new byte[resultSize];
            status = NCryptApi.EncryptOaep(_keyHandle, data, data.Length, ref paddingInfo, result, result.Length, out resultSize, NCryptApi.PadOaepFlag);
            if (status != 0) CheckStatus(status);
          }
          else
          {
            status = NCryptApi.NCryptEncrypt(_keyHandle, data, data.Length, IntPtr.Zero, null, 0, out resultSize, NCryptApi.PadPkcs1Flag);
            if (status != 0) CheckStatus(status);
           result = new byte[resultSize];
           status = NCryptApi.NCryptEncrypt(_keyHandle, data, data.Length, IntPtr.Zero, result, result.Length, out resultSize, NCryptApi.PadPkcs1Flag);
            if (status != 0) CheckStatus(status);
          }
          return result;
        } 
        /// <summary>
        /// Mirrors EncryptData with the decrypt calls, including the rule that OAEP needs a
        /// non-null label.
        /// </summary>
        public byte[] DecryptData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string otherAlgorithm)
        {
           byte[] result = null;
            int resultSize = 0;
            uint status = 0;
          if (_keyHandle == IntPtr.Zero)
            throw new CngException("Specified RSA keys are invalid.");

          if (useOaep)
          {
            BCryptNative.OaepPadding paddingInfo;
            paddingInfo = new BCryptNative.OaepPadding();
            paddingInfo.pszAlgId = NormalizeHashAlgorithm(hashAlgorithm);
            paddingInfo.pbLabel = label;
            paddingInfo.cbLabel = label.Length;
            status = NCryptApi.DecryptOaep(_keyHandle, data, data.Length, ref paddingInfo, null, 0, out resultSize, NCryptApi.PadOaepFlag);
            if (status != 0) CheckStatus(status);
            result = new byte[resultSize];
            status = NCryptApi.DecryptOaep(_keyHandle, data, data.Length, ref paddingInfo, result, result.Length, out resultSize, NCryptApi.PadOaepFlag);
            if (status != 0) CheckStatus(status);
          }
          else
          {
            status = NCryptApi.NCryptDecrypt(_keyHandle, data, data.Length, IntPtr.Zero, null, 0, out resultSize, NCryptApi.PadPkcs1Flag);
            if (status != 0) CheckStatus(status);
           result = new byte[resultSize];
           status = NCryptApi.NCryptDecrypt(_keyHandle, data, data.Length, IntPtr.Zero, result, result.Length, out resultSize, NCryptApi.PadPkcs1Flag);
            if (status != 0) CheckStatus(status);
          }
          return result;
        } 
        /// <summary>
        /// A saltLength of -1 means a salt as long as the hash, so a 32-byte SHA256 hash gets a
        /// 32-byte salt; any other value passes through unchanged. PSS and PKCS1 each use their own
        /// padding info and flag in both the sizing call and the signing call.
        /// </summary>
        public  byte[] SignHash(byte[] hash, string hashAlgorithm, bool usePss, string maskHashAlgorithm, int saltLength)
        {
           byte[] signature = null;
            uint status = 0;
            int signatureSize = 0;
          if (_keyHandle == IntPtr.Zero)
            throw new CngException("Specified RSA keys are invalid.");
         if (usePss)
          {
            BCryptNative.PssPaddingInfo pssInfo;
            pssInfo = new BCryptNative.PssPaddingInfo();
            if (saltLength == -1)
              saltLength = hash.Length;

            pssInfo.cbSalt = saltLength;
            pssInfo.pszAlgId = NormalizeHashAlgorithm(hashAlgorithm);
            status = NCryptApi.NCryptSignHash(_keyHandle, ref pssInfo, hash, hash.Length, null, 0, out signatureSize, NCryptApi.PadPssFlag);
            if (status != 0) CheckStatus(status);
            signature = new byte[signatureSize];
            status = NCryptApi.NCryptSignHash(_keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length, out signatureSize, NCryptApi.PadPssFlag);
            if (status != 0) CheckStatus(status);
          }
          else
          {
            BCryptNative.Pkcs1PaddingInfo pkcs1Info;
            pkcs1Info = new BCryptNative.Pkcs1PaddingInfo();
            pkcs1Info.pszAlgId = NormalizeHashAlgorithm(hashAlgorithm);
            status = NCryptApi.NCryptSignHash(_keyHandle, ref pkcs1Info, hash, hash.Length, null, 0, out signatureSize, NCryptApi.PadPkcs1Flag);
            if (status != 0) CheckStatus(status);
           signature = new byte[signatureSize];
           status = NCryptApi.NCryptSignHash(_keyHandle, ref pkcs1Info, hash, hash.Length, signature, signature.Length, out signatureSize, NCryptApi.PadPkcs1Flag);
            if (status != 0) CheckStatus(status);
          }
          return signature;
        }
        /// <summary>
        /// Applies the same salt rule as SignHash. Any nonzero status, whatever its cause, returns
        /// false rather than throwing.
        /// </summary>
        public bool VerifyHashSignature(byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string maskHashAlgorithm, int saltLength, bool reserved)
        {
          if (_keyHandle == IntPtr.Zero)
                throw new CngException("Specified ECC keys are invalid.");
          uint status = 0;
                if (usePss)
                {
                    BCryptNative.PssPaddingInfo pssInfo;
                    pssInfo = new BCryptNative.PssPaddingInfo();
                    if (saltLength == -1)
                        saltLength = hash.Length;
                    pssInfo.cbSalt = saltLength;
                    pssInfo.pszAlgId = NormalizeHashAlgorithm(hashAlgorithm);
                    status = NCryptApi.NCryptVerifySignature(_keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length, NCryptApi.PadPssFlag);
                }
                else
                {
                    BCryptNative.Pkcs1PaddingInfo pkcs1Info;
                    pkcs1Info = new BCryptNative.Pkcs1PaddingInfo();
                    pkcs1Info.pszAlgId = NormalizeHashAlgorithm(hashAlgorithm);
                    status = NCryptApi.NCryptVerifySignature(_keyHandle, ref pkcs1Info, hash, hash.Length, signature, signature.Length, NCryptApi.PadPkcs1Flag);
                }
                return (status == 0);
            }

        /// <summary>
        /// Matching is case-insensitive through ToUpper. Null or empty defaults to SHA1, while RAW
        /// and any unknown name give an empty algorithm id.
        /// </summary>
        public string NormalizeHashAlgorithm(string hashAlgorithm)
        {
            if (ByteArrayHelper.IsEmptyOrNull(hashAlgorithm))
                return "SHA1";
            hashAlgorithm = hashAlgorithm.ToUpper();
            if (hashAlgorithm.Equals("SHA1"))
                return "SHA1";
            if (hashAlgorithm.Equals("SHA256"))
                return "SHA256";
            if (hashAlgorithm.Equals("SHA384"))
                return "SHA384";
            if (hashAlgorithm.Equals("SHA512"))
                return "SHA512";
            if (hashAlgorithm.Equals("RAW"))
                return "";
            if (hashAlgorithm.Equals("MD2"))
                return "MD2";
            if (hashAlgorithm.Equals("MD4"))
                return "MD4";
            if (hashAlgorithm.Equals("MD5"))
                return "MD5";
            return "";
        }

        /// <summary>
        /// Uses the same status-to-message mapping as the DSA and ECDSA classes.
        /// </summary>
        private void CheckStatus(uint status)
        {
            if (status == 0) return;
            if (status == 0x80090026u)
                throw new CngException("Inner Error: The supplied handle is invalid.");
            if (status == 0x80090028u)
                throw new CngException("Inner Error: The buffer supplied to a function was too small.");
            if (status == 0x80090029u)
                throw new CngException("Inner Error: The requested operation is not supported.");
            if (status == 0x80090027u)
                throw new CngException("Inner Error: The parameter is incorrect.");
            throw new CngException("Inner Error: 0x" + Convert.ToString(status, 16)); 
        }
        #region AsymmetricAlgorithm

        /// <summary>
        /// Only the signature name carries a value: there is no key-exchange name, XML import does
        /// nothing, and XML export returns an empty string.
        /// </summary>
        public override string SignatureAlgorithm
        {
            get { return "RSA"; }
        } 
        public override string KeyExchangeAlgorithm
        {
            get { return null; }
        } 
        public override void FromXmlString(string xmlString)
        {
        } 
        public override string ToXmlString(bool includePrivateParameters)
        {
            return "";
        }
        #endregion
        public CngRsa() : base() {}
  }
}
