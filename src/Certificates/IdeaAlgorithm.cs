/*
 * Implements the IDEA block cipher on 8-byte blocks as four 16-bit words. ExpandEncryptionKey, or
 * ExpandDecryptionKey which inverts it, fills a 52-entry subkey table, and ProcessBlock applies
 * that table in place, so one routine encrypts or decrypts depending on the table. Multiply and
 * MultiplicativeInverse work modulo 65537 with 0 standing for 65536.
 */
namespace Certificates {
    internal class IdeaAlgorithm : IdeaCipher {

        /// <summary>
        /// Big-endian: the byte at offset is the high byte.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int offset) {
            return (ushort) (((ushort) (data[offset] << 8) & 0xFF00) | (data[offset + 1] & 0xFF));
        }

        private static void WriteUInt16(ushort value, byte[] data, int offset) {
            data[offset] = (byte) (value >> 8);
            data[offset + 1] = (byte) value;
        }

        /// <summary>
        /// The first key.Length/2 words come straight from the key; each later word joins the low 7
        /// bits of one earlier word with the high 9 bits of another, which rotates the key left 25
        /// bits per group of eight. At positions 6 and 7 of a group the sources reach one group
        /// further back so the rotation wraps.
        /// </summary>
        internal static void ExpandEncryptionKey(byte[] key, ushort[] subKeys) {
            for (int index = 0; index < subKeys.Length; index++) {
                if (index < key.Length / 2) {
                    subKeys[index] = ReadUInt16(key, index * 2);
                } else {
                    uint high = subKeys[(index + 1) % 8 != 0 ? index - 7 : index - 15] & 0xFFFFu;
                    uint low = subKeys[(index + 2) % 8 < 2 ? index - 14 : index - 6] & 0xFFFFu;
                    subKeys[index] = (ushort) (((high << 9 | low >> 7) & 0xFFFFu));
                }
            }
        }

        /// <summary>
        /// Encryption keys are read forwards and written from the end backwards, with
        /// multiplicative keys inverted modulo 65537, additive keys negated modulo 65536 and the
        /// two keys of each multiply-add step copied unchanged.
        /// </summary>
        internal static void ExpandDecryptionKey(byte[] key, ushort[] subKeys) {
            ushort[] encryptionKeys = new ushort[52];
            ExpandEncryptionKey(key, encryptionKeys);
            int source = 0;
            subKeys[48] = MultiplicativeInverse(encryptionKeys[source++]);
            subKeys[49] = (ushort) -encryptionKeys[source++];
            subKeys[50] = (ushort) -encryptionKeys[source++];
            subKeys[51] = MultiplicativeInverse(encryptionKeys[source++]);
            for (int target = 42; target >= 0; target -= 6) {
                subKeys[target + 4] = encryptionKeys[source++];
                subKeys[target + 5] = encryptionKeys[source++];
                subKeys[target + 0] = MultiplicativeInverse(encryptionKeys[source++]);
                // Middle rounds swap the two additive keys to match the x2/x3 swap ProcessBlock
                // does each round; target 0 keeps them in order because the output transform
                // cancels that swap.
                if (target > 0) {
                    subKeys[target + 2] = (ushort) -encryptionKeys[source++];
                    subKeys[target + 1] = (ushort) -encryptionKeys[source++];
                } else {
                    subKeys[1] = (ushort) -encryptionKeys[source++];
                    subKeys[2] = (ushort) -encryptionKeys[source++];
                }
                subKeys[target + 3] = MultiplicativeInverse(encryptionKeys[source++]);
            }
        }

        /// <summary>
        /// Eight rounds of six subkeys, then the output transform with subkeys 48 to 51, so subKeys
        /// needs at least 52 entries and block at least 8 bytes.
        /// </summary>
        internal static void ProcessBlock(byte[] block, ushort[] subKeys) {
            ushort
            x1 = ReadUInt16(block, 0),
            x2 = ReadUInt16(block, 2),
            x3 = ReadUInt16(block, 4),
            x4 = ReadUInt16(block, 6);
            int keyIndex = 0;
            {
                ushort t0,
                t1;
                for (int round = 8; round > 0; round--) {
                    x1 = Multiply(x1, subKeys[keyIndex++]);
                    x2 = (ushort) ((x2 + subKeys[keyIndex++]) & 0xFFFF);
                    x3 = (ushort) ((x3 + subKeys[keyIndex++]) & 0xFFFF);
                    x4 = Multiply(x4, subKeys[keyIndex++]);
                    t1 = (ushort) (x1 ^ x3);
                    t1 = Multiply(t1, subKeys[keyIndex++]);
                    t0 = (ushort) (((t1 + (x2 ^ x4)) & 0xFFFF));
                    t0 = Multiply(t0, subKeys[keyIndex++]);
                    t1 = (ushort) (((t0 + t1) & 0xFFFF));
                    x1 ^= t0;
                    x4 ^= t1;
                    t1 ^= x2;
                    x2 = (ushort) (x3 ^ t0);
                    x3 = t1;
                }
            }
            x1 = Multiply(x1, subKeys[keyIndex++]);
            WriteUInt16(x1, block, 0);
            // x3 is written before x2 to undo the swap left by the last round.
            WriteUInt16((ushort) ((x3 + subKeys[keyIndex++]) & 0xFFFF), block, 2);
            WriteUInt16((ushort) ((x2 + subKeys[keyIndex++]) & 0xFFFF), block, 4);
            x4 = Multiply(x4, subKeys[keyIndex]);
            WriteUInt16(x4, block, 6);
        }

        /// <summary>
        /// Decrementing both inputs and adding them back rebuilds the full product; low half minus
        /// high half, plus one on borrow, reduces it. For 0 times 2: 65535*1+65535+1+1 = 131072,
        /// low 0, high 2, giving 65535, which is 131072 mod 65537.
        /// </summary>
        private static ushort Multiply(ushort left, ushort right) {
            left = (ushort) ((left & 0xFFFF) - 1 & 0xFFFF);
            ushort other = (ushort) ((right & 0xFFFF) - 1 & 0xFFFF);
            int product = (left & 0xFFFF) * (other & 0xFFFF) + (left & 0xFFFF) + (other & 0xFFFF) + 1;
            left = (ushort) (product & 0xFFFF);
            other = (ushort) ((product >> 16) & 0xFFFF);
            int difference = (left & 0xFFFF) - (other & 0xFFFF),
            borrow = (left & 0xFFFF) > (other & 0xFFFF) ? 0 : 1;
            left = (ushort) ((difference + borrow) & 0xFFFF);
            return left;
        }

        /// <summary>
        /// Extended Euclid; 0 and 1 are their own inverses. For 2: quotient 32768 makes current
        /// -32768, then remainder 0, and adding 65537 gives 32769, since 2*32769 ≡ 1.
        /// </summary>
        private static ushort MultiplicativeInverse(ushort value) {
            int modulus = 65537;
            int divisor = value & 0xFFFF;
            int previous = 0;
            int current = 1;
            if (divisor <= 1) {
                return value;
            }
            while (true) {
                int quotient,
                remainder = modulus % divisor;
                quotient = modulus / divisor;
                if (remainder == 0) {
                    if (current < 0) {
                        current += 65537;
                    }
                    return (ushort) (current & 0xFFFF);
                }
                modulus = divisor;
                divisor = remainder;
                int temp = current;
                current = previous - quotient * current;
                previous = temp;
            }
        }
    }
}
