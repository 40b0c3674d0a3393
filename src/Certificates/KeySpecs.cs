using System;

/// <summary>
/// RSA public key as the key factories hand it out: modulus and public exponent.
/// </summary>
internal interface RsaPublicKey : Certificates.ITokenSource
{
    Certificates.BigNumber GetPublicExponent();
}

/// <summary>
/// DSA public key: the public value y with its domain parameters.
/// </summary>
internal interface DsaPublicKey : Certificates.IDsaEncodable
{
    Certificates.BigNumber GetPublicValue();
}

namespace Certificates
{
    /// <summary>
    /// A key that has an encoded form (X.509 SubjectPublicKeyInfo or PKCS#8).
    /// </summary>
    internal interface IEncodableKey
    {
        byte[] GetEncoded();
    }

    internal interface IPrivateKey : IEncodableKey
    {
    }

    internal interface IPublicKey : IEncodableKey
    {
    }

    /// <summary>
    /// An elliptic-curve key; its curve is given by its domain parameters.
    /// </summary>
    internal interface IKeyHolder
    {
        EcDomainParameters GetCurveParameters();
    }

    /// <summary>
    /// A DSA key; the resolver returns p, q and g.
    /// </summary>
    internal interface IDsaEncodable
    {
        IHandleResolver GetParams();
    }

    /// <summary>
    /// Base of the key specifications the key factories turn into keys.
    /// </summary>
    internal abstract class EdDsaKeyBase
    {
    }

    internal class RsaPublicKeySpec : EdDsaKeyBase
    {
        private BigNumber modulus;
        private BigNumber publicExponent;

        public RsaPublicKeySpec(BigNumber modulus, BigNumber publicExponent)
        {
            this.modulus = modulus;
            this.publicExponent = publicExponent;
        }

        public BigNumber GetModulus()
        {
            return modulus;
        }

        public BigNumber GetPublicExponent()
        {
            return publicExponent;
        }
    }

    internal class RsaPrivateKeySpec : EdDsaKeyBase
    {
        private BigNumber modulus;
        private BigNumber privateExponent;

        public RsaPrivateKeySpec(BigNumber modulus, BigNumber privateExponent)
        {
            this.modulus = modulus;
            this.privateExponent = privateExponent;
        }

        public BigNumber GetModulus()
        {
            return modulus;
        }

        public BigNumber GetPrivateExponent()
        {
            return privateExponent;
        }
    }

    /// <summary>
    /// RSA private key with its CRT values: p, q, d mod (p-1), d mod (q-1) and q^-1 mod p.
    /// </summary>
    internal class RsaCrtKeySpec : RsaPrivateKeySpec
    {
        private BigNumber publicExponent;
        private BigNumber prime1;
        private BigNumber prime2;
        private BigNumber exponent1;
        private BigNumber exponent2;
        private BigNumber coefficient;

        public RsaCrtKeySpec(BigNumber modulus, BigNumber publicExponent, BigNumber privateExponent, BigNumber prime1,
            BigNumber prime2, BigNumber exponent1, BigNumber exponent2, BigNumber coefficient)
            : base(modulus, privateExponent)
        {
            this.publicExponent = publicExponent;
            this.prime1 = prime1;
            this.prime2 = prime2;
            this.exponent1 = exponent1;
            this.exponent2 = exponent2;
            this.coefficient = coefficient;
        }

        public BigNumber GetPublicExponent() { return publicExponent; }
        public BigNumber GetPrimeP() { return prime1; }
        public BigNumber GetPrimeQ() { return prime2; }
        public BigNumber GetPrimeExponentP() { return exponent1; }
        public BigNumber GetPrimeExponentQ() { return exponent2; }
        public BigNumber GetCrtCoefficient() { return coefficient; }
    }

    /// <summary>
    /// Turns key specifications into key objects for one algorithm ("RSA" or "DSA"). The provider
    /// name is accepted and not used: the built-in factories serve every provider.
    /// </summary>
    internal abstract class AsymmetricKeyFactory
    {
        private string algorithm;

        protected AsymmetricKeyFactory(string algorithm)
        {
            this.algorithm = algorithm;
        }

        public string GetAlgorithm()
        {
            return algorithm;
        }

        public abstract IPublicKey GeneratePublicCore(EdDsaKeyBase spec);

        public abstract IPrivateKey GeneratePrivateCore(EdDsaKeyBase spec);

        public IPublicKey GeneratePublic(EdDsaKeyBase spec)
        {
            return GeneratePublicCore(spec);
        }

        public IPrivateKey GeneratePrivate(EdDsaKeyBase spec)
        {
            return GeneratePrivateCore(spec);
        }

        public static AsymmetricKeyFactory GetInstance(string algorithm)
        {
            if (string.Equals(algorithm, "RSA", StringComparison.OrdinalIgnoreCase))
            {
                return new RsaKeyFactory(algorithm);
            }
            if (string.Equals(algorithm, "DSA", StringComparison.OrdinalIgnoreCase))
            {
                return new DsaKeyFactory(algorithm);
            }
            throw new System.Security.Cryptography.CryptographicException("Key factory not available: " + algorithm);
        }

        public static AsymmetricKeyFactory GetInstance(string algorithm, string provider)
        {
            return GetInstance(algorithm);
        }
    }
}
