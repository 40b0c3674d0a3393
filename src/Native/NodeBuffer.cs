/*
 * Length and capacity counts paired with a pointer to Block values.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct NodeBuffer
    {
        public uint Length;
        public uint Capacity;
        public unsafe Block* Data;
    }
}
