/*
 * Bundles a curve, a generator point, the order n and the cofactor h. The constructor validates
 * them once, and afterwards they are only read back through getters.
 */
namespace Certificates
{
    internal class EcDomainParameters // ECParameterSpec
    {
        private EcCurve curve;
        private EcPoint generator;
        private BigNumber order;
        private int cofactor;

        public EcDomainParameters(EcCurve curveValue, EcPoint g, BigNumber n, int h)
        {
            if (curveValue == null)
            {
                throw new System.NullReferenceException("Curve is null");
            }

            if (g == null)
            {
                throw new System.NullReferenceException("G is null");
            }

            if (n == null)
            {
                throw new System.NullReferenceException("N is null");
            }

            // n must be strictly positive. Zero or a negative n throws ArgumentException, while a
            // null n fails earlier with NullReferenceException.
            if (n.SignValue() != 1)
            {
                throw new System.ArgumentException("N is not positive");
            }

            // The smallest accepted cofactor is h = 1; zero or a negative h throws.
            if (h <= 0)
            {
                throw new System.ArgumentException("H is not positive");
            }

            curve = curveValue;
            generator = g;
            order = n;
            cofactor = h;
        }

        public EcCurve GetCurve()
        {
            return curve;
        }

        public EcPoint GetGenerator()
        {
            return generator;
        }

        public BigNumber GetOrder()
        {
            return order;
        }

        public int GetCofactor()
        {
            return cofactor;
        }
    }
}
