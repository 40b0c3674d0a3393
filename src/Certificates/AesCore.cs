/*
 * Implements the AES block cipher with 32-bit lookup tables that the static constructor builds
 * once. ExpandKey turns a 16, 24 or 32 byte key into an encryption schedule and an
 * equivalent-inverse decryption schedule, and returns the round count. EncryptBlock and
 * DecryptBlock then transform one 16-byte block in place, using the matching schedule and that
 * count. The tables are static and are only read after the constructor finishes, so all instances
 * and calls share them. Words are big-endian: the first byte of a column sits in the top eight
 * bits.
 */
namespace Certificates
{
    internal class AesCore : SymmetricBlockCipher
    {
        /// <summary>
        /// Forward substitution box. Its entries are byte values, stored as uint so they can be
        /// shifted into any byte lane without casts.
        /// </summary>
        private static uint[] sBox;
        /// <summary>
        /// Each entry packs the S-box output s of its index times the MixColumns column, from high
        /// to low byte as 2s, s, s, 3s. Tables 1 to 3 hold the same word rotated right by 8, 16 and
        /// 24 bits, one table per input row.
        /// </summary>
        private static uint[] encTable0;
        private static uint[] encTable1;
        private static uint[] encTable2;
        private static uint[] encTable3;
        /// <summary>
        /// Inverse of sBox, filled in the same loop, so inverseSBox[sBox[x]] == x for every byte x.
        /// </summary>
        private static uint[] inverseSBox;
        /// <summary>
        /// Entry i combines the inverse substitution with inverse MixColumns: it holds 14, 9, 13
        /// and 11 times inverseSBox[i], from high to low byte. Tables 1 to 3 are its rotations.
        /// </summary>
        private static uint[] decTable0;
        private static uint[] decTable1;
        private static uint[] decTable2;
        private static uint[] decTable3;
        /// <summary>
        /// Ten key-expansion constants, each in the top byte. They run 1, 2, 4 and so on, doubling
        /// in GF(2^8), so after 128 the last two are 27 and 54.
        /// </summary>
        private static uint[] roundConstants;

        /// <summary>
        /// keyTable0[i] is decTable0[sBox[i]], which cancels the inverse S-box inside decTable and
        /// leaves only inverse MixColumns of byte i. ExpandKey uses these tables to convert the
        /// middle round keys for decryption.
        /// </summary>
        private static uint[] keyTable0;
        private static uint[] keyTable1;
        private static uint[] keyTable2;
        private static uint[] keyTable3;

        /// <summary>
        /// Rotates a word right by one byte. For example, 0x11223344 becomes 0x44112233.
        /// </summary>
        private static uint RotateRight8(uint value)
        {
            return (value << 24) | (value >> 8);
        }

        /// <summary>
        /// Multiplies a byte by x in GF(2^8): shift left, keep eight bits, and XOR 27 when the top
        /// bit was set. For example, 128 gives 0 ^ 27 = 27, and 87 gives 174 with no reduction.
        /// </summary>
        private static uint XTime(uint value)
        {
            return ((value << 1) & 255) ^ ((value & 128) != 0 ? 27u : 0u);
        }

        /// <summary>
        /// Multiplies through logarithms: the product is the power at the sum of both logs modulo
        /// 255. Zero has no logarithm, so a zero operand returns 0 before any table is read.
        /// </summary>
        private static uint GfMultiply(uint left, uint right, uint[]? powTable, uint[] logTable)
        {
            if (left == 0 || right == 0)
            {
                return 0;
            }
            return powTable![(logTable[left] + logTable[right]) % 255];
        }

        static AesCore()
        {

            sBox = new uint[256];

            encTable0 = new uint[256];
            encTable1 = new uint[256];
            encTable2 = new uint[256];
            encTable3 = new uint[256];
            inverseSBox = new uint[256];

            decTable0 = new uint[256];
            decTable1 = new uint[256];
            decTable2 = new uint[256];
            decTable3 = new uint[256];
            roundConstants = new uint[10];

            keyTable0 = new uint[256];
            keyTable1 = new uint[256];
            keyTable2 = new uint[256];
            keyTable3 = new uint[256];

            uint i, value, temp;
            // powTable[k] holds 3 to the k, and logTable inverts it. value ^= XTime(value)
            // multiplies by 3, which generates all 255 nonzero bytes. At k = 255 the power returns
            // to 1, so logTable[1] ends as 255 rather than 0. The modulo in GfMultiply and the 255
            // - log below treat the two values alike.
            uint[] powTable = new uint[256];
            uint[] logTable = new uint[256];
            i = 0;
            value = 1;
            while (i < 256)
            {
                powTable[i] = value;
                logTable[value] = i;
                i++;
                value ^= XTime(value);
            }
            i = 0;
            value = 1;
            while (i < 10)
            {
                // The constant sits in the top byte, where the key expansion XORs it into the
                // rotated word's first byte.
                roundConstants[i] = value << 24;
                i++;
                value = XTime(value);
            }
            // Zero has no multiplicative inverse, so its entry is set directly to the affine
            // constant alone.
            sBox[0] = 99;
            inverseSBox[99] = 0;
            i = 1;
            for (; i < 256; i++)
            {
                // Takes the inverse of i as 3 to the power 255 minus log i. The loop then XORs in
                // that byte rotated left by 1, 2, 3 and 4 bits, plus 99 (the affine transform).
                // For i = 1: the inverse is 1, the rotations are 2, 4, 8 and 16, the XOR is 31,
                // and 31 ^ 99 = 124.
                value = powTable[255 - logTable[i]];
                temp = value;
                temp = ((temp << 1) | (temp >> 7)) & 255;
                value ^= temp;
                temp = ((temp << 1) | (temp >> 7)) & 255;
                value ^= temp;
                temp = ((temp << 1) | (temp >> 7)) & 255;
                value ^= temp;
                temp = ((temp << 1) | (temp >> 7)) & 255;
                value ^= temp ^ 99;
                sBox[i] = value;
                inverseSBox[value] = i;
            }
            i = 0;
            for (; i < 256; i++)
            {
                value = sBox[i];
                temp = XTime(value);
                // temp is 2s. The low byte value ^ temp is 3s and the top byte is 2s, giving the
                // column layout described on encTable0.
                encTable0[i] = value ^ temp ^ (value << 8) ^ (value << 16) ^ (temp << 24);
                encTable1[i] = RotateRight8(encTable0[i]);
                encTable2[i] = RotateRight8(encTable1[i]);
                encTable3[i] = RotateRight8(encTable2[i]);
                temp = inverseSBox[i];
                // Packs the inverse MixColumns multiples of the inverse S-box output, with 11 in
                // the low byte and 14 in the top byte.
                decTable0[i] = GfMultiply(11, temp, powTable, logTable) ^ (GfMultiply(13, temp, powTable, logTable) << 8) ^ (GfMultiply(9, temp, powTable, logTable) << 16) ^ (GfMultiply(14, temp, powTable, logTable) << 24);
                decTable1[i] = RotateRight8(decTable0[i]);
                decTable2[i] = RotateRight8(decTable1[i]);
                decTable3[i] = RotateRight8(decTable2[i]);
            }
            i = 0;
            for (; i < 256; i++)
            {
                keyTable0[i] = decTable0[sBox[i]];
                keyTable1[i] = decTable1[sBox[i]];
                keyTable2[i] = decTable2[sBox[i]];
                keyTable3[i] = decTable3[sBox[i]];
            }
        }

        /// <summary>
        /// Reads four bytes as a big-endian word. For example, bytes 1, 2, 3, 4 give 16909060
        /// (0x01020304).
        /// </summary>
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return ((uint)(buffer[offset] << 24) & 4278190080) | ((uint)(buffer[offset + 1] << 16) & 16711680) | ((uint)(buffer[offset + 2] << 8) & 65280) | ((uint)buffer[offset + 3] & 255);
        }

        /// <summary>
        /// Inverse of ReadUInt32: the top byte goes to buffer[offset].
        /// </summary>
        private static void WriteUInt32(uint value, byte[] buffer, int offset)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        /// <summary>
        /// Fills encKey with the forward schedule and decKey with the decryption schedule, reading
        /// keyLength bytes from key at offset. encKey needs room for 44, 54 or 64 words for 16, 24
        /// or 32 byte keys, because the last expansion pass writes past the words the rounds use.
        /// decKey needs 4 * (rounds + 1) words. The return value is the round count that both block
        /// methods need.
        /// </summary>
        internal static int ExpandKey(byte[] key, int offset, int keyLength, uint[] encKey, uint[] decKey)
        {
            int i = 0;
            int pos = 0;
            int outPos = 0;
            // 16, 24 and 32 byte keys map to 10, 12 and 14 rounds. Any other length leaves rounds
            // at 10 and matches no expansion branch.
            int keyBits = keyLength * 8;
            int rounds = 10;
            switch (keyBits)
            {
                case 128:
                    rounds = 10;
                    break;
                case 192:
                    rounds = 12;
                    break;
                case 256:
                    rounds = 14;
                    break;
            }
            i = 0;
            // keyBits >> 5 is the key length in words: 4, 6 or 8.
            for (; i < (keyBits >> 5); i++)
            {
                encKey[i] = ReadUInt32(key, offset + i * 4);
            }
            switch (keyBits)
            {
                case 128:
                    i = 0;
                    pos = 0;
                    while (i < 10)
                    {
                        // The first word of each group is SubWord of the previous word rotated one
                        // byte left (bytes taken in the order 2, 1, 0, 3 from the top), XOR the
                        // round constant and the word one group back. The other three are running
                        // XORs.
                        encKey[pos + 4] = encKey[pos] ^ roundConstants[i] ^ (sBox[(encKey[pos + 3] >> 16) & 255] << 24) ^ (sBox[(encKey[pos + 3] >> 8) & 255] << 16) ^ (sBox[encKey[pos + 3] & 255] << 8) ^ (sBox[(encKey[pos + 3] >> 24) & 255]);
                        encKey[pos + 5] = encKey[pos + 1] ^ encKey[pos + 4];
                        encKey[pos + 6] = encKey[pos + 2] ^ encKey[pos + 5];
                        encKey[pos + 7] = encKey[pos + 3] ^ encKey[pos + 6];
                        i++;
                        pos += 4;
                    }
                    break;
                case 192:
                    i = 0;
                    pos = 0;
                    while (i < 8)
                    {
                        // Six-word groups. Eight passes add 48 words up to index 53, of which only
                        // the first 52 feed the 12 rounds.
                        encKey[pos + 6] = encKey[pos] ^ roundConstants[i] ^ (sBox[(encKey[pos + 5] >> 16) & 255] << 24) ^ (sBox[(encKey[pos + 5] >> 8) & 255] << 16) ^ (sBox[encKey[pos + 5] & 255] << 8) ^ (sBox[(encKey[pos + 5] >> 24) & 255]);
                        encKey[pos + 7] = encKey[pos + 1] ^ encKey[pos + 6];
                        encKey[pos + 8] = encKey[pos + 2] ^ encKey[pos + 7];
                        encKey[pos + 9] = encKey[pos + 3] ^ encKey[pos + 8];
                        encKey[pos + 10] = encKey[pos + 4] ^ encKey[pos + 9];
                        encKey[pos + 11] = encKey[pos + 5] ^ encKey[pos + 10];
                        i++;
                        pos += 6;
                    }
                    break;
                case 256:
                    i = 0;
                    while (i < 7)
                    {
                        // Eight-word groups. Seven passes reach index 63, while the 14 rounds use
                        // words 0 to 59.
                        encKey[pos + 8] = encKey[pos] ^ roundConstants[i] ^ (sBox[(encKey[pos + 7] >> 16) & 255] << 24) ^ (sBox[(encKey[pos + 7] >> 8) & 255] << 16) ^ (sBox[encKey[pos + 7] & 255] << 8) ^ (sBox[(encKey[pos + 7] >> 24) & 255]);
                        encKey[pos + 9] = encKey[pos + 1] ^ encKey[pos + 8];
                        encKey[pos + 10] = encKey[pos + 2] ^ encKey[pos + 9];
                        encKey[pos + 11] = encKey[pos + 3] ^ encKey[pos + 10];
                        // The middle word of a 256-bit group gets SubWord without rotation or a
                        // round constant.
                        encKey[pos + 12] = encKey[pos + 4] ^ (sBox[(encKey[pos + 11] >> 24) & 255] << 24) ^ (sBox[(encKey[pos + 11] >> 16) & 255] << 16) ^ (sBox[(encKey[pos + 11] >> 8) & 255] << 8) ^ (sBox[encKey[pos + 11] & 255]);
                        encKey[pos + 13] = encKey[pos + 5] ^ encKey[pos + 12];
                        encKey[pos + 14] = encKey[pos + 6] ^ encKey[pos + 13];
                        encKey[pos + 15] = encKey[pos + 7] ^ encKey[pos + 14];
                        i++;
                        pos += 8;
                    }
                    break;
            }
            // Decryption starts with the last encryption round key. After the expansion, pos is
            // 40, 48 or 56, which is where that key begins.
            decKey[outPos++] = encKey[pos++];
            decKey[outPos++] = encKey[pos++];
            decKey[outPos++] = encKey[pos++];
            decKey[outPos++] = encKey[pos++];
            i = 1;
            for (; i < rounds; i++)
            {
                // Stepping back 8 moves from the end of one round key to the start of the previous
                // one. Each word passes through inverse MixColumns via the key tables, so
                // DecryptBlock can add the key after its own inverse mix.
                pos -= 8;
                decKey[outPos++] = keyTable0[(encKey[pos] >> 24) & 255] ^ keyTable1[(encKey[pos] >> 16) & 255] ^ keyTable2[(encKey[pos] >> 8) & 255] ^ keyTable3[encKey[pos] & 255];
                pos++;
                decKey[outPos++] = keyTable0[(encKey[pos] >> 24) & 255] ^ keyTable1[(encKey[pos] >> 16) & 255] ^ keyTable2[(encKey[pos] >> 8) & 255] ^ keyTable3[encKey[pos] & 255];
                pos++;
                decKey[outPos++] = keyTable0[(encKey[pos] >> 24) & 255] ^ keyTable1[(encKey[pos] >> 16) & 255] ^ keyTable2[(encKey[pos] >> 8) & 255] ^ keyTable3[encKey[pos] & 255];
                pos++;
                decKey[outPos++] = keyTable0[(encKey[pos] >> 24) & 255] ^ keyTable1[(encKey[pos] >> 16) & 255] ^ keyTable2[(encKey[pos] >> 8) & 255] ^ keyTable3[encKey[pos] & 255];
                pos++;
            }
            // This leaves pos at 0, so the final decryption round key is the first four key words.
            pos -= 8;
            decKey[outPos++] = encKey[pos++];
            decKey[outPos++] = encKey[pos++];
            decKey[outPos++] = encKey[pos++];
            decKey[outPos++] = encKey[pos++];

            return rounds;
        }

        /// <summary>
        /// Encrypts a 16-byte block in place. roundKeys must be the encKey from ExpandKey and
        /// rounds its return value; the method reads 4 * (rounds + 1) words.
        /// </summary>
        internal static void EncryptBlock(byte[] block, uint[] roundKeys, int rounds)
        {
            uint[] state = new uint[4];
            uint[] next = new uint[4];
            int keyIndex = 0;
            int i = 0;
            int bytePos = 0;
            i = 0;
            for (; i < 4; i++)
            {
                // Initial round-key addition, combined with the big-endian load of each column.
                state[i] = roundKeys[keyIndex++] ^ ((uint)(block[bytePos++] << 24 & -16777216 | block[bytePos++] << 16 & 16711680 | block[bytePos++] << 8 & 65280) | block[bytePos++] & 255u);
            }
            i = 1;
            // Each middle round does one lookup per byte, combining SubBytes, MixColumns and
            // ShiftRows: row r is taken from column c + r. Swapping the two arrays avoids a copy.
            for (; i < rounds; i++)
            {
                next[0] = roundKeys[keyIndex++] ^ encTable0[state[0] >> 24 & 255] ^ encTable1[state[1] >> 16 & 255] ^ encTable2[state[2] >> 8 & 255] ^ encTable3[state[3] & 255];
                next[1] = roundKeys[keyIndex++] ^ encTable0[state[1] >> 24 & 255] ^ encTable1[state[2] >> 16 & 255] ^ encTable2[state[3] >> 8 & 255] ^ encTable3[state[0] & 255];
                next[2] = roundKeys[keyIndex++] ^ encTable0[state[2] >> 24 & 255] ^ encTable1[state[3] >> 16 & 255] ^ encTable2[state[0] >> 8 & 255] ^ encTable3[state[1] & 255];
                next[3] = roundKeys[keyIndex++] ^ encTable0[state[3] >> 24 & 255] ^ encTable1[state[0] >> 16 & 255] ^ encTable2[state[1] >> 8 & 255] ^ encTable3[state[2] & 255];
                uint[] swap = next;
                next = state;
                state = swap;
            }
            // The final round has no MixColumns, so raw S-box bytes are placed into their lanes
            // instead of table words.
            next[0] = roundKeys[keyIndex++] ^ sBox[state[0] >> 24 & 255] << 24 ^ sBox[state[1] >> 16 & 255] << 16 ^ sBox[state[2] >> 8 & 255] << 8 ^ sBox[state[3] & 255];
            next[1] = roundKeys[keyIndex++] ^ sBox[state[1] >> 24 & 255] << 24 ^ sBox[state[2] >> 16 & 255] << 16 ^ sBox[state[3] >> 8 & 255] << 8 ^ sBox[state[0] & 255];
            next[2] = roundKeys[keyIndex++] ^ sBox[state[2] >> 24 & 255] << 24 ^ sBox[state[3] >> 16 & 255] << 16 ^ sBox[state[0] >> 8 & 255] << 8 ^ sBox[state[1] & 255];
            next[3] = roundKeys[keyIndex++] ^ sBox[state[3] >> 24 & 255] << 24 ^ sBox[state[0] >> 16 & 255] << 16 ^ sBox[state[1] >> 8 & 255] << 8 ^ sBox[state[2] & 255];
            i = 0;
            bytePos = 0;
            // The result is written back big-endian over the input block.
            for (; i < 4; i++)
            {
                block[bytePos++] = (byte)(next[i] >> 24);
                block[bytePos++] = (byte)(next[i] >> 16);
                block[bytePos++] = (byte)(next[i] >> 8);
                block[bytePos++] = (byte)next[i];
            }
        }

        /// <summary>
        /// Decrypts a block in place with the decKey and round count from ExpandKey. Because the
        /// middle keys there already went through inverse MixColumns, the same round shape as
        /// encryption works.
        /// </summary>
        internal static void DecryptBlock(byte[] block, uint[] roundKeys, int rounds)
        {
            uint[] state = new uint[4];
            uint[] next = new uint[4];
            int keyIndex = 0;
            int i = 0;
            int bytePos = 0;
            i = 0;
            for (; i < 4; i++)
            {
                state[i] = roundKeys[keyIndex++] ^ ((uint)(block[bytePos++] << 24 & -16777216 | block[bytePos++] << 16 & 16711680 | block[bytePos++] << 8 & 65280) | block[bytePos++] & 255u);
            }
            i = 1;
            for (; i < rounds; i++)
            {
                // Inverse ShiftRows takes row r from column c - r, hence the state[3], state[2],
                // state[1] order.
                next[0] = roundKeys[keyIndex++] ^ decTable0[state[0] >> 24 & 255] ^ decTable1[state[3] >> 16 & 255] ^ decTable2[state[2] >> 8 & 255] ^ decTable3[state[1] & 255];
                next[1] = roundKeys[keyIndex++] ^ decTable0[state[1] >> 24 & 255] ^ decTable1[state[0] >> 16 & 255] ^ decTable2[state[3] >> 8 & 255] ^ decTable3[state[2] & 255];
                next[2] = roundKeys[keyIndex++] ^ decTable0[state[2] >> 24 & 255] ^ decTable1[state[1] >> 16 & 255] ^ decTable2[state[0] >> 8 & 255] ^ decTable3[state[3] & 255];
                next[3] = roundKeys[keyIndex++] ^ decTable0[state[3] >> 24 & 255] ^ decTable1[state[2] >> 16 & 255] ^ decTable2[state[1] >> 8 & 255] ^ decTable3[state[0] & 255];
                uint[] swap = next;
                next = state;
                state = swap;
            }
            // The last round applies only the inverse S-box and the final key, which is the first
            // four key words.
            next[0] = roundKeys[keyIndex++] ^ inverseSBox[state[0] >> 24 & 255] << 24 ^ inverseSBox[state[3] >> 16 & 255] << 16 ^ inverseSBox[state[2] >> 8 & 255] << 8 ^ inverseSBox[state[1] & 255];
            next[1] = roundKeys[keyIndex++] ^ inverseSBox[state[1] >> 24 & 255] << 24 ^ inverseSBox[state[0] >> 16 & 255] << 16 ^ inverseSBox[state[3] >> 8 & 255] << 8 ^ inverseSBox[state[2] & 255];
            next[2] = roundKeys[keyIndex++] ^ inverseSBox[state[2] >> 24 & 255] << 24 ^ inverseSBox[state[1] >> 16 & 255] << 16 ^ inverseSBox[state[0] >> 8 & 255] << 8 ^ inverseSBox[state[3] & 255];
            next[3] = roundKeys[keyIndex++] ^ inverseSBox[state[3] >> 24 & 255] << 24 ^ inverseSBox[state[2] >> 16 & 255] << 16 ^ inverseSBox[state[1] >> 8 & 255] << 8 ^ inverseSBox[state[0] & 255];
            i = 0;
            bytePos = 0;
            for (; i < 4; i++)
            {
                block[bytePos++] = (byte)(next[i] >> 24);
                block[bytePos++] = (byte)(next[i] >> 16);
                block[bytePos++] = (byte)(next[i] >> 8);
                block[bytePos++] = (byte)next[i];
            }
        }
    }
}
