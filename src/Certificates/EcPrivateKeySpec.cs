/*
 * Pairs an EC private scalar s with its domain parameters. Both must be non-null, and null throws
 * NullReferenceException. The curve, generator, order and cofactor inside the parameters were
 * already validated by EcDomainParameters.
 */
namespace Certificates
{
    internal class EcPrivateKeySpec : EdDsaKeyBase
    {
        private BigNumber privateScalar;
        private EcDomainParameters domainParameters;
        public EcPrivateKeySpec(BigNumber s, EcDomainParameters parameters)
        {
            if (s == null)
            {
                throw new System.NullReferenceException("S is null");
            }

            if (parameters == null)
            {
                throw new System.NullReferenceException("Params is null");
            }

            privateScalar = s;
            domainParameters = parameters;
        }

        public BigNumber GetPrivateScalar()
        {
            return privateScalar;
        }

        public EcDomainParameters GetDomainParameters()
        {
            return domainParameters;
        }
    }
}
