/*
 * Forwards received data, errors and disconnects to an optional AdapterListener and handles three
 * configuration items. On start and on stop it calls PacketSender, with the connection socket in
 * opposite argument positions, when a bind port or bind flags are set. Data and close events are
 * dropped once LastError is set, while errors always reach the listener.
 */
namespace Certificates
{

    internal class ProtocolAdapter : AdapterBase
    {
        /// <summary>
        /// A listener that is not an AdapterListener is ignored, which leaves listener null and
        /// drops every event.
        /// </summary>
        internal ProtocolAdapter(object listener, object owner)
            : base(owner)
        {
            if (listener is AdapterListener)
            {
                this.listener = (AdapterListener)listener;
            }
        }

        protected override string GetTag()
        {
            return "";
        }

        /// <summary>
        /// Runs after the base start, and calls PacketSender only when BindPort or BindFlags is
        /// non-zero.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            if (BindPort != 0 || BindFlags != 0)
            {
                PacketSender.Send(null, ConnectionSocket, ref SocketHandle, BindPort, ref BindState, BindFlags);
            }
        }

        /// <summary>
        /// Mirrors OnStart with the socket arguments swapped, and runs before the base stop.
        /// </summary>
        protected override void OnStop()
        {
            if (BindPort != 0 || BindFlags != 0)
            {
                PacketSender.Send(ConnectionSocket, null, ref SocketHandle, BindPort, ref BindState, BindFlags);
            }

            base.OnStop();
        }

        /// <summary>
        /// A bare UseConnection or AcceptData returns the current value as text, "True" or "False";
        /// with a value it sets the flag and returns empty. DataToSend with a value sends its
        /// bytes, and anything else goes to the base class.
        /// </summary>
        protected internal override string ProcessMessage(ConfigItem item)
        {
            if (item.NameEquals("UseConnection"))
            {
                if (!item.IsBareName())
                {
                    SetUseConnection(item.GetBoolValue());
                    return "";
                }

                return GetUseConnection().ToString() ?? "";
            }

            if (item.NameEquals("AcceptData"))
            {
                if (!item.IsBareName())
                {
                    SetAcceptData(item.GetBoolValue());
                    return "";
                }

                return GetAcceptData().ToString() ?? "";
            }

            if (item.NameEquals("DataToSend") && !item.IsBareName())
            {
                byte[] data = ByteArrayHelper.ToBytes(item.GetValue());
                SendData(data);
                return "";
            }

            return base.ProcessMessage(item);
        }

        public override void OnDataReceived(byte[] data, string text, int length)
        {
            if (listener != null && LastError == null)
            {
                listener.OnDataIn(data, text, length);
            }
        }

        public override void OnError(int code, string message)
        {
            if (listener != null)
            {
                listener.OnError(code, message);
            }
        }

        public override void OnClose()
        {
            if (listener != null && LastError == null)
            {
                listener.OnDisconnected();
            }
        }

        private AdapterListener listener = null;
    }
}
