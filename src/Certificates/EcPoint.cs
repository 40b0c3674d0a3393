/*
 * Represents a curve point by its affine x and y, with one shared Infinity instance whose
 * coordinates are both null. Every other point must have non-null coordinates, and equality
 * compares the coordinates by value.
 */
namespace Certificates
{
    internal class EcPoint
    {
        private BigNumber affineX;
        private BigNumber affineY;

        /// <summary>
        /// Built through the private constructor, which is the only way to get null coordinates.
        /// Callers test for infinity by comparing against this instance.
        /// </summary>
        public static readonly EcPoint Infinity = new EcPoint();

        private EcPoint()
        {
            affineX = affineY = null;
        }

        public EcPoint(BigNumber x, BigNumber y)
        {
            if (x == null || y == null)
            {
                throw new System.NullReferenceException("Affine coordinate x or y is null");
            }

            affineX = x;
            affineY = y;
        }

        public BigNumber GetAffineX()
        {
            return affineX;
        }

        public BigNumber GetAffineY()
        {
            return affineY;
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

            // This line is reached only when obj is a different object, so Infinity equals nothing
            // but itself.
            if (this == Infinity)
            {
                return false;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return affineX.Equals(((EcPoint)obj).affineX) && affineY.Equals(((EcPoint)obj).affineY);
        }

        public override int GetHashCode()
        {
            if (Equals(Infinity))
            {
                return 0;
            }

            return affineX.GetHashCode() << 5 + affineY.GetHashCode();
        }
    }
}
