/*
 * Holds the sent, not yet acknowledged packets of one packet space in packet-number order, and
 * works out which of them an ACK frame acknowledges and which are lost. LossDetector owns three of
 * these, calling OnPacketSent on send and OnAckReceived on ACK. OnAckReceived updates the RTT
 * estimate, detects losses, and hands lost and then acked packets to the host. DetectLostPackets
 * also maintains LossTime2, the earliest time another outstanding packet would cross the time
 * threshold, which LossDetector uses to arm its timer.
 */
namespace Sftp
{
    internal class LossSpace
    {
        public const int HandshakeSpaceIndex = 1;

        public const int SpaceCount = 3;

        /// <summary>
        /// Multiplier on the larger of latest and smoothed RTT, giving how long a packet may stay
        /// outstanding before it counts as lost.
        /// </summary>
        public static double TimeThreshold = 1.125;

        /// <summary>
        /// Set to 0 when no outstanding packet below the largest acknowledged is waiting on the
        /// time threshold.
        /// </summary>
        internal long LossTime2 = 0;

        internal long LastAckElicitingTime = 0;

        internal SentPacketList SentPackets = new SentPacketList();

        /// <summary>
        /// Starts at -1, so before any ACK no packet is at or below it, and DetectLostPackets stops
        /// at the first packet.
        /// </summary>
        internal long LargestAckedPacket = -1L;

        internal long LargestSentPacket = -1L;

        private LossDetector detector;

        /// <summary>
        /// ackedPackets and lostPackets are reused buffers: FindNewlyAcked and DetectLostPackets
        /// clear and return the same instance each time, so a caller must finish with a returned
        /// list before the next call.
        /// </summary>
        private Runtime2.ObjectList ackedPackets = new Runtime2.ObjectList();

        private Runtime2.ObjectList lostPackets = new Runtime2.ObjectList();

        public LossSpace(LossDetector lossDetector)
        {
            detector = lossDetector;
        }

        /// <summary>
        /// Stores the packet with the current time as its send time. LastAckElicitingTime moves
        /// only for in-flight ack-eliciting packets, and GetPtoTimeAndSpace measures the probe
        /// timeout from it.
        /// </summary>
        public void OnPacketSent(Packet packet)
        {
            long packetNumber = packet.GetPacketNumber();
            SentPacket sentPacket = new SentPacket(packet, Runtime2.BufferOps.CurrentTimeMillis());
            SentPackets.Add(packetNumber, sentPacket);
            if (packetNumber > LargestSentPacket)
            {
                LargestSentPacket = packetNumber;
            }
            if (sentPacket.IsInFlight)
            {
                if (sentPacket.IsAckEliciting)
                {
                    LastAckElicitingTime = sentPacket.SendTime;
                }
                detector.host.MarkSentPacketAcked(sentPacket);
            }
        }

        public bool OnAckReceived(AckFrame ackFrame, long receiveTime)
        {
            long largestAcked = ackFrame.LargestAcknowledged();
            // This value only ever grows, even if the frame acknowledges nothing new.
            if (largestAcked > LargestAckedPacket)
            {
                LargestAckedPacket = largestAcked;
            }

            var newlyAcked = FindNewlyAcked(ackFrame);
            if (newlyAcked.Count == 0)
            {
                return false;
            }
            SentPacket sentPacket = (SentPacket)newlyAcked[newlyAcked.Count - 1];
            // An RTT sample is taken only when the highest newly acknowledged packet is the
            // frame's largest acknowledged and at least one newly acknowledged packet is
            // ack-eliciting. The list is in ascending order, so its last entry is the highest.
            if (sentPacket.PacketNumber == ackFrame.LargestAcknowledged() && ContainsAckEliciting(newlyAcked))
            {
                int ackDelay = 0;
                // Ack delay is subtracted only for OneRttPacket packets and is capped at the
                // peer's MaxAckDelay.
                if (sentPacket.IsProbe())
                {
                    var encodedDelay = AckFrame.EncodeAckDelay(ackFrame.AckDelay, detector.host.GetReceiveWindow());
                    ackDelay = (int)System.Math.Min(encodedDelay, (long)detector.host.GetPeerParameters().MaxAckDelay);
                }

                detector.Rtt.UpdateRtt((int)(receiveTime - sentPacket.SendTime), ackDelay);
                if (detector.host.IsRttLoggingEnabled())
                {
                    detector.host.LogDebug(detector.Rtt.ToString());
                }
            }
            // Loss detection runs after LargestAckedPacket is raised, so packets left below the
            // new largest can be declared lost by this same ACK.
            var lost = DetectLostPackets();
            if (lost.Count > 0)
            {
                detector.host.HandleLostPackets(lost);
            }
            detector.host.HandleAckedPackets(newlyAcked);

            LogPackets("On receive ACK", newlyAcked, lost);
            return newlyAcked.Count > 0;
        }

        public bool IsNotAcked(long packetNumber)
        {

            if (packetNumber <= LargestAckedPacket)
            {
                return true;
            }

            for (var node = SentPackets.First(); node != null; node = node.Next)
            {
                var sentNumber = ((SentPacket)node.Value).PacketNumber;
                if (sentNumber == packetNumber)
                {
                    return false;
                }
                if (sentNumber > packetNumber)
                {
                    return true;
                }
            }
            return true;
        }

        public SentPacket TakeAckElicitingPacket()
        {
            var node = SentPackets.First();

            while (node != null)
            {
                var sentPacket = (SentPacket)node.Value;
                if (!sentPacket.IsAckEliciting)
                {
                    node = node.Next;
                    continue;
                }
                SentPackets.Remove(node);

                return sentPacket;
            }

            return null;
        }

        /// <summary>
        /// AckRanges holds start,end pairs from the highest range to the lowest, so starting at
        /// Length-2 walks the ranges upward, matching the upward node walk. Example: ranges {10,12,
        /// 3,5} and sent packets 2, 4, 5, 11. The walk starts at [3,5], skips 2, takes 4 and 5,
        /// then moves to [10,12] and takes 11, giving [4, 5, 11]. Each matched run is removed from
        /// SentPackets.
        /// </summary>
        public Runtime2.ObjectList FindNewlyAcked(AckFrame ackFrame)
        {
            ackedPackets.Clear();
            var node = SentPackets.First();
            if (node == null)
            {
                return ackedPackets;
            }
            SentPacket sentPacket = (SentPacket)node.Value;
            int rangeIndex = ackFrame.AckRanges.Length - 2;
            while (node != null && rangeIndex >= 0)
            {
                long rangeStart = ackFrame.AckRanges[rangeIndex];
                long rangeEnd = ackFrame.AckRanges[rangeIndex + 1];

                if (sentPacket.PacketNumber <= rangeEnd && sentPacket.PacketNumber >= rangeStart)
                {
                    var firstNode = node;
                    var lastNode = node;

                    while (node != null && sentPacket.PacketNumber <= rangeEnd)
                    {
                        ackedPackets.Add(sentPacket);
                        lastNode = node;
                        node = node.Next;
                        if (node != null)
                            sentPacket = (SentPacket)node.Value;
                    }

                    SentPackets.RemoveRange(firstNode, lastNode);
                    rangeIndex -= 2;
                    continue;
                }

                // The packet lies above the current range, so the next higher range is tried.
                if (sentPacket.PacketNumber > rangeEnd)
                {
                    rangeIndex -= 2;
                    continue;
                }
                // The packet lies below the range, so it is skipped as not acknowledged by this
                // frame.
                while (node != null && sentPacket.PacketNumber < rangeStart)
                {
                    node = node.Next;
                    if (node != null)
                        sentPacket = (SentPacket)node.Value;
                }
            }
            return ackedPackets;
        }

        /// <summary>
        /// lossDelay is 1.125 times the larger RTT, at least 1 ms; with latest 80 and smoothed 100
        /// it is 112. A packet at or below LargestAckedPacket is lost if it was sent at least
        /// lossDelay ago, or if it is 3 or more below the largest acknowledged. With largest 10,
        /// packet 7 is lost and packet 8 is not. Every other such packet pulls LossTime2 down to
        /// its send time plus lossDelay.
        /// </summary>
        public Runtime2.ObjectList DetectLostPackets()
        {
            lostPackets.Clear();
            LossTime2 = 0;

            var lossDelay = (long)(TimeThreshold * System.Math.Max(detector.Rtt.GetLatestRtt(), detector.Rtt.GetSmoothedRtt()));
            lossDelay = (lossDelay > 1) ? lossDelay : 1;

            var lostSendTime = Runtime2.BufferOps.CurrentTimeMillis() - lossDelay;

            var node = SentPackets.First();
            while (node != null)
            {
                var current = node;
                var sentPacket = (SentPacket)current.Value;
                // Advancing before a possible Remove keeps the walk valid after current is
                // unlinked.
                node = node.Next;
                // The list is in ascending order, so nothing past this point can be lost yet.
                if (sentPacket.PacketNumber > LargestAckedPacket)
                {
                    break;
                }
                if (sentPacket.SendTime <= lostSendTime || LargestAckedPacket >= sentPacket.PacketNumber + 3)
                {
                    SentPackets.Remove(current);
                    lostPackets.Add(sentPacket);
                    if (sentPacket.SendTime <= lostSendTime)
                    {
                        if (detector.host.IsLossLoggingEnabled())
                        {
                            detector.LogMessage("Packet lost detected: PktNum(" + sentPacket.PacketNumber + "), Reason: Time threshold exceed. SendTime(" + sentPacket.SendTime + "), LossTime(" + lostSendTime + ")");
                        }
                    }
                    else
                    {
                        if (detector.host.IsLossLoggingEnabled())
                        {
                            detector.LogMessage("Packet lost detected: PktNum(" + sentPacket.PacketNumber + "), Reason: Packet threshold exceed. CurrentAckedPacketNum(" + LargestAckedPacket + ")");
                        }
                    }
                }
                else
                {
                    if (LossTime2 == 0)
                    {
                        LossTime2 = sentPacket.SendTime + lossDelay;
                    }
                    else
                    {
                        LossTime2 = System.Math.Min(LossTime2, sentPacket.SendTime + lossDelay);
                    }
                }
            }
            return lostPackets;
        }

        /// <summary>
        /// Counts any listed packet, whatever its flags.
        /// </summary>
        public bool HasAckElicitingInFlight()
        {
            return !(SentPackets.First() == null);
        }

        /// <summary>
        /// node is advanced before current may be removed, and the inner break stops at the first
        /// matching frame, so each packet is added once.
        /// </summary>
        public Runtime2.ObjectList RemoveStreamPackets(long streamId)
        {
            Runtime2.ObjectList removed = new Runtime2.ObjectList();
            var node = SentPackets.First();
            while (node != null)
            {
                var current = node;
                node = node.Next;
                var sentPacket = (SentPacket)current.Value;
                Runtime2.ObjectList frames = sentPacket.GetPacket().GetFrames();
                for (var index = 0; index < frames.Count; index++)
                {
                    var frame = (QuicFrame)frames[index];
                    if (frame is StreamFrame)
                    {
                        var streamFrame = (StreamFrame)frame;
                        if (streamFrame.StreamId == streamId)
                        {
                            removed.Add(sentPacket);
                            SentPackets.Remove(current);
                            break;
                        }
                    }
                }

            }
            return removed;
        }

        private bool ContainsAckEliciting(Runtime2.ObjectList packets)
        {
            for (var index = 0; index < packets.Count; index++)
            {
                var sentPacket = (SentPacket)packets[index];
                if (sentPacket.IsAckEliciting)
                {
                    return true;
                }
            }
            return false;
        }
        private void LogPackets(string title, Runtime2.ObjectList acked, Runtime2.ObjectList lost)
        {

            if (!detector.host.IsLossLoggingEnabled())
            {
                return;
            }
            var message = title;
            message += ", Acked Packets: [" + FormatPacketNumbers(acked) + "]";
            message += ", Loss Packets: ["
                + FormatPacketNumbers(lost) + "]";
            message += ", UnAcked Packets: [" + FormatPacketNumbers(SentPackets.ToList()) + "]";
            detector.LogMessage(message);
        }

        /// <summary>
        /// Returns EMPTY for a null or empty list, otherwise the packet numbers separated by
        /// commas.
        /// </summary>
        private string FormatPacketNumbers(Runtime2.ObjectList packets)
        {
            if (packets == null || packets.Count == 0)
            {
                return "EMPTY";
            }
            var text = "";
            for (var index = 0; index < packets.Count; index++)
            {
                var sentPacket = (SentPacket)packets[index];
                if (index > 0)
                {
                    text += ",";
                }
                text += (sentPacket.PacketNumber).ToString();
            }

            return text;
        }
    }
}
