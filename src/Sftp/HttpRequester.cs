/*
 * Runs an HTTP/3 client exchange over the QUIC transport held in quic. Open resets state,
 * connects, and opens the control, QPACK encoder and QPACK decoder unidirectional streams. After
 * that, callers build a header list, open a bidirectional request stream and send HEADERS and DATA
 * frames on it. Incoming bytes arrive through OnStreamData, which sorts each peer unidirectional
 * stream by its first byte, buffers partial data per stream, and either hands QPACK instruction
 * streams to the codec or parses frames with Http3Frame.ReadFrame for HandleFrame. HandleFrame
 * turns response headers and data into numbered host events and decides completion from the
 * stream's finish or from Content-Length. The stream-id fields, the three tables and contentLength
 * are shared state that ResetState clears together, and the frame classes write each frame as a
 * type varint followed by a length-prefixed payload.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sftp
{
    /// <summary>
    /// Implements IHandshakeObserver, so the transport reports stream data, stream closes and
    /// connection errors back through the On... methods; most of the other callbacks only forward
    /// to host.
    /// </summary>
    class Http3Connection : FrameLogWriter, IHandshakeObserver
    {
        /// <summary>
        /// Levels passed to host.Log: every frame and stream trace here is written at
        /// LogLevelDebug, and the error caught in OnStreamData at LogLevelInfo.
        /// </summary>
        private const int LogLevelNone = 0;
        private const int LogLevelInfo = 1;
        private const int LogLevelVerbose = 2;
        private const int LogLevelDebug = 3;
        /// <summary>
        /// Application code used when ResetRequestStream resets a stream, and the one close code
        /// besides zero that OnConnectionClosed does not record as an error.
        /// </summary>
        private const int H3NoError = 0x100;

        private IConnectionHost host;
        private FrameTraceForwarder quic;

        private QpackCodec qpack;
        private bool verboseLogging;
        /// <summary>
        /// Open sends a MAX_PUSH_ID frame with this value only when it is greater than zero, so
        /// setting zero or a negative value leaves that frame out.
        /// </summary>
        private long maxPushId = int.MaxValue;
        /// <summary>
        /// Advertised in our SETTINGS frame and given to qpack.Configure for our side, both in
        /// Open.
        /// </summary>
        private long qpackMaxTableCapacity = 1048576; // 1M
        private long qpackMaxBlockedStreams = 10;
        /// <summary>
        /// All six ids are -1 until the stream is opened or announced; QUIC stream ids are never
        /// negative, so -1 matches no real stream in GetStreamName or in the routing in
        /// OnStreamData.
        /// </summary>
        private long ourControlStreamId = -1;
        private long peerControlStreamId = -1;
        private long ourEncoderStreamId = -1;
        private long peerEncoderStreamId = -1;
        private long ourDecoderStreamId = -1;
        private long peerDecoderStreamId = -1;

        /// <summary>
        /// Maps a peer push stream id to the push id read from its header; frames on these streams
        /// are decoded but not passed to the host.
        /// </summary>
        private Hashtable pushStreams = new Hashtable(); // Push Streams
        /// <summary>
        /// Per-stream FrameBuffer holding bytes not yet parsed; for a unidirectional stream, an
        /// entry also shows that its type byte has already been read.
        /// </summary>
        private Hashtable receiveBuffers = new Hashtable(); // Receive Stream Buffer
        /// <summary>
        /// Ids opened by OpenRequestStream, stored as both key and value; only membership matters,
        /// and it is what lets response data reach the frame parser.
        /// </summary>
        private Hashtable requestStreams = new Hashtable(); // Request/Response Streams
        /// <summary>
        /// Taken from the peer's SETTINGS frame; it stays -1 when none has arrived or the peer left
        /// that setting out.
        /// </summary>
        private long peerMaxFieldSectionSize = -1;
        /// <summary>
        /// Reused list, cleared for each PUSH_PROMISE, so it holds only the headers of the latest
        /// promise.
        /// </summary>
        private Collections.ObjectList pushPromiseHeaders = new Collections.ObjectList();
        /// <summary>
        /// -1 means no Content-Length is known; IsResponseComplete uses the value only when it is
        /// greater than zero.
        /// </summary>
        private long contentLength = -1;

        public Http3Connection(IConnectionHost connectionHost)
        {
            host = connectionHost;

            // Initialize creates the transport, which must exist before any other method touches
            // quic.
            Initialize();
        }

        public long GetMaxPushId()
        {
            return maxPushId;
        }

        public void SetMaxPushId(long value)
        {
            maxPushId = value;
        }

        public bool GetVerboseLogging()
        {
            return verboseLogging;
        }

        public void SetVerboseLogging(bool value)
        {
            verboseLogging = value;
        }

        public string GetConnectionString()
        {
            return quic.GetConnectionString();
        }

        public bool IsOpen()
        {
            return quic.IsConnected();
        }

        public void SetConnectionState(bool open)
        {
            if (open)
            {
                Open();
            }
            else
            {
                Close();
            }
        }

        public void Open()
        {
            // ResetState runs first, so a reused connection starts with a fresh QPACK codec, no
            // stale stream ids and empty tables.
            ResetState();

            quic.Config("ConnectionTimeout=" + host.GetTimeout());
            quic.HostSettings = host.GetSettings();
            quic.ConnectToServer(host.GetServerHost(), host.GetServerPort());
            // The control stream is opened before the QPACK streams, and its SETTINGS frame is the
            // first frame it carries.
            ourControlStreamId = quic.OpenUnidirectionalStream();

            Collections.ObjectList frames = new Collections.ObjectList();
            SettingsFrame settings = new SettingsFrame();
            settings.SetQpackMaxTableCapacity(qpackMaxTableCapacity);
            settings.SetQpackMaxBlockedStreams(qpackMaxBlockedStreams);
            frames.Add(settings);

            if (GetMaxPushId() > 0)
            {
                MaxPushIdFrame maxPushIdFrame = new MaxPushIdFrame();
                maxPushIdFrame.SetMaxPushId(GetMaxPushId());
                frames.Add(maxPushIdFrame);
            }

            // Stream type 0 is written as the first byte, so the control stream carries its type
            // byte, then SETTINGS and the optional MAX_PUSH_ID, all in one write; endStream is
            // false because the control stream stays open for the whole connection.
            SendFrames(ourControlStreamId, frames, 0, false);

            // Send Encoder Stream
            ourEncoderStreamId = quic.OpenUnidirectionalStream();
            // This single byte is the stream type OnStreamData matches as an encoder stream on the
            // peer side; the encoder instructions that SendHeaders writes later follow it.
            quic.WriteToStream(ourEncoderStreamId, new byte[] { 0x02 }, 0, 1);

            // Send Decoder Stream
            ourDecoderStreamId = quic.OpenUnidirectionalStream();
            quic.WriteToStream(ourDecoderStreamId, new byte[] { 0x03 }, 0, 1);

            Log(LogLevelDebug, "Open Our Encoder Stream(id=" + ourEncoderStreamId + ")", "Info");
            Log(LogLevelDebug, "Open Our Decoder Stream(id=" + ourDecoderStreamId + ")", "Info");

            // The first argument true configures our side of the codec; HandleFrame configures the
            // peer side with false when the peer's SETTINGS arrive.
            qpack.Configure(true, qpackMaxTableCapacity, qpackMaxBlockedStreams);
        }

        public void Close()
        {
            quic.Disconnect();
        }

        public void Shutdown()
        {
            quic.Shutdown();
        }

        /// <summary>
        /// Returns the transport's value for the given configuration option; it does no error
        /// lookup of its own.
        /// </summary>
        public string DescribeError(ConfigAccessor option)
        {
            return quic.GetConfigurationOption(option);
        }

        /// <summary>
        /// Builds a flat list of alternating names and values, with the four pseudo-headers first.
        /// Lower-casing the scheme only serves the port comparison, so :scheme keeps the caller's
        /// case. For example, scheme "HTTPS" with port 443 gives :authority "host", while port 8443
        /// gives "host:8443".
        /// </summary>
        public Collections.ObjectList BuildRequestHeaders(string scheme, string method, string path)
        {
            Collections.ObjectList headers = new Collections.ObjectList();

            headers.Add(":method");
            headers.Add(method.ToUpper(CultureInfo.InvariantCulture));
            headers.Add(":scheme");
            headers.Add(scheme);
            headers.Add(":path");
            headers.Add(path);
            headers.Add(":authority");

            string lowerScheme = scheme.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            int defaultPort = lowerScheme.Equals("https") ? 443 : 80;
            headers.Add(this.host.GetHost() + (this.host.GetPort() == defaultPort ? "" : ":" + this.host.GetPort()));

            // Each CRLF-separated line from the host is cut at its first colon, so "X-A: b:c"
            // gives name "X-A" and value "b:c". Lines with no colon are skipped, names keep their
            // case, and Host and Connection are dropped because :authority already carries the
            // host.
            foreach (string lineAsString in ByteUtil.Split(host.GetRequestHeaders(method, false), "\r\n"))
            {
                int colon = lineAsString.IndexOf(":", StringComparison.Ordinal);
                if (colon >= 0)
                {
                    string name = ByteUtil.Substring(lineAsString, 0, colon).Trim();
                    string value = ByteUtil.SubstringFrom(lineAsString, colon + 1).Trim();

                    if (((!ByteUtil.EqualsIgnoreCase(name, "Host")) && (!ByteUtil.EqualsIgnoreCase(name, "Connection"))))
                    {
                        headers.Add(name);
                        headers.Add(value);
                    }
                }
            }

            return headers;
        }

        /// <summary>
        /// Registering the id in requestStreams is required: without it, OnStreamData would discard
        /// the response bytes as data on an unknown stream.
        /// </summary>
        public long OpenRequestStream()
        {
            long streamId = quic.OpenBidirectionalStream();

            DictionaryHelper.Put(requestStreams, streamId, streamId);

            return streamId;
        }

        /// <summary>
        /// The codec produces two outputs: instructions for our encoder stream and the encoded
        /// field section. The instructions are written before the HEADERS frame is queued. Pass
        /// endStream true when the request has no body.
        /// </summary>
        public void SendHeaders(long streamId, Collections.ObjectList headers, bool endStream)
        {
            DataBuffer headerBlock = new DataBuffer();
            DataBuffer encoderOutput = new DataBuffer();

            qpack.EncodeHeaders(headers, encoderOutput, headerBlock);

            if (encoderOutput.Length() > 0)
            {
                quic.WriteToStream(ourEncoderStreamId, encoderOutput.ToArray(), 0, encoderOutput.Length());
            }

            HeadersFrame frame = new HeadersFrame();
            frame.SetEncodedFieldSection(headerBlock.ToArray());

            Log(LogLevelDebug, "==> stream id: " + streamId + ", frame: " + frame, "Frame");

            FrameBuffer buffer = new FrameBuffer();
            frame.WriteTo(buffer);
            quic.QueueStreamWrite(streamId, buffer.ToArray(), 0, buffer.Length(), endStream);
        }

        /// <summary>
        /// Sends the body as DATA frames of at most 5,242,880 bytes each, then ends the stream with
        /// an empty write. Any failure is rethrown as a CryptoException with code 151. When
        /// closeBody is set, the body is closed even on failure, and an IOException from closing is
        /// ignored.
        /// </summary>
        public void SendBody(long streamId, Collections.IDataStream body, bool closeBody)
        {
            try
            {
                host.LogMessage("Sending Body", "Info");

                int read = 0;
                byte[] buffer = new byte[5242880];
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Each chunk is logged only at debug level and above.
                    if (host.GetLogLevel() >= LogLevelDebug)
                    {
                        host.LogData(ByteUtil.BytesToString(ByteUtil.Encode(8, buffer, 0, read, true)), "RequestBody");
                    }

                    DataFrame frame = new DataFrame();
                    // A short read is trimmed to read bytes, so a 1000-byte final read yields a
                    // 1000-byte frame rather than a full-size buffer.
                    frame.SetData(read == buffer.Length ? buffer : ByteUtil.CopyOf(buffer, 0, read));
                    // The stream stays open here; it is finished once the body is fully read.
                    SendFrame(streamId, frame, -1, false);
                }

                // A zero-length write with end-of-stream set finishes the send side after the last
                // DATA frame.
                quic.QueueStreamWrite(streamId, ConnectionDefaults.EmptyBytes, 0, 0, true);
            }
            catch (Exception ex)
            {
                string message = "Failed to send body: " + CryptoException.GetMessage(ex);
                throw new CryptoException(ex, 151, message);
            }
            finally
            {
                if (closeBody)
                {
                    try
                    {
                        body.Close();
                    }
                    catch (IOException)
                    {
                    }
                }

                host.LogMessage("Finished sending body", "Info");
            }
        }

        /// <summary>
        /// Removing the id means any data that still arrives on the stream is logged and discarded
        /// as unknown.
        /// </summary>
        public void ResetRequestStream(long streamId)
        {
            quic.ResetStream(streamId, H3NoError);
            requestStreams.Remove(streamId);
        }

        public void Initialize()
        {
            // The transport receives this object as its observer, so all of its callbacks land in
            // the On... methods below.
            quic = new FrameTraceForwarder(this, host.GetComponent());
            quic.Config("KeepAlive=true");
            quic.SetServerName("h3");
            quic.Config("MaxCloseDelay=0");

            // ResetState sets the transport's log level, so it must run after quic is created.
            ResetState();
        }

        /// <summary>
        /// Nearly every method dereferences host, so this should be called only once no further
        /// calls or callbacks are expected.
        /// </summary>
        public void ReleaseHost()
        {
            host = null;
        }

        private void ResetState()
        {
            // A new codec discards any QPACK dynamic table state from the previous connection.
            qpack = new QpackCodec(this);

            // Transport logging follows the host level only when verboseLogging is on; otherwise
            // it is level 0.
            quic.SetLogLevel(verboseLogging ? host.GetLogLevel() : 0);

            ourControlStreamId = -1;
            peerControlStreamId = -1;
            ourEncoderStreamId = -1;
            peerEncoderStreamId = -1;
            ourDecoderStreamId = -1;
            peerDecoderStreamId = -1;

            pushStreams.Clear();
            receiveBuffers.Clear();
            requestStreams.Clear();

            contentLength = -1;
        }

        /// <summary>
        /// Writes all frames in one buffer and one QueueStreamWrite. A streamType of zero or more
        /// is written as a leading type byte, and Open passes 0 for the control stream. The log
        /// text gets one entry per frame, separated by CRLF, and is written after the data is
        /// queued.
        /// </summary>
        private void SendFrames(long streamId, Collections.ObjectList frames, int streamType, bool endStream)
        {
            FrameBuffer buffer = new FrameBuffer();
            if (streamType >= 0)
            {
                buffer.WriteByte(streamType);
            }

            StringBuilder log = new StringBuilder();

            for (int i = 0; i < frames.Count; i++)
            {
                Http3Frame frame = (Http3Frame)frames[i];
                frame.WriteTo(buffer);

                if (i > 0)
                {
                    log.Append("\r\n");
                }

                log.Append("Sending (StreamId:" + streamId + ", StreamName:" + GetStreamName(streamId) + ")\r\n==> " + frame);
            }

            quic.QueueStreamWrite(streamId, buffer.ToArray(), 0, buffer.Length(), endStream);
            Log(LogLevelDebug, log.ToString(), "Info");
        }

        /// <summary>
        /// The single-frame form of SendFrames; SendBody passes -1, so request streams never
        /// receive a type byte.
        /// </summary>
        private void SendFrame(long streamId, Http3Frame frame, int streamType, bool endStream)
        {
            FrameBuffer buffer = new FrameBuffer();
            if (streamType >= 0)
            {
                buffer.WriteByte(streamType);
            }

            frame.WriteTo(buffer);

            quic.QueueStreamWrite(streamId, buffer.ToArray(), 0, buffer.Length(), endStream);

            Log(LogLevelDebug, "Sending (StreamId:" + streamId + ", StreamName:" + GetStreamName(streamId) + ")", "Info");
            Log(LogLevelDebug, "==> " + frame, "Frame");
        }

        /// <summary>
        /// Dispatches one parsed frame. CANCEL_PUSH, GOAWAY and MAX_PUSH_ID frames reach the switch
        /// but match no case, so they are only logged.
        /// </summary>
        private void HandleFrame(long streamId, Http3Frame frame)
        {
            Log(LogLevelDebug, "Receiving (StreamId:" + streamId + ", StreamName:" + GetStreamName(streamId) + ")", "Info");
            Log(LogLevelDebug, "<== " + frame, "Frame");

            switch (frame.GetFrameType())
            {
                case Http3Frame.DataFrameType:
                    // Host events: 0 is one header pair, 1 is end of headers, 2 is body data and 3
                    // is response complete. Pushed responses are not passed to the host.
                    if (pushStreams.ContainsKey(streamId))
                    {
                        break;
                    }

                    // The data is fired as event 2 before the completion check, so the host
                    // receives the last chunk before the completion event.
                    host.FireEvent(2, ((DataFrame)frame).GetData());

                    if (IsResponseComplete(streamId))
                    {
                        host.FireEvent(3, "");
                    }

                    break;

                case Http3Frame.HeadersFrameType:
                    Collections.ObjectList headers = new Collections.ObjectList();
                    FrameBuffer decoderOutput = new FrameBuffer();

                    // Decoding may produce decoder-stream output, such as acknowledgements, which
                    // is written to our decoder stream right away.
                    qpack.DecodeHeaders(((HeadersFrame)frame).GetEncodedFieldSection(), headers, streamId, decoderOutput);

                    if (decoderOutput.Length() > 0)
                    {
                        quic.WriteStreamInline(ourDecoderStreamId, decoderOutput.ToArray(), 0, decoderOutput.Length(), false);
                    }

                    // Pushed responses are decoded for QPACK state but not passed to the host.
                    if (pushStreams.ContainsKey(streamId))
                    {
                        break;
                    }

                    // Putting :status first makes it the first header event the host sees.
                    MoveStatusToFront(headers);

                    Collections.ObjectList header = new Collections.ObjectList();

                    // One event per pair. The same two-element list is cleared and refilled for
                    // each pair, so a handler that keeps it must copy it.
                    for (int i = 0; i < headers.Count; i += 2)
                    {
                        header.Clear();
                        header.Add(headers[i]);
                        header.Add(headers[i + 1]);
                        host.FireEvent(0, header);
                    }

                    // contentLength is read again for each response, so an earlier
                    // response's value is not carried over.
                    contentLength = -1;
                    // If several content-length headers appear, the last one wins.
                    ReadContentLength(headers);

                    host.FireEvent(1, "");

                    // A response with no body can complete here, for example when the stream has
                    // already finished.
                    if (IsResponseComplete(streamId))
                    {
                        host.FireEvent(3, "");
                    }

                    break;
                case Http3Frame.SettingsFrameType:
                    SettingsFrame settings = (SettingsFrame)frame;

                    peerMaxFieldSectionSize = settings.GetMaxFieldSectionSize();

                    // The peer's limits configure the codec's other side; a value the peer left
                    // out arrives as the SettingsFrame default.
                    qpack.Configure(false, settings.GetQpackMaxTableCapacity(), settings.GetQpackMaxBlockedStreams());
                    break;

                case Http3Frame.PushPromiseFrameType:
                    // The promised headers are decoded so QPACK state stays in step, but they are
                    // not passed to the host.
                    pushPromiseHeaders.Clear();

                    FrameBuffer pushDecoderOutput = new FrameBuffer();
                    qpack.DecodeHeaders(((PushPromiseFrame)frame).GetEncodedFieldSection(), pushPromiseHeaders, streamId, pushDecoderOutput);

                    if (pushDecoderOutput.Length() > 0)
                    {
                        quic.WriteStreamInline(ourDecoderStreamId, pushDecoderOutput.ToArray(), 0, pushDecoderOutput.Length(), false);
                    }

                    break;
            }
        }

        /// <summary>
        /// Searches the list from quic.GetStreamLimits linearly and returns null when no stream has
        /// this id, for example once the transport has dropped it.
        /// </summary>
        private QuicStream FindStream(long streamId)
        {
            Collections.ObjectList streams = quic.GetStreamLimits();
            for (int i = 0; i < streams.Count; i++)
            {
                QuicStream stream = (QuicStream)streams[i];
                if (stream.GetId() == streamId)
                {
                    return stream;
                }
            }

            return null;
        }

        /// <summary>
        /// Used only for log text. The fixed ids are checked first, then request streams, then push
        /// streams.
        /// </summary>
        private String GetStreamName(long streamId)
        {
            if (streamId == ourControlStreamId)
            {
                return "Our Control Stream";
            }

            if (streamId == peerControlStreamId)
            {
                return "Peer Control Stream";
            }

            if (streamId == ourEncoderStreamId)
            {
                return "Our Encoder Stream";
            }

            if (streamId == peerEncoderStreamId)
            {
                return "Peer Encoder Stream";
            }

            if (streamId == ourDecoderStreamId)
            {
                return "Our Decoder Stream";
            }

            if (streamId == peerDecoderStreamId)
            {
                return "Peer Decoder Stream";
            }

            if (requestStreams.Contains(streamId))
            {
                return "Request/Response Stream";
            }

            if (pushStreams.Contains(streamId))
            {
                return "Push Stream";
            }

            return "Unknown stream";
        }

        /// <summary>
        /// Moves the :status pair to the front of the flat list. For example, [date, X, :status,
        /// 200] finds the name at index 2, removes index 3 and then index 2 (higher first, so the
        /// lower index stays valid) and inserts them at 0 and 1, giving [:status, 200, date, X]. A
        /// list that has :status at index 0, or has no :status, stays unchanged.
        /// </summary>
        private void MoveStatusToFront(Collections.ObjectList headers)
        {
            int indexOf = headers.IndexOf(":status");
            if (indexOf > 0)
            {
                string status = (string)headers[indexOf + 1];
                headers.RemoveAt(indexOf + 1);
                headers.RemoveAt(indexOf);

                headers.InsertAt(":status", 0);
                headers.InsertAt(status, 1);
            }
        }

        /// <summary>
        /// Names are compared without regard to case, and each match overwrites contentLength, so
        /// the last header wins.
        /// </summary>
        private void ReadContentLength(Collections.ObjectList headers)
        {
            for (int i = 0; i < headers.Count; i += 2)
            {
                string name = (string)headers[i];

                if (ByteUtil.EqualsIgnoreCase(name, "content-length"))
                {
                    contentLength = ByteUtil.ParseLong(((string)headers[i + 1]));
                }
            }
        }

        /// <summary>
        /// Checks run in order: a stream the transport no longer lists counts as complete; unparsed
        /// buffered bytes mean more frames are pending; a finished stream is complete. Otherwise
        /// Content-Length decides: with contentLength 1000 and 1000 bytes received by the host, the
        /// response is complete even while the stream is open. A length of zero or -1 skips that
        /// check.
        /// </summary>
        private bool IsResponseComplete(long streamId)
        {
            QuicStream stream = FindStream(streamId);
            if (stream == null)
            {
                return true;
            }

            FrameBuffer buffer = (FrameBuffer)DictionaryHelper.Get(receiveBuffers, streamId);

            if (buffer != null)
            {
                if (buffer.Length() > 0)
                {
                    return false;
                }
            }

            if (stream.IsFinished())
            {
                return true;
            }

            if ((contentLength > 0) && (host.GetReceivedLength() >= contentLength))
            {
                return true;
            }

            return false;
        }

        public void Log(int level, string message, string type)
        {
            host.Log(level, message, type);
        }

        /// <summary>
        /// Left empty; aborted streams are cleaned up only when OnStreamClosed arrives.
        /// </summary>
        public void OnStreamAborted(long streamId)
        {
        }

        /// <summary>
        /// Main receive path. The first chunk on a stream sets up its buffer, and later chunks are
        /// appended to whatever partial frame remains. The stream id then picks the consumer: the
        /// codec for QPACK streams, the frame loop for the control, push and request streams, or
        /// the discard branch otherwise.
        /// </summary>
        public void OnStreamData(long streamId, byte[] data, int offset, int length)
        {
            try
            {
                FrameBuffer buffer = (FrameBuffer)DictionaryHelper.Get(receiveBuffers, streamId);

                // No buffer means this is the first chunk seen on the stream.
                if (buffer == null)
                {
                    QuicStream stream = FindStream(streamId);
                    // For streams the transport reports with type 3, the first byte of the first
                    // chunk is read as the HTTP/3 stream type.
                    if (stream.GetStreamType() == 3)
                    {
                        byte streamType = data[0];
                        if (streamType == 0)
                        {
                            Log(LogLevelDebug, "Peer Control Stream opened(id=" + streamId + ")", "Info");
                            peerControlStreamId = streamId;
                        }
                        else if (streamType == 1)
                        {
                            // On a push stream, a push id varint follows the type byte. offset and
                            // length are advanced past it by the number of bytes the varint used,
                            // so the frames that follow start in the right place.
                            FrameBuffer pushHeader = new FrameBuffer(ByteUtil.CopyOf(data, 1, data.Length - 1));

                            long pushId = pushHeader.ReadVarInt();
                            DictionaryHelper.Put(pushStreams, streamId, pushId);
                            Log(LogLevelDebug, "Peer Push Stream opened(id=" + streamId + ", push id=" + pushId + ")", "Info");

                            offset += pushHeader.GetPosition();
                            length -= pushHeader.GetPosition();
                        }
                        else if ((streamType == 2))
                        {
                            Log(LogLevelDebug, "Peer Encoder Stream opened(id=" + streamId + ")", "Info");
                            peerEncoderStreamId = streamId;
                        }
                        else if (streamType == 3)
                        {
                            Log(LogLevelDebug, "Peer Decoder Stream opened(id=" + streamId + ")", "Info");
                            peerDecoderStreamId = streamId;
                        }
                        else
                        {
                            // An empty receive buffer marks the stream as seen, so later chunks
                            // are ignored as data on an unknown stream.
                            DictionaryHelper.Put(receiveBuffers, streamId, new FrameBuffer());
                            // The chunk is reported through host.OnError and not buffered.
                            ReportConnectionError(202, "Unknown Server Initiated Unidirectional Stream: " + streamId + ", ignore the data: " + ByteUtil.ToHex(data));
                            return;
                        }

                        // Skips the type byte for every recognised unidirectional stream type.
                        offset++;
                        length--;

                        buffer = new FrameBuffer();
                        DictionaryHelper.Put(receiveBuffers, streamId, buffer);
                    }
                    else
                    {
                        // Streams outside that branch, such as request streams, carry no type
                        // byte, so the whole chunk is buffered.
                        buffer = new FrameBuffer();
                        DictionaryHelper.Put(receiveBuffers, streamId, buffer);
                    }
                }

                // Positioning at the end makes new bytes follow any leftover partial frame instead
                // of overwriting it.
                buffer.SetPosition(buffer.Length());
                buffer.Write(data, offset, length);
                // Nothing to parse, for example when the chunk held only the type byte.
                if (buffer.Length() == 0)
                {
                    return;
                }

                // Parsing always starts from the front, where the oldest unread byte is.
                buffer.Rewind();

                if (streamId == peerEncoderStreamId)
                {
                    FrameBuffer decoderOutput = new FrameBuffer();
                    // Any decoder-stream bytes the codec produces are sent inline on our decoder
                    // stream.
                    qpack.ProcessEncoderStream(buffer, decoderOutput);

                    if (decoderOutput.Length() > 0)
                    {
                        quic.WriteStreamInline(ourDecoderStreamId, decoderOutput.ToArray(), 0, decoderOutput.Length(), false);
                    }
                }
                else if (streamId == peerDecoderStreamId)
                {
                    qpack.ProcessDecoderStream(buffer);
                }
                else if ((streamId == peerControlStreamId) || pushStreams.ContainsKey(streamId) || requestStreams.ContainsKey(streamId))
                {
                    // ReadFrame returns null on an incomplete frame and leaves its bytes in the
                    // buffer for the next chunk; each returned frame has already been removed from
                    // the front of the buffer.
                    while (buffer.Remaining() > 0)
                    {
                        Http3Frame frame = Http3Frame.ReadFrame(buffer);
                        if (frame == null)
                        {
                            break;
                        }

                        HandleFrame(streamId, frame);
                    }
                }
                else
                {
                    Log(LogLevelDebug, "Unknown stream(id=" + streamId + "), ignore the data", "Info");
                    // Clearing the buffer keeps data on unknown streams from piling up.
                    buffer.RemoveRange(0, buffer.Length());
                }
            }
            catch (Exception ex)
            {
                // Errors are recorded through host.SetLastError and not thrown back into the
                // transport callback.
                Log(LogLevelInfo, "Error: " + CryptoException.GetMessage(ex), "Info");
                host.SetLastError(ex);
            }
        }

        /// <summary>
        /// Drops all per-stream state. Once the buffer is removed, IsResponseComplete no longer
        /// sees unparsed bytes for the stream.
        /// </summary>
        public void OnStreamClosed(long streamId)
        {
            Log(LogLevelDebug, GetStreamName(streamId) + " is close(id=" + streamId + ")", "Info");
            if (requestStreams.Contains(streamId))
            {
                requestStreams.Remove(streamId);
            }
            if (receiveBuffers.Contains(streamId))
            {
                receiveBuffers.Remove(streamId);
            }
            if (pushStreams.Contains(streamId))
            {
                pushStreams.Remove(streamId);
            }
        }

        public void OnTrace(string message)
        {
            host.OnTrace(message);
        }

        public void DispatchCallback(byte[] data, string first, string second, string third, bool[] result)
        {
            // The result array lets the host pass a value back to the caller.
            host.FireCallback(data, first, second, third, result);
        }

        public void ReportError(int code, string message)
        {
            host.ReportError(code, message);
        }

        public void NotifyWarning(string source, int code, string message)
        {
            host.FireWarning(source, code, message, "");
        }

        public void OnConnectionClosed(int code, string message)
        {
            // Zero and H3NoError count as a clean close; any other positive code is stored as the
            // last error before the host is told of the disconnect.
            if (code > 0 && code != H3NoError)
            {
                host.SetLastError(new CryptoException(code, message));
            }

            host.OnDisconnected(code, message);
        }

        public void ReportConnectionError(int code, string message)
        {
            host.OnError(code, message);
        }

        public void LogQuicMessage(int level, string message, string type)
        {
            // The "[QUIC]" prefix tells transport messages apart from this class's own log lines.
            host.Log(level, "[QUIC]" + message, type);
        }

        /// <summary>
        /// Left empty; completion is decided in HandleFrame through IsResponseComplete.
        /// </summary>
        public void OnStreamFinished(long streamId)
        {
        }
    }

    /// <summary>
    /// Base class for HTTP/3 frames, holding a type code and raw payload bytes. Frames with
    /// structured fields override SerializePayload and ParsePayload; DATA and HEADERS use the
    /// payload exactly as stored.
    /// </summary>
    internal class Http3Frame
    {
        public const int DataFrameType = 0;
        public const int HeadersFrameType = 1;
        public const int CancelPushFrameType = 3;
        public const int SettingsFrameType = 4;
        public const int PushPromiseFrameType = 5;
        public const int GoAwayFrameType = 7;
        public const int MaxPushIdFrameType = 13;

        protected internal long frameType;

        protected internal byte[] payload = ConnectionDefaults.EmptyBytes;

        public long GetFrameType()
        {
            return frameType;
        }

        /// <summary>
        /// SerializePayload runs first so the payload reflects the current field values. The type
        /// varint and length-prefixed payload that follow are the layout ReadFrame expects.
        /// </summary>
        public void WriteTo(FrameBuffer buffer)
        {
            SerializePayload();

            buffer.WriteVarInt(frameType);
            buffer.WriteLengthPrefixedBytes(payload);
        }

        /// <summary>
        /// An empty payload is not parsed, so a subclass keeps its field defaults.
        /// </summary>
        public void SetPayload(byte[] data)
        {
            payload = ByteUtil.CloneBytes(data);

            if (payload.Length > 0)
            {
                ParsePayload();
            }
        }

        protected internal virtual void SerializePayload()
        {
        }

        protected internal virtual void ParsePayload()
        {
        }

        /// <summary>
        /// Stores the result of ByteUtil.CloneBytes(data) as payload; the DATA and HEADERS setters
        /// and every SerializePayload override go through it.
        /// </summary>
        protected internal void SetRawPayload(byte[] data)
        {
            if (data == null)
            {
                payload = ConnectionDefaults.EmptyBytes;
            }

            payload = ByteUtil.CloneBytes(data);
        }

        /// <summary>
        /// Returns the next complete frame from the front of the buffer, or null with the position
        /// restored when more bytes are needed. A negative or oversized length throws IOException.
        /// Frames of unknown types are skipped and the loop continues. Every consumed frame is
        /// removed from the front and the buffer rewound, so the buffer always starts at the next
        /// unread frame.
        /// </summary>
        public static Http3Frame ReadFrame(FrameBuffer buffer)
        {
            while (true)
            {
                // A type varint and a length varint take at least one byte each.
                if (buffer.Length() < 2)
                {
                    return null;
                }

                long type = -1;
                long length = -1;
                int start = buffer.GetPosition();

                // A varint cut off at the end of the buffer throws here, which is treated as "wait
                // for more data".
                try
                {
                    type = buffer.ReadVarInt();
                    length = buffer.ReadVarInt();
                }
                catch (Exception)
                {
                    buffer.SetPosition(start);
                    return null;
                }

                if (length < 0 || length > int.MaxValue)
                {
                    throw new IOException("Invalid frame length: " + length);
                }

                // For example, a header announcing length 10 with only 6 bytes left resets the
                // position and returns null until the rest arrives.
                if (buffer.Remaining() < length)
                {
                    buffer.SetPosition(start);
                    return null;
                }

                Http3Frame frame;
                if (type == DataFrameType)
                {
                    frame = new DataFrame();
                }
                else if (type == HeadersFrameType)
                {
                    frame = new HeadersFrame();
                }
                else if (type == CancelPushFrameType)
                {
                    frame = new CancelPushFrame();
                }
                else if (type == SettingsFrameType)
                {
                    frame = new SettingsFrame();
                }
                else if (type == PushPromiseFrameType)
                {
                    frame = new PushPromiseFrame();
                }
                else if (type == GoAwayFrameType)
                {
                    frame = new GoAwayFrame();
                }
                else if (type == MaxPushIdFrameType)
                {
                    frame = new MaxPushIdFrame();
                }
                else
                {
                    // read and ignore
                    if (length > 0)
                    {
                        buffer.ReadBytes((int)length);
                    }

                    buffer.RemoveRange(0, buffer.GetPosition());
                    buffer.Rewind();

                    continue;
                }
                // SetPayload parses the bytes into the subclass's fields before the consumed bytes
                // are removed.
                frame.SetPayload(buffer.ReadBytes((int)length));
                buffer.RemoveRange(0, buffer.GetPosition());
                buffer.Rewind();

                return frame;
            }
        }
    }

    /// <summary>
    /// The payload is the body data itself, and ToString writes all of it in hex.
    /// </summary>
    internal class DataFrame : Http3Frame
    {
        public DataFrame()
        {
            frameType = 0;
        }

        public byte[] GetData()
        {
            return payload;
        }

        public void SetData(byte[] data)
        {
            SetRawPayload(data);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[Http3.Data] Length(" + payload.Length + "), Payload(" + ByteUtil.ToHex(payload) + ")");

            return sb.ToString();
        }
    }

    /// <summary>
    /// The payload is the QPACK-encoded field section, passed between the codec and the wire
    /// unchanged.
    /// </summary>
    internal class HeadersFrame : Http3Frame
    {
        public HeadersFrame()
        {
            frameType = 1;
        }

        public byte[] GetEncodedFieldSection()
        {
            return payload;
        }

        public void SetEncodedFieldSection(byte[] data)
        {
            SetRawPayload(data);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[Http3.Headers] Length(" + payload.Length + "), EncodedFieldSection(" + ByteUtil.ToHex(payload) + ")");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Payload is a single push id varint.
    /// </summary>
    internal class CancelPushFrame : Http3Frame
    {
        private long pushId = -1;

        public CancelPushFrame()
        {
            frameType = 3;
        }

        public long GetPushId()
        {
            return pushId;
        }

        public void SetPushId(long value)
        {
            pushId = value;
        }

        protected internal override void SerializePayload()
        {
            FrameBuffer buffer = new FrameBuffer();
            buffer.WriteVarInt(pushId);

            SetRawPayload(buffer.ToArray());
        }

        protected internal override void ParsePayload()
        {
            FrameBuffer buffer = new FrameBuffer(payload);
            pushId = buffer.ReadVarInt();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[Http3.CancelPush] Length(" + payload.Length + "), PushId(" + pushId + ")");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Identifiers are the HTTP/3 and QPACK setting ids. Fields have defaults: table capacity 0,
    /// blocked streams 10 and field section size -1. When parsing, a setting the peer leaves out
    /// keeps its default.
    /// </summary>
    internal class SettingsFrame : Http3Frame
    {
        private const int MaxFieldSectionSizeId = 0x06;
        private const int QpackMaxTableCapacityId = 0x01;
        private const int QpackBlockedStreamsId = 0x07;

        private long qpackMaxTableCapacity;
        private long maxFieldSectionSize = -1;
        private long qpackMaxBlockedStreams = 10;

        public SettingsFrame()
        {
            frameType = 4;
        }

        public long GetMaxFieldSectionSize()
        {
            return maxFieldSectionSize;
        }

        public void SetMaxFieldSectionSize(long value)
        {
            maxFieldSectionSize = value;
        }

        public long GetQpackMaxTableCapacity()
        {
            return qpackMaxTableCapacity;
        }

        public void SetQpackMaxTableCapacity(long value)
        {
            qpackMaxTableCapacity = value;
        }

        public long GetQpackMaxBlockedStreams()
        {
            return qpackMaxBlockedStreams;
        }

        public void SetQpackMaxBlockedStreams(long value)
        {
            qpackMaxBlockedStreams = value;
        }

        /// <summary>
        /// A setting is written only when it has a value: field section size when zero or more, the
        /// other two when greater than zero. With Open's values (capacity 1048576, blocked 10, size
        /// -1), the payload holds two pairs: id 0x01 with 1048576 and id 0x07 with 10.
        /// </summary>
        protected internal override void SerializePayload()
        {
            FrameBuffer buffer = new FrameBuffer();
            if (maxFieldSectionSize >= 0)
            {
                buffer.WriteVarInt(MaxFieldSectionSizeId);
                buffer.WriteVarInt(maxFieldSectionSize);
            }

            if (qpackMaxTableCapacity > 0)
            {
                buffer.WriteVarInt(QpackMaxTableCapacityId);
                buffer.WriteVarInt(qpackMaxTableCapacity);
            }

            if (qpackMaxBlockedStreams > 0)
            {
                buffer.WriteVarInt(QpackBlockedStreamsId);
                buffer.WriteVarInt(qpackMaxBlockedStreams);
            }

            SetRawPayload(buffer.ToArray());
        }

        /// <summary>
        /// Unknown identifiers are read and ignored, so their values are skipped without error.
        /// </summary>
        protected internal override void ParsePayload()
        {
            // Reads every identifier and value pair from the payload.
            FrameBuffer buffer = new FrameBuffer(payload);
            while (buffer.Remaining() > 0)
            {
                long id = buffer.ReadVarInt();
                long value = buffer.ReadVarInt();

                if (id == MaxFieldSectionSizeId)
                {
                    maxFieldSectionSize = value;
                }
                else if (id == QpackMaxTableCapacityId)
                {
                    qpackMaxTableCapacity = value;
                }
                else if (id == QpackBlockedStreamsId)
                {
                    qpackMaxBlockedStreams = value;
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[Http3.Settings] Length(" + payload.Length + "), MaxFieldSectionSize(" + maxFieldSectionSize + "), ");
            sb.Append("QPackMaxTableCapacity(" + qpackMaxTableCapacity + "), QPackMaxBlockedStreams(" + qpackMaxBlockedStreams + ")");

            return sb.ToString();
        }
    }

    internal class PushPromiseFrame : Http3Frame
    {
        private long pushId = -1;
        private byte[] encodedFieldSection = ConnectionDefaults.EmptyBytes;

        public PushPromiseFrame()
        {
            frameType = 5;
        }

        public long GetPushId()
        {
            return pushId;
        }

        public void SetPushId(long value)
        {
            pushId = value;
        }

        public byte[] GetEncodedFieldSection()
        {
            return encodedFieldSection;
        }

        public void SetEncodedFieldSection(byte[] data)
        {
            encodedFieldSection = data;
        }

        protected internal override void SerializePayload()
        {
            FrameBuffer buffer = new FrameBuffer();
            buffer.WriteVarInt(pushId);
            buffer.WriteLengthPrefixedBytes(encodedFieldSection);

            SetRawPayload(buffer.ToArray());
        }

        /// <summary>
        /// The push id varint comes first, and the rest of the payload is taken as the encoded
        /// field section.
        /// </summary>
        protected internal override void ParsePayload()
        {
            FrameBuffer buffer = new FrameBuffer(payload);
            pushId = buffer.ReadVarInt();
            encodedFieldSection = buffer.ReadBytes((int)(buffer.Remaining()));
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[Http3.PushPromiseFrame] Length(" + payload.Length + "), ");
            sb.Append("PushId(" + pushId + "), EncodedFieldSection(" + ByteUtil.ToHex(encodedFieldSection) + ")");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Payload is a single varint that, as ToString notes, carries either a push id or a stream id.
    /// </summary>
    internal class GoAwayFrame : Http3Frame
    {
        private long streamId = -1;

        public GoAwayFrame()
        {
            frameType = 7;
        }

        public long GetStreamId()
        {
            return streamId;
        }

        public void SetStreamId(long value)
        {
            streamId = value;
        }

        protected internal override void SerializePayload()
        {
            FrameBuffer buffer = new FrameBuffer();
            buffer.WriteVarInt(streamId);

            SetRawPayload(buffer.ToArray());
        }

        protected internal override void ParsePayload()
        {
            FrameBuffer buffer = new FrameBuffer(payload);
            streamId = buffer.ReadVarInt();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[Http3.Goaway] Length(" + payload.Length + "), PushId/StreamId(" + streamId + ")");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Payload is a single varint; Open sends this frame on the control stream when its maxPushId
    /// is greater than zero.
    /// </summary>
    internal class MaxPushIdFrame : Http3Frame
    {
        private long maxPushId = -1;

        public MaxPushIdFrame()
        {
            frameType = 13;
        }

        public long GetMaxPushId()
        {
            return maxPushId;
        }

        public void SetMaxPushId(long value)
        {
            maxPushId = value;
        }

        protected internal override void SerializePayload()
        {
            FrameBuffer buffer = new FrameBuffer();
            buffer.WriteVarInt(maxPushId);

            SetRawPayload(buffer.ToArray());
        }

        protected internal override void ParsePayload()
        {
            FrameBuffer buffer = new FrameBuffer(payload);
            maxPushId = buffer.ReadVarInt();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Concat(new object[]
                {
                    "[Http3.MaxPushId] Length(",
                    payload.Length,
                    "), PushId(",
                    maxPushId,
                    ")"
                }));

            return sb.ToString();
        }
    }
}
