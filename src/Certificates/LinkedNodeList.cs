namespace Certificates
{
    using System;

    /// <summary>
    /// Doubly linked list whose links are named backwards: Previous points toward the tail and Next
    /// points toward the head. Walk from First() with Previous, and from Last() with Next.
    /// </summary>
    internal class LinkedNodeList
    {
        private Node _head;
        private Node _tail;

        internal class Node
        {
            public Node Next;       // previous element pointer in the list
            public Node Previous;       // next element pointer in the list
            public Object Value;      // stored object
            public Object Key;       // and it can be used to the caller's purpose.

            public Node(Object value)
            {
                this.Value = value;
            }
        }

        public Node First()
        {
            return _head;
        }

        //  Return the most recently added node in the object. So it returns Tail
        //  from the user point of view in contrast to First which returns Head.
        public Node Last()
        {
            return _tail;
        }

        //  Return true if the list is empty. Return false otherwise.
        public bool IsEmpty()
        {
            return _head == null;
        }

        //  Add as a new last element to the list. The argument value is the value of the node.
        public Node AddLast(Object value)
        {
            // An empty list has both ends null, so the first node becomes head and tail at once.
            if (_tail == null)
            {
                _head = new Node(value);
                _tail = _head;
                return _head;
            }

            return InsertAfter(_tail, value);
        }

        //  Insert new node with value before the node in the list.
        public Node InsertBefore(Node node, Object value)
        {
            Node created = new Node(value);

            // When there is one element, head and tail are the same node. The new node becomes
            // head and is linked toward the old node, which stays tail.
            if (node == _head)
            {
                if (_head == _tail)
                {
                    _head = created;
                    _head.Previous = _tail;
                    _tail.Next = _head;
                }
                else
                {
                    _head.Next = created;
                    created.Previous = _head;
                    _head = created;
                }
            }
            else
            {
                // node.Next is the element on the head side, so the new node is placed between it
                // and node.
                Node neighbour = node.Next;
                created.Previous = node;
                node.Next = created;
                neighbour.Previous = created;
                created.Next = neighbour;
            }

            return created;
        }

        //  Insert new node with value after the node in the list.
        public Node InsertAfter(Node node, Object value)
        {
            Node created = new Node(value);

            // Mirror of InsertBefore. When there is one element, only the tail moves and the old
            // node stays head.
            if (node == _tail)
            {
                if (_head == _tail)
                {
                    _tail = created;
                    _head.Previous = _tail;
                    _tail.Next = _head;
                }
                else
                {
                    _tail.Previous = created;
                    created.Next = _tail;
                    _tail = created;
                }
            }
            else
            {
                // node.Previous is the element on the tail side, so the new node is placed between
                // node and it.
                Node neighbour = node.Previous;
                node.Previous = created;
                created.Next = node;
                created.Previous = neighbour;
                neighbour.Next = created;
            }

            return created;
        }

        //  Remove the node from the list and return its value.
        public Object Remove(Node node)
        {
            // Removing the head moves the head one step toward the tail. If that empties the list,
            // the tail must be cleared as well.
            if (node == _head)
            {
                _head = _head.Previous;
                if (_head == null)
                {
                    _tail = null;
                }
                else
                {
                    _head.Next = null;
                }
            }
            else if (node == _tail)
            {
                _tail = node.Next;
                if (_tail == null)
                {
                    _head = null;
                }
                else
                {
                    _tail.Previous = null;
                }
            }
            else
            {
                // Here "before" is the head-side neighbour and "after" is the tail-side neighbour.
                // They are joined to each other directly.
                Node before = node.Next;
                Node after = node.Previous;
                before.Previous = after;
                after.Next = before;
            }
            // Detaching the node's links keeps a removed node from pointing back into the list.
            node.Next = node.Previous = null;
            return node.Value;
        }

        //  Remove all the elements before node in the list, not including node.
        public void RemoveBefore(Node node)
        {
            // If node is not in the list, this empties the whole list.
            while (_head != null && _head != node)
            {
                Remove(_head);
            }
        }

        //  Remove all the elements after node in the list, not including node.
        public void RemoveAfter(Node node)
        {
            while (_tail != null && _tail != node)
            {
                Remove(_tail);
            }
        }

        //  Unlink the nodes from first through last from the list.
        public void Splice(Node first, Node last)
        {
            // first is the head-side end of the range and last is the tail-side end. Each list end
            // moves past the range before the neighbours are relinked.
            if (_head == first)
            {
                _head = last.Previous;
            }
            if (_tail == last)
            {
                _tail = first.Next;
            }

            if (first.Next != null)
            {
                first.Next.Previous = last.Previous;
            }

            if (last.Previous != null)
            {
                last.Previous.Next = first.Next;
            }
        }

        //  Remove all the elements in the list.
        public void Clear()
        {
            // Only the ends are dropped. Nodes the caller still holds keep their old links.
            _head = null;
            _tail = null;
        }

        //  Return the content of this object in Asn1Io.ChunkList form.
        public Asn1Io.ChunkList ToList()
        {
            Asn1Io.ChunkList list = new Asn1Io.ChunkList();

            // Values are returned in order from head to tail.
            for (Node node = _head; node != null; node = node.Previous)
            {
                list.Add(node.Value);
            }

            return list;
        }
    }

    // Linked list kept in ascending order of the node keys.
    // This class does not treat duplicate value.
    internal class SortedNodeList
    {
        //  Return the first created node in this object. Return null if no element is in it.
        public LinkedNodeList.Node First()
        {
            return _list.First();
        }

        //  Return the most recently added node in this object. Return null if no element is in it.
        public LinkedNodeList.Node Last()
        {
            return _list.Last();
        }

        //  Return true if this object is empty. Return false otherwise.
        public bool IsEmpty()
        {
            return _list.IsEmpty();
        }

        //  Insert a new node which contains key for lookup and value for self data
        public LinkedNodeList.Node Insert(long key, Object value)
        {
            // Scans from the tail toward the head and stops at the first key strictly smaller than
            // the new key. The new node goes right after that node, so it lands before any
            // existing nodes with an equal key. For keys 5 and 9, inserting 7 places it between
            // them.
            LinkedNodeList.Node node = _list.Last();

            for (;node != null; node = node.Next)
			{
                if ((Int64)node.Key < key)
                {
                    break;
                }
            }

            LinkedNodeList.Node created = null;
            // No smaller key was found, so the new node becomes the head.
            if (node == null)
            {
                created = _list.IsEmpty() ? _list.AddLast(value) : _list.InsertBefore(_list.First(), value);
            }
            else
            {
                created = _list.InsertAfter(node, value);
            }
            // The key is set after linking. Insert is the only method that assigns keys, and the
            // scan casts each key to Int64.
            created.Key = key;

            return created;
        }

        //  Remove the node in the object and return its value.
        public Object Remove(LinkedNodeList.Node node)
        {
            return _list.Remove(node);
        }

        //  Remove all the elements before node in the list, not including node.
        public void RemoveBefore(LinkedNodeList.Node node)
        {
            _list.RemoveBefore(node);
        }

        //  Remove all the elements after node in the list, not including node.
        public void RemoveAfter(LinkedNodeList.Node node)
        {
            _list.RemoveAfter(node);
        }

        //  Unlink the nodes from first through last from the list.
        public void Unlink(LinkedNodeList.Node first, LinkedNodeList.Node last)
        {
            _list.Splice(first, last);
        }

        //  Remove all elements in the object.
        public void Clear()
        {
            _list.Clear();
        }

        //  Return the content of this object in Asn1Io.ChunkList form.
        public Asn1Io.ChunkList ToList()
        {
            return _list.ToList();
        }

        private LinkedNodeList _list = new LinkedNodeList();
    }
}
