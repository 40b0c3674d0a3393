/*
 * Holds the public and private key objects and the numeric algorithm id shared by the RSA, DSA, EC
 * and EdDSA key-data subclasses, which fill these protected fields while validating; callers read
 * them back through the getters.
 */
#nullable disable
#pragma warning disable CS1591

using System;

namespace Certificates
{
	internal abstract class AsymmetricKeyData
	{
		protected internal IPrivateKey PrivateKey = null;
		protected internal IPublicKey PublicKey = null;
		protected internal int KeyAlgorithmId;

		public abstract int GetKeySize();

		public IPrivateKey GetPrivateKey()
		{
			return PrivateKey;
		}

		public IPublicKey GetPublicKey()
		{
			return PublicKey;
		}

		public int GetAlgorithmId()
		{
			return KeyAlgorithmId;
		}

		/// <summary>
		/// A null or empty provider selects the factory's default instance, and any non-empty value
		/// asks for that named provider.
		/// </summary>
		protected internal static AsymmetricKeyFactory CreateAsymmetricAlgorithm(string algorithm, string provider)
		{
			if (provider != null && provider.Length > 0)
			{
				return AsymmetricKeyFactory.GetInstance(algorithm, provider);
			}
			return AsymmetricKeyFactory.GetInstance(algorithm);
		}

		/// <summary>
		/// Reverses the array in place and returns the same instance, so the caller's array changes
		/// too.
		/// </summary>
		protected static byte[] ReverseBytes(byte[] data)
		{
			Array.Reverse(data, 0, data.Length);
			return data;
		}
	}
}
