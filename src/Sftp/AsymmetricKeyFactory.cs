namespace Sftp
{
	using System;

	/// <summary>The numbers that make up a key, handed to AsymmetricKeyFactory.</summary>
	internal abstract class AsymmetricKeyParameters
	{
	}

	/// <summary>An RSA private key with its CRT values.</summary>
	internal class RsaKeyParameters : AsymmetricKeyParameters
	{
		internal BigNumber Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient;

		public RsaKeyParameters(BigNumber modulus, BigNumber publicExponent, BigNumber privateExponent, BigNumber prime1, BigNumber prime2, BigNumber exponent1, BigNumber exponent2, BigNumber coefficient)
		{
			Modulus = modulus;
			PublicExponent = publicExponent;
			PrivateExponent = privateExponent;
			Prime1 = prime1;
			Prime2 = prime2;
			Exponent1 = exponent1;
			Exponent2 = exponent2;
			Coefficient = coefficient;
		}
	}

	internal class RsaPublicParams : AsymmetricKeyParameters
	{
		internal BigNumber Modulus, PublicExponent;

		public RsaPublicParams(BigNumber modulus, BigNumber publicExponent)
		{
			Modulus = modulus;
			PublicExponent = publicExponent;
		}
	}

	/// <summary>A DSA private value with its domain parameters.</summary>
	internal class DsaKeyParameters : AsymmetricKeyParameters
	{
		internal BigNumber X, P, Q, G;

		public DsaKeyParameters(BigNumber x, BigNumber p, BigNumber q, BigNumber g)
		{
			X = x;
			P = p;
			Q = q;
			G = g;
		}
	}

	internal class DsaPublicKeyParameters : AsymmetricKeyParameters
	{
		internal BigNumber Y, P, Q, G;

		public DsaPublicKeyParameters(BigNumber y, BigNumber p, BigNumber q, BigNumber g)
		{
			Y = y;
			P = p;
			Q = q;
			G = g;
		}
	}

	/// <summary>Makes RSA and DSA key objects from their numbers.</summary>
	internal class AsymmetricKeyFactory
	{
		private readonly string algorithm;

		private AsymmetricKeyFactory(string algorithm)
		{
			this.algorithm = algorithm;
		}

		public static AsymmetricKeyFactory GetInstance(string algorithm)
		{
			if (!"RSA".Equals(algorithm, StringComparison.OrdinalIgnoreCase) && !"DSA".Equals(algorithm, StringComparison.OrdinalIgnoreCase))
			{
				throw new CryptoException(288, "Unsupported key algorithm: " + algorithm);
			}
			return new AsymmetricKeyFactory(algorithm.ToUpperInvariant());
		}

		public static AsymmetricKeyFactory _u6B(string algorithm)
		{
			return GetInstance(algorithm);
		}

		public AsymmetricKey CreatePrivateKey(AsymmetricKeyParameters parameters)
		{
			if (algorithm == "RSA" && parameters is RsaKeyParameters)
			{
				RsaKeyParameters rsa = (RsaKeyParameters)parameters;
				return new RsaKey(rsa.Modulus, rsa.PublicExponent, rsa.PrivateExponent, rsa.Prime1, rsa.Prime2, rsa.Exponent1, rsa.Exponent2, rsa.Coefficient);
			}
			if (algorithm == "DSA" && parameters is DsaKeyParameters)
			{
				DsaKeyParameters dsa = (DsaKeyParameters)parameters;
				return new DsaPrivateKeyData(dsa.X, new DsaParamsData(dsa.P, dsa.Q, dsa.G));
			}
			throw new CryptoException(280, "Key parameters do not match the " + algorithm + " key factory.");
		}

		public AsymmetricKey _cAC(AsymmetricKeyParameters parameters)
		{
			return CreatePrivateKey(parameters);
		}

		public IHandleBase CreatePublicKey(AsymmetricKeyParameters parameters)
		{
			if (algorithm == "RSA" && parameters is RsaPublicParams)
			{
				RsaPublicParams rsa = (RsaPublicParams)parameters;
				return new RsaPublicKeyData(rsa.Modulus, rsa.PublicExponent);
			}
			if (algorithm == "DSA" && parameters is DsaPublicKeyParameters)
			{
				DsaPublicKeyParameters dsa = (DsaPublicKeyParameters)parameters;
				return new DsaPublicKeyData(dsa.Y, new DsaParamsData(dsa.P, dsa.Q, dsa.G));
			}
			throw new CryptoException(280, "Key parameters do not match the " + algorithm + " key factory.");
		}

		public IHandleBase _PCA(AsymmetricKeyParameters parameters)
		{
			return CreatePublicKey(parameters);
		}
	}

	/// <summary>An RSA private key with its CRT values (the CRT values may be null).</summary>
	internal class RsaKey : IShellCollectionProvider
	{
		private readonly BigNumber modulus, publicExponent, privateExponent, p, q, dp, dq, inverseQ;

		public RsaKey(BigNumber modulus, BigNumber publicExponent, BigNumber privateExponent, BigNumber p, BigNumber q, BigNumber dp, BigNumber dq, BigNumber inverseQ)
		{
			this.modulus = modulus;
			this.publicExponent = publicExponent;
			this.privateExponent = privateExponent;
			this.p = p;
			this.q = q;
			this.dp = dp;
			this.dq = dq;
			this.inverseQ = inverseQ;
		}

		public BigNumber GetHandle() { return modulus; }
		public BigNumber GetCollection() { return privateExponent; }
		public BigNumber GetPublicExponent() { return publicExponent; }
		public BigNumber GetP() { return p; }
		public BigNumber GetQ() { return q; }
		public BigNumber GetDP() { return dp; }
		public BigNumber GetDQ() { return dq; }
		public BigNumber GetInverseQ() { return inverseQ; }
		public BigNumber GetQInv() { return inverseQ; }
		public string GetAlgorithm() { return "RSA"; }

		/// <summary>PKCS#8 with the PKCS#1 RSAPrivateKey; absent CRT values are written as 0.</summary>
		public byte[] GetEncoded()
		{
			DerStream key = new DerStream();
			key.BeginSequence();
			key.WriteInteger(0);
			foreach (BigNumber value in new BigNumber[] { modulus, publicExponent, privateExponent, p, q, dp, dq, inverseQ })
			{
				key.WriteIntegerBytes(KeyEncoding.Unsigned(value));
			}
			key.EndSequence();
			return KeyEncoding.PrivateKeyInfo("1.2.840.113549.1.1.1", null, key.GetEncoded());
		}
	}

	internal class RsaPublicKeyData : IShellProvider
	{
		private readonly BigNumber modulus, publicExponent;

		public RsaPublicKeyData(BigNumber modulus, BigNumber publicExponent)
		{
			this.modulus = modulus;
			this.publicExponent = publicExponent;
		}

		public BigNumber GetHandle() { return modulus; }
		public BigNumber GetProvider() { return publicExponent; }
		public string GetAlgorithm() { return "RSA"; }

		public byte[] GetEncoded()
		{
			DerStream key = new DerStream();
			key.BeginSequence();
			key.WriteIntegerBytes(KeyEncoding.Unsigned(modulus));
			key.WriteIntegerBytes(KeyEncoding.Unsigned(publicExponent));
			key.EndSequence();
			return KeyEncoding.SubjectPublicKeyInfo("1.2.840.113549.1.1.1", null, key.GetEncoded());
		}

		public override bool Equals(object obj)
		{
			RsaPublicKeyData other = obj as RsaPublicKeyData;
			return other != null && modulus.Equals(other.modulus) && publicExponent.Equals(other.publicExponent);
		}

		public override int GetHashCode()
		{
			return modulus.GetHashCode();
		}
	}

	/// <summary>DSA domain parameters p, q and g.</summary>
	internal class DsaParamsData
	{
		private readonly BigNumber p, q, g;

		public DsaParamsData(BigNumber p, BigNumber q, BigNumber g)
		{
			this.p = p;
			this.q = q;
			this.g = g;
		}

		public BigNumber GetP() { return p; }
		public BigNumber GetQ() { return q; }
		public BigNumber GetG() { return g; }

		internal byte[] Encode()
		{
			DerStream parameters = new DerStream();
			parameters.BeginSequence();
			parameters.WriteIntegerBytes(KeyEncoding.Unsigned(p));
			parameters.WriteIntegerBytes(KeyEncoding.Unsigned(q));
			parameters.WriteIntegerBytes(KeyEncoding.Unsigned(g));
			parameters.EndSequence();
			return parameters.GetEncoded();
		}
	}

	internal class DsaPrivateKeyData : AsymmetricKey, IQueryBase
	{
		private readonly BigNumber x;
		private readonly DsaParamsData parameters;

		public DsaPrivateKeyData(BigNumber x, DsaParamsData parameters)
		{
			this.x = x;
			this.parameters = parameters;
		}

		public BigNumber GetX() { return x; }
		public DsaParamsData GetParameters() { return parameters; }
		public string GetAlgorithm() { return "DSA"; }

		public byte[] GetEncoded()
		{
			DerStream key = new DerStream();
			key.WriteIntegerBytes(KeyEncoding.Unsigned(x));
			return KeyEncoding.PrivateKeyInfo("1.2.840.10040.4.1", parameters.Encode(), key.GetEncoded());
		}
	}

	internal class DsaPublicKeyData : IComposite
	{
		private readonly BigNumber y;
		private readonly DsaParamsData parameters;

		public DsaPublicKeyData(BigNumber y, DsaParamsData parameters)
		{
			this.y = y;
			this.parameters = parameters;
		}

		public BigNumber GetComposite() { return y; }
		public DsaParamsData GetParameters() { return parameters; }
		public string GetAlgorithm() { return "DSA"; }

		public byte[] GetEncoded()
		{
			DerStream key = new DerStream();
			key.WriteIntegerBytes(KeyEncoding.Unsigned(y));
			return KeyEncoding.SubjectPublicKeyInfo("1.2.840.10040.4.1", parameters.Encode(), key.GetEncoded());
		}

		public override bool Equals(object obj)
		{
			DsaPublicKeyData other = obj as DsaPublicKeyData;
			return other != null && y.Equals(other.y);
		}

		public override int GetHashCode()
		{
			return y.GetHashCode();
		}
	}

	/// <summary>An ECDSA private key on a named curve, with its public point when known.</summary>
	internal class EcPrivateKeyData : AsymmetricKey
	{
		private readonly BigNumber d;
		private readonly EcCurve curve;
		private readonly byte[] publicPoint;

		public EcPrivateKeyData(BigNumber d, EcCurve curve, byte[] publicPoint)
		{
			this.d = d;
			this.curve = curve;
			this.publicPoint = publicPoint;
		}

		public BigNumber GetD() { return d; }
		public EcCurve GetCurve() { return curve; }
		public string GetAlgorithm() { return "EC"; }

		/// <summary>PKCS#8 holding the SEC 1 ECPrivateKey (RFC 5915); the curve is named in the
		/// algorithm identifier only.</summary>
		public byte[] GetEncoded()
		{
			int length = EcCurveInfo.GetKeyLength(curve.CurveId);
			DerStream key = new DerStream();
			key.BeginSequence();
			key.WriteInteger(1);
			key.WriteOctetString(EcCurveInfo.PadToLength(KeyEncoding.Unsigned(d), length));
			if (publicPoint != null && publicPoint.Length > 0)
			{
				key.BeginConstructed(0xa1);
				key.WriteBitStringWithTag(publicPoint, 3);
				key.EndConstructed();
			}
			key.EndSequence();
			return KeyEncoding.PrivateKeyInfo("1.2.840.10045.2.1", KeyEncoding.Oid(curve.GetOid()), key.GetEncoded());
		}
	}

	internal class EcPublicKeyData : IHandleBase
	{
		private readonly EcCurve curve;
		private readonly EcPoint point;

		public EcPublicKeyData(EcCurve curve, EcPoint point)
		{
			this.curve = curve;
			this.point = point;
		}

		public EcCurve GetCurve() { return curve; }
		public EcPoint GetPoint() { return point; }
		public string GetAlgorithm() { return "EC"; }

		/// <summary>The uncompressed point 04 || X || Y, each coordinate at the field length.</summary>
		internal byte[] EncodePoint()
		{
			int length = EcCurveInfo.GetKeyLength(curve.CurveId);
			byte[] x = EcCurveInfo.PadToLength(KeyEncoding.Unsigned(point.GetX()), length);
			byte[] y = EcCurveInfo.PadToLength(KeyEncoding.Unsigned(point.GetY()), length);
			byte[] encoded = new byte[1 + x.Length + y.Length];
			encoded[0] = 4;
			Array.Copy(x, 0, encoded, 1, x.Length);
			Array.Copy(y, 0, encoded, 1 + x.Length, y.Length);
			return encoded;
		}

		public byte[] GetEncoded()
		{
			return KeyEncoding.SubjectPublicKeyInfo("1.2.840.10045.2.1", KeyEncoding.Oid(curve.GetOid()), EncodePoint());
		}

		public override bool Equals(object obj)
		{
			EcPublicKeyData other = obj as EcPublicKeyData;
			return other != null && curve.CurveId == other.curve.CurveId && point.GetX().Equals(other.point.GetX()) && point.GetY().Equals(other.point.GetY());
		}

		public override int GetHashCode()
		{
			return point.GetX().GetHashCode();
		}
	}

	/// <summary>An Edwards curve by id (3 Ed25519, 4 Ed448).</summary>
	internal class EdCurveInfo
	{
		private readonly int curveId;

		public EdCurveInfo(int curveId)
		{
			this.curveId = curveId;
		}

		public int GetCurveId() { return curveId; }

		internal string GetOid()
		{
			EcCurveInfo info = new EcCurveInfo();
			info.CurveId = curveId;
			return info.GetCurveOid();
		}
	}

	/// <summary>An EdDSA private key: the seed bytes of RFC 8032.</summary>
	internal class EdPrivateKeyData : AsymmetricKey
	{
		private readonly EdCurveInfo curve;
		private readonly byte[] keyBytes;

		public EdPrivateKeyData(EdCurveInfo curve, byte[] keyBytes)
		{
			this.curve = curve;
			this.keyBytes = keyBytes;
		}

		public EdCurveInfo GetCurve() { return curve; }
		public byte[] GetKeyBytes() { return keyBytes; }
		public string GetAlgorithm() { return "EdDSA"; }

		/// <summary>PKCS#8 as RFC 8410 gives it: the seed in an OCTET STRING inside the
		/// privateKey OCTET STRING.</summary>
		public byte[] GetEncoded()
		{
			DerStream key = new DerStream();
			key.WriteOctetString(keyBytes);
			return KeyEncoding.PrivateKeyInfo(curve.GetOid(), null, key.GetEncoded());
		}
	}

	internal class EdPublicKeyData : IHandleBase
	{
		private readonly EdCurveInfo curve;
		private readonly byte[] keyBytes;

		public EdPublicKeyData(EdCurveInfo curve, byte[] keyBytes)
		{
			this.curve = curve;
			this.keyBytes = keyBytes;
		}

		public EdCurveInfo GetCurve() { return curve; }
		public byte[] GetKeyBytes() { return keyBytes; }
		public string GetAlgorithm() { return "EdDSA"; }

		public byte[] GetEncoded()
		{
			return KeyEncoding.SubjectPublicKeyInfo(curve.GetOid(), null, keyBytes);
		}

		public override bool Equals(object obj)
		{
			EdPublicKeyData other = obj as EdPublicKeyData;
			return other != null && Convert.ToBase64String(keyBytes) == Convert.ToBase64String(other.keyBytes);
		}

		public override int GetHashCode()
		{
			return keyBytes.Length == 0 ? 0 : keyBytes[0];
		}
	}

	/// <summary>The DER wrappers of the key encodings: PKCS#8 PrivateKeyInfo (RFC 5208) and
	/// X.509 SubjectPublicKeyInfo (RFC 5280).</summary>
	internal static class KeyEncoding
	{
		/// <summary>The unsigned big-endian bytes of a non-negative number, at least one byte.</summary>
		internal static byte[] Unsigned(BigNumber value)
		{
			if (value == null)
			{
				return new byte[] { 0 };
			}
			byte[] bytes = value.ToByteArray();
			int start = 0;
			while (start < bytes.Length - 1 && bytes[start] == 0)
			{
				start++;
			}
			byte[] result = new byte[bytes.Length - start];
			Array.Copy(bytes, start, result, 0, result.Length);
			return result;
		}

		internal static byte[] Oid(string oid)
		{
			DerStream stream = new DerStream();
			stream.WriteOidString(oid);
			return stream.GetEncoded();
		}

		/// <summary>SEQUENCE { algorithm OID, parameters (NULL when none are given) }.</summary>
		private static void WriteAlgorithm(DerStream stream, string oid, byte[] parameters, bool nullWhenAbsent)
		{
			stream.BeginSequence();
			stream.WriteOidString(oid);
			if (parameters != null)
			{
				stream.WriteRawBytes(parameters);
			}
			else if (nullWhenAbsent)
			{
				stream.WriteNull();
			}
			stream.EndSequence();
		}

		/// <summary>RSA keys carry a NULL parameter; EdDSA keys carry none.</summary>
		private static bool TakesNull(string oid)
		{
			return oid == "1.2.840.113549.1.1.1";
		}

		internal static byte[] PrivateKeyInfo(string oid, byte[] parameters, byte[] privateKey)
		{
			DerStream stream = new DerStream();
			stream.BeginSequence();
			stream.WriteInteger(0);
			WriteAlgorithm(stream, oid, parameters, TakesNull(oid));
			stream.WriteOctetString(privateKey);
			stream.EndSequence();
			return stream.GetEncoded();
		}

		internal static byte[] SubjectPublicKeyInfo(string oid, byte[] parameters, byte[] keyBits)
		{
			DerStream stream = new DerStream();
			stream.BeginSequence();
			WriteAlgorithm(stream, oid, parameters, TakesNull(oid));
			stream.WriteBitStringWithTag(keyBits, 3);
			stream.EndSequence();
			return stream.GetEncoded();
		}
	}
}
