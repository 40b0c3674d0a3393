/*
 * Implements AES-GCM authenticated encryption as a sequence of phases over a shared DigestState,
 * whose AES schedule and round count must already be set. Initialize derives the hash subkey by
 * encrypting a zero block and builds a 16-entry table of its multiples. UpdateHeader then takes
 * the nonce, and BeginData fixes the initial counter block on its first call and hashes additional
 * data. ProcessData switches to counter mode and hashes the ciphertext, and ComputeTag closes the
 * hash and masks it with the encrypted initial counter. blockOffset records the phase, and
 * bitLength counts pending bytes of a partial block between calls.
 */
using System;

namespace Certificates
{
    internal class GcmMode : CbcMacAlgorithm
    {
        /// <summary>
        /// blockOffset holds one of these three values: 0 while the nonce is taken, 1 while
        /// additional data is hashed, and 2 while text is processed.
        /// </summary>
        public const int PhaseHeader = 0;
        public const int PhaseData = 1;
        public const int PhaseTag = 2;

        /// <summary>
        /// Prepares a state for a new message. schedule and roundCount must be set first, because
        /// the hash table comes from encrypting under them. isFinal starts true and stays true
        /// while at most 12 nonce bytes have arrived.
        /// </summary>
        internal static void Initialize(DigestState state)
        {
            state.inputBuffer = new byte[16];
            state.outputBuffer = new byte[16];
            state.tagBuffer = new byte[16];
            state.saltBuffer = new byte[16];
            state.bitLength = 0;
            state.blockOffset = 0;
            state.isFinal = true;
            state.totalLength = 0;
            state.extraBits = 0;
            state.stateWords = new ulong[16];
            state.constantWords = new ulong[16];
            state.pendingByte = null;

            // IncrementCounter decrements this on each call and throws once it has reached zero.
            state.lastIndex = -1;

            InitializeHashTable(state);
        }

        /// <summary>
        /// Encrypts a zero block to get H. It stores H times each 4-bit value n, with the high
        /// halves in constantWords and the low halves in stateWords.
        /// </summary>
        private static void InitializeHashTable(DigestState state)
        {
            byte[] hashKey = new byte[16];
            AesCore.EncryptBlock(hashKey, state.schedule, state.roundCount);

            ulong high = ReadUInt32(hashKey, 0);
            ulong low = ReadUInt32(hashKey, 4);
            ulong reduction;
            // upper holds the first eight bytes of H and lower the last eight.
            ulong upper = (high << 32) | low;
            high = ReadUInt32(hashKey, 8);
            low = ReadUInt32(hashKey, 12);
            ulong lower = (high << 32) | low;

            // In GCM bit order the first coefficient is the top bit, so index 8 (binary 1000) is H
            // itself.
            state.stateWords![8] = lower;
            state.constantWords![8] = upper;
            for (int i = 4; i > 0; i >>= 1)
            {
                // Each pass shifts the 128-bit value right by one bit, which multiplies by x. If a
                // bit fell off the low end, it XORs 3774873600 (0xE1000000), moved up 32 bits,
                // into the top byte. This yields entries 4, 2 and 1.
                reduction = (lower & 1) * 3774873600;
                lower = (upper << 63) | (lower >> 1);
                upper = (upper >> 1) ^ (reduction << 32);
                state.stateWords[i] = lower;
                state.constantWords![i] = upper;
            }
            // Fills the sums: entry step + j is entry step XOR entry j. For example, entry 5 =
            // entry 4 ^ entry 1. Entry 0 stays zero from allocation.
            for (int step = 2; step <= 8; step *= 2)
            {
                lower = state.stateWords[step];
                upper = state.constantWords![step];
                for (int j = 0; j < step; j++)
                {
                    state.stateWords[step + j] = lower ^ state.stateWords[j];
                    state.constantWords![step + j] = upper ^ state.constantWords![j];
                }
            }
        }

        /// <summary>
        /// Feeds nonce bytes and may be called repeatedly in phase 0. Whole aligned blocks are
        /// hashed at once. Leftover bytes collect in saltBuffer, either for direct use as the
        /// counter block or for hashing later.
        /// </summary>
        public static void UpdateHeader(DigestState state, byte[] data)
        {
            if (state.blockOffset != 0)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid call.");
            }
            if (state.bitLength < 0 || state.bitLength >= 16)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            if (data == null)
            {
                data = new byte[0];
            }
            // Once more than 12 nonce bytes have been seen, BeginData must hash the nonce instead
            // of using it directly. For example, two 8-byte calls give 16 > 12 on the second call.
            if ((data.Length + state.bitLength) > 12)
            {
                state.isFinal = false;
            }
            int index = 0, position = 0;
            // The bulk path runs only when no bytes are pending, which keeps blocks aligned.
            // data.Length & -16 rounds down to a multiple of 16, so 37 becomes 32.
            if (state.bitLength == 0)
            {
                index = 0;
                for (; index < (data.Length & -16); index += 16)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        state.inputBuffer[j] ^= data[index + j];
                    }
                    MultiplyH(state, state.inputBuffer);
                    state.totalLength += 128;
                }
                position += index;
            }
            for (; index < data.Length; index++)
            {
                state.saltBuffer[state.bitLength] = data[position];
                position++;
                state.bitLength++;
                if (state.bitLength == 16)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        state.inputBuffer[j] ^= state.saltBuffer[j];
                    }
                    MultiplyH(state, state.inputBuffer);
                    state.bitLength = 0;
                    state.totalLength += 128;
                }
            }
        }

        /// <summary>
        /// The first call, in phase 0, builds the initial counter block J0 and moves to phase 1.
        /// Every call then hashes data as additional data, carrying partial bytes in inputBuffer.
        /// </summary>
        public static void BeginData(DigestState state, byte[] data)
        {
            if (state.bitLength > 16 || state.bitLength < 0)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            int index, position;
            if (state.blockOffset == 0)
            {
                // With exactly 12 nonce bytes, J0 is the nonce followed by a 32-bit 1.
                if (state.isFinal && state.bitLength == 12)
                {
                    Array.Copy(state.saltBuffer!, 0, state.outputBuffer!, 0, 12);
                    state.outputBuffer[12] = 0;
                    state.outputBuffer[13] = 0;
                    state.outputBuffer[14] = 0;
                    state.outputBuffer[15] = 1;
                }
                else
                {
                    // Otherwise GHASH finishes over the nonce. Pending bytes are XORed into the
                    // accumulator, which pads the rest with zeros. A block of 64 zero bits and the
                    // nonce length in bits follows. A 20-byte nonce gives 128 + 32 = 160.
                    for (int i = 0; i < state.bitLength; i++)
                    {
                        state.inputBuffer[i] ^= state.saltBuffer![i];
                    }
                    if (state.bitLength > 0)
                    {
                        state.totalLength += state.bitLength * 8;
                        MultiplyH(state, state.inputBuffer);
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        state.saltBuffer[i] = 0;
                    }
                    WriteUInt32((uint)(state.totalLength >> 32), state.saltBuffer, 8);
                    WriteUInt32((uint)state.totalLength, state.saltBuffer, 12);
                    for (int i = 0; i < 16; i++)
                    {
                        state.inputBuffer[i] ^= state.saltBuffer[i];
                    }
                    MultiplyH(state, state.inputBuffer);
                    Array.Copy(state.inputBuffer!, 0, state.outputBuffer!, 0, 16);
                    // The accumulator restarts at zero for the additional data and ciphertext.
                    state.inputBuffer = new byte[16];
                }
                // J0 is kept in tagBuffer for ComputeTag. totalLength now starts counting
                // additional-data bits.
                Array.Copy(state.outputBuffer!, 0, state.tagBuffer!, 0, 16);
                state.saltBuffer = new byte[16];
                state.bitLength = 0;
                state.totalLength = 0;
                state.blockOffset = 1;
            }
            // Rejects calls once ProcessData has moved the state to phase 2.
            if (state.blockOffset != 1 || state.bitLength >= 16)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            if (data == null)
            {
                data = new byte[0];
            }
            index = 0;
            position = 0;
            if (state.bitLength == 0)
            {
                index = 0;
                for (; index < (data.Length & -16); index += 16)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        state.inputBuffer[j] ^= data[index + j];
                    }
                    MultiplyH(state, state.inputBuffer);
                    state.totalLength += 128;
                }
                position += index;
            }
            for (; index < data.Length; index++)
            {
                // Partial bytes go straight into the accumulator and are hashed as soon as 16
                // accumulate, so bitLength leaves this method below 16.
                state.inputBuffer[state.bitLength] ^= data[position];
                position++;
                state.bitLength++;
                if (state.bitLength == 16)
                {
                    MultiplyH(state, state.inputBuffer);
                    state.bitLength = 0;
                    state.totalLength += 128;
                }
            }
        }

        /// <summary>
        /// The length of plainText sets how many bytes are processed. Encrypting reads plainText
        /// and writes cipherText; decrypting does the reverse. cipherText must be at least as long
        /// as plainText.
        /// </summary>
        public static void ProcessData(DigestState state, byte[] plainText, byte[] cipherText, bool encrypt)
        {
            if (state.bitLength > 16 || state.bitLength < 0)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            // On the first call, this closes the additional data, moves the counter from J0 to J0
            // + 1, and encrypts it as the first keystream block.
            if (state.blockOffset == 1)
            {
                if (state.bitLength > 0)
                {
                    state.totalLength += state.bitLength * 8;
                    MultiplyH(state, state.inputBuffer);
                }
                IncrementCounter(state);
                Array.Copy(state.outputBuffer!, 0, state.saltBuffer!, 0, 16);
                AesCore.EncryptBlock(state.saltBuffer!, state.schedule, state.roundCount);
                state.bitLength = 0;
                state.blockOffset = 2;
            }
            if (state.blockOffset != 2)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            if (plainText == null)
            {
                plainText = new byte[0];
            }
            int index = 0;
            if (state.bitLength == 0)
            {
                if (encrypt)
                {
                    index = 0;
                    for (; index < (plainText.Length & -16); index += 16)
                    {
                        for (int j = 0; j < 16; j++)
                        {
                            // The ciphertext is written first and then hashed, so GHASH always
                            // covers ciphertext.
                            cipherText[index + j] = (byte)(plainText[index + j] ^ state.saltBuffer![j]);
                            state.inputBuffer[j] ^= cipherText[index + j];
                        }
                        // After each full block the next keystream block is prepared at once, so
                        // an aligned call ends with bitLength at 0.
                        state.extraBits += 128;
                        MultiplyH(state, state.inputBuffer);
                        IncrementCounter(state);
                        Array.Copy(state.outputBuffer!, 0, state.saltBuffer, 0, 16);
                        AesCore.EncryptBlock(state.saltBuffer, state.schedule, state.roundCount);
                    }
                }
                else
                {
                    index = 0;
                    for (; index < (plainText.Length & -16); index += 16)
                    {
                        for (int j = 0; j < 16; j++)
                        {
                            // Ciphertext is hashed before the plaintext is written, so passing the
                            // same array for both still hashes ciphertext.
                            state.inputBuffer[j] ^= cipherText[index + j];
                            plainText[index + j] = (byte)(cipherText[index + j] ^ state.saltBuffer![j]);
                        }
                        state.extraBits += 128;
                        MultiplyH(state, state.inputBuffer);
                        IncrementCounter(state);
                        Array.Copy(state.outputBuffer!, 0, state.saltBuffer, 0, 16);
                        AesCore.EncryptBlock(state.saltBuffer, state.schedule, state.roundCount);
                    }
                }
            }
            // Here a new keystream block is made only when a byte arrives after 16 were used.
            // bitLength can therefore end at 16 with that block not yet hashed, which is why the
            // range checks allow 16.
            for (; index < plainText.Length; index++)
            {
                if (state.bitLength == 16)
                {
                    state.extraBits += 128;
                    MultiplyH(state, state.inputBuffer);
                    IncrementCounter(state);
                    Array.Copy(state.outputBuffer!, 0, state.saltBuffer!, 0, 16);
                    AesCore.EncryptBlock(state.saltBuffer!, state.schedule, state.roundCount);
                    state.bitLength = 0;
                }
                byte cipherByte;
                if (encrypt)
                {
                    cipherText[index] = (byte)(plainText[index] ^ state.saltBuffer![state.bitLength]);
                    cipherByte = cipherText[index];
                }
                else
                {
                    cipherByte = cipherText[index];
                    plainText[index] = (byte)(cipherText[index] ^ state.saltBuffer![state.bitLength]);
                }
                state.inputBuffer[state.bitLength++] ^= cipherByte;
            }
        }

        /// <summary>
        /// Finishes the message and writes up to 16 tag bytes; a shorter tag array receives a
        /// truncated tag. Afterwards the state returns to phase 0.
        /// </summary>
        public static void ComputeTag(DigestState state, byte[] tag)
        {
            if (state.bitLength > 16 || state.bitLength < 0)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            if (state.blockOffset != 2)
            {
                throw new System.Security.Cryptography.CryptographicException("Invalid arguments.");
            }
            // Flushes any pending bytes, including a full unhashed block of 16.
            if (state.bitLength > 0)
            {
                state.extraBits += state.bitLength * 8;
                MultiplyH(state, state.inputBuffer);
            }
            // Length block: additional-data bits in the first 64 bits and text bits in the last
            // 64.
            WriteUInt32((uint)(state.totalLength >> 32), state.saltBuffer!, 0);
            WriteUInt32((uint)state.totalLength, state.saltBuffer, 4);
            WriteUInt32((uint)(state.extraBits >> 32), state.saltBuffer, 8);
            WriteUInt32((uint)state.extraBits, state.saltBuffer, 12);
            for (int i = 0; i < 16; i++)
            {
                state.inputBuffer[i] ^= state.saltBuffer[i];
            }
            MultiplyH(state, state.inputBuffer);
            // The tag is E(J0) XOR the final hash value.
            Array.Copy(state.tagBuffer!, 0, state.saltBuffer, 0, 16);
            AesCore.EncryptBlock(state.saltBuffer, state.schedule, state.roundCount);
            for (int i = 0; i < 16 && i < tag.Length; i++)
            {
                tag[i] = (byte)(state.saltBuffer[i] ^ state.inputBuffer[i]);
            }
            state.blockOffset = 0;
        }

        /// <summary>
        /// Returns a ulong so that two reads can be combined into one 64-bit half.
        /// </summary>
        private static ulong ReadUInt32(byte[] buffer, int offset)
        {
            return ((ulong)(buffer[offset] << 24) & 4278190080) | ((ulong)(buffer[offset + 1] << 16) & 16711680) | ((ulong)(buffer[offset + 2] << 8) & 65280) | ((ulong)(buffer[offset + 3]) & 255);
        }

        private static void WriteUInt32(uint value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        /// <summary>
        /// Entry k is the reduction term for the four bits k shifted off the low end, placed in the
        /// top 16 bits by &lt;&lt; 48. It is linear in k: entry 3 (9312) is 7200 ^ 14400.
        /// </summary>
        private static ulong[] reductionTable = new ulong[]
        {
                      0, 7200, 14400, 9312,
                  28800, 27808, 18624, 21728,
                  57600, 64800, 55616, 50528,
                  37248, 36256, 43456, 46560
        };

        /// <summary>
        /// Replaces the 16-byte block X with X times H. It walks the nibbles from the last byte to
        /// the first, taking the low nibble before the high one. Between steps it multiplies the
        /// accumulator by x^4 and then adds the table entry for the nibble.
        /// </summary>
        private static void MultiplyH(DigestState state, byte[] block)
        {
            byte lowNibble = (byte)(block[15] & 15);
            byte highNibble;
            ulong upper;
            // The first nibble loads its table entry directly, since there is nothing to shift
            // yet.
            ulong lower = state.stateWords![lowNibble];
            upper = state.constantWords![lowNibble];
            {
                uint carry;
                int i = 15;
                for (; i >= 0; i--)
                {
                    lowNibble = (byte)(block[i] & 15);
                    highNibble = (byte)((block[i] & 255) >> 4);
                    if (i != 15)
                    {
                        // Shifts 128 bits right by four. The four bits that drop off the low end
                        // are folded back into the top through reductionTable.
                        carry = (uint)(lower & 15);
                        lower = (upper << 60) | (lower >> 4);
                        upper >>= 4;
                        upper ^= (reductionTable)[carry] << 48;
                        lower ^= state.stateWords[lowNibble];
                        upper ^= state.constantWords![lowNibble];
                    }
                    carry = (uint)(lower & 15);
                    lower = (upper << 60) | (lower >> 4);
                    upper >>= 4;
                    upper ^= (reductionTable)[carry] << 48;
                    lower ^= state.stateWords[highNibble];
                    upper ^= state.constantWords![highNibble];
                }
            }
            // Writes the product back big-endian, upper half first.
            WriteUInt32((uint)(upper >> 32), block, 0);
            WriteUInt32((uint)upper, block, 4);
            WriteUInt32((uint)(lower >> 32), block, 8);
            WriteUInt32((uint)lower, block, 12);
        }

        /// <summary>
        /// Increments the last four bytes of the counter block as a big-endian 32-bit value,
        /// stopping at the first byte that does not wrap. For example, 00 00 00 FF becomes 00 00 01
        /// 00, and FF FF FF FF becomes all zeros. Bytes 0 to 11 never change.
        /// </summary>
        private static void IncrementCounter(DigestState state)
        {
            if (state.lastIndex == 0)
            {
                throw new System.Security.Cryptography.CryptographicException("Too many blocks.");
            }
            state.lastIndex--;
            for (int i = 15; i >= 12; i--)
            {
                ref byte counterByte = ref state.outputBuffer![i];
                byte next = (byte)(counterByte + 1);
                counterByte = next;
                if ((next & 255) != 0)
                {
                    break;
                }
            }
        }
    }
}
