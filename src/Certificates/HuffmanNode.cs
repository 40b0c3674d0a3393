/*
 * A Huffman tree node: leaves hold a symbol and its frequency, while inner nodes join two subtrees
 * and carry their summed frequency with symbol -1. SetCodeLengths walks the tree and stores each
 * leaf's depth as that symbol's code length.
 */
namespace Certificates {
    internal class HuffmanNode {
        public int Frequency;
        public int Symbol;
        public HuffmanNode Left;
        public HuffmanNode Right;
        public HuffmanNode(int frequency, int symbol) {
            Frequency = frequency;
            Symbol = symbol;
            Left = null;
            Right = null;
        }
        public HuffmanNode(HuffmanNode left, HuffmanNode right) {
            Left = left;
            Right = right;
            Frequency = left.Frequency + right.Frequency;
            Symbol = -1;
        }
        /// <summary>
        /// A node without Left is a leaf; the second constructor always gives inner nodes both
        /// children.
        /// </summary>
        public void SetCodeLengths(byte[] lengths, int depth) {
            if (Left == null) {
                lengths[Symbol] = (byte)depth;
                return;
            }
            Left.SetCodeLengths(lengths, depth + 1);
            Right.SetCodeLengths(lengths, depth + 1);
        }
    }
}
