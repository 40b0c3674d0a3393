/*
 * Builds and reads the ASN.1 pieces that certificate and key code needs: display names for OIDs,
 * key encodings (PKCS#1-style RSA and DSA sequences, PKCS#8 and SubjectPublicKeyInfo PEM for RSA,
 * DSA, EC and Ed keys), subject alternative names, extension requests, extended key usage and key
 * usage flags. Key encoders fill an AsnBuffer in a fixed field order, take its encoded bytes, and
 * hand them to ByteArrayHelper.ToPem with a label that depends on whether private material was
 * found. Readers go the other way: they decode Asn1Element subclasses such as SubjectPublicKeyInfo
 * or GeneralNames and turn them into sizes, names, provider key objects or display text. Several
 * Parse/Format and Encode/Format pairs mirror each other, so text made by one can be fed back to
 * the other. The methods are static and share no state apart from the class-level tables
 * (KeyUsageNames, KeyUsageBits) and constants (ByteMask, AesBlockSize).
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Certificates;

  /// <summary>Utilities routines for X509 certificate objects and the supporting data ASN.1 objects.</summary>
  internal partial class CertificateEncoder
  {
    /// <summary>Generate a display string for an Oid from a Id string.</summary>
    public static string OidToName(string e)
    {
      // Each test is an exact, case-sensitive string.Equals, so the order of the checks does not
      // change the result. For example, "1.2.840.113549.1.1" yields "PKCS_1" and does not match
      // the longer "1.2.840.113549.1.1.1". A null argument throws on the first call.
      if (e.Equals("1.2.840.113549")) return "RSA";
      if (e.Equals("1.2.840.113549.1")) return "PKCS";
      if (e.Equals("1.2.840.113549.2")) return "RSA_HASH";
      if (e.Equals("1.2.840.113549.3")) return "RSA_ENCRYPT";

      if (e.Equals("1.2.840.113549.1.1")) return "PKCS_1";
      if (e.Equals("1.2.840.113549.1.2")) return "PKCS_2";
      if (e.Equals("1.2.840.113549.1.3")) return "PKCS_3";
      if (e.Equals("1.2.840.113549.1.4")) return "PKCS_4";
      if (e.Equals("1.2.840.113549.1.5")) return "PKCS_5";
      if (e.Equals("1.2.840.113549.1.6")) return "PKCS_6";
      if (e.Equals("1.2.840.113549.1.7")) return "PKCS_7";
      if (e.Equals("1.2.840.113549.1.8")) return "PKCS_8";
      if (e.Equals("1.2.840.113549.1.9")) return "PKCS_9";
      if (e.Equals("1.2.840.113549.1.10")) return "PKCS_10";
      if (e.Equals("1.2.840.113549.1.12")) return "PKCS_12";

      if (e.Equals("1.2.840.113549.2.2")) return "RSA_MD2";
      if (e.Equals("1.2.840.113549.2.4")) return "RSA_MD4";
      if (e.Equals("1.2.840.113549.2.5")) return "RSA_MD5";

      if (e.Equals("1.2.840.113549.1.1.1")) return "RSA_RSA";
      if (e.Equals("1.2.840.113549.1.1.2")) return "RSA_MD2RSA";
      if (e.Equals("1.2.840.113549.1.1.3")) return "RSA_MD4RSA";
      if (e.Equals("1.2.840.113549.1.1.4")) return "RSA_MD5RSA";
      if (e.Equals("1.2.840.113549.1.1.5")) return "RSA_SHA1RSA";
      if (e.Equals("1.2.840.113549.1.1.6")) return "RSA_SETOAEP_RSA";

      if (e.Equals("1.2.840.113549.1.1.11")) return "RSA_SHA256RSA";
      if (e.Equals("1.2.840.113549.1.1.12")) return "RSA_SHA384RSA";
      if (e.Equals("1.2.840.113549.1.1.13")) return "RSA_SHA512RSA";
      if (e.Equals("1.2.840.113549.1.1.14")) return "RSA_SHA224RSA";

      if (e.Equals("1.2.840.113549.1.3.1")) return "RSA_DH";

      if (e.Equals("1.2.840.113549.1.7.1")) return "RSA_data";
      if (e.Equals("1.2.840.113549.1.7.2")) return "RSA_signedData";
      if (e.Equals("1.2.840.113549.1.7.3")) return "RSA_envelopedData";
      if (e.Equals("1.2.840.113549.1.7.4")) return "RSA_signEnvData";
      if (e.Equals("1.2.840.113549.1.7.5")) return "RSA_digestedData";
      if (e.Equals("1.2.840.113549.1.7.6")) return "RSA_encryptedData";

      if (e.Equals("1.2.840.113549.1.9.1")) return "RSA_emailAddr";
      if (e.Equals("1.2.840.113549.1.9.2")) return "RSA_unstructName";
      if (e.Equals("1.2.840.113549.1.9.3")) return "RSA_contentType";
      if (e.Equals("1.2.840.113549.1.9.4")) return "RSA_messageDigest";
      if (e.Equals("1.2.840.113549.1.9.5")) return "RSA_signingTime";
      if (e.Equals("1.2.840.113549.1.9.6")) return "RSA_counterSign";
      if (e.Equals("1.2.840.113549.1.9.7")) return "RSA_challengePwd";
      if (e.Equals("1.2.840.113549.1.9.8")) return "RSA_unstructAddr";
      if (e.Equals("1.2.840.113549.1.9.9")) return "RSA_extCertAttrs";
      if (e.Equals("1.2.840.113549.1.9.15")) return "RSA_SMIMECapabilities";
      if (e.Equals("1.2.840.113549.1.9.15.1")) return "RSA_preferSignedData";

      if (e.Equals("1.2.840.113549.3.2")) return "RSA_RC2CBC";
      if (e.Equals("1.2.840.113549.3.4")) return "RSA_RC4";
      if (e.Equals("1.2.840.113549.3.7")) return "RSA_DES_EDE3_CBC";
      if (e.Equals("1.2.840.113549.3.9")) return "RSA_RC5_CBCPad";

      if (e.Equals("1.2.840.10046")) return "ANSI_x942";
      if (e.Equals("1.2.840.10046.2.1")) return "ANSI_x942_DH";

      if (e.Equals("1.2.840.10040")) return "X957";
      if (e.Equals("1.2.840.10040.4.1")) return "X957_DSA";
      if (e.Equals("1.2.840.10040.4.3")) return "DATA_STRUCTURE";

      if (e.Equals("2.16.840.1.101.3.4.3.2")) return "dsa-with-sha256";

      if (e.Equals("2.5")) return "DS";
      if (e.Equals("2.5.8")) return "DSALG";
      if (e.Equals("2.5.8.1")) return "DSALG_CRPT";
      if (e.Equals("2.5.8.2")) return "DSALG_HASH";
      if (e.Equals("2.5.8.3")) return "DSALG_SIGN";
      if (e.Equals("2.5.8.1.1")) return "DSALG_RSA";

      if (e.Equals("1.3.14")) return "OIW";

      if (e.Equals("1.3.14.3.2")) return "OIWSEC";
      if (e.Equals("1.3.14.3.2.2")) return "OIWSEC_md4RSA";
      if (e.Equals("1.3.14.3.2.3")) return "OIWSEC_md5RSA";
      if (e.Equals("1.3.14.3.2.4")) return "OIWSEC_md4RSA2";
      if (e.Equals("1.3.14.3.2.6")) return "OIWSEC_desECB";
      if (e.Equals("1.3.14.3.2.7")) return "OIWSEC_desCBC";
      if (e.Equals("1.3.14.3.2.8")) return "OIWSEC_desOFB";
      if (e.Equals("1.3.14.3.2.9")) return "OIWSEC_desCFB";
      if (e.Equals("1.3.14.3.2.10")) return "OIWSEC_desMAC";
      if (e.Equals("1.3.14.3.2.11")) return "OIWSEC_rsaSign";
      if (e.Equals("1.3.14.3.2.12")) return "OIWSEC_dsa";
      if (e.Equals("1.3.14.3.2.13")) return "OIWSEC_shaDSA";
      if (e.Equals("1.3.14.3.2.14")) return "OIWSEC_mdc2RSA";
      if (e.Equals("1.3.14.3.2.15")) return "OIWSEC_shaRSA";
      if (e.Equals("1.3.14.3.2.16")) return "OIWSEC_dhCommMod";
      if (e.Equals("1.3.14.3.2.17")) return "OIWSEC_desEDE";
      if (e.Equals("1.3.14.3.2.18")) return "OIWSEC_sha";
      if (e.Equals("1.3.14.3.2.19")) return "OIWSEC_mdc2";
      if (e.Equals("1.3.14.3.2.20")) return "OIWSEC_dsaComm";
      if (e.Equals("1.3.14.3.2.21")) return "OIWSEC_dsaCommSHA";
      if (e.Equals("1.3.14.3.2.22")) return "OIWSEC_rsaXchg";
      if (e.Equals("1.3.14.3.2.23")) return "OIWSEC_keyHashSeal";
      if (e.Equals("1.3.14.3.2.24")) return "OIWSEC_md2RSASign";
      if (e.Equals("1.3.14.3.2.25")) return "OIWSEC_md5RSASign";
      if (e.Equals("1.3.14.3.2.26")) return "OIWSEC_sha1";
      if (e.Equals("1.3.14.3.2.27")) return "OIWSEC_dsaSHA1";
      if (e.Equals("1.3.14.3.2.28")) return "OIWSEC_dsaCommSHA1";
      if (e.Equals("1.3.14.3.2.29")) return "OIWSEC_sha1RSASign";

      if (e.Equals("1.3.14.7.2")) return "OIWDIR";
      if (e.Equals("1.3.14.7.2.1")) return "OIWDIR_CRPT";
      if (e.Equals("1.3.14.7.2.2")) return "OIWDIR_HASH";
      if (e.Equals("1.3.14.7.2.3")) return "OIWDIR_SIGN";
      if (e.Equals("1.3.14.7.2.2.1")) return "OIWDIR_md2";
      if (e.Equals("1.3.14.7.2.3.1")) return "OIWDIR_md2RSA";

      if (e.Equals("2.16.840.1.101.2.1")) return "INFOSEC";
      if (e.Equals("2.16.840.1.101.2.1.1.1")) return "INFOSEC_sdnsSignature";
      if (e.Equals("2.16.840.1.101.2.1.1.2")) return "INFOSEC_mosaicSignature";
      if (e.Equals("2.16.840.1.101.2.1.1.3")) return "INFOSEC_sdnsConfidentiality";
      if (e.Equals("2.16.840.1.101.2.1.1.4")) return "INFOSEC_mosaicConfidentiality";
      if (e.Equals("2.16.840.1.101.2.1.1.5")) return "INFOSEC_sdnsIntegrity";
      if (e.Equals("2.16.840.1.101.2.1.1.6")) return "INFOSEC_mosaicIntegrity";
      if (e.Equals("2.16.840.1.101.2.1.1.7")) return "INFOSEC_sdnsTokenProtection";
      if (e.Equals("2.16.840.1.101.2.1.1.8")) return "INFOSEC_mosaicTokenProtection";
      if (e.Equals("2.16.840.1.101.2.1.1.9")) return "INFOSEC_sdnsKeyManagement";
      if (e.Equals("2.16.840.1.101.2.1.1.10")) return "INFOSEC_mosaicKeyManagement";
      if (e.Equals("2.16.840.1.101.2.1.1.11")) return "INFOSEC_sdnsKMandSig";
      if (e.Equals("2.16.840.1.101.2.1.1.12")) return "INFOSEC_mosaicKMandSig";
      if (e.Equals("2.16.840.1.101.2.1.1.13")) return "INFOSEC_SuiteASignature";
      if (e.Equals("2.16.840.1.101.2.1.1.14")) return "INFOSEC_SuiteAConfidentiality";
      if (e.Equals("2.16.840.1.101.2.1.1.15")) return "INFOSEC_SuiteAIntegrity";
      if (e.Equals("2.16.840.1.101.2.1.1.16")) return "INFOSEC_SuiteATokenProtection";
      if (e.Equals("2.16.840.1.101.2.1.1.17")) return "INFOSEC_SuiteAKeyManagement";
      if (e.Equals("2.16.840.1.101.2.1.1.18")) return "INFOSEC_SuiteAKMandSig";
      if (e.Equals("2.16.840.1.101.2.1.1.19")) return "INFOSEC_mosaicUpdatedSig";
      if (e.Equals("2.16.840.1.101.2.1.1.20")) return "INFOSEC_mosaicKMandUpdSig";
      if (e.Equals("2.16.840.1.101.2.1.1.21")) return "INFOSEC_mosaicUpdatedInteg";

      // Any OID not listed comes back unchanged, so callers always get a printable string, e.g.
      // "1.2.3" returns "1.2.3".
      return e;
    }
    /// <summary>Base64 encode an RSA private or public key.</summary>
    public static string RsaToPem(RSAParameters key) => ByteArrayHelper.BytesToString(EncodeRsaKey(key, true));

    /// <summary>Create an RSA public or private key suitable for writing to PEM.
    /// </summary>
    public static byte[] EncodeRsaKey(RSAParameters key, bool asPem)
    {
      // Fields are written into one sequence in the fixed order modulus, exponent, D, P, Q, DP,
      // DQ, InverseQ. A public key therefore yields just (modulus, exponent) and a full private
      // key yields (0, n, e, d, p, q, dp, dq, qinv).
      AsnBuffer buffer = new AsnBuffer();
      buffer.BeginSequence();
      // The key counts as private when D is present, or when both primes P and Q are present. A
      // key that has only a modulus and an exponent is encoded as public.
      bool isPrivate = ((key.D != null && key.D.Length != 0) || ((key.P != null && key.P.Length != 0) && (key.Q != null && key.Q.Length != 0)));
      // The leading version integer 0 is only written for private keys; the public form starts
      // directly with the modulus.
      if (isPrivate)
        buffer.WriteInteger(0);
      // Null or empty components are skipped rather than written as empty integers, so the element
      // count depends on which parameters were filled in.
      if (key.Modulus != null && key.Modulus.Length != 0)
        buffer.WriteIntegerBytes(key.Modulus);
      if (key.Exponent != null && key.Exponent.Length != 0)
        buffer.WriteIntegerBytes(key.Exponent);
      if (key.D != null && key.D.Length != 0)
        buffer.WriteIntegerBytes(key.D);
      if (key.P != null && key.P.Length != 0)
        buffer.WriteIntegerBytes(key.P);
      if (key.Q != null && key.Q.Length != 0)
        buffer.WriteIntegerBytes(key.Q);
      if (key.DP != null && key.DP.Length != 0)
        buffer.WriteIntegerBytes(key.DP);
      if (key.DQ != null && key.DQ.Length != 0)
        buffer.WriteIntegerBytes(key.DQ);
      if (key.InverseQ != null && key.InverseQ.Length != 0)
        buffer.WriteIntegerBytes(key.InverseQ);
      // The PEM label follows isPrivate, giving "RSA PRIVATE KEY" or "RSA PUBLIC KEY"; with asPem
      // false the raw DER bytes are returned instead, which RsaToPkcs8Pem relies on.
      if (asPem)
        return ByteArrayHelper.ToPem(buffer.GetEncodedBytes(), "RSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
      return buffer.GetEncodedBytes();
    }
    /// <summary>Base64 encode a DSA private or public key.</summary>
    public static string DsaToPem(DSAParameters key) => ByteArrayHelper.BytesToString(EncodeDsaKey(key, true));

    /// <summary>Create a DSA public or private key suitable for writing to PEM.</summary>
    public static byte[] EncodeDsaKey(DSAParameters key, bool asPem)
    {
      // Same scheme as EncodeRsaKey but for DSA: P, Q, G, Y, X in that order. A version 0 is
      // written first when X is present, giving (0, p, q, g, y, x) for a private key and (p, q, g,
      // y) for a public one.
      AsnBuffer buffer = new AsnBuffer();
      buffer.BeginSequence();
      // Only a non-empty X marks the key as private; Y alone never does.
      bool isPrivate = key.X != null && key.X.Length != 0;
      if (isPrivate)
        buffer.WriteInteger(0);
      // As with RSA, null or empty components are omitted, which shifts the positions of the
      // following integers.
      if (key.P != null && key.P.Length != 0)
        buffer.WriteIntegerBytes(key.P);
      if (key.Q != null && key.Q.Length != 0)
        buffer.WriteIntegerBytes(key.Q);
      if (key.G != null && key.G.Length != 0)
        buffer.WriteIntegerBytes(key.G);
      if (key.Y != null && key.Y.Length != 0)
        buffer.WriteIntegerBytes(key.Y);
      if (key.X != null && key.X.Length != 0)
        buffer.WriteIntegerBytes(key.X);
      if (asPem)
        return ByteArrayHelper.ToPem(buffer.GetEncodedBytes(), "DSA " + (isPrivate ? "PRIVATE" : "PUBLIC") + " KEY");
      return buffer.GetEncodedBytes();
    }
    /// <summary>Create a Base64 representation for an RSA public or private key.</summary>
    public static string RsaToPkcs8Pem(RSAParameters key)
    {
      // Produces an unencrypted PKCS#8 private key or a SubjectPublicKeyInfo: optional version, an
      // algorithm identifier, then the PKCS#1 key bytes from EncodeRsaKey wrapped in a string
      // type.
      AsnBuffer buffer = new AsnBuffer();
      buffer.BeginSequence();
      // Uses the same private-key test as EncodeRsaKey, so the outer wrapper and the inner key
      // bytes always agree on whether the key is private.
      bool isPrivate = ((key.D != null && key.D.Length != 0) || ((key.P != null && key.P.Length != 0) && (key.Q != null && key.Q.Length != 0)));
      // asPem is false here because the raw DER of the inner key is nested, not its PEM text.
      byte[] keyData = EncodeRsaKey(key, false);
      if (isPrivate)
        buffer.WriteInteger(0);
      // key oid
      AsnBuffer algorithm = new AsnBuffer();
      // The algorithm identifier is the rsaEncryption OID followed by an explicit NULL parameter,
      // built in its own buffer and appended as one nested element.
      algorithm.BeginSequence();
      algorithm.WriteObjectId("1.2.840.113549.1.1.1");
      algorithm.WriteNull();
      buffer.WriteSubBuffer(algorithm);
      // key value
      if (isPrivate) {
        // Private key bytes go in as an element with tag 4 (OCTET STRING in ASN.1).
        buffer.WriteTaggedOctets(keyData, 4);
      } else {
        // Public key bytes go in as an element with tag 3 (BIT STRING in ASN.1), as a
        // SubjectPublicKeyInfo expects.
        buffer.WriteUnsignedBytes(keyData, 3);
      }
			// The labels are the generic "PRIVATE KEY" and "PUBLIC KEY", without the algorithm
			// name used by EncodeRsaKey.
			return ByteArrayHelper.BytesToString(ByteArrayHelper.ToPem(buffer.GetEncodedBytes(), (isPrivate ? "PRIVATE KEY" : "PUBLIC KEY")));
    }
    /// <summary>Create a Base64 representation for an DSA public or private key.</summary>
    public static string DsaToPkcs8Pem(DSAParameters key)
    {
      // Unlike RSA, the DSA domain parameters P, Q and G go into the algorithm identifier and only
      // the single key integer goes into the key field.
      AsnBuffer buffer = new AsnBuffer();
      buffer.BeginSequence();
      bool isPrivate = key.X != null && key.X.Length != 0;
      if (isPrivate)
        buffer.WriteInteger(0);
      // key oid & parameters
      AsnBuffer algorithm = new AsnBuffer();
      algorithm.BeginSequence();
      algorithm.WriteObjectId("1.2.840.10040.4.1");
      AsnBuffer parameters = new AsnBuffer();
      parameters.BeginSequence();
      // P, Q and G are written without the null or empty checks used in EncodeDsaKey, so all three
      // must be set before calling.
      parameters.WriteIntegerBytes(key.P);
      parameters.WriteIntegerBytes(key.Q);
      parameters.WriteIntegerBytes(key.G);
      algorithm.WriteSubBuffer(parameters);
      buffer.WriteSubBuffer(algorithm);
      // key value
      if (isPrivate) {
        AsnBuffer privateKey = new AsnBuffer();
        // X is first encoded as an INTEGER in its own buffer, and that encoding is then wrapped in
        // the tag 4 octets.
        privateKey.WriteIntegerBytes(key.X);
        buffer.WriteTaggedOctets(privateKey.GetEncodedBytes(), 4);
      } else {
        AsnBuffer publicKey = new AsnBuffer();
        // Y is likewise encoded as an INTEGER and then wrapped as tag 3 bit string content.
        publicKey.WriteIntegerBytes(key.Y);
        buffer.WriteUnsignedBytes(publicKey.GetEncodedBytes(), 3);
      }
			return ByteArrayHelper.BytesToString(ByteArrayHelper.ToPem(buffer.GetEncodedBytes(), (isPrivate ? "PRIVATE KEY" : "PUBLIC KEY")));
    }
    /// <summary>Create a Base64 representation for an ECC public or private key.</summary>
    public static string EcKeyToPem(EcPointUtil key, bool publicOnly) {
      // Only curves that EcPointUtil reports as NIST or SEC curves are handled; any other curve
      // yields an empty string, not an exception.
      if (!key.IsNistCurve() && !key.IsSecCurve())
        return "";
      // publicOnly forces the public form even when PrivateKey is set, so one key object can give
      // either PEM.
      bool isPrivate = !publicOnly && (key.PrivateKey != null && key.PrivateKey.Length != 0);
      AsnBuffer buffer = new AsnBuffer();
      // The field size sets the padded length of X and Y. If it returns 32, for example, each
      // coordinate is left-padded to 32 bytes and the point is 1 + 32 + 32 = 65 bytes.
      int fieldSize = key.GetFieldSize();
      buffer.BeginSequenceBlock();
      if (isPrivate)
        buffer.WriteInteger(0);
      // key oid & parameters
      buffer.BeginSequenceBlock();
      // The algorithm identifier holds the id-ecPublicKey OID followed by the curve OID taken from
      // the key, with no NULL in between.
      buffer.WriteObjectId("1.2.840.10045.2.1");
      buffer.WriteObjectId(key.GetCurveOid());
      buffer.EndSequence();
      // key value
      if (isPrivate) {
        // The private key is nested as version 1, the private scalar in tag 4, and an optional
        // public point. This whole inner structure sits inside the tag 4 context opened here,
        // which EndContext closes after the inner EndSequence.
        buffer.BeginContextTag(4);
        buffer.BeginSequenceBlock();
        // The inner structure uses version 1, separate from the outer version 0 written above.
        buffer.WriteInteger(1);
        buffer.WriteTaggedBytes(key.PrivateKey, 4);
        // The public point is only embedded when both coordinates are present; otherwise the
        // private structure carries the scalar alone.
        if (key.X != null && key.X.Length != 0 && key.Y != null && key.Y.Length != 0)
        {
          ByteBuffer point = new ByteBuffer();
          // The leading byte 4 marks an uncompressed point, followed by the padded X and then the
          // padded Y.
          point.AppendByte(4);
          point.Append(EcPointUtil.PadToLength(key.X, fieldSize));
          point.Append(EcPointUtil.PadToLength(key.Y, fieldSize));
          // 0xa1 is the constructed context-specific tag [1] that holds the public point as a bit
          // string inside the private key structure.
          buffer.BeginContextTag(0xa1);
          buffer.WriteUnsignedBytes(point.ToArray(), 3);
          buffer.EndContext();
        }
        buffer.EndSequence();
        buffer.EndContext();
      } else {
        // For public output X and Y are used without a null check, so both coordinates must be
        // present whenever isPrivate is false.
        ByteBuffer point = new ByteBuffer();
        point.AppendByte(4);
        point.Append(EcPointUtil.PadToLength(key.X, fieldSize));
        point.Append(EcPointUtil.PadToLength(key.Y, fieldSize));
        buffer.WriteUnsignedBytes(point.ToArray(), 3);
      }
      buffer.EndSequence();
			return ByteArrayHelper.BytesToString(ByteArrayHelper.ToPem(buffer.GetEncodedBytes(), (isPrivate ? "PRIVATE KEY" : "PUBLIC KEY")));
    }
    /// <summary>Generate the Base64 encoded version of an ED25519 or ED448 public or private key.</summary>
    public static string EdKeyToPem(EcPointUtil key, bool publicOnly)
    {
      // Only Ed25519 and Ed448 keys are encoded; any other key returns an empty string.
      if (!key.IsEd25519() && !key.IsEd448())
        return "";
      bool isPrivate = !publicOnly && key.EdPrivateKey != null && key.EdPrivateKey.Length != 0;
      bool hasPublicKey = key.EdPublicKey != null && key.EdPublicKey.Length != 0;
      AsnBuffer buffer = new AsnBuffer();
      buffer.BeginSequenceBlock();
      if (isPrivate)
      {
        // The version is 1 when a public key will be appended and 0 when it will not, so the
        // version always matches whether the trailing public key field is present.
        buffer.WriteInteger(hasPublicKey ? 1 : 0);
      }
      buffer.BeginSequenceBlock();
      buffer.WriteObjectId(key.GetCurveOid());
      buffer.EndSequence();
      if (isPrivate)
      {
        // The raw private key bytes are wrapped twice: first as tag 4 bytes, then inside the tag 4
        // context opened here.
        buffer.BeginContextTag(4);
        buffer.WriteTaggedBytes(key.EdPrivateKey, 4);
        buffer.EndContext();
        // The public key is appended under tag 0x81, a primitive context-specific [1], and only
        // when one is present.
        if (hasPublicKey)
          buffer.WriteTaggedBytes(key.EdPublicKey, 0x81);
      }
      else
      {
        // The public-only form carries EdPublicKey directly as tag 3 bit string content, with no
        // null check, so EdPublicKey must be set.
        buffer.WriteUnsignedBytes(key.EdPublicKey, 3);
      }
      buffer.EndSequence();
			return ByteArrayHelper.BytesToString(ByteArrayHelper.ToPem(buffer.GetEncodedBytes(), (isPrivate ? "PRIVATE KEY" : "PUBLIC KEY")));
    }
    /// <summary>This method parses a string containing the DirName format (e.g. alternate subject names)
    /// and returns a "general names" ASN.1 object ready to be encoded and inserted into its
  /// X509 extension.</summary>
  /// <remarks>
  /// DirName :=
  /// {
  ///   Uri : Address
  ///   Email : Address
  ///   DNS : Address
  ///   ID : Address
  ///   IP : Address
  /// }
  /// </remarks>
    public static GeneralNames ParseSubjectAltNames(string names) {
      // Each comma-separated entry must look like "type:value". The type is matched by prefix
      // after lower-casing, and each entry becomes one GeneralName in input order.
      GeneralNames generalNames = new GeneralNames();
      foreach (string entry in ByteArrayHelper.Split(names, ",")) {
        int colon = entry.IndexOf(':');
        // An IndexOf of -1 (no colon) or 0 (empty type) is rejected with a CngException before
        // anything is added.
        if (colon <= 0 || colon >= entry.Length)
          throw new CngException("Bad format in SubjectAltNames");
        // The type is lower-cased with the invariant culture, so "DNS", "Dns" and "dns" match
        // alike no matter what the current culture is.
        string type = ByteArrayHelper.Substring(entry, 0, colon).ToLower(CultureInfo.InvariantCulture);
        string value = ByteArrayHelper.SubstringFrom(entry, colon + 1);
        int tag = 0;
        Asn1Element name = new GeneralName() {
          textValue = value
        };
        // These are StartsWith checks, so longer type names work too: "emailAddress" maps to tag 1
        // and "ipAddress" to tag 7. No directory-name type is accepted here, even though
        // FormatSubjectAltNames can print one.
        if (type.StartsWith("email", StringComparison.Ordinal)) {
          tag = 1;
        } else if (type.StartsWith("uri", StringComparison.Ordinal)) {
          tag = 6;
        } else if (type.StartsWith("dns", StringComparison.Ordinal)) {
          tag = 2;
        } else if (type.StartsWith("rid", StringComparison.Ordinal)) {
          tag = 8;
        } else if (type.StartsWith("ip", StringComparison.Ordinal)) {
          tag = 7;
        } else {
          throw new CngException(type + " not supported.");
        }
        // OR-ing 128 sets the context-specific class bit, so for example dns (2) is tagged 0x82
        // and ip (7) is tagged 0x87.
        name.SetTag(tag | 128);
        generalNames.AddElement(name);
      }
      return generalNames;
    }
    /// <summary>Convert the encoded subject alt names to a string format.</summary>
    public static string FormatSubjectAltNames(byte[] encoded) {
      // Reverses ParseSubjectAltNames: each decoded name with text becomes "prefix:value", and the
      // entries are joined with commas without spaces.
      GeneralNames generalNames = new GeneralNames();
      generalNames.DecodeComplete(encoded);
      string result = "";
      for (int i = 0; i < generalNames.GetElementCount(); i++) {
        GeneralName name = (GeneralName)generalNames.GetElement(i);
        // Names whose textValue is null are skipped entirely, and they add no comma either.
        if (name.textValue != null) {
          if (result.Length > 0)
            result += ",";
          // Tag numbers 1, 2, 4, 6, 7 and 8 map to prefixes, tag 0 gets no prefix, and any other
          // tag throws. The default sitting before case 0 does not matter, since C# matches case
          // labels regardless of their order.
          switch (name.tagNumber) {
            case 1:
              result += "email:";
              break;
            case 2:
              result += "dns:";
              break;
            case 4:
              result += "dirname:";
              break;
            case 6:
              result += "uri:";
              break;
            case 7:
              result += "ip:";
              break;
            case 8:
              result += "rid:";
              break;
            default:
              throw new CngException("SubjectAltName type is not supported.");
            case 0:
              break;
          }
          result += name.textValue;
        }
      }
      return result;
    }
    /// <summary>Create a Pkcs9 extension request attribute holding subject alternative names.</summary>
    public static AttributeSequence BuildExtensionRequest(string subjectAltNames) {
      // The request attribute uses the PKCS#9 extensionRequest OID, and its value content is the
      // encoded GeneralNames produced by ParseSubjectAltNames. Malformed input therefore throws
      // here before any attribute is built.
      GeneralNames names = ParseSubjectAltNames(subjectAltNames);
      return new AttributeSequence() {
        AttributeType = { Oid = "1.2.840.113549.1.9.14"
      },
        AttributeValues = {
          Content = names.GetBytes()
        }
      };
    }
    /// <summary>Calculate the number of bits of a byte array value, rounded up to whole bytes.
    /// </summary>
    public static int GetPaddedKeySize(byte[] value) => (new BigNumber(1, value).BitLength() + 7) / 8 * 8;

    /// <summary>Calculate the size of an RSA, DSA or ECC key.</summary>
    public static int GetKeySizeInBits(SubjectPublicKeyInfo keyInfo) {
      // The key size is derived from the element type: an RSA key from its modulus, a DSA key from
      // the P of its parameters, and an EC or Ed key from the curve. Any other type yields 0.
      Asn1Element publicKey = keyInfo.PublicKey;
      if (publicKey is RsaPublicKey) {
        // GetPaddedKeySize rounds the bit length up to a whole byte. A 2047-bit modulus gives
        // (2047 + 7) / 8 * 8 = 2048, and a leading zero byte has no effect because BigNumber(1,
        // ...) reads the bytes as unsigned.
        return GetPaddedKeySize(((RsaPublicKey)publicKey).Modulus.Content);
      }
      if (publicKey is Asn1BigInteger) {
        DsaParameters parameters = new DsaParameters();
        // The DSA public key is a bare integer, so the size has to come from the P in the
        // algorithm parameters, which are decoded again here.
        parameters.DecodeComplete(keyInfo.AlgorithmId.Parameters.GetBytes());
        return GetPaddedKeySize(parameters.P.Content);
      }
      if (publicKey is Asn1BitString) {
        Asn1Element curve = keyInfo.AlgorithmId.Parameters;
        string curveOid;
        // EC keys name their curve in the parameters, while Ed keys have no encodable parameters
        // and are identified by the algorithm OID itself, so the algorithm OID is the fallback.
        if (curve.AllowEncoding)
          curveOid = ((Asn1ObjectIdentifier)curve).Oid;
        else {
          curve = keyInfo.AlgorithmId.Algorithm;
          curveOid = ((Asn1ObjectIdentifier)curve).Oid;
        }
        // The curve OID is mapped to a curve id and then to a size by EcPointUtil, so curves
        // unknown to that helper are handled there, not here.
        return EcPointUtil.GetKeySize(EcPointUtil.GetCurveId(curveOid));
      }
      return 0;
    }
    /// <summary>Get the string representation for a public key algorithm.</summary>
    public static string GetKeyAlgorithmName(SubjectPublicKeyInfo keyInfo) {
      // The RSA and DSA names match what OidToName returns for the same OIDs. Both Ed25519 and
      // Ed448 map to "EdDSA", and unknown algorithms give "".
      string oid = keyInfo.AlgorithmId.Algorithm.Oid;
      if (oid.Equals("1.2.840.113549.1.1.1")) {
        return "RSA_RSA";
      }
      if (oid.Equals("1.2.840.10040.4.1")) {
        return "X957_DSA";
      }
      if (oid.Equals("1.2.840.10045.2.1")) {
        return "IdEcPublicKey";
      }
      if (oid.Equals("1.3.101.112")
        || oid.Equals("1.3.101.113")) {
        return "EdDSA";
      }
      return "";
    }
    /// <summary>Get an instance of a key factory for an algorithm.</summary>
    public static AsymmetricKeyFactory CreateKeyFactory(string algorithm) { 
      // A provider-specific factory is requested when CryptoProvider reports FIPS mode, and the
      // default one otherwise.
      try {
        // Any failure, such as an unknown algorithm name, reaches the caller as a
        // CryptographicException that keeps only the message.
        if (CryptoProvider.IsFipsCompliant())
          return AsymmetricKeyFactory.GetInstance(algorithm, "BCFIPS");
        return AsymmetricKeyFactory.GetInstance(algorithm);
      } catch  (Exception ex) {
        // convert to our format
        throw new System.Security.Cryptography.CryptographicException(ex.Message);
      }
    }
    /// <summary>Create a PublicKey object instance from an X509 public key object instance.</summary>
    public static IPublicKey ToAsymmetricKey(SubjectPublicKeyInfo keyInfo) {
      // Dispatches on the type of the decoded public key element, as GetKeySizeInBits does. Each
      // branch turns provider or decoding errors into CngException 280, and an unmatched type
      // throws rather than returning null.
      IPublicKey publicKey = null;
      Asn1Element keyElement = keyInfo.PublicKey;
      if (keyElement is RsaPublicKey) {
        try {
          AsymmetricKeyFactory factory = CreateKeyFactory("RSA");
          // Modulus and exponent are read as unsigned big-endian values, so a leading sign byte
          // does not make them negative.
          BigNumber modulus = new BigNumber(1, ((RsaPublicKey)keyElement).Modulus.Content);
          BigNumber exponent = new BigNumber(1, ((RsaPublicKey)keyElement).PublicExponent.Content);
          publicKey = factory.GeneratePublic(new RsaPublicKeySpec(modulus, exponent));
        } catch (Exception) {
          // any kind of an exception may be thrown from the provider if the invalid key data is injected.
          // convert it to a known format
          string message = "Could not validate key data.";
          // The original exception is dropped and only the fixed message and code 280 remain.
          throw new CngException(280, message);
        }
      } else if (keyElement is Asn1BigInteger) {
        try {
          DsaParameters parameters = new DsaParameters();
          // The DSA parameters must be decoded from the algorithm identifier, because the key
          // element carries only y.
          parameters.DecodeComplete(keyInfo.AlgorithmId.Parameters.GetBytes());
          BigNumber y = new BigNumber(1, ((Asn1BigInteger)keyElement).Content);
          BigNumber p = new BigNumber(1, parameters.P.Content);
          BigNumber q = new BigNumber(1, parameters.Q.Content);
          BigNumber g = new BigNumber(1, parameters.G.Content);
          EdDsaKeyBase keySpec = new DsaPublicKeySpec(y, p, q, g);
          publicKey = CreateKeyFactory("DSA").GeneratePublic(keySpec);
        } catch (Exception) {
          // any kind of an exception may be thrown from the provider if the invalid key data is injected.
          // convert it to a known format
          string message = "Could not validate key data.";
          throw new CngException(280, message);
        }
      } else if (keyElement is Asn1BitString) {
        try {
          string curveOid = "";
          Asn1Element curve = keyInfo.AlgorithmId.Parameters;
          // The curve OID comes from the same parameters-or-algorithm fallback as in
          // GetKeySizeInBits, so Ed keys, which have no parameters, end up with their algorithm
          // OID.
          if (curve.AllowEncoding)
            curveOid = ((Asn1ObjectIdentifier)curve).Oid;
          if (!curve.AllowEncoding) {
            curve = keyInfo.AlgorithmId.Algorithm;
            curveOid = ((Asn1ObjectIdentifier)curve).Oid;
          }
          int curveId = EcPointUtil.GetCurveId(curveOid);
          // The two Ed OIDs take the raw bit string content as the public key; every other curve
          // is decoded as an EC point.
          if (curveOid.Equals("1.3.101.112") || curveOid.Equals("1.3.101.113")) {
            EdDsaAlgorithm algorithm = new EdDsaAlgorithm(curveId);
            publicKey = new EdDsaPublicKey(keyElement.Content, algorithm);
          } else {
            EcDomainParameters domain = EcKeyData.GetCurveParameters(curveId);
            // The bit string content passes through StripLeadingZero before DecodePoint, and the
            // curve OID is set first so that the point is decoded against the right curve.
            byte[] pointData = CryptoCompat.StripLeadingZero(keyElement.Content);
            EcPointUtil point = new EcPointUtil();
            point.SetCurveOid(curveOid);
            point.DecodePoint(pointData);
            // The decoded coordinates are read as unsigned and combined with the curve's domain
            // parameters and OID into the provider key.
            publicKey = new EcPublicKey(new BigNumber(1, point.X), new BigNumber(1, point.Y), domain, curveOid);
          }
        } catch (Exception) {
          // any kind of an exception may be thrown from the provider if the invalid key data is injected.
          // convert it to a known format
          string message = "Could not validate key data.";
          throw new CngException(280, message);
        }
      } else {
        // Element types other than RSA, DSA integer or bit string keys are rejected with the same
        // code 280 but a different message.
        throw new CngException(280, "Unrecognized public key format.");
      }
      return publicKey;
    }
    /// <summary>Create a PEM encoding for a public key from an X509 public key object.</summary>
    public static string PublicKeyToPem(SubjectPublicKeyInfo keyInfo) => ByteArrayHelper.BytesToString(ByteArrayHelper.ToPem(keyInfo.GetBytes(), "PUBLIC KEY"));

    /// <summary>Create an extension list containing the requested extensions from an extension request attribute list.</summary>
    public static Extensions ParseExtensionRequest(IndefiniteAttributeSet attributes) {
      // Only attributes with the extensionRequest OID are read; each nested entry becomes an
      // Extension, and other attributes are ignored.
      Extensions extensions = new Extensions();
      for (int i = 0; i < attributes.GetElementCount(); i++) {
        AttributeSequence attribute = (AttributeSequence)attributes.GetElement(i);
        if (attribute.AttributeType.Oid.Equals("1.2.840.113549.1.9.14")) {
          // extensionRequest
          AsnBuffer request = new AsnBuffer(attribute.AttributeValues.GetElement(0).Content);
          int index = 0;
          AsnBuffer entry = null;
          // The loop has no explicit count: it advances index until ReadSubBufferAfter throws, and
          // that exception is the only way it ends.
          for (;;) {
            try {
              entry = request.ReadSubBufferAfter(index);
            } catch (Exception) {
              break;
            }
            // Each entry is taken as an OID at position 0 followed by its value in the next nested
            // buffer, without a critical flag being read.
            string oid = entry.ReadObjectIdStringAt(0);
            AsnBuffer value = entry.ReadSubBufferAfter(1);
            Extension extension = new Extension();
            extension.Identifier.Oid = oid;
            extension.Value.Content = value.Data;
            // The parsed extensions are marked as not encoding a critical flag, so
            // BuildExtensionList later reports them as non-critical.
            extension.Critical.AllowEncoding = false;
            extensions.AddElement(extension);
            index++;
          }
        }
      }
      return extensions;
    }
    /// <summary>Get a string representation for an X509 certification request attributes list.</summary>
    public static string FormatExtensions(string indent, IndefiniteAttributeSet attributes) {
      // Lists every attribute except the extension request, which FormatRequestedExtensions prints
      // instead. Each attribute is shown as its OID followed by a hex dump of its first value.
      string result = "";
      for (int i = 0; i < attributes.GetElementCount(); i++) {
        AttributeSequence attribute = (AttributeSequence)attributes.GetElement(i);
        string oid = attribute.AttributeType.Oid;
        // Skipping the extensionRequest OID here keeps the requested extensions from being printed
        // twice.
        if (!oid.Equals("1.2.840.113549.1.9.14")) {
          result = result + indent + oid + ":\n";
          result += ToSeparatedHex(attribute.AttributeValues.GetElement(0).Content, indent + "    ", ":", false, AesBlockSize, "\n");
        }
      }
      return result;
    }
    /// <summary>Create an Extension List from a list of Extension entries.</summary>
    public static Asn1Io.ChunkList BuildExtensionList(Extensions extensions) {
      // The critical flag is true only when the flag is encoded and its first content byte is
      // non-zero, so an omitted flag, as set by ParseExtensionRequest, gives false.
      Asn1Io.ChunkList list = new Asn1Io.ChunkList();
      for (int i = 0; i < extensions.GetElementCount(); i++) {
        Extension extension = (Extension)extensions.GetElement(i);
        list.Add(new CertExtension(extension.Identifier.Oid, extension.Value.Content, extension.Critical.GetAllowEncoding() && extension.Critical.Content[0] != 0));
      }
      return list;
    }
    /// <summary>Generate a string representation for an Extension List.</summary>
    public static string FormatRequestedExtensions(string indent, Asn1Io.ChunkList extensions) {
      // An empty list returns an empty string, without even the header line.
      if (extensions.Count == 0) return "";
      string result = indent + "Requested Extension:\n";
      string nameIndent = indent + "    ";
      string valueIndent = indent + "        ";
      for (int i = 0; i < extensions.Count; i++) {
        CertExtension extension = (CertExtension)extensions[i];
        // Known extension OIDs get a readable header and unknown ones show the raw OID; in both
        // cases the value is then hex-dumped under valueIndent.
        if (extension.GetOid().Equals("2.5.29.14")) {
          // SubjectKeyID
          result = result + nameIndent + "X509v3 Subject Key Identifier:\n";
        } else if (extension.GetOid().Equals("2.5.29.15")) {
          // KeyUsage
          result = result + nameIndent + "X509v3 Key Usage:\n";
        } else if (extension.GetOid().Equals("2.5.29.17")) {
          // subjectAltNames
          result = result + nameIndent + "X509 Subject Alternative Name:\n";
          // Subject alternative names are decoded into text instead of hex, and the continue skips
          // the hex dump below. Names with unsupported tags make FormatSubjectAltNames throw out
          // of this method.
          result = result + valueIndent + FormatSubjectAltNames(extension.GetValue()) + "\n";
          continue;
        } else if (extension.GetOid().Equals("2.5.29.19")) {
          // basicConstraints
          result = result + nameIndent + "X509v3 Basic Constraints:\n";
        } else if (extension.GetOid().Equals("2.5.29.31")) {
          // CRL distribution points - CDP
          result = result + nameIndent + "X509v3 CRL Distribution Points:\n";
        } else if (extension.GetOid().Equals("2.5.29.32")) {
          // Certificate policies
          result = result + nameIndent + "X509v3 Certificate Policies:\n";
        } else if (extension.GetOid().Equals("2.5.29.35")) {
          // authorityKeyIdentifier
          result = result + nameIndent + "X509v3 Authority Key Identifier:\n";
        } else if (extension.GetOid().Equals("2.5.29.37")) {
          // enhancedKeyUsage
          result = result + nameIndent + "X509v3 Extended Key Usage:\n";
        } else {
          result = result + nameIndent + extension.GetOid() + ":\n";
        }
        result += ToSeparatedHex(extension.GetValue(), valueIndent, ":", false, AesBlockSize, "\n");
      }
			return result;
		}
    /// <summary>Create a comma separated string of the key purpose OIDs in an extended key usage extension.
    /// </summary>
    public static string FormatKeyPurposes(byte[] encoded) {
      // Null or empty input returns "" without decoding.
      if (encoded == null || encoded.Length == 0)
        return "";
      string result = "";
      ExtendedKeyUsage usage = new ExtendedKeyUsage();
      usage.DecodeComplete(encoded);
      for (int i = 0; i < usage.GetElementCount(); i++) {
        // The OIDs are joined with ", " in encoded order; EncodeKeyPurposes trims each entry, so
        // this output can be passed back to it.
        result = result + (result.Length > 0 ? ", " : "") + ((Asn1ObjectIdentifier)usage.GetElement(i)).Oid;
      }
			return result;
		}
    /// <summary>Generate an extended key usage extension containing a set of key purposes (OIDs)</summary>
    public static byte[] EncodeKeyPurposes(string purposes) {
      // Each comma-separated entry is trimmed and added as one OID, keeping the input order and
      // any duplicates.
      ExtendedKeyUsage usage = new ExtendedKeyUsage();
      foreach (string entry in ByteArrayHelper.Split(purposes, ",")) {
        string oid = entry.Trim();
        Asn1ObjectIdentifier identifier = new Asn1ObjectIdentifier();
        identifier.Oid = oid;
        usage.AddElement(identifier);
      }
      return usage.GetBytes();
    }
    /// <summary>Read the purposes from an encoded Netscape CertType extension.</summary>
    /// <returns>An integer with bits set for each purpose encoded in the extension.</returns>
    public static int GetKeyUsageFlags(byte[] encoded) {
      // Null or empty input means no flags and returns 0 without decoding.
      if (encoded == null || encoded.Length == 0)
        return 0;
      Asn1BitString bits = new Asn1BitString();
      bits.DecodeComplete(encoded);
      // The bit string content bytes are read as one integer and masked with ByteMask, so only the
      // bits kept by that mask are returned.
      return ByteArrayHelper.ReadInt(bits.Content, 0, bits.Content.Length) & ByteMask;
    }
    /// <summary>Encode a comma separated set of CertType attributes into an integer.</summary>
    public static int ParseKeyUsageFlags(string names) {
      // Names are matched against KeyUsageNames without regard to case; unknown names are ignored,
      // and repeated names have no extra effect because the bits are OR-ed in.
      int flags = 0;
      foreach (string entry in ByteArrayHelper.Split(names, ",")) {
        string name = entry.Trim();
        for (int i = 0; i < KeyUsageNames.Length; i++) {
          if (ByteArrayHelper.EqualsIgnoreCase(name, KeyUsageNames[i]))
            flags |= KeyUsageBits[i];
        }
      }
      return flags;
    }
    /// <summary>Create a string representation of a Netscape CertType extension.</summary>
    public static string FormatKeyUsageFlags(int flags) {
      // Zero flags give an empty string instead of an "Other Purposes" entry.
      if (flags == 0)
        return "";
      string result = "";
      for (int i = 0; i < KeyUsageBits.Length; i++) {
        // A name is printed only when all bits of its KeyUsageBits entry are set, and the names
        // follow table order, not input order.
        if ((flags & KeyUsageBits[i]) == KeyUsageBits[i]) {
          if (result.Length > 0)
            result += ", ";
          result += KeyUsageNames[i];
        }
        // Each table entry's bits are cleared whether or not they matched, so after the loop only
        // bits outside the table remain.
        flags &= ~KeyUsageBits[i];
      }
      // Leftover bits that no name covers are shown as "Other Purposes:" with a 4-digit hex value,
      // after any named purposes.
      if (flags != 0) {
        if (result.Length > 0)
          result += ", ";
        result = result + "Other Purposes: " + ByteArrayHelper.ToHexString(flags, 4);
      }
      return result;
    }
  }
