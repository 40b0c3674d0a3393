/*
 * Decides when and what to acknowledge for received packets, keeping one AckTracker per packet
 * space inside ReceiveManager. Each received packet goes through ReceiveManager.OnPacketReceived
 * into the tracker for its space. That tracker records the number in a RangeSet and then either
 * asks for an immediate ACK or arms an alarm. BuildAckFrame later turns the recorded ranges into
 * an AckFrame and clears the pending state, and OnAckFrameSent trims the ranges covered by a sent
 * ACK. GetNextAckAlarm gives the caller the earliest armed alarm across all spaces, so it knows
 * when to call BuildAckFrame with onlyIfDue.
 */
namespace Sftp
{
    using System.Text;

    /// <summary>
    /// Per-space acknowledgement state; AckPending, AckImmediately, PacketsSinceAck and
    /// AckAlarmTime are set while receiving and are all reset together by BuildAckFrame.
    /// </summary>
    internal class AckTracker
    {
        /// <summary>
        /// Added to the receive time to arm the alarm; with the default 0 the alarm is due as soon
        /// as it is set.
        /// </summary>
        internal long AckDelay = 0L;

        internal long LargestReceivedPacket;

        internal long LargestReceivedTime;

        /// <summary>
        /// OnPacketReceived drops packet numbers below this, and IsMissingPacket never counts them
        /// as missing.
        /// </summary>
        internal long MinPacketNumber = 0;

        internal bool AckPending = false;

        internal bool AckImmediately = false;

        internal RangeSet receivedRanges = new RangeSet();

        internal int AckDelayExponent = 3;

        internal int PacketsSinceAck = 0;

        /// <summary>
        /// Absolute time in ms when a delayed ACK becomes due; 0 means no alarm, which is how
        /// GetNextAckAlarm skips this tracker.
        /// </summary>
        internal long AckAlarmTime = 0L;

        /// <summary>
        /// The most recent frame built here; it stays null until the first one, so the first
        /// retransmittable packet asks for an immediate ACK.
        /// </summary>
        internal AckFrame LastAckFrame;

        private ReceiveManager manager;

        public AckTracker(ReceiveManager receiveManager)
        {
            manager = receiveManager;
        }

        public void OnPacketReceived(Packet packet)
        {

            long packetNumber = packet.GetPacketNumber();
            if (packetNumber < MinPacketNumber)
            {
                return;
            }
            // This is checked against the last ACK sent, so a packet below what was already
            // acknowledged, but not inside it, counts as filling a gap.
            var wasMissing = IsMissingPacket(packetNumber);
            // Uses >= so a repeat of the current largest number also refreshes
            // LargestReceivedTime, which BuildAckFrame measures the reported delay from.
            if (packetNumber >= LargestReceivedPacket)
            {
                LargestReceivedPacket = packetNumber;
                LargestReceivedTime = Runtime2.BufferOps.CurrentTimeMillis();
            }
            // AddPacketNumber returns false for a duplicate, so a repeated packet never sets
            // AckPending, yet UpdateAckState below still runs for it if it is retransmittable.
            bool isNew = receivedRanges.AddPacketNumber(packetNumber);
            bool isRetransmittable = packet.HasRetransmittableFrame();
            if (isNew && isRetransmittable)
            {
                AckPending = true;
            }

            if (isRetransmittable)
            {
                UpdateAckState(LargestReceivedTime, wasMissing);

            }
        }

        /// <summary>
        /// ranges holds start,end pairs. The list returned by SubtractRanges holds the pairs
        /// actually removed, and it is only turned into text when received-packet logging is on.
        /// </summary>
        public void RemoveAckedRanges(long[] ranges)
        {
            var removed = receivedRanges.SubtractRanges(ranges);
            if (manager.Host.IsReceivedPacketLoggingEnabled())
            {
                var text = new StringBuilder();
                text.Append("Acked Packets: ");
                for (var index = 0; index < removed.Count; index += 2)
                {
                    text.Append("[" + removed[index] + ", " + removed[index + 1] + "]");
                }
                LogRanges(text.ToString());
            }
        }

        /// <summary>
        /// Either sets AckImmediately or arms AckAlarmTime. Once AckImmediately is set, it stays
        /// set until BuildAckFrame clears it, so later packets return early. Example after an ACK
        /// was sent: the first retransmittable packet makes PacketsSinceAck 1 and arms the alarm at
        /// receiveTime + AckDelay; the second makes it 2 and asks for an immediate ACK.
        /// </summary>
        private void UpdateAckState(long receiveTime, bool wasMissing)
        {
            if (LastAckFrame == null)
            {
                if (!AckImmediately)
                {
                    manager.LogMessage("Queueing ACK because the first packet should be acknowledged.");
                }
                AckImmediately = true;
                return;
            }

            if (AckImmediately)
            {
                return;
            }
            PacketsSinceAck++;

            if (wasMissing)
            {
                AckImmediately = true;
            }

            if (PacketsSinceAck >= 2)
            {
                manager.LogMessage("Queueing ACK because we have " + PacketsSinceAck + " received after the last ACK");
                AckImmediately = true;
            }
            else
            {
                // Only an unarmed alarm is set, so the deadline stays tied to the first
                // unacknowledged packet rather than sliding with each arrival.
                if (AckAlarmTime == 0)
                {
                    AckAlarmTime = (receiveTime + AckDelay);
                    manager.LogMessage("Set ACK Alarm to " + AckAlarmTime);
                }
            }

            if (HasNewGap())
            {
                AckImmediately = true;
            }

            // Clearing the alarm when acknowledging at once keeps GetNextAckAlarm from reporting a
            // deadline that no longer applies.
            if (AckImmediately)
            {
                AckAlarmTime = 0;
            }
        }

        /// <summary>
        /// Returns null when nothing new is pending. Otherwise it builds the frame, records it as
        /// LastAckFrame, and resets every pending flag, counter and alarm, so the next frame
        /// follows only new packets.
        /// </summary>
        public AckFrame BuildAckFrame(bool onlyIfDue)
        {

            if (!AckPending)
            {
                return null;
            }

            long now = Runtime2.BufferOps.CurrentTimeMillis();

            // When onlyIfDue is set and no immediate ACK is wanted, the frame is built only once
            // an alarm is set and has been reached.
            if (onlyIfDue)
            {
                if (!AckImmediately)
                {
                    if (AckAlarmTime == 0 || AckAlarmTime > now)
                    {
                        return null;
                    }
                }

                // Reaching here without AckImmediately means the alarm was set and has passed, so
                // this only logs the timer case.
                if (!AckImmediately && AckAlarmTime != 0)
                {
                    manager.LogMessage("Sending ACK because the ACK timer expired");
                }
            }

            var ackFrame = new AckFrame();
            // The delay field comes from the time since the largest packet arrived, combined with
            // AckDelayExponent.
            ackFrame.AckDelay = (int)AckFrame.DecodeAckDelayMs(now - LargestReceivedTime, AckDelayExponent);
            ackFrame.AckRanges = BuildAckRanges(ackFrame.AckDelay);

            LastAckFrame = ackFrame;
            AckAlarmTime = 0;

            AckImmediately = false;
            AckPending = false;
            PacketsSinceAck = 0;
            return ackFrame;
        }

        /// <summary>
        /// True only when a previous ACK exists and the number is below its largest acknowledged
        /// value but absent from it.
        /// </summary>
        private bool IsMissingPacket(long packetNumber)
        {
            if (LastAckFrame == null || packetNumber < MinPacketNumber)
            {
                return false;
            }
            return (packetNumber < LastAckFrame.LargestAcknowledged() && !LastAckFrame.ContainsPacketNumber(packetNumber));
        }

        /// <summary>
        /// Reports a new gap when the highest received range is a single packet starting more than
        /// one above the last ACK's largest. For example, last largest 10 with top range [12,12]
        /// gives true, while [11,11] gives false.
        /// </summary>
        private bool HasNewGap()
        {
            if (LastAckFrame == null)
            {
                return false;
            }

            var node = receivedRanges.GetLargestRange();
            return node != null && node.Start > LastAckFrame.LargestAcknowledged() + 1 && node.GetLength() == 1;
        }

        /// <summary>
        /// Flattens the ranges into start,end pairs from highest to lowest. If
        /// AckFrame.CountAckRangesThatFit allows fewer pairs, only the highest ones are kept and
        /// the rest are subtracted from receivedRanges. For example, 5 ranges with 3 fitting keep 6
        /// longs and drop 4.
        /// </summary>
        private long[] BuildAckRanges(long ackDelay)
        {
            // An empty set yields an empty array rather than null.
            if (receivedRanges.IsEmpty())
            {
                return new long[0];
            }

            var ranges = receivedRanges.GetRanges();
            var bounds = new long[ranges.Count * 2];
            var position = 0;
            for (var index = ranges.Count - 1; index >= 0; index--)
            {
                var range = (RangeNode)ranges[index];
                bounds[position++] = range.Start;
                bounds[position++] = range.End;
            }

            var fitting = AckFrame.CountAckRangesThatFit(bounds, ackDelay);
            if (fitting * 2 == bounds.Length)
            {
                return bounds;
            }

            var kept = new long[fitting * 2];
            var dropped = new long[bounds.Length - 2 * fitting];

            Runtime2.BufferOps.Copy(bounds, 0, kept, 0, fitting * 2);
            Runtime2.BufferOps.Copy(bounds, fitting * 2, dropped, 0, bounds.Length - fitting * 2);
            receivedRanges.SubtractRanges(dropped);
            // dropped[1] is the end of the highest dropped range, the top of what is no longer
            // reported.
            manager.LogMessage("The number of Ack ranges are too large, drop the Ack ranges below " + dropped[1]);

            return kept;
        }

        private void LogRanges(string message)
        {

            if (!manager.Host.IsReceivedPacketLoggingEnabled())
            {
                return;
            }
            var text = new StringBuilder();
            if (message.Length > 0)
            {
                text.Append(message + ", ");
            }
            text.Append("LargestPacketNum: " + LargestReceivedPacket + ", ");
            text.Append("LargestPacketRecvTime: " + LargestReceivedTime + ", ");
            text.Append("Packet Num Ranges: ");
            var ranges = receivedRanges.GetRanges();
            for (var index = 0; index < ranges.Count; index++)
            {
                var node = (RangeNode)ranges[index];
                text.Append("[" + node.Start + ", " + node.End + "]");
            }
            text.Append(",");
            manager.LogMessage(text.ToString());
        }
    }

    /// <summary>
    /// Owns one AckTracker per packet space, indexed 0, 1 and 2, and routes packets and ACK
    /// requests to them by space.
    /// </summary>
    internal class ReceiveManager
    {
        internal QuicConnection Host;

        private AckTracker[] trackers = new AckTracker[3];

        public ReceiveManager(QuicConnection connection)
        {
            Host = connection;
            trackers[0] = new AckTracker(this);
            trackers[1] = new AckTracker(this);
            trackers[2] = new AckTracker(this);
        }

        public void LogMessage(string message)
        {
            Host.LogDebug("[Receive Manager] " + message);
        }

        public void OnPacketReceived(Packet packet)
        {
            // A negative space has no tracker, so such packets are ignored here.
            if (packet.GetPacketSpace() < 0)
            {
                return;
            }
            trackers[packet.GetPacketSpace()].OnPacketReceived(packet);
            // After recording, the handshake is told the new largest received number for this
            // space.
            Host.GetHandshake().UpdateLargestPacketNumber(packet.GetPacketSpace(), false, trackers[packet.GetPacketSpace()].LargestReceivedPacket);
        }

        public AckFrame BuildAckFrame(int space, bool onlyIfDue)
        {
            var ackFrame = trackers[space].BuildAckFrame(onlyIfDue);
            return ackFrame;
        }

        /// <summary>
        /// Returns the smallest nonzero alarm among the three trackers, or 0 when none is armed;
        /// for example, alarms 0, 150 and 120 give 120.
        /// </summary>
        public long GetNextAckAlarm()
        {
            long initialAlarm = trackers[0].AckAlarmTime;
            long handshakeAlarm = trackers[1].AckAlarmTime;
            long appAlarm = trackers[2].AckAlarmTime;
            long earliest = long.MaxValue;
            if (initialAlarm > 0 && initialAlarm < earliest)
            {
                earliest = initialAlarm;
            }
            if (handshakeAlarm > 0 && handshakeAlarm < earliest)
            {
                earliest = handshakeAlarm;
            }
            if (appAlarm > 0 && appAlarm < earliest)
            {
                earliest = appAlarm;
            }

            if (earliest != long.MaxValue)
            {
                return earliest;
            }

            return 0;
        }

        public void OnAckFrameSent(int space, AckFrame ackFrame)
        {
            trackers[space].RemoveAckedRanges(ackFrame.AckRanges);
        }
    }
}
