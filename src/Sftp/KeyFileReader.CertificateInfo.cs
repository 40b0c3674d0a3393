namespace Sftp {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using Collections;

	internal partial class KeyFileReader {

		/// <summary>A big-endian magnitude as INTEGER content: a zero byte goes before a set top bit.</summary>
		public static byte[] ToAsnInteger(byte[] value) {
			if (value[0] >= 128) {
				byte[] padded = new byte[value.Length + 1];
				Array.Copy(value, 0, padded, 1, value.Length);
				return padded;
			}
			return value;
		}

		/// <summary>The name of a signature algorithm OID, such as "RSA_SHA1RSA" or "ECDSA_SHA256".</summary>
		public static string GetAlgorithmName(string oid) {
			switch (oid) {
				case "1.3.14.3.2.29": return "sha1RSA";
				case "1.2.840.113549.1.1.5": return "RSA_SHA1RSA";
				case "1.2.840.10040.4.3": return "DATA_STRUCTURE";
				case "1.2.840.113549.1.1.4": return "RSA_MD5";
				case "1.2.840.10045.4.1": return "ECDSA_SHA1";
				case "1.2.840.10045.4.3.1": return "ECDSA_SHA224";
				case "1.2.840.10045.4.3.2": return "ECDSA_SHA256";
				case "1.2.840.10045.4.3.3": return "ECDSA_SHA384";
				case "1.2.840.10045.4.3.4": return "ECDSA_SHA512";
				case "1.3.101.112":
				case "1.3.101.113": return "EdDSA";
				case "1.2.840.113549.1.1.10": return "RSASSA_PSS";
			}
			return CertificateUtilities.CertificateHelper.MapAlgorithmOid(oid);
		}

		/// <summary>The name of the public key algorithm: RSA_RSA, X957_DSA, IdEcPublicKey, EdDSA or "".</summary>
		public static string GetSignatureAlgorithmName(PublicKeyInfoAsn keyInfo) {
			switch (keyInfo.Algorithm.AlgorithmId.Oid) {
				case "1.2.840.113549.1.1.1": return "RSA_RSA";
				case "1.2.840.10040.4.1": return "X957_DSA";
				case "1.2.840.10045.2.1": return "IdEcPublicKey";
				case "1.3.101.112":
				case "1.3.101.113": return "EdDSA";
			}
			return "";
		}

		/// <summary>
		/// The key size in bits, whole bytes: the RSA modulus, the DSA p, or the curve's size;
		/// 0 for another key.
		/// </summary>
		public static int GetKeySize(PublicKeyInfoAsn keyInfo) {
			string oid = keyInfo.Algorithm.AlgorithmId.Oid;
			if (oid == "1.2.840.113549.1.1.1") {
				// RSAPublicKey ::= SEQUENCE { modulus, publicExponent } in the key bits.
				byte[] bits = keyInfo.PublicKey.ContentOctets;
				byte[] key = new byte[bits.Length - 1];
				Array.Copy(bits, 1, key, 0, key.Length);
				return PaddedBitLength(Asn1Value.DecodeAny(Asn1Value.SplitElements(Asn1Value.DecodeAny(key).ContentOctets)[0]).ContentOctets);
			}
			if (oid == "1.2.840.10040.4.1") {
				return PaddedBitLength(Asn1Value.DecodeAny(Asn1Value.SplitElements(keyInfo.Algorithm.Parameters.ContentOctets)[0]).ContentOctets);
			}
			if (oid == "1.2.840.10045.2.1" || oid == "1.3.101.112" || oid == "1.3.101.113") {
				// A named curve's OID is in the parameters; an Edwards key's algorithm names it.
				Asn1Value parameters = keyInfo.Algorithm.Parameters;
				string curveOid = parameters.Present && parameters.TagValue == 6 ? new DerStream(parameters.Encode()).ReadOid() : oid;
				EcCurveInfo curve = new EcCurveInfo();
				curve.SetCurveOid(curveOid);
				return curve.GetKeySize();
			}
			return 0;
		}

		/// <summary>The bit length of a number rounded up to whole bytes, e.g. 2048 for a 2048-bit modulus.</summary>
		private static int PaddedBitLength(byte[] magnitude) {
			int start = 0;
			while (start < magnitude.Length && magnitude[start] == 0) {
				start++;
			}
			return (magnitude.Length - start) * 8;
		}

		/// <summary>The public key as "PUBLIC KEY" PEM text.</summary>
		public static string GetCommonName(PublicKeyInfoAsn keyInfo) {
			return ToPemText(keyInfo.Encode(), "PUBLIC KEY");
		}

		/// <summary>The public key object of a SubjectPublicKeyInfo.</summary>
		public static IHandleBase GetPublicKey(PublicKeyInfoAsn keyInfo) {
			CryptoKeyStore key = new CryptoKeyStore();
			LoadPublicKeyPem(key, GetCommonName(keyInfo));
			KeyMaterial material = CreateKeyMaterial(key, "");
			return material == null ? null : material.GetPublicKey();
		}

		/// <summary>The extensions as entries of OID, value octets and the critical flag.</summary>
		public static ObjectList ReadKeyUsages(AsnReader2 extensions) {
			ObjectList result = new ObjectList();
			for (int i = 0; i < extensions.Count(); i++) {
				RequestEntry extension = (RequestEntry)extensions.Get(i);
				result.Add(new DataEntry(extension.ExtensionId.Oid, extension.ExtensionValue.ContentOctets, extension.Critical.Value));
			}
			return result;
		}

		/// <summary>Whether two serial numbers are the same number, leading zero bytes aside.</summary>
		public static bool SerialNumbersEqual(byte[] first, byte[] second) {
			int i = 0, j = 0;
			while (i < first.Length - 1 && first[i] == 0) {
				i++;
			}
			while (j < second.Length - 1 && second[j] == 0) {
				j++;
			}
			if (first.Length - i != second.Length - j) {
				return false;
			}
			for (; i < first.Length; i++, j++) {
				if (first[i] != second[j]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>Whether a certificate of the chain is one of the given certificates.</summary>
		public static bool ContainsAny(List<CertificateHandle2> chain, List<CertificateHandle2> certificates) {
			foreach (CertificateHandle2 member in chain) {
				foreach (CertificateHandle2 certificate in certificates) {
					if (BytesEqual(member.GetRawData(), certificate.GetRawData())) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>The name of a hash algorithm OID ("SHA1", "SHA256", ...), "" when unknown.</summary>
		public static string GetHashAlgorithmName(string oid) {
			switch (oid) {
				case "1.2.840.113549.2.5": return "MD5";
				case "1.3.14.3.2.26": return "SHA1";
				case "2.16.840.1.101.3.4.2.4": return "SHA224";
				case "2.16.840.1.101.3.4.2.1": return "SHA256";
				case "2.16.840.1.101.3.4.2.2": return "SHA384";
				case "2.16.840.1.101.3.4.2.3": return "SHA512";
			}
			return "";
		}

		/// <summary>
		/// The RSA signature OID for a hash named in the algorithm text (SHA1 when none is);
		/// text naming no known hash is returned as it is.
		/// </summary>
		public static string GetSignatureOid(string signatureAlgorithm) {
			if (signatureAlgorithm == null || signatureAlgorithm.Length <= 0) {
				return "1.2.840.113549.1.1.5";
			}
			string name = signatureAlgorithm.ToUpper(CultureInfo.InvariantCulture);
			if (name.Contains("MD2")) return "1.2.840.113549.1.1.2";
			if (name.Contains("MD5")) return "1.2.840.113549.1.1.4";
			if (name.Contains("SHA1") || name.Contains("SHA-1")) return "1.2.840.113549.1.1.5";
			if (name.Contains("SHA256") || name.Contains("SHA-256")) return "1.2.840.113549.1.1.11";
			if (name.Contains("SHA384") || name.Contains("SHA-384")) return "1.2.840.113549.1.1.12";
			if (name.Contains("SHA512") || name.Contains("SHA-512")) return "1.2.840.113549.1.1.13";
			if (name.Contains("SHA224") || name.Contains("SHA-224")) return "1.2.840.113549.1.1.14";
			return signatureAlgorithm;
		}

		/// <summary>The data of a store that was given as a file name: the file's bytes.</summary>
		public static byte[] FromProtectedText(string path) {
			return ReadAllBytes(path);
		}
	}
}
