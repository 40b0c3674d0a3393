/*
 * Turns RSA key specs into key objects that compare by value. GeneratePublicCore accepts only an
 * RsaPublicKeySpec. GeneratePrivateCore accepts an RsaPrivateKeySpec and switches to the CRT-aware
 * key when the spec is an RsaCrtKeySpec. The public key encodes as a SubjectPublicKeyInfo with the
 * rsaEncryption identifier, and the CRT key as a PKCS #1 RSAPrivateKey nested inside a PKCS #8
 * PrivateKeyInfo.
 */
namespace Certificates
{
    internal class RsaKeyFactory : AsymmetricKeyFactory
    {
        /// <summary>
        /// Passes a null algorithm name to the base; the overload below forwards the caller's name.
        /// </summary>
        internal RsaKeyFactory()
            : base(null)
        {
        }

        internal RsaKeyFactory(string algorithm)
            : base(algorithm)
        {
        }

        /// <summary>
        /// A spec of any other type, or null, fails the is test and throws a plain
        /// System.Exception.
        /// </summary>
        public override IPublicKey GeneratePublicCore(EdDsaKeyBase spec)
        {
            if (!(spec is RsaPublicKeySpec))
            {
                throw new System.Exception("KeySpec must be an RSA public key spec.");
            }

            return new RsaPublicKey((RsaPublicKeySpec)spec);
        }

        public override IPrivateKey GeneratePrivateCore(EdDsaKeyBase spec)
        {
            if (!(spec is RsaPrivateKeySpec))
            {
                throw new System.Exception("KeySpec must be an RSA public key spec.");
            }

            // Only specs that already passed the RsaPrivateKeySpec test above reach this branch. A
            // CRT spec is handled here, while a plain private spec falls through to RsaPrivateKey.
            if (spec is RsaCrtKeySpec)
            {
                return new RsaPrivateCrtKey((RsaCrtKeySpec)spec);
            }

            return new RsaPrivateKey((RsaPrivateKeySpec)spec);
        }

        /// <summary>
        /// Public RSA key holding the modulus and the public exponent. GetSourceToken is the
        /// accessor that returns the modulus, and Equals reads the modulus of other keys through
        /// that name.
        /// </summary>
        private class RsaPublicKey : global::RsaPublicKey, IPublicKey, IEncodableKey, ITokenSource
        {
            private BigNumber modulus;
            private BigNumber publicExponent;

            internal RsaPublicKey(RsaPublicKeySpec spec)
            {
                modulus = spec.GetModulus();
                publicExponent = spec.GetPublicExponent();
            }

            public BigNumber GetPublicExponent()
            {
                return publicExponent;
            }

            public BigNumber GetSourceToken()
            {
                return modulus;
            }

            /// <summary>
            /// Unlike the DSA encoding, the algorithm identifier carries an explicit NULL as its
            /// parameters. The key itself is an inner SEQUENCE of modulus then exponent, placed
            /// inside the bit string.
            /// </summary>
            public byte[] GetEncoded()
            {
                AsnBuffer algorithmId = new AsnBuffer();
                algorithmId.WriteObjectId("1.2.840.113549.1.1.1"); // rsaEncryption
                algorithmId.WriteNull(); // null parameter

                byte[] encodedAlgorithmIdentifier = algorithmId.GetEncodedBytes();

                AsnBuffer publicKey = new AsnBuffer();
                // The modulus is written before the exponent to follow the RSAPublicKey layout.
                publicKey.WriteTaggedBytes(modulus.ToByteArray(), 2); // INTEGER modulus
                publicKey.WriteTaggedBytes(publicExponent.ToByteArray(), 2); // INTEGER publicExponent
                publicKey.BeginSequence();

                byte[] encodedPublicKey = publicKey.GetEncodedBytes();

                byte[] subjectPublicKey = new byte[encodedPublicKey.Length + 1]; // leading byte: number of unused bits (0)
                System.Array.Copy(encodedPublicKey, 0, subjectPublicKey, 1, encodedPublicKey.Length);
                subjectPublicKey[0] = 0;

                AsnBuffer subjectPublicKeyInfo = new AsnBuffer();
                // Tag 48 is SEQUENCE and tag 3 is BIT STRING. The algorithm identifier must come
                // before the key bits in a SubjectPublicKeyInfo.
                subjectPublicKeyInfo.WriteTaggedBytes(encodedAlgorithmIdentifier, 48); // ASN1Sequence
                subjectPublicKeyInfo.WriteTaggedBytes(subjectPublicKey, 3); // ASN1BitString
                subjectPublicKeyInfo.BeginSequence();

                return subjectPublicKeyInfo.GetEncodedBytes();
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Any global::RsaPublicKey with the same modulus and public exponent is equal,
            /// whatever its concrete class. Null or other types return false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is global::RsaPublicKey))
                {
                    return false;
                }

                global::RsaPublicKey other = (global::RsaPublicKey)obj;
                return other.GetSourceToken().Equals(modulus) && other.GetPublicExponent().Equals(publicExponent);
            }
        }

        /// <summary>
        /// Non-CRT private key that holds only the modulus and the private exponent. GetSourceToken
        /// returns the modulus and GetSessionHandle returns the private exponent.
        /// </summary>
        private class RsaPrivateKey : ISessionContext, IPrivateKey, IEncodableKey, ITokenSource
        {
            private BigNumber modulus;
            private BigNumber privateExponent;

            internal RsaPrivateKey(RsaPrivateKeySpec spec)
            {
                modulus = spec.GetModulus();
                privateExponent = spec.GetPrivateExponent();
            }

            public BigNumber GetSessionHandle()
            {
                return privateExponent;
            }

            public BigNumber GetSourceToken()
            {
                return modulus;
            }

            public byte[] GetEncoded()
            {
                return null;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Matches any ISessionContext with the same modulus and private exponent, whatever its
            /// concrete class.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ISessionContext))
                {
                    return false;
                }

                ISessionContext other = (ISessionContext)obj;
                return other.GetSourceToken().Equals(modulus) && other.GetSessionHandle().Equals(privateExponent);
            }
        }

        /// <summary>
        /// CRT private key that copies eight values from the spec. Its accessors map them as
        /// follows: GetSourceToken gives the modulus, GetSourceHandle the public exponent,
        /// GetSessionHandle the private exponent, GetTargetHandle prime1, GetRoutingHandle prime2,
        /// GetAuthHandle exponent1, GetTokenHandle exponent2 and GetFallbackHandle the coefficient.
        /// </summary>
        private class RsaPrivateCrtKey : IExtendedContext, ISessionContext, IPrivateKey, IEncodableKey, ITokenSource
        {
            private BigNumber modulus;
            private BigNumber privateExponent;
            private BigNumber publicExponent;
            private BigNumber prime1;
            private BigNumber prime2;
            private BigNumber exponent1;
            private BigNumber exponent2;
            private BigNumber coefficient;

            internal RsaPrivateCrtKey(RsaCrtKeySpec spec)
            {
                modulus = spec.GetModulus();
                privateExponent = spec.GetPrivateExponent();
                publicExponent = spec.GetPublicExponent();
                prime1 = spec.GetPrimeP();
                prime2 = spec.GetPrimeQ();
                // exponent1 and exponent2 come from the spec's per-prime exponents for P and Q,
                // and coefficient comes from its CRT coefficient. GetEncoded writes them in the
                // order prime1, prime2, exponent1, exponent2, coefficient.
                exponent1 = spec.GetPrimeExponentP();
                exponent2 = spec.GetPrimeExponentQ();
                coefficient = spec.GetCrtCoefficient();
            }

            public BigNumber GetSourceHandle()
            {
                return publicExponent;
            }

            public BigNumber GetTargetHandle()
            {
                return prime1;
            }

            public BigNumber GetRoutingHandle()
            {
                return prime2;
            }

            public BigNumber GetAuthHandle()
            {
                return exponent1;
            }

            public BigNumber GetTokenHandle()
            {
                return exponent2;
            }

            public BigNumber GetFallbackHandle()
            {
                return coefficient;
            }

            public BigNumber GetSessionHandle()
            {
                return privateExponent;
            }

            public BigNumber GetSourceToken()
            {
                return modulus;
            }

            public byte[] GetEncoded()
            {
                AsnBuffer algorithmId = new AsnBuffer();
                algorithmId.WriteObjectId("1.2.840.113549.1.1.1"); // rsaEncryption
                algorithmId.WriteNull(); // null parameter

                byte[] encodedAlgorithmIdentifier = algorithmId.GetEncodedBytes();

                // Fields are written in the fixed RSAPrivateKey order, starting with version 0.
                // Moving any of them would make readers take the values under the wrong names.
                AsnBuffer rsaKey = new AsnBuffer();
                rsaKey.WriteInteger(0); // version
                rsaKey.WriteTaggedBytes(modulus.ToByteArray(), 2); // modulus
                rsaKey.WriteTaggedBytes(publicExponent.ToByteArray(), 2); // publicExponent
                rsaKey.WriteTaggedBytes(privateExponent.ToByteArray(), 2); // privateExponent
                rsaKey.WriteTaggedBytes(prime1.ToByteArray(), 2); // prime1
                rsaKey.WriteTaggedBytes(prime2.ToByteArray(), 2); // prime2
                rsaKey.WriteTaggedBytes(exponent1.ToByteArray(), 2); // exponent1
                rsaKey.WriteTaggedBytes(exponent2.ToByteArray(), 2); // exponent2
                rsaKey.WriteTaggedBytes(coefficient.ToByteArray(), 2); // coefficient
                rsaKey.BeginSequence();

                byte[] encodedRsaPrivateKey = rsaKey.GetEncodedBytes();

                AsnBuffer privateKeyInfo = new AsnBuffer();
                privateKeyInfo.WriteInteger(0); // version
                privateKeyInfo.WriteTaggedBytes(encodedAlgorithmIdentifier, 48); // ASN1Sequence
                // The whole RSAPrivateKey sequence goes into an OCTET STRING (tag 4), after
                // version 0 and the rsaEncryption identifier, which gives the PrivateKeyInfo form.
                privateKeyInfo.WriteTaggedBytes(encodedRsaPrivateKey, 4); // ASN1OctetString
                privateKeyInfo.BeginSequence();

                return privateKeyInfo.GetEncodedBytes();
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Requires an IExtendedContext and compares all eight values through the accessor
            /// mapping above. A mismatch in any one of them, for example a different coefficient,
            /// makes the keys unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IExtendedContext))
                {
                    return false;
                }

                IExtendedContext other = (IExtendedContext)obj;
                return other.GetSourceToken().Equals(modulus) && other.GetSourceHandle().Equals(publicExponent)
                                           && other.GetSessionHandle().Equals(privateExponent)
                                           && other.GetTargetHandle().Equals(prime1)
                                           && other.GetRoutingHandle().Equals(prime2)
                                           && other.GetAuthHandle().Equals(exponent1)
                                           && other.GetTokenHandle().Equals(exponent2)
                                           && other.GetFallbackHandle().Equals(coefficient);
            }
        }
    }
}
