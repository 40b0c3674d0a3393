/*
 * A HuffmanTree2 that can also encode its own code lengths compactly for a deflate header.
 * RunLengthEncode, run after BuildTree, turns CodeLengths into symbols 0 to 18 with extra bits.
 * CountFrequencies adds those symbols to a shared code-length tree, and WriteTree writes them with
 * that tree once it is built.
 */
namespace Certificates {
    internal class RunLengthTree : HuffmanTree2 {
        internal byte[] EncodedSymbols;
        internal int[] ExtraBitValues;
        internal int[] ExtraBitLengths;
        /// <summary>
        /// Starts at 0 and is not cleared by RunLengthEncode, so each instance is encoded once;
        /// DeflateTrees.Reset creates new instances.
        /// </summary>
        internal int EncodedCount;
        public RunLengthTree(int symbolCount, int maxBits) : base(symbolCount, maxBits) {
            EncodedCount = 0;
        }
        /// <summary>
        /// Counts entries equal to value from start onward, stopping at maxRun, a different value
        /// or the end.
        /// </summary>
        private int CountRun(int value, int start, int maxRun) {
            int run = 0;
            while (start < CodeLengths.Length && run < maxRun && CodeLengths[start++] == value) {
                run++;
            }
            return run;
        }
        public void RunLengthEncode() {
            int position = 0;
            EncodedSymbols = new byte[CodeLengths.Length];
            ExtraBitValues = new int[CodeLengths.Length];
            ExtraBitLengths = new int[CodeLengths.Length];
            while (position < CodeLengths.Length) {
                if (CodeLengths[position] == 0) {
                    // A zero run of up to 138, counting the current entry. Zeros running to the
                    // end are not encoded, matching CountCodeLengths, except that an all-zero
                    // table still yields one 0.
                    int zeroRun = 1 + CountRun(0, position + 1, 137);
                    if (position + zeroRun == CodeLengths.Length) {
                        if (EncodedCount == 0) {
                            EncodedSymbols[EncodedCount++] = 0;
                        }
                        return;
                    }
                    // Runs of 11 to 138 zeros use symbol 18 with 7 extra bits, runs of 3 to 10 use
                    // 17 with 3 bits, and shorter runs send each 0 alone; 20 zeros give 18 with
                    // extra value 9.
                    if (zeroRun >= 11) {
                        ExtraBitLengths[EncodedCount] = 7;
                        ExtraBitValues[EncodedCount] = zeroRun - 11;
                        EncodedSymbols[EncodedCount++] = 18;
                        position += zeroRun;
                    } else if (zeroRun >= 3) {
                        ExtraBitLengths[EncodedCount] = 3;
                        ExtraBitValues[EncodedCount] = zeroRun - 3;
                        EncodedSymbols[EncodedCount++] = 17;
                        position += zeroRun;
                    } else {
                        EncodedSymbols[EncodedCount++] = 0;
                        position++;
                    }
                } else {
                    // A nonzero length is sent once; if it repeats 3 to 6 more times, symbol 16
                    // follows with run - 4 in 2 bits, so five 8s give 8 followed by 16 with extra
                    // value 1.
                    int run = 1 + CountRun(CodeLengths[position], position + 1, 6);
                    EncodedSymbols[EncodedCount++] = CodeLengths[position];
                    position++;
                    if (run >= 4) {
                        ExtraBitValues[EncodedCount] = (byte)(run - 4);
                        ExtraBitLengths[EncodedCount] = 2;
                        EncodedSymbols[EncodedCount++] = 16;
                        position += run - 1;
                    }
                }
            }
        }
        public void WriteTree(BitWriter writer, HuffmanTree2 codeLengthTree) {
            codeLengthTree.SetWriter(writer);
            for (int i = 0; i < EncodedCount; i++) {
                codeLengthTree.WriteSymbol(EncodedSymbols[i]);
                // Only symbols 16, 17 and 18 carry extra bits.
                if (EncodedSymbols[i] > 15) {
                    writer.WriteBits(ExtraBitValues[i], ExtraBitLengths[i]);
                }
            }
        }
        public void CountFrequencies(HuffmanTree2 codeLengthTree) {
            for (int i = 0; i < EncodedCount; i++) {
                codeLengthTree.Frequencies[EncodedSymbols[i]]++;
            }
        }
    }
}
