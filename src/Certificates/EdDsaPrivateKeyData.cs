/*
 * Keeps EdDSA private key bytes and their algorithm in private fields of an EdDsaKeyBase subclass,
 * set only by the constructor.
 */
#nullable disable
#pragma warning disable CS1591

namespace Certificates
{
	internal class EdDsaPrivateKeyData : EdDsaKeyBase
	{
		public EdDsaPrivateKeyData(byte[] keyBytes, EdDsaAlgorithm algorithm)
		{
			_algorithm = algorithm;
			_keyBytes = keyBytes;
		}

		private EdDsaAlgorithm _algorithm;
		private byte[] _keyBytes;
	}
}
