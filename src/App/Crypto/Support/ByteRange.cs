/*
 * Holds a half-open byte span [Start, End) tagged plain (0), filled (1) or modified (2); Length is
 * End minus Start, and both ends default to -1.
 */
namespace App.Crypto.Support {
    internal class ByteRange {
        public const int StatePlain = 0;
        public const int StateFilled = 1;
        public const int StateModified = 2;

        public int State;
        public long Start = -1L;
        public long End = -1L;

        public ByteRange(long start, long end, int state) { Start = start; End = end; State = state; }
        public ByteRange(long start, long end) : this(start, end, StatePlain) { }
        public long Length { get { return End - Start; } }
    }
}
