/*
 * Tracks one cache block as a linked list of ByteRange entries kept contiguous from 0 to Size,
 * each plain, filled or modified. SetRangeState and the Size setter split, merge and trim those
 * entries, GetRangesInWindow reports the plain parts at file offsets, and ReadBlock and SaveBlock
 * move the list through a BinaryBuffer in one field order.
 */
using System;
using System.Collections.Generic;

namespace App.Crypto.Support {
    internal class CacheBlock {
        /// <summary>
        /// Size value that GetModifiedBytes subtracts; it is set only through SetBaseline and is
        /// not written by SaveBlock.
        /// </summary>
        private long _baseline;
        private LinkedList<ByteRange> _ranges = new LinkedList<ByteRange>(); // Ranges within the block
        public CacheBlock(int a, int b) {
            _ranges.AddFirst(new ByteRange(0L, (long)a, b));
        }
        /// <summary>
        /// Leaves the list empty for ReadBlock to fill.
        /// </summary>
        private CacheBlock() { }
        public int Size {
            get {
                return (int)_ranges.Last.Value.End;
            }
            set {
                if (_ranges.Last.Value.End == value) {
                    return;
                }
                int num = value;
                ByteRange last = _ranges.Last.Value;
                // Growing makes the new bytes modified. Example: a last range [0,100) filled with
                // value 150 gets [100,150) modified appended; a modified last range is stretched
                // instead, and an empty non-modified one is dropped first.
                if (last.End < num) {
                    if (last.State != 2) {
                        if (last.Length == 0) {
                            _ranges.RemoveLast();
                        }
                        _ranges.AddLast(new ByteRange(last.End, (long)num, 2));
                        return;
                    }
                    last.End = (long)num;
                    return;
                }
                // Shrinking drops ranges that start past the new end, then cuts the last one.
                // Example: [0,100) plain, [100,200) filled, value 80 leaves [0,80) plain.
                while (_ranges.Last.Value.Start > num) {
                    _ranges.RemoveLast();
                }
                _ranges.Last.Value.End = (long)num;
            }
        }
        public bool HasModifiedRanges {
            get {
                for (LinkedListNode<ByteRange> first = _ranges.First; first != null; first = first.Next) {
                    if (first.Value.State == 2) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the plain ranges overlapping [a, b), shifted by c, with the first and last
        /// clipped to the window. Example: [0,100) plain, [100,200) filled, [200,300) plain with
        /// a=50, b=250, c=1000 gives [1050,1100) and [1200,1250).
        /// </summary>
        public ByteRange[] GetRangesInWindow(long a, long b, long c) {
            List<ByteRange> list = new List<ByteRange>();
            for (LinkedListNode<ByteRange> next = _ranges.First; next != null; next = next.Next) {
                if (next.Value.State == 0 && b > next.Value.Start && a < next.Value.End) {
                    list.Add(new ByteRange(next.Value.Start + c, next.Value.End + c));
                }
            }
            if (list.Count > 0) {
                a += c;
                b += c;
                int index = list.Count - 1;
                if (list[0].Start < a) {
                    list[0].Start = a;
                }
                if (list[index].End > b) {
                    list[index].End = b;
                }
            }
            return list.ToArray();
        }
        public void MarkDirty(int a, int b) {
            SetRangeState(a, b, CacheFile.StateModified);
        }

        public void MarkFilled(int a, int b) {
            SetRangeState(a, b, CacheFile.StateFilled);
        }

        /// <summary>
        /// Sets state c on [a, a + b), which must lie inside the block. Example: [0,100) plain with
        /// MarkFilled(20, 30) becomes [0,20) plain, [20,50) filled, [50,100) plain.
        /// </summary>
        private void SetRangeState(int a, int b, int c) {
            int num = a + b;
            LinkedListNode<ByteRange> linkedListNode = _ranges.First;
            while (linkedListNode.Value.End <= a) {
                linkedListNode = linkedListNode.Next;
            }
            LinkedListNode<ByteRange> linkedListNode2 = _ranges.Last;
            while (linkedListNode2.Value.Start >= num) {
                linkedListNode2 = linkedListNode2.Previous;
            }
            // Edge nodes are split only when their state differs; a node already in state c simply
            // absorbs the span.
            if (linkedListNode.Value.State != c && linkedListNode.Value.Start < a) {
                _ranges.AddBefore(linkedListNode, new ByteRange(linkedListNode.Value.Start, (long)a, linkedListNode.Value.State));
                linkedListNode.Value.Start = (long)a;
            }
            if (linkedListNode2.Value.State != c && linkedListNode2.Value.End > num) {
                _ranges.AddAfter(linkedListNode2, new ByteRange((long)num, linkedListNode2.Value.End, linkedListNode2.Value.State));
                linkedListNode2.Value.End = (long)num;
            }
            // The first node is stretched over the whole span, and the nodes after it up to the
            // last one are removed.
            linkedListNode.Value.End = linkedListNode2.Value.End;
            linkedListNode.Value.State = c;
            linkedListNode = linkedListNode.Next;
            linkedListNode2 = linkedListNode2.Next;
            while (linkedListNode != linkedListNode2) {
                LinkedListNode<ByteRange> next = linkedListNode.Next;
                _ranges.Remove(linkedListNode);
                linkedListNode = next;
            }
        }
        /// <summary>
        /// Reads a range count, then start, end and state for each range, in the order SaveBlock
        /// writes them.
        /// </summary>
        public static CacheBlock ReadBlock(BinaryBuffer h) {
            CacheBlock block = new CacheBlock();
            int num = h._4hB();
            for (int i = 0; i < num; i++) {
                block._ranges.AddLast(new ByteRange((long)h._4hB(), (long)h._4hB(), (int)h._2wA()));
            }
            return block;
        }

        public void SaveBlock(BinaryBuffer buffer) {
            buffer._E7B(_ranges.Count);
            for (LinkedListNode<ByteRange> first = _ranges.First; first != null; first = first.Next) {
                buffer._xFd(first.Value.Start);
                buffer._xFd(first.Value.End);
                buffer._IGC(first.Value.State);
            }
        }
        public void SetBaseline(long a) {
            _baseline = a;
        }
        /// <summary>
        /// Example: Size 5000 with baseline 3000 gives 2000; a block without modified ranges gives
        /// 0.
        /// </summary>
        public long GetModifiedBytes() {
            if (!HasModifiedRanges) {
                return 0L;
            }
            return (long)Size - _baseline;
        }
    }
}
