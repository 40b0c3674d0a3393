/*
 * A stream that wraps another stream and hands each read, write, seek, length, position and
 * capability query straight to it, adding no buffering or checks of its own. Closing the wrapper
 * also closes the wrapped stream.
 */
namespace BlockCiphers
{
    internal class ForwardingStream : System.IO.Stream
    {
        /// <summary>
        /// Set once by the constructor and never checked for null, so a null argument makes every
        /// member except Close throw a NullReferenceException when used.
        /// </summary>
        private System.IO.Stream _stream;

        public ForwardingStream( System.IO.Stream  stream )
        {
            _stream = stream;
        }

        public override bool CanRead
        {
            get
            {
                return _stream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return _stream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return _stream.CanWrite;
            }
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override long Length
        {
            get
            {
                return _stream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return _stream.Position;
            }
            set
            {
                _stream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long length)
        {
            _stream.SetLength(length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        public override void Close()
        {
            // The base Close runs first, and then the inner stream is closed. The field is never
            // cleared, so a second Close closes the inner stream again.
            base.Close();
            {
                if( _stream != null )
                {
                    _stream.Close();
                }
            }
        }
    }
}
