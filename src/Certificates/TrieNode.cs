/*
 * Huffman trie node with children for bits 0 and 1, a parent link toward the root, and the symbol
 * a leaf decodes to.
 */
namespace Certificates
{
    internal class TrieNode
    {
        public TrieNode zeroChild;
        public TrieNode oneChild;
        public TrieNode parent;
        public char symbol;
        internal TrieNode(TrieNode parent, TrieNode zeroChild, TrieNode oneChild)
        {
            this.zeroChild = zeroChild;
            this.oneChild = oneChild;
            this.parent = parent;
        }
    }
}
