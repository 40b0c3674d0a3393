/*
 * Holds EC key numbers tied to a curve id, builds public and private key objects from them in
 * Validate, and converts between curve ids, names and domain parameters through EcPointUtil and
 * CurveRegistry. A CurveId of -1 means no curve is set; Validate and GetKeySize test for it before
 * using any curve data.
 */
#nullable disable
#pragma warning disable CS1591

using System;

namespace Certificates
{
	internal class EcKeyData : AsymmetricKeyData
	{
		public BigNumber PublicX;
		public BigNumber PublicY;
		public BigNumber PrivateKeyValue;
		public int CurveId = -1;

		public EcKeyData()
		{
			KeyAlgorithmId = 3;
		}

		/// <summary>
		/// Needs a curve and either both public coordinates or the private value. The public key is
		/// built only when both coordinates exist, while the private key receives the coordinates
		/// as they are, possibly null. Any failure while building becomes CngException 280.
		/// </summary>
		public void Validate(string provider)
		{
			if (CurveId == -1)
			{
				string message = "EC key data contained no EC parameter.";
				throw new CngException(280, message);
			}
			if (PublicX == null || PublicY == null)
			{
				if (PrivateKeyValue == null)
				{
					string message = "EC key data contained no public or private values.";
					throw new CngException(280, message);
				}
			}

			try
			{
				string curveOid = EcPointUtil.GetCurveOid(CurveId);
				EcDomainParameters parameters = GetCurveParameters(CurveId);
				if (PublicX != null && PublicY != null)
				{
					PublicKey = new EcPublicKey(PublicX, PublicY, parameters, curveOid);
				}
				if (PrivateKeyValue != null)
				{
					PrivateKey = new EcPrivateKey(PrivateKeyValue, PublicX, PublicY, parameters, curveOid);
				}
			}
			catch (Exception)
			{
				string message = "Could not validate EC key data.";
				throw new CngException(280, message);
			}
		}

		public override int GetKeySize()
		{
			if (CurveId != -1)
			{
				return EcPointUtil.GetKeySize(CurveId);
			}
			return 0;
		}

		/// <summary>
		/// Wraps BuildCurveParameters so that an unsupported curve surfaces as CngException 280
		/// carrying the original message.
		/// </summary>
		public static EcDomainParameters GetCurveParameters(int curveId)
		{
			try
			{
				return BuildCurveParameters(curveId);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new CngException(280, ex.Message);
			}
		}

		/// <summary>
		/// Looks the curve up by its registry name and assembles domain parameters, building every
		/// BigNumber with sign 1 from the registry's byte arrays.
		/// </summary>
		public static EcDomainParameters BuildCurveParameters(int curveId)
		{
			CurveRegistry curve = CurveRegistry.GetByName(EcPointUtil.GetRegistryName(curveId));

			if (curve == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Error decoding key: Unsupported EC curve.");
			}

			return new EcDomainParameters(new EcCurve(new PrimeField(new BigNumber(1, curve.P)), new BigNumber(1, curve.A), new BigNumber(1, curve.B), curve.Seed), new EcPoint(new BigNumber(1, curve.Gx), new BigNumber(1, curve.Gy)), new BigNumber(1, curve.N), curve.Cofactor);
		}

		public static int GetCurveIdByName(string name)
		{
			return EcPointUtil.GetCurveIdByName(name);
		}

		/// <summary>
		/// Ids 0, 1 and 2 map straight to the names below without a lookup; -1 gives null, and any
		/// other id is resolved by EcPointUtil.
		/// </summary>
		public static string GetCurveName(int curveId)
		{
			if (curveId == -1)
			{
				return null;
			}
			if (curveId == 0)
			{
				return "nistp256";
			}
			if (curveId == 1)
			{
				return "nistp384";
			}
			if (curveId == 2)
			{
				return "nistp521";
			}
			return EcPointUtil.GetCurveName(curveId);
		}

		/// <summary>
		/// Identifies a curve from explicit parameters by rebuilding a CurveRegistry record from
		/// the field prime, A, B, generator coordinates, order and seed, then looking up the id for
		/// that record's OID; null parameters give -1. The field must be a PrimeField, or the cast
		/// throws.
		/// </summary>
		public static int GetCurveIdOf(EcDomainParameters parameters)
		{
			if (parameters == null)
			{
				return -1;
			}
			CurveRegistry curve = new CurveRegistry(ToBytesOrNull(((PrimeField)parameters.GetCurve().GetField()).GetPrime()), ToBytesOrNull(parameters.GetCurve().GetA()), ToBytesOrNull(parameters.GetCurve().GetB()), ToBytesOrNull(parameters.GetGenerator().GetAffineX()), ToBytesOrNull(parameters.GetGenerator().GetAffineY()), ToBytesOrNull(parameters.GetOrder()), parameters.GetCurve().GetSeed());

			return EcPointUtil.GetCurveIdByOid(curve.GetOid());
		}

		/// <summary>
		/// Returns the magnitude without a sign byte, or null for a null value.
		/// </summary>
		protected internal static byte[] ToBytesOrNull(BigNumber value)
		{
			if (value == null)
			{
				return null;
			}
			return value.ToByteArrayUnsigned();
		}
	}
}
