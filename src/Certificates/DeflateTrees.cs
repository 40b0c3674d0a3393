/*
 * Buffers up to 16384 literals and matches for one deflate block, counting symbol frequencies as
 * they arrive, then writes the block with dynamic Huffman codes. AddLiteral and AddMatch return
 * true when the buffer is full, and the caller must then call FlushBlock and Reset before adding
 * more. FlushBlock builds LiteralTree and DistanceTree from the counts, run-length encodes their
 * code lengths and builds CodeLengthTree from those. It then writes the header, the trees, the
 * buffered symbols and an end-of-block symbol.
 */
namespace Certificates {
    internal class DeflateTrees {
        public const int BufferSize = 16384;
        internal RunLengthTree LiteralTree;
        internal RunLengthTree DistanceTree;
        internal HuffmanTree2 CodeLengthTree;
        /// <summary>
        /// For a literal, the byte itself; for a match, its length minus 3 (0 to 255).
        /// </summary>
        internal byte[] Literals;
        /// <summary>
        /// Match distance, or 0 to mark the entry as a literal.
        /// </summary>
        internal short[] Distances;
        internal int SymbolCount;
        /// <summary>
        /// Order in which the code-length code lengths are sent, as fixed by the deflate format;
        /// zeros at the end of this order can be left out.
        /// </summary>
        internal byte[] CodeLengthOrder = new byte[19];
        public DeflateTrees() {
            CodeLengthOrder[0] = 16;
            CodeLengthOrder[1] = 17;
            CodeLengthOrder[2] = 18;
            CodeLengthOrder[3] = 0;
            CodeLengthOrder[4] = 8;
            CodeLengthOrder[5] = 7;
            CodeLengthOrder[6] = 9;
            CodeLengthOrder[7] = 6;
            CodeLengthOrder[8] = 10;
            CodeLengthOrder[9] = 5;
            CodeLengthOrder[10] = 11;
            CodeLengthOrder[11] = 4;
            CodeLengthOrder[12] = 12;
            CodeLengthOrder[13] = 3;
            CodeLengthOrder[14] = 13;
            CodeLengthOrder[15] = 2;
            CodeLengthOrder[16] = 14;
            CodeLengthOrder[17] = 1;
            CodeLengthOrder[18] = 15;
            LiteralTree = new RunLengthTree(286, 15);
            DistanceTree = new RunLengthTree(30, 15);
            CodeLengthTree = new HuffmanTree2(19, 7);
            Literals = new byte[BufferSize];
            Distances = new short[BufferSize];
            SymbolCount = 0;
        }
        /// <summary>
        /// Replaces all three trees instead of clearing them, which also resets
        /// RunLengthTree.EncodedCount, then zeroes both buffers.
        /// </summary>
        public void Reset() {
            LiteralTree = new RunLengthTree(286, 15);
            DistanceTree = new RunLengthTree(30, 15);
            CodeLengthTree = new HuffmanTree2(19, 7);
            for (int i = 0; i < BufferSize; i++) {
                Literals[i] = 0;
                Distances[i] = 0;
            }
            SymbolCount = 0;
        }
        /// <summary>
        /// Maps length minus 3 (0 to 255) to symbols 257 to 285; each halving while the index is 8
        /// or more adds 4. Index 10 (length 13) halves once to 5 and gives 261 + 5 = 266, and 255
        /// (length 258) is special-cased to 285.
        /// </summary>
        private int LengthCode(int lengthIndex) {
            if (lengthIndex == 255) {
                return 285;
            }
            int code = 257;
            for (; lengthIndex >= 8; lengthIndex >>= 1) {
                code += 4;
            }
            return code + lengthIndex;
        }
        /// <summary>
        /// Maps distances 1 to 32768 to symbols 0 to 29 by narrowing distance - 1 with shifts of 8,
        /// 4, 2 and 1 bits. For distance 100: 99 exceeds 31, so 8 is added and it becomes 6; 6
        /// exceeds 3, so 2 is added and it becomes 3; the result is symbol 13.
        /// </summary>
        private int DistanceCode(int distance) {
            distance--;
            int code = 0;
            if (distance > 511) {
                code += 16;
                distance >>= 8;
            }
            if (distance > 31) {
                code += 8;
                distance >>= 4;
            }
            if (distance > 7) {
                code += 4;
                distance >>= 2;
            }
            if (distance > 3) {
                code += 2;
                distance >>= 1;
            }
            return code + distance;
        }
        public bool AddLiteral(int literal) {
            Literals[SymbolCount] = (byte)literal;
            Distances[SymbolCount] = 0;
            SymbolCount++;
            LiteralTree.Frequencies[literal]++;
            return SymbolCount == BufferSize;
        }
        /// <summary>
        /// Uses the same slot layout as a literal and counts the length symbol in LiteralTree and
        /// the distance symbol in DistanceTree.
        /// </summary>
        public bool AddMatch(int length, int distance) {
            Literals[SymbolCount] = (byte)(length - 3);
            Distances[SymbolCount] = (short)distance;
            SymbolCount++;
            LiteralTree.Frequencies[LengthCode(length - 3)]++;
            DistanceTree.Frequencies[DistanceCode(distance)]++;
            return SymbolCount == BufferSize;
        }
        public void FlushBlock(BitWriter writer, bool finalBlock) {
            // Symbol 256 ends the block and is written last, so it needs a code even when the
            // block holds nothing else.
            LiteralTree.Frequencies[256]++;
            LiteralTree.BuildTree();
            DistanceTree.BuildTree();
            LiteralTree.RunLengthEncode();
            DistanceTree.RunLengthEncode();
            // Both trees' run-length symbols feed one CodeLengthTree, so both must be counted
            // before that tree is built.
            LiteralTree.CountFrequencies(CodeLengthTree);
            DistanceTree.CountFrequencies(CodeLengthTree);
            CodeLengthTree.BuildTree();
            // Sends entries of CodeLengthOrder up to the last nonzero length in that order, and
            // never fewer than 4.
            int codeLengthCount = 4;
            for (int i = 18; i >= codeLengthCount; i--) {
                if (CodeLengthTree.CodeLengths[CodeLengthOrder[i]] != 0) {
                    codeLengthCount = i + 1;
                }
            }
            // Block header: the final flag, block type 2 (dynamic Huffman), then the counts of
            // literal, distance and code-length codes minus 257, 1 and 4.
            writer.WriteBits(finalBlock ? 1 : 0, 1);
            writer.WriteBits(2, 2);
            writer.WriteBits(LiteralTree.CountCodeLengths() - 257, 5);
            writer.WriteBits(DistanceTree.CountCodeLengths() - 1, 5);
            writer.WriteBits(codeLengthCount - 4, 4);
            for (int i = 0; i < codeLengthCount; i++) {
                writer.WriteBits(CodeLengthTree.CodeLengths[CodeLengthOrder[i]], 3);
            }
            LiteralTree.WriteTree(writer, CodeLengthTree);
            DistanceTree.WriteTree(writer, CodeLengthTree);
            LiteralTree.SetWriter(writer);
            DistanceTree.SetWriter(writer);
            for (int i = 0; i < SymbolCount; i++) {
                if (Distances[i] == 0) {
                    LiteralTree.WriteSymbol(Literals[i] & 255);
                } else {
                    int lengthIndex = Literals[i] & 255;
                    int distance = Distances[i] & 65535;
                    int lengthCode = LengthCode(lengthIndex);
                    int distanceCode = DistanceCode(distance);
                    LiteralTree.WriteSymbol(lengthCode);
                    // Symbols 261 to 284 carry (code - 261) / 4 extra bits from the low bits of
                    // the length index; symbol 266 carries one bit, which is 0 for length 13
                    // (index 10).
                    if (lengthCode >= 261 && lengthCode <= 284) {
                        int lengthExtraBits = (lengthCode - 261) / 4;
                        writer.WriteBits(lengthIndex & (1 << lengthExtraBits) - 1, lengthExtraBits);
                    }
                    DistanceTree.WriteSymbol(distanceCode);
                    // Distance symbols from 4 up carry (code - 2) / 2 extra bits of distance - 1;
                    // distance 100 is symbol 13 with 5 bits holding 99 & 31 = 3.
                    if (distanceCode >= 4) {
                        int distanceExtraBits = (distanceCode - 2) / 2;
                        writer.WriteBits(distance - 1 & (1 << distanceExtraBits) - 1, distanceExtraBits);
                    }
                }
            }
            LiteralTree.WriteSymbol(256);
        }
    }
}
