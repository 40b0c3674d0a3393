/*
 * Converts distinguished names and ASN.1 times between text and encoded form, turns a
 * certificate's keys into RSA, DSA, EC or EdDSA parameter objects or XML key documents, and
 * encrypts or decrypts private-key bytes with keys derived from a password. Name parsing and
 * formatting share the DistinguishedNameOids table that the static constructor fills:
 * FindOidByName maps a short name to its OID and LookupOidName maps an OID back. Key export runs
 * in two steps: the Get/To methods read both keys from a CertificateManager and drop whichever
 * side is absent, then the Build methods copy the big numbers into parameter structures that the
 * XML writers turn into text. Both decrypt methods run their cipher transform under the shared
 * SyncLock, and ConvertKeyBlob chains key creation, certificate issuing and ExportPkcs12.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FileSystem;
namespace Certificates;

internal partial class CertificateEncoder
{
	public const int DefaultIterationCount = 99;

	public const int ValueZero = 0;

	public const int ValueOne = 1;

	public const int ValueTwo = 2;

	public const int ValueThree = 3;

	public const int ValueFour = 4;

	public const int ValueFive = 5;

	public const int ValueSix = 6;

	public const int ValueSeven = 7;

	public const int ValueEight = 8;

	public const int ValueNine = 9;

	public const int Secp256k1CurveId = 10;

	public const int CurveBrainpoolP160R1 = 11;

	public const int BitLengthOffset = 12;

	public const int CurveBrainpoolP224R1 = 13;

	public const int Brainpool256CurveId = 14;

	public const int LowNibbleMask = 15;

	public const int AesBlockSize = 16;

	public const int Brainpool512CurveId = 17;

	public const int CurveBrainpoolP160T1 = 18;

	public const int CurveBrainpoolP192T1 = 19;

	public const int CurveBrainpoolP224T1 = 20;

	public const int BcfksText = 21;

	public const int BcfksBinary = 22;

	public const int CurveBrainpoolP384T1 = 23;

	public const int CurveBrainpoolP512T1 = 24;

	public const int NotFound = -1;

	public const int LevelZero = 0;

	public const int LevelOne = 1;

	public const int LevelTwo = 2;

	public const int LevelThree = 3;

	public const int LevelFour = 4;

	public const int ByteMask = byte.MaxValue;

	public const int StartOffset = 0;

	public const int StepOne = 1;

	public const int FlagOne = 1;

	public const int FlagTwo = 2;

	public const int FlagFour = 4;

	public const int FlagEight = 8;

	/// <summary>
	/// Bit masks, highest bit first, paired by index with KeyUsageNames; for example, index 5 holds
	/// mask 4, which pairs with "Certificate Signing".
	/// </summary>
	public static int[] KeyUsageBits = new int[8] { 128, 64, 32, 16, 8, 4, 2, 1 };

	public static string[] KeyUsageNames = new string[8] { "Digital Signatures", "Key Authentication", "Key Encryption", "Data Encryption", "Key Agreement", "Certificate Signing", "Key Signing", "Encryption Only" };

	public static string DecodeErrorMessage = "Error decoding key: The specified password is not correct.";

	public static string FipsErrorMessage = "Cannot open certificate store: PPK version 3 is not supported in FIPS compliance mode.";

	public const string EcdsaP256KeyType = "ecdsa-sha2-nistp256";

	public const string EcdsaP384KeyType = "ecdsa-sha2-nistp384";

	public const string EcdsaP521KeyType = "ecdsa-sha2-nistp521";

	public const string SshRsaName = "ssh-rsa";

	public const string SshDssName = "ssh-dss";

	public const string SshEd25519Name = "ssh-ed25519";

	public const string SshEd448Name = "ssh-ed448";

	public const string OpenSshV1Magic = "openssh-key-v1";

	/// <summary>
	/// Keys are dotted OIDs and values are short names. The table is read and written only through
	/// the PlatformUtil synced helpers, and it is searched in both directions.
	/// </summary>
	protected internal static Hashtable DistinguishedNameOids = new Hashtable();

	public static int CallCount = 0;

	/// <summary>
	/// A semicolon-separated list of file paths.
	/// </summary>
	public const string CaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

	/// <summary>
	/// Guards cipher decryptor creation and the final transform in DecryptPrivateKeyCore and
	/// DecryptOpenSshKey.
	/// </summary>
	private static object SyncLock = new object();

	private const int RsaKeyType = 0;

	private const int DsaKeyType = 1;

	private const int EcKeyType = 2;

	private const int EdKeyType = 3;

	private const int PrivateKeyType = 4;

	private const int PublicKeyType = 5;

	private const int MaxAttempts = 100;

	/// <summary>
	/// Fills the OID to short-name table used for both parsing and formatting. State or province is
	/// written as "S" here. Any name not listed passes through parsing as-is and is formatted as
	/// its dotted OID.
	/// </summary>
	static CertificateEncoder()
	{
		PlatformUtil.SyncedSet(DistinguishedNameOids, "1.2.840.113549.1.9.1", "E");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.3", "CN");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.6", "C");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.7", "L");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.8", "S");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.9", "STREET");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.10", "O");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.11", "OU");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.12", "T");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.17", "PostalCode");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.20", "Phone");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.4", "SN");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.42", "G");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.43", "I");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "0.9.2342.19200300.100.1.25", "DC");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "0.9.2342.19200300.100.1.1", "UID");
		PlatformUtil.SyncedSet(DistinguishedNameOids, "2.5.4.5", "SERIALNUMBER");
	}

	/// <summary>
	/// Tag 24 is the ASN.1 GeneralizedTime tag; every other tag is treated as UTCTime with a
	/// two-digit year.
	/// </summary>
	public static DateTime ParseAsn1Time(int tag, string value)
	{
		if (tag == 24)
		{
			// Only these patterns are accepted, with or without a trailing Z and with up to three
			// fraction digits.
			string[] formats = new string[9] { "yyyyMMddHH", "yyyyMMddHHmm", "yyyyMMddHHmmss", "yyyyMMddHHmmss.fff", "yyyyMMddHHZ", "yyyyMMddHHmmZ", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.ffZ", "yyyyMMddHHmmss.fffZ" };
			return DateParser.ParseExact(value, formats, true);
		}
		// Pivot at 50: "491231235959Z" becomes "20491231235959Z", while a year of 50 or higher is
		// passed on without a century prefix. FormatAsn1Time uses the matching 2050 cut-off, so
		// the times it writes read back to the same year.
		if (StringUtil.ParseInt(StringUtil.Substring(value, 0, 2)) < 50)
		{
			value = "20" + value;
		}
		return DateParser.Parse(value);
	}

	public static string LookupOidName(string oid)
	{
		return (string)PlatformUtil.SyncedGet(DistinguishedNameOids, oid);
	}

	/// <summary>
	/// When quoted is set, the outer quote characters are cut off before the check. The result is
	/// true if the text holds a DN special character or has a leading or trailing space.
	/// </summary>
	public static bool NeedsQuoting(string value, bool quoted)
	{
		if (quoted)
		{
			value = StringUtil.Substring(value, 1, value.Length - 1);
		}
		return value.Contains(",") || value.Contains("+") || value.Contains("=") || value.Contains("#") || value.Contains("<") || value.Contains(">") || value.Contains("\"") || value.StartsWith(" ", StringComparison.Ordinal) || value.EndsWith(" ", StringComparison.Ordinal);
	}

	/// <summary>
	/// Character-level state machine. Key characters are collected, with spaces dropped, until '='.
	/// Value characters are then collected until an unquoted ',' or the end of the string. Each
	/// finished pair becomes its own single-attribute RDN, kept in written order. '+' is not
	/// treated as a separator. An empty string gives an empty sequence.
	/// </summary>
	public static RdnSequence ParseDistinguishedName(string name)
	{
		RdnSequence sequence = new RdnSequence();
		FileSystem.CharAccumulator keyBuilder = new FileSystem.CharAccumulator();
		FileSystem.CharAccumulator valueBuilder = new FileSystem.CharAccumulator();
		bool readingKey = true;
		bool inQuotes = false;
		bool complete = false;
		for (int i = 0; i < name.Length; i++)
		{
			char c = name[i];
			if (readingKey)
			{
				// The first '=' ends the key. Any later '=' goes into the value, because key mode
				// is only re-entered after a comma.
				if (c == '=')
				{
					readingKey = false;
				}
				else if (c != ' ')
				{
					keyBuilder.AppendChar(c);
				}
			}
			else
			{
				// Quote characters are kept in the value and stripped later. Inside quotes a comma
				// does not end the component, so "O=\"a,b\"" stays one attribute.
				if (inQuotes)
				{
					if (c == '"')
					{
						inQuotes = false;
						valueBuilder.AppendChar(c);
					}
					else
					{
						valueBuilder.AppendChar(c);
					}
				}
				else if (c == '"')
				{
					inQuotes = true;
					valueBuilder.AppendChar(c);
				}
				else if (c == ',')
				{
					readingKey = true;
					complete = true;
				}
				else
				{
					valueBuilder.AppendChar(c);
				}
				// The end-of-input check only runs in value mode. Input that ends while still
				// reading a key, such as "CN=a,O", therefore drops that last partial key. A
				// trailing comma and the final character can both set complete, but only one RDN
				// is emitted.
				if (i == name.Length - 1)
				{
					complete = true;
				}
				if (complete)
				{
					ContentInfoSequence attribute = new ContentInfoSequence();
					// An unknown short name, or an OID written as text, is returned unchanged by
					// FindOidByName and stored as the OID.
					string oid = FindOidByName(keyBuilder.GetText());
					string value = valueBuilder.GetText();
					attribute.ContentType.Oid = oid;
					attribute.Content3.Tag = ChooseStringTag(oid, value);
					// Outer quotes are removed, and escaped quotes unescaped, only when the inner
					// text needs quoting. Otherwise the quote characters remain part of the stored
					// value.
					if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal) && NeedsQuoting(value, true))
					{
						value = StringUtil.Substring(value, 1, value.Length - 1);
						if (value.Contains("\\\""))
						{
							value = value.Replace("\\\"", "\"");
						}
					}
					// The byte encoding follows the chosen tag: UTF-8 for UTF8String (12), and
					// ASCII for the PrintableString and IA5String tags.
					attribute.Content3.Content = ((attribute.Content3.Tag == 12) ? StringUtil.GetUtf8Bytes(value) : StringUtil.GetAsciiBytes(value));
					RdnSet rdn = new RdnSet();
					rdn.AddElement(attribute);
					sequence.AddElement(rdn);
					complete = false;
					keyBuilder = new FileSystem.CharAccumulator();
					valueBuilder = new FileSystem.CharAccumulator();
				}
			}
		}
		return sequence;
	}

	/// <summary>
	/// Writes the RDNs in sequence order with OID short names and no hex rendering.
	/// </summary>
	public static string FormatDistinguishedName(RdnSequence sequence)
	{
		return FormatDistinguishedNameWithOids(sequence, false);
	}

	/// <summary>
	/// The reversed flag is passed through; unknown attributes are never rendered as hex here.
	/// </summary>
	public static string FormatDistinguishedNameWithOids(RdnSequence sequence, bool reversed)
	{
		return FormatDistinguishedNameCore(sequence, false, reversed);
	}

	/// <summary>
	/// Decodes DER-encoded name bytes and formats them in sequence order.
	/// </summary>
	public static string FormatDistinguishedNameBytes(byte[] encoded, bool hexUnknown)
	{
		RdnSequence sequence = new RdnSequence();
		sequence.DecodeComplete(encoded);
		return FormatDistinguishedNameReversed(sequence, hexUnknown);
	}

	/// <summary>
	/// Passes hexUnknown and always uses sequence order; the order is not reversed.
	/// </summary>
	public static string FormatDistinguishedNameReversed(RdnSequence sequence, bool hexUnknown)
	{
		return FormatDistinguishedNameCore(sequence, hexUnknown, false);
	}

	/// <summary>
	/// Attributes inside one RDN are joined with a space, and RDNs are joined with ", ". With
	/// reversed set, each RDN is put in front, so [C=US, O=x] gives "O=x, C=US".
	/// </summary>
	public static string FormatDistinguishedNameCore(RdnSequence sequence, bool hexUnknown, bool reversed)
	{
		FileSystem.ObjectList rdns = sequence.Elements;
		string result = "";
		for (int i = 0; i < rdns.Count; i++)
		{
			FileSystem.ObjectList attributes = ((RdnSet)rdns[i]).Elements;
			string rdnText = "";
			for (int j = 0; j < attributes.Count; j++)
			{
				ContentInfoSequence attribute = (ContentInfoSequence)attributes[j];
				string name = attribute.ContentType.Oid;
				string value = "";
				bool known = false;
				if (LookupOidName(name) != null)
				{
					name = LookupOidName(name);
					known = true;
				}
				// An attribute whose OID has no short name, when hexUnknown is set, is written as
				// "#" followed by the hex of the whole encoded value element, tag and length
				// included.
				if (!known & hexUnknown)
				{
					value = "#" + StringUtil.ToHex(attribute.Content3.Encode().Data);
				}
				else
				{
					value = FormatAttributeValue(attribute.Content3);
				}
				// A value containing a comma is wrapped in quotes unless it already starts or ends
				// with one. This keeps the ", " separators unambiguous for ParseDistinguishedName.
				if (value.IndexOf(",", StringComparison.Ordinal) >= 0 && !value.StartsWith("\"", StringComparison.Ordinal) && !value.EndsWith("\"", StringComparison.Ordinal))
				{
					value = "\"" + value + "\"";
				}
				rdnText = rdnText + ((rdnText.Length > 0) ? " " : "") + name + "=" + value;
			}
			if (reversed)
			{
				result = rdnText + ((result.Length > 0) ? ", " : "") + result;
			}
			else
			{
				result = result + ((result.Length > 0) ? ", " : "") + rdnText;
			}
		}
		return result;
	}

	/// <summary>
	/// Tag 30 (BMPString) is decoded as UTF-16BE and tag 12 as UTF-8. Every other string tag is
	/// read as ASCII.
	/// </summary>
	private static string FormatAttributeValue(Asn1Element element)
	{
		if (element.Tag == 30)
		{
			return StringUtil.DecodeString(element.Content, "UTF-16BE");
		}
		if (element.Tag == 12)
		{
			return StringUtil.DecodeUtf8(element.Content);
		}
		return StringUtil.DecodeAscii(element.Content);
	}

	private static string FindOidByName(string name)
	{
		IEnumerator keys = PlatformUtil.DictionaryKeys(DistinguishedNameOids);
		while (keys.MoveNext())
		{
			string oid = (string)keys.Current;
			string shortName = (string)PlatformUtil.SyncedGet(DistinguishedNameOids, oid);
			if (StringUtil.EqualsIgnoreCase(name, shortName))
			{
				return oid;
			}
		}
		return name;
	}

	/// <summary>
	/// Chooses the ASN.1 string type for a parsed value.
	/// </summary>
	private static int ChooseStringTag(string oid, string value)
	{
		// These four OIDs, which include the E and DC attributes, always get IA5String (22),
		// whatever the value holds.
		if (oid.Equals("1.2.840.113549.1.9.1") || oid.Equals("0.9.2342.19200300.100.1.25") || oid.Equals("0.9.2342.19200300.100.1.3") || oid.Equals("1.2.840.113549.1.9.2"))
		{
			return 22;
		}
		// PrintableString (19) is chosen only when every character is a letter, a digit or one of
		// the listed punctuation marks. "Acme, Inc." gives 19, while "a@b" or any non-ASCII letter
		// gives UTF8String (12). An empty value gives 19.
		bool printable = true;
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			switch (c)
			{
			case ' ':
			case '\'':
			case '(':
			case ')':
			case '+':
			case ',':
			case '-':
			case '.':
			case '/':
			case ':':
			case '=':
			case '?':
				continue;
			}
			if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
			{
				continue;
			}
			printable = false;
			break;
		}
		if (!printable)
		{
			return 12;
		}
		return 19;
	}

	/// <summary>
	/// The tag is returned through the first element of the array, so the caller must pass an array
	/// with at least one element.
	/// </summary>
	public static string FormatAsn1Time(DateTime time, int[] tag)
	{
		string shortForm = time.ToString("yyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
		string longForm = time.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
		// Years before 2050 use UTCTime (23) with a two-digit year; later years use
		// GeneralizedTime (24) with four digits. Both forms end in Z.
		if (time.Year < 2050)
		{
			tag[0] = 23;
			return shortForm;
		}
		tag[0] = 24;
		return longForm;
	}

	public static object GetRsaKeyParameters(CertificateManager certificate)
	{
		return ToRsaParameters(certificate, false);
	}

	/// <summary>
	/// Passing publicOnly skips the private key before any checks run.
	/// </summary>
	public static object ToRsaParameters(CertificateManager certificate, bool publicOnly)
	{
		ISessionContext privateKey = (publicOnly ? null : ((ISessionContext)certificate.GetPrivateKey()));
		RsaPublicKey publicKey = (RsaPublicKey)certificate.GetPublicKey();
		// An empty private-key string drops the public key, and a certificate without a private
		// key drops the private key. Either side left null is then ignored by BuildRsaParameters.
		if (certificate.GetPrivateKeyString().Length == 0)
		{
			publicKey = null;
		}
		if (!certificate.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildRsaParameters(privateKey, publicKey);
	}

	/// <summary>
	/// Returns a boxed RSAParameters, or null when both keys are null; callers cast the result.
	/// </summary>
	public static object BuildRsaParameters(ISessionContext privateKey, RsaPublicKey publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		RSAParameters parameters = default(RSAParameters);
		if (publicKey != null)
		{
			parameters.Modulus = ToByteArray(publicKey.GetSourceToken());
			parameters.Exponent = ToByteArray(publicKey.GetPublicExponent());
		}
		// The private key is applied after the public key, so its modulus wins. The exponent and
		// CRT values are only filled when the private key also implements IExtendedContext;
		// otherwise they keep the public-key values or stay null.
		if (privateKey != null)
		{
			parameters.Modulus = ToByteArray(privateKey.GetSourceToken());
			parameters.D = ToByteArray(privateKey.GetSessionHandle());
			if (privateKey is IExtendedContext)
			{
				IExtendedContext extended = (IExtendedContext)privateKey;
				parameters.Exponent = ToByteArray(extended.GetSourceHandle());
				parameters.P = ToByteArray(extended.GetTargetHandle());
				parameters.Q = ToByteArray(extended.GetRoutingHandle());
				parameters.DP = ToByteArray(extended.GetAuthHandle());
				parameters.DQ = ToByteArray(extended.GetTokenHandle());
				parameters.InverseQ = ToByteArray(extended.GetFallbackHandle());
			}
		}
		return parameters;
	}

	public static object GetDsaKeyParameters(CertificateManager certificate)
	{
		IStreamContext privateKey = (IStreamContext)certificate.GetPrivateKey();
		DsaPublicKey publicKey = (DsaPublicKey)certificate.GetPublicKey();
		if (certificate.GetPrivateKeyString().Length == 0)
		{
			publicKey = null;
		}
		if (!certificate.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildDsaParameters(privateKey, publicKey);
	}

	/// <summary>
	/// The public key supplies Y, and the private key supplies X. The domain values P, G and Q come
	/// from whichever key was applied last, which is the private key's domain when both are
	/// present. J is never set here.
	/// </summary>
	public static object BuildDsaParameters(IStreamContext privateKey, DsaPublicKey publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		DSAParameters parameters = default(DSAParameters);
		IHandleResolver domain = null;
		if (publicKey != null)
		{
			parameters.Y = ToByteArray(publicKey.GetPublicValue());
			domain = publicKey.GetParameters();
		}
		if (privateKey != null)
		{
			parameters.X = ToByteArray(privateKey.GetStreamContext());
			domain = privateKey.GetParameters();
		}
		if (domain != null)
		{
			parameters.P = ToByteArray(domain.ResolveConnection());
			parameters.G = ToByteArray(domain.ResolveChannel());
			parameters.Q = ToByteArray(domain.ResolveSession());
		}
		return parameters;
	}

	public static object GetEcKeyParameters(CertificateManager certificate)
	{
		return ToEcParameters(certificate, false);
	}

	public static object ToEcParameters(CertificateManager certificate, bool publicOnly)
	{
		IConnectionResolver privateKey = (publicOnly ? null : ((IConnectionResolver)certificate.GetPrivateKey()));
		IRecordSourceProvider publicKey = (IRecordSourceProvider)certificate.GetPublicKey();
		if (certificate.GetPrivateKeyString().Length == 0)
		{
			publicKey = null;
		}
		if (!certificate.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildEcParameters(privateKey, publicKey);
	}

	/// <summary>
	/// Returns null when both keys are null. Otherwise the curve ID is taken from the private key's
	/// domain first, and from the public key only if it is still -1.
	/// </summary>
	public static object BuildEcParameters(IConnectionResolver privateKey, IRecordSourceProvider publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		EcParameters parameters = new EcParameters();
		EcDomainParameters domain = null;
		int curveId = -1;
		if (privateKey != null)
		{
			domain = privateKey.GetDomainParameters();
			curveId = EcKeyData.GetCurveIdOf(domain);
			// Each value is left-padded to the field size of the chosen curve, so short big-number
			// encodings reach a fixed width.
			parameters.PrivateValue = EcParameters.PadLeft(ToByteArray(privateKey.GetConnectionHandle()), EcParameters.GetFieldSize(curveId));
		}
		if (publicKey != null)
		{
			domain = publicKey.GetDomainParameters();
			if (curveId == -1)
			{
				curveId = EcKeyData.GetCurveIdOf(domain);
			}
			parameters.PublicX = EcParameters.PadLeft(ToByteArray(publicKey.GetRecordSet().GetX()), EcParameters.GetFieldSize(curveId));
			parameters.PublicY = EcParameters.PadLeft(ToByteArray(publicKey.GetRecordSet().GetY()), EcParameters.GetFieldSize(curveId));
		}
		// If a domain was found but does not map to a known curve, the method throws rather than
		// returning parameters with curve -1.
		if (domain != null)
		{
			if (curveId == -1)
			{
				throw new QuicException(280, "Error decoding key: Unsupported EC algorithm.");
			}
			parameters.CurveId = curveId;
		}
		return parameters;
	}

	public static object GetEdKeyParameters(CertificateManager certificate)
	{
		EdDsaPrivateKey privateKey = (EdDsaPrivateKey)certificate.GetPrivateKey();
		EdDsaPublicKey publicKey = (EdDsaPublicKey)certificate.GetPublicKey();
		if (certificate.GetPrivateKeyString().Length == 0)
		{
			publicKey = null;
		}
		if (!certificate.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildEdParameters(privateKey, publicKey);
	}

	/// <summary>
	/// Follows the same order as BuildEcParameters: the private key's algorithm ID first, then the
	/// public key's. Raw key bytes are stored without padding. An ID of -1 from GetAlgorithm
	/// throws.
	/// </summary>
	public static object BuildEdParameters(EdDsaPrivateKey privateKey, EdDsaPublicKey publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		EcParameters parameters = new EcParameters();
		EdDsaAlgorithm algorithm = null;
		int curveId = -1;
		if (privateKey != null)
		{
			algorithm = privateKey.GetAlgorithm();
			curveId = algorithm.GetAlgorithm();
			parameters.PrivateKey = privateKey.GetPrivateKeyBytes();
		}
		if (publicKey != null)
		{
			algorithm = publicKey.GetAlgorithm();
			if (curveId == -1)
			{
				curveId = algorithm.GetAlgorithm();
			}
			parameters.PublicKey = publicKey.GetKeyBytes();
		}
		if (curveId == -1)
		{
			throw new QuicException(280, "Error decoding key: Unsupported EdDSA algorithm.");
		}
		parameters.CurveId = curveId;
		return parameters;
	}

	/// <summary>
	/// Algorithm code 1 is exported as RSA and code 2 as DSA. Any other code, a null certificate,
	/// or a certificate without usable keys gives an empty string.
	/// </summary>
	public static string ExportPublicKeyXml(CertificateManager certificate, bool includePrivate)
	{
		if (certificate == null)
		{
			return "";
		}
		if (certificate.GetKeyAlgorithmCode() == 1)
		{
			object rsaParameters = GetRsaKeyParameters(certificate);
			if (rsaParameters == null)
			{
				return "";
			}
			return RsaToXml((RSAParameters)rsaParameters, includePrivate);
		}
		if (certificate.GetKeyAlgorithmCode() == 2)
		{
			object dsaParameters = GetDsaKeyParameters(certificate);
			if (dsaParameters == null)
			{
				return "";
			}
			return DsaToXml((DSAParameters)dsaParameters, includePrivate);
		}
		return "";
	}

	/// <summary>
	/// Parameters are normalized before writing. Elements appear in the order Modulus, Exponent,
	/// then P, Q, DP, DQ, InverseQ and D only when includePrivate is set. Null or empty fields are
	/// left out entirely.
	/// </summary>
	public static string RsaToXml(RSAParameters parameters, bool includePrivate)
	{
		FileSystem.CharAccumulator builder = new FileSystem.CharAccumulator();
		CryptoCompat.NormalizeRsaParameters(ref parameters);
		builder.Append("<RSAKeyValue>");
		WriteXmlElement(builder, "Modulus", parameters.Modulus);
		WriteXmlElement(builder, "Exponent", parameters.Exponent);
		if (includePrivate)
		{
			WriteXmlElement(builder, "P", parameters.P);
			WriteXmlElement(builder, "Q", parameters.Q);
			WriteXmlElement(builder, "DP", parameters.DP);
			WriteXmlElement(builder, "DQ", parameters.DQ);
			WriteXmlElement(builder, "InverseQ", parameters.InverseQ);
			WriteXmlElement(builder, "D", parameters.D);
		}
		builder.Append("</RSAKeyValue>");
		return builder.GetText();
	}

	/// <summary>
	/// Writes P, Q, G, Y and J, plus X when includePrivate is set. Empty fields are omitted by
	/// WriteXmlElement.
	/// </summary>
	public static string DsaToXml(DSAParameters parameters, bool includePrivate)
	{
		CryptoCompat.NormalizeDsaParameters(ref parameters);
		FileSystem.CharAccumulator builder = new FileSystem.CharAccumulator();
		builder.Append("<DSAKeyValue>");
		WriteXmlElement(builder, "P", parameters.P);
		WriteXmlElement(builder, "Q", parameters.Q);
		WriteXmlElement(builder, "G", parameters.G);
		WriteXmlElement(builder, "Y", parameters.Y);
		WriteXmlElement(builder, "J", parameters.J);
		if (includePrivate)
		{
			WriteXmlElement(builder, "X", parameters.X);
		}
		builder.Append("</DSAKeyValue>");
		return builder.GetText();
	}

	/// <summary>
	/// Writes a base64 body inside the named element, or nothing at all when the value is null or
	/// empty.
	/// </summary>
	private static void WriteXmlElement(FileSystem.CharAccumulator builder, string name, byte[] value)
	{
		if (value != null && value.Length != 0)
		{
			builder.Append("<" + name + ">");
			builder.Append(StringUtil.BytesToString(StringUtil.Base64Encode(value, false)));
			builder.Append("</" + name + ">");
		}
	}

	/// <summary>
	/// Null in, null out, so missing key parts stay null in the parameter structures.
	/// </summary>
	private static byte[] ToByteArray(BigNumber number)
	{
		if (number == null)
		{
			return null;
		}
		return number.ToUnsignedBytes();
	}

	/// <summary>
	/// Opening the reader is attempted first, so a missing file fails with code 303 before its size
	/// is read. The buffer is sized from the file length at that moment.
	/// </summary>
	public static byte[] ReadAllFileBytes(string path)
	{
		FileSystem.FileReader reader = null;
		byte[] result;
		int read;
		int total;
		try
		{
			reader = new FileReader(path);
		}
		catch (IOException)
		{
			string message = "Could not open file (" + path + ").";
			throw new QuicException(303, message);
		}
		FileHandle file = new FileHandle(path);
		result = new byte[(int)file.Size];
		read = 0;
		total = 0;
		try
		{
			// The loop ends when a read returns 0 or fills the buffer. Errors on close are ignored
			// so that the read result or read error is what the caller sees.
			while ((read = reader.Read(result, total, result.Length - total)) > 0 && total < result.Length)
			{
				total += read;
			}
		}
		catch (IOException)
		{
			throw new QuicException(305, "Could not read file contents (" + path + ").");
		}
		finally
		{
			try
			{
				reader.Close();
			}
			catch (IOException)
			{
			}
		}
		// A file that returns fewer bytes than its reported size is treated as an error instead of
		// being returned partly filled.
		if (total < result.Length)
		{
			string message2 = "Could not read file contents: Reached unexpected EOF (" + path + ").";
			throw new QuicException(305, message2);
		}
		return result;
	}

	/// <summary>
	/// Returns an empty string for null or empty data. A hashing failure, such as an unknown
	/// algorithm name, is swallowed, and the empty default digest is encoded instead.
	/// </summary>
	public static string ComputeHashHex(string algorithm, byte[] data)
	{
		if (data == null || data.Length == 0)
		{
			return "";
		}
		byte[] hash = ConfigurableProvider.EmptyBytes;
		try
		{
			hash = CryptoCompat.CreateHashAlgorithm(algorithm).ComputeHash(data);
		}
		catch (Exception)
		{
		}
		return StringUtil.DecodeAscii(StringUtil.EncodeRange(8, hash, 0, hash.Length));
	}

	/// <summary>
	/// When the bytes parse as PEM, the body of the first block is returned and any later blocks
	/// are ignored. Otherwise the input is returned unchanged.
	/// </summary>
	protected internal static byte[] UnwrapPrivateKeyBlob(byte[] blob)
	{
		FileSystem.ObjectList types = new FileSystem.ObjectList();
		FileSystem.ObjectList headers = new FileSystem.ObjectList();
		FileSystem.ObjectList bodies = new FileSystem.ObjectList();
		if (ParsePemBlocks(StringUtil.BytesToString(blob), types, headers, bodies))
		{
			return (byte[])bodies[0];
		}
		return blob;
	}

	/// <summary>
	/// Prepends one byte via PrependZeros when HasLeadingByte is false; otherwise the array is
	/// returned as given.
	/// </summary>
	public static byte[] EnsureLeadingByte(byte[] data)
	{
		if (!StringUtil.HasLeadingByte(data))
		{
			data = StringUtil.PrependZeros(1, data);
		}
		return data;
	}

	/// <summary>
	/// Uses the PBKDF1 path with iteration count 0, the default hash, and the salt as IV unless
	/// deriveIv is set.
	/// </summary>
	public static byte[] DecryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool deriveIv)
	{
		return DecryptPrivateKeyCore(data, password, algorithm, salt, deriveIv, null, 0, null);
	}

	public static byte[] DecryptPrivateKeyCore(byte[] data, string password, string algorithm, byte[] salt, bool deriveIv, string hashName, int iterations, byte[] explicitIv)
	{
		// A null algorithm or "none" (case-insensitive) returns the data unchanged.
		if (algorithm != null && !StringUtil.EqualsIgnoreCase(algorithm, "none"))
		{
			SymmetricAlgorithm cipher = null;
			byte[] key = null;
			byte[] derivedIv = null;
			string cipherName = "";
			int keyLength = 0;
			bool splitKey = false;
			PaddingMode padding = PaddingMode.None;
			// The 3DES names are matched case-sensitively. Of them, only DES-EDE3-CBC uses PKCS7
			// padding; 3des-cbc and DES-EDE3-CFB use no padding, so their input must fill whole
			// blocks.
			if (algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB"))
			{
				cipherName = "3des";
				keyLength = 24;
				if (algorithm.Equals("DES-EDE3-CBC"))
				{
					padding = PaddingMode.PKCS7;
				}
			}
			else if (StringUtil.EqualsIgnoreCase(algorithm, "AES-128-CBC"))
			{
				cipherName = "aes";
				keyLength = 16;
				padding = PaddingMode.PKCS7;
			}
			else if (StringUtil.EqualsIgnoreCase(algorithm, "AES-256-CBC"))
			{
				cipherName = "aes";
				keyLength = 32;
				padding = PaddingMode.PKCS7;
			}
			else
			{
				// DES-CBC and RC2-CBC derive 16 bytes: the first 8 become the key and the last 8
				// become the IV, replacing any salt, derived or explicit IV. Any other name throws
				// code 271.
				if (!StringUtil.EqualsIgnoreCase(algorithm, "DES-CBC") && !StringUtil.EqualsIgnoreCase(algorithm, "RC2-CBC"))
				{
					string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
					throw new QuicException(271, message);
				}
				cipherName = (StringUtil.EqualsIgnoreCase(algorithm, "DES-CBC") ? "des" : "rc2");
				keyLength = 16;
				padding = PaddingMode.PKCS7;
				splitKey = true;
			}
			key = new byte[keyLength];
			if (deriveIv)
			{
				derivedIv = new byte[8];
			}
			try
			{
				cipher = CryptoCompat.CreateSymmetricAlgorithm(cipherName);
			}
			catch (Exception ex)
			{
				throw new QuicException(271, QuicException.GetMessage(ex));
			}
			CryptoCompat.SetSymmetricMode(cipher, algorithm.EndsWith("CFB", StringComparison.Ordinal) ? CipherMode.CFB : CipherMode.CBC);
			CryptoCompat.SetSymmetricPadding(cipher, padding);
			try
			{
				byte[] keySalt = salt;
				byte[] iv;
				// A hash name containing "hmac" selects PBKDF2 over the full salt and password
				// bytes. Any other value, including null, falls back to PBKDF1.
				if (!StringUtil.IsNullOrEmpty(hashName) && hashName.Contains("hmac"))
				{
					key = CryptoCompat.DeriveKeyPbkdf2(iterations, hashName, StringUtil.GetBytes(password), keySalt, key.Length);
				}
				else
				{
					// PBKDF1 is refused in FIPS mode. This exception carries code 4001 and is
					// rethrown unchanged by the catch below.
					if (ConfigurableProvider.UseFipsCompliance)
					{
						throw new QuicException(4001, "PBKDF1 is not supported in FIPS approved mode");
					}
					// PBKDF1 uses at most the first 8 salt bytes. For AES-128-CBC with a 16-byte
					// salt, the key comes from bytes 0 to 7, while the IV below is still all 16
					// bytes.
					if (salt != null && salt.Length > 8)
					{
						keySalt = StringUtil.SubArray(salt, 0, 8);
					}
					Pbkdf1KeyDerivation derivation = new Pbkdf1KeyDerivation();
					if (hashName != null)
					{
						derivation.SetHashName(hashName);
					}
					derivation.SetPassword(password);
					derivation.SetSalt(keySalt);
					derivation.DeriveKeyAndIvCore(iterations, key, null, deriveIv);
				}
				iv = (deriveIv ? derivedIv : salt);
				// A non-empty explicit IV takes precedence over both the salt and the derived IV.
				if (explicitIv != null && explicitIv.Length != 0)
				{
					iv = explicitIv;
				}
				if (splitKey)
				{
					iv = StringUtil.SubArray(key, 8, 8);
					key = StringUtil.SubArray(key, 0, 8);
				}
				// Decryptor creation and the transform are serialized on the shared lock.
				lock (SyncLock)
				{
					data = cipher.CreateDecryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
				}
			}
			catch (Exception ex2)
			{
				// Every other failure, including a wrong password that yields bad padding, is
				// wrapped as code 271 with the original exception kept as the inner exception.
				if (ex2 is QuicException && ((QuicException)ex2).GetCode() == 4001)
				{
					throw (QuicException)ex2;
				}
				string message2 = "Cannot open certificate store: Could not decrypt data (" + QuicException.GetMessage(ex2) + ").";
				throw new QuicException(ex2, 271, message2);
			}
		}
		return data;
	}

	/// <summary>
	/// Empty algorithm means 3DES-CBC with PKCS7. The salt is used both for PBKDF1 and as the IV.
	/// </summary>
	public static byte[] EncryptPrivateKey(byte[] data, string password, byte[] salt)
	{
		return EncryptPrivateKeyCore(data, password, "", salt, false, null, 0, null);
	}

	public static byte[] EncryptPrivateKeyCore(byte[] data, string password, string algorithm, byte[] salt, bool deriveIv, string hashName, int iterations, byte[] explicitIv)
	{
		SymmetricAlgorithm cipher = null;
		byte[] key = null;
		byte[] derivedIv = null;
		string cipherName = "";
		int keyLength = 0;
		// Null or empty selects 3DES. DES-CBC and RC2-CBC are not accepted for encryption and
		// throw code 271.
		if (StringUtil.IsNullOrEmpty(algorithm) || algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB"))
		{
			cipherName = "3des";
			keyLength = 24;
		}
		else if (StringUtil.EqualsIgnoreCase(algorithm, "AES-128-CBC"))
		{
			cipherName = "aes";
			keyLength = 16;
		}
		else
		{
			if (!StringUtil.EqualsIgnoreCase(algorithm, "AES-256-CBC"))
			{
				string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
				throw new QuicException(271, message);
			}
			cipherName = "aes";
			keyLength = 32;
		}
		key = new byte[keyLength];
		if (deriveIv)
		{
			derivedIv = new byte[8];
		}
		try
		{
			cipher = CryptoCompat.CreateSymmetricAlgorithm(cipherName);
		}
		catch (Exception ex)
		{
			throw new QuicException(271, QuicException.GetMessage(ex));
		}
		CryptoCompat.SetSymmetricMode(cipher, (algorithm != null && algorithm.EndsWith("CFB", StringComparison.Ordinal)) ? CipherMode.CFB : CipherMode.CBC);
		// Padding depends only on the CFB suffix: CFB gets none, and every other mode gets PKCS7.
		CryptoCompat.SetSymmetricPadding(cipher, (algorithm != null && algorithm.EndsWith("CFB", StringComparison.Ordinal)) ? PaddingMode.None : PaddingMode.PKCS7);
		try
		{
			// Always derives with PBKDF1; hashName only picks its digest. Key derivation uses at
			// most 8 salt bytes.
			Pbkdf1KeyDerivation derivation = new Pbkdf1KeyDerivation();
			if (hashName != null)
			{
				derivation.SetHashName(hashName);
			}
			derivation.SetPassword(password);
			if (salt != null && salt.Length > 8)
			{
				derivation.SetSalt(StringUtil.SubArray(salt, 0, 8));
			}
			else
			{
				derivation.SetSalt(salt);
			}
			derivation.DeriveKeyAndIvCore(iterations, key, null, deriveIv);
			// As with decryption, the IV is the full untruncated salt unless deriveIv is set or a
			// non-empty explicit IV is given.
			byte[] iv = (deriveIv ? derivedIv : salt);
			if (explicitIv != null && explicitIv.Length != 0)
			{
				iv = explicitIv;
			}
			data = cipher.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
		}
		catch (Exception ex2)
		{
			string message2 = "Could not encrypt data (" + QuicException.GetMessage(ex2) + ").";
			throw new QuicException(271, message2);
		}
		return data;
	}

	/// <summary>
	/// Encrypts with 3DES-CBC under a random 8-byte salt and writes Proc-Type and DEK-Info headers
	/// carrying that salt. DecryptPrivateKey can then reverse it with algorithm DES-EDE3-CBC and
	/// the same salt.
	/// </summary>
	public static byte[] EncryptPemBlock(byte[] data, string label, string password)
	{
		byte[] salt = CryptoCompat.GenerateRandomBytes(8);
		byte[] encrypted = EncryptPrivateKey(data, password, salt);
		string headers = "Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC," + StringUtil.BytesToString(StringUtil.Encode(8, salt, true)) + "\r\n\r\n";
		return StringUtil.PemEncode(encrypted, label, 5, 64, headers);
	}

	/// <summary>
	/// Only aes256-cbc is accepted, matched case-insensitively. Null or "none" returns the data
	/// unchanged. No padding is removed, so the input length must be a multiple of 16.
	/// </summary>
	public static byte[] DecryptOpenSshKey(byte[] data, byte[] keyAndIv, string password, string algorithm)
	{
		if (algorithm != null && !StringUtil.EqualsIgnoreCase(algorithm, "none"))
		{
			algorithm = algorithm.ToLower(CultureInfo.InvariantCulture);
			SymmetricAlgorithm cipher = null;
			if (algorithm.Equals("aes256-cbc"))
			{
				try
				{
					cipher = CryptoCompat.CreateSymmetricAlgorithm("aes");
				}
				catch (Exception ex)
				{
					throw new QuicException(271, QuicException.GetMessage(ex));
				}
				CryptoCompat.SetSymmetricMode(cipher, CipherMode.CBC);
				CryptoCompat.SetSymmetricPadding(cipher, PaddingMode.None);
				try
				{
					byte[] key = new byte[32];
					byte[] iv = new byte[16];
					// When keyAndIv is supplied it must hold at least 48 bytes: bytes 0 to 31 are
					// the key and bytes 32 to 47 are the IV.
					if (keyAndIv != null)
					{
						FileSystem.StreamUtil.CopyArray(keyAndIv, 0, key, 0, 32);
						FileSystem.StreamUtil.CopyArray(keyAndIv, 32, iv, 0, 16);
					}
					else
					{
						// Without keyAndIv, the key is built from password digests and the IV
						// stays 16 zero bytes. Bytes 0 to 19 are SHA-1 of the counter 0 followed
						// by the password, and bytes 20 to 31 are the first 12 bytes of SHA-1 of
						// the counter 1 followed by the password.
						byte[] passwordBytes = StringUtil.GetBytes(password);
						HashAlgorithm hash = CryptoCompat.CreateHashAlgorithm("SHA1");
						// TransformBlock also copies its 4 input bytes into key as output, but the
						// CopyBytes calls after each digest overwrite those positions.
						hash.TransformBlock(new byte[4], 0, 4, key, 0);
						hash.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);
						PlatformUtil.CopyBytes(CryptoCompat.GetHashValue(hash), 0, key, 0, 20);
						// Resets the hash so the second digest does not carry over state from the
						// first.
						hash.Initialize();
						hash.TransformBlock(new byte[4] { 0, 0, 0, 1 }, 0, 4, key, 20);
						hash.TransformFinalBlock(passwordBytes, 0, passwordBytes.Length);
						PlatformUtil.CopyBytes(CryptoCompat.GetHashValue(hash), 0, key, 20, 12);
					}
					lock (SyncLock)
					{
						data = cipher.CreateDecryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
					}
				}
				catch (Exception ex2)
				{
					string message = "Cannot open certificate store: Could not decrypt data (" + QuicException.GetMessage(ex2) + ").";
					throw new QuicException(ex2, 271, message);
				}
			}
			else
			{
				string message2 = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
				throw new QuicException(271, message2);
			}
		}
		return data;
	}

	/// <summary>
	/// Builds a record with version 0, the RSA algorithm OID, and an octet payload holding the DER
	/// RSA private key. All eight numbers pass through EnsurePositiveInteger.
	/// </summary>
	private static CertificationRequest BuildRsaSubjectPublicKeyInfo(RSAParameters parameters)
	{
		RsaPrivateKey rsaKey = new RsaPrivateKey();
		rsaKey.Version.IntValue = 0;
		rsaKey.Modulus.Content = EnsurePositiveInteger(parameters.Modulus);
		rsaKey.PublicExponent.Content = EnsurePositiveInteger(parameters.Exponent);
		rsaKey.PrivateExponent.Content = EnsurePositiveInteger(parameters.D);
		rsaKey.Prime1.Content = EnsurePositiveInteger(parameters.P);
		rsaKey.Prime2.Content = EnsurePositiveInteger(parameters.Q);
		rsaKey.Exponent1.Content = EnsurePositiveInteger(parameters.DP);
		rsaKey.Exponent2.Content = EnsurePositiveInteger(parameters.DQ);
		rsaKey.Coefficient.Content = EnsurePositiveInteger(parameters.InverseQ);
		// Suppresses the optional other-primes field so that a two-prime key is encoded.
		rsaKey.OtherPrimes.AllowEncoding = false;
		return new CertificationRequest
		{
			Version = 
			{
				IntValue = 0
			},
			Subject = 
			{
				Algorithm = 
				{
					Oid = "1.2.840.113549.1.1.1"
				}
			},
			PublicKeyInfo = 
			{
				Content = rsaKey.GetBytes()
			},
			Attributes = 
			{
				AllowEncoding = true
			}
		};
	}

	/// <summary>
	/// The algorithm identifier carries the DSA domain parameters P, Q and G. The payload is only
	/// the INTEGER X; Y is not stored.
	/// </summary>
	private static CertificationRequest BuildDsaSubjectPublicKeyInfo(DSAParameters parameters)
	{
		DsaParameters domain = new DsaParameters();
		domain.G.Content = EnsurePositiveInteger(parameters.G);
		domain.P.Content = EnsurePositiveInteger(parameters.P);
		domain.Q.Content = EnsurePositiveInteger(parameters.Q);
		SignedInteger privateValue = new SignedInteger();
		privateValue.Content = EnsurePositiveInteger(parameters.X);
		return new CertificationRequest
		{
			Version = 
			{
				IntValue = 0
			},
			Subject = 
			{
				Algorithm = 
				{
					Oid = "1.2.840.10040.4.1"
				},
				Parameters = domain
			},
			PublicKeyInfo = 
			{
				Content = privateValue.GetBytes()
			},
			Attributes = 
			{
				AllowEncoding = true
			}
		};
	}

	private static CertificationRequest BuildEcSubjectPublicKeyInfo(EcParameters parameters)
	{
		CertificationRequest request = new CertificationRequest();
		request.Version.IntValue = 0;
		// For Edwards curves, the payload is the raw private key in an OCTET STRING and the curve
		// OID itself serves as the algorithm. The record has no parameters and no attributes.
		if (parameters.IsEdwardsCurve())
		{
			AsnBuffer keyBuffer = new AsnBuffer();
			keyBuffer.WriteOctetString(parameters.PrivateKey);
			request.PublicKeyInfo.Content = keyBuffer.GetEncodedBytes();
			request.Subject.Algorithm.Oid = parameters.GetCurveOid();
			request.Subject.Parameters.AllowEncoding = false;
			request.Attributes.AllowEncoding = false;
			// When a public key is present, the version becomes 1 and the key is written with
			// context tag 129 into the signature field.
			if (parameters.HasPublicKey())
			{
				request.Version.IntValue = 1;
				AsnBuffer publicBuffer = new AsnBuffer();
				publicBuffer.WriteTaggedOctets(parameters.PublicKey, 129);
				request.signature = publicBuffer.GetEncodedBytes();
			}
		}
		else
		{
			// Other curves get a SEQUENCE of INTEGER 1, the private value in an OCTET STRING (tag
			// 4) padded to the field size, and the encoded point in a BIT STRING (tag 3) wrapped
			// in context tag 161.
			AsnBuffer buffer = new AsnBuffer();
			buffer.BeginSequenceBlock();
			buffer.WriteInteger(1);
			byte[] privateValue = EcParameters.PadLeft(parameters.PrivateValue, EcParameters.GetFieldSize(parameters.GetCurveIndex()));
			buffer.WriteTaggedOctets(privateValue, 4);
			byte[] point = parameters.EncodePoint(false);
			buffer.BeginContextTag(161);
			buffer.WriteUnsignedBytes(point, 3);
			buffer.EndContext();
			buffer.EndSequence();
			request.PublicKeyInfo.Content = buffer.GetEncodedBytes();
			Asn1ObjectIdentifier curveOid = new Asn1ObjectIdentifier();
			curveOid.Oid = parameters.GetCurveOid();
			// The curve is given only as a parameter of the algorithm identifier, so the inner
			// sequence carries no curve field.
			request.Subject.Algorithm.Oid = "1.2.840.10045.2.1";
			request.Subject.Parameters = curveOid;
			request.Attributes.AllowEncoding = true;
		}
		return request;
	}

	/// <summary>
	/// Builds a new key, issues a certificate for it, and returns ExportPkcs12 output protected by
	/// the password.
	/// </summary>
	public static byte[] ConvertKeyBlob(string subject, int serialNumber, string password, int notBefore, int notAfter, CertificateManager issuer, CertificateAttributes attributes, FileSystem.ObjectList extensions, int keySize, string hashAlgorithm, string keyAlgorithm)
	{
		// With no key algorithm given, RSA is the default. The issuer's key algorithm name is
		// checked before the attributes' thumbprint, and a match switches to DSA, ECDSA_P256 or
		// Ed25519.
		if (StringUtil.IsNullOrEmpty(keyAlgorithm))
		{
			keyAlgorithm = "RSA";
			if (issuer != null && issuer.GetKeyAlgorithmName().Equals("X957_DSA"))
			{
				keyAlgorithm = "DSA";
			}
			else if (issuer != null && issuer.GetKeyAlgorithmName().Equals("IdEcPublicKey"))
			{
				keyAlgorithm = "ECDSA_P256";
			}
			else if (issuer != null && issuer.GetKeyAlgorithmName().Equals("EdDSA"))
			{
				keyAlgorithm = "Ed25519";
			}
			else if (attributes != null && attributes.GetThumbprint().Equals("X957_DSA"))
			{
				keyAlgorithm = "DSA";
			}
			else if (attributes != null && attributes.GetThumbprint().Equals("IdEcPublicKey"))
			{
				keyAlgorithm = "ECDSA_P256";
			}
			else if (attributes != null && attributes.GetThumbprint().Equals("EdDSA"))
			{
				keyAlgorithm = "Ed25519";
			}
		}
		// keySize is passed to CreateKey unchanged. The same key material is then used both to
		// issue the certificate and for the export.
		KeyMaterial keyMaterial = CreateKey(keyAlgorithm, keySize);
		return ExportPkcs12(IssueCertificate(keyMaterial, subject, serialNumber, notBefore, notAfter, issuer, extensions, hashAlgorithm), password, keyMaterial, issuer);
	}
}
