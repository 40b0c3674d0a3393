/*
 * Holds the state of one open ASN.1 element for AsnReader and AsnWriter: tag, length (-1 for
 * indefinite), bytes consumed so far and parent/child links.
 */
using Sftp;

namespace Sftp
{
    internal class AsnElement
    {
        public int Tag = 0;

        public int Reserved = 0;

        public long Length = 0;

        public long Consumed = 0;

        public int StartPosition = 0;

        public AsnElement Previous = null;

        public AsnElement Next = null;

        public bool IsConstructed()
        {
            return (Tag & 0x20) != 0;
        }

        public bool IsIndefinite()
        {
            return Length == -1;
        }
    }
}
