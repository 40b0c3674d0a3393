namespace Certificates
{
    // https://datatracker.ietf.org/doc/html/rfc9002#section-7.3
    class CongestionController
    {
        private const string SlowStart = "Slow Start";
        private const string Recovery = "Recovery";
        private const string CongestionAvoidance = "Congestion Avoidance";

        private const string LogPrefix = "[CONGESTION CONTROL] ";

        /// <summary>
        /// The initial and minimum windows scale with this value.
        /// </summary>
        private int MaxDatagramSize = 1200;        // Maximum Datagram Size

        private long BytesInFlight, CongestionWindow;
        private long SlowStartThreshold = long.MaxValue;
        private long RecoveryStartTime;
        private long AvoidanceAckedBytes;

        private QuicConnection Connection;
        private RttEstimator Rtt;

        private string State = SlowStart;

        public CongestionController(QuicConnection conn)
        {
            Connection = conn;
            Rtt = Connection.GetRttEstimator();

            CongestionWindow = NewIW();
        }

        public long GetAvailableCongestionWindow()
        {
            return (CongestionWindow - BytesInFlight);
        }

        // When a sender sends a packet, BytesInFlight is increased by the number of bytes in the packet. 
        public void OnPacketSent(int sendBytes)
        {
            // This only logs. Nothing is set up.
            if (BytesInFlight == 0) {
                LogCongestion("on congestion controller initialized");
            }

            BytesInFlight += sendBytes;
        }

        public void OnPacketsAcked(FileSystem.ObjectList ackedPackets)
        {
            for (int i = 0; i < ackedPackets.Count; i++) {
                OnPacketAcked((SentPacket)ackedPackets[i]);
            }
        }

        // return sent packet's payload bytes to available congestion window bytes
        public void OnPacketAcked(SentPacket p)
        {
            // Packets not counted in flight, such as ack-only packets, never changed
            // BytesInFlight.
            if (!p.IsInFlight) {
                return;
            }
            BytesInFlight -= p.PacketSize;

            // When multiplexed, acks free bytes in flight but do not grow the window.
            if (Connection.IsMultiplexed()) {
                return;
            }

            // Packets sent before recovery began do not grow the window, so a lossy flight cannot
            // undo the cut.
            if (InRecoveryPeriod(p.SendTime)) {
                return;
            }

            if (CongestionWindow < SlowStartThreshold) {
                State = SlowStart;
                CongestionWindow += p.PacketSize;
            }
            else {
                State = CongestionAvoidance;
                AvoidanceAckedBytes += p.PacketSize;
                // About one datagram is added per full window acked. For example, with a window of
                // 12000, 12000 acked bytes add 1200.
                if (AvoidanceAckedBytes >= CongestionWindow) {
                    AvoidanceAckedBytes -= CongestionWindow;
                    CongestionWindow += MaxDatagramSize;
                }
            }

            LogCongestion("On packet acked");
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#section-7.3.1.
        public void OnCongestionEvent(long sentTime)
        {
            // Start a new recovery period if the packet was sent after the current recovery start time (recoverry state).  
            if (InRecoveryPeriod(sentTime))
            {
                return;
            }

            // The recovery start time is the current time, so only packets sent after this point
            // can end recovery.
            State = Recovery;
            RecoveryStartTime = FileSystem.StreamUtil.CurrentMillis();

            // Slow start threshold is half the CWND
            SlowStartThreshold = (CongestionWindow / 2);

            // Minimally two packets in CWND
            CongestionWindow = System.Math.Max(SlowStartThreshold, MinimumWindow());
            // Flushing after the window shrinks lets queued data respect the new limit.
            Connection.Flush();

            LogCongestion("on congestion event");
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#name-processing-and-removing-ac.
        public void OnPacketsLost(FileSystem.ObjectList dropPackets)
        {
            // Find the largest time of sent packet
            long sentTime = 0;

            // One congestion event is raised for the whole batch, using the newest send time, so a
            // burst of losses halves the window only once.
            for (int i = 0; i < dropPackets.Count; i++) {
                SentPacket p = (SentPacket)dropPackets[i];
                if (p.IsInFlight) {
                    BytesInFlight -= p.PacketSize;

                    // NOTE: Congestion response should be applied once when bulk flight packets are lost
                    sentTime = System.Math.Max(sentTime, p.SendTime);
                }
            }

            // https://datatracker.ietf.org/doc/html/rfc9002#section-7.3.2.
            // "On entering a recovery period, an endpoint SHOULD reduce..."
            if (sentTime != 0) {
                OnCongestionEvent(sentTime);
            }

            // https://datatracker.ietf.org/doc/html/rfc9002#section-7.6.1.
            if (Rtt.GetFirstSampleTime() == 0) {
                return;
            }

            FileSystem.ObjectList cwndPackets = new FileSystem.ObjectList();

            // Exclude non-ack eliciting frames in persistent congestion
            for (int i = 0; i < dropPackets.Count; i++) {
                SentPacket p = (SentPacket)dropPackets[i];
                // Only packets sent after the first RTT sample count toward persistent congestion.
                if (p.SendTime > Rtt.GetFirstSampleTime()) {
                    cwndPackets.Add(p);
                }
            }

            if (IsPersistent(cwndPackets)) {
                // Collapse cwnd
                CongestionWindow = MinimumWindow();
                // Clearing the recovery time lets the next ack grow the window again straight
                // away.
                RecoveryStartTime = 0;
                State = SlowStart;

                LogCongestion("on packet lost (Persistent congestion is detected)");
            }
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#section-7.8.
        public void RemoveBytesInFlight(FileSystem.ObjectList drop)
        {
            for (int i = 0; i < drop.Count; i++) {
                SentPacket p = (SentPacket)drop[i];
                if (p.IsInFlight) {
                    BytesInFlight -= p.PacketSize;
                }
            }
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#section-7.3.2.
        private bool InRecoveryPeriod(long sentTime)
        {
            // Equal times count as inside recovery, so a packet sent in the same millisecond as
            // the cut is ignored.
            return (sentTime <= RecoveryStartTime);
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#section-7.6.2.
        private bool IsPersistent(FileSystem.ObjectList cwndLostPackets)
        {
            // Enough link RTT is not available yet
            if (Rtt.GetFirstSampleTime() == 0) {
                return false;
            }

            if (cwndLostPackets.Count < 2) {
                return false;
            }

            // 3*default PTO 
            long persisTime = PersistentCongestionDuration();

            // The duration of the persistent_congestion_threshold is computed as follows:
            // (smoothed_rtt + 4 * rttvar + max_ack_delay) *
            //    kPersistentCongestionThreshold (kPersistentCongestionThreshold = 3)
            long timeSum = 0;

            // Find two packet lost gap longer than 3 PTO
            SentPacket last = (SentPacket)cwndLostPackets[cwndLostPackets.Count - 1];

            // cwndLostPackets should be sorted in ascending order [size-1] ... [0]
            for (int i = (cwndLostPackets.Count - 2); i >= 0; i--) {
                SentPacket p = (SentPacket)cwndLostPackets[i];

                // Must all consecutive packets have been lost
                if (last.PacketNumber == (p.PacketNumber + 1)) {
                    // consecutive lost, acumulate time span
                    timeSum += (last.SendTime - p.SendTime);
                    if (timeSum > persisTime) {
                        return true;
                    }
                }
                else {
                    return false;
                }

                last = p;
            }

            return false;
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#section-7.2.
        // Initial state
        private int NewIW()
        {
            return (10 * MaxDatagramSize);
        }

        private long PersistentCongestionDuration()
        {
            // The peer's _MDA value is taken as the ack delay for the probe timeout.
            return (Rtt.GetProbeTimeout(Connection.GetPeerTransportParameters()._MDA) * 3);
        }

        // https://datatracker.ietf.org/doc/html/rfc9002#section-7.2.
        private int MinimumWindow()
        {
            return 2 * MaxDatagramSize;
        }

        public void LogCongestion(string message)
        {
            if (Connection.ShouldLogCongestionControl()) {
                Connection.LogDebug(LogPrefix + message + ", " + ToString());
            }
        }

        public override string ToString()
        {
            return "State(" + State + "), BytesInFlight(" + BytesInFlight.ToString() + "), CongestionWindow(" + CongestionWindow.ToString() +
                "), SlowStartThresh(" + SlowStartThreshold.ToString() + "), CongestionRecoveryStartTime(" + RecoveryStartTime.ToString() + ")";
        }
    }
}
