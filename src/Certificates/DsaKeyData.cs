/*
 * Holds raw DSA numbers and, in Validate, turns them into public and private key objects through
 * the asymmetric key factory for a chosen provider; GetKeySize reports the bit length of P, or 0
 * without it.
 */
#nullable disable
#pragma warning disable CS1591

using System;

namespace Certificates
{
	internal class DsaKeyData : AsymmetricKeyData
	{
		public BigNumber PrivateValue;
		public BigNumber PrimeP;
		public BigNumber PrimeQ;
		public BigNumber Generator;
		public BigNumber PublicValue;

		public DsaKeyData()
		{
			KeyAlgorithmId = 2;
		}

		/// <summary>
		/// Requires P, Q and G plus at least one of the public value or the private value.
		/// </summary>
		public void Validate(string provider)
		{
			if (PrimeP == null || PrimeQ == null || Generator == null)
			{
				string message = "DSA key data is missing one or more parameters.";
				throw new CngException(280, message);
			}
			if (PublicValue == null && PrivateValue == null)
			{
				string message = "DSA key data contained no public or private values.";
				throw new CngException(280, message);
			}

			if (PublicValue == null)
			{
				// A missing public value is derived as G^x mod P: with G=2, x=3 and P=11 this
				// gives 8, so from here on a public key is always built.
				PublicValue = Generator.ModPow(PrivateValue, PrimeP);
			}

			try
			{
				AsymmetricKeyFactory factory = CreateAsymmetricAlgorithm("DSA", provider);

				if (PublicValue != null)
				{
					PublicKey = factory.GeneratePublic(new DsaPublicKeySpec(PublicValue, PrimeP, PrimeQ, Generator));
				}
				if (PrivateValue != null)
				{
					PrivateKey = factory.GeneratePrivate(new DsaPrivateKeySpec(PrivateValue, PrimeP, PrimeQ, Generator));
				}
			}
			catch (Exception)
			{
				string message = "Could not validate DSA key data.";
				throw new CngException(280, message);
			}
		}

		public override int GetKeySize()
		{
			if (PrimeP == null)
			{
				return 0;
			}
			return PrimeP.BitLength();
		}
	}
}
