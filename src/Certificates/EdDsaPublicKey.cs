/*
 * Represents an EdDSA public key as raw bytes plus its algorithm, encodes them through
 * PublicKeyEncoder with the algorithm's OID, and compares instances by key bytes.
 */
#nullable disable
#pragma warning disable CS1591


namespace Certificates
{
	internal class EdDsaPublicKey : IPublicKey, IEncodableKey
	{
		private byte[] _keyBytes;
		private EdDsaAlgorithm _algorithm;

		public EdDsaPublicKey(byte[] keyBytes, EdDsaAlgorithm algorithm)
		{
			_algorithm = algorithm;
			_keyBytes = keyBytes;
		}

		/// <summary>
		/// Size is the byte count times 8, or 0 when no bytes are set.
		/// </summary>
		public int GetKeySize()
		{
			if (_keyBytes != null)
			{
				return _keyBytes.Length * 8;
			}
			return 0;
		}

		public byte[] GetEncoded()
		{
			return new PublicKeyEncoder
			{
				AlgorithmOid = EdDsaKeyData.GetOid(_algorithm.GetAlgorithm()),
				KeyBytes = _keyBytes
			}.GetBytes();
		}

		public EdDsaAlgorithm GetAlgorithm()
		{
			return _algorithm;
		}

		public byte[] GetKeyBytes()
		{
			return _keyBytes;
		}

		public string GetAlgorithmName()
		{
			return "EdDSA";
		}

		public string GetEncodingFormat()
		{
			return "";
		}

		/// <summary>
		/// Equality covers only the key bytes, not the algorithm, and the hash code is computed
		/// from the key bytes.
		/// </summary>
		public override bool Equals(object other)
		{
			if (!(other is EdDsaPublicKey))
			{
				return false;
			}
			EdDsaPublicKey key = (EdDsaPublicKey)other;
			return ByteBuffer.ContentEquals(GetKeyBytes(), key.GetKeyBytes());
		}

		/// <summary>
		/// Folds each byte into a running value that starts at 17, multiplying by 31 and letting
		/// overflow wrap: bytes {1, 2} give 17*31+1 = 528, then 528*31+2 = 16370. Equal key bytes
		/// give equal hashes, and null bytes give 0.
		/// </summary>
		public override int GetHashCode()
		{
			byte[] bytes = GetKeyBytes();
			if (bytes == null)
			{
				return 0;
			}
			int hash = 17;
			unchecked
			{
				foreach (byte b in bytes)
				{
					hash = hash * 31 + b;
				}
			}
			return hash;
		}
	}
}
