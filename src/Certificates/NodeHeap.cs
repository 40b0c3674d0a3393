/*
 * A min-heap of HuffmanNode ordered by frequency, used to build Huffman trees and to hand out
 * symbols least frequent first. The constructor adds one leaf per nonzero frequency, throws code
 * 132 when fewer than two exist (HuffmanTree2 catches this), then heapifies bottom-up.
 */
namespace Certificates {
    internal class NodeHeap {
        internal HuffmanNode[] Nodes;
        public int Count;
        private void SiftDown(int index) {
            // Missing children get SentinelFrequency, so they lose every comparison as long as
            // real frequencies stay below it.
            int leftFrequency = 2 * index + 1 < Count ? Nodes[2 * index + 1].Frequency : SentinelFrequency;
            int rightFrequency = 2 * index + 2 < Count ? Nodes[2 * index + 2].Frequency : SentinelFrequency;
            int smallest = index;
            if (leftFrequency < Nodes[index].Frequency) {
                smallest = 2 * index + 1;
            }
            // On equal frequencies the parent stays in place, and the left child is preferred over
            // the right.
            if (rightFrequency < Nodes[smallest].Frequency) {
                smallest = 2 * index + 2;
            }
            if (smallest != index) {
                HuffmanNode swap = Nodes[index];
                Nodes[index] = Nodes[smallest];
                Nodes[smallest] = swap;
                SiftDown(smallest);
            }
        }
        public NodeHeap(short[] frequencies, int capacity) {
            Nodes = new HuffmanNode[capacity];
            Count = 0;
            for (int symbol = 0; symbol < frequencies.Length; symbol++) {
                if (frequencies[symbol] != 0) {
                    Nodes[Count++] = new HuffmanNode(frequencies[symbol], symbol);
                }
            }
            if (Count < 2) {
                throw new CngException(132, "Trivial heap exception.");
            }
            for (int i = Count / 2 - 1; i >= 0; i--) {
                SiftDown(i);
            }
        }
        public HuffmanNode ExtractMin() {
            if (Count < 1) {
                throw new CngException(199, "extract attempted of empty heap");
            }
            HuffmanNode min = Nodes[0];
            Nodes[0] = Nodes[Count - 1];
            Count--;
            SiftDown(0);
            return min;
        }
        public void Insert(HuffmanNode node) {
            if (Count == Nodes.Length) {
                throw new CngException(199, "heap too large");
            }
            // Sifts up by moving larger parents down into the hole. Huffman building removes two
            // nodes per insert, so it never exceeds the capacity.
            Count++;
            int index = Count - 1;
            for (; index > 0 && Nodes[(index - 1) / 2].Frequency > node.Frequency; index = (index - 1) / 2) {
                Nodes[index] = Nodes[(index - 1) / 2];
            }
            Nodes[index] = node;
        }
        public static int SentinelFrequency = 50000000;
    }
}
