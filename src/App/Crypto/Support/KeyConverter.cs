using System;
using KeyMaterial = Sftp.CertificateHandle2;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
using System.Globalization;
using System.Security;

using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace App.Crypto.Support
{
/// <summary>
/// This class provides the internals for most of the major algorithms.
/// </summary>
internal partial class KeyConverter
{

public const int TagMarker = 99;

public const int ReservedTag = 0;
public const int BooleanTag = 1;
public const int IntegerTag = 2;
public const int BitStringTag = 3;
public const int OctetStringTag = 4;
public const int NullTag = 5;
public const int ObjectIdTag = 6;
public const int ObjectDescriptorTag = 7;
public const int ExternalTag = 8;
public const int RealTag = 9;
public const int EnumeratedTag = 10;
public const int EmbeddedPdvTag = 11;
public const int KeyTailLength = 12;
public const int RelativeOidTag = 13;
public const int BrainpoolP256CurveId = 14;
public const int LowNibbleMask = 15;
public const int AesBlockSize = 16;
public const int BrainpoolP512CurveId = 17;
public const int NumericStringTag = 18;
public const int PrintableStringTag = 19;
public const int Sha1DigestLength = 20;
public const int VideotexStringTag = 21;
public const int Ia5StringTag = 22;
public const int UtcTimeTag = 23;
public const int GeneralizedTimeTag = 24;


public const int NoTag = -1;
public const int ZeroValue = 0;
public const int OneValue = 1;
public const int TwoValue = 2;
public const int ThreeValue = 3;
public const int FourValue = 4;
public const int AllBitsValue = 255;


public const int NoFlags = 0;
public const int FlagOne = 1;

public const int SingleFlag = 1;
public const int FlagTwo = 2;
public const int FlagFour = 4;
public const int FlagEight = 8;


/// <summary>
/// Name of the ECDSA P256 curve. </summary>
public const string EcdsaP256Algorithm = "ecdsa-sha2-nistp256";
/// <summary>
/// Name of the ECDSA P384 curve. </summary>
public const string EcdsaP384Algorithm = "ecdsa-sha2-nistp384";
/// <summary>
/// Name of the ECDSA P521 curve. </summary>
public const string EcdsaP521Algorithm = "ecdsa-sha2-nistp521";

/// <summary>
/// Key type for RSA public key. </summary>
public const string SshRsaName = "ssh-rsa";
/// <summary>
/// Key type for DSA public key. </summary>
public const string SshDssName = "ssh-dss";
/// <summary>
/// Key type for EdDSA public key. </summary>
public const string SshEd25519Name = "ssh-ed25519";
/// <summary>
/// Key type for ed448 public key. </summary>
public const string SshEd448Name = "ssh-ed448";
/// <summary>
/// Id for OpenSSH private key. </summary>
public const string OpenSshKeyV1Magic = "openssh-key-v1";

public const string CaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

private const int SlotZero = 0;
private const int SlotOne = 1;
private const int SlotTwo = 2;
private const int SlotThree = 3;
private const int SlotFour = 4;
private const int SlotFive = 5;

private const int SlotHundred = 100;

/// <summary>
/// Bit masks in the same order as KeyUsageDescriptions, from 0x80 down to 0x01. AesBlockSize stands
/// in here for the value 16.
/// </summary>
public static int[] KeyUsageBitMasks = new int[]{128, 64, 32, AesBlockSize, 8, 4, 2, 1};

public static string[] KeyUsageDescriptions = new string[]{"Digital Signatures", "Key Authentication", "Key Encryption", "Data Encryption", "Key Agreement", "Certificate Signing", "Key Signing", "Encryption Only"};


public static string DecodeKeyErrorMessage = "Error decoding key: The specified password is not correct.";
public static string FipsPpkErrorMessage = "Cannot open certificate store: PPK version 3 is not supported in FIPS compliance mode.";


/// <summary>
/// The RDN mapping table. </summary>
protected internal static System.Collections.Hashtable OidAliases = new System.Collections.Hashtable();

public static int LoadCounter = 0;

static object CryptoSyncLock = new object();

/// <summary>
/// Short names used both for formatting and, in reverse, for parsing DN strings. Changing an entry
/// changes both directions.
/// </summary>
static KeyConverter()
{
  // Initialize the RDN mapping table. //
  ThreadHelper._FoA(OidAliases, "1.2.840.113549.1.9.1", "E");
  ThreadHelper._FoA(OidAliases, "2.5.4.3", "CN");
  ThreadHelper._FoA(OidAliases, "2.5.4.6", "C");
  ThreadHelper._FoA(OidAliases, "2.5.4.7", "L");
  ThreadHelper._FoA(OidAliases, "2.5.4.8", "S");
  ThreadHelper._FoA(OidAliases, "2.5.4.9", "STREET");
  ThreadHelper._FoA(OidAliases, "2.5.4.10", "O");
  ThreadHelper._FoA(OidAliases, "2.5.4.11", "OU");
  ThreadHelper._FoA(OidAliases, "2.5.4.12", "T");
  ThreadHelper._FoA(OidAliases, "2.5.4.17", "PostalCode");
  ThreadHelper._FoA(OidAliases, "2.5.4.20", "Phone");
  ThreadHelper._FoA(OidAliases, "2.5.4.4", "SN");
  ThreadHelper._FoA(OidAliases, "2.5.4.42", "G");
  ThreadHelper._FoA(OidAliases, "2.5.4.43", "I");
  ThreadHelper._FoA(OidAliases, "0.9.2342.19200300.100.1.25", "DC");
  ThreadHelper._FoA(OidAliases, "0.9.2342.19200300.100.1.1", "UID");
  ThreadHelper._FoA(OidAliases, "2.5.4.5", "SERIALNUMBER");
}

/// <summary>
/// Decodes a UTCTime or a GeneralizedTime.
/// </summary>
public static System.DateTime ParseAsn1Time(int tag, string value)
{
    // GeneralizedTime is accepted with or without minutes, seconds, fractions and a trailing Z.
    if(tag == GeneralizedTimeTag)
    {
      string[] formats = new string[]{"yyyyMMddHH", "yyyyMMddHHmm", "yyyyMMddHHmmss", "yyyyMMddHHmmss.fff", "yyyyMMddHHZ", "yyyyMMddHHmmZ", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.ffZ", "yyyyMMddHHmmss.fffZ"};
      return Asn1TimeCodec._Xuc(value, formats, true);
    }
    int year = TextUtilities._asc(TextUtilities._X0(value, 0, 2));
    // UTCTime has a two-digit year. 00–49 map to 20xx; 50–99 are left for the decoder to place,
    // matching the 2050 cut-over in EncodeAsn1Time.
    if(year < 50)
    {
      value = "20" + value;
    }
    return Asn1TimeCodec._6VB(value);
}

/// <summary>
/// Returns the short version of the Oid, if one is available.
/// </summary>
public static string GetOidAlias(string oid)
{
  return (string)ThreadHelper._6ed(OidAliases, oid);
}

/// <summary>
/// Checks if a string contains any characters which must be escaped in
/// DN strings.
/// </summary>
public static bool NeedsDnQuoting(string value, bool quoted)
{
  if(quoted)
  {
    // Removes the first and last characters. This assumes a quoted value is at least 2 long.
    value = TextUtilities._X0(value, 1, value.Length - 1);
  }
  return value.Contains(",") || value.Contains("+") || value.Contains("=") || value.Contains("#") || value.Contains("<") || value.Contains(">") || value.Contains("\"") || value.StartsWith(" ", StringComparison.Ordinal) || value.EndsWith(" ", StringComparison.Ordinal);
}

/// <summary>
/// This methods parses the DN string and stores it in a ASN tree.
/// </summary>
public static DistinguishedName ParseDistinguishedName(string text)
{
  DistinguishedName name = new DistinguishedName();
  ArrayHelpers.TextAccumulator attributeName = new ArrayHelpers.TextAccumulator();
  ArrayHelpers.TextAccumulator attributeValue = new ArrayHelpers.TextAccumulator();
  bool readingName = true;
  bool inQuotes = false;
  bool complete = false;
  for(int i = 0; i < text.Length; i++)
  {
    char ch = text[i];
    if(readingName)
    {
      // Only the first '=' ends the name; later '=' characters become part of the value. Spaces in
      // names are dropped, but spaces in values are kept.
      if(ch == '=')
      {
        readingName = false;
      }
      else
      {
        if(ch == ' ')
        {
        }
        else
        {
          attributeName._E2C(ch);
        }
      }
    }
    else
    {
      if(inQuotes)
      {
        if(ch == '"')
        {
          inQuotes = false;
          attributeValue._E2C(ch);
        }
        else
        {
          attributeValue._E2C(ch);
        }
      }
      else
      {
        if(ch == '"')
        {
          inQuotes = true;
          attributeValue._E2C(ch);
        }
        else
        {
          // An unquoted comma ends the attribute. Commas inside quotes stay part of the value. A
          // backslash-escaped comma is not recognised.
          if(ch == ',')
          {
            readingName = true;
            complete = true;
          }
          else
          {
            attributeValue._E2C(ch);
          }
        }
      }
      // The last character closes the final attribute even without a trailing comma. A DN with no
      // '=' therefore yields no RDNs.
      if(i == text.Length - 1)
      {
        complete = true;
      }
      if(complete)
      {
        AttributeEntry entry = new AttributeEntry();
        // Unknown short names pass through unchanged and are stored as if they were OID strings.
        string oid = GetOidForAlias(attributeName._gZc());
        string valueText = attributeValue._gZc();
        entry._b4A._L1A = oid;
        entry._Noc._mMC = GetStringTagForValue(oid, valueText);
        // Quotes are stripped only when the inner text really needs quoting. Otherwise the quotes
        // stay as literal characters of the value.
        if(valueText.StartsWith("\"", StringComparison.Ordinal) && valueText.EndsWith("\"", StringComparison.Ordinal) && NeedsDnQuoting(valueText, true))
        {
          valueText = TextUtilities._X0(valueText, 1, valueText.Length - 1);
          if(valueText.Contains("\\\""))
          {
            valueText = valueText.Replace("\\\"", "\"");
          }
        }
        // KeyTailLength doubles here as tag 12. Values that are not PrintableString are encoded
        // with the first converter, all others with the second.
        entry._Noc._aBA = entry._Noc._mMC == KeyTailLength ? TextUtilities._VhA(valueText) : TextUtilities._iTc(valueText);
        RelativeName rdn = new RelativeName();
        rdn._OyB(entry);
        // Every attribute becomes its own single-entry RDN. Multi-valued RDNs joined by '+' are
        // not split.
        name._OyB(rdn);
        complete = false;
        attributeName = new ArrayHelpers.TextAccumulator();
        attributeValue = new ArrayHelpers.TextAccumulator();
      }
    }
  }
  return name;
}

/// <summary>
/// This method tries to compute the DN string out of the ASN tree.
/// </summary>
public static string ToDistinguishedName(DistinguishedName name)
{
  return FormatDistinguishedName(name, false);
}

/// <summary>
/// This method tries to compute the DN string out of the ASN tree. If
/// reversed is true, the RDNs are written in reverse order.
/// </summary>
public static string FormatDistinguishedName(DistinguishedName name, bool reversed)
{
  return BuildDistinguishedName(name, false, reversed);
}

/// <summary>
/// Creates a Distinguished Name string from a DER-encoded
/// Distinguished Name.
/// </summary>
public static string FormatDistinguishedNameBytes(byte[] encoded, bool hexUnknown)
{
  DistinguishedName name = new DistinguishedName();
  name._3kc(encoded);
  return FormatDistinguishedNameReversed(name, hexUnknown);
}

/// <summary>
/// This method tries to compute the DN string out of the ASN tree. If
/// hexUnknown is true, the unknown OIDs are returned in hex-encoded form.
/// </summary>
public static string FormatDistinguishedNameReversed(DistinguishedName name, bool hexUnknown)
{
  return BuildDistinguishedName(name, hexUnknown, false);
}

/// <summary>
/// This method tries to compute the DN string out of the ASN tree.
/// </summary>
public static string BuildDistinguishedName(DistinguishedName name, bool hexUnknown, bool reversed)
{
  ArrayHelpers.ObjectList rdns = name._WEc;
  string result = "";
  for(int i = 0; i < rdns.Count; i++)
  {
    RelativeName rdn = (RelativeName)rdns[i];
    ArrayHelpers.ObjectList entries = rdn._WEc;
    string part = "";
    for(int j = 0; j < entries.Count; j++)
    {
      AttributeEntry entry = (AttributeEntry)entries[j];
      string key = entry._b4A._L1A;
      string value = "";
      bool known = false;
      if(GetOidAlias(key) != null)
      {
        key = GetOidAlias(key);
        known = true;
      }
      // Unknown OIDs are written as '#' plus the hex of the DER encoding only when hexUnknown is
      // set. Otherwise their value is decoded as text, under the dotted OID.
      if(!known && hexUnknown != false)
      {
        value = "#" + TextUtilities._mgd(entry._Noc._ckb()._MqB);
      }
      else
      {
        value = FormatAttributeValue(entry._Noc);
      }
      // A value containing a comma is quoted so that ParseDistinguishedName reads it back as one
      // value. Embedded quotes are not escaped.
      if(value.IndexOf(",", StringComparison.Ordinal) >= 0 && !value.StartsWith("\"", StringComparison.Ordinal) && !value.EndsWith("\"", StringComparison.Ordinal))
      {
        value = "\"" + value + "\"";
      }
      string previous = part;
      // Attributes within one RDN are joined with a single space, not '+'.
      part = previous + (part.Length > 0 ? " " : "") + key + "=" + value;
    }
    // reversed puts the last RDN first. FormatDistinguishedNameBytes passes hexUnknown and never
    // reverses.
    if(reversed)
    {
      result = part + (result.Length > 0 ? ", " : "") + result;
    }
    else
    {
      result = result + (result.Length > 0 ? ", " : "") + part;
    }
  }
  return result;
}

private static string FormatAttributeValue(Asn1Value value)
{
  // Tag 30 is BMPString, decoded as UTF-16BE. Tag 12 uses the matching decoder, and all other tags
  // use the third converter.
  if(value._mMC == 30)
  {
    return TextUtilities._sTb(value._aBA, "UTF-16BE");
  }
  if(value._mMC == KeyTailLength)
  {
    return TextUtilities._LqA(value._aBA);
  }
  return TextUtilities._erC(value._aBA);
}

private static string GetOidForAlias(string alias)
{
  System.Collections.IEnumerator keys = ThreadHelper._orC(OidAliases);
  while(keys.MoveNext())
  {
    string oid = (string)keys.Current;
    string shortName = (string)ThreadHelper._6ed(OidAliases, oid);
    // A linear scan over the alias table is done for each attribute. When two OIDs share a short
    // name, the first one enumerated wins, and Hashtable order is unspecified.
    if(TextUtilities._wp(alias, shortName))
    {
      return oid;
    }
  }
  return alias;
}

private static int GetStringTagForValue(string oid, string value)
{
  // Encoded as IA5String. //
  if(oid.Equals("1.2.840.113549.1.9.1") || oid.Equals("0.9.2342.19200300.100.1.25") || oid.Equals("0.9.2342.19200300.100.1.3") || oid.Equals("1.2.840.113549.1.9.2"))
  {
    return Ia5StringTag;
  }

  // Check if value can be encoded as PrintableString. //
  bool printable = true;
  for(int i = 0; i < value.Length; i++)
  {
    char ch = value[i];
    if(ch < 'A' || ch > 'Z')
    {
      if(ch < 'a' || ch > 'z')
      {
        if(ch < '0' || ch > '9')
        {
          switch(ch)
          {
          // Space and apostrophe are allowed PrintableString characters. continue moves on to the
          // next character.
          case ' ':
            continue;
          case '\'':
            continue;
          }
          if(ch != '(' && ch != ')' && ch != '+' && ch != ',' && ch != '-' && ch != '.' && ch != '/' && ch != ':' && ch != '=' && ch != '?')
          {
            printable = false;
            break;
          }
        }
      }
    }
  }
  if(!printable)
  {
    // Any character outside the PrintableString set makes the whole value use tag 12 instead.
    return KeyTailLength;
  }
  return PrintableStringTag;
}

/// <summary>
/// Encodes a DateTime object into a UTCTime/GeneralizedTime ANS.1 string.
/// UTCTime is used if the year is before 2050, and otherwise
/// GeneralizedTime. The tag of the chosen encoding is stored in tag[0].
/// </summary>
public static string EncodeAsn1Time(System.DateTime time, int[] tag)
{
  string utcTime = time.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
  string generalizedTime = time.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
  // Years before 2050 get a 13-character UTCTime, e.g. 2049-01-02 03:04:05 → "490102030405Z".
  // Later years get GeneralizedTime. The DateTime is formatted as given, with no conversion to
  // UTC, before the Z is appended. tag must have at least one element.
  if(time.Year < 2050)
  {
    tag[0] = UtcTimeTag;
    return utcTime;
  }
  tag[0] = GeneralizedTimeTag;
  return generalizedTime;
}

/// <summary>
/// Returns the RSA parameters of a key pair object as a RSAParameters
/// object. The result is null if the key holds no RSA key.
/// </summary>
public static object GetRsaParameters(KeyMaterial key)
{
  return GetRsaKeyParts(key, false);
}

/// <summary>
/// Returns the RSA parameters of a key pair object as a RSAParameters
/// object. If publicOnly is true, the private key is left out. The result
/// is null if the key holds no RSA key.
/// </summary>
public static object GetRsaKeyParts(KeyMaterial key, bool publicOnly)
{
  // When publicOnly is set, the private part is never fetched. The private part is also dropped
  // whenever the key reports none.
  RsaPrivateKeyPart privateKey = publicOnly ? null : (RsaPrivateKeyPart)key._7mC();
  RsaPublicKeyPart publicKey = (RsaPublicKeyPart)key._rTb();
  // An empty public key buffer counts as no public key, even if a public part object exists.
  if(key._AB().Length <= 0)
  {
    publicKey = null;
  }
  if(!key._Zc())
  {
    privateKey = null;
  }
  return BuildRsaParameters(privateKey, publicKey);
}

/// <summary>
/// Returns the RSA key. A null public key results in a key containing only the private key and vice versa.
/// </summary>
public static object BuildRsaParameters(RsaPrivateKeyPart privateKey, RsaPublicKeyPart publicKey)
{
  // Check for nulls. //
  if(privateKey == null && publicKey == null)
  {
    return null;
  }
  System.Security.Cryptography.RSAParameters parameters;
  parameters = new System.Security.Cryptography.RSAParameters();

  // Set public key if there is any. //
  if(publicKey != null)
  {
    parameters.Modulus = GetBytesOrNull(publicKey._jlb());
    parameters.Exponent = GetBytesOrNull(publicKey._q2A());
  }

  // Set private key if there is one. //
  if(privateKey != null)
  {
    // The modulus from the private part overwrites the public one, so the private part wins when
    // both are present.
    parameters.Modulus = GetBytesOrNull(privateKey._jlb());
    parameters.D = GetBytesOrNull(privateKey._Hac());
    // Only the full private key form carries the CRT values. A bare private key gives just Modulus
    // and D.
    if(privateKey is RsaPrivateKeyFull)
    {
      RsaPrivateKeyFull fullKey = (RsaPrivateKeyFull)privateKey;
      parameters.Exponent = GetBytesOrNull(fullKey._IpB());
      parameters.P = GetBytesOrNull(fullKey._NDA());
      parameters.Q = GetBytesOrNull(fullKey._1Qc());
      parameters.DP = GetBytesOrNull(fullKey._Nwc());
      parameters.DQ = GetBytesOrNull(fullKey._EP());
      parameters.InverseQ = GetBytesOrNull(fullKey._G9A());
    }
  }
  return parameters;
}

/// <summary>
/// Returns the DSA parameters of a key pair object as a DSAParameters
/// object. The result is null if the key holds no DSA key.
/// </summary>
public static object GetDsaParameters(KeyMaterial key)
{
  DsaPrivateKeyPart privateKey = (DsaPrivateKeyPart)key._7mC();
  DsaPublicKeyPart publicKey = (DsaPublicKeyPart)key._rTb();
  if(key._AB().Length <= 0)
  {
    publicKey = null;
  }
  if(!key._Zc())
  {
    privateKey = null;
  }
  return BuildDsaParameters(privateKey, publicKey);
}

/// <summary>
/// Returns the DSA key. A null public key results in a key containing only the private key and vice versa.
/// </summary>
public static object BuildDsaParameters(DsaPrivateKeyPart privateKey, DsaPublicKeyPart publicKey)
{
  // Check for nulls. //
  if(privateKey == null && publicKey == null)
  {
    return null;
  }

  DSAParameters parameters;
  parameters = new DSAParameters();
  DsaDomainParams domain = null;

  // Set public key if there is any. //
  if(publicKey != null)
  {
    parameters.Y = GetBytesOrNull(publicKey._L8b());
    domain = publicKey._V2C();
  }

  // Set private key if there is one. //
  if(privateKey != null)
  {
    parameters.X = GetBytesOrNull(privateKey._iJc());
    // The domain parameters of the private part take precedence over those of the public part.
    domain = privateKey._V2C();
  }

  // Fill in domain parameters. //
  if(domain != null)
  {
    parameters.P = GetBytesOrNull(domain._0CA());
    parameters.G = GetBytesOrNull(domain._lAB());
    parameters.Q = GetBytesOrNull(domain._wHc());
  }
  return parameters;
}


public static object GetEcParameters(KeyMaterial key)
{
  return GetEcKeyParts(key, false);
}

public static object GetEcKeyParts(KeyMaterial key, bool publicOnly)
{
  EcPrivateKeyPart privateKey = publicOnly ? null : (EcPrivateKeyPart)key._7mC();
  EcPublicKeyPart publicKey = (EcPublicKeyPart)key._rTb();
  if(key._AB().Length <= 0)
  {
    publicKey = null;
  }
  if(!key._Zc())
  {
    privateKey = null;
  }
  return BuildEcParameters(privateKey, publicKey);
}

// Returns the EC parameters. //
public static object BuildEcParameters(EcPrivateKeyPart privateKey, EcPublicKeyPart publicKey)
{
  if(privateKey == null && publicKey == null)
  {
    return null;
  }
  AsnKeyBuilder builder = new AsnKeyBuilder();

  // Some values needed. //
  EcCurveParams curve = null;
  int curveId = -1;

  // Do the private key first. //
  if(privateKey != null)
  {
    curve = privateKey._Tyc();
    // The private key's curve id is preferred. The public key resolves its own curve only if no
    // private key set one.
    curveId = EcCurveResolver._CGB(curve);
    builder._CDA = AsnKeyBuilder._fLB(GetBytesOrNull(privateKey._22B()), AsnKeyBuilder._97B(curveId));
  }

  // Do the public key. //
  if(publicKey != null)
  {
    curve = publicKey._Tyc();
    if(curveId == -1)
    {
      curveId = EcCurveResolver._CGB(curve);
    }
    builder._k1A = AsnKeyBuilder._fLB(GetBytesOrNull(publicKey._WKc()._0tC()), AsnKeyBuilder._97B(curveId));
    builder._MpB = AsnKeyBuilder._fLB(GetBytesOrNull(publicKey._WKc()._Jdd()), AsnKeyBuilder._97B(curveId));
  }
  if(curve != null)
  {
    // An unresolved curve throws only when some curve was present. A key with no curve returns a
    // builder with no curve id set.
    if(curveId == -1)
    {
      throw new CacheFormatException(280, "Error decoding key: Unsupported EC algorithm.");
    }
    builder._TCd = curveId;
  }
  return builder;
}

public static object GetEdParameters(KeyMaterial key)
{
  EdPrivateKeyPart privateKey = (EdPrivateKeyPart)key._7mC();
  EdPublicKeyPart publicKey = (EdPublicKeyPart)key._rTb();
  if(key._AB().Length <= 0)
  {
    publicKey = null;
  }
  if(!key._Zc())
  {
    privateKey = null;
  }
  return BuildEdParameters(privateKey, publicKey);
}

// Returns the EdDSA parameters. //
public static object BuildEdParameters(EdPrivateKeyPart privateKey, EdPublicKeyPart publicKey)
{
  if(privateKey == null && publicKey == null)
  {
    return null;
  }
  AsnKeyBuilder builder = new AsnKeyBuilder();

  // Some values needed. //
  EdCurveInfo curve = null;
  int curveId = -1;

  // Do the private key first. //
  if(privateKey != null)
  {
    curve = privateKey._0H();
    curveId = curve._CyA();
    builder._RTC = privateKey._sRC();
  }

  // Do the public key. //
  if(publicKey != null)
  {
    curve = publicKey._uqc();
    if(curveId == -1)
    {
      curveId = curve._CyA();
    }
    builder._IGB = publicKey._Q7C();
  }
  // Unlike EC, this always throws when no curve id was found.
  if(curveId == -1)
  {
    throw new CacheFormatException(280, "Error decoding key: Unsupported EdDSA algorithm.");
  }
  builder._TCd = curveId;
  return builder;
}

/// <summary>
/// This method returns the RSA or DSA public/private key pair in XML String format.
/// </summary>
/// <param name="includePrivate">A boolean variable indicating whether to return only the
/// public portion of the key or both the public and private portions.
/// An argument of true is passed to indicate that the private key
/// is returned as well.
/// </param>
public static string ToXmlKeyValue(KeyMaterial key, bool includePrivate)
{
  if(key == null)
  {
    return "";
  }
  // Key type 1 is exported as RSA and 2 as DSA. Any other type, a null key, or one with no
  // parameters yields an empty string.
  if(key._KlA() == 1)
  {
    object rsaKey = GetRsaParameters(key);
    if(rsaKey == null)
    {
      return "";
    }
    System.Security.Cryptography.RSAParameters rsaParameters = (System.Security.Cryptography.RSAParameters)rsaKey;
    return RsaToXml(rsaParameters, includePrivate);
  }
  if(key._KlA() == 2)
  {
    object dsaKey = GetDsaParameters(key);
    if(dsaKey == null)
    {
      return "";
    }
    System.Security.Cryptography.DSAParameters dsaParameters = (System.Security.Cryptography.DSAParameters)dsaKey;
    return DsaToXml(dsaParameters, includePrivate);
  }
  return "";
}

/// <summary>
/// This method returns the RSA key in XML String format.
/// </summary>
public static string RsaToXml(System.Security.Cryptography.RSAParameters parameters, bool includePrivate)
{
  ArrayHelpers.TextAccumulator xml = new ArrayHelpers.TextAccumulator();

  // Normalize the private key. //
  CryptoHelper.NormalizeRsaParameters(ref parameters);
  xml._ckc("<RSAKeyValue>");
  AppendXmlElement(xml, "Modulus", parameters.Modulus);
  AppendXmlElement(xml, "Exponent", parameters.Exponent);
  if(includePrivate)
  {
    AppendXmlElement(xml, "P", parameters.P);
    AppendXmlElement(xml, "Q", parameters.Q);
    AppendXmlElement(xml, "DP", parameters.DP);
    AppendXmlElement(xml, "DQ", parameters.DQ);
    AppendXmlElement(xml, "InverseQ", parameters.InverseQ);
    AppendXmlElement(xml, "D", parameters.D);
  }
  xml._ckc("</RSAKeyValue>");
  return xml._gZc();
}
/// <summary>
/// This method returns the DSA key in XML String format.
/// </summary>
public static string DsaToXml(System.Security.Cryptography.DSAParameters parameters, bool includePrivate)
{
  // Normalize the keys. //
  CryptoHelper.NormalizeDsaParameters(ref parameters);
  ArrayHelpers.TextAccumulator xml = new ArrayHelpers.TextAccumulator();
  xml._ckc("<DSAKeyValue>");
  AppendXmlElement(xml, "P", parameters.P);
  AppendXmlElement(xml, "Q", parameters.Q);
  AppendXmlElement(xml, "G", parameters.G);
  AppendXmlElement(xml, "Y", parameters.Y);
  AppendXmlElement(xml, "J", parameters.J);
  if(includePrivate)
  {
    AppendXmlElement(xml, "X", parameters.X);
  }
  xml._ckc("</DSAKeyValue>");
  return xml._gZc();
}

private static void AppendXmlElement(ArrayHelpers.TextAccumulator xml, string name, byte[] value)
{
  // Null or empty values produce no element at all, rather than an empty one.
  if(value != null && value.Length > 0)
  {
    xml._ckc("<" + name + ">");
    xml._ckc(TextUtilities._O1b(TextUtilities._awB(value, false)));
    xml._ckc("</" + name + ">");
  }
}

/// <summary>
/// Returns the bytes of the given value, or null if there is no value.
/// </summary>
private static byte[] GetBytesOrNull(BigIntegerValue value)
{
  if(value == null)
  {
    return null;
  }
  return value._yIC();
}

/// <summary>
/// This method reads the contents of a file into a byte array.
/// </summary>
public static byte[] ReadAllFileBytes(string path)
{
  ArrayHelpers.FileReadStream stream = null;
  string message;
  try
  {
    stream = new ArrayHelpers.FileReadStream(path);
  }
  catch(System.IO.IOException)
  {
    message = "Could not open file (" + path + ").";
    throw new CacheFormatException(303, message);
  }
  ArrayHelpers.FileMetadata metadata = new ArrayHelpers.FileMetadata(path);
  // The buffer size comes from the file's length at open time. A file that shrinks before it is
  // fully read is reported as an unexpected EOF.
  byte[] data = new byte[(int)metadata._XKb];
  int read = 0;
  int offset = 0;
  try
  {
    // A read returning 0 ends the loop. A zero-length file gives an empty array.
    while((read = stream._LRA(data, offset, data.Length - offset)) > 0 && offset < data.Length)
    {
      offset += read;
    }
  }
  catch(System.IO.IOException)
  {
    throw new CacheFormatException(305, "Could not read file contents (" + path + ").");
  }
  finally
  {
    // Errors from closing the stream are ignored, so they never mask the read result or read
    // exception.
    try
    {
      stream._mUB();
    }
    catch(System.IO.IOException)
    {
    }
  }
  if(offset < data.Length)
  {
    string eofMessage = "Could not read file contents: Reached unexpected EOF (" +
                        path + ").";
    throw new CacheFormatException(305, eofMessage);
  }
  return data;
}

/// <summary>
/// This method creates a hash of the indicated digest algorithm from the
/// given data. An empty string is returned if the data is null or empty.
/// </summary>
public static string ComputeHashHex(string algorithm, byte[] data)
{
  // If data is null, return empty string.
  if(data == null || data.Length == 0)
  {
    return "";
  }
  // An unknown algorithm or hash failure leaves the empty default, so the result is the hex of
  // zero bytes instead of an exception.
  byte[] hash = EmptyData._r9;

  // Create the hash object.
  try
  {
    System.Security.Cryptography.HashAlgorithm digest = CryptoHelper.CreateHashAlgorithm(algorithm);
    hash = digest.ComputeHash(data);
  }
  catch(System.Exception)
  {
  }
  return TextUtilities._erC(TextUtilities._hLA(8, hash, 0, hash.Length));
}

protected internal static byte[] UnwrapPpkBlob(byte[] data)
{
  ArrayHelpers.ObjectList headers = new ArrayHelpers.ObjectList();
  ArrayHelpers.ObjectList fields = new ArrayHelpers.ObjectList();
  ArrayHelpers.ObjectList payloads = new ArrayHelpers.ObjectList();

  // PPK-style input returns only its first payload. Anything that does not parse is returned
  // unchanged.
  if(_0sC(TextUtilities._O1b(data), headers, fields, payloads))
  {
    return (byte[])payloads[0];
  }

  // Otherwise return the data unchanged.
  return data;
}

/// <summary>
/// Returns the same byte array as the input, but add a leading zero,
/// if the first byte is negative.
/// </summary>
public static byte[] EnsureSignedPadding(byte[] value)
{
  // A leading zero is prepended only when the value would otherwise read as negative, keeping
  // INTEGER encodings positive.
  if(!TextUtilities._fZB(value))
  {
    value = TextUtilities._oqc(1, value);
  }
  return value;
}

/// <summary>
/// Decrypt the specified data with the given password.
/// The method for key derivation is the PBKDF1 function. Note: This method
/// is OpenSSL style.
/// </summary>
public static byte[] DecryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool useZeroIv)
{
  return DecryptPemPrivateKey(data, password, algorithm, salt, useZeroIv, null, 0, null);
}

/// <summary>
/// Decrypt the given data. The method for key derivation
/// is PBKDF1 or PBKDF2 depending on the parameters.
/// </summary>
public static byte[] DecryptPemPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool useZeroIv, string kdf, int iterations, byte[] iv)
{
  // Return data if there is no encryption.
  if(algorithm == null || TextUtilities._wp(algorithm, "none"))
  {
    return data;
  }
  System.Security.Cryptography.SymmetricAlgorithm cipher = null;
  byte[] key = null;
  byte[] zeroIv = null;
  string cipherName = "";
  int keyLength = 0;
  bool splitKey = false;
  System.Security.Cryptography.PaddingMode padding = System.Security.Cryptography.PaddingMode.None;
  if(algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB"))
  {
    cipherName = "3des";
    // GeneralizedTimeTag is reused here only for its value, 24. That is the 3DES key length in
    // bytes (3 × 8).
    keyLength = GeneralizedTimeTag;
    if(algorithm.Equals("DES-EDE3-CBC"))
    {
      padding = System.Security.Cryptography.PaddingMode.PKCS7;
    }
  }
  else
  {
    if(TextUtilities._wp(algorithm, "AES-128-CBC"))
    {
      cipherName = "aes";
      keyLength = AesBlockSize;
      padding = System.Security.Cryptography.PaddingMode.PKCS7;
    }
    else
    {
      if(TextUtilities._wp(algorithm, "AES-256-CBC"))
      {
        cipherName = "aes";
        keyLength = 32;
        padding = System.Security.Cryptography.PaddingMode.PKCS7;
      }
      else
      {
        if(TextUtilities._wp(algorithm, "DES-CBC") || TextUtilities._wp(algorithm, "RC2-CBC"))
        {
          cipherName = TextUtilities._wp(algorithm, "DES-CBC") ? "des" : "rc2";
          // AesBlockSize is reused for its value, 16. The length is split into an 8-byte key and
          // an 8-byte IV further down.
          keyLength = AesBlockSize;
          padding = System.Security.Cryptography.PaddingMode.PKCS7;
          splitKey = true;
        }
        else
        {
          // Unknown algorithm.
          string unknownMessage = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
          throw new CacheFormatException(271, unknownMessage);
        }
      }
    }
  }
  key = new byte[keyLength];
  if(useZeroIv)
  {
    zeroIv = new byte[8];
  }
  try
  {
    // Create cipher.
    cipher = CryptoHelper.CreateSymmetricAlgorithm(cipherName);
  }
  catch(System.Exception ex)
  {
    throw new CacheFormatException(271, CacheFormatException._IiA(ex));
  }
  CryptoHelper.SetCipherMode(cipher, algorithm.EndsWith("CFB", StringComparison.Ordinal) ? System.Security.Cryptography.CipherMode.CFB : System.Security.Cryptography.CipherMode.CBC);
  CryptoHelper.SetPaddingMode(cipher, padding);
  try
  {
    // Check if we can ignore the salt (PBKDF1 vs PBKDF2)
    byte[] effectiveSalt = salt;
    // Only a kdf name containing "hmac" takes the PBKDF2-style path with the full salt. Everything
    // else, including a null or empty kdf, goes through the PBKDF1 path below.
    if(!TextUtilities._HVA(kdf) && kdf.Contains("hmac"))
    {
      key = IntegerConverter._ho(kdf, TextUtilities._cpA(password), effectiveSalt, iterations, key.Length);
    }
    else
    {
      // Throw an exception if we are running in a FIPS approved mode.
      if(EmptyData._xGC)
      {
        throw new CacheFormatException(4001, "PBKDF1 is not supported in FIPS approved mode");
      }

      // We need to have only 8 bytes for the salt.
      if(salt != null && salt.Length > 8)
      {
        effectiveSalt = TextUtilities._ltb(salt, 0, 8);
      }
      PbeCipher pbe = new PbeCipher();
      if(kdf != null)
      {
        pbe._65A(kdf);
      }
      pbe._xHd(password);
      pbe._XIA(effectiveSalt);
      pbe._vB(iterations, key, null, useZeroIv);
    }
    // Without a zero IV the salt doubles as the IV, as in OpenSSL-style encrypted PEM headers. An
    // explicit non-empty iv argument overrides both.
    byte[] ivBytes = useZeroIv ? zeroIv : salt;
    if(iv != null && iv.Length > 0)
    {
      ivBytes = iv;
    }
    // DES-CBC and RC2-CBC derive 16 bytes and split them. The first 8 bytes become the key and the
    // last 8 the IV, replacing any IV chosen above.
    if(splitKey)
    {
      ivBytes = TextUtilities._ltb(key, 8, 8);
      key = TextUtilities._ltb(key, 0, 8);
    }
    object syncLock;
    // CryptoSyncLock is shared by every decrypt path, so at most one decryptor is created and run
    // at a time, whichever key format is being read.
    System.Threading.Monitor.Enter(syncLock = CryptoSyncLock);
    try
    {
      System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor(key, ivBytes);
      data = decryptor.TransformFinalBlock(data, 0, data.Length);
    }
    finally
    {
      System.Threading.Monitor.Exit(syncLock);
    }
  }
  catch(System.Exception ex)
  {
    // The FIPS refusal (code 4001) is rethrown as is, so callers can tell it apart. Every other
    // failure, including a wrong password caught by padding checks, becomes code 271.
    if(ex is CacheFormatException && ((CacheFormatException)ex)._Qo() == 4001)
    {
      throw (CacheFormatException)ex;
    }
    string decryptMessage = "Cannot open certificate store: Could not decrypt data (" +
                        CacheFormatException._IiA(ex) + ").";
    throw new CacheFormatException(ex, 271, decryptMessage);
  }
  return data;
}

/// <summary>
/// Encrypt the given data. The method for key derivation is PBKDF1.
/// This method is used for the OpenSSL PEM key file encoding.
/// </summary>
public static byte[] EncryptPrivateKey(byte[] data, string password, byte[] salt)
{
  return EncryptPemPrivateKey(data, password, "", salt, false, null, 0, null);
}

/// <summary>
/// Encrypt the given data. The method for key derivation
/// is PBKDF1. The default encryption algorithm is DES-EDE3-CBC,
/// if not given.
/// </summary>
public static byte[] EncryptPemPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool useZeroIv, string kdf, int iterations, byte[] iv)
{
  System.Security.Cryptography.SymmetricAlgorithm cipher = null;
  byte[] key = null;
  byte[] zeroIv = null;
  string cipherName = "";
  int keyLength = 0;
  if(TextUtilities._HVA(algorithm) || algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB"))
  {
    cipherName = "3des";
    // An empty or null algorithm selects 3DES here. The CFB check below treats a null algorithm
    // as CBC.
    keyLength = GeneralizedTimeTag;
  }
  else
  {
    if(TextUtilities._wp(algorithm, "AES-128-CBC"))
    {
      cipherName = "aes";
      keyLength = AesBlockSize;
    }
    else
    {
      if(TextUtilities._wp(algorithm, "AES-256-CBC"))
      {
        cipherName = "aes";
        keyLength = 32;
      }
      else
      {
        // Unknown algorithm.
        string unknownMessage = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
        throw new CacheFormatException(271, unknownMessage);
      }
    }
  }
  key = new byte[keyLength];
  if(useZeroIv)
  {
    zeroIv = new byte[8];
  }
  try
  {
    // Create cipher.
    cipher = CryptoHelper.CreateSymmetricAlgorithm(cipherName);
  }
  catch(System.Exception ex)
  {
    throw new CacheFormatException(271, CacheFormatException._IiA(ex));
  }
  CryptoHelper.SetCipherMode(cipher, algorithm != null && algorithm.EndsWith("CFB", StringComparison.Ordinal) ? System.Security.Cryptography.CipherMode.CFB : System.Security.Cryptography.CipherMode.CBC);
  // Encryption uses PKCS7 padding, except for DES-EDE3-CFB, which like decryption uses no
  // padding.
  CryptoHelper.SetPaddingMode(cipher, algorithm != null && algorithm.EndsWith("CFB", StringComparison.Ordinal) ? System.Security.Cryptography.PaddingMode.None : System.Security.Cryptography.PaddingMode.PKCS7);
  try
  {
    PbeCipher pbe = new PbeCipher();
    if(kdf != null)
    {
      pbe._65A(kdf);
    }
    pbe._xHd(password);
    // Same 8-byte salt truncation as decryption, so the derived key matches on both sides. The IV
    // below still uses the full salt unless useZeroIv or iv is given.
    if(salt != null && salt.Length > 8)
    {
      pbe._XIA(TextUtilities._ltb(salt, 0, 8));
    }
    else
    {
      pbe._XIA(salt);
    }
    pbe._vB(iterations, key, null, useZeroIv);
    byte[] ivBytes = useZeroIv ? zeroIv : salt;
    if(iv != null && iv.Length > 0)
    {
      ivBytes = iv;
    }
    System.Security.Cryptography.ICryptoTransform encryptor = cipher.CreateEncryptor(key, ivBytes);
    data = encryptor.TransformFinalBlock(data, 0, data.Length);
  }
  catch(System.Exception ex)
  {
    string encryptMessage = "Could not encrypt data (" + CacheFormatException._IiA(ex) + ").";
    throw new CacheFormatException(271, encryptMessage);
  }
  return data;
}

/// <summary>
/// Encrypt the given data with DES-EDE3-CBC and a random salt, and return
/// it PEM-encoded with the OpenSSL encryption headers.
/// </summary>
public static byte[] EncodePemEncryptedKey(byte[] data, string label, string password)
{
  // The 8 random salt bytes serve as both the PBKDF1 salt and the CBC IV. They are written
  // hex-encoded into the DEK-Info header so the reader can recover both.
  byte[] salt = CryptoHelper.GenerateRandomBytes(8);
  byte[] encrypted = EncryptPrivateKey(data, password, salt);
  string headers = "Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC," +
                    TextUtilities._O1b(TextUtilities._Kk(8, salt, true)) + "\r\n\r\n";
  return TextUtilities._PEB(encrypted, label, 5, 64, headers);
}

/// <summary>
/// Decrypt the given aes256-cbc encrypted private key data. The key and IV
/// are taken from keyAndIv if given; otherwise the key is derived from the
/// passphrase with SHA1 and the IV is zero.
/// </summary>
public static byte[] DecryptOpenSshPrivateKey(byte[] data, byte[] keyAndIv, string passphrase, string algorithm)
{
  // return data if there is no encryption
  if(algorithm != null && !TextUtilities._wp(algorithm, "none"))
  {
    // The algorithm name should not be case sensitive. Convert
    // it to lower case.
    algorithm = algorithm.ToLower(System.Globalization.CultureInfo.InvariantCulture);

    System.Security.Cryptography.SymmetricAlgorithm cipher = null;
 
    if(algorithm.Equals("aes256-cbc"))
    {
      // Create AES Cipher
      try
      {
        cipher = CryptoHelper.CreateSymmetricAlgorithm("aes");
      }
      catch(System.Exception ex)
      {
        throw new CacheFormatException(271, CacheFormatException._IiA(ex));
      }
      CryptoHelper.SetCipherMode(cipher, System.Security.Cryptography.CipherMode.CBC);
      // No padding is used, so data must be a whole multiple of 16 bytes. Otherwise
      // TransformFinalBlock throws, and the error is reported as code 271.
      CryptoHelper.SetPaddingMode(cipher, System.Security.Cryptography.PaddingMode.None);
      try
      {
        // AES256-cbc requires a 256 bit key and a 128 bit iv.
        byte[] key = new byte[32];
        byte[] iv = new byte[AesBlockSize];
        if(keyAndIv != null)
        {
          // keyAndIv must hold at least 48 bytes: 32 key bytes followed by 16 IV bytes.
          ArrayHelpers.ByteBuffer._ueB(keyAndIv, 0, key, 0, 32);
          ArrayHelpers.ByteBuffer._ueB(keyAndIv, 32, iv, 0, AesBlockSize);
        }
        else
        {
          byte[] passphraseBytes = TextUtilities._cpA(passphrase);
          System.Security.Cryptography.HashAlgorithm sha1 = CryptoHelper.CreateHashAlgorithm("SHA1");
 
          // The key is made of two SHA1 hashes, each over a 4-byte
          // counter followed by the passphrase.
          byte[] firstCounter = new byte[4];
          // TransformBlock writes its input copy into key[0..3]. That is harmless only because the
          // hash copy below overwrites those bytes.
          sha1.TransformBlock(firstCounter, 0, 4, key, 0);

          // Example: key = SHA1(00 00 00 00 || passphrase)[0..19] followed by SHA1(00 00 00 01 ||
          // passphrase)[0..11], giving 20 + 12 = 32 bytes.
          sha1.TransformFinalBlock(passphraseBytes, 0, passphraseBytes.Length);

          // copy out the first 20 bytes.
          ThreadHelper._L0A(CryptoHelper.GetHashValue(sha1), 0, key, 0, Sha1DigestLength);
 
          // The hash must be reset before the second counter, or the second digest would continue
          // over the first one's input.
          sha1.Initialize();
          byte[] secondCounter = new byte[4];
          secondCounter[3] = 1;
          // This writes the counter into key[20..23], which the tail copy below then overwrites.
          sha1.TransformBlock(secondCounter, 0, 4, key, Sha1DigestLength);
          sha1.TransformFinalBlock(passphraseBytes, 0, passphraseBytes.Length);
 
          // copy out the remaining 12 bytes.
          ThreadHelper._L0A(CryptoHelper.GetHashValue(sha1), 0, key, Sha1DigestLength, KeyTailLength);
        }
        
        object syncLock;
        System.Threading.Monitor.Enter(syncLock = CryptoSyncLock);
        try
        {
          System.Security.Cryptography.ICryptoTransform decryptor = cipher.CreateDecryptor(key,
                                                                               iv);
          data = decryptor.TransformFinalBlock(data, 0, data.Length);
        }
        finally
        {
          System.Threading.Monitor.Exit(syncLock);
        }
      }
      catch(System.Exception ex)
      {
        string decryptMessage = "Cannot open certificate store: Could not decrypt data (" +
                            CacheFormatException._IiA(ex) + ").";
        throw new CacheFormatException(ex, 271, decryptMessage);
      }
    }
    else
    {
      // Unknown algorithm.
      string unknownMessage = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
      throw new CacheFormatException(271, unknownMessage);
    }
  }
  return data;
}

// RSA PrivateKey ::= SEQUENCE { //
//     version Version, //
//     modulus INTEGER, -- n //
//     publicExponent INTEGER, -- e //
//     privateExponent INTEGER, -- d //
//     prime1 INTEGER, -- p //
//     prime2 INTEGER, -- q //
//     exponent1 INTEGER, -- d mod (p-1) //
//     exponent2 INTEGER, -- d mod (q-1) //
//     coefficient INTEGER, -- (inverse of q) mod p //
//     otherPrimeInfos OtherPrimeInfos OPTIONAL //
// } //
// Standard PKCS #8, unecrypted private key. //
private static PrivateKeyInfo BuildRsaKeyInfo(System.Security.Cryptography.RSAParameters parameters)
{
  // Extract the keys. //
  RsaPrivateKeyStructure rsaKey = new RsaPrivateKeyStructure();
  rsaKey._ouB._NfC = 0;
  rsaKey._oVB._aBA = _cYc(parameters.Modulus);
  rsaKey._BSC._aBA = _cYc(parameters.Exponent);
  rsaKey._sG._aBA = _cYc(parameters.D);
  rsaKey._Rab._aBA = _cYc(parameters.P);
  rsaKey._o0c._aBA = _cYc(parameters.Q);
  rsaKey._l8C._aBA = _cYc(parameters.DP);
  rsaKey._pDC._aBA = _cYc(parameters.DQ);
  rsaKey._if._aBA = _cYc(parameters.InverseQ);
  rsaKey._UNA._b2c = false;
  // The PKCS #8 wrapper is version 0 with the RSA OID and the RSAPrivateKey DER as its octet
  // string.
  return new PrivateKeyInfo() { _ebB = { _NfC = 0 }, _PT = { _FgC = { _L1A = "1.2.840.113549.1.1.1" } }, _Kkb = { _aBA = rsaKey._G4b() }, _x5b = { _b2c = true } };
}

// Standard PKCS #8, unecrypted private key. //
private static PrivateKeyInfo BuildDsaKeyInfo(System.Security.Cryptography.DSAParameters parameters)
{
  // Extract the keys. //
  DsaParameterReader dsaParams = new DsaParameterReader();
  dsaParams._Xgd._aBA = _cYc(parameters.G);
  dsaParams._Q0b._aBA = _cYc(parameters.P);
  dsaParams._wnA._aBA = _cYc(parameters.Q);
  DsaPrivateValue privateValue = new DsaPrivateValue();
  privateValue._aBA = _cYc(parameters.X);
  // DSA domain parameters go into the AlgorithmIdentifier. Only X is placed in the private key
  // octet string.
  return new PrivateKeyInfo() { _ebB = { _NfC = 0 }, _PT = { _FgC = { _L1A = "1.2.840.10040.4.1" }, _MCb = dsaParams }, _Kkb = { _aBA = privateValue._G4b() }, _x5b = { _b2c = true } };
}

// Standard PKCS #8, unecrypted private key. //
private static PrivateKeyInfo BuildEcKeyInfo(AsnKeyBuilder key)
{
  PrivateKeyInfo info = new PrivateKeyInfo();
  info._ebB._NfC = 0; // Version 0. //
  // The first branch stores the raw EdDSA private key. Its version is raised to 1 only when a
  // public key is added as the [1] field.
  if(key._ph())
  {
    Asn1Node publicNode = new Asn1Node();
    publicNode._ftb(key._RTC);
    info._Kkb._aBA = publicNode._ATc();
    info._PT._FgC._L1A = key._wSb();
    info._PT._MCb._b2c = false;
    info._x5b._b2c = false;
    if(key._oLC())
    {
      info._ebB._NfC = 1;
      Asn1Node privateNode = new Asn1Node();
      privateNode._PKc(key._IGB, 129);
      info._uOB = privateNode._ATc();
    }
  }
  else
  {
    Asn1Node node = new Asn1Node();
    node._d0A();
    // Version 1. //
    node._VnB(1);
    byte[] privateBytes = AsnKeyBuilder._fLB(key._CDA, AsnKeyBuilder._97B(key._yt()));
    node._PKc(privateBytes, 4);
    byte[] publicBytes = key._Qhb(false);
    node._TkA(161);
    node._Tgb(publicBytes, 3);
    node._lid();
    node._ylc();
    info._Kkb._aBA = node._ATc();
    AlgorithmIdentifier algorithm = new AlgorithmIdentifier();
    algorithm._L1A = key._wSb();
    // Section 5.1 of RFC 3279 states the algorithm should 
    // always be specified as OID 1.2.840.10045.2.1 
    info._PT._FgC._L1A = "1.2.840.10045.2.1";
    info._PT._MCb = algorithm;
    info._x5b._b2c = true;
  }
  return info;
}


public static byte[] ConvertKey(string keyData, int keyFormat, string outputFormat, int flags, int options, KeyMaterial keyPair, IKeyAlgorithmInfo algorithmInfo, ArrayHelpers.ObjectList extraKeys, int keySize, string password, string keyType)
{
  // Determine the key type, if it was not specified. //
  if(TextUtilities._HVA(keyType))
  {
    // Use RSA, unless one of the public key types is DSA, EC or EdDSA. //
    keyType = "RSA";
    if(keyPair != null && keyPair._UPA().Equals("X957_DSA"))
    {
      keyType = "DSA";
    }
    else
    {
      if(keyPair != null && keyPair._UPA().Equals("IdEcPublicKey"))
      {
        keyType = "ECDSA_P256";
      }
      else
      {
        if(keyPair != null && keyPair._UPA().Equals("EdDSA"))
        {
          keyType = "Ed25519";
        }
        else
        {
          if(algorithmInfo != null && algorithmInfo._H7A().Equals("X957_DSA"))
          {
            keyType = "DSA";
          }
          else
          {
            if(algorithmInfo != null && algorithmInfo._H7A().Equals("IdEcPublicKey"))
            {
              keyType = "ECDSA_P256";
            }
            else
            {
              if(algorithmInfo != null && algorithmInfo._H7A().Equals("EdDSA"))
              {
                keyType = "Ed25519";
              }
            }
          }
        }
      }
    }
  }

  // Create the correct keypair. //
  KeyAlgorithmSpec spec = _sFd(keyType, keySize);
  KeyPairResult result = _2ic(spec, keyData, keyFormat, flags, options, keyPair, extraKeys, password);
  return _HNc(result, outputFormat, spec, keyPair);
}

}

}
