/*
 * Keeps a set of packet numbers as a doubly linked list of disjoint, inclusive ranges in ascending
 * order, with head the lowest range and tail the highest. AddPacketNumber inserts one number and
 * merges ranges that become adjacent. SubtractRanges removes start,end pairs and reports what it
 * removed. AckTracker uses the set to remember which received packets still need acknowledging.
 */
namespace Sftp
{
    internal class RangeSet
    {
        private RangeNode head = null;
        private RangeNode tail = null;

        public bool IsEmpty()
        {
            return head == null;
        }

        /// <summary>
        /// Walks the whole list, so it costs one step per range.
        /// </summary>
        public int GetRangeCount()
        {
            int size = 0;
            for (var node = head; node != null; node = node.Next)
            {
                size++;
            }
            return size;
        }

        /// <summary>
        /// Returns the range at a zero-based position, or null when the position lies past the end.
        /// </summary>
        public RangeNode GetRange(int position)
        {
            var index = 0;
            var node = head;

            for (; index < position && node != null; index++, node = node.Next)
            {
                ;
            }

            if (index != position)
            {
                return null;
            }
            return node;
        }

        public RangeNode GetLargestRange()
        {
            if (IsEmpty())
            {
                return null;
            }
            return tail;
        }

        /// <summary>
        /// Copies the node references into a new list ordered lowest to highest; the nodes
        /// themselves stay shared with the set.
        /// </summary>
        public Runtime2.ObjectList GetRanges()
        {
            Runtime2.ObjectList ranges = new Runtime2.ObjectList();
            for (var node = head; node != null; node = node.Next)
            {
                ranges.Add(node);
            }
            return ranges;
        }

        /// <summary>
        /// Returns false for a number already present and true otherwise. The scan starts at tail
        /// and moves down, so numbers near the top are placed quickly. Example with [1,3] and
        /// [6,8]: adding 5 extends the upper range to [5,8]. Adding 4 then extends it to [4,8],
        /// which merges with [1,3] into [1,8].
        /// </summary>
        public bool AddPacketNumber(long packetNumber)
        {
            if (tail == null)
            {
                tail = new RangeNode(packetNumber);
                head = tail;
                return true;
            }

            RangeNode newNode = null;
            RangeNode nextNode = null;


            var node = tail;

            while (node != null)
            {
                if (packetNumber < node.Start - 1)
                {
                    node = node.Previous;
                    continue;
                }
                if (packetNumber == node.Start - 1)
                {
                    node.Start--;
                    MergeWithPrevious(node);
                    return true;
                }
                if (packetNumber >= node.Start && packetNumber <= node.End)
                {
                    return false;
                }
                if (packetNumber == node.End + 1)
                {
                    node.End++;
                    MergeWithNext(node);
                    return true;
                }
                // Here packetNumber is more than one above node.End and not adjacent to the next
                // range, so it becomes a new single range right after node.
                newNode = new RangeNode(packetNumber);
                nextNode = node.Next;
                newNode.Previous = node;
                newNode.Next = nextNode;
                node.Next = newNode;
                if (nextNode != null)
                {
                    nextNode.Previous = newNode;
                }
                else
                {
                    tail = newNode;
                }
                return true;
            }
            // The loop ran past head, so the number is lower than every range by more than one and
            // becomes the new head.
            newNode = new RangeNode(packetNumber);
            nextNode = head;
            newNode.Next = nextNode;
            nextNode.Previous = newNode;
            head = newNode;
            return true;
        }

        /// <summary>
        /// ranges holds start,end pairs. The walk advances the node when the pair lies above it,
        /// and advances the pair when it lies below the node, so pairs are matched to nodes in
        /// ascending order. A pair that covers a whole node keeps being applied to the following
        /// nodes. The result holds the start,end pairs actually removed.
        /// </summary>
        public Runtime2.ObjectList SubtractRanges(long[] ranges)
        {
            var removed = new Runtime2.ObjectList();
            var node = head;
            var index = 0;

            while (node != null && index < ranges.Length)
            {
                var start = ranges[index];
                var end = ranges[index + 1];
                if (start < node.Start)
                {
                    if (end < node.Start)
                    {
                        index += 2;
                    }
                    else
                    {
                        if (end < node.End)
                        {
                            removed.Add(node.Start);
                            removed.Add(end);
                            node.Start = end + 1;
                            index += 2;
                        }
                        else
                        {
                            removed.Add(node.Start);
                            removed.Add(node.End);

                            var removedNode = node;
                            node = node.Next;
                            RemoveNode(removedNode);
                        }
                    }
                }
                else if (start <= node.End)
                {
                    if (end < node.End)
                    {
                        if (start == node.Start)
                        {
                            removed.Add(node.Start);
                            removed.Add(end);
                            node.Start = end + 1;
                            index += 2;
                        }
                        else
                        {
                            removed.Add(start);
                            removed.Add(end);
                            // A pair strictly inside a node splits it: with [1,10] and pair [4,6],
                            // a new [1,3] goes before the node, which becomes [7,10].
                            var lowerPart = new RangeNode(node.Start, start - 1);
                            node.Start = end + 1;
                            InsertBefore(node, lowerPart);
                            index += 2;
                        }
                    }
                    else
                    {
                        if (start == node.Start)
                        {
                            removed.Add(node.Start);
                            removed.Add(node.End);
                            var removedNode = node;
                            node = node.Next;
                            RemoveNode(removedNode);
                        }
                        else
                        {
                            removed.Add(start);
                            removed.Add(node.End);
                            // Only the top of the node is cut; the pair may reach further nodes,
                            // so the index stays.
                            node.End = start - 1;
                            node = node.Next;
                        }
                    }

                }
                else
                {
                    node = node.Next;
                    continue;
                }
            }
            return removed;
        }

        private void RemoveNode(RangeNode node)
        {

            if (head == node)
            {
                head = node.Next;
            }

            if (tail == node)
            {
                tail = node.Previous;
            }

            if (node.Previous != null)
            {
                node.Previous.Next = node.Next;
            }

            if (node.Next != null)
            {
                node.Next.Previous = node.Previous;
            }

            node.Previous = null;
            node.Next = null;
        }

        /// <summary>
        /// Never changes tail, since newNode always ends up before an existing node.
        /// </summary>
        private void InsertBefore(RangeNode node, RangeNode newNode)
        {

            if (head == node)
            {
                head = newNode;
            }

            newNode.Previous = node.Previous;
            newNode.Next = node;
            if (node.Previous != null)
            {
                node.Previous.Next = newNode;
            }

            node.Previous = newNode;

        }

        /// <summary>
        /// Called after node.Start was lowered; if node now touches the previous range, that range
        /// absorbs it and node is unlinked.
        /// </summary>
        private void MergeWithPrevious(RangeNode node)
        {
            if (node.Previous != null && node.Previous.End + 1 == node.Start)
            {
                node.Previous.End = node.End;
                RemoveNode(node);
            }
        }

        private void MergeWithNext(RangeNode node)
        {
            if (node.Next != null && node.End + 1 == node.Next.Start)
            {
                node.Next.Start = node.Start;
                RemoveNode(node);
            }
        }
    }

    /// <summary>
    /// One inclusive range; Start and End are -1 only before a constructor assigns them.
    /// </summary>
    internal class RangeNode
    {
        public long Start = (-1);
        public long End = (-1);
        public RangeNode Previous;
        public RangeNode Next;


        public RangeNode(long packetNumber)
        {
            Start = packetNumber;
            End = packetNumber;
        }

        public RangeNode(long start, long end)
        {
            Start = start;
            End = end;
        }
        /// <summary>
        /// Inclusive count, so [5,5] has length 1.
        /// </summary>
        public long GetLength()
        {
            return End - Start + 1;
        }
    }
}
