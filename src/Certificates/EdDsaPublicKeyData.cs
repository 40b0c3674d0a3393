/*
 * Keeps EdDSA public key bytes and their algorithm in private fields of an EdDsaKeyBase subclass,
 * set only by the constructor.
 */
#nullable disable
#pragma warning disable CS1591


namespace Certificates
{
	internal class EdDsaPublicKeyData : EdDsaKeyBase
	{
		public EdDsaPublicKeyData(byte[] keyBytes, EdDsaAlgorithm algorithm)
		{
			_algorithm = algorithm;
			_keyBytes = keyBytes;
		}

		private EdDsaAlgorithm _algorithm;
		private byte[] _keyBytes;
	}
}
