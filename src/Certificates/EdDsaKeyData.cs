/*
 * Holds raw EdDSA key bytes, an algorithm code and a context string, and turns them into
 * EdDsaPublicKey and EdDsaPrivateKey objects in InitializeKeys, which the five-argument
 * constructor calls at once. With the parameterless constructor, callers set the fields and then
 * call InitializeKeys themselves.
 */
#nullable disable
#pragma warning disable CS1591

using System;

namespace Certificates
{
	internal class EdDsaKeyData : AsymmetricKeyData
	{
		public int Algorithm;
		public byte[] PublicKeyBytes;
		public byte[] PrivateKeyBytes;
		public string Context;

		public EdDsaKeyData()
		{
		}

		public EdDsaKeyData(int algorithm, byte[] publicKeyBytes, byte[] privateKeyBytes, string context, string provider)
		{
			Algorithm = algorithm;
			PublicKeyBytes = publicKeyBytes;
			PrivateKeyBytes = privateKeyBytes;
			Context = context;
			InitializeKeys(provider);
		}

		/// <summary>
		/// Prefers the public key's size; each reports its byte count times 8, so a 32-byte key
		/// gives 256. Before InitializeKeys both keys are null and the result is 0.
		/// </summary>
		public override int GetKeySize()
		{
			if (PublicKey != null)
			{
				return ((EdDsaPublicKey)PublicKey).GetKeySize();
			}
			else if (PrivateKey != null)
			{
				return ((EdDsaPrivateKey)PrivateKey).GetKeySize();
			}
			return 0;
		}

		/// <summary>
		/// Needs at least one of the byte arrays. An invalid Algorithm makes the EdDsaAlgorithm
		/// constructor throw before the try, so that exception escapes unwrapped; failures inside
		/// the try become CngException 280.
		/// </summary>
		public void InitializeKeys(string provider)
		{
			if (PrivateKeyBytes == null && PublicKeyBytes == null)
			{
				throw new CngException("EdDsa key data contained no public or private values.");
			}
			// KeyAlgorithmId is set only here, not in either constructor.
			KeyAlgorithmId = 4;
			EdDsaAlgorithm algorithm = new EdDsaAlgorithm(Algorithm);

			try
			{
				if (PublicKeyBytes != null)
				{
					PublicKey = new EdDsaPublicKey(PublicKeyBytes, algorithm);
				}
				if (PrivateKeyBytes != null)
				{
					PrivateKey = new EdDsaPrivateKey(PrivateKeyBytes, PublicKeyBytes, Context, algorithm);
				}
			}
			catch (Exception)
			{
				throw new CngException(280, "Could not validate EdDSA key data.");
			}
		}

		/// <summary>
		/// Only codes 3 and 4 have an OID; every other code, including 5 and 6 that EdDsaAlgorithm
		/// accepts, gives an empty string.
		/// </summary>
		public static string GetOid(int algorithm)
		{
			if (algorithm == 3)
			{
				return "1.3.101.112";
			}
			if (algorithm == 4)
			{
				return "1.3.101.113";
			}
			return "";
		}
	}
}
