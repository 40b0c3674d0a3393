global using BigIntegerValue = Certificates.BigNumber;
global using BigNumber = Certificates.BigNumber;

using System;
using System.Text;

namespace Certificates
{
    /// <summary>
    /// Immutable arbitrary-precision signed integer. The arithmetic is done by
    /// System.Numerics.BigInteger. The callers reach it under three sets of names: the readable
    /// ones, and the renamed ones of the Certificates, Sftp and App.Crypto.Support files (where it
    /// is called BigIntegerValue). Modular results are never negative.
    /// </summary>
    internal class BigNumber
    {
        private readonly System.Numerics.BigInteger value;

        public static readonly BigNumber Zero = new BigNumber(System.Numerics.BigInteger.Zero);
        public static readonly BigNumber One = new BigNumber(System.Numerics.BigInteger.One);

        public static BigNumber _x2b { get { return Zero; } }
        public static BigNumber _6EB { get { return Zero; } }
        public static BigNumber _hBC { get { return One; } }
        public static BigNumber _35c { get { return One; } }
        public static BigNumber _OSC { get { return One; } }

        private BigNumber(System.Numerics.BigInteger number)
        {
            value = number;
        }

        /// <summary>
        /// Sign and big-endian magnitude; a sign of 0 or a null magnitude gives zero, a negative
        /// sign a negative value.
        /// </summary>
        public BigNumber(int sign, byte[] magnitude)
        {
            value = sign == 0 || magnitude == null ? System.Numerics.BigInteger.Zero : FromMagnitude(magnitude, 0, magnitude.Length);
            if (sign < 0)
            {
                value = -value;
            }
        }

        /// <summary>
        /// A uniformly random value in [0, 2^bitLength).
        /// </summary>
        public BigNumber(int bitLength, Random random)
        {
            if (bitLength < 0)
            {
                throw new ArgumentException("bit length must be non-negative");
            }
            value = RandomBits(bitLength, random);
        }

        /// <summary>
        /// A random probable prime of exactly bitLength bits.
        /// </summary>
        public BigNumber(int bitLength, int certainty, Random random)
        {
            if (bitLength < 2)
            {
                throw new ArithmeticException("bit length must be at least 2");
            }
            System.Numerics.BigInteger top = System.Numerics.BigInteger.One << (bitLength - 1);
            while (true)
            {
                System.Numerics.BigInteger candidate = RandomBits(bitLength, random) | top;
                if (bitLength > 2)
                {
                    candidate |= System.Numerics.BigInteger.One;
                }
                if (IsProbablePrime(candidate, certainty))
                {
                    value = candidate;
                    return;
                }
            }
        }

        public BigNumber(string text) : this(text, 10)
        {
        }

        /// <summary>
        /// Digits of the given radix (2 to 36) with an optional leading minus sign.
        /// </summary>
        public BigNumber(string text, int radix)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            if (radix < 2 || radix > 36)
            {
                throw new FormatException("radix out of range");
            }
            int index = 0;
            bool negative = false;
            if (text.Length > 0 && (text[0] == '-' || text[0] == '+'))
            {
                negative = text[0] == '-';
                index = 1;
            }
            if (index >= text.Length)
            {
                throw new FormatException("zero length number");
            }
            System.Numerics.BigInteger result = System.Numerics.BigInteger.Zero;
            for (; index < text.Length; index++)
            {
                int digit = DigitOf(text[index]);
                if (digit < 0 || digit >= radix)
                {
                    throw new FormatException("illegal digit '" + text[index] + "'");
                }
                result = result * radix + digit;
            }
            value = negative ? -result : result;
        }

        public static BigNumber ValueOf(long number)
        {
            return new BigNumber(new System.Numerics.BigInteger(number));
        }

        public static BigNumber _nU(long number) { return ValueOf(number); }
        public static BigNumber _1M(long number) { return ValueOf(number); }
        public static BigNumber _RTA(long number) { return ValueOf(number); }

        public BigNumber Add(BigNumber other) { return new BigNumber(value + other.value); }
        public BigNumber _KVA(BigNumber other) { return Add(other); }
        public BigNumber _bYA(BigNumber other) { return Add(other); }
        public BigNumber _xMA(BigNumber other) { return Add(other); }

        public BigNumber Subtract(BigNumber other) { return new BigNumber(value - other.value); }
        public BigNumber _oN(BigNumber other) { return Subtract(other); }
        public BigNumber _59C(BigNumber other) { return Subtract(other); }
        public BigNumber _QTc(BigNumber other) { return Subtract(other); }

        public BigNumber Multiply(BigNumber other) { return new BigNumber(value * other.value); }
        public BigNumber _kA(BigNumber other) { return Multiply(other); }
        public BigNumber _CbC(BigNumber other) { return Multiply(other); }
        public BigNumber _20C(BigNumber other) { return Multiply(other); }

        /// <summary>
        /// Quotient truncated toward zero.
        /// </summary>
        public BigNumber Divide(BigNumber other) { return new BigNumber(System.Numerics.BigInteger.Divide(value, other.value)); }
        public BigNumber _LOB(BigNumber other) { return Divide(other); }
        public BigNumber _Tjd(BigNumber other) { return Divide(other); }

        /// <summary>
        /// Remainder with the sign of this value.
        /// </summary>
        public BigNumber Remainder(BigNumber other) { return new BigNumber(System.Numerics.BigInteger.Remainder(value, other.value)); }

        /// <summary>
        /// Residue in [0, modulus); the modulus must be positive.
        /// </summary>
        public BigNumber Mod(BigNumber modulus)
        {
            if (modulus.value.Sign <= 0)
            {
                throw new ArithmeticException("modulus must be positive");
            }
            return new BigNumber(Reduce(value, modulus.value));
        }
        public BigNumber _ZnA(BigNumber modulus) { return Mod(modulus); }
        public BigNumber _AFC(BigNumber modulus) { return Mod(modulus); }
        public BigNumber _sr(BigNumber modulus) { return Mod(modulus); }

        /// <summary>
        /// this^exponent mod modulus; a negative exponent raises the inverse.
        /// </summary>
        public BigNumber ModPow(BigNumber exponent, BigNumber modulus)
        {
            if (modulus.value.Sign <= 0)
            {
                throw new ArithmeticException("modulus must be positive");
            }
            System.Numerics.BigInteger number = Reduce(value, modulus.value);
            System.Numerics.BigInteger power = exponent.value;
            if (power.Sign < 0)
            {
                number = Inverse(number, modulus.value);
                power = -power;
            }
            return new BigNumber(System.Numerics.BigInteger.ModPow(number, power, modulus.value));
        }
        public BigNumber _GoA(BigNumber exponent, BigNumber modulus) { return ModPow(exponent, modulus); }
        public BigNumber _IQb(BigNumber exponent, BigNumber modulus) { return ModPow(exponent, modulus); }
        public BigNumber _UAc(BigNumber exponent, BigNumber modulus) { return ModPow(exponent, modulus); }

        /// <summary>
        /// The x in [0, modulus) with this * x = 1 mod modulus; throws when there is none.
        /// </summary>
        public BigNumber ModInverse(BigNumber modulus)
        {
            if (modulus.value.Sign <= 0)
            {
                throw new ArithmeticException("modulus must be positive");
            }
            return new BigNumber(Inverse(Reduce(value, modulus.value), modulus.value));
        }
        public BigNumber _oIc(BigNumber modulus) { return ModInverse(modulus); }
        public BigNumber _7ZB(BigNumber modulus) { return ModInverse(modulus); }

        public BigNumber Gcd(BigNumber other) { return new BigNumber(System.Numerics.BigInteger.GreatestCommonDivisor(value, other.value)); }
        public BigNumber _5NC(BigNumber other) { return Gcd(other); }
        public BigNumber _5Ec(BigNumber other) { return Gcd(other); }

        public BigNumber Pow(int exponent)
        {
            if (exponent < 0)
            {
                throw new ArithmeticException("negative exponent");
            }
            return new BigNumber(System.Numerics.BigInteger.Pow(value, exponent));
        }
        public BigNumber _NEb(int exponent) { return Pow(exponent); }

        public BigNumber ShiftLeft(int bits) { return new BigNumber(value << bits); }

        public int CompareTo(BigNumber other) { return value.CompareTo(other.value); }
        public int _vFA(BigNumber other) { return CompareTo(other); }
        public int _GTb(BigNumber other) { return CompareTo(other); }
        public int _bsc(BigNumber other) { return CompareTo(other); }

        /// <summary>
        /// -1, 0 or 1.
        /// </summary>
        public int SignValue() { return value.Sign; }
        public int _W6B() { return SignValue(); }
        public int _gW() { return SignValue(); }

        /// <summary>
        /// Bits in the minimal two's-complement form, without the sign bit.
        /// </summary>
        public int BitLength()
        {
            System.Numerics.BigInteger magnitude = value.Sign < 0 ? -value - 1 : value;
            int bits = 0;
            byte[] bytes = magnitude.ToByteArray();
            int top = bytes.Length - 1;
            while (top >= 0 && bytes[top] == 0)
            {
                top--;
            }
            if (top < 0)
            {
                return 0;
            }
            bits = top * 8;
            for (int b = bytes[top]; b != 0; b >>= 1)
            {
                bits++;
            }
            return bits;
        }
        public int GetBitLength() { return BitLength(); }
        public int _4v() { return BitLength(); }
        public int _tzC() { return BitLength(); }
        public int _TYC() { return BitLength(); }

        /// <summary>
        /// Bit n of the two's-complement form.
        /// </summary>
        public bool TestBit(int n)
        {
            if (n < 0)
            {
                throw new ArithmeticException("bit address less than zero");
            }
            return !((value >> n) & System.Numerics.BigInteger.One).IsZero;
        }
        public bool _8kC(int n) { return TestBit(n); }
        public bool _GiB(int n) { return TestBit(n); }

        /// <summary>
        /// Miller-Rabin with certainty/2 random bases (at least one), after trial division.
        /// </summary>
        public bool IsProbablePrime(int certainty)
        {
            return IsProbablePrime(System.Numerics.BigInteger.Abs(value), certainty);
        }
        public bool _QL(int certainty) { return IsProbablePrime(certainty); }
        public bool _ZkC(int certainty) { return IsProbablePrime(certainty); }
        public bool _cc(int certainty) { return IsProbablePrime(certainty); }

        /// <summary>
        /// The low 32 bits of the two's-complement form.
        /// </summary>
        public int IntValue() { return (int)(long)(value & uint.MaxValue); }
        public int _vr() { return IntValue(); }

        /// <summary>
        /// Minimal big-endian two's complement, as a DER or SSH integer carries it.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = value.ToByteArray();
            Array.Reverse(bytes);
            return bytes;
        }
        public byte[] GetBytes() { return ToByteArray(); }
        public byte[] _e3() { return ToByteArray(); }
        public byte[] _yIC() { return ToByteArray(); }

        /// <summary>
        /// Big-endian magnitude with no sign byte; zero gives an empty array.
        /// </summary>
        public byte[] ToByteArrayUnsigned()
        {
            byte[] bytes = System.Numerics.BigInteger.Abs(value).ToByteArray();
            int length = bytes.Length;
            while (length > 0 && bytes[length - 1] == 0)
            {
                length--;
            }
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = bytes[length - 1 - i];
            }
            return result;
        }

        public override string ToString()
        {
            return value.ToString();
        }

        /// <summary>
        /// Lower-case digits of the given radix with a leading minus sign when negative.
        /// </summary>
        public string ToString(int radix)
        {
            if (radix < 2 || radix > 36)
            {
                radix = 10;
            }
            if (radix == 10)
            {
                return value.ToString();
            }
            System.Numerics.BigInteger rest = System.Numerics.BigInteger.Abs(value);
            if (rest.IsZero)
            {
                return "0";
            }
            StringBuilder digits = new StringBuilder();
            while (!rest.IsZero)
            {
                System.Numerics.BigInteger digit;
                rest = System.Numerics.BigInteger.DivRem(rest, radix, out digit);
                digits.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)digit]);
            }
            if (value.Sign < 0)
            {
                digits.Insert(0, '-');
            }
            return digits.ToString();
        }
        public string ToRadixString(int radix) { return ToString(radix); }

        public override bool Equals(object obj)
        {
            BigNumber other = obj as BigNumber;
            return other != null && value.Equals(other.value);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        private static System.Numerics.BigInteger FromMagnitude(byte[] bytes, int offset, int count)
        {
            byte[] little = new byte[count + 1];
            for (int i = 0; i < count; i++)
            {
                little[i] = bytes[offset + count - 1 - i];
            }
            return new System.Numerics.BigInteger(little);
        }

        private static System.Numerics.BigInteger Reduce(System.Numerics.BigInteger number, System.Numerics.BigInteger modulus)
        {
            System.Numerics.BigInteger residue = System.Numerics.BigInteger.Remainder(number, modulus);
            return residue.Sign < 0 ? residue + modulus : residue;
        }

        private static System.Numerics.BigInteger Inverse(System.Numerics.BigInteger number, System.Numerics.BigInteger modulus)
        {
            System.Numerics.BigInteger oldR = number, r = modulus, oldS = System.Numerics.BigInteger.One, s = System.Numerics.BigInteger.Zero;
            while (!r.IsZero)
            {
                System.Numerics.BigInteger quotient = System.Numerics.BigInteger.Divide(oldR, r);
                System.Numerics.BigInteger next = oldR - quotient * r;
                oldR = r;
                r = next;
                next = oldS - quotient * s;
                oldS = s;
                s = next;
            }
            if (!oldR.IsOne)
            {
                throw new ArithmeticException("BigInteger not invertible.");
            }
            return Reduce(oldS, modulus);
        }

        private static System.Numerics.BigInteger RandomBits(int bitLength, Random random)
        {
            byte[] bytes = new byte[(bitLength + 7) / 8];
            random.NextBytes(bytes);
            if (bytes.Length > 0)
            {
                int excess = bytes.Length * 8 - bitLength;
                bytes[0] &= (byte)(0xFF >> excess);
            }
            return FromMagnitude(bytes, 0, bytes.Length);
        }

        private static readonly int[] SmallPrimes = { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97 };

        private static bool IsProbablePrime(System.Numerics.BigInteger number, int certainty)
        {
            if (certainty <= 0)
            {
                return true;
            }
            if (number < 2)
            {
                return false;
            }
            foreach (int prime in SmallPrimes)
            {
                if (number == prime)
                {
                    return true;
                }
                if ((number % prime).IsZero)
                {
                    return false;
                }
            }
            System.Numerics.BigInteger minusOne = number - 1;
            System.Numerics.BigInteger odd = minusOne;
            int twos = 0;
            while (odd.IsEven)
            {
                odd >>= 1;
                twos++;
            }
            int bits = new BigNumber(number).BitLength();
            Random random = new Random();
            int rounds = Math.Max(1, (certainty + 1) / 2);
            for (int round = 0; round < rounds; round++)
            {
                System.Numerics.BigInteger witness;
                do
                {
                    witness = RandomBits(bits, random);
                }
                while (witness < 2 || witness >= minusOne);
                System.Numerics.BigInteger x = System.Numerics.BigInteger.ModPow(witness, odd, number);
                if (x.IsOne || x == minusOne)
                {
                    continue;
                }
                bool composite = true;
                for (int i = 1; i < twos && composite; i++)
                {
                    x = System.Numerics.BigInteger.ModPow(x, 2, number);
                    if (x == minusOne)
                    {
                        composite = false;
                    }
                    else if (x.IsOne)
                    {
                        break;
                    }
                }
                if (composite)
                {
                    return false;
                }
            }
            return true;
        }

        private static int DigitOf(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'z')
            {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'Z')
            {
                return c - 'A' + 10;
            }
            return -1;
        }
    }
}
