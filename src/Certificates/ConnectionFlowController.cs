/*
 * Tracks receive credit for the whole connection. Stream controllers report newly received bytes,
 * bytes read and window growth here. Receiving past the advertised limit raises a QuicException.
 * When reading leaves a quarter or less of the window unread, it asks the connection to send a
 * frame through SendBlockedFrame with no stream ID.
 */
using System;

namespace Certificates
{
    class ConnectionFlowController : FlowController
    {
        public ConnectionFlowController(QuicConnection conn, long size, long maxSize) : base(conn)
        {
            // The initial limit and the window size are equal, so ShouldUpdateReceiveWindow first
            // fires once about three quarters of size has been read.
            ReceiveWindow2 = size;
            ReceiveWindowSize2 = size;
            MaxReceiveWindowSize = maxSize;
        }

        public void AddReceivedBytes(long recv)
        {
            // The count is increased before the check, so the exception message reports the total
            // including the bytes that overran the limit.
            BytesReceived += recv;

            // received more bytes than data window allowed
            if (IsReceiveWindowExceeded()) {
                throw new QuicException(1004, "Received " + BytesReceived.ToString() + " bytes for the connection, allowed " + ReceiveWindow2.ToString() + " bytes");
            }
        }

        public override void AddBytesRead(long read)
        {
            base.AddBytesRead(read);

            if (ShouldUpdateReceiveWindow()) {
                LogFlowControl("On should update receive window");
                OwnerConnection.SendBlockedFrame(false, -1);
            }
        }

        public override long GetReceiveWindowUpdate()
        {
            long oldNOC = ReceiveWindowSize2;
            long res = base.GetReceiveWindowUpdate();

            return res;
        }

        public void IncreaseReceiveWindow(long size)
        {
            // Only growth is applied, capped at MaxReceiveWindowSize. Resetting auto-tune makes
            // the next doubling test measure from this moment and from the current read count.
            if (size > ReceiveWindowSize2) {
                ReceiveWindowSize2 = System.Math.Min(size, MaxReceiveWindowSize);
                ResetAutoTune(FileSystem.StreamUtil.CurrentMillis());
            }
        }

        public override string ToString()
        {
            return "Connection " + base.ToString();
        }
    }
}
