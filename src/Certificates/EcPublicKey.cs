/*
 * Represents an EC public key as a point with its domain parameters and curve OID; GetEncoded
 * builds the point bytes through EcPointUtil and wraps them with the curve OID in
 * EcPublicKeyInfo2.
 */
#nullable disable
#pragma warning disable CS1591

using System;

namespace Certificates
{
	internal class EcPublicKey : IRecordSourceProvider, IPublicKey, IEncodableKey, IKeyHolder
	{
		private EcPoint _point;
		private EcDomainParameters _domainParameters;
		private string _curveOid;

		public EcPublicKey(BigNumber x, BigNumber y, EcDomainParameters domainParameters, string curveOid)
		{
			_point = new EcPoint(x, y);
			_domainParameters = domainParameters;
			_curveOid = curveOid;
		}

		public EcPoint GetRecordSet()
		{
			return _point;
		}

		public string GetAlgorithmName()
		{
			return "IdEcPublicKey";
		}

		public string GetEncodingFormat()
		{
			return "";
		}

		public byte[] GetEncoded()
		{
			EcPointUtil parameters = new EcPointUtil();
			parameters.SetCurve(_curveOid);
			// SetCurve has to precede GetFieldSize; both coordinates are padded to the field size
			// before Encode(false) builds the point bytes.
			parameters.X = EcPointUtil.PadBytes(_point.GetAffineX().ToByteArrayUnsigned(), parameters.GetFieldSize());
			parameters.Y = EcPointUtil.PadBytes(_point.GetAffineY().ToByteArrayUnsigned(), parameters.GetFieldSize());

			byte[] encodedPoint = parameters.Encode(false);

			return new EcPublicKeyInfo2()
			{
				CurveOid = _curveOid,
				PublicKey = encodedPoint
			}.GetBytes();
		}

		public EcDomainParameters GetCurveParameters()
		{
			return _domainParameters;
		}

		/// <summary>
		/// Compares both affine coordinates and the curve OID. This is a separate method, not an
		/// override of Equals, so Equals and hash-based collections keep reference identity,
		/// consistent with the base GetHashCode below.
		/// </summary>
		public bool Equals2(object other)
		{
			if (!(other is EcPublicKey))
			{
				return false;
			}
			EcPublicKey key = (EcPublicKey)other;
			return _point.GetAffineX().Equals(key._point.GetAffineX())
				&& _point.GetAffineY().Equals(key._point.GetAffineY())
				&& _curveOid.Equals(key._curveOid);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
