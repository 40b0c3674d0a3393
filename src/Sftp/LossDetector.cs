/*
 * Tracks sent packets across three packet spaces and runs a single loss detection timer for all of
 * them. Sent packets go through TrackSentPacket into a LossSpace per space. Received ACK frames go
 * through OnAckFrameReceived, which lets that space find acknowledged and lost packets.
 * SetLossDetectionTimer runs after each such change and chooses between the earliest
 * time-threshold loss time and a probe timeout. When the timer fires, the owner calls
 * OnLossDetectionTimeout, which either declares packets lost or puts the host into probe mode,
 * doubling the next probe timeout through PtoCount.
 */
namespace Sftp
{
    internal class LossDetector
    {
        public long LatestRtt;

        public long SmoothedRtt;

        public long MinRtt;

        internal QuicConnection host;

        internal RttStats Rtt;

        /// <summary>
        /// Number of probe timeouts in a row. Each one doubles the probe duration, and it returns
        /// to 0 on new ACKs once the host can send data, or when a space is discarded.
        /// </summary>
        internal int PtoCount;

        /// <summary>
        /// Absolute time in ms for the next OnLossDetectionTimeout; 0 means disarmed.
        /// </summary>
        internal long LossDetectionTimer;

        private LossSpace[] spaces = new LossSpace[3];

        public LossDetector(QuicConnection connection)
        {
            host = connection;
            Rtt = host.GetRttEstimator();
            spaces[0] = new LossSpace(this);
            spaces[1] = new LossSpace(this);
            spaces[2] = new LossSpace(this);
        }

        public void TrackSentPacket(Packet packet)
        {
            // Packets without a retransmittable frame, or with a negative space, are not tracked,
            // so they can never be reported lost.
            if (!packet.HasRetransmittableFrame() || packet.GetPacketSpace() < 0)
            {
                return;
            }
            spaces[packet.GetPacketSpace()].OnPacketSent(packet);
            if (packet.IsAckEliciting())
            {
                SetLossDetectionTimer();
            }
        }

        public void OnAckFrameReceived(int space, AckFrame ackFrame, long receiveTime)
        {
            var newlyAcked = spaces[space].OnAckReceived(ackFrame, receiveTime);
            // An ACK that acknowledges nothing new leaves the timer and PtoCount untouched.
            if (!newlyAcked)
            {
                return;
            }
            host.GetHandshake().UpdateLargestPacketNumber(space, true, spaces[space].LargestAckedPacket);
            if (host.CanSendData())
            {
                PtoCount = 0;
            }
            SetLossDetectionTimer();
        }

        public bool IsPacketUnacked(int space, long packetNumber)
        {
            return spaces[space].IsNotAcked(packetNumber);
        }

        public SentPacket DequeueAckElicitingPacket(int space)
        {
            return spaces[space].TakeAckElicitingPacket();
        }

        /// <summary>
        /// Order of choice: a pending time-threshold loss time wins. Otherwise the timer is
        /// disarmed when nothing is in flight and the host can send data. Otherwise it is set to
        /// the probe time from GetPtoTimeAndSpace.
        /// </summary>
        public void SetLossDetectionTimer()
        {
            var earliest = GetEarliestLossTime();
            var lossTime = earliest[0];
            if (lossTime != 0)
            {
                LossDetectionTimer = lossTime;
                if (host.IsLossLoggingEnabled())
                {
                    LogMessage("Update the LossDetectionTimer to " + LossDetectionTimer + "(Time Threshold Loss Detection)");
                }
                return;
            }

            if (!HasAnyAckElicitingInFlight() && host.CanSendData())
            {
                LossDetectionTimer = 0;
                return;
            }

            var pto = GetPtoTimeAndSpace();
            LossDetectionTimer = pto[0];
            if (host.IsLossLoggingEnabled())
            {
                LogMessage("Update the LossDetectionTimer to " + LossDetectionTimer + "(PTO count(" + PtoCount + "))");
            }

        }

        /// <summary>
        /// Meant to run when LossDetectionTimer expires. A pending loss time means packets in that
        /// space have crossed the threshold, and finding none there throws. Otherwise the host is
        /// switched to probe mode and PtoCount grows, so the next timer set by
        /// SetLossDetectionTimer is twice as far away.
        /// </summary>
        public void OnLossDetectionTimeout()
        {

            var earliest = GetEarliestLossTime();
            var lossTime = earliest[0];
            var lossSpace = (int)earliest[1];

            if (lossTime != 0)
            {
                var lost = spaces[lossSpace].DetectLostPackets();

                if (lost.Count == 0)
                {
                    throw new CryptoException("BUG: lossPackets.size() == 0");
                }

                host.HandleLostPackets(lost);
                if (host.IsLossLoggingEnabled())
                {
                    LogMessage("Packets lost detected, Reason: Time threshold exceed.");
                }
                SetLossDetectionTimer();

                return;
            }
            // With nothing in flight, a probe is still requested before the host can send data: in
            // the handshake space if handshake keys exist, else in the initial space.
            if (!HasAnyAckElicitingInFlight())
            {
                if (host.CanSendData())
                {
                    throw new CryptoException("BUG: peerCompletedAddressValidation");
                }
                if (HasHandshakeKeys())
                {
                    host.SetProbeMode(1, false);
                }
                else
                {
                    host.SetProbeMode(0, false);
                }
            }
            else
            {
                if (host.IsLossLoggingEnabled())
                {
                    LogMessage("PTO timeout, Try to send one/two more packets");
                }
                var pto = GetPtoTimeAndSpace();
                host.SetProbeMode((int)pto[1], true);

            }

            PtoCount++;
            SetLossDetectionTimer();
        }

        /// <summary>
        /// Drops the initial or handshake space and returns the packets it still held, leaving them
        /// to the caller. Asking for the app space (2) throws.
        /// </summary>
        public Runtime2.ObjectList DiscardSpace(int space)
        {
            if (space == 2)
            {
                throw new CryptoException("BUG: discard APP Packet Number Space");
            }

            LossSpace discarded = spaces[space];
            var remaining = discarded.SentPackets.ToList();
            discarded.SentPackets = new SentPacketList();

            discarded.LastAckElicitingTime = 0;
            discarded.LossTime2 = 0;
            PtoCount = 0;
            SetLossDetectionTimer();

            return remaining;
        }

        /// <summary>
        /// Returns {lossTime, space} for the earliest nonzero loss time, checking spaces 0, 1 and
        /// then 2. Example: losses 0, 500 and 450 give {450, 2}. When all are 0 the result is {0,
        /// 2}, and callers check the time before using the space.
        /// </summary>
        private long[] GetEarliestLossTime()
        {

            var space = 0;
            var lossTime = spaces[0].LossTime2;
            var handshakeSpace = spaces[1];
            var handshakeLossTime = handshakeSpace.LossTime2;

            if (lossTime == 0 || (handshakeLossTime != 0 && handshakeLossTime < lossTime))
            {
                space = 1;
                lossTime = handshakeLossTime;
            }

            var appSpace = spaces[2];
            var appLossTime = appSpace.LossTime2;

            if (lossTime == 0 || (appLossTime != 0 && appLossTime < lossTime))
            {
                space = 2;
                lossTime = appLossTime;
            }


            return new long[] { lossTime, space };
        }

        /// <summary>
        /// Returns {time, space} for the next probe. The base duration is the probe timeout times
        /// 2^PtoCount; for example, 100 ms with PtoCount 2 gives 400 ms. Each space with packets
        /// outstanding offers its last ack-eliciting send time plus that duration, and the earliest
        /// wins. The app space counts only once the handshake is confirmed, and it also adds the
        /// peer's MaxAckDelay scaled the same way. If no space qualifies, the result is {0, 0}.
        /// </summary>
        private long[] GetPtoTimeAndSpace()
        {
            var initialSpace = spaces[0];
            var handshakeSpace = spaces[1];
            var appSpace = spaces[2];

            var duration = Rtt.GetProbeTimeout(0) * (1 << PtoCount);

            // With nothing in flight, the probe is timed from now rather than from a send time.
            if (!HasAnyAckElicitingInFlight())
            {
                if (host.CanSendData())
                {
                    throw new CryptoException("BUG: peerCompletedAddressValidation");
                }
                if (HasHandshakeKeys())
                {
                    return new long[] { Runtime2.BufferOps.CurrentTimeMillis() + duration, 1 };
                }
                return new long[] { Runtime2.BufferOps.CurrentTimeMillis() + duration, 0 };
            }

            var ptoTime = 0L;
            var ptoSpace = 0;


            if (initialSpace.HasAckElicitingInFlight())
            {
                var initialTime = initialSpace.LastAckElicitingTime + duration;
                if (ptoTime == 0 || (initialTime > 0 && initialTime < ptoTime))
                {
                    ptoTime = initialTime;
                    ptoSpace = 0;
                }
            }

            if (handshakeSpace.HasAckElicitingInFlight())
            {
                var handshakeTime = handshakeSpace.LastAckElicitingTime + duration;
                if (ptoTime == 0 || (handshakeTime > 0 && handshakeTime < ptoTime))
                {
                    ptoTime = handshakeTime;
                    ptoSpace = 1;
                }
            }

            if (host.IsHandshakeConfirmed() && appSpace.HasAckElicitingInFlight())
            {
                var appTime = appSpace.LastAckElicitingTime + duration + host.GetPeerParameters().MaxAckDelay * (1 << PtoCount);
                if (ptoTime == 0 || (appTime > 0 && appTime < ptoTime))
                {
                    ptoTime = appTime;
                    ptoSpace = 2;
                }
            }

            return new long[] { ptoTime, ptoSpace };
        }

        private bool HasHandshakeKeys()
        {
            return host.GetHandshake().GetHandshakeSendKeys() != null || host.GetHandshake().GetHandshakeReceiveKeys() != null;
        }

        public bool HasAnyAckElicitingInFlight()
        {
            return spaces[0].HasAckElicitingInFlight() || spaces[1].HasAckElicitingInFlight() || spaces[2].HasAckElicitingInFlight();
        }

        /// <summary>
        /// Removes from the app space every sent packet carrying a stream frame for streamId and
        /// returns them, so they are no longer acknowledged or declared lost here.
        /// </summary>
        public Runtime2.ObjectList GetAppStreamPackets(long streamId)
        {
            return spaces[2].RemoveStreamPackets(streamId);
        }

        public void LogMessage(string message)
        {
            host.LogDebug("[Send Manager] " + message);
        }
    }
}
