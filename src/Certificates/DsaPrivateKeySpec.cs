/*
 * Carries a DSA private value x together with the domain values p, q and g. They are stored
 * exactly as passed, with no null or range checks, and DsaKeyFactory.GeneratePrivateCore reads
 * them through the four getters.
 */
namespace Certificates
{
    internal class DsaPrivateKeySpec : EdDsaKeyBase
    {
        private BigNumber privateValue;
        private BigNumber p;
        private BigNumber q;
        private BigNumber g;
        public DsaPrivateKeySpec(BigNumber x, BigNumber primeP, BigNumber primeQ, BigNumber generator)
        {
            privateValue = x;
            p = primeP;
            q = primeQ;
            g = generator;
        }

        public BigNumber GetPrivateValue()
        {
            return privateValue;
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
