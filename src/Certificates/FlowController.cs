/*
 * Shared bookkeeping for send and receive credit, extended by the connection and stream
 * controllers. The send side compares bytes sent with the peer's limit and reports a blocked
 * offset once per limit value. The receive side counts bytes read. Once a quarter or less of the
 * window remains unread, GetReceiveWindowUpdate moves the limit to BytesRead2 plus the window
 * size. Before that, AutoTuneReceiveWindow may double the size if the last stretch was read
 * quickly. The auto-tune timestamp and read count are always reset together.
 */
using System;

namespace Certificates
{
    class FlowController
    {
        private const string LogPrefix = "[FLOW CONTROL] ";

        // size of bytes sent; flow ctrl limit; write-blocked pos; 
        protected internal long BytesSent2 = 0, SendWindow2, BlockedOffset2;

        // bytes read; receive window limit; receive window size; 
        // max receive window size; bytes actually received, last window update time
        protected internal long BytesRead2, ReceiveWindow2, ReceiveWindowSize2, MaxReceiveWindowSize, BytesReceived, LastAutoTuneTime, LastAutoTuneBytesRead;

        protected internal QuicConnection OwnerConnection;
        protected internal RttEstimator Rtt;

        public FlowController(QuicConnection conn)
        {
            OwnerConnection = conn;
            Rtt = OwnerConnection.GetRttEstimator();
        }

        /**
         * send window size is 0.
         */
        public bool IsSendBlocked()
        {
            return GetAvailableSendWindow() == 0;
        }

        public long GetBlockedOffset()
        {
            return BlockedOffset2;
        }

        public bool ShouldSendBlocked()
        {
            // Returns true at most once per send limit. Recording BlockedOffset2 makes repeated
            // calls return false until UpdateSendWindow raises SendWindow2 and that window is used
            // up too.
            if ((GetAvailableSendWindow() != 0) || (SendWindow2 == BlockedOffset2)) {
                return false;
            }
            BlockedOffset2 = SendWindow2;

            return true;
        }

        public virtual long GetAvailableSendWindow()
        {
            // Overshoot is clamped to zero: 1200 sent against a 1000 limit gives 0, not -200.
            if (BytesSent2 > SendWindow2) {
                return 0;
            }
            return SendWindow2 - BytesSent2;
        }

        public void UpdateSendWindow(long off)
        {
            // Limits only rise, so an older, smaller offset arriving late is ignored.
            if (off > SendWindow2) {
                SendWindow2 = off;
                LogFlowControl("On update send window");
            }
        }

        public virtual void AddBytesSent(long sent)
        {
            BytesSent2 += sent;
        }

        public virtual void AddBytesRead(long read)
        {
            // The first read starts the auto-tune clock, so the first measured interval begins at
            // the first read rather than at construction.
            if (BytesRead2 == 0) {
                ResetAutoTune(FileSystem.StreamUtil.CurrentMillis());
            }

            BytesRead2 += read;
        }

        public virtual long GetReceiveWindowUpdate()
        {
            if (!ShouldUpdateReceiveWindow()) {
                return 0;
            }

            AutoTuneReceiveWindow();
            // Example: with BytesRead2 7600 and size 10000, 2400 unread is within the 2500
            // quarter, so the new limit is 17600, unless auto-tune grew the size first.
            ReceiveWindow2 = BytesRead2 + ReceiveWindowSize2;

            return ReceiveWindow2;
        }

        // a quarter of the window or less remains unread
        protected internal virtual bool ShouldUpdateReceiveWindow()
        {
            return ((ReceiveWindow2 - BytesRead2) <= (ReceiveWindowSize2 * 0.25));
        }

        protected internal void AutoTuneReceiveWindow()
        {
            // gathered more data when last update
            long delta = BytesRead2 - LastAutoTuneBytesRead;
            // Tuning is only attempted once more than half the window size has been read since the
            // last reset. Before that the timestamp is kept, so the interval keeps growing.
            if (delta <= (ReceiveWindowSize2 / 2)) {
                return;
            }

            // rtt in milliseconds
            int rtt = Rtt.GetSmoothedRtt();
            // Without a smoothed RTT sample there is no rate to compare against, and the reset
            // point is also left unchanged.
            if (rtt == 0) {
                return;
            }

            // Example: size 10000 with 6000 read since the last reset gives portionRead 0.6. With
            // rtt 50 the threshold is 4 * 0.6 * 50 = 120 ms, so the size doubles to 20000 (capped
            // at MaxReceiveWindowSize) only if less than 120 ms have passed.
            float portionRead = (float)delta / (float)ReceiveWindowSize2;
            long now = FileSystem.StreamUtil.CurrentMillis();

            // double the receive window only when more than half is read at 4 times the rtt rate
            if ((now - LastAutoTuneTime) < (4.0f * portionRead * rtt)) {
                ReceiveWindowSize2 = System.Math.Min((2 * ReceiveWindowSize2), MaxReceiveWindowSize);
            }

            // save last window update and count
            ResetAutoTune(now);
        }

        protected internal void ResetAutoTune(long time)
        {
            LastAutoTuneTime = time;
            LastAutoTuneBytesRead = BytesRead2;
        }

        protected internal bool IsReceiveWindowExceeded()
        {
            // The comparison is strict, so receiving exactly up to the limit is allowed.
            return (BytesReceived > ReceiveWindow2);
        }

        public void LogFlowControl(string message)
        {
            if (OwnerConnection.ShouldLogFlowControl()) {
                OwnerConnection.LogDebug(LogPrefix + message + ", " + ToString());
            }
        }

        public override string ToString()
        {
            return "BytesSent(" + BytesSent2.ToString() + "), SendWindow(" + SendWindow2.ToString() +
                ")" + ", BlockedOffset(" + BlockedOffset2.ToString() + "), BytesRead(" + BytesRead2.ToString() + ")" +
                ", ReceiveWindow(" + ReceiveWindow2.ToString() + ")" + ", ReceiveWindowSize(" + ReceiveWindowSize2.ToString() + ")";
        }
    }
}
