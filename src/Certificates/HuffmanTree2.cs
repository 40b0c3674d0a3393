/*
 * Turns symbol frequencies into a canonical Huffman code no longer than MaxBits and writes symbols
 * with it. BuildTree builds a tree through NodeHeap, takes leaf depths as code lengths, shortens
 * any beyond MaxBits and assigns codes stored bit-reversed for WriteSymbol. SetWriter must be
 * called before WriteSymbol. When fewer than two symbols have a nonzero frequency, NodeHeap throws
 * code 132 and a single symbol gets length 1 instead.
 */
namespace Certificates {
    internal class HuffmanTree2 {
        private const int OverflowDepth = 100;
        public short[] Frequencies;
        public short[] Codes;
        public byte[] CodeLengths;
        private BitWriter _writer;
        /// <summary>
        /// Bit reversal of each 4-bit value, built in the static constructor from the first four
        /// entries.
        /// </summary>
        private static byte[] ReversedNibbles;
        static HuffmanTree2() {
            ReversedNibbles = new byte[16];
            ReversedNibbles[0] = 0;
            ReversedNibbles[1] = 8;
            ReversedNibbles[2] = 4;
            ReversedNibbles[3] = 12;
            for (int i = 0; i < 4; i++) {
                ReversedNibbles[4 + i] = (byte)(ReversedNibbles[i] + 2 & 15);
                ReversedNibbles[8 + i] = (byte)(ReversedNibbles[i] + 1 & 15);
                ReversedNibbles[12 + i] = (byte)(ReversedNibbles[i] + 3 & 15);
            }
        }
        /// <summary>
        /// Reverses all 16 bits by reversing each nibble and swapping the nibble order; for example
        /// 0xC000 becomes 3.
        /// </summary>
        public static short ReverseBits(int value) {
            return (short)(ReversedNibbles[value & 15] << 12 | ReversedNibbles[value >> 4 & 15] << 8 | ReversedNibbles[value >> 8 & 15] << 4 | ReversedNibbles[value >> 12] & 15);
        }
        public byte MaxBits = 15;
        public HuffmanTree2(int symbolCount, int maxBits) {
            MaxBits = (byte)maxBits;
            Frequencies = new short[symbolCount];
            Codes = new short[symbolCount];
            CodeLengths = new byte[symbolCount];
            for (int i = 0; i < symbolCount; i++) {
                Frequencies[i] = 0;
                Codes[i] = 0;
                CodeLengths[i] = 0;
            }
        }
        public void BuildTree() {
            try {
                BuildHuffmanTree(Frequencies).SetCodeLengths(CodeLengths, 0);
                short[] lengthCounts = LimitCodeLengths(CodeLengths);
                AssignCodes(CodeLengths, lengthCounts);
            } catch (CngException ex) {
                if (ex.GetCode() == 132) {
                    // With one used symbol, that symbol gets length 1 and code 0; with none,
                    // symbol 0 does, so CountCodeLengths still counts at least one code.
                    AssignSingleCode();
                } else {
                    throw ex;
                }
            }
        }
        public void SetWriter(BitWriter writer) {
            _writer = writer;
        }
        public void WriteSymbol(int symbol) {
            _writer.WriteBits(Codes[symbol], CodeLengths[symbol]);
        }
        /// <summary>
        /// One past the last nonzero length, at least 1, so unused symbols at the end are not sent.
        /// </summary>
        public int CountCodeLengths() {
            int last = CodeLengths.Length - 1;
            for (; CodeLengths[last] == 0 && last > 0; last--) {
            }
            return last + 1;
        }
        private HuffmanNode BuildHuffmanTree(short[] frequencies) {
            NodeHeap heap = new NodeHeap(frequencies, frequencies.Length);
            while (heap.Count > 1) {
                HuffmanNode first = heap.ExtractMin();
                HuffmanNode second = heap.ExtractMin();
                heap.Insert(new HuffmanNode(first, second));
            }
            return heap.ExtractMin();
        }
        /// <summary>
        /// Removes the overflow by moving symbols from a shorter length to the next longer one,
        /// scanning down from MaxBits - 1; each move at level bits subtracts 1 &lt;&lt; (MaxBits -
        /// bits). An overshoot below zero is settled by shifting overflow / 2 between the two
        /// longest lengths. The counts are then handed out again, least frequent symbols first,
        /// starting from the longest length.
        /// </summary>
        private void RebalanceLengths(byte[] lengths, short[] lengthCounts, int overflow) {
            int bits = MaxBits;
            while (true) {
                if (lengthCounts[bits = bits - 1] != 0) {
                    do {
                        lengthCounts[bits]--;
                        lengthCounts[bits + 1]++;
                        overflow -= 1 << MaxBits - bits;
                        bits++;
                    } while (overflow > 0 && bits < MaxBits);
                    if (overflow <= 0) {
                        break;
                    }
                }
            }
            if (overflow < 0) {
                lengthCounts[MaxBits] += (short)(overflow / 2);
                lengthCounts[MaxBits - 1] -= (short)(overflow / 2);
            }
            try {
                NodeHeap heap = new NodeHeap(Frequencies, Frequencies.Length);
                for (int length = MaxBits; length >= 1; length--) {
                    for (int i = 0; i < lengthCounts[length]; i++) {
                        lengths[heap.ExtractMin().Symbol] = (byte)length;
                    }
                }
            } catch (CngException ex) {
                if (ex.GetCode() == 132) {
                    // This runs only after BuildHuffmanTree succeeded on the same frequencies, so
                    // a trivial heap here becomes error 199 rather than the single-code fallback.
                    throw new CngException(199, "Unexpected trivial heap.");
                }
                throw ex;
            }
        }
        /// <summary>
        /// Walks the clamped depths from deepest up to MaxBits + 1, halving a carry at each level
        /// and adding each level's count plus the carry; an odd carry throws. Two symbols at depth
        /// 16 with MaxBits 15 give 2.
        /// </summary>
        private int CountOverflow(byte[] overflowCounts) {
            int total = 0;
            int carry = 0;
            for (int depth = MaxBits + OverflowDepth - 1; depth >= MaxBits + 1; depth--) {
                if (carry % 2 != 0) {
                    throw new CngException(199, "Uneven overflow.");
                }
                carry /= 2;
                total += overflowCounts[depth] + carry;
                carry += overflowCounts[depth];
            }
            return total;
        }
        /// <summary>
        /// Clamps lengths above MaxBits to MaxBits while recording the original depths, counts
        /// symbols per length (index 0 counts unused symbols) and rebalances if anything was
        /// clamped.
        /// </summary>
        private short[] LimitCodeLengths(byte[] lengths) {
            byte[] overflowCounts = new byte[MaxBits + OverflowDepth];
            bool overflowed;
            short[] lengthCounts;
            for (int i = 0; i < MaxBits + OverflowDepth; i++) {
                overflowCounts[i] = 0;
            }
            overflowed = false;
            lengthCounts = new short[MaxBits + 1];
            for (int i = 0; i <= MaxBits; i++) {
                lengthCounts[i] = 0;
            }
            for (int i = 0; i < lengths.Length; i++) {
                if (lengths[i] > MaxBits) {
                    overflowCounts[lengths[i]]++;
                    lengths[i] = MaxBits;
                    overflowed = true;
                }
                lengthCounts[lengths[i]]++;
            }
            if (overflowed) {
                RebalanceLengths(lengths, lengthCounts, CountOverflow(overflowCounts));
            }
            return lengthCounts;
        }
        /// <summary>
        /// Assigns canonical codes: each length starts where the previous one ended, codes are
        /// built left-aligned in 16 bits, and symbols of one length get consecutive codes in symbol
        /// order. The total must reach 65536, a complete code. For example, lengths 1, 2, 2 give
        /// 0x0000, 0x8000 and 0xC000, i.e. 0, 10 and 11.
        /// </summary>
        private void AssignCodes(byte[] lengths, short[] lengthCounts) {
            int code = 0;
            lengthCounts[0] = 0;
            int[] nextCode = new int[MaxBits + 1];
            for (int bits = 1; bits <= MaxBits; bits++) {
                nextCode[bits] = code;
                code += lengthCounts[bits] << 16 - bits;
            }
            if (code != 65536) {
                throw new CngException(199, "Codes do not add up");
            }
            for (int i = 0; i < lengths.Length; i++) {
                if (lengths[i] != 0) {
                    // Reversal puts an n-bit code into the low n bits that WriteSymbol passes to
                    // WriteBits.
                    Codes[i] = ReverseBits(nextCode[lengths[i]]);
                    nextCode[lengths[i]] += 1 << 16 - lengths[i];
                }
            }
        }
        private void AssignSingleCode() {
            int symbol = 0;
            for (; symbol < Frequencies.Length && Frequencies[symbol] == 0; symbol++) {
            }
            if (symbol != Frequencies.Length) {
                CodeLengths[symbol] = 1;
                return;
            }
            CodeLengths[0] = 1;
        }
    }
}
