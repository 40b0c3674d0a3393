global using FieldNumber = Certificates.BinaryPolynomial;

using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Mutable multi-word unsigned number, also read as a polynomial over GF(2) by the binary-field
    /// half of BinaryPolyMath. Words holds the 32-bit words, least significant first, and Length the
    /// number of words in use. A length of 0 marks the point at infinity in an x coordinate. Words
    /// past the length are kept zero by every operation here, because BinaryPolyMath reads them up
    /// to the modulus length. The Sftp files reach this class as FieldNumber, with readable names.
    /// </summary>
    internal class BinaryPolynomial
    {
        /// <summary>
        /// Room for the largest product BinaryPolyMath forms in place: two 18-word field elements
        /// plus the word a shifted operand grows by. Larger results grow the array.
        /// </summary>
        private const int Capacity = 40;

        public uint[] Words = new uint[Capacity];
        public int Length;

        /// <summary>
        /// Zero; BinaryPolyMath copies its words under a low word of its own.
        /// </summary>
        public static readonly BinaryPolynomial Zero = new BinaryPolynomial();

        public int WordCount
        {
            get { return Length; }
        }

        /// <summary>
        /// Copy of src into dst, every word included.
        /// </summary>
        public static void _Po(ref BinaryPolynomial dst, BinaryPolynomial src)
        {
            if (dst == null)
            {
                dst = new BinaryPolynomial();
            }
            if (ReferenceEquals(dst, src))
            {
                return;
            }
            if (dst.Words.Length != src.Words.Length)
            {
                dst.Words = new uint[src.Words.Length];
            }
            Array.Copy(src.Words, dst.Words, src.Words.Length);
            dst.Length = src.Length;
        }
        public static void Assign(ref BinaryPolynomial dst, BinaryPolynomial src) { _Po(ref dst, src); }

        /// <summary>
        /// result = left + right; the length grows by one word on a carry out.
        /// </summary>
        public static void _m6b(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial result)
        {
            int length = Math.Max(left.Length, right.Length);
            uint[] sum = new uint[length + 1];
            ulong carry = 0;
            for (int i = 0; i < length; i++)
            {
                carry += (ulong)Word(left, i) + Word(right, i);
                sum[i] = (uint)carry;
                carry >>= 32;
            }
            sum[length] = (uint)carry;
            Store(result, sum, carry != 0 ? length + 1 : length);
        }
        public static void Add(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial result) { _m6b(left, right, result); }

        public static void AddWord(BinaryPolynomial value, uint word, BinaryPolynomial result)
        {
            BinaryPolynomial addend = new BinaryPolynomial();
            addend.Words[0] = word;
            addend.Length = 1;
            Add(value, addend, result);
        }

        /// <summary>
        /// result = left - right for left >= right, trimmed to its significant words.
        /// </summary>
        public static void Subtract(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial result)
        {
            int length = Math.Max(left.Length, right.Length);
            uint[] difference = new uint[length];
            long borrow = 0;
            for (int i = 0; i < length; i++)
            {
                long word = (long)Word(left, i) - Word(right, i) - borrow;
                borrow = word < 0 ? 1 : 0;
                difference[i] = (uint)word;
            }
            Store(result, difference, Significant(difference, length));
        }

        /// <summary>
        /// left >= right as numbers; leading zero words do not count.
        /// </summary>
        public static bool _Cyb(BinaryPolynomial left, BinaryPolynomial right)
        {
            return CompareNumbers(left, right) >= 0;
        }
        public static bool GreaterOrEqual(BinaryPolynomial left, BinaryPolynomial right) { return _Cyb(left, right); }

        public static bool AreEqual(BinaryPolynomial left, BinaryPolynomial right)
        {
            return CompareNumbers(left, right) == 0;
        }

        public static bool IsZero(BinaryPolynomial value)
        {
            return Significant(value.Words, value.Length) == 0;
        }

        /// <summary>
        /// Index of the highest set bit plus one; 0 for zero.
        /// </summary>
        public static int _Lgb(BinaryPolynomial value)
        {
            int words = Significant(value.Words, value.Length);
            if (words == 0)
            {
                return 0;
            }
            int bits = (words - 1) * 32;
            for (uint top = value.Words[words - 1]; top != 0; top >>= 1)
            {
                bits++;
            }
            return bits;
        }
        public static int BitLength(BinaryPolynomial value) { return _Lgb(value); }

        public static bool TestBit(BinaryPolynomial value, int bit)
        {
            int word = bit >> 5;
            return word < value.Length && (value.Words[word] >> (bit & 31) & 1) != 0;
        }

        /// <summary>
        /// Sets or clears one bit, lengthening the value when the bit lies above it.
        /// </summary>
        public static void SetBit(BinaryPolynomial value, int bit, bool set)
        {
            int word = bit >> 5;
            Grow(value, word + 1);
            if (word >= value.Length)
            {
                value.Length = word + 1;
            }
            if (set)
            {
                value.Words[word] |= 1u << (bit & 31);
            }
            else
            {
                value.Words[word] &= ~(1u << (bit & 31));
            }
        }

        /// <summary>
        /// value = 2^bit.
        /// </summary>
        public static void SetPowerOfTwo(BinaryPolynomial value, int bit)
        {
            Array.Clear(value.Words, 0, value.Words.Length);
            value.Length = 0;
            SetBit(value, bit, true);
        }

        /// <summary>
        /// Shifts right in place by the given number of bits.
        /// </summary>
        public static void _lpb(BinaryPolynomial value, int bits)
        {
            Store(value, ShiftedRight(value, bits), -1);
        }
        public static void ShiftRight(BinaryPolynomial value, int bits) { _lpb(value, bits); }

        public static void ShiftRightOneBit(BinaryPolynomial value)
        {
            ShiftRight(value, 1);
        }

        /// <summary>
        /// Shifts left in place by one bit; a bit carried out of the top word adds a word.
        /// </summary>
        public static void ShiftLeftOneBit(BinaryPolynomial value)
        {
            ShiftLeft(value, 1, value);
        }

        /// <summary>
        /// result = value shifted left by the given number of bits.
        /// </summary>
        public static void ShiftLeft(BinaryPolynomial value, int bits, BinaryPolynomial result)
        {
            int length = value.Length + (bits >> 5) + 1;
            uint[] shifted = new uint[length];
            int words = bits >> 5;
            int rest = bits & 31;
            for (int i = 0; i < value.Length; i++)
            {
                ulong part = (ulong)value.Words[i] << rest;
                shifted[i + words] |= (uint)part;
                shifted[i + words + 1] |= (uint)(part >> 32);
            }
            int used = length;
            while (used > value.Length + words && shifted[used - 1] == 0)
            {
                used--;
            }
            Store(result, shifted, used);
        }

        /// <summary>
        /// Adds one in place.
        /// </summary>
        public static void Increment(BinaryPolynomial value)
        {
            AddWord(value, 1u, value);
        }

        /// <summary>
        /// Fills the given number of words with random bits.
        /// </summary>
        public static void _wFC(BinaryPolynomial value, int words)
        {
            byte[] bytes = new byte[words * 4];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            uint[] result = new uint[words];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            Store(value, result, words);
        }
        public static void Randomize(BinaryPolynomial value, int words) { _wFC(value, words); }

        /// <summary>
        /// result = value mod modulus.
        /// </summary>
        public static void _JUA(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            SetNumber(ref result, System.Numerics.BigInteger.Remainder(ToNumber(value), ToNumber(modulus)));
        }
        public static void Mod(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result) { _JUA(value, modulus, ref result); }

        /// <summary>
        /// result = left * right, the full product.
        /// </summary>
        public static void _TzA(BinaryPolynomial left, BinaryPolynomial right, ref BinaryPolynomial result)
        {
            SetNumber(ref result, ToNumber(left) * ToNumber(right));
        }
        public static void Multiply(BinaryPolynomial left, BinaryPolynomial right, ref BinaryPolynomial result) { _TzA(left, right, ref result); }

        /// <summary>
        /// result = value^exponent mod modulus.
        /// </summary>
        public static void ModPow(BinaryPolynomial value, BinaryPolynomial exponent, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            SetNumber(ref result, System.Numerics.BigInteger.ModPow(ToNumber(value), ToNumber(exponent), ToNumber(modulus)));
        }

        /// <summary>
        /// result = value^-1 mod modulus; scratch is left holding value mod modulus.
        /// </summary>
        public static void ModInverse(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial scratch, ref BinaryPolynomial result)
        {
            Mod(value, modulus, ref scratch);
            BigNumber inverse = new BigNumber(1, ToBytes(scratch)).ModInverse(new BigNumber(1, ToBytes(modulus)));
            byte[] bytes = inverse.ToByteArrayUnsigned();
            FromBytes(bytes, 0, bytes.Length, result);
        }

        /// <summary>
        /// Big-endian unsigned bytes into value; the length is the significant word count, at
        /// least one.
        /// </summary>
        public static void FromBytes(byte[] bytes, int offset, int count, BinaryPolynomial value)
        {
            int length = (count + 3) / 4;
            uint[] words = new uint[Math.Max(length, 1)];
            for (int i = 0; i < count; i++)
            {
                int position = count - 1 - i;
                words[i >> 2] |= (uint)bytes[offset + position] << ((i & 3) * 8);
            }
            Store(value, words, Math.Max(Significant(words, words.Length), 1));
        }

        private static uint Word(BinaryPolynomial value, int index)
        {
            return index < value.Length ? value.Words[index] : 0u;
        }

        private static int Significant(uint[] words, int length)
        {
            while (length > 0 && words[length - 1] == 0)
            {
                length--;
            }
            return length;
        }

        private static int CompareNumbers(BinaryPolynomial left, BinaryPolynomial right)
        {
            int leftLength = Significant(left.Words, left.Length);
            int rightLength = Significant(right.Words, right.Length);
            if (leftLength != rightLength)
            {
                return leftLength > rightLength ? 1 : -1;
            }
            for (int i = leftLength - 1; i >= 0; i--)
            {
                if (left.Words[i] != right.Words[i])
                {
                    return left.Words[i] > right.Words[i] ? 1 : -1;
                }
            }
            return 0;
        }

        private static uint[] ShiftedRight(BinaryPolynomial value, int bits)
        {
            int words = bits >> 5;
            int rest = bits & 31;
            int length = Math.Max(value.Length - words, 0);
            uint[] shifted = new uint[Math.Max(length, 1)];
            for (int i = 0; i < length; i++)
            {
                ulong part = value.Words[i + words];
                if (i + words + 1 < value.Length)
                {
                    part |= (ulong)value.Words[i + words + 1] << 32;
                }
                shifted[i] = (uint)(part >> rest);
            }
            return shifted;
        }

        private static void Grow(BinaryPolynomial value, int words)
        {
            if (value.Words.Length < words)
            {
                uint[] larger = new uint[Math.Max(words, Capacity)];
                Array.Copy(value.Words, larger, value.Words.Length);
                value.Words = larger;
            }
        }

        /// <summary>
        /// Writes words as the new value and zeroes the rest; a negative length means the
        /// significant length, at least one word.
        /// </summary>
        private static void Store(BinaryPolynomial value, uint[] words, int length)
        {
            if (length < 0)
            {
                length = Math.Max(Significant(words, words.Length), 1);
            }
            Grow(value, length);
            Array.Copy(words, value.Words, Math.Min(words.Length, length));
            Array.Clear(value.Words, length, value.Words.Length - length);
            value.Length = length;
        }

        private static System.Numerics.BigInteger ToNumber(BinaryPolynomial value)
        {
            byte[] little = new byte[value.Length * 4 + 1];
            Buffer.BlockCopy(value.Words, 0, little, 0, value.Length * 4);
            return new System.Numerics.BigInteger(little);
        }

        private static void SetNumber(ref BinaryPolynomial value, System.Numerics.BigInteger number)
        {
            if (value == null)
            {
                value = new BinaryPolynomial();
            }
            byte[] little = number.ToByteArray();
            uint[] words = new uint[Math.Max((little.Length + 3) / 4, 1)];
            Buffer.BlockCopy(little, 0, words, 0, little.Length);
            Store(value, words, -1);
        }

        private static byte[] ToBytes(BinaryPolynomial value)
        {
            byte[] bytes = new byte[value.Length * 4];
            for (int i = 0; i < value.Length; i++)
            {
                int position = bytes.Length - 4 - i * 4;
                bytes[position] = (byte)(value.Words[i] >> 24);
                bytes[position + 1] = (byte)(value.Words[i] >> 16);
                bytes[position + 2] = (byte)(value.Words[i] >> 8);
                bytes[position + 3] = (byte)value.Words[i];
            }
            return bytes;
        }
    }
}
