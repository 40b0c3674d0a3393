namespace Sftp
{
	/// <summary>
	/// The key pair of a loaded key: the private key, when the store holds it, and the public key
	/// as key objects, with the key type (1 RSA, 2 DSA, 3 ECDSA, 4 EdDSA) and size in bits.
	/// </summary>
	internal class KeyMaterial
	{
		protected internal AsymmetricKey PrivateKey;
		protected internal IHandleBase PublicKey;
		protected internal int KeyType;
		protected internal int KeySize;

		public AsymmetricKey GetPrivateKey()
		{
			return PrivateKey;
		}

		public AsymmetricKey _QeA()
		{
			return PrivateKey;
		}

		public IHandleBase GetPublicKey()
		{
			return PublicKey;
		}

		public IHandleBase _wIA()
		{
			return PublicKey;
		}

		public int GetKeyType()
		{
			return KeyType;
		}

		public int GetKeySize()
		{
			return KeySize;
		}
	}

	/// <summary>An RSA key pair; its private key is an RsaKey.</summary>
	internal class PrivateKeyHolder : KeyMaterial
	{
	}

	/// <summary>A DSA key pair with its numbers: domain parameters p, q and g, public y and private x.</summary>
	internal class DsaKey : KeyMaterial
	{
		internal BigNumber P, Q, G, Y, X;

		public DsaKey(BigNumber p, BigNumber q, BigNumber g, BigNumber y, BigNumber x)
		{
			P = p;
			Q = q;
			G = g;
			Y = y;
			X = x;
		}
	}
}
