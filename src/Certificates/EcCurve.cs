/*
 * Describes an elliptic curve by its field, two coefficients and an optional seed. The constructor
 * rejects a null field or null coefficients. For a PrimeField it also requires each coefficient to
 * lie between 0 and p − 1, while curves over other field types get no range check. Equality and
 * hashing use all four parts, and the seed is compared byte by byte.
 */
namespace Certificates
{
    internal class EcCurve
    {
        private IFiniteField field;
        private BigNumber coefficientA;
        private BigNumber coefficientB;
        /// <summary>
        /// May be null. A null seed is stored as null, and GetSeed then returns null.
        /// </summary>
        private byte[] seed;

        public EcCurve(IFiniteField finiteField, BigNumber a, BigNumber b, byte[] seedValue)
        {
            if (finiteField == null)
            {
                throw new System.NullReferenceException("field is null");
            }

            if (a == null)
            {
                throw new System.NullReferenceException("first coefficient is null");
            }

            if (b == null)
            {
                throw new System.NullReferenceException("second coefficient is null");
            }

            CheckCoefficient(finiteField, a, "first coefficient");
            CheckCoefficient(finiteField, b, "second coefficient");
            field = finiteField;
            coefficientA = a;
            coefficientB = b;
            if (seedValue != null)
            {
                // The seed is passed through ByteArrayHelper.Clone here and again in GetSeed,
                // instead of being stored or handed out directly.
                seed = ByteArrayHelper.Clone(seedValue);
            }
        }

        public IFiniteField GetField()
        {
            return field;
        }

        public BigNumber GetA()
        {
            return coefficientA;
        }

        public BigNumber GetB()
        {
            return coefficientB;
        }

        /**
		 * Returns the seed for the curve.
		 */
        public byte[] GetSeed()
        {
            if (seed != null)
            {
                return ByteArrayHelper.Clone(seed);
            }

            return null;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (this == obj)
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            EcCurve other = (EcCurve)obj;
            // Two seeds match when both are null, or when both are non-null with equal bytes. A
            // null seed never equals a non-null one, even an empty array.
            return field.Equals(other.field) && coefficientA.Equals(other.coefficientA) && coefficientB.Equals(other.coefficientB)
                && (seed == null ? other.seed == null : other.seed != null && System.Linq.Enumerable.SequenceEqual(seed, other.seed));
        }

        public override int GetHashCode()
        {
            // Only the seed's length enters the hash, not its bytes. Curves that differ only in
            // seed contents can therefore share a hash, while equal curves still hash alike.
            return (field.GetHashCode() << 6) + (coefficientA.GetHashCode() << 4)
                + (coefficientB.GetHashCode() << 2) + ((seed == null) ? 0 : seed.Length);
        }

        /// <summary>
        /// Example with p = 23: a coefficient of 22 passes. 23 makes CompareTo return 0 and throws
        /// "too large". −1 passes that first test but then throws "is negative".
        /// </summary>
        private static void CheckCoefficient(IFiniteField finiteField, BigNumber coefficient, string name)
        {
            if (finiteField is PrimeField)
            {
                if (((PrimeField)finiteField).GetPrime().CompareTo(coefficient) != 1)
                {
                    throw new System.ArgumentException(name + " is too large");
                }

                if (coefficient.SignValue() < 0)
                {
                    throw new System.ArgumentException(name + " is negative");
                }
            }
        }
    }
}
