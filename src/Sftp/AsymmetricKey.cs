namespace Sftp
{
	/// <summary>
	/// A key of an asymmetric algorithm: its algorithm name and its standard encoding, PKCS#8
	/// PrivateKeyInfo for a private key and X.509 SubjectPublicKeyInfo for a public key.
	/// </summary>
	internal interface IDisposeBase
	{
		string GetAlgorithm();
		byte[] GetEncoded();
	}

	/// <summary>A private key.</summary>
	internal interface AsymmetricKey : IDisposeBase
	{
	}

	/// <summary>A public key.</summary>
	internal interface IHandleBase : IDisposeBase
	{
	}

	/// <summary>A DSA key: it carries the domain parameters.</summary>
	internal interface IQueryBase
	{
		DsaParamsData GetParameters();
	}
}
