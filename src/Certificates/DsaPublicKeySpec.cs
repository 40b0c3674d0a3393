/*
 * Carries a DSA public value y together with the domain values p, q and g, exactly as passed and
 * without null or range checks. DsaKeyFactory.GeneratePublicCore reads them through the getters to
 * build a public key.
 */
namespace Certificates
{
    internal class DsaPublicKeySpec : EdDsaKeyBase
    {
        private BigNumber publicValue;
        private BigNumber p;
        private BigNumber q;
        private BigNumber g;
        public DsaPublicKeySpec(BigNumber y, BigNumber primeP, BigNumber primeQ, BigNumber generator)
        {
            publicValue = y;
            p = primeP;
            q = primeQ;
            g = generator;
        }

        public BigNumber GetPublicValue()
        {
            return publicValue;
        }

        public BigNumber GetP()
        {
            return p;
        }

        public BigNumber GetQ()
        {
            return q;
        }

        public BigNumber GetG()
        {
            return g;
        }
    }
}
