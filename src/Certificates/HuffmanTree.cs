/*
 * Builds a binary trie from the Huffman code table once at construction, with one root-to-node
 * path per symbol, and uses it to map a complete bit sequence back to its symbol.
 */
namespace Certificates
{
    internal class HuffmanTree
    {
        private TrieNode root;
        internal HuffmanTree()
        {
            this.root = new TrieNode(null, null, null);
            this.Build();
        }
        private void Build()
        {
            for (int i = 0; i < Huffman.GetSymbolCount(); i++)
            {
                this.AddCode(Huffman.GetCode(i), Huffman.GetSymbol(i));
            }
        }
        /// <summary>
        /// Each array element is one bit: the value 1 descends to oneChild and any other value to
        /// zeroChild, creating nodes as needed. The symbol is stored on the node where the code
        /// ends.
        /// </summary>
        private void AddCode(byte[] bits, char symbol)
        {
            TrieNode node = this.root;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] != 1)
                {
                    if (node.zeroChild == null)
                    {
                        node.zeroChild = new TrieNode(node, null, null);
                    }
                    node = node.zeroChild;
                }
                else
                {
                    if (node.oneChild == null)
                    {
                        node.oneChild = new TrieNode(node, null, null);
                    }
                    node = node.oneChild;
                }
            }
            node.symbol = symbol;
        }
        /// <summary>
        /// Succeeds only if the path ends on a node with no children, in which case that node's
        /// symbol is appended. A path ending on an inner node returns false and appends nothing.
        /// </summary>
        public bool TryDecode(byte[] bits, Asn1Io.TextBuilder output)
        {
            TrieNode node = this.root;
            for (int i = 0; i < bits.Length; i++)
            {
                node = ((bits[i] == 1) ? node.oneChild : node.zeroChild);
            }
            if (node.zeroChild == null && node.oneChild == null)
            {
                output.Append(node.symbol);
                return true;
            }
            return false;
        }
    }
}
