/*
 * Bundles public byte buffers, length counters and word arrays as a plain field holder with no
 * logic of its own; isFinal starts true, lastIndex starts at -1, and every other field starts at
 * its type default.
 */
namespace Certificates {

    internal class DigestState {
        public byte[] inputBuffer;
        public byte[] outputBuffer;
        public byte[] tagBuffer;
        public byte[] saltBuffer;
        public uint bitLength;
        public int blockOffset;
        public ulong totalLength;
        public ulong extraBits;
        public ulong[] stateWords;
        public ulong[] constantWords;
        public byte[] pendingByte;
        public uint[] schedule;
        public int roundCount;
        public bool isFinal = true;
        public int lastIndex = -1;
    }
}
