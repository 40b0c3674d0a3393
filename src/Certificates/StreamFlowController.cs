/*
 * Per-stream flow control that also feeds the connection-wide controller. Newly received bytes,
 * reads and sends are added to both, and the usable send window is the smaller of the two.
 * ReceiveStreamOffset turns the highest offset seen into a received-byte count and enforces
 * final-size rules once a FIN has arrived. After a FIN, window updates stop for the stream. A
 * stream window that grows pushes the connection window toward 1.5 times its new size.
 */
using System;

namespace Certificates
{
    class StreamFlowController : FlowController
    {
        private ConnectionFlowController ConnectionController;
        private long StreamId;
        private bool FinReceived;

        public StreamFlowController(QuicConnection conn, long streamId, 
                long wndSize, long maxWndSize, long sendWndSize) : base(conn)
        {
            // The connection controller is fetched once here, and every delta this stream reports
            // goes to that instance.
            ConnectionController = conn.GetFlowController();
            StreamId = streamId;
            FinReceived = false;

            ReceiveWindow2 = wndSize;
            ReceiveWindowSize2 = wndSize;
            MaxReceiveWindowSize = maxWndSize;

            SendWindow2 = sendWndSize;
        }

        public void ReceiveStreamOffset(long offset, bool hasFin)
        {
            // Once a FIN has fixed the final size, a FIN at another offset or any offset beyond it
            // is rejected. With a final size of 500, offset 600 fails, and so does a FIN at 400.
            if (FinReceived)
            {
                // There must not be any data received after the fin has been received.
                if (hasFin && (offset != BytesReceived))
                {
                    String msg = "Received inconsistent final offset for stream " + StreamId.ToString() + ", old: " 
                            + BytesReceived.ToString() + ", new: " + offset.ToString() + " bytes";
                    throw new QuicException(1003, msg);
                }
                if (offset > BytesReceived)
                {
                    String msg = "received offset " + offset.ToString() + " for stream " + StreamId.ToString() + ", but final offset was already received at " + BytesReceived.ToString();
                    throw new QuicException(1003, msg);
                }
            }

            if (hasFin) {
                FinReceived = true;
            }

            // BytesReceived is the highest offset seen, not a running sum, so equal or lower
            // offsets add nothing.
            if (offset == BytesReceived) { 
                // duplicate offset received; might happen with STREAM_DATA_BLOCKED frame
                return; 
            }
            else if (offset <= BytesReceived)
            {
                // received a stream frame containing some data that was already received (due to retransmission)
                if (hasFin) {
                    // A FIN below data already received contradicts that data, e.g. 800 received
                    // then a FIN at 700. FinReceived was already set just above before this throw.
                    String msg = "received final offset " + offset.ToString() + " for stream " + StreamId.ToString() 
                            + ", but already received offset " + BytesReceived.ToString() + " before";
                    throw new QuicException(1003, msg);
                }

                return;
            }

            // Only the advance past the previous highest offset is charged, e.g. 300 to 1000 adds
            // 700. The stream limit is checked first, so a stream violation leaves the connection
            // count unchanged.
            long delta = offset - BytesReceived;
            BytesReceived = offset;
            
            if (IsReceiveWindowExceeded()) {
                String msg = "received " + offset.ToString() + " bytes on stream " + StreamId.ToString() + ", allowed " + ReceiveWindow2.ToString() + " bytes";
                throw new QuicException(1004, msg);
            }

            ConnectionController.AddReceivedBytes(delta);
        }

        public override void AddBytesRead(long read)
        {
            base.AddBytesRead(read);

            if (ShouldUpdateStreamWindow()) {
                LogFlowControl("On should update receive window");
                OwnerConnection.SendBlockedFrame(true, StreamId);
            }

            // Reads are forwarded after the stream's own check, so the connection can also request
            // its own window update from the same bytes.
            ConnectionController.AddBytesRead(read);
        }

        // mark all received bytes read when stream is finished
        public void SyncConnectionBytesRead()
        {
            // Forwards the bytes received on this stream but never read, so the connection window
            // can advance: 1000 received with 600 read forwards 400. BytesRead2 itself is left
            // unchanged.
            long remaining = BytesReceived - BytesRead2;
            if (remaining > 0) {
                ConnectionController.AddBytesRead(remaining);
            }
        }

        public override void AddBytesSent(long sent)
        {
            base.AddBytesSent(sent);
            // Every byte sent on the stream also counts against the connection's send limit.
            ConnectionController.AddBytesSent(sent);
        }

        public override long GetAvailableSendWindow()
        {
            // Example: with 5000 left on the stream and 2000 on the connection, 2000 is usable.
            // This also makes IsSendBlocked true when either limit is exhausted.
            return System.Math.Min(base.GetAvailableSendWindow(), ConnectionController.GetAvailableSendWindow());
        }

        public bool ShouldUpdateStreamWindow()
        {
            return !FinReceived && base.ShouldUpdateReceiveWindow();
        }

        public override long GetReceiveWindowUpdate()
        {
            // After a FIN the final size is known, so no update is produced and zero is returned.
            if (FinReceived) {
                return 0;
            }

            long oldNOC = ReceiveWindowSize2;
            long res = base.GetReceiveWindowUpdate();

            // increase connection window size together with stream window size update
            if (ReceiveWindowSize2 > oldNOC) {
                // Example: a stream size doubling to 20000 asks the connection for 30000. That
                // takes effect only if it exceeds the current connection size, and it is capped at
                // the connection's maximum.
                ConnectionController.IncreaseReceiveWindow((long)(1.5 * ReceiveWindowSize2));
            }

            return res;
        }

        public override string ToString()
        {
            return "StreamID(" + StreamId.ToString() + "), " + base.ToString();
        }
    }
}
