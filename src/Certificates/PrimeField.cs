/*
 * Represents a prime field by its modulus p, which must be non-null and positive. Equality and
 * hashing both depend only on p's value, so two instances with the same p behave as the same key
 * in hash-based collections.
 */
namespace Certificates
{
    internal class PrimeField : IFiniteField
    {
        private BigNumber prime;
        public PrimeField(BigNumber p)
        {
            if (p == null)
            {
                throw new System.NullReferenceException("P is null");
            }

            if (p.SignValue() != 1)
            {
                throw new System.ArgumentException("P is not positive");
            }

            prime = p;
        }

        /// <summary>
        /// Returns the bit length of p; for example, p = 23 (binary 10111) gives 5.
        /// </summary>
        public int GetBitLength()
        {
            return prime.BitLength();
        }

        public BigNumber GetPrime()
        {
            return prime;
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

            return prime.Equals(((PrimeField)obj).prime);
        }

        public override int GetHashCode()
        {
            return prime.GetHashCode();
        }
    }
}
