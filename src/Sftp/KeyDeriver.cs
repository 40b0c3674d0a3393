namespace Sftp
{
	/// <summary>
	/// The PBKDF1-style key and IV derivation of encrypted PEM and PKCS#5 v1.5 data, which is
	/// Certificates.Pbkdf1KeyDerivation, under the names KeyFileReader calls.
	/// </summary>
	internal class KeyDeriver : Certificates.Pbkdf1KeyDerivation
	{
		public void SetHashAlgorithm(string name)
		{
			SetHashName(name);
		}

		public void DeriveKey(int iterations, byte[] key, byte[] iv, bool appendDigest)
		{
			DeriveKeyAndIvCore(iterations, key, iv, appendDigest);
		}
	}
}
