/*
 * Holds EdDSA private key bytes with the matching public bytes, a context string and the
 * algorithm, and encodes them through PbeParameters.
 */
#nullable disable
#pragma warning disable CS1591


namespace Certificates
{
	internal class EdDsaPrivateKey : IPrivateKey, IEncodableKey
	{
		private byte[] _privateKeyBytes;
		private byte[] _publicKeyBytes;
		private string _context;
		private EdDsaAlgorithm _algorithm;

		public EdDsaPrivateKey(byte[] privateKeyBytes, byte[] publicKeyBytes, string context, EdDsaAlgorithm algorithm)
		{
			_algorithm = algorithm;
			_privateKeyBytes = privateKeyBytes;
			_publicKeyBytes = publicKeyBytes;
			_context = context;
		}

		/// <summary>
		/// Size is the private byte count times 8, or 0 when no bytes are set.
		/// </summary>
		public int GetKeySize()
		{
			if (_privateKeyBytes != null)
			{
				return _privateKeyBytes.Length * 8;
			}
			return 0;
		}

		/// <summary>
		/// Puts the algorithm OID into Label, the private bytes into Salt and the public bytes into
		/// Digest; codes without an OID get an empty label.
		/// </summary>
		public byte[] GetEncoded()
		{
			return new PbeParameters()
			{
				Label = EdDsaKeyData.GetOid(_algorithm.GetAlgorithm()),
				Salt = _privateKeyBytes,
				Digest = _publicKeyBytes
			}.GetBytes();
		}

		public byte[] GetPrivateKeyBytes()
		{
			return _privateKeyBytes;
		}

		public EdDsaAlgorithm GetAlgorithm()
		{
			return _algorithm;
		}

		public string GetContext()
		{
			return _context;
		}

		public string GetAlgorithmName()
		{
			return "EdDSA";
		}

		public string GetEncodingFormat()
		{
			return "";
		}
	}
}
