/*
 * Relays connection, stream, log and handshake trace callbacks to a FrameLogWriter when one was
 * supplied as the log service. The constructor passes both arguments to the QuicConnection base
 * with a null third argument. It keeps a typed reference only if logService is a FrameLogWriter.
 * Every override then forwards its arguments unchanged to the same-named method on that writer, or
 * does nothing when the reference is null.
 */
namespace Sftp
{
    // Forwards connection trace events to a frame log writer
    internal class FrameTraceForwarder : QuicConnection
    {
        /// <summary>
        /// Null when the log service given to the constructor is not a FrameLogWriter, which turns
        /// every callback below into a no-op.
        /// </summary>
        private FrameLogWriter _logWriter;
        public FrameTraceForwarder(object logService, object other) : base(logService, other, null)
        {
            if (logService is FrameLogWriter)
            {
                _logWriter = (FrameLogWriter)logService;
            }
        }

        public override void OnConnectionClosed(int level, string message)
        {
            if (_logWriter != null)
            {
                _logWriter.OnConnectionClosed(level, message);
            }
        }

        public override void OnLog(string file, int line, string message)
        {
            if (_logWriter != null)
            {
                _logWriter.OnLog(file, line, message);
            }
        }

        public override void OnDisconnected(int level, string message)
        {
            if (_logWriter != null)
            {
                _logWriter.OnDisconnected(level, message);
            }
        }

        public override void OnError(int level, string message)
        {
            if (_logWriter != null)
            {
                _logWriter.OnError(level, message);
            }
        }

        public override void OnLogMessage(int level, string descr, string value)
        {
            if (_logWriter != null)
            {
                _logWriter.OnLogMessage(level, descr, value);
            }
        }

        public override void OnStreamClosed(long timestamp)
        {
            if (_logWriter != null)
            {
                _logWriter.OnStreamClosed(timestamp);
            }
        }

        public override void OnStreamOpened(long timestamp)
        {
            if (_logWriter != null)
            {
                _logWriter.OnStreamOpened(timestamp);
            }
        }

        public override void OnStreamData(long counter, byte[] data, int startIndex, int endIndex)
        {
            if (_logWriter != null)
            {
                // The array and its index range are passed through as received, so the writer sees
                // the caller's own array.
                _logWriter.OnStreamData(counter, data, startIndex, endIndex);
            }
        }

        public override void OnStreamFinished(long timestamp)
        {
            if (_logWriter != null)
            {
                _logWriter.OnStreamFinished(timestamp);
            }
        }

        public override void OnStatusMessage(string callstack)
        {
            if (_logWriter != null)
            {
                _logWriter.OnStatusMessage(callstack);
            }
        }

        public override void OnHandshakeData(byte[] ipaddr, string host, string op,
            string ctxStatus, bool[] retTrace)
        {
            if (_logWriter != null)
            {
                // retTrace is handed over as the same array instance, so any values the writer
                // stores in it are visible to the caller afterwards.
                _logWriter.OnHandshakeData(ipaddr, host, op, ctxStatus, retTrace);
            }
        }
    }
}
