namespace Sftp
{
    using Certificates;

    /// <summary>
    /// The curve-point operations EccAlgorithm calls, under its names, handed to BinaryPolyMath.
    /// The int argument selects the reduction kernel of the field.
    /// </summary>
    internal static class PointMath
    {
        public static void MultiplyPrime(FieldNumber x, FieldNumber y, FieldNumber prime, FieldNumber a, FieldNumber scalar, int kind, ref FieldNumber resultX, ref FieldNumber resultY)
        {
            BinaryPolyMath.ScalarMultiplyLadder(x, y, prime, a, scalar, kind, ref resultX, ref resultY);
        }

        public static void MultiplyBinary(FieldNumber x, FieldNumber y, FieldNumber a, FieldNumber b, FieldNumber polynomial, FieldNumber scalar, int kind, ref FieldNumber resultX, ref FieldNumber resultY)
        {
            BinaryPolyMath.LadderScalarMultiply(x, y, a, b, polynomial, scalar, kind, ref resultX, ref resultY);
        }

        public static void AddPrime(FieldNumber x1, FieldNumber y1, FieldNumber x2, FieldNumber y2, FieldNumber prime, FieldNumber a, int kind, ref FieldNumber resultX, ref FieldNumber resultY)
        {
            BinaryPolyMath.PointAddProjective(x1, y1, x2, y2, prime, a, kind, ref resultX, ref resultY);
        }

        public static void AddBinary(FieldNumber x1, FieldNumber y1, FieldNumber x2, FieldNumber y2, FieldNumber a, FieldNumber polynomial, int kind, ref FieldNumber resultX, ref FieldNumber resultY)
        {
            BinaryPolyMath.ProjectiveAddGeneric(x1, y1, x2, y2, a, polynomial, kind, ref resultX, ref resultY);
        }

        public static byte[] ToBytes(FieldNumber value, int length)
        {
            return BinaryPolyMath.ToFixedSizeBytes(value, length);
        }
    }
}
