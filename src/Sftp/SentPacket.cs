/*
 * Records what loss detection needs about a packet at send time: its number, size, send time and
 * two flags read from it, plus the packet itself for later inspection of its frames.
 */
namespace Sftp
{
    internal class SentPacket
    {
        internal long PacketNumber;

        internal long SendTime;

        internal int PacketSize;

        internal bool IsAckEliciting;

        internal bool IsInFlight;

        private Packet packet;

        /// <summary>
        /// sendTime comes from the caller; LossSpace passes the current time.
        /// </summary>
        public SentPacket(Packet sentPacket, long sendTime)
        {
            packet = sentPacket;
            PacketNumber = sentPacket.GetPacketNumber();
            SendTime = sendTime;
            PacketSize = sentPacket.GetPacketLength();
            IsInFlight = sentPacket.IsAckEliciting();
            IsAckEliciting = sentPacket.HasRetransmittableFrame();
        }

        public bool IsProbe()
        {
            return packet is OneRttPacket;
        }

        public Packet GetPacket()
        {
            return packet;
        }
    }
}
