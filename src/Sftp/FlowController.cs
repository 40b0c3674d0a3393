/*
 * Tracks byte-based flow control and congestion control for a connection and its streams.
 * FlowController keeps a send limit granted by the peer and a receive limit it advertises.
 * StreamFlowController adds a per-stream limit on top of a ConnectionFlowController and forwards
 * every sent, received and read byte to it, so both limits are enforced and a stream's send credit
 * is the smaller of the two. A receive-window update is due once unread credit falls to a quarter
 * of the window size, and the window size doubles when data is read faster than the smoothed RTT
 * from RttStats allows for. CongestionController grows and shrinks a congestion window from acks
 * and losses, and uses RttStats to detect persistent congestion.
 */
using System;

namespace Sftp {
    class Placeholder {
        public Placeholder() { }
    }

    /// <summary>
    /// Holds the shared counters for one flow-control scope. The base constructor leaves every
    /// window at zero, so subclasses must set the initial receive window, its size and the cap
    /// before use.
    /// </summary>
    class FlowController {
        private const string LogPrefix = "[FLOW CONTROL] ";

        /// <summary>
        /// Total bytes sent so far. It is compared against SendWindow2, the highest send limit
        /// granted, which only UpdateSendWindow raises.
        /// </summary>
        protected internal long BytesSent2;
        protected internal long SendWindow2;
        /// <summary>
        /// The send limit at which a blocked state was last reported, so the same limit is reported
        /// only once.
        /// </summary>
        protected internal long BlockedOffset2;
        /// <summary>
        /// Bytes the reader has consumed. ReceiveWindow2 is recomputed from it as BytesRead2 +
        /// ReceiveWindowSize2 on each update.
        /// </summary>
        protected internal long BytesRead2;
        /// <summary>
        /// For a stream this is the highest offset seen. For the connection it is the running sum
        /// of new bytes reported by streams.
        /// </summary>
        protected internal long HighestReceivedOffset;
        protected internal long ReceiveWindow2;
        /// <summary>
        /// Credit added on each receive update. Auto-tuning can raise it, but never above
        /// MaxReceiveWindowSize.
        /// </summary>
        protected internal long ReceiveWindowSize2;
        protected internal long MaxReceiveWindowSize;
        /// <summary>
        /// Time and read count at the last auto-tune checkpoint. Together they measure how quickly
        /// the last stretch of data was read.
        /// </summary>
        protected internal long LastUpdateTime;
        protected internal long LastUpdateBytesRead;

        protected internal QuicConnection Owner;
        protected internal RttStats Rtt;

        public FlowController(QuicConnection a) {
            Owner = a;
            Rtt = Owner.GetRttEstimator();
        }

        /// <summary>
        /// Goes through the virtual GetAvailableSendWindow, so for a stream this is also true when
        /// only the connection window is used up.
        /// </summary>
        public bool IsWindowExhausted() {
            return GetAvailableSendWindow() == 0;
        }

        public long GetBlockedOffset() {
            return BlockedOffset2;
        }

        /// <summary>
        /// Returns true at most once per send limit: only when no credit is left and the limit
        /// differs from the last one reported. For example, with SendWindow2=1000, BytesSent2=1000
        /// and BlockedOffset2=0, it stores 1000 and returns true; later calls return false until
        /// the window grows.
        /// </summary>
        public bool UpdateBlockedOffset() {
            if (GetAvailableSendWindow() != 0 || SendWindow2 == BlockedOffset2)
                return false;

            BlockedOffset2 = SendWindow2;
            return true;
        }

        /// <summary>
        /// Clamped to zero, so the result is never negative even when more was sent than the limit.
        /// </summary>
        public virtual long GetAvailableSendWindow() {
            if (BytesSent2 > SendWindow2)
                return 0;

            return SendWindow2 - BytesSent2;
        }

        /// <summary>
        /// Limits only move forward. An equal or smaller value, such as an older update arriving
        /// late, is ignored.
        /// </summary>
        public void UpdateSendWindow(long a) {
            if (a > SendWindow2) {
                SendWindow2 = a;
                LogFlowControl("On update send window");
            }
        }

        public virtual void AddBytesSent(long a) {
            BytesSent2 += a;
        }

        /// <summary>
        /// The first read sets the auto-tune checkpoint, so the first interval is measured from
        /// when reading began.
        /// </summary>
        public virtual void AddBytesRead(long a) {
            if (BytesRead2 == 0)
                RecordWindowUpdate(Runtime2.BufferOps.CurrentTimeMillis());

            BytesRead2 += a;
        }

        /// <summary>
        /// Returns 0 when no update is due. Otherwise it may enlarge the window size first, then
        /// moves the limit to BytesRead2 + size. Example: size 1000, 800 read, limit 1000 leaves
        /// 200 &lt;= 250, so the new limit is 1800 if no tuning happened.
        /// </summary>
        public virtual long GetReceiveWindowUpdate() {
            if (!ShouldSendWindowUpdate())
                return 0;

            AutoTuneReceiveWindow();
            ReceiveWindow2 = BytesRead2 + ReceiveWindowSize2;
            return ReceiveWindow2;
        }

        /// <summary>
        /// True when the unread remaining credit is at most a quarter of the window size. The
        /// comparison is done as a double.
        /// </summary>
        protected internal virtual bool ShouldSendWindowUpdate() {
            long a = ReceiveWindow2 - BytesRead2;
            return a <= ReceiveWindowSize2 * 0.25;
        }

        /// <summary>
        /// Tunes only after more than half a window has been read since the checkpoint. It doubles
        /// the size, capped, if that data took less than 4 × (fraction of window) × SRTT ms.
        /// Example: size 1000, 600 read, SRTT 50 gives a 120 ms threshold; at 100 ms the size
        /// becomes 2000. Once past the half-window check, the checkpoint is reset whether or not
        /// the size grew.
        /// </summary>
        protected internal void AutoTuneReceiveWindow() {
            long a = BytesRead2 - LastUpdateBytesRead;
            if (a <= ReceiveWindowSize2 / 2)
                return;

            int b = Rtt.GetSmoothedRtt();

            if (b == 0) {
                return;
            }

            float c = (float)a / (float)ReceiveWindowSize2;
            long d = Runtime2.BufferOps.CurrentTimeMillis();
            if (d - LastUpdateTime < 4f * c * b) {
                ReceiveWindowSize2 = Math.Min(2 * ReceiveWindowSize2, MaxReceiveWindowSize);
            }

            RecordWindowUpdate(d);
        }

        protected internal void RecordWindowUpdate(long a) {
            LastUpdateTime = a;
            LastUpdateBytesRead = BytesRead2;
        }

        /// <summary>
        /// A high mark beyond the advertised limit means the peer sent more than it was allowed.
        /// </summary>
        protected internal bool IsReceiveWindowExceeded() {
            return HighestReceivedOffset > ReceiveWindow2;
        }

        /// <summary>
        /// Appends the current counters from ToString to the message, and logs only when the owner
        /// enables flow logging.
        /// </summary>
        public void LogFlowControl(string a) {
            if (Owner.IsFlowLoggingEnabled()) {
                Owner.LogDebug(LogPrefix + a + ", " + ToString());
            }
        }

        public override string ToString() {
            return "BytesSent(" + BytesSent2 + "), SendWindow(" + SendWindow2 + "), BlockedOffset(" + BlockedOffset2 + "), BytesRead(" + BytesRead2 + "), ReceiveWindow(" + ReceiveWindow2 + "), ReceiveWindowSize(" + ReceiveWindowSize2 + ")";
        }
    }

    /////////////////////////////////////////////////////////////
    ///////////// CONNECTION FLOW CONTROLLER ///////////////////
    class ConnectionFlowController : FlowController {
        /// <summary>
        /// b is both the initial receive limit and the initial window size, and c caps all later
        /// growth. The send window stays zero until UpdateSendWindow is called.
        /// </summary>
        public ConnectionFlowController(QuicConnection a, long b, long c) : base(a) {
            ReceiveWindow2 = b;
            ReceiveWindowSize2 = b;
            MaxReceiveWindowSize = c;
        }

        /// <summary>
        /// a is a count of new bytes, not an offset; StreamFlowController passes the growth of its
        /// own high mark. The running total is checked against the connection limit, and error code
        /// 1004 is thrown when it is exceeded.
        /// </summary>
        public void OnDataReceived(long a) {
            HighestReceivedOffset += a;
            if (IsReceiveWindowExceeded()) {
                throw new CryptoException(1004, "Received " + HighestReceivedOffset + " bytes for the connection, allowed " + ReceiveWindow2 + " bytes");
            }
        }

        /// <summary>
        /// After counting the read, it asks the connection for a connection-level update, flagged
        /// false with id -1, once the quarter-window threshold is reached.
        /// </summary>
        public override void AddBytesRead(long a) {
            base.AddBytesRead(a);
            if (ShouldSendWindowUpdate()) {
                LogFlowControl("On should update receive window");
                Owner.SendFlowControlUpdate(false, -1);
            }
        }

        public override long GetReceiveWindowUpdate() {
            return base.GetReceiveWindowUpdate();
        }

        /// <summary>
        /// Only grows the size, capped at MaxReceiveWindowSize. It also resets the auto-tune
        /// checkpoint, so tuning restarts its measurement from the enlarged size.
        /// </summary>
        public void IncreaseReceiveWindow(long a) {
            if (a > ReceiveWindowSize2) {
                ReceiveWindowSize2 = Math.Min(a, MaxReceiveWindowSize);
                RecordWindowUpdate(Runtime2.BufferOps.CurrentTimeMillis());
            }
        }

        public override string ToString() {
            return "Connection " + base.ToString();
        }
    }

    /////////////////////////////////////////////////////////////
    ////////////// STREAM FLOW CONTROLLER ///////////////////////

    class StreamFlowController : FlowController {
        private ConnectionFlowController ConnectionFlow;
        private long StreamId;
        /// <summary>
        /// Set once a final offset arrives. After that the offset may not move and no receive
        /// updates are produced.
        /// </summary>
        private bool FinalOffsetReceived;

        /// <summary>
        /// b is the stream id, c the initial receive window and size, d the size cap, and e the
        /// initial send limit. The connection's controller is fetched here, so it must exist before
        /// any stream controller is built.
        /// </summary>
        public StreamFlowController(QuicConnection a, long b, long c, long d, long e) : base(a) {
            ConnectionFlow = a.GetFlowController();
            StreamId = b;
            FinalOffsetReceived = false;
            ReceiveWindow2 = c;
            ReceiveWindowSize2 = c;
            MaxReceiveWindowSize = d;
            SendWindow2 = e;
        }

        /// <summary>
        /// a is the end offset of received data and b marks it as final. After a final offset, a
        /// different final value or any larger offset is error 1003. A new final offset below the
        /// high mark is also 1003. Only growth past the old high mark is charged, first against the
        /// stream limit (error 1004), then to the connection. Example: high mark 100 and a=150
        /// passes 50 bytes on.
        /// </summary>
        public void OnStreamDataReceived(long a, bool b) {
            if (FinalOffsetReceived) {
                if (b && a != HighestReceivedOffset) {
                    throw new CryptoException(1003, "Received inconsistent final offset for stream " + StreamId + ", old: " + HighestReceivedOffset + ", new: " + a + " bytes");
                }
                if (a > HighestReceivedOffset) {
                    throw new CryptoException(1003, "received offset " + a + " for stream " + StreamId + ", but final offset was already received at " + HighestReceivedOffset);
                }
            }

            if (b) {
                FinalOffsetReceived = true;
            }

            // The final flag is already recorded, so a final offset exactly at the high mark is
            // accepted with nothing to charge.
            if (a == HighestReceivedOffset)
                return;

            if (a <= HighestReceivedOffset) {
                if (b)
                    throw new CryptoException(1003, "received final offset " + a + " for stream " + StreamId + ", but already received offset " + HighestReceivedOffset + " before");
                return;
            }

            long c = a - HighestReceivedOffset;
            HighestReceivedOffset = a;

            if (IsReceiveWindowExceeded()) {
                throw new CryptoException(1004, "received " + a + " bytes on stream " + StreamId + ", allowed " + ReceiveWindow2 + " bytes");
            }

            ConnectionFlow.OnDataReceived(c);
        }

        /// <summary>
        /// The stream-level request carries the stream id. The same byte count is then charged to
        /// the connection, which may trigger its own update.
        /// </summary>
        public override void AddBytesRead(long a) {
            base.AddBytesRead(a);

            if (ShouldSendStreamUpdate()) {
                LogFlowControl("On should update receive window");
                Owner.SendFlowControlUpdate(
                    true,
                    StreamId
                );
            }

            ConnectionFlow.AddBytesRead(a);
        }

        /// <summary>
        /// Credits the connection with bytes received on this stream but never read, so they stop
        /// counting against the connection window. The stream's own counters are left unchanged.
        /// </summary>
        public void ReleaseUnreadBytes() {
            long a = HighestReceivedOffset - BytesRead2;
            if (a > 0) {
                ConnectionFlow.AddBytesRead(a);
            }
        }

        /// <summary>
        /// Sent bytes count against both the stream and the connection limits.
        /// </summary>
        public override void AddBytesSent(long a) {
            base.AddBytesSent(a);
            ConnectionFlow.AddBytesSent(a);
        }

        public override long GetAvailableSendWindow() {
            return Math.Min(base.GetAvailableSendWindow(), ConnectionFlow.GetAvailableSendWindow());
        }

        /// <summary>
        /// After a final offset the peer can send nothing more, so no further stream credit is
        /// offered.
        /// </summary>
        public bool ShouldSendStreamUpdate() {
            return !FinalOffsetReceived && base.ShouldSendWindowUpdate();
        }

        /// <summary>
        /// If auto-tuning enlarged the stream window, the connection size is raised to 1.5 times
        /// the new stream size. This keeps connection credit ahead of the stream's. Example: a
        /// stream growing from 1000 to 2000 asks for 3000, which is ignored if it is not larger,
        /// and capped at the maximum.
        /// </summary>
        public override long GetReceiveWindowUpdate() {
            if (FinalOffsetReceived) {
                return 0;
            }

            long a = ReceiveWindowSize2;
            long b = base.GetReceiveWindowUpdate();

            if (ReceiveWindowSize2 > a) {
                ConnectionFlow.IncreaseReceiveWindow((long)(1.5 * ReceiveWindowSize2));
            }

            return b;
        }

        public override string ToString() {
            return "StreamID(" + StreamId + "), " + base.ToString();
        }
    }

    ////////////////////////////////////////////////////////
    ///////////// CONGESTION CONTROLLER ///////////////////

    class CongestionController {
        private const string StateSlowStart = "Slow Start";
        private const string StateRecovery = "Recovery";
        private const string StateCongestionAvoidance = "Congestion Avoidance";

        private long BytesInFlight;
        private long CongestionWindow;
        /// <summary>
        /// Time the current recovery began. Packets sent at or before it do not change the window.
        /// </summary>
        private long RecoveryStartTime;
        /// <summary>
        /// Acked bytes gathered during congestion avoidance. Each full window's worth adds one
        /// datagram to the window.
        /// </summary>
        private long BytesAckedInAvoidance;

        private QuicConnection Connection;
        private RttStats Rtt;

        /// <summary>
        /// Sets the initial window of 12000 bytes and the minimum window of 2400 bytes.
        /// </summary>
        private int MaxDatagramSize = 1200;
        /// <summary>
        /// Unbounded until the first congestion event, so the controller starts in slow start.
        /// </summary>
        private long SlowStartThreshold = long.MaxValue;
        private string State = StateSlowStart;
        private const string LogPrefix = "[CONGESTION CONTROL] ";

        public CongestionController(QuicConnection a) {
            Connection = a;
            Rtt = Connection.GetRttEstimator();
            CongestionWindow = GetInitialWindow();
        }

        /// <summary>
        /// Can go negative when bytes in flight exceed a window that a congestion event has just
        /// reduced.
        /// </summary>
        public long GetAvailableWindow() {
            return CongestionWindow - BytesInFlight;
        }

        /// <summary>
        /// Logs only when bytes in flight go from zero to some value.
        /// </summary>
        public void OnPacketSent(int a) {
            if (BytesInFlight == 0) {
                LogCongestion("on congestion controller initialized");
            }

            BytesInFlight += a;
        }

        public void OnPacketsAcked(Runtime2.ObjectList a) {
            for (int b = 0; b < a.Count; b++) {
                OnPacketAcked((SentPacket)a[b]);
            }
        }

        /// <summary>
        /// Packets not in flight are ignored. For the rest, in-flight bytes are always released,
        /// but the window stays the same during migration or when the packet was sent before
        /// recovery began. In slow start the window grows by the packet size; in avoidance it grows
        /// by one datagram per window acked. Example: at window 12000, ten 1200-byte acks make it
        /// 13200 and reset the counter to 0.
        /// </summary>
        public void OnPacketAcked(SentPacket a) {
            if (!a.IsInFlight)
                return;

            BytesInFlight -= a.PacketSize;

            if (Connection.IsMigrating())
                return;

            if (InRecovery(a.SendTime))
                return;

            if (CongestionWindow < SlowStartThreshold) {
                State = StateSlowStart;
                CongestionWindow += a.PacketSize;
            } else {
                State = StateCongestionAvoidance;
                BytesAckedInAvoidance += a.PacketSize;
                if (BytesAckedInAvoidance >= CongestionWindow) {
                    BytesAckedInAvoidance -= CongestionWindow;
                    CongestionWindow += MaxDatagramSize;
                }
            }

            LogCongestion("On packet acked");
        }

        /// <summary>
        /// a is the send time of the newest lost packet. A loss from before the current recovery
        /// start is ignored, so one burst of losses reduces the window only once. The window is
        /// halved but never drops below 2 datagrams: 12000 becomes 6000, while 3000 gives a
        /// threshold of 1500 and a window of 2400.
        /// </summary>
        public void OnCongestionEvent(long a) {
            if (InRecovery(a))
                return;

            State = StateRecovery;
            RecoveryStartTime = Runtime2.BufferOps.CurrentTimeMillis();
            SlowStartThreshold = CongestionWindow / 2;
            CongestionWindow = Math.Max(SlowStartThreshold, GetMinimumWindow());
            Connection.OnIdle();
            LogCongestion("on congestion event");
        }

        /// <summary>
        /// Releases the bytes of lost in-flight packets and raises one congestion event keyed on
        /// the latest lost send time. Persistent congestion is checked only after the first RTT
        /// sample, and only among packets sent after it. When it is found, the window drops to the
        /// minimum and recovery is cleared, but the threshold keeps the value the congestion event
        /// set.
        /// </summary>
        public void OnPacketsLost(Runtime2.ObjectList a) {
            long b = 0;

            for (int c = 0; c < a.Count; c++) {
                SentPacket d = (SentPacket)a[c];
                if (d.IsInFlight) {
                    BytesInFlight -= d.PacketSize;
                    b = Math.Max(b, d.SendTime);
                }
            }

            if (b != 0) {
                OnCongestionEvent(b);
            }

            if (Rtt.GetFirstSampleTime() == 0)
                return;

            Runtime2.ObjectList e = new Runtime2.ObjectList();
            for (int c = 0; c < a.Count; c++) {
                SentPacket f = (SentPacket)a[c];

                if (f.SendTime > Rtt.GetFirstSampleTime()) {
                    e.Add(f);
                }
            }

            if (IsPersistentCongestion(e)) {
                CongestionWindow = GetMinimumWindow();
                RecoveryStartTime = 0;
                State = StateSlowStart;
                LogCongestion("on packet lost (Persistent congestion is detected)");
            }
        }

        /// <summary>
        /// Releases in-flight bytes without any congestion response.
        /// </summary>
        public void OnPacketsDiscarded(Runtime2.ObjectList a) {
            for (int b = 0; b < a.Count; b++) {
                SentPacket c = (SentPacket)a[b];

                if (c.IsInFlight) {
                    BytesInFlight -= c.PacketSize;
                }
            }
        }

        /// <summary>
        /// The check is inclusive. Before any event RecoveryStartTime is 0, so only packets with
        /// send time 0 or less count as in recovery.
        /// </summary>
        private bool InRecovery(long a) {
            return a <= RecoveryStartTime;
        }

        /// <summary>
        /// Walks backward from the last packet while each earlier entry's number is exactly one
        /// less, summing the send-time gaps. It returns true once the span exceeds three probe
        /// timeouts, and false at the first break in numbering. Example: with PTO 100, packets 7, 8
        /// and 9 sent at 0, 200 and 400 give 200 and then 400, which is over 300, so true.
        /// </summary>
        private bool IsPersistentCongestion(Runtime2.ObjectList a) {
            if (Rtt.GetFirstSampleTime() == 0)
                return false;

            if (a.Count < 2)
                return false;

            long b = GetPersistentCongestionDuration();
            long c = 0;

            SentPacket d = (SentPacket)a[a.Count - 1];

            for (int e = a.Count - 2; e >= 0; e--) {
                SentPacket o = (SentPacket)a[e];
                if (d.PacketNumber == o.PacketNumber + 1) {
                    c += d.SendTime - o.SendTime;
                    if (c > b) {
                        return true;
                    }
                } else {
                    return false;
                }

                d = o;
            }

            return false;
        }

        private int GetInitialWindow() {
            return 10 * MaxDatagramSize;
        }

        private int GetMinimumWindow() {
            return 2 * MaxDatagramSize;
        }

        /// <summary>
        /// Three probe timeouts, each including the peer's max ack delay.
        /// </summary>
        private long GetPersistentCongestionDuration() {
            return Rtt.GetProbeTimeout(Connection.GetPeerParameters().MaxAckDelay) * 3;
        }

        public void LogCongestion(string a) {
            if (Connection.IsCongestionLoggingEnabled()) {
                Connection.LogDebug(LogPrefix + a + ", " + ToString());
            }
        }

        public override string ToString() {
            return "State(" + State + "), BytesInFlight(" + BytesInFlight + "), CongestionWindow(" + CongestionWindow + "), SlowStartThresh(" + SlowStartThreshold + "), CongestionRecoveryStartTime(" + RecoveryStartTime + ")";
        }
    }

    ////////////////////////////////////////////////////////
    ////////////////// RTT CALCULATION /////////////////////

    class RttStats {
        /// <summary>
        /// Starts at int.MaxValue, so the first sample always becomes the minimum.
        /// </summary>
        private int MinRtt = int.MaxValue;
        private int SmoothedRtt;
        private int RttVariance;
        private int LatestRtt;
        private long FirstSampleTime;
        /// <summary>
        /// Evaluates to 333. It is reported as the smoothed RTT until the first sample arrives.
        /// </summary>
        private const int DefaultRtt = (int)(1000f * 15f / 45f);

        /// <summary>
        /// a is the measured RTT and b the ack delay. The first sample sets SRTT to a and variance
        /// to a/2. Later, the delay is subtracted only when the sample stays above MinRtt. SRTT
        /// becomes 7/8 old plus 1/8 sample, and variance becomes 3/4 old plus 1/4 of |new SRTT −
        /// sample|. Example: SRTT 100, sample 180, delay 20 and min 50 give 160, then SRTT 107 and
        /// a deviation of 53.
        /// </summary>
        public void UpdateRtt(int a, int b) {
            if (FirstSampleTime == 0)
                FirstSampleTime = Runtime2.BufferOps.CurrentTimeMillis();

            LatestRtt = a;
            if (a < MinRtt) {
                MinRtt = a;
            }

            if (SmoothedRtt == 0) {
                SmoothedRtt = a;
                RttVariance = (int)(a / 2);
                return;
            }

            if (MinRtt + b < LatestRtt)
                a = LatestRtt - b;

            SmoothedRtt = (7 * SmoothedRtt + a) / 8;
            int c = Math.Abs(SmoothedRtt - a);
            RttVariance = (3 * RttVariance + c) / 4;
        }

        /// <summary>
        /// Computed as SRTT + max(4 × variance, 1) + a. With no samples this is 333 + 664 + a = 997
        /// + a.
        /// </summary>
        public long GetProbeTimeout(long a) {
            return GetSmoothedRtt() + Math.Max(4 * GetRttVariance(), 1) + a;
        }

        public int GetSmoothedRtt() {
            if (SmoothedRtt == 0) {
                return DefaultRtt;
            }

            return SmoothedRtt;
        }

        /// <summary>
        /// A variance of 0, whether unset or produced by samples, reports as 166.
        /// </summary>
        public int GetRttVariance() {
            if (RttVariance == 0) {
                return DefaultRtt / 2;
            }

            return RttVariance;
        }

        public int GetLatestRtt() {
            return LatestRtt;
        }

        public long GetFirstSampleTime() {
            return FirstSampleTime;
        }

        public override string ToString() {
            return "[RTT]: min_rtt(" + MinRtt + "), smoothed_rtt(" + SmoothedRtt + "), rttvar(" + RttVariance + "), latest_rtt(" + LatestRtt + ")";
        }
    }


}
