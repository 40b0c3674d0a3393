/*
 * Holds RSA numbers and, in Validate, turns them into public and private key objects through the
 * asymmetric key factory; GetKeySize gives the modulus bit length, such as 2048 for a 2048-bit
 * modulus, or 0 without a modulus.
 */
#nullable disable
#pragma warning disable CS1591

using System;

namespace Certificates
{
	internal class RsaKeyData : AsymmetricKeyData
	{
		public BigNumber Modulus;
		public BigNumber PublicExponent;
		public BigNumber PrivateExponent;
		public BigNumber Prime1;
		public BigNumber Prime2;
		public BigNumber Exponent1;
		public BigNumber Exponent2;
		public BigNumber Coefficient;

		public RsaKeyData()
		{
			KeyAlgorithmId = 1;
		}

		/// <summary>
		/// Needs the modulus and at least one exponent. A private key uses the CRT form only when
		/// the public exponent and both primes are present; otherwise it is built from the modulus
		/// and private exponent alone.
		/// </summary>
		public void Validate(string provider)
		{
			if (Modulus == null)
			{
				string message = "RSA key data contained no modulus.";
				throw new CngException(280, message);
			}
			if (PublicExponent == null && PrivateExponent == null)
			{
				string message = "RSA key data contained no public or private values.";
				throw new CngException(280, message);
			}

			try
			{
				AsymmetricKeyFactory factory = CreateAsymmetricAlgorithm("RSA", provider);

				if (PublicExponent != null)
				{
					PublicKey = factory.GeneratePublic(new RsaPublicKeySpec(Modulus, PublicExponent));
				}
				if (PrivateExponent != null)
				{
					if (PublicExponent != null && Prime1 != null && Prime2 != null)
					{
						// Missing CRT values are derived and written back to the fields: with
						// p=11, q=3 and d=7, Exponent1 = 7 mod 10 = 7, Exponent2 = 7 mod 2 = 1,
						// and Coefficient = q^-1 mod p = 4, since 3*4 = 12 ≡ 1 mod 11.
						if (Exponent1 == null)
						{
							Exponent1 = PrivateExponent.Mod(Prime1.Subtract(BigNumber.One));
						}
						if (Exponent2 == null)
						{
							Exponent2 = PrivateExponent.Mod(Prime2.Subtract(BigNumber.One));
						}
						if (Coefficient == null)
						{
							Coefficient = Prime2.ModInverse(Prime1);
						}
						PrivateKey = factory.GeneratePrivate(new RsaCrtKeySpec(Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient));
					}
					else
					{
						PrivateKey = factory.GeneratePrivate(new RsaPrivateKeySpec(Modulus, PrivateExponent));
					}
				}
			}
			catch (Exception)
			{
				// Any failure becomes CngException 280 with the original exception dropped; a
				// public key built before the failure stays set.
				string message = "Could not validate RSA key data.";
				throw new CngException(280, message);
			}
		}

		public override int GetKeySize()
		{
			if (Modulus == null)
			{
				return 0;
			}
			return Modulus.BitLength();
		}
	}
}
