/*
 * Holds the state of one channel within a session: local and remote ids, window and packet limits,
 * a lock-guarded output buffer, and a receive buffer that is cut into records for the session.
 * Incoming bytes are appended to _received, then either DeliverChunks cuts them into fixed-size
 * slices or DeliverDelimited cuts them at a delimiter or minimum length. Each record is passed to
 * the session's DeliverData. Sends and control packets go through _session. SendCloseOnce detaches
 * the session, after which the null-checked methods do nothing. Callers track window credit with
 * the Reduce and Grow methods.
 */
namespace Certificates
{
	class SshChannel : CloneableObject
	{
		private string _requestArgs = "";

		private ByteBuffer _output = new ByteBuffer();

		private bool _receiveEnabled = true;

		private ByteBuffer _received = new ByteBuffer();

		private string _delimiter = "";

		public void DeliverChunks(byte[] data)
		{
			// Marks delivery in progress so that SetChunkSize, when called from a DeliverData
			// callback, changes the size without starting a nested delivery. The loop rereads
			// _chunkSize on each pass, so the new size applies at once.
			_delivering = true;
			try
			{
				if (data != null && data.Length != 0)
				{
					_received.Append(data);
				}
				var packet = new ByteBuffer3();
				while (_received.GetLength() >= _chunkSize && _received.GetLength() > 0)
				{
					// A positive size delivers fixed slices and keeps the rest. For example, a
					// size of 10 with 25 buffered bytes gives two 10-byte records and leaves 5. A
					// size of 0 or less delivers everything buffered in one record.
					if (_chunkSize > 0)
					{
						data = _received.Slice(0, _chunkSize);
						_received = _received.RemoveRange(0, _chunkSize);
					}
					else
					{
						data = _received.ToArray();
						_received.Reset();
					}
					// The same packet object is refilled and rewound for each record, so the
					// session must not keep it after DeliverData returns.
					packet.Reset();
					packet.WriteBlob(data);
					packet.Rewind();
					// Without a session the data is still removed from the buffer, so it is
					// dropped.
					if (_session != null)
					{
						_session.DeliverData(this, packet);
					}
				}
			}
			finally
			{
				_delivering = false;
			}
		}

		public void DeliverDelimited(byte[] data)
		{
			if (data != null && data.Length != 0)
			{
				_received.Append(data);
			}
			var num = -1;
			var packet = new ByteBuffer3();
			// The delimiter is searched only when the minimum-length clause is false. On a match,
			// the bytes before the delimiter are delivered and the delimiter is discarded: with
			// delimiter "\r\n", buffer "ab\r\ncd" delivers "ab" and keeps "cd".
			while (_minimumReadLength > 0 && _received.GetLength() >= _minimumReadLength && _received.GetLength() > 0 || ((_delimiter.Length > 0) && (num = _received.FindIndex(ByteArrayHelper.GetBytes(_delimiter))) >= 0))
			{
				if (num >= 0)
				{
					data = _received.Slice(0, num);
					_received = _received.RemoveRange(0, num + _delimiter.Length);
				}
				else
				{
					data = _received.ToArray();
					_received.Reset();
				}
				// Tells the receiver whether the current record ended at a delimiter or was taken
				// by length.
				_delimiterFound = num >= 0;
				packet.Reset();
				packet.WriteBlob(data);
				packet.Rewind();
				if (_session != null)
				{
					_session.DeliverData(this, packet);
				}
			}
		}

		public int GetChunkSize()
		{
			return _chunkSize;
		}

		public void SetChunkSize(int length)
		{
			_chunkSize = length;
			if (!_delivering)
			{
				DeliverChunks(null);
			}
		}

		public long GetTimeoutTicks()
		{
			return _timeoutTicks;
		}

		public void SetTimeoutTicks(long seqn)
		{
			_timeoutTicks = seqn;
		}

		public int GetFlags()
		{
			return _flags;
		}

		public void SetFlags(int value)
		{
			_flags = value;
		}

		public int GetMinimumReadLength()
		{
			return _minimumReadLength;
		}

		public void SetMinimumReadLength(int value)
		{
			_minimumReadLength = value;
		}

		public string GetDelimiter()
		{
			return _delimiter;
		}

		public bool IsDelimiterFound()
		{
			return _delimiterFound;
		}

		public void SetDelimiter(string value)
		{
			_delimiter = value;
		}

		public const int Unset = 0;

		public const int Pending = 1;

		public const int Active = 2;

		public const int Closed = 4;

		internal SshChannel(SessionContext support, string chantype, string extost)
		{
			_session = support;
			_channelType = chantype;
			_requestArgs = extost;
		}

		public void SetLocalParameters(int mws, int lws, int mps)
		{
			_localId = mws;
			_maxPacketSize = mps;
			_windowSize = lws;
		}

		public void SetRemoteParameters(int liws, long ilws, int ips)
		{
			_remoteId = liws;
			_remoteMaxPacket = ips;
			_remoteWindow = ilws;
		}

		public bool HasBufferedOutput()
		{
			lock (_output)
			{
				return _output.GetLength() > 0;
			}
		}

		public int GetBufferedOutputCount()
		{
			lock (_output)
			{
				return _output.GetLength();
			}
		}

		public byte[] ReadBufferedOutput()
		{
			lock (_output)
			{
				return _output.GetBuffer();
			}
		}

		public void AppendOutput(byte[] data, int offset, int len)
		{
			lock (_output)
			{
				// The range is passed as start and end positions, hence offset + len.
				_output.AppendRange(data, offset, offset + len);
			}
		}

		public void ConsumeOutput(int pos)
		{
			// Drops the first pos bytes of pending output, and resets the buffer when all of it
			// has been consumed.
			lock (_output)
			{
				if (pos == _output.GetLength())
				{
					_output.Reset();
				}
				else
				{
					_output.RemoveRange(0, pos);
				}
			}
		}

		public string GetChannelType()
		{
			return _channelType;
		}

		public string GetRequestArgs()
		{
			return _requestArgs;
		}

		public int GetLocalId()
		{
			return _localId;
		}

		public int GetWindowSize()
		{
			return _windowSize;
		}

		public int GetMaxPacketSize()
		{
			return _maxPacketSize;
		}

		public int GetPendingWindow()
		{
			return _pendingWindow;
		}

		public int GetRemoteId()
		{
			return _remoteId;
		}

		public long GetRemoteWindow()
		{
			return _remoteWindow;
		}

		public int GetRemoteMaxPacket()
		{
			return _remoteMaxPacket;
		}

		public long GetSendableWindow()
		{
			// Bounds one send by both the peer's packet limit and its remaining window.
			return System.Math.Min(_remoteMaxPacket, _remoteWindow);
		}

		public void ReduceWindow(int len)
		{
			_windowSize -= len;
		}

		public void ReduceRemoteWindow(int len)
		{
			_remoteWindow -= len;
		}

		public void GrowWindow(int len)
		{
			_windowSize += len;
		}

		public void GrowRemoteWindow(int size)
		{
			_remoteWindow += size;
		}

		public void Unregister()
		{
			_session.UnregisterChannel(this);
		}

		public void SetReceiveEnabled(bool value)
		{
			if (_receiveEnabled == value)
			{
				return;
			}
			if (_session == null)
			{
				return;
			}
			// The state changes only when the session allows receive control. Re-enabling while
			// the local window is at or below zero also unregisters the channel.
			if (_session.CanControlReceive())
			{
				_receiveEnabled = value;
				if (_receiveEnabled && GetWindowSize() <= 0)
				{
					Unregister();
				}
			}
		}

		public bool IsReceiveEnabled()
		{
			return _receiveEnabled;
		}

		public void SendBytes(byte[] buf)
		{
			SendBytesRange(buf, 0, buf.Length);
		}

		public void SendBytesRange(byte[] buf, int off, int len)
		{
			if (_session != null)
			{
				// A positive output mode sends standard channel data, and any other mode sends
				// extended data.
				if (_session.GetOutputMode() > 0)
				{
					_session.SendChannelData(this, buf, off, len);
				}
				else
				{
					_session.SendExtendedChannelData(this, buf, off, len);
				}
			}
		}

		public void SendStandardData(byte[] buf, int off, int len)
		{
			if (_session != null)
			{
				_session.SendChannelData(this, buf, off, len);
			}
		}

		public void SendExtendedData(byte[] buf, int off, int len)
		{
			if (_session != null)
			{
				_session.SendExtendedChannelData(this, buf, off, len);
			}
		}

		public bool IsPendingEmpty()
		{
			return _pendingCount == 0;
		}

		public void SetPendingWindow(int mcws)
		{
			_pendingWindow = mcws;
		}

		public int GetPendingCount()
		{
			return _pendingCount;
		}

		public void SetPendingCount(int magic)
		{
			_pendingCount = magic;
		}

		public string GetSessionName()
		{
			if (_session != null)
			{
				return _session.GetName();
			}
			return "";
		}

		public bool IsCloseSent()
		{
			return _closeSent;
		}

		public void SetCloseSent(bool value)
		{
			_closeSent = value;
		}

		public void SendCloseOnce()
		{
			if (!_closeSent && _session != null)
			{
				// The session is detached before sending, so this runs once and later null-checked
				// calls do nothing. _closeSent is set even when the session is disconnected and
				// nothing is sent.
				var session = _session;
				_session = null;
				_closeSent = true;
				var packet = SshRequestCodec.CreateBuffer(97);
				packet.WriteUInt32(_remoteId);
				if (session.IsConnected())
				{
					session.SendPacket(packet);
				}
			}
		}

		public void SetEofSent(bool value)
		{
			_eofSent = value;
		}

		public bool IsEofSent()
		{
			return _eofSent;
		}

		public void SendEofOnce()
		{
			if (!_eofSent && _session != null)
			{
				var packet = SshRequestCodec.CreateBuffer(96);
				packet.WriteUInt32(_remoteId);
				if (_session.IsConnected())
				{
					_session.SendPacket(packet);
				}
			}
			// Set even when there is no session or it is disconnected, so a later call sends
			// nothing.
			_eofSent = true;
		}

		public void SendPacket(ByteBuffer3 buf)
		{
			_session.SendPacket(buf);
		}

		public void SendPacketWithFlags(ByteBuffer3 buf, bool start, bool stop)
		{
			_session.SendPacketWithFlags(buf, start, stop);
		}

		public override object Clone()
		{
			// Cloning always fails with code 702.
			throw new CngException(702, "Clone is not supported by SSHChannel.");
		}

		public string GetChannelName()
		{
			return _channelType;
		}

		private SessionContext _session;

		private string _channelType;

		private bool _eofSent;

		private bool _closeSent;

		public bool RemoteClosed;

		private int _chunkSize;

		private bool _delivering;

		private int _localId;

		private int _windowSize;

		private int _maxPacketSize;

		private int _remoteId;

		private long _remoteWindow;

		private int _remoteMaxPacket;

		private int _flags;

		private long _timeoutTicks;

		private int _pendingCount;

		private int _pendingWindow;

		private bool _delimiterFound;

		private int _minimumReadLength;

		public int ComputeSendableLength(int length, int defaultPacketSize)
		{
			long result = 0L;
			// Caps the length at the peer's max packet less 48 and then at the remote window. For
			// example, a max of 32768 with length 100000 and window 10000 gives 10000. A max below
			// 48 falls back to defaultPacketSize less 48.
			var limit = GetRemoteMaxPacket() - 48;
			if (limit < 0)
			{
				limit = defaultPacketSize - 48;
			}
			result = length < limit ? length : limit;
			result = result < GetRemoteWindow() ? result : GetRemoteWindow();
			return (int)result;
		}

		public void SetSession(SessionContext channelsupport)
		{
			_session = channelsupport;
		}

		public SessionContext GetSession()
		{
			return _session;
		}

		protected internal virtual void OnMessageReceived(ByteBuffer3 data)
		{
		}
	}
}
