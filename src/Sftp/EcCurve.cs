namespace Sftp
{
	/// <summary>The prime field of a curve.</summary>
	internal class EcFieldInfo
	{
		private readonly BigNumber prime;

		public EcFieldInfo(BigNumber prime)
		{
			this.prime = prime;
		}

		public BigNumber GetPrime() { return prime; }
	}

	/// <summary>The curve y^2 = x^3 + ax + b over its field, with its optional seed.</summary>
	internal class EcCurveParams
	{
		private readonly EcFieldInfo field;
		private readonly BigNumber a, b;
		private readonly byte[] seed;

		public EcCurveParams(EcFieldInfo field, BigNumber a, BigNumber b, byte[] seed)
		{
			this.field = field;
			this.a = a;
			this.b = b;
			this.seed = seed;
		}

		public EcFieldInfo GetField() { return field; }
		public BigNumber GetA() { return a; }
		public BigNumber GetB() { return b; }
		public byte[] GetSeed() { return seed; }
	}

	/// <summary>An affine point.</summary>
	internal class EcPoint
	{
		private readonly BigNumber x, y;

		public EcPoint(BigNumber x, BigNumber y)
		{
			this.x = x;
			this.y = y;
		}

		public BigNumber GetX() { return x; }
		public BigNumber GetY() { return y; }
	}

	/// <summary>
	/// The domain of an EC key: a named curve by its id, or explicit parameters (curve, generator,
	/// order, cofactor) as a key file may carry them.
	/// </summary>
	internal class EcCurve
	{
		internal int CurveId = -1;
		private readonly EcCurveParams curve;
		private readonly EcPoint generator;
		private readonly BigNumber order;
		private readonly int cofactor;

		public EcCurve(EcCurveParams curve, EcPoint generator, BigNumber order, int cofactor)
		{
			this.curve = curve;
			this.generator = generator;
			this.order = order;
			this.cofactor = cofactor;
		}

		public EcCurve(int curveId)
		{
			CurveId = curveId;
		}

		public EcCurveParams GetCurveParams() { return curve; }
		public EcPoint GetGenerator() { return generator; }
		public BigNumber GetOrder() { return order; }
		public int GetCofactor() { return cofactor; }

		internal string GetOid()
		{
			EcCurveInfo info = new EcCurveInfo();
			info.CurveId = EcCurveLookup.GetCurveId(this);
			return info.GetCurveOid();
		}
	}

	/// <summary>Finds the curve id of a named curve from its SSH name or its parameters.</summary>
	internal static class EcCurveLookup
	{
		/// <summary>The id of an SSH curve name (RFC 5656), -1 for another name.</summary>
		public static int FromName(string name)
		{
			switch (name)
			{
				case "nistp256":
					return 0;
				case "nistp384":
					return 1;
				case "nistp521":
					return 2;
				default:
					return -1;
			}
		}

		/// <summary>
		/// The id of the named curve that explicit parameters describe, -1 when they match none.
		/// </summary>
		public static int FromCurve(EcCurve curve)
		{
			if (curve.CurveId >= 0 || curve.GetCurveParams() == null)
			{
				return curve.CurveId;
			}
			EcCurveParams parameters = curve.GetCurveParams();
			Certificates.CurveRegistry entry = new Certificates.CurveRegistry(KeyEncoding.Unsigned(parameters.GetField().GetPrime()), KeyEncoding.Unsigned(parameters.GetA()), KeyEncoding.Unsigned(parameters.GetB()), KeyEncoding.Unsigned(curve.GetGenerator().GetX()), KeyEncoding.Unsigned(curve.GetGenerator().GetY()), KeyEncoding.Unsigned(curve.GetOrder()), parameters.GetSeed());
			string oid = entry.GetOid();
			if (string.IsNullOrEmpty(oid))
			{
				return -1;
			}
			EcCurveInfo info = new EcCurveInfo();
			info.SetCurveOid(oid);
			return info.CurveId;
		}

		public static int GetCurveId(EcCurve curve)
		{
			return FromCurve(curve);
		}
	}
}
