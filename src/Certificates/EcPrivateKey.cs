/*
 * Represents an EC private key as the private scalar, the public coordinates, the domain
 * parameters and the curve OID, and encodes itself through EcPublicKeyInfo with the scalar and
 * both coordinates padded to the curve's field size.
 */
#nullable disable
#pragma warning disable CS1591


namespace Certificates
{
	internal class EcPrivateKey : IConnectionResolver, IPrivateKey, IEncodableKey, IKeyHolder
	{
		protected internal BigNumber PrivateValue;
		protected internal BigNumber PublicX;
		protected internal BigNumber PublicY;
		private EcDomainParameters _domainParameters;
		private string _curveOid;

		public EcPrivateKey(BigNumber privateValue, BigNumber publicX, BigNumber publicY, EcDomainParameters domainParameters, string curveOid)
		{
			PrivateValue = privateValue;
			PublicX = publicX;
			PublicY = publicY;
			_domainParameters = domainParameters;
			_curveOid = curveOid;
		}

		/// <summary>
		/// Returns the private scalar itself.
		/// </summary>
		public BigNumber GetConnectionHandle()
		{
			return PrivateValue;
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
			EcPublicKeyInfo keyInfo = new EcPublicKeyInfo();
			keyInfo.Algorithm = new EcPointUtil();
			keyInfo.Algorithm.SetCurve(_curveOid);
			// SetCurve must run first because GetFieldSize depends on the curve; all three values
			// must be set and are padded to that size so the encoding has fixed-width fields.
			keyInfo.Algorithm.D = EcPointUtil.PadBytes(PrivateValue.ToByteArrayUnsigned(), keyInfo.Algorithm.GetFieldSize());
			keyInfo.Algorithm.X = EcPointUtil.PadBytes(PublicX.ToByteArrayUnsigned(), keyInfo.Algorithm.GetFieldSize());
			keyInfo.Algorithm.Y = EcPointUtil.PadBytes(PublicY.ToByteArrayUnsigned(), keyInfo.Algorithm.GetFieldSize());

			return keyInfo.GetBytes();
		}

		public EcDomainParameters GetCurveParameters()
		{
			return _domainParameters;
		}
	}
}
