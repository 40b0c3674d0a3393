/*
 * Tracks received packets per packet number space and builds acknowledgements for them. It holds
 * one AckManager for each of the Initial, Handshake and Application spaces, indexed 0 to 2, and
 * uses a packet's type directly as the index. Each received packet goes to its space's AckManager,
 * and that space's largest received number is then passed to the connection's TLS handshake. ACK
 * frames and acknowledged ranges are delegated per space in the same way, and the ACK deadline is
 * the earliest across all three.
 */
namespace Certificates
{
    class ReceiveManager
    {
        private const int InitialSpace = 0;
        private const int HandshakeSpace = 1;
        private const int ApplicationSpace = 2;
        private const int SpaceCount = 3;

        internal QuicConnection Writer;

        private AckManager[] _ackManagers = new AckManager[SpaceCount];

        public ReceiveManager(QuicConnection connection)
        {
            Writer = connection;

            _ackManagers[InitialSpace] = new AckManager(this);
            _ackManagers[HandshakeSpace] = new AckManager(this);
            _ackManagers[ApplicationSpace] = new AckManager(this);
        }

        /// <summary>
        /// Negative packet types have no space and are dropped. The type is used as the array
        /// index, so only 0, 1 and 2 select a manager.
        /// </summary>
        public void OnPacketReceived(Packet packet)
        {
            if (packet.GetPacketType() < 0)
            {
                return;
            }

            _ackManagers[packet.GetPacketType()].OnPacketReceived(packet);

            // Runs after the AckManager has recorded the packet, so LargestReceivedPacket already
            // includes it.
            Writer.GetTlsHandshake().UpdateLargestReceived(packet.GetPacketType(), false, _ackManagers[packet.GetPacketType()].LargestReceivedPacket);
        }

        public AckFrame BuildAck(int space, bool force)
        {
            return _ackManagers[space].GenerateAckFrame(force);
        }

        /// <summary>
        /// Returns the earliest positive deadline of the three spaces, treating 0 or less as no
        /// timer, or 0 when none is set. Example: 0, 500 and 300 give 300.
        /// </summary>
        public long NextAckDeadline()
        {
            long initial = _ackManagers[InitialSpace].AckTimerDeadline;
            long handshake = _ackManagers[HandshakeSpace].AckTimerDeadline;
            long application = _ackManagers[ApplicationSpace].AckTimerDeadline;
            long earliest = long.MaxValue;

            if (initial > 0 && initial < earliest)
            {
                earliest = initial;
            }

            if (handshake > 0 && handshake < earliest)
            {
                earliest = handshake;
            }

            if (application > 0 && application < earliest)
            {
                earliest = application;
            }

            if (earliest != long.MaxValue)
            {
                return earliest;
            }

            return 0;
        }

        public void ApplyAckRanges(int space, AckFrame ack)
        {
            _ackManagers[space].OnAckFrameAcknowledged(ack.AckRanges);
        }

        public void Log(string message)
        {
            Writer.LogDebug("[Receive Manager] " + message);
        }
    }
}
