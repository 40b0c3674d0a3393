/*
 * Turns DSA key specs into key objects that compare by value and encode to DER. GeneratePublicCore
 * and GeneratePrivateCore check the spec's runtime type, then copy its key value and its p, q and
 * g into a nested key class. Both key classes keep the domain values in a DsaDomainParams holder
 * and read them back when encoding and comparing. Public keys encode as a SubjectPublicKeyInfo and
 * private keys as a PKCS #8 PrivateKeyInfo, each with the DSA algorithm identifier and a
 * parameters sequence of p, q and g in that order.
 */
namespace Certificates
{
    internal class DsaKeyFactory : AsymmetricKeyFactory
    {
        /// <summary>
        /// With no argument the base constructor gets a null algorithm name; the overload below
        /// forwards the caller's name unchanged.
        /// </summary>
        internal DsaKeyFactory() : base(null) { }

        internal DsaKeyFactory(string algorithm) : base(algorithm) { }

        /// <summary>
        /// Any spec that is not a DsaPublicKeySpec throws a plain System.Exception instead of
        /// producing a key, and so does null, because the is test is false for null.
        /// </summary>
        public override IPublicKey GeneratePublicCore(EdDsaKeyBase spec)
        {
            if (!(spec is DsaPublicKeySpec))
            {
                throw new System.Exception("KeySpec must be a DSA public key spec.");
            }

            return new DsaPublicKey((DsaPublicKeySpec)spec);
        }

        /// <summary>
        /// Uses the same type guard as the public path, here for DsaPrivateKeySpec; a null spec
        /// also fails the is test and throws.
        /// </summary>
        public override IPrivateKey GeneratePrivateCore(EdDsaKeyBase spec)
        {
            if (!(spec is DsaPrivateKeySpec))
            {
                throw new System.Exception("KeySpec must be a DSA public key spec.");
            }

            return new DsaPrivateKey((DsaPrivateKeySpec)spec);
        }

        /// <summary>
        /// Holds the three DSA domain values and returns them through a fixed mapping:
        /// ResolveConnection gives p, ResolveSession gives q and ResolveChannel gives g. Both
        /// encoders and both Equals methods depend on this mapping, so changing it reorders the
        /// encoded parameters and changes what counts as equal.
        /// </summary>
        private class DsaDomainParams : IHandleResolver
        {
            private BigNumber p;
            private BigNumber q;
            private BigNumber g;
            internal DsaDomainParams(BigNumber primeP, BigNumber primeQ, BigNumber generator)
            {
                p = primeP;
                q = primeQ;
                g = generator;
            }

            public BigNumber ResolveConnection()
            {
                return p;
            }

            public BigNumber ResolveSession()
            {
                return q;
            }

            public BigNumber ResolveChannel()
            {
                return g;
            }
        }

        /// <summary>
        /// Public DSA key built from a spec. It keeps Y as given and wraps p, q and g in a
        /// DsaDomainParams.
        /// </summary>
        private class DsaPublicKey : global::DsaPublicKey, IDsaEncodable, IPublicKey, IEncodableKey
        {
            private BigNumber publicValue;
            private IHandleResolver parameters;
            internal DsaPublicKey(DsaPublicKeySpec spec)
            {
                publicValue = spec.GetPublicValue();
                parameters = new DsaDomainParams(spec.GetP(), spec.GetQ(), spec.GetG());
            }

            public BigNumber GetPublicValue()
            {
                return publicValue;
            }

            public IHandleResolver GetParams()
            {
                return parameters;
            }

            /// <summary>
            /// Builds the DER from the inside out. Each inner structure is encoded in its own
            /// AsnBuffer, taken out as bytes, and then written with a tag into the next buffer. Tag
            /// 2 is INTEGER, 3 is BIT STRING and 48 is SEQUENCE.
            /// </summary>
            public byte[] GetEncoded()
            {
                AsnBuffer domainParams = new AsnBuffer();
                domainParams.WriteTaggedBytes(parameters.ResolveConnection().ToByteArray(), 2); // p
                domainParams.WriteTaggedBytes(parameters.ResolveSession().ToByteArray(), 2); // q
                domainParams.WriteTaggedBytes(parameters.ResolveChannel().ToByteArray(), 2); // g
                byte[] encodedParams = domainParams.GetEncodedBytes();

                AsnBuffer algorithmId = new AsnBuffer();
                algorithmId.WriteObjectId("1.2.840.10040.4.1"); // DSA
                // The p, q, g integers are wrapped as a SEQUENCE after the OID and form the
                // AlgorithmIdentifier's parameters.
                algorithmId.WriteTaggedBytes(encodedParams, 48);
                byte[] encodedAlgorithmIdentifier = algorithmId.GetEncodedBytes();

                AsnBuffer keyBuffer = new AsnBuffer();
                // The public value is a single INTEGER. It goes into the bit string without being
                // wrapped in a sequence.
                keyBuffer.WriteTaggedBytes(publicValue.ToByteArray(), 2); // Y
                byte[] encodedPublicKey = keyBuffer.GetEncodedBytes();

                byte[] subjectPublicKey = new byte[encodedPublicKey.Length + 1]; // leading byte: number of unused bits (0)
                System.Array.Copy(encodedPublicKey, 0, subjectPublicKey, 1, encodedPublicKey.Length);
                subjectPublicKey[0] = 0;

                AsnBuffer subjectPublicKeyInfo = new AsnBuffer();
                // The algorithm identifier must come before the key bit string, as the
                // SubjectPublicKeyInfo layout requires.
                subjectPublicKeyInfo.WriteTaggedBytes(encodedAlgorithmIdentifier, 48);
                subjectPublicKeyInfo.WriteTaggedBytes(subjectPublicKey, 3); // ASN1BitString
                subjectPublicKeyInfo.BeginSequence();

                return subjectPublicKeyInfo.GetEncodedBytes();
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Compares by value against any global::DsaPublicKey, not only this class. The other
            /// key's p, q and g, read through its GetParams resolvers, and its public value must
            /// all match. Null or any other type returns false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is global::DsaPublicKey))
                {
                    return false;
                }

                global::DsaPublicKey other = (global::DsaPublicKey)obj;
                IHandleResolver otherParams = other.GetParams();
                return otherParams.ResolveConnection().Equals(parameters.ResolveConnection())
                    && otherParams.ResolveSession().Equals(parameters.ResolveSession())
                    && otherParams.ResolveChannel().Equals(parameters.ResolveChannel())
                    && other.GetPublicValue().Equals(publicValue);
            }
        }

        /// <summary>
        /// Private DSA key that keeps X and builds its own DsaDomainParams from the spec's p, q and
        /// g, the same way the public key does.
        /// </summary>
        private class DsaPrivateKey : IStreamContext, IDsaEncodable, IPrivateKey, IEncodableKey
        {
            private BigNumber privateValue;
            private IHandleResolver parameters;
            internal DsaPrivateKey(DsaPrivateKeySpec spec)
            {
                privateValue = spec.GetPrivateValue();
                parameters = new DsaDomainParams(spec.GetP(), spec.GetQ(), spec.GetG());
            }

            public BigNumber GetStreamContext()
            {
                return privateValue;
            }

            public IHandleResolver GetParams()
            {
                return parameters;
            }

            /// <summary>
            /// Encodes the domain parameters and algorithm identifier exactly as the public key
            /// does. The difference is that X is wrapped as an INTEGER inside an OCTET STRING (tag
            /// 4) rather than a bit string.
            /// </summary>
            public byte[] GetEncoded()
            {
                AsnBuffer domainParams = new AsnBuffer();
                domainParams.WriteTaggedBytes(parameters.ResolveConnection().ToByteArray(), 2); // p
                domainParams.WriteTaggedBytes(parameters.ResolveSession().ToByteArray(), 2); // q
                domainParams.WriteTaggedBytes(parameters.ResolveChannel().ToByteArray(), 2); // g
                byte[] encodedParams = domainParams.GetEncodedBytes();

                AsnBuffer algorithmId = new AsnBuffer();
                algorithmId.WriteObjectId("1.2.840.10040.4.1"); // DSA
                algorithmId.WriteTaggedBytes(encodedParams, 48); // ASN1Sequence
                byte[] encodedAlgorithmIdentifier = algorithmId.GetEncodedBytes();

                AsnBuffer keyBuffer = new AsnBuffer();
                keyBuffer.WriteTaggedBytes(privateValue.ToByteArray(), 2); // X
                byte[] encodedPrivateKey = keyBuffer.GetEncodedBytes();

                AsnBuffer privateKeyInfo = new AsnBuffer();
                // PrivateKeyInfo fields go in this order: version, algorithm identifier, then the
                // key octets. Any other order would not match that layout.
                privateKeyInfo.WriteInteger(0); // version
                privateKeyInfo.WriteTaggedBytes(encodedAlgorithmIdentifier, 48); // ASN1Sequence
                privateKeyInfo.WriteTaggedBytes(encodedPrivateKey, 4); // ASN1OctetString
                privateKeyInfo.BeginSequence();

                return privateKeyInfo.GetEncodedBytes();
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Matches any IStreamContext whose GetParams values and GetStreamContext value equal
            /// this key's p, q, g and X. Null or other types return false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IStreamContext))
                {
                    return false;
                }

                IStreamContext other = (IStreamContext)obj;
                IHandleResolver otherParams = other.GetParams();
                return otherParams.ResolveConnection().Equals(parameters.ResolveConnection())
                    && otherParams.ResolveSession().Equals(parameters.ResolveSession())
                    && otherParams.ResolveChannel().Equals(parameters.ResolveChannel())
                    && other.GetStreamContext().Equals(privateValue);
            }
        }
    }
}
