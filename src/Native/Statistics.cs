/*
 * Fifteen int counters laid out back to back. Since every field is a four-byte int, the struct is
 * 60 bytes with no padding.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Statistics
    {
        public int Crc;
        public int Errors;
        public int Retries;
        public int Timeouts;
        public int Sent;
        public int Received;
        public int Dropped;
        public int Queued;
        public int Pending;
        public int Acked;
        public int Nacked;
        public int Window;
        public int Interval;
        public int Latency;
        public int Jitter;
    }
}
