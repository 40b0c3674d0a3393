/*
 * Keeps the send and receive state of one QUIC stream. Written data is buffered, cut into STREAM
 * frames within the flow-control window, tracked in flight by offset, and requeued when lost.
 * Incoming frames go into a reassembly buffer that returns whatever is contiguous. The stream type
 * comes from the two low bits of its ID; together with the connection's role, it decides who may
 * write and which reset or stop-sending frames are produced. A write that does not fit throws
 * "would block"; in blocking mode 0 it also marks the stream so a later acknowledgement signals
 * the connection through OnStreamOpened.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace Certificates;

internal class QuicStream : CloneableObject
{
	public const int ClientBidirectional = 0;

	public const int ServerBidirectional = 1;

	public const int ClientUnidirectional = 2;

	public const int ServerUnidirectional = 3;

	private long _streamId;

	private int _streamType;

	private bool _closed;

	private int _lastWritten;

	private bool _used;

	private bool _waitingForWindow;

	/// <summary>
	/// Counts bytes accepted by Write and not yet acknowledged, including those in flight;
	/// GetWritableBytes caps it at 1 MiB.
	/// </summary>
	private int _bufferedBytes;

	/// <summary>
	/// Offset where the next new frame starts; retransmitted frames keep their own offsets.
	/// </summary>
	private long _sendOffset;

	private bool _stopSending;

	private bool _finPending;

	private bool _reset;

	private bool _finReceived;

	private long _errorCode;

	private StreamFlowController _flowController;

	private QuicConnection _connection;

	private ByteBuffer2 _sendBuffer = new ByteBuffer2();

	private FileSystem.ObjectList _retransmitFrames = new FileSystem.ObjectList();

	/// <summary>
	/// Frames sent and not yet acked or lost, keyed by their stream offset.
	/// </summary>
	private Hashtable _inFlightFrames = new Hashtable();

	private ReassemblyBuffer _receiveBuffer = new ReassemblyBuffer();

	public QuicStream(QuicConnection connection, long streamId)
	{
		// The low two bits of the ID give the type; for example, ID 7 is type 3, server-initiated
		// unidirectional.
		_streamType = (int)(streamId & 3L);
		_streamId = streamId;
		_connection = connection;
		TransportParameters parameters = connection.GetTlsHandshake().GetPeerTransportParameters();
		long peerLimit = parameters.InitialMaxStreamDataUni;
		if (_streamType == 0 || _streamType == 1)
		{
			// A bidirectional stream opened by the other side (a client stream on a server, a
			// server stream on a client) uses BidiRemote; other bidirectional streams use
			// BidiLocal. Unidirectional streams keep the Uni limit.
			peerLimit = ((_streamType == 0 && connection.IsServer()) || (_streamType == 1 && !connection.IsServer()) ? parameters.InitialMaxStreamDataBidiRemote : parameters.InitialMaxStreamDataBidiLocal);
		}
		_flowController = new StreamFlowController(connection, _streamId, connection.GetInitialMaxStreamData(), connection.GetMaxStreamData(), peerLimit);
	}

	public int Write(byte[] buffer, int offset, int count, bool fin)
	{
		CheckWritable();
		// Example: writing 5000 bytes with 3000 writable buffers 3000 and then throws below. Those
		// bytes stay buffered, and GetLastWritten reports 3000.
		_lastWritten = (int)Math.Min(count, GetWritableBytes());
		if (_lastWritten > 0)
		{
			_sendBuffer.Write(buffer, offset, _lastWritten);
		}
		_bufferedBytes += _lastWritten;
		if (_lastWritten < count)
		{
			// Only blocking mode 0 arms the wake-up in OnFrameAcked.
			_waitingForWindow = _connection.GetBlockingMode() == 0;
			throw new QuicException(135, "Operation would block.");
		}
		_used = true;
		// This point is reached only when the whole count fit, so FIN is recorded only for a
		// complete write.
		_finPending = fin;
		return _lastWritten;
	}

	public byte[] ReceiveFrame(StreamFrame frame)
	{
		_used = true;
		_finReceived = _finReceived || frame.IsFin();
		// A frame without an offset starts at 0.
		long offset = ((!frame.HasOffset()) ? 0L : frame.Offset);
		// Receive returns -1 for duplicate data and 1 for data beyond the next expected offset.
		// Both cases only log, and the assembled data is returned either way.
		switch (_receiveBuffer.Receive(offset, frame.Data))
		{
		case -1:
			_connection.LogDebug("Duplicated Stream Frame received: stream id: " + frame.StreamId + ", offset: " + offset + ", expected offset: " + _receiveBuffer.NextOffset());
			break;
		case 1:
			_connection.LogDebug("Out of order Stream Frame received: stream id: " + frame.StreamId + ", offset: " + offset + ", expected offset: " + _receiveBuffer.NextOffset());
			break;
		}
		return _receiveBuffer.Assembled();
	}

	public void OnStopSending(StopSendingFrame frame)
	{
		// Stopping discards unsent, lost and in-flight data, and later writes throw in
		// CheckWritable.
		_sendBuffer = new ByteBuffer2();
		_retransmitFrames.Clear();
		_inFlightFrames.Clear();
		_bufferedBytes = 0;
		_stopSending = true;
	}

	public void OnResetStream(ResetStreamFrame frame)
	{
		_receiveBuffer.Reset();
		_reset = true;
	}

	public void ResetStream(long errorCode)
	{
		_reset = true;
		_stopSending = true;
		_closed = true;
		_errorCode = errorCode;
	}

	public StreamFrame GetNextFrame(int maxLength)
	{
		if (IsClosed() || !HasPendingData())
		{
			return null;
		}
		// Frames never exceed the stream's available send window.
		if (maxLength > (long)_flowController.GetAvailableSendWindow())
		{
			maxLength = (int)_flowController.GetAvailableSendWindow();
		}
		StreamFrame frame = null;
		if (_retransmitFrames.Count > 0)
		{
			// A lost frame is resent whole, so the first one that fits in maxLength is taken and
			// larger ones wait.
			for (int i = 0; i < _retransmitFrames.Count; i++)
			{
				StreamFrame candidate = (StreamFrame)_retransmitFrames[i];
				if (maxLength >= candidate.Data.Length)
				{
					_retransmitFrames.RemoveAt(i);
					frame = candidate;
					break;
				}
			}
		}
		if (frame == null && _sendBuffer.Length() > 0)
		{
			// New data goes out only when no retransmission fits. For example, maxLength 1000 with
			// 1500 buffered bytes gives a 1000-byte frame at offset 0 and moves _sendOffset to
			// 1000.
			byte[] data = _sendBuffer.Read(maxLength);
			frame = new StreamFrame(_streamId, _sendOffset, data.Length, data, false);
			_sendOffset += data.Length;
		}
		if (frame != null)
		{
			// Both new and resent frames count against flow control, which is why OnFrameLost
			// gives the credit back.
			_flowController.AddBytesSent(frame.Data.Length);
			PlatformUtil.SyncedSet(_inFlightFrames, frame.Offset, frame);
		}
		// FIN goes on the frame that empties the buffer; in the example above 500 bytes remain, so
		// there is no FIN yet.
		if (_finPending && _sendBuffer.Length() == 0 && frame != null)
		{
			frame.SetFin(true);
		}
		return frame;
	}

	public bool HasPendingData()
	{
		return _sendBuffer.Length() > 0 || _retransmitFrames.Count > 0;
	}

	public int GetPendingDataLength()
	{
		int length = _sendBuffer.Length();
		if (_retransmitFrames.Count > 0)
		{
			int i = 0;
			while (i < _retransmitFrames.Count)
			{
				StreamFrame frame = (StreamFrame)_retransmitFrames[i];
				length += frame.Data.Length;
				i++;
			}
		}
		return length;
	}

	public FileSystem.ObjectList GetControlFrames()
	{
		FileSystem.ObjectList frames = new FileSystem.ObjectList();
		if (ShouldSendReset())
		{
			// With no error code the stream ends with an empty FIN frame at the current offset.
			// Otherwise a RESET_STREAM carries the code, with that offset as the final size.
			if (_errorCode == 0L)
			{
				frames.Add(new StreamFrame(_streamId, _sendOffset, 0, ConfigurableProvider.EmptyBytes, true));
			}
			else
			{
				frames.Add(new ResetStreamFrame(_streamId, _errorCode, _sendOffset));
			}
		}
		if (ShouldSendStopSending())
		{
			frames.Add(new StopSendingFrame(_streamId, _errorCode));
		}
		return frames;
	}

	public void OnFrameAcked(StreamFrame frame)
	{
		_inFlightFrames.Remove(frame.Offset);
		// Acked bytes free the buffer space counted by GetWritableBytes.
		_bufferedBytes -= frame.Data.Length;
		if (_waitingForWindow)
		{
			_waitingForWindow = false;
			_connection.OnStreamOpened(_streamId);
		}
	}

	public void OnFrameLost(StreamFrame frame)
	{
		_inFlightFrames.Remove(frame.Offset);
		_retransmitFrames.Add(frame);
		// Returns the flow-control credit taken when the frame was sent, because GetNextFrame
		// charges it again on resend.
		_flowController.AddBytesSent(-1 * frame.Data.Length);
	}

	public StreamFlowController GetFlowController()
	{
		return _flowController;
	}

	private bool ShouldSendReset()
	{
		// A pending FIN means the stream ends normally, so no reset frame is produced.
		if (_finPending)
		{
			return false;
		}
		if (_streamType == 0 || _streamType == 1)
		{
			return true;
		}
		if (_streamType == 2)
		{
			return _connection.IsServer();
		}
		return _streamType == 3 && !_connection.IsServer();
	}

	private bool ShouldSendStopSending()
	{
		if (_streamType == 0 || _streamType == 1)
		{
			return true;
		}
		if (_streamType == 2)
		{
			return !_connection.IsServer();
		}
		return _streamType == 3 && _connection.IsServer();
	}

	private void CheckWritable()
	{
		if (_closed)
		{
			throw new QuicException(1003, "Cannot write to a closed stream");
		}
		if (_stopSending)
		{
			throw new QuicException(1003, "Cannot write to a stop sending stream");
		}
		switch (_streamType)
		{
		default:
			return;
		// Each unidirectional type may be written only by the side that opened it.
		case 2:
			if (_connection.IsServer())
			{
				throw new QuicException(1003, "Server cannot write to a Client-Initiated Unidirectional Stream");
			}
			return;
		case 3:
			if (!_connection.IsServer())
			{
				throw new QuicException(1003, "Client cannot write to a Server-Initiated Unidirectional Stream");
			}
			return;
		}
	}

	public long GetWritableBytes()
	{
		long window = _flowController.GetAvailableSendWindow();
		int pending = GetPendingDataLength();
		// 1048576 bytes (1 MiB) is the per-stream limit on unacknowledged data.
		int bufferSpace = 1048576 - _bufferedBytes;
		long writable = _connection.GetSendableBytes();
		// Example: window 50000, connection 40000, pending 10000 and buffered 1040000 give
		// min(50000, 40000) - 10000 = 30000. Taking the min with 8576 leaves 8576 writable bytes.
		writable = Math.Min(window, writable);
		writable -= (long)pending;
		writable = Math.Min(writable, bufferSpace);
		return Math.Max(writable, 0L);
	}

	public QuicStream()
	{
	}

	public QuicStream(long streamId, int streamType, int length, bool fin, byte[] data)
	{
	}

	public long GetStreamId()
	{
		return _streamId;
	}

	public void SetStreamId(long streamId)
	{
		_streamId = streamId;
	}

	public int GetStreamType()
	{
		return _streamType;
	}

	public void SetStreamType(int streamType)
	{
		_streamType = streamType;
	}

	public int GetLastWritten()
	{
		return _lastWritten;
	}

	public void SetLastWritten(int lastWritten)
	{
		_lastWritten = lastWritten;
	}

	public bool IsClosed()
	{
		return _closed;
	}

	public bool CanWrite()
	{
		// Even with window space, nothing can be written while the connection cannot send packets.
		if (!_connection.CanSendPackets())
		{
			return false;
		}
		return GetWritableBytes() > 0L;
	}

	public void OnDataAvailable(byte[] data)
	{
	}

	public void OnDataAvailable(byte[] data, int offset, int count)
	{
	}

	public bool IsUsed()
	{
		return _used;
	}

	public bool HasBufferedData()
	{
		return _bufferedBytes > 0;
	}

	public bool IsFinReceived()
	{
		return _finReceived;
	}
}
