using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary> Cipher impl, for https://tools.ietf.org/html/rfc7539 </summary>
    internal class ChaCha20Stream
    {
        public const int StateWords = 16;
        private const int Rounds = 20;
        /// <summary>
        /// Offset into the current 64-byte keystream block, carried between calls so that split
        /// calls continue the same keystream.
        /// </summary>
        private int keystreamPosition;

        /// <summary> Byte counter as last set </summary>
        private ulong byteCounter;
        /// <summary> Sigma constant </summary>
        private static uint[] Sigma = new uint[] { 0x61707865, 0x3320646e, 0x79622d32, 0x6b206574 };
        /// <summary> Input state buffer </summary>
        private uint[] state = new uint[StateWords];
        /// <summary> Work state buffer </summary>
        private uint[] workingState = new uint[StateWords];
        /// <summary> Keystream output buffer </summary>
        private byte[] keystream = new byte[64];

        /// <summary> Empty constructor </summary>
        public ChaCha20Stream()
        {
            Reset();
        }

        /// <summary> Reset the state buffers </summary>
        public void Reset()
        {
            for (int i = 0; i < StateWords; i++)
            {
                state[i] = workingState[i] = 0;
            }

            for (int i = 0; i < 64; i++)
            {
                keystream[i] = 0;
            }

            keystreamPosition = 0;
            byteCounter = 0;
        }

        public void SetKeyNonce(byte[] key, byte[] nonce, long counter)
        {
            InitState(state, key, nonce, counter);
            keystreamPosition = 0;
        }

        /// <summary>
        /// Encrypts in place. Encryption and decryption are the same XOR with the keystream.
        /// </summary>
        public void EncryptBytes(byte[] data)
        {
            XorKeystream(data, state, workingState, keystream, keystreamPosition);
            keystreamPosition += data.Length;
            keystreamPosition = keystreamPosition % 64;
        }

        public void DecryptBytes(byte[] data)
        {
            XorKeystream(data, state, workingState, keystream, keystreamPosition);
            keystreamPosition += data.Length;
            keystreamPosition %= 64;
        }

        /// <summary>Get the byte counter as last set</summary>
        public ulong GetByteCounter()
        {
            return byteCounter;
        }

        /// <summary>
        /// Writes block-counter words straight into the state. A value that needs the high word
        /// also overwrites word 13, which holds nonce data in 12-byte-nonce mode. It always returns
        /// 0.
        /// </summary>
        public int SetByteCounter(ulong counter)
        {
            uint high = (uint)(counter >> 32), low = (uint)counter;

            if (counter > 0 && high > 0)
            {
                state[12] = low;
                state[13] = high;
            }
            else
                state[12] = low;

            byteCounter = counter;

            return 0;
        }

        /// <summary> ChaCha permutation and store.
        /// Perform ChaCha permutation on the working state buffer,
        /// add the input state and store the result as keystream </summary>
        ///
        /// <param name="rounds">ChaCha rounds</param>
        /// <param name="input">Input state array</param>
        /// <param name="working">Working state array</param>
        /// <param name="output">Output keystream</param>
        private static void ChaChaBlock(int rounds, uint[] input, uint[] working, byte[] output)
        {
            Array.Copy(input, 0, working, 0, StateWords);

            for (int round = rounds; round > 0; round -= 2)
            {
                working[0] += working[4];
                working[12] = RotateLeft(working[12] ^ working[0], 16);
                working[8] += working[12];
                working[4] = RotateLeft(working[4] ^ working[8], 12);
                working[0] += working[4];
                working[12] = RotateLeft(working[12] ^ working[0], 8);
                working[8] += working[12];
                working[4] = RotateLeft(working[4] ^ working[8], 7);
                working[1] += working[5];
                working[13] = RotateLeft(working[13] ^ working[1], 16);
                working[9] += working[13];
                working[5] = RotateLeft(working[5] ^ working[9], 12);
                working[1] += working[5];
                working[13] = RotateLeft(working[13] ^ working[1], 8);
                working[9] += working[13];
                working[5] = RotateLeft(working[5] ^ working[9], 7);
                working[2] += working[6];
                working[14] = RotateLeft(working[14] ^ working[2], 16);
                working[10] += working[14];
                working[6] = RotateLeft(working[6] ^ working[10], 12);
                working[2] += working[6];
                working[14] = RotateLeft(working[14] ^ working[2], 8);
                working[10] += working[14];
                working[6] = RotateLeft(working[6] ^ working[10], 7);
                working[3] += working[7];
                working[15] = RotateLeft(working[15] ^ working[3], 16);
                working[11] += working[15];
                working[7] = RotateLeft(working[7] ^ working[11], 12);
                working[3] += working[7];
                working[15] = RotateLeft(working[15] ^ working[3], 8);
                working[11] += working[15];
                working[7] = RotateLeft(working[7] ^ working[11], 7);
                working[0] += working[5];
                working[15] = RotateLeft(working[15] ^ working[0], 16);
                working[10] += working[15];
                working[5] = RotateLeft(working[5] ^ working[10], 12);
                working[0] += working[5];
                working[15] = RotateLeft(working[15] ^ working[0], 8);
                working[10] += working[15];
                working[5] = RotateLeft(working[5] ^ working[10], 7);
                working[1] += working[6];
                working[12] = RotateLeft(working[12] ^ working[1], 16);
                working[11] += working[12];
                working[6] = RotateLeft(working[6] ^ working[11], 12);
                working[1] += working[6];
                working[12] = RotateLeft(working[12] ^ working[1], 8);
                working[11] += working[12];
                working[6] = RotateLeft(working[6] ^ working[11], 7);
                working[2] += working[7];
                working[13] = RotateLeft(working[13] ^ working[2], 16);
                working[8] += working[13];
                working[7] = RotateLeft(working[7] ^ working[8], 12);
                working[2] += working[7];
                working[13] = RotateLeft(working[13] ^ working[2], 8);
                working[8] += working[13];
                working[7] = RotateLeft(working[7] ^ working[8], 7);
                working[3] += working[4];
                working[14] = RotateLeft(working[14] ^ working[3], 16);
                working[9] += working[14];
                working[4] = RotateLeft(working[4] ^ working[9], 12);
                working[3] += working[4];
                working[14] = RotateLeft(working[14] ^ working[3], 8);
                working[9] += working[14];
                working[4] = RotateLeft(working[4] ^ working[9], 7);
            }

            for (int i = 0; i < StateWords; i++)
            {
                WriteLe32(working[i] + input[i], output, i * 4);
            }
        }

        /// <summary> Convert 4 bytes, starting at offset to LE uint </summary>
        /// <param name="buffer">Byte array</param>
        /// <param name="offset">Start offset in array</param>
        /// <returns>uint representation of 4 bytes starting at offset</returns>
        private static uint ReadLe32(byte[] buffer, int offset)
        {
            return (((uint)buffer[offset] & 0xFF) | (((uint)buffer[offset + 1] << 8) & 0xFF00) |
                (((uint)buffer[offset + 2] << StateWords) & 0xFF0000) | (((uint)buffer[offset + 3] << 24) & 0xFF000000));
        }

        /// <summary> Stores an unsigned int as 4 litle-endian bytes </summary>
        /// <param name="value">Unsigned value</param>
        /// <param name="output">Output byte array</param>
        /// <param name="offset">Output array start offset</param>
        public static void WriteLe32(uint value, byte[] output, int offset)
        {
            output[offset++] = (byte)value;
            output[offset++] = (byte)(value >> 8);
            output[offset++] = (byte)(value >> StateWords);
            output[offset++] = (byte)(value >> 24);
        }

        /// <summary> Left rotation of value by count </summary>
        private static uint RotateLeft(uint value, int count)
        {
            // Shifts by -count are masked to 32-count, so any count from 1 to 31 rotates
            // correctly.
            return (value << count) | (value >> -count);
        }

        /// <summary> Prepare key, nonce and counter.
        /// Creates the 16 32-bit word array for use in ChaCha transform
        ///
        /// 4 words          |  constant - "expand 32-byte k" sigma
        /// 8 words          |  256-bit key
        /// 1 + 3 words      |  32-bit block counter, 96-bit nonce
        /// 2 + 2 words      |  64-bit block counter, 64-bit nonce
        ///
        /// 32-bit counter with 96-bit nonce - RFC 7539
        /// 64-bit counter with 64-bit nonce - DJB </summary>
        ///
        /// <param name="output">Empty 32-bit word array</param>
        /// <param name="key">Key byte[32]</param>
        /// <param name="nonce">IV byte[12 | 8]</param>
        /// <param name="counter">32/64-bit counter independent of IV</param>
        public static void InitState(uint[] output, byte[] key, byte[] nonce, long counter)
        {
            //sigma constant "expa" "nd 3" "2-by" "te k"
            Array.Copy(Sigma, 0, output, 0, 4);
            output[4] = ReadLe32(key, 0);
            output[5] = ReadLe32(key, 4);
            output[6] = ReadLe32(key, 8);
            output[7] = ReadLe32(key, 12);
            // StateWords (16) and Rounds (20) are used here only as byte offsets into the key.
            output[8] = ReadLe32(key, StateWords);
            output[9] = ReadLe32(key, Rounds);
            output[10] = ReadLe32(key, 24);
            output[11] = ReadLe32(key, 28);

            // Other nonce lengths leave words 12 to 15 unchanged.
            if (nonce.Length == 12)
            {
                output[12] = (uint)counter;
                output[13] = ReadLe32(nonce, 0);
                output[14] = ReadLe32(nonce, 4);
                output[15] = ReadLe32(nonce, 8);
            }
            else if (nonce.Length == 8)
            {
                output[12] = (uint)counter;
                output[13] = (uint)(counter >> 32);
                output[14] = ReadLe32(nonce, 0);
                output[15] = ReadLe32(nonce, 4);
            }
        }

        /// <summary> XOR input with instance keystream </summary>
        ///
        /// <param name="data">Input byte array</param>
        /// <param name="input">Input state of 16 words</param>
        /// <param name="working">Working state of 16 words</param>
        /// <param name="keystreamBlock">Output keystream from ChaCha 20 permutation</param>
        /// <param name="position">Position in keystream</param>
        internal static void XorKeystream(byte[] data, uint[] input, uint[] working, byte[] keystreamBlock, int position)
        {
            {
                int index;
                for (int i = 0; i < data.Length; i++)
                {
                    index = (i + position) % 64;

                    if (index == 0)
                    {
                        // When position is not 0, the first byte uses the block kept from the last
                        // call.
                        ChaChaBlock(Rounds, input, working, keystreamBlock);
                        if (++input[12] == 0)
                            throw new System.Security.Cryptography.CryptographicException("The ChaCha counter overflow.");
                    }

                    data[i] = (byte)(keystreamBlock[index] ^ data[i]);
                }
            }
        }
    }
}
