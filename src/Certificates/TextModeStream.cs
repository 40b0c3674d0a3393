using System.IO;

namespace Certificates {
    // Reads an underlying stream and doubles every dot that starts a line.
    // Example:
    // Original data:
    // first line\r\n
    // \r\n
    // .secondline\r\n
    //
    // Data read from this stream:
    // first line\r\n
    // \r\n
    // ..secondline\r\n
    //
    internal class TextModeStream:Asn1Io.ByteSource {
        // the dot character
        private const byte Dot= 46;
        // line terminator character
        private const byte LineFeed= 10;
        // read position in the stream buffer
        private int position = 0;
        // Number of bytes in stream buffer
        private int count = 0;
        // Stream buffer
        private byte[] buffer= new byte[0];
        // Set at the start of a line, cleared once a leading dot has been doubled
        private bool atLineStart = true;
        // Underlying stream
        internal Asn1Io.ByteSource source = null;
        internal TextModeStream( Asn1Io.ByteSource source ) { this.source = source; }
        public override int ReadByte()
        {
            // A one-byte read goes through Read, so dot doubling and the line-start state apply to
            // single bytes as well.
            byte[] single = new byte[1];
            // Read returns -1 only when no data is buffered and the source is at end of stream. A
            // read that returns 0 bytes still yields single[0], which is 0.
            if( Read( single, 0, 1 ) != -1 )
                return( single[0] & 0xFF );
            return(-1);
        }
        public override int Read( byte[] target, int offset, int length )
        {
            // Request more data
            if (length > count)
            {
                // copy to larger buffer
                byte[] previous = buffer;
                // The buffer is sized to the request, so unread bytes and new source data fit in
                // one array. The unread bytes from position onward are moved to index 0.
                buffer = new byte[length];
                Asn1Io.ArrayHelper.CopyArray(previous, position, buffer, 0, count);
                // get more from underlying stream
                int received = source.Read(buffer, count, length - count);
                // EOF
                if (received == -1)
                {
                    // End of stream with bytes still buffered is not reported yet. Those bytes are
                    // returned first, and -1 comes on a later call.
                    if (count == 0)
                        return (-1);
                }
                else
                    count += received;
                // The data was moved to the start of the new buffer, so reading restarts at index
                // 0.
                position= 0;
            }
            // process new data
            int written= 0;
            // end marks the first index past the valid data. count is rebuilt from it after the
            // loop.
            int end= position + count;
            while ((written < length) && (position < end)) {
                // Emit an extra dot at the start of a line
                if( (buffer[position] == Dot) && atLineStart == true) {
                    // The extra dot is written without advancing position. The next pass writes
                    // the original dot, because atLineStart is now false. For ".x" this gives
                    // "..x".
                    target[offset + written++] = Dot;
                    atLineStart = false;
                }
                else {
                    // a line feed starts a new line
                    atLineStart = (buffer[position] == LineFeed);
                    target[offset + written++] = buffer[position++];
                }
            }
            // move data
            count = end - position;
            return(written);
        }
        public override void Close() { source.Close(); return; }
    }
}
