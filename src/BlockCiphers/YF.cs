using System;

namespace BlockCiphers
{
    /// <summary>
    /// Stream wrapper that can buffer data read from an underlying stream.
    /// </summary>
    internal class YF : System.IO.Stream //Inherits from System.IO.Stream
    {
        private Xi.L buffer_state;
        private int buffer_position;
        private System.IO.Stream base_stream;

        public YF( System.IO.Stream  stream ) //Constructor
        {
            /*
             *  constructor.
             */ 

            buffer_state = new Xi.L();
            buffer_state.R = null;
            buffer_state.o = 0;
            this.buffer_position = 0;

            base_stream = stream;
        }


        public override bool CanRead
        {
            get //Overrides CanRead
            {
                return base_stream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get //Overrides CanSeek
            {
                return base_stream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get //Overrides CanWrite
            {
                return base_stream.CanWrite;
            }
        }

        public override void Flush() //Overrides Flush()
        {
            base_stream.Flush();
        }

        public override long Length
        {
            get //Overrides Length
            {
                return base_stream.Length;
            }
        }

        public override long Position
        {
            get //Overrides Position
            {
                // With a buffer, base_stream has already advanced past every byte filled so far,
                // so the logical position is the base position minus the filled count plus the
                // read offset into the buffer.
                if( buffer_state.R != null )
                {
                    return base_stream.Position - buffer_state.o
                        + buffer_position;
                }
                else
                {
                    return base_stream.Position;
                }
            }
            set //Overrides Position
            {
                if( buffer_state.R != null )
                {
                    // base_position is the stream offset of buffer byte 0. For example, base at
                    // 100 with 40 bytes filled gives 60.
                    long base_position = base_stream.Position
                        - buffer_state.o;
                    if( value >= base_position
                        && value < ( base_position + buffer_state.R.Length ) )
                    {
                        // The target lies in the buffer's capacity but may be past the filled
                        // bytes, so more is read first. If it is still past the end of the data,
                        // the call throws instead of moving.
                        FillBuffer();
                        if( value >= ( base_position + buffer_state.o ) )
                        {
                            throw new System.Exception("Can not set position");
                        }
                        buffer_position = (int)( value - base_position );
                        return;
                    }
                    else
                    {
                        // A target outside the buffer window drops the buffer, and every later
                        // read goes straight to base_stream.
                        buffer_state.R = null;
                    }
                }

                base_stream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) //Overrides Read()
        {
            /*
			 *  Read the specified number of bytes from the 
			 *  stream starting a the specified point.
			 */ 

            int result;
            // Reads are served from the buffer first. Unread buffered bytes are returned before
            // anything newer from base_stream.
            if( buffer_state.R != null )
            {
                FillBuffer();

                // Copies at most the filled bytes not yet consumed. With 40 filled, 10 consumed
                // and count 50, this copies 30 and leaves 20 to read.
                result = Math.Min( count, buffer_state.o
                    - buffer_position );
                Array.Copy( buffer_state.R, buffer_position,
                    buffer, offset, result );
                buffer_position += result;
                offset += result;
                count -= result;

                /*
                *  if there are more bytes to be read, that 
                *  cannot be read from the buffer, then we
                *  skip (free) the buffer and read the
                *  data directly from the stream.
                */ 

                if( ( buffer_state.o
                    >= buffer_state.R.Length ) && ( count > 0 ) )
                {
                    buffer_state.R = null;
                    result += base_stream.Read( buffer, offset, count );
                }
            }
            else
            {
                result = base_stream.Read( buffer, offset, count );
            }
            return result;
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin) //Overrides Seek()
        {
            // Seeking drops the buffer, and every later read goes straight to base_stream.
            // A relative seek is taken from the logical position inside the buffer.
            if( buffer_state.R != null )
            {
                if( origin == System.IO.SeekOrigin.Current )
                {
                    offset += buffer_position - buffer_state.o;
                }
                buffer_state.R = null;
            }
            long seek = base_stream.Seek( offset, origin );
            return seek;
        }

        public override void SetLength(long length) //Overrides SetLength()
        {
            base_stream.SetLength( length );
        }

        public override void Write(byte[] buffer, int offset, int count) //Overrides Write()
        {
            base_stream.Write( buffer, offset, count );
        }

        public void SetBufferSize(int bufferSize) //SetBufferSize()
        {
            /*
			 *  Creates a buffer of the specified size
			 *  on this stream.
			 */ 

            if( bufferSize <= 0 )
            {
                return;
            }
            else
            {
                // A new buffer discards any bytes buffered before, and filling starts at the
                // current base_stream position.
                buffer_state.R = new byte[bufferSize];
                buffer_state.o = 0;
                buffer_position = 0;
            }
        }

        /// <summary>
        /// Rewinds to the start of the buffer while keeping its contents, so bytes already read can
        /// be read again while the buffer is still held.
        /// </summary>
        public void ReleaseBufferedStream() //ReleaseBufferedStream()
        {
            /*
			 *  move the read position back to the
			 *  start of the buffer
			 */ 
            buffer_position = 0;
        }

        private void FillBuffer() //FillBuffer()
        {
            /*
			 *  Read more data from the base stream
			 *  into the unused part of the buffer.
			 */ 
            if( ( buffer_state.R != null ) && ( buffer_state.o < buffer_state.R.Length ) )
            {
                // Reads only into the unused tail. A short or zero read leaves the buffer partly
                // filled rather than failing.
                int bytes_read = base_stream.Read( buffer_state.R,
                    buffer_state.o,
                    buffer_state.R.Length - buffer_state.o );
                buffer_state.o = buffer_state.o + bytes_read;
            }
        }

        public override void Close() //Overrides Close()
        {
            base.Close();

            if( base_stream != null )
            {
                base_stream.Close();
                // Clearing the reference makes a second Close skip the base stream, but any other
                // member called after Close will fail on null.
                base_stream = null;
            }
        }
    }
}
