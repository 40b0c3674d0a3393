namespace Sftp
{
    using System;
    using Number = System.Numerics.BigInteger;

    /// <summary>
    /// Field, point and scalar arithmetic of Curve25519/Ed25519 (RFC 7748, RFC 8032) and of
    /// Curve448/Ed448 with its decaf encoding (RFC 7748, RFC 8032, RFC 9496), on the limb
    /// containers EccAlgorithm and the table generators hand in. The arithmetic is done on
    /// System.Numerics.BigInteger; the containers hold reduced field elements:
    /// IntVector10 in radix 2^25.5 (limbs of 26 and 25 bits), UIntVector16 in radix 2^28.
    /// Points are in extended coordinates (X:Y:Z:T) with x = X/Z, y = Y/Z and T = XY/Z: the fields X, Y, Z, T
    /// of ExtendedPoint, ElementBlock5 and ElementBlockSet5. ProjectiveTriple holds
    /// (X:Y:Z). A CompositeElement holds (X, Y, T) in its Triple and Z in Single; the finished
    /// tables hold them divided by Z. DualVector16 holds an affine (x, y). Scalars of the 448
    /// part are 14 little-endian 32-bit words.
    /// </summary>
    internal static class EdwardsMath
    {
        private static readonly Number P25519 = (Number.One << 255) - 19;
        private static readonly Number D25519 = Mod(-121665 * Inverse(121666, P25519), P25519);
        private static readonly Number SqrtM1 = Number.ModPow(2, (P25519 - 1) / 4, P25519);
        private static readonly Number L25519 = (Number.One << 252) + Number.Parse("27742317777372353535851937790883648493");
        private static readonly Number[] Base25519 = DecodeAffine25519(Number.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960"), false);

        private static readonly Number P448 = (Number.One << 448) - (Number.One << 224) - 1;
        private static readonly Number D448 = P448 - 39081;
        private static readonly Number Q448 = (Number.One << 446) - Number.Parse("13818066809895115352007386748515426880336692474882178609894547503885");
        private static readonly Number Base448X = Number.Parse("224580040295924300187604334099896036246789641632564134246125461686950415467406032909029192869357953282578032075146446173674602635247710");
        private static readonly Number Base448Y = Number.Parse("298819210078481492676017930443930673437544040154080242095928241372331506189835876003536878655418784733982303233503462500531545062832660");
        private static readonly Number SqrtMinusD448 = Root448(39081);
        private static readonly Number InvSqrtMinusD448 = Inverse(SqrtMinusD448, P448);

        // ---- Curve25519 and Ed25519 ----------------------------------------------------------

        /// <summary>
        /// RFC 7748 X25519: output = scalar * u, with the scalar clamped and the top bit of u
        /// ignored.
        /// </summary>
        public static void X25519(byte[] scalar, byte[] point, byte[] output)
        {
            byte[] k = new byte[32];
            Array.Copy(scalar, k, 32);
            k[0] &= 248;
            k[31] &= 127;
            k[31] |= 64;
            byte[] u = new byte[32];
            Array.Copy(point, u, 32);
            u[31] &= 127;
            Number result = Ladder(FromLittleEndian(k, 0, 32), Mod(FromLittleEndian(u, 0, 32), P25519), 255, P25519, 121665);
            ToLittleEndian(result, output, 0, 32);
        }

        /// <summary>
        /// point = a * B, a being the first 32 bytes read little-endian.
        /// </summary>
        public static void ScalarMultiplyBase(ref ExtendedPoint point, byte[] a)
        {
            Number[] result = Multiply25519(Base25519, FromLittleEndian(a, 0, 32));
            SetExtended(ref point, result);
        }

        /// <summary>
        /// result = a * A + b * B, both scalars 32 bytes little-endian.
        /// </summary>
        public static void DoubleScalarMultiply(ref ProjectiveTriple result, byte[] a, ExtendedPoint A, byte[] b)
        {
            Number[] sum = Add25519(Multiply25519(GetExtended(A), FromLittleEndian(a, 0, 32)), Multiply25519(Base25519, FromLittleEndian(b, 0, 32)));
            if (result == null)
            {
                result = new ProjectiveTriple();
            }
            SetInt(result.X, sum[0]);
            SetInt(result.Y, sum[1]);
            SetInt(result.Z, sum[2]);
        }

        /// <summary>
        /// Decodes a 32-byte point and stores its negation; false when the bytes are no point.
        /// </summary>
        public static bool DecodeNegated(ref ExtendedPoint point, byte[] encoded)
        {
            byte[] copy = new byte[32];
            Array.Copy(encoded, copy, 32);
            bool sign = (copy[31] & 128) != 0;
            copy[31] &= 127;
            Number y = FromLittleEndian(copy, 0, 32);
            if (y >= P25519)
            {
                return false;
            }
            Number[] decoded = DecodeAffine25519(y, sign);
            if (decoded == null)
            {
                return false;
            }
            Number x = Mod(-decoded[0], P25519);
            SetExtended(ref point, new Number[] { x, y, Number.One, Mod(x * y, P25519) });
            return true;
        }

        public static void Encode(byte[] output, ExtendedPoint point)
        {
            Encode25519(output, Int(point.X), Int(point.Y), Int(point.Z));
        }

        public static void EncodeProjective(byte[] output, ProjectiveTriple point)
        {
            Encode25519(output, Int(point.X), Int(point.Y), Int(point.Z));
        }

        /// <summary>
        /// Reduces the 64-byte little-endian value mod the group order into its first 32 bytes.
        /// </summary>
        public static void Reduce(byte[] value)
        {
            Number reduced = Mod(FromLittleEndian(value, 0, 64), L25519);
            ToLittleEndian(reduced, value, 0, 32);
        }

        /// <summary>
        /// output[offset..offset+32] = (a * b + c) mod the group order, all 32 bytes little-endian.
        /// </summary>
        public static void MultiplyAdd(byte[] output, int offset, byte[] a, byte[] b, byte[] c)
        {
            Number result = Mod(FromLittleEndian(a, 0, 32) * FromLittleEndian(b, 0, 32) + FromLittleEndian(c, 0, 32), L25519);
            ToLittleEndian(result, output, offset, 32);
        }

        private static Number[] DecodeAffine25519(Number y, bool sign)
        {
            // x^2 = (y^2 - 1) / (d y^2 + 1); the root is u v^3 (u v^7)^((p-5)/8), times sqrt(-1)
            // when that squares to -x^2.
            Number yy = y * y % P25519;
            Number u = Mod(yy - 1, P25519);
            Number v = Mod(D25519 * yy + 1, P25519);
            Number x = Mod(u * Number.ModPow(v, 3, P25519) * Number.ModPow(u * Number.ModPow(v, 7, P25519), (P25519 - 5) / 8, P25519), P25519);
            Number check = Mod(v * x * x, P25519);
            if (check != u)
            {
                if (check != Mod(-u, P25519))
                {
                    return null;
                }
                x = x * SqrtM1 % P25519;
            }
            if (x.IsZero && sign)
            {
                return null;
            }
            if (!x.IsEven != sign)
            {
                x = P25519 - x;
            }
            return new Number[] { x, y, Number.One, x * y % P25519 };
        }

        private static void Encode25519(byte[] output, Number X, Number Y, Number Z)
        {
            Number inverse = Inverse(Z, P25519);
            Number x = Mod(X * inverse, P25519);
            Number y = Mod(Y * inverse, P25519);
            ToLittleEndian(y, output, 0, 32);
            if (!x.IsEven)
            {
                output[31] |= 128;
            }
        }

        /// <summary>
        /// Unified addition in extended coordinates on -x^2 + y^2 = 1 + d x^2 y^2.
        /// </summary>
        private static Number[] Add25519(Number[] p, Number[] q)
        {
            return AddExtended(p, q, -1, D25519, P25519);
        }

        private static Number[] Multiply25519(Number[] point, Number scalar)
        {
            return MultiplyExtended(point, scalar, -1, D25519, P25519);
        }

        private static void SetExtended(ref ExtendedPoint point, Number[] value)
        {
            if (point == null)
            {
                point = new ExtendedPoint();
            }
            SetInt(point.X, value[0]);
            SetInt(point.Y, value[1]);
            SetInt(point.Z, value[2]);
            SetInt(point.T, value[3]);
        }

        private static Number[] GetExtended(ExtendedPoint point)
        {
            return new Number[] { Int(point.X), Int(point.Y), Int(point.Z), Int(point.T) };
        }

        private static readonly int[] LimbShift = { 0, 26, 51, 77, 102, 128, 153, 179, 204, 230 };

        private static Number Int(IntVector10 v)
        {
            int[] limbs = { v.Value0, v.Value1, v.Value2, v.Value3, v.Value4, v.Value5, v.Value6, v.Value7, v.Value8, v.Value9 };
            Number result = Number.Zero;
            for (int i = 0; i < 10; i++)
            {
                result += (Number)limbs[i] << LimbShift[i];
            }
            return Mod(result, P25519);
        }

        private static void SetInt(IntVector10 v, Number value)
        {
            Number rest = Mod(value, P25519);
            int[] limbs = new int[10];
            for (int i = 0; i < 10; i++)
            {
                int bits = (i & 1) == 0 ? 26 : 25;
                limbs[i] = (int)(rest & ((Number.One << bits) - 1));
                rest >>= bits;
            }
            v.Value0 = limbs[0];
            v.Value1 = limbs[1];
            v.Value2 = limbs[2];
            v.Value3 = limbs[3];
            v.Value4 = limbs[4];
            v.Value5 = limbs[5];
            v.Value6 = limbs[6];
            v.Value7 = limbs[7];
            v.Value8 = limbs[8];
            v.Value9 = limbs[9];
        }

        // ---- Curve448 and Ed448 --------------------------------------------------------------

        /// <summary>
        /// RFC 7748 X448: output = scalar * u with the scalar clamped.
        /// </summary>
        public static void X448(byte[] scalar, byte[] point, byte[] output)
        {
            byte[] k = new byte[56];
            Array.Copy(scalar, k, 56);
            k[0] &= 252;
            k[55] |= 128;
            Number result = Ladder(FromLittleEndian(k, 0, 56), Mod(FromLittleEndian(point, 0, 56), P448), 448, P448, 39081);
            ToLittleEndian(result, output, 0, 56);
        }

        /// <summary>
        /// point = scalar * B by adding the cached 2^i B for every set bit.
        /// </summary>
        public static void ScalarMultiplyBase448(ElementBlock5 point, uint[] scalar)
        {
            TableGenerator.InitializePairs();
            TableGenerator.EnsureElementCache();
            Number[] result = Identity448();
            Number value = FromWords(scalar, scalar.Length);
            for (int i = 0; i < TableGenerator.ElementCache.Length; i++)
            {
                if (!((value >> i) & 1).IsZero)
                {
                    result = Add448(result, Block(TableGenerator.ElementCache[i]));
                }
            }
            SetBlock(point, result);
        }

        /// <summary>
        /// point = scalar * B through the signed comb table of TableGenerator: the scalar plus the
        /// table's adjustment, halved, gives one +-1 digit per bit.
        /// </summary>
        public static void ScalarMultiplyBaseSet(ref ElementBlockSet5 point, uint[] scalar, int bits)
        {
            TableGenerator.InitializePairs();
            TableGenerator.EnsureTripleTable();
            int rows = TableGenerator.Rows;
            int columns = TableGenerator.Columns;
            int spacing = TableGenerator.Limit;
            Number value = Mod(FromWords(scalar, scalar.Length), Q448);
            Number adjustment = FromWords(Slice(TableGenerator.ResultWords, value.IsEven ? 0 : 14, 14), 14);
            Number digits = (value + adjustment) >> 1;
            Number[] result = null;
            for (int i = spacing - 1; i >= 0; i--)
            {
                if (result != null)
                {
                    result = Add448(result, result);
                }
                for (int j = 0; j < rows; j++)
                {
                    int tab = 0;
                    for (int k = 0; k < columns; k++)
                    {
                        int bit = i + spacing * (k + j * columns);
                        if (!((digits >> bit) & 1).IsZero)
                        {
                            tab |= 1 << k;
                        }
                    }
                    bool negate = (tab >> (columns - 1)) == 0;
                    if (negate)
                    {
                        tab = ~tab;
                    }
                    tab &= (1 << (columns - 1)) - 1;
                    TripleElement entry = TableGenerator.TripleCache[(j << (columns - 1)) + tab];
                    Number x = Field(entry.X);
                    Number y = Field(entry.Y);
                    Number[] addend = negate ? new Number[] { Mod(-x, P448), y, Number.One, Mod(-Field(entry.T), P448) } : new Number[] { x, y, Number.One, Field(entry.T) };
                    result = result == null ? addend : Add448(result, addend);
                }
            }
            SetSet(ref point, result);
        }

        /// <summary>
        /// point = a * point + b * B; b * B goes through the odd multiples in SmallTableGenerator.
        /// </summary>
        public static void DoubleScalarMultiplySet(ElementBlockSet5 point, uint[] a, int aBits, uint[] b, int bBits)
        {
            SmallTableGenerator.InitializeBase();
            SmallTableGenerator.EnsureSmallTable();
            Number[] left = MultiplyExtended(Set(point), FromWords(a, a.Length), 1, D448, P448);
            int window = SmallTableGenerator.TableSize + 2;
            Number rest = Mod(FromWords(b, b.Length), Q448);
            Number[] right = Identity448();
            int[] digits = new int[460];
            for (int i = 0; !rest.IsZero; i++)
            {
                if (!rest.IsEven)
                {
                    int digit = (int)(rest & ((1 << window) - 1));
                    if (digit >= 1 << (window - 1))
                    {
                        digit -= 1 << window;
                    }
                    digits[i] = digit;
                    rest -= digit;
                }
                rest >>= 1;
            }
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                right = Add448(right, right);
                if (digits[i] != 0)
                {
                    TripleElement entry = SmallTableGenerator.SmallTable[(Math.Abs(digits[i]) - 1) >> 1];
                    Number x = Field(entry.X);
                    Number t = Field(entry.T);
                    if (digits[i] < 0)
                    {
                        x = Mod(-x, P448);
                        t = Mod(-t, P448);
                    }
                    right = Add448(right, new Number[] { x, Field(entry.Y), Number.One, t });
                }
            }
            SetSetInPlace(point, Add448(left, right));
        }

        /// <summary>
        /// point = scalar * point.
        /// </summary>
        public static void Multiply448(ref ElementBlockSet5 point, uint[] scalar)
        {
            SetSet(ref point, MultiplyExtended(Set(point), FromWords(scalar, scalar.Length), 1, D448, P448));
        }

        public static void ToSet(ref ElementBlockSet5 set, ElementBlock5 block)
        {
            SetSet(ref set, Block(block));
        }

        public static void ToComposite(ref CompositeElement composite, ElementBlockSet5 point)
        {
            SetComposite(ref composite, point);
        }

        public static void AddComposite(ref ElementBlockSet5 point, CompositeElement composite)
        {
            AddPoint(ref point, composite);
        }

        /// <summary>
        /// Scales the point to Z = 1.
        /// </summary>
        public static void Normalize(ElementBlockSet5 point)
        {
            Number[] p = Set(point);
            Number inverse = Inverse(p[2], P448);
            SetSetInPlace(point, new Number[] { Mod(p[0] * inverse, P448), Mod(p[1] * inverse, P448), Number.One, Mod(p[3] * inverse, P448) });
        }

        public static bool PointsEqual(ElementBlockSet5 left, ElementBlockSet5 right)
        {
            Number[] a = Set(left);
            Number[] b = Set(right);
            return Mod(a[0] * b[2] - b[0] * a[2], P448).IsZero && Mod(a[1] * b[2] - b[1] * a[2], P448).IsZero;
        }

        /// <summary>
        /// Decodes a 57-byte Ed448 point (RFC 8032 5.2.3); false when the bytes are no point.
        /// </summary>
        public static bool DecodePoint448(ref ElementBlock5 point, byte[] encoded)
        {
            bool sign = (encoded[56] & 128) != 0;
            if ((encoded[56] & 127) != 0)
            {
                return false;
            }
            Number y = FromLittleEndian(encoded, 0, 56);
            if (y >= P448)
            {
                return false;
            }
            Number yy = y * y % P448;
            Number u = Mod(yy - 1, P448);
            Number v = Mod(D448 * yy - 1, P448);
            Number x = Mod(Number.ModPow(u, 3, P448) * v * Number.ModPow(Number.ModPow(u, 5, P448) * Number.ModPow(v, 3, P448), (P448 - 3) / 4, P448), P448);
            if (Mod(v * x * x - u, P448) != 0)
            {
                return false;
            }
            if (x.IsZero && sign)
            {
                return false;
            }
            if (!x.IsEven != sign)
            {
                x = P448 - x;
            }
            if (point == null)
            {
                point = new ElementBlock5();
            }
            SetBlock(point, new Number[] { x, y, Number.One, x * y % P448 });
            return true;
        }

        /// <summary>
        /// Writes the 57-byte Ed448 encoding of the point.
        /// </summary>
        public static void Encode448(byte[] output, ElementBlock5 point)
        {
            Number[] p = Block(point);
            Number inverse = Inverse(p[2], P448);
            Number x = Mod(p[0] * inverse, P448);
            ToLittleEndian(Mod(p[1] * inverse, P448), output, 0, 57);
            if (!x.IsEven)
            {
                output[56] |= 128;
            }
        }

        /// <summary>
        /// scalar = the first 56 bytes, little-endian, mod the group order. The result is all ones
        /// when the value was already below the order and zero when it was not.
        /// </summary>
        public static uint DecodeScalar448(ref uint[] scalar, byte[] encoded)
        {
            Number value = FromLittleEndian(encoded, 0, 56);
            SetWords(ref scalar, Mod(value, Q448), 14);
            return value < Q448 ? uint.MaxValue : 0u;
        }

        /// <summary>
        /// scalar = the first count bytes, little-endian, mod the group order.
        /// </summary>
        public static void Reduce448(ref uint[] scalar, byte[] encoded, int count)
        {
            SetWords(ref scalar, Mod(FromLittleEndian(encoded, 0, count), Q448), 14);
        }

        public static void EncodeScalar448(ref byte[] output, uint[] scalar, int count)
        {
            ToLittleEndian(FromWords(scalar, scalar.Length), output, 0, count);
        }

        /// <summary>
        /// result = (result + a * b) mod the group order when accumulate is nonzero, a * b
        /// otherwise.
        /// </summary>
        public static void MultiplyAdd448(ref uint[] result, int resultLength, uint[] a, int aLength, uint[] b, int bLength, int accumulate)
        {
            Number sum = FromWords(a, aLength) * FromWords(b, bLength);
            if (accumulate != 0)
            {
                sum += FromWords(result, resultLength);
            }
            SetWords(ref result, Mod(sum, Q448), resultLength);
        }

        public static void NegateScalar(ref uint[] scalar, int length)
        {
            SetWords(ref scalar, Mod(-FromWords(scalar, length), Q448), length);
        }

        /// <summary>
        /// result = a - (order and mask); returns -1 on a borrow, 0 otherwise. b is the buffer the
        /// caller reduces, already in result.
        /// </summary>
        public static int SubtractOrder(ref uint[] result, uint[] a, int aLength, uint[] b, int bOffset, int bLength, int mask)
        {
            Number difference = FromWords(a, aLength) - (mask != 0 ? Q448 : Number.Zero);
            int borrow = difference.Sign < 0 ? -1 : 0;
            SetWords(ref result, Mod(difference, Number.One << (32 * aLength)), aLength);
            return borrow;
        }

        /// <summary>
        /// Adds the group order when mask is nonzero, modulo 2^(32 * length).
        /// </summary>
        public static void ConditionalAdd(ref uint[] scalar, int length, uint mask)
        {
            Number value = FromWords(scalar, length) + (mask != 0 ? Q448 : Number.Zero);
            SetWords(ref scalar, Mod(value, Number.One << (32 * length)), length);
        }

        /// <summary>
        /// Decaf448 encoding (RFC 9496 5.3.2) of the point, as a field element.
        /// </summary>
        public static void ToVector(ref UIntVector16 vector, ElementBlockSet5 point)
        {
            Number[] p = Set(point);
            Number x0 = p[0], z0 = p[2], t0 = p[3];
            Number u1 = Mod((x0 + t0) * (x0 - t0), P448);
            Number invsqrt = SqrtRatio448(Number.One, Mod(u1 * 39082 * x0 * x0, P448));
            Number ratio = Abs448(invsqrt * u1 * SqrtMinusD448);
            Number u2 = Mod(InvSqrtMinusD448 * ratio * z0 - t0, P448);
            SetField(ref vector, Abs448(39082 * invsqrt * x0 * u2));
        }

        /// <summary>
        /// Decaf448 decoding (RFC 9496 5.3.1); 0 when the element is no valid encoding.
        /// </summary>
        public static int FromVector(ref ElementBlockSet5 point, UIntVector16 vector)
        {
            Number s = Field(vector);
            if (!s.IsEven)
            {
                return 0;
            }
            Number ss = s * s % P448;
            Number u1 = (1 + ss) % P448;
            Number u2 = Mod(u1 * u1 + 4 * 39081 * ss, P448);
            Number v = Mod(u2 * u1 * u1, P448);
            Number invsqrt = SqrtRatio448(Number.One, v);
            if (Mod(v * invsqrt * invsqrt, P448) != 1)
            {
                return 0;
            }
            Number u3 = Abs448(2 * s * invsqrt * u1 * SqrtMinusD448);
            Number x = Mod(u3 * invsqrt * u2 * InvSqrtMinusD448, P448);
            Number y = Mod((1 - ss) * invsqrt * u1, P448);
            SetSet(ref point, new Number[] { x, y, Number.One, x * y % P448 });
            return 1;
        }

        public static void EncodeVector(byte[] output, UIntVector16 vector)
        {
            ToLittleEndian(Field(vector), output, 0, 56);
        }

        /// <summary>
        /// Reads 56 bytes little-endian; false when the value is not below the prime.
        /// </summary>
        public static bool DecodeVector(ref UIntVector16 vector, byte[] encoded)
        {
            Number value = FromLittleEndian(encoded, 0, 56);
            if (value >= P448)
            {
                return false;
            }
            SetField(ref vector, value);
            return true;
        }

        /// <summary>
        /// Nonzero when both elements are equal.
        /// </summary>
        public static int VectorsEqual(UIntVector16 left, UIntVector16 right)
        {
            return Field(left) == Field(right) ? -1 : 0;
        }

        // ---- Table-building steps of TableGenerator and SmallTableGenerator -------------------

        /// <summary>
        /// The Ed448 base point of RFC 8032, affine.
        /// </summary>
        public static void SetBase448(DualVector16 pair)
        {
            SetFieldInPlace(pair.X, Base448X);
            SetFieldInPlace(pair.Y, Base448Y);
        }

        /// <summary>
        /// The base point of the double-scalar table; the same generator as SetBase448.
        /// </summary>
        public static void SetDoubleScalarBase448(DualVector16 pair)
        {
            SetBase448(pair);
        }

        /// <summary>
        /// Affine (x, y) to extended coordinates.
        /// </summary>
        public static void FromAffine(ref ElementBlock5 block, DualVector16 pair)
        {
            Number x = Field(pair.X);
            Number y = Field(pair.Y);
            if (block == null)
            {
                block = new ElementBlock5();
            }
            SetBlock(block, new Number[] { x, y, Number.One, x * y % P448 });
        }

        public static void _4vB(ref ElementBlockSet5 set, ElementBlock5 block)
        {
            ToSet(ref set, block);
        }

        public static void CopyBlock(ref ElementBlock5 target, ElementBlock5 source)
        {
            if (target == null)
            {
                target = new ElementBlock5();
            }
            SetBlock(target, Block(source));
        }

        /// <summary>
        /// Doubles the point in place.
        /// </summary>
        public static void DoubleBlock(ElementBlock5 block)
        {
            Number[] p = Block(block);
            SetBlock(block, Add448(p, p));
        }

        public static void CopySet(ref ElementBlockSet5 target, ElementBlockSet5 source)
        {
            SetSet(ref target, Set(source));
        }

        /// <summary>
        /// Doubles the point in place.
        /// </summary>
        public static void DoubleSet(ElementBlockSet5 set)
        {
            Number[] p = Set(set);
            SetSetInPlace(set, Add448(p, p));
        }

        /// <summary>
        /// The point as (X, Y, T) over the denominator Z.
        /// </summary>
        public static void SetComposite(ref CompositeElement composite, ElementBlockSet5 set)
        {
            Number[] p = Set(set);
            if (composite == null)
            {
                composite = new CompositeElement();
            }
            SetFieldInPlace(composite.Triple.X, p[0]);
            SetFieldInPlace(composite.Triple.Y, p[1]);
            SetFieldInPlace(composite.Triple.T, p[3]);
            SetFieldInPlace(composite.Single, p[2]);
        }

        public static void AddPoint(ref ElementBlockSet5 set, CompositeElement composite)
        {
            SetSet(ref set, Add448(Set(set), Composite(composite, false)));
        }

        public static void SubtractPoint(ref ElementBlockSet5 set, CompositeElement composite)
        {
            SetSet(ref set, Add448(Set(set), Composite(composite, true)));
        }

        public static void CopyTriple(ref TripleElement target, TripleElement source)
        {
            if (target == null)
            {
                target = new TripleElement();
            }
            SetFieldInPlace(target.X, Field(source.X));
            SetFieldInPlace(target.Y, Field(source.Y));
            SetFieldInPlace(target.T, Field(source.T));
        }

        public static void CopyVector(ref UIntVector16 target, UIntVector16 source)
        {
            SetField(ref target, Field(source));
        }

        /// <summary>
        /// target = left * right in the field.
        /// </summary>
        public static void FieldMultiply(ref UIntVector16 target, UIntVector16 left, UIntVector16 right)
        {
            SetField(ref target, Field(left) * Field(right));
        }

        /// <summary>
        /// Brings the element to its canonical residue.
        /// </summary>
        public static void NormalizeVector(ref UIntVector16 value)
        {
            SetField(ref value, Field(value));
        }

        /// <summary>
        /// -1 when the element is zero, 0 otherwise.
        /// </summary>
        public static int VectorIsZero(UIntVector16 value)
        {
            return Field(value).IsZero ? -1 : 0;
        }

        /// <summary>
        /// Inverts the first count elements with one field inversion (Montgomery's trick).
        /// </summary>
        public static void BatchInvert(ref UIntVector16[] inverses, UIntVector16[] values, int count)
        {
            Number[] prefix = new Number[count];
            Number running = Number.One;
            for (int i = 0; i < count; i++)
            {
                prefix[i] = running;
                running = running * Field(values[i]) % P448;
            }
            Number inverse = Inverse(running, P448);
            for (int i = count - 1; i >= 0; i--)
            {
                SetField(ref inverses[i], inverse * prefix[i]);
                inverse = inverse * Field(values[i]) % P448;
            }
        }

        /// <summary>
        /// Reduces the count-word number plus carry * 2^(32 count) modulo the order described by
        /// the parameters, 2^(32 (Offset - 1) + Mask) minus the Words, into words[0..Offset).
        /// </summary>
        public static void ReduceModOrder(ref uint[] words, int count, uint carry, KeyParameters parameters)
        {
            Number order = (Number.One << (32 * (parameters.Offset - 1) + (int)parameters.Mask)) - FromWords(parameters.Words, parameters.Count);
            Number value = FromWords(words, count) + ((Number)carry << (32 * count));
            Number reduced = Mod(value, order);
            for (int i = 0; i < count; i++)
            {
                words[i] = i < parameters.Offset ? (uint)((reduced >> (32 * i)) & uint.MaxValue) : 0u;
            }
        }

        /// <summary>
        /// target[offset..offset+aLength) = a - (b and mask), b zero-extended; the borrow out of the
        /// top word is dropped.
        /// </summary>
        public static void SubtractMasked(ref uint[] target, int offset, uint[] a, int aLength, uint[] b, int bLength, int mask)
        {
            long borrow = 0;
            for (int i = 0; i < aLength; i++)
            {
                long word = (long)a[i] - (i < bLength ? b[i] & (uint)mask : 0u) - borrow;
                borrow = word < 0 ? 1 : 0;
                target[offset + i] = (uint)word;
            }
        }

        // ---- Shared helpers -----------------------------------------------------------------

        /// <summary>
        /// The Montgomery ladder of RFC 7748 5; a24 is (A - 2) / 4 of the curve.
        /// </summary>
        private static Number Ladder(Number k, Number u, int bits, Number p, int a24)
        {
            Number x2 = Number.One, z2 = Number.Zero, x3 = u, z3 = Number.One;
            bool swap = false;
            for (int t = bits - 1; t >= 0; t--)
            {
                bool bit = !((k >> t) & 1).IsZero;
                if (swap != bit)
                {
                    Number x = x2; x2 = x3; x3 = x;
                    Number z = z2; z2 = z3; z3 = z;
                }
                swap = bit;
                Number a = x2 + z2, aa = a * a % p, b = Mod(x2 - z2, p), bb = b * b % p, e = Mod(aa - bb, p);
                Number c = x3 + z3, d = Mod(x3 - z3, p), da = d * a % p, cb = c * b % p;
                x3 = (da + cb) * (da + cb) % p;
                z3 = Mod(u * Mod(da - cb, p) * Mod(da - cb, p), p);
                x2 = aa * bb % p;
                z2 = e * (aa + (Number)a24 * e) % p;
            }
            if (swap)
            {
                x2 = x3;
                z2 = z3;
            }
            return x2 * Inverse(z2, p) % p;
        }

        /// <summary>
        /// Unified addition in extended coordinates on a x^2 + y^2 = 1 + d x^2 y^2 (Hisil et al.);
        /// complete for both curves here, so it doubles too.
        /// </summary>
        private static Number[] AddExtended(Number[] p, Number[] q, int a, Number d, Number prime)
        {
            Number A = p[0] * q[0] % prime;
            Number B = p[1] * q[1] % prime;
            Number C = d * p[3] % prime * q[3] % prime;
            Number D = p[2] * q[2] % prime;
            Number E = Mod((p[0] + p[1]) * (q[0] + q[1]) - A - B, prime);
            Number F = Mod(D - C, prime);
            Number G = (D + C) % prime;
            Number H = Mod(B - a * A, prime);
            return new Number[] { E * F % prime, G * H % prime, F * G % prime, E * H % prime };
        }

        private static Number[] MultiplyExtended(Number[] point, Number scalar, int a, Number d, Number prime)
        {
            Number[] result = new Number[] { Number.Zero, Number.One, Number.One, Number.Zero };
            for (int i = (int)Number.Log(Number.Max(scalar, 1), 2) + 1; i >= 0; i--)
            {
                result = AddExtended(result, result, a, d, prime);
                if (!((scalar >> i) & 1).IsZero)
                {
                    result = AddExtended(result, point, a, d, prime);
                }
            }
            return result;
        }

        private static Number[] Add448(Number[] p, Number[] q)
        {
            return AddExtended(p, q, 1, D448, P448);
        }

        private static Number[] Identity448()
        {
            return new Number[] { Number.Zero, Number.One, Number.One, Number.Zero };
        }

        private static Number[] Composite(CompositeElement composite, bool negate)
        {
            Number x = Field(composite.Triple.X);
            Number t = Field(composite.Triple.T);
            if (negate)
            {
                x = Mod(-x, P448);
                t = Mod(-t, P448);
            }
            return new Number[] { x, Field(composite.Triple.Y), Field(composite.Single), t };
        }

        /// <summary>
        /// 1/sqrt(v) times u: r = u (u v)^((p-3)/4), made non-negative.
        /// </summary>
        private static Number SqrtRatio448(Number u, Number v)
        {
            return Abs448(u * Number.ModPow(Mod(u * v, P448), (P448 - 3) / 4, P448));
        }

        /// <summary>
        /// The even one of x and -x.
        /// </summary>
        private static Number Abs448(Number x)
        {
            Number reduced = Mod(x, P448);
            return reduced.IsEven ? reduced : P448 - reduced;
        }

        private static Number Root448(Number value)
        {
            return Abs448(Number.ModPow(value, (P448 + 1) / 4, P448));
        }

        private static Number[] Block(ElementBlock5 block)
        {
            return Coordinates(block.X, block.Y, block.Z, block.T);
        }

        private static void SetBlock(ElementBlock5 block, Number[] value)
        {
            SetCoordinates(value, block.X, block.Y, block.Z, block.T, block.Vector4);
        }

        private static Number[] Set(ElementBlockSet5 set)
        {
            return Coordinates(set.X, set.Y, set.Z, set.T);
        }

        private static void SetSet(ref ElementBlockSet5 set, Number[] value)
        {
            if (set == null)
            {
                set = new ElementBlockSet5();
            }
            SetSetInPlace(set, value);
        }

        private static void SetSetInPlace(ElementBlockSet5 set, Number[] value)
        {
            SetCoordinates(value, set.X, set.Y, set.Z, set.T, set.Vector4);
        }

        private static Number[] Coordinates(params UIntVector16[] vectors)
        {
            Number[] result = new Number[vectors.Length];
            for (int i = 0; i < vectors.Length; i++)
            {
                result[i] = Field(vectors[i]);
            }
            return result;
        }

        /// <summary>
        /// Writes X, Y, Z and T; the fifth element is not used and is kept zero.
        /// </summary>
        private static void SetCoordinates(Number[] value, params UIntVector16[] vectors)
        {
            for (int i = 0; i < vectors.Length; i++)
            {
                SetFieldInPlace(vectors[i], i < value.Length ? value[i] : Number.Zero);
            }
        }

        private static Number Field(UIntVector16 v)
        {
            uint[] limbs = { v.Word0, v.Word1, v.Word2, v.Word3, v.Word4, v.Word5, v.Word6, v.Word7, v.Word8, v.Word9, v.Word10, v.Word11, v.Word12, v.Word13, v.Word14, v.Word15 };
            Number result = Number.Zero;
            for (int i = 15; i >= 0; i--)
            {
                result = (result << 28) + limbs[i];
            }
            return Mod(result, P448);
        }

        private static void SetField(ref UIntVector16 v, Number value)
        {
            if (v == null)
            {
                v = new UIntVector16();
            }
            SetFieldInPlace(v, value);
        }

        private static void SetFieldInPlace(UIntVector16 v, Number value)
        {
            Number rest = Mod(value, P448);
            uint[] limbs = new uint[16];
            for (int i = 0; i < 16; i++)
            {
                limbs[i] = (uint)(rest & 0xFFFFFFF);
                rest >>= 28;
            }
            v.Word0 = limbs[0];
            v.Word1 = limbs[1];
            v.Word2 = limbs[2];
            v.Word3 = limbs[3];
            v.Word4 = limbs[4];
            v.Word5 = limbs[5];
            v.Word6 = limbs[6];
            v.Word7 = limbs[7];
            v.Word8 = limbs[8];
            v.Word9 = limbs[9];
            v.Word10 = limbs[10];
            v.Word11 = limbs[11];
            v.Word12 = limbs[12];
            v.Word13 = limbs[13];
            v.Word14 = limbs[14];
            v.Word15 = limbs[15];
        }

        private static uint[] Slice(uint[] words, int offset, int count)
        {
            uint[] result = new uint[count];
            Array.Copy(words, offset, result, 0, count);
            return result;
        }

        private static Number FromWords(uint[] words, int count)
        {
            Number result = Number.Zero;
            for (int i = Math.Min(count, words.Length) - 1; i >= 0; i--)
            {
                result = (result << 32) + words[i];
            }
            return result;
        }

        private static void SetWords(ref uint[] words, Number value, int count)
        {
            if (words == null || words.Length < count)
            {
                words = new uint[count];
            }
            for (int i = 0; i < count; i++)
            {
                words[i] = (uint)((value >> (32 * i)) & uint.MaxValue);
            }
        }

        private static Number FromLittleEndian(byte[] bytes, int offset, int count)
        {
            byte[] little = new byte[count + 1];
            Array.Copy(bytes, offset, little, 0, count);
            return new Number(little);
        }

        private static void ToLittleEndian(Number value, byte[] output, int offset, int count)
        {
            byte[] little = value.ToByteArray();
            for (int i = 0; i < count; i++)
            {
                output[offset + i] = i < little.Length ? little[i] : (byte)0;
            }
        }

        private static Number Mod(Number value, Number modulus)
        {
            Number residue = value % modulus;
            return residue.Sign < 0 ? residue + modulus : residue;
        }

        private static Number Inverse(Number value, Number prime)
        {
            return Number.ModPow(Mod(value, prime), prime - 2, prime);
        }
    }
}
