/*
 * Generates the Salsa20 or XSalsa20 keystream and XORs it into caller buffers in place. Initialize
 * builds the 16-word state from the key, IV and counter through SetupKey. ProcessBytes then walks
 * the keystream, making a new 64-byte block at each block boundary and advancing the 64-bit
 * counter held in state words 8 and 9. position is kept between calls, so data split over several
 * calls gets the same keystream as one call. Initialize must run before ProcessBytes.
 */
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Salsa20 and XSalsa20.
    /// </summary>
    internal class Salsa20Stream
    {
        // common
        public const int DefaultRounds = 20;
        public const int ShortKeyLength = 16;
        public const int ZeroValue = 0;
        public const int OneValue = 1;
        /// <summary>
        /// state is the cipher input block. workingState and keyStream are scratch space for the
        /// core, and keyStream also keeps the current block so a later call can continue partway
        /// through it.
        /// </summary>
        private uint[] state = new uint[ShortKeyLength];
        private uint[] workingState = new uint[ShortKeyLength];
        private byte[] keyStream = new byte[ShortKeyLength * 4];
        // "expand 32-byte k" as uints.
        private static uint[] Sigma = {
            0x61707865, 0x3320646e, 0x79622d32, 0x6b206574
        };
        // "expand 16-byte k" as uints.
        private static uint[] Tau = {
            0x61707865, 0x3120646e, 0x79622d36, 0x6b206574
        };
        private int rounds = DefaultRounds;

        private int position; // 0-63

        private int variant = 1; // 0/1 - Salsa20/XSalsa20

        public Salsa20Stream()
        {
        }

        /// <summary>
        /// Returns the variant field, which Initialize sets to the mode, not the block counter held
        /// in state words 8 and 9.
        /// </summary>
        public int GetCounter()
        {
            return variant;
        }

        public void SetCounter(int value)
        {
            variant = value;
        }

        /// <summary>
        /// A mode of 1 selects XSalsa20; SetupKey treats any other value as Salsa20.
        /// </summary>
        public void Initialize(byte[] key, byte[] iv, ulong counter, int roundCount, int mode)
        {
            SetupKey(state, key, iv, counter, mode);

            variant = mode;
            rounds = roundCount;
            position = 0;
        }

        public void ProcessBytes(byte[] data)
        {
            XorKeyStream(data, state, workingState, keyStream, position, rounds);

            // Keeping position modulo 64 lets the next call resume inside the current block, e.g.
            // 10 bytes and then 60 bytes leave position at 6.
            position += data.Length;
            position &= 63;
        }

        public void ProcessInput(byte[] data)
        {
            ProcessBytes(data);
        }

        private static void Salsa20Core(int roundCount, uint[] input, uint[] x, byte[] output)
        {
            System.Array.Copy(input, 0, x, 0, ShortKeyLength);
            // Each pass is a column round followed by a row round, so 20 rounds means 10 passes.
            // An odd count such as 7 still runs 4 passes, which is 8 rounds.
            for (int round = roundCount; round > 0; round -= 2)
            {
                x[4] ^= RotateLeft(x[0] + x[12], 7);
                x[8] ^= RotateLeft(x[4] + x[0], 9);
                x[12] ^= RotateLeft(x[8] + x[4], 13);
                x[0] ^= RotateLeft(x[12] + x[8], 18);
                x[9] ^= RotateLeft(x[5] + x[1], 7);
                x[13] ^= RotateLeft(x[9] + x[5], 9);
                x[1] ^= RotateLeft(x[13] + x[9], 13);
                x[5] ^= RotateLeft(x[1] + x[13], 18);
                x[14] ^= RotateLeft(x[10] + x[6], 7);
                x[2] ^= RotateLeft(x[14] + x[10], 9);
                x[6] ^= RotateLeft(x[2] + x[14], 13);
                x[10] ^= RotateLeft(x[6] + x[2], 18);
                x[3] ^= RotateLeft(x[15] + x[11], 7);
                x[7] ^= RotateLeft(x[3] + x[15], 9);
                x[11] ^= RotateLeft(x[7] + x[3], 13);
                x[15] ^= RotateLeft(x[11] + x[7], 18);
                x[1] ^= RotateLeft(x[0] + x[3], 7);
                x[2] ^= RotateLeft(x[1] + x[0], 9);
                x[3] ^= RotateLeft(x[2] + x[1], 13);
                x[0] ^= RotateLeft(x[3] + x[2], 18);
                x[6] ^= RotateLeft(x[5] + x[4], 7);
                x[7] ^= RotateLeft(x[6] + x[5], 9);
                x[4] ^= RotateLeft(x[7] + x[6], 13);
                x[5] ^= RotateLeft(x[4] + x[7], 18);
                x[11] ^= RotateLeft(x[10] + x[9], 7);
                x[8] ^= RotateLeft(x[11] + x[10], 9);
                x[9] ^= RotateLeft(x[8] + x[11], 13);
                x[10] ^= RotateLeft(x[9] + x[8], 18);
                x[12] ^= RotateLeft(x[15] + x[14], 7);
                x[13] ^= RotateLeft(x[12] + x[15], 9);
                x[14] ^= RotateLeft(x[13] + x[12], 13);
                x[15] ^= RotateLeft(x[14] + x[13], 18);
            }

            // Adds the input back word by word and writes the 16 words little-endian into the
            // 64-byte output.
            for (int i = 0; i < ShortKeyLength; i++)
            {
                x[i] += input[i];
                WriteUInt32(x[i], output, i * 4);
            }
        }

        private static void SetupKey(uint[] input, byte[] key, byte[] iv, ulong counter, int mode)
        {
            //
            // Set constants
            //
            bool isXSalsa = mode == 1; // XSalsa20?

            // Salsa20 takes a 16- or 32-byte key and an 8-byte IV; XSalsa20 takes only a 32-byte
            // key and a 24-byte IV.
            if (!isXSalsa && key.Length != 32 && key.Length != ShortKeyLength)
            {
                throw new CryptographicException("salsa20 requires a 128 or 256 bit key");
            }

            if (isXSalsa && key.Length != 32)
            {
                throw new CryptographicException("xsalsa20 requires a 256 bit key");
            }

            if (!isXSalsa && iv.Length != 8)
            {
                throw new CryptographicException("salsa20 requires exactly 64 bit iv");
            }

            if (isXSalsa && iv.Length != 24)
            {
                throw new CryptographicException("xsalsa20 requires exactly 192 bit iv");
            }

            // The constants go in words 0, 5, 10 and 15: a 16-byte key uses Tau and a 32-byte key
            // uses Sigma.
            bool shortKey = key.Length == ShortKeyLength;
            for (int i = 0; i < 4; i++)
            {
                input[i * 5] = shortKey ? Tau[i] : Sigma[i];
            }

            //
            // Key
            //
            input[1] = ReadUInt32(key, 0);
            input[2] = ReadUInt32(key, 4);

            input[3] = ReadUInt32(key, 8);

            input[4] = ReadUInt32(key, 12);
            // A 16-byte key fills both key halves, words 1-4 and 11-14, with the same four words.
            if (shortKey)
            {
                input[11] = ReadUInt32(key, 0);

                input[12] = ReadUInt32(key, 4);

                input[13] = ReadUInt32(key, 8);

                input[14] = ReadUInt32(key, 12);
            }
            else
            { /* kbits == 256 */

                // ShortKeyLength and DefaultRounds act here as byte offsets 16 and 20.
                input[11] = ReadUInt32(key, ShortKeyLength);

                input[12] = ReadUInt32(key, DefaultRounds);

                input[13] = ReadUInt32(key, 24);

                input[14] = ReadUInt32(key, 28);
            }

            //
            // IV
            //
            input[6] = ReadUInt32(iv, 0);

            input[7] = ReadUInt32(iv, 4);

            // This uses Salsa20 (8-byte) counter for XSalsa20
            input[8] = (uint)counter;
            // The low 32 bits of the counter go in word 8 and the high 32 bits in word 9, the pair
            // that IncrementCounter advances.
            input[9] = (uint)(counter >> 32);

            if (!isXSalsa)
            {
                return;
            }

            //
            // XSalsa20 specific
            // Handle 192-bit nonce with HSalsa20
            //
            // Section 2.2 from XSalsa20 whitepaper
            input[8] = ReadUInt32(iv, 8);
            // IV bytes 8-15 take the counter slots for now, so the first 16 IV bytes feed the key
            // derivation.
            input[9] = ReadUInt32(iv, 12);

            uint[] hState = new uint[ShortKeyLength];
            // Salsa20Core adds the input back, so subtracting input[i] below recovers the raw
            // mixed words. Words 0, 5, 10, 15, 6, 7, 8 and 9 of the result become the new 32-byte
            // key.
            Salsa20Core(DefaultRounds, input, hState, new byte[64]);
            input[1] = hState[0] - input[0];
            input[2] = hState[5] - input[5];
            input[3] = hState[10] - input[10];
            input[4] = hState[15] - input[15];
            input[11] = hState[6] - input[6];
            input[12] = hState[7] - input[7];
            input[13] = hState[8] - input[8];
            input[14] = hState[9] - input[9];
            // The last 8 IV bytes (offsets 16 and 20) become the ordinary nonce and the counter is
            // restored. The result is a plain Salsa20 state under the derived key.
            input[6] = ReadUInt32(iv, ShortKeyLength);
            input[7] = ReadUInt32(iv, DefaultRounds);
            input[8] = (uint)counter;
            input[9] = (uint)(counter >> 32);
        }

        internal static void XorKeyStream(byte[] data, uint[] input, uint[] x, byte[] output, int offset, int roundCount)
        {
            for (int index, i = 0; i < data.Length; i++)
            {
                // A block is made when the index reaches a boundary, before the byte is used. So a
                // call starting at position 0 always makes a fresh block, and the counter is
                // advanced right after for the next one.
                index = (i + offset) % 64;

                if (index == 0)
                {
                    Salsa20Core(roundCount, input, x, output);
                    IncrementCounter(input);
                }
                data[i] = (byte)(output[index] ^ data[i]);
            }
        }

        // From little endian
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            // ShortKeyLength serves as the 16-bit shift for the third byte, here and in
            // WriteUInt32.
            return (uint)(buffer[offset] & 0xff | (buffer[offset + 1] << 8) & 0xff00
                | (buffer[offset + 2] << ShortKeyLength) & 0xff0000 | (buffer[offset + 3] << 24) & 0xff000000);
        }

        // To little endian
        private static void WriteUInt32(uint value, byte[] buffer, int offset)
        {
            buffer[offset++] = (byte)value;
            buffer[offset++] = (byte)(value >> 8);
            buffer[offset++] = (byte)(value >> ShortKeyLength);
            buffer[offset] = (byte)(value >> 24);
        }

        private static uint RotateLeft(uint value, int shift)
        {
            // C# masks a uint shift count to its low 5 bits, so -shift acts as 32 - shift, e.g. a
            // shift of 7 gives a right shift of 25.
            return value << shift | value >> -shift;
        }

        private static void IncrementCounter(uint[] input)
        {
            // Word 8 is the low half of the counter; when it wraps from 0xFFFFFFFF to 0, the carry
            // goes into word 9.
            if (++input[8] == 0)
            {
                ++input[9];
            }
        }
    }
}
