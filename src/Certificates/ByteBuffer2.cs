namespace Certificates
{
    using System;

    /// <summary>
    /// FIFO queue of byte chunks. Read consumes bytes across chunk boundaries in the order they
    /// were written.
    /// </summary>
    internal class ByteBuffer2
    {
        private int _length = 0;        //  It is running total of buffered byte length.
        private LinkedNodeList _chunks = new LinkedNodeList();
        private ByteBuffer _buffer = new ByteBuffer();

        internal class Chunk
        {
            public byte[] Data;                  // data buffer
            public int Offset;                     // index of the next byte to read
                                               // in the buffer
        }

        //  Get the entire length of buffered data to be returned
        public int Length()
        {
            return _length;
        }

        //  Read up to the given number of buffered bytes.
        public byte[] Read(int length)
        {
            Int32 remaining = length;

            _buffer.Clear();

            LinkedNodeList.Node node = _chunks.First();
            while (remaining > 0 && node != null)
            {
                Chunk chunk = (Chunk)node.Value;
                // Takes whatever is left in this chunk, capped at the number of bytes still
                // wanted.
                Int32 count = Math.Min(chunk.Data.Length - chunk.Offset, remaining);

                _buffer.AppendRange(chunk.Data, chunk.Offset, chunk.Offset + count);
                chunk.Offset += count;
                remaining = remaining - count;

                // A chunk that is only partly read stays at the head, so the next Read resumes at
                // its Offset.
                if (chunk.Offset != chunk.Data.Length)
                {
                    break;
                }

                LinkedNodeList.Node done = node;
                node = node.Previous;
                _chunks.Remove(done);
            }

            // The total is reduced by the bytes actually returned, which can be fewer than
            // requested.
            _length -= _buffer.GetLength();

            // When the internal array is exactly the requested size and fully filled, it is returned
            // without a copy. That array is then reused by the next Read.
            if (_buffer.GetLength() == length && _buffer.GetBuffer().Length == length)
            {
                return _buffer.GetBuffer();
            }

            return _buffer.ToArray();
        }

        //  Buffer data with offset and length.
        public void Write(byte[] data, int offset, int length)
        {
            Chunk chunk = new Chunk();
            // Data is copied, so the caller may reuse its array after Write returns.
            chunk.Data = new byte[length];
            Asn1Io.ArrayHelper.CopyArray(data, offset, chunk.Data, 0, length);
            _chunks.AddLast(chunk);

            _length += length;
        }
    }
}
