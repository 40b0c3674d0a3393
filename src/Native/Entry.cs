/*
 * Holds a count, a byte pointer, a uint length, a pointer to a Node and an untyped payload
 * pointer.
 */
namespace Native
{
    internal struct Entry
    {
        public int Count;
        public unsafe byte* Text;
        public uint Length;
        public unsafe Node* Next;
        public unsafe void* Payload;
    }
}
