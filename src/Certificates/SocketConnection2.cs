/*
 * Splits the bytes received on a socket into messages and hands each one to the owning
 * ClientConnection. Incoming bytes land in a ring buffer through OnDataReceived, WriteBuffered or
 * SendBuffered, which advance WriteEnd and then run ProcessMessages. ProcessMessages scans from
 * ReadStart by line end, by delimiter pattern or by size limit, then commits ReadStart =
 * ReadPosition before raising NotifyData. Outgoing data passes through SendInternal to an attached
 * StreamFilter or to the subclass's SendCore. Subclasses supply BeginConnect, StartReceive,
 * SendCore and ResetState. Setting changes and state checks take SyncRoot, and blocking waits pump
 * Owner.DoEvents.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace Certificates
{
	internal abstract class SocketConnection2 : ConfigurableProvider, HandshakeBase
	{
		public const int ErrorInvalidState                 = 100;
		public const int ErrorInvalidArgument2                 = 101;
		public const int ErrorNotSupported2           = 102;
		public const int ErrorAlreadyConnected        = 104;
		public const int ErrorTimeout2        = 106;

		public const int ErrorWouldBlock    = 135; // would block

		public const int ErrorBufferOverflow              = 5001;
		public const int ErrorReadFailed             = 5002;

		private  const int ErrorSocketFailed           = 1000;

		public const int ErrorAlreadyConnecting = 1105;
		public const int ErrorNotConnected  = 1117;
		public const int ErrorConnectionReset              = 1119;
		public const int ErrorRemoteClosed         = 1120;

		public const int MaxRetryCount                 = 15;

		/// <summary>
		/// GetCurrentRate starts a new measuring window once more than this many milliseconds
		/// (60,000) have passed since RateSampleStart.
		/// </summary>
		public const long RateWindowMs = 60 * 1000;

		protected ClientConnection Owner;
		protected Socket ActiveSocket;
		protected Socket PendingSocket;
		protected bool OperationAllowed;

		protected int ResponseTag = 0;

		/// <summary>
		/// Ring buffer rules: ReadStart is the first unconsumed byte, ReadPosition is the scan
		/// cursor between ReadStart and WriteEnd, and WriteEnd is where the next received byte
		/// goes. When ReadStart equals WriteEnd the ring is empty, so one slot is always left free
		/// to keep a full ring distinguishable from an empty one.
		/// </summary>
		protected byte[] ReceiveBuffer;
		protected byte[] DirectBuffer;
		protected int ReadStart;
		protected int ReadPosition;
		protected int WriteEnd;
		/// <summary>
		/// Compared against StateClosed (0), StateOpen (1) and StateFaulted (2).
		/// </summary>
		protected int ConnectionState;

		protected bool BlockingMode = true;
		protected bool IsAutoDispatch = true;
		protected bool HasReceivedData;
		protected bool CanReadAhead = true;
		protected bool IsInitialized2;

		protected Thread WorkerThread = null;

		protected CngException LastError2 = null;

		protected bool CloseAfterDrain = false;
		protected bool PendingClose = false;

		protected bool IsSuspended = false;

		protected const int ModeBinary = 0;
		protected const int ModeLine = 1;
		protected const int StateClosed = 0;
		protected const int StateOpen  = 1;
		protected const int StateFaulted = 2;

		/// <summary>
		/// Reuses the state constants as a flag: StateClosed means ConnectOrClose waits until the
		/// connection opens, and StateOpen means it returns at once.
		/// </summary>
		private int ConnectBehavior;

		private byte[] Delimiter = EmptyBytes;
		private int ReceiveLimit = 2048;
		private int MaxReadSize = 0;

		private bool ReadPaused = false;
		private bool WritePaused = false;

		private bool LineMode = false;

		private bool IsCompleted = false;

		protected long RateBytes = 0;
		protected long TotalBytesReceived = 0;
		private long RateLimit = 0;
		private long RateWindowStart = 0;
		protected long RateSampleStart;

		private bool IsDispatching = false;

		private bool RetryEnabled = false;

		private bool CloseOnEnd = false;

		/// <summary>
		/// Holds the CR or LF that ended the last line, or -1 for none. ProcessMessages uses it to
		/// drop an LF that follows a CR, even when the LF arrives in a later receive.
		/// </summary>
		private int PendingTerminator = -1;

		protected bool UseFilterBuffer;
		protected bool IsFilterDetached;
		protected StreamFilter Filter = null;
		protected byte[] FilterBuffer = null;

		private Hashtable SavedProperties = null;

		public SocketConnection2(ClientConnection owner, Socket pendingSocket, object settings) : base(settings)
		{
			Owner = owner;
			PendingSocket = pendingSocket;
			// 65537 slots hold at most 65536 bytes, because one slot always stays empty.
			ReceiveBuffer = new byte[65537];
		}

		public override void DisposeManaged(bool disposing)
		{
			Owner = null;
			PendingSocket = null;

			base.DisposeManaged(disposing);
		}

		/// <summary>
		/// Closes the current connection first, so close notifications fire before the new socket
		/// is taken as pending.
		/// </summary>
		public void ReplaceSocket(object socket)
		{
			ConnectOrClose(false, false);
			ActiveSocket = null;
			PendingSocket = (Socket)socket;
		}
		public void AssignSocket(object socket)
		{
			ActiveSocket = (Socket)socket;
		}

		public object GetSocket()
		{
			return ActiveSocket;
		}

		public bool HasNoSocket()
		{
			return ActiveSocket == null;
		}

		#region HandshakeBase Members

		public bool GetAutoDispatch()
		{
			lock (SyncRoot)
				return IsAutoDispatch;
		}

		/// <summary>
		/// Turning auto dispatch on immediately delivers any bytes already buffered.
		/// </summary>
		public void SetAutoDispatch(bool value)
		{
			lock (SyncRoot)
			{
				IsAutoDispatch = value;
				if (IsAutoDispatch)
				{
					Dispatch();
				}
			}
		}

		public bool GetReadPaused()
		{
			return ReadPaused;
		}

		public void SetReadPaused(bool value)
		{
			ReadPaused = value;
		}

		public bool GetWritePaused()
		{
			return WritePaused;
		}

		public void SetWritePaused(bool value)
		{
			WritePaused = value;
		}

		public bool GetLineMode()
		{
			return LineMode;
		}

		public void SetLineMode(bool value)
		{
			lock (SyncRoot)
			{
				LineMode = value;
				if (IsAutoDispatch)
				{
					Dispatch();
				}
			}
		}

		public byte[] GetDelimiter()
		{
			lock (SyncRoot)
				return Delimiter;
		}

		public void SetDelimiter(byte[] value)
		{
			lock (SyncRoot)
			{
				Delimiter = value;
				if (IsAutoDispatch)
				{
					Dispatch();
				}
			}
		}

		public int GetReceiveLimit()
		{
			lock (SyncRoot)
				return ReceiveLimit;
		}

		public void SetReceiveLimit(int value)
		{
			lock (SyncRoot)
			{
				// A limit equal to or above the ring length could never be reached because one
				// slot stays empty. The ring is regrown to value + 1, and any bytes it held are
				// copied to the start of the new ring.
				if (value >= ReceiveBuffer.Length)
				{
					byte[] grown = new byte[value + 1];
					// count is the number of buffered bytes and scanned is the scan offset, both
					// measured from ReadStart. For example, with a ring of 10, ReadStart 8 and
					// WriteEnd 3, count = 3 - 8 + 10 = 5, and slots 8, 9, 0, 1, 2 are copied.
					int count = WrapIndex(WriteEnd, -ReadStart);
					int scanned = WrapIndex(ReadPosition, -ReadStart);
					CopyFromReceive(grown, count);
					ReceiveBuffer = grown;
					ReadStart = 0;
					ReadPosition = scanned;
					WriteEnd = count;
				}
				ReceiveLimit = value;
				if (IsAutoDispatch)
				{
					Dispatch();
				}
			}
		}

		public int GetMaxReadSize()
		{
			lock (SyncRoot)
				return MaxReadSize;
		}

		public void SetMaxReadSize(int value)
		{
			lock (SyncRoot)
			{
				MaxReadSize = value;
				if (IsAutoDispatch)
				{
					Dispatch();
				}
			}
		}

		public bool GetCloseAfterDrain()
		{
			return CloseAfterDrain;
		}

		/// <summary>
		/// Any close already requested is discarded whenever the flag changes.
		/// </summary>
		public void SetCloseAfterDrain(bool value)
		{
			PendingClose = false;
			CloseAfterDrain = value;
		}

		public bool GetIsSuspended()
		{
			return IsSuspended;
		}

		public void SetIsSuspended(bool value)
		{
			IsSuspended = value;
		}

		public int GetResponseTag()
		{
			return ResponseTag;
		}

		public bool GetIsCompleted()
		{
			return IsCompleted;
		}

		public void SetIsCompleted(bool value)
		{
			IsCompleted = value;
		}

		public long GetRateLimit()
		{
			return RateLimit;
		}

		public void SetRateLimit(long value)
		{
			RateLimit = value;
		}

		public bool GetCanReadAhead()
		{
			return CanReadAhead;
		}

		public void SetCanReadAhead(bool value)
		{
			CanReadAhead = value;
		}

		/// <summary>
		/// With a filter attached, the snapshot is refreshed from it. Otherwise the snapshot taken
		/// when the last filter was dropped is returned, which may be null.
		/// </summary>
		public Hashtable GetSavedProperties()
		{
			if (Filter != null)
			{
				SavedProperties = Filter.GetProperties();
			}
			return SavedProperties;
		}

		#endregion

		/// <summary>
		/// Unlike the individual setters, these values are set without SyncRoot and without
		/// triggering a dispatch.
		/// </summary>
		public void ConfigureReceive(byte[] delimiter, int receiveLimit, bool autoDispatch)
		{
			Delimiter = delimiter;
			ReceiveLimit = receiveLimit;
			IsAutoDispatch = autoDispatch;
		}

		/// <summary>
		/// Copies only as many bytes as GetFreeSpace reports, which is contiguous space, so the
		/// Array.Copy never wraps. The caller must resend the rest using the returned count. This
		/// calls ProcessPending, so it never closes on a fault or restarts receiving.
		/// </summary>
		public int WriteBuffered(byte[] buffer, int offset, int length)
		{
			int count = Math.Min(length, GetFreeSpace());

			Array.Copy(buffer, offset, ReceiveBuffer, WriteEnd, count);
			Owner.TraceData(1, buffer, offset, count);
			WriteEnd = WrapIndex(WriteEnd, count);
			ProcessPending();
			return count;
		}

		public void ProcessPending()
		{
			ProcessMessages(false);
		}

		public void Dispatch()
		{
			ProcessMessages(true);
		}

		/// <summary>
		/// Rejects a second connect while any socket is set. The connect waits for completion when
		/// Owner.ConnectMode is not ModeBinary.
		/// </summary>
		public void Connect(bool connect)
		{
			lock (SyncRoot)
			{
				if (connect && ActiveSocket != null)
				{
					if (ActiveSocket.Connected)
						throw new CngException(ErrorAlreadyConnected, "Already connected. If you want to reconnect, close the current connection first.");
					else
						throw new CngException(ErrorAlreadyConnecting, "Already connecting. If you want to reconnect, close the current connection first.");
				}

				ConnectOrClose(connect, Owner.ConnectMode != ModeBinary);
			}
		}

		public void ConnectOrClose(bool connect, bool synchronous)
		{
			if (connect)
			{
				ConnectBehavior = synchronous ? StateClosed : StateOpen;
				OperationAllowed = false;
				try
				{
					BeginConnect();

					// In the waiting mode, this pumps events until ConnectionState becomes open.
					// It throws if the socket is cleared meanwhile, for example by a close during
					// the pump.
					if (ConnectBehavior == StateClosed)
					{
						// Wait for it to complete...
						while (!IsConnectedState())
						{
							if (ActiveSocket == null)
							{
								throw new CngException(ErrorRemoteClosed, "Connection dropped by remote host.");
							}

							Owner.DoEvents();
						}
					}
				}
				catch (CngException ex)
				{
					// Evaluated before ResetFilter, which calls the subclass's ResetState. Closed
					// is reported only when the connection faulted with bytes still buffered.
					bool report = ConnectionState == StateFaulted && HasPendingData();
					ResetFilter();
					if (report)
						NotifyClosed(LastError2);
					throw ex;
				}
			}
			else
			{
				// Closing without a socket does nothing and raises no event.
				if (ActiveSocket == null)
				{
					return;
				}
				ResetFilter();
				NotifyClosed(LastError2);
			}
		}

		public void Send(byte[] buffer)
		{
			SendRange(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Requires a socket, and passes BlockingMode as force, so a blocking connection sends even
		/// when OperationAllowed is false.
		/// </summary>
		public void SendRange(byte[] buffer, int offset, int length)
		{
			lock (SyncRoot)
			{
				if (ActiveSocket == null)
				{
					throw new CngException(ErrorNotConnected, "Action impossible while not connected.");
				}
			}
			SendInternal(buffer, offset, length, ModeLine, BlockingMode);
		}

		public void SendWithMode(byte[] buffer, int offset, int length, int mode)
		{
			SendInternal(buffer, offset, length, mode, true);
		}

		/// <summary>
		/// Unless force is set, a send needs OperationAllowed. Each send then clears the flag, so
		/// one permission covers one send.
		/// </summary>
		public void SendInternal(byte[] buffer, int offset, int length, int mode, bool force)
		{
			lock (SyncRoot)
			{
				if (!OperationAllowed && !force)
				{
					NotifyWouldBlock();
					throw new CngException(ErrorWouldBlock, "Operation would block.");
				}

				OperationAllowed = false;
			}

			Owner.TraceData(0, buffer, offset, length);

			if (Filter != null)
			{
				Filter.Write(buffer, offset, length, mode);
			}
			else
			{
				SendCore(buffer, offset, length, mode, force);
			}
		}

		/// <summary>
		/// Copies length bytes starting at ReadStart into target, split in two when the data wraps.
		/// For example, with a ring of 10, ReadStart 8 and length 5, slots 8 and 9 are copied
		/// first, then rest = 5 - 2 = 3 bytes from slot 0.
		/// </summary>
		protected void CopyFromReceive(byte[] target, int length)
		{
			if (WriteEnd > ReadStart)
			{
				Array.Copy(ReceiveBuffer, ReadStart, target, 0, length);
			}
			else if (ReadStart + length <= ReceiveBuffer.Length)
			{
				Array.Copy(ReceiveBuffer, ReadStart, target, 0, length);
			}
			else
			{
				Array.Copy(ReceiveBuffer, ReadStart, target, 0, ReceiveBuffer.Length - ReadStart);
				int rest = length - (ReceiveBuffer.Length - ReadStart);
				Array.Copy(ReceiveBuffer, 0, target, ReceiveBuffer.Length - ReadStart, rest);
			}
		}

		/// <summary>
		/// Scans forward from ReadPosition, checking the current position first (step 0) and then
		/// moving one byte at a time. A position is tested only when patternLength bytes are
		/// available there. When it returns null, ReadPosition stays where scanning stopped, so the
		/// next call resumes there.
		/// </summary>
		protected byte[] ReadUntilPattern(byte[] pattern, ref bool found)
		{
			int position = ReadPosition;

			int step = StateClosed;
			int patternLength = pattern.Length;
			byte[] result = null;
			int limit = GetReceiveLimit();

			if (GetMaxReadSize() > 0)
				limit = Math.Min(GetMaxReadSize(), limit);

			while (true)
			{
				position = AdvanceIfAvailable(ReadPosition, step, patternLength);
				if (position != -1)
				{
					ReadPosition = position;

					// The size limit is checked before the pattern at each position. When
					// ReadPosition lies limit bytes past ReadStart, exactly limit bytes are
					// returned and found stays false.
					if (limit > 0 && WrapIndex(ReadPosition, -ReadStart) == limit)
					{
						if (DirectBuffer != null)
						{
							result = DirectBuffer;
							Owner.DirectBufferLength = limit;
						}
						else
						{
							result = new byte[limit];
						}
						CopyFromReceive(result, limit);
						break;
					}

					int candidate = ReadPosition;
					int matched = 0;

					while (matched < patternLength && ReceiveBuffer[candidate] == pattern[matched])
					{
						candidate = WrapIndex(candidate, 1);
						matched++;
					}
					if (matched == patternLength)
					{
						// The pattern itself is excluded from the data. For example, with
						// ReadStart 0, buffered "ab\r\n" and pattern "\r\n", a match at 2 leaves
						// candidate 4, so dataLength = 4 - 0 - 2 = 2, giving "ab".
						int dataLength = WrapIndex(candidate, -ReadStart) - patternLength;
						if (DirectBuffer != null)
						{
							result = DirectBuffer;
							Owner.DirectBufferLength = dataLength;
						}
						else
						{
							result = new byte[dataLength];
						}
						CopyFromReceive(result, dataLength);
						ReadPosition = candidate;
						found = true;
						break;
					}

					step = StateOpen;
				}
				else
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the wrapped index only when at least required bytes lie between it and WriteEnd,
		/// and -1 otherwise. With required 0 it always succeeds.
		/// </summary>
		protected int AdvanceIfAvailable(int index, int offset, int required)
		{
			int next = WrapIndex(index, offset);
			if (WrapIndex(WriteEnd, -next) < required)
				return -1;
			else
				return next;
		}

		/// <summary>
		/// Applies a single correction, so the offset must lie within one ring length. StateClosed
		/// serves as zero here.
		/// </summary>
		protected int WrapIndex(int index, int offset)
		{
			int result = index + offset;
			if (result < StateClosed)
				result += ReceiveBuffer.Length;
			else if (result >= ReceiveBuffer.Length)
				result -= ReceiveBuffer.Length;
			return result;
		}

		// Performs a "ReadLine" operation...
		protected byte[] ReadLine()
		{
			int position = ReadPosition;
			int step = StateClosed;
			byte[] result = null;

			while ((position = AdvanceIfAvailable(ReadPosition, step, 1)) != -1)
			{
				ReadPosition = position;
				int current = ReceiveBuffer[ReadPosition];
				if (current == '\n' || current == '\r')
				{
					ReadPosition = WrapIndex(ReadPosition, 1);
					int length = WrapIndex(ReadPosition, -ReadStart) - 1;
					if (DirectBuffer != null)
					{
						result = DirectBuffer;
						Owner.DirectBufferLength = length;
					}
					else
					{
						result = new byte[length];
					}
					CopyFromReceive(result, length);
					PendingTerminator = current;
					break;
				}
				step = StateOpen;
			}

			return result;
		}

		// Performs a "ReadPacket" operation...
		protected byte[] ReadAvailable()
		{
			int limit = GetReceiveLimit();
			if (GetMaxReadSize() > 0)
				limit = Math.Min(GetMaxReadSize(), limit);

			if (WrapIndex(WriteEnd, -ReadStart) >= limit)
			{
				byte[] result;
				if (DirectBuffer != null)
				{
					result = DirectBuffer;
					Owner.DirectBufferLength = limit;
				}
				else
				{
					result = new byte[limit];
				}
				CopyFromReceive(result, limit);
				ReadPosition = WrapIndex(ReadStart, limit);
				return result;
			}

			if (Delimiter.Length == 0)
			{
				int length = WrapIndex(WriteEnd, -ReadStart);
				byte[] result;
				if (DirectBuffer != null)
				{
					result = DirectBuffer;
					Owner.DirectBufferLength = length;
				}
				else
				{
					result = new byte[length];
				}
				CopyFromReceive(result, length);
				ReadPosition = WriteEnd;
				return result;
			}

			return null;
		}

		/// <summary>
		/// Counts only space reachable without wrapping. For example, with a ring of 10, ReadStart
		/// 0 and WriteEnd 7, free = 10 - 7 - 1 = 2. When WriteEnd is behind ReadStart, free is
		/// ReadStart - WriteEnd - 1.
		/// </summary>
		protected int GetFreeSpace()
		{
			int free;
			if (WriteEnd >= ReadStart)
			{
				free = ReceiveBuffer.Length - WriteEnd;
				if (ReadStart == 0)
				{
					free--;
				}
			}
			else
			{
				free = ReadStart - WriteEnd - 1;
			}
			return free;
		}

		/// <summary>
		/// Compares against ReadStart, not ReadPosition, so bytes that were scanned but not yet
		/// consumed still count as pending.
		/// </summary>
		protected bool HasPendingData()
		{
			return ReadStart != WriteEnd;
		}

		protected bool IsConnectedState()
		{
			lock (SyncRoot)
				return ConnectionState == 1;
		}

		/// <summary>
		/// The filter is closed only while the state is open, not closed or faulted. Its properties
		/// are kept in SavedProperties, and ResetState runs whether or not a filter was attached.
		/// </summary>
		protected void ResetFilter()
		{
			lock (SyncRoot)
			{
				if (Filter != null)
				{
					if (ConnectionState != 0 && ConnectionState != 2)
					{
						Filter.Close();
					}
					SavedProperties = Filter.GetProperties();

					Filter = null;
					FilterBuffer = null;

					IsFilterDetached = UseFilterBuffer = false;
				}
				ResetState();
			}
		}

		/// <summary>
		/// Wakes any thread waiting on a synchronous connect. It then raises the connected event
		/// with no error and, if the socket is still set, ready-to-send.
		/// </summary>
		protected void OnConnected()
		{
			if (ConnectBehavior == StateClosed)
				PlatformUtil.PulseAll(SyncRoot);

			Owner.ReportBytes(0);

			NotifyError2(null);

			if (ActiveSocket != null)
			{
				NotifyConnected();
			}
		}

		/// <summary>
		/// The error is stored on the owner only for waiting connects, and only if no earlier error
		/// is stored there.
		/// </summary>
		protected void OnConnectFailed(CngException error)
		{
			if (ConnectBehavior == StateClosed && Owner.LastError == null)
				Owner.LastError = error;

			NotifyError2(error);

			PlatformUtil.PulseAll(SyncRoot);
		}

		/// <summary>
		/// Returns at once when no rate limit is set (rate -1). Otherwise it pumps events until the
		/// measured rate drops to RateLimit or below.
		/// </summary>
		protected void WaitForRate()
		{
			long rate = GetCurrentRate();
			if (rate < 0)
			{
				return;
			}
			while (rate > RateLimit)
			{
				Owner.DoEvents();
				rate = GetCurrentRate();
			}
		}

		protected void OnDataReceived(int count)
		{
			try
			{
				if (count > 0)
				{
					TotalBytesReceived += count;

					// With a filter attached, the raw bytes go to the filter and count becomes 0,
					// so the ring does not advance here. The first receive after attaching was
					// read straight into the ring at ReadStart.
					if (Filter != null)
					{
						if (UseFilterBuffer)
						{
							Filter.Receive(ReceiveBuffer, ReadStart, count);
							UseFilterBuffer = false;
						}
						else
							Filter.Receive(FilterBuffer, StateClosed, count);

						count = StateClosed;
					}

					// After a detach, bytes read into FilterBuffer are copied into the ring at
					// WriteEnd, and then all filter state is dropped.
					if (IsFilterDetached)
					{
						if (FilterBuffer != null)
							Array.Copy(FilterBuffer, 0, ReceiveBuffer, WriteEnd, count);
						else
							count = StateClosed;

						IsFilterDetached = false;

						SavedProperties = null;
						Filter = null;
						FilterBuffer = null;
					}

					if (Filter == null)
						Owner.TraceData(1, ReceiveBuffer, WriteEnd, count);
					WriteEnd = WrapIndex(WriteEnd, count);

					HasReceivedData = true;
				}
				else if (ConnectionState != 0)
				{
					ConnectionState = StateFaulted;
				}

				Dispatch();
			}
			catch
			{
			}
		}

		private void ProcessMessages(bool dispatch)
		{
			if (dispatch && ConnectionState == 0)
			{
				return;
			}
			// Prevents reentrancy and runs only on the owner's DispatchThread when one is set.
			// Other callers just wake waiters.
			if (IsDispatching || Owner.DispatchThread != null && Thread.CurrentThread != Owner.DispatchThread)
			{
				PlatformUtil.PulseAll(SyncRoot);
				return;
			}

			IsDispatching = true;
			try
			{
				Socket socket = ActiveSocket;
				// The loop ends if a handler replaces or clears the socket.
				while (socket == ActiveSocket)
				{
					if (PendingTerminator != -1)
					{
						if (!HasPendingData())
						{
							break;
						}

						// A CR line end followed by LF is treated as one terminator, so the LF is
						// skipped and consumed.
						if (PendingTerminator == '\r' && ReceiveBuffer[ReadPosition] == '\n')
							ReadStart = ReadPosition = AdvanceIfAvailable(ReadPosition, StateOpen, StateClosed);

						PendingTerminator = -1;
					}

					if (!IsAutoDispatch)
					{
						break;
					}

					if (HasPendingData())
					{
						byte[] data;

						// Line mode is tried first, then the delimiter, then the size and
						// no-delimiter rules of ReadAvailable. Each message is committed to
						// ReadStart before NotifyData so a handler sees it as consumed.
						if (GetLineMode())
						{
							data = ReadLine();
							if (data != null)
							{
								ReadStart = ReadPosition;
 
								// When the shared DirectBuffer is reused, its valid length is in
								// Owner.DirectBufferLength, not in the array length.
								Owner.ReportBytes(data == DirectBuffer ? Owner.DirectBufferLength : data.Length);
 
								NotifyData(data, true);
 
								continue;
							}
						}

						if (Delimiter.Length != 0)
						{
							bool found = false;
							data = ReadUntilPattern(Delimiter, ref found);
							if (data != null)
							{
								ReadStart = ReadPosition;
 
								Owner.ReportBytes(data == DirectBuffer ? Owner.DirectBufferLength : data.Length);
 
								NotifyData(data, found);
 
								continue;
							}
						}

						data = ReadAvailable();
						if (data != null)
						{
							ReadStart = ReadPosition;
 
							Owner.ReportBytes(data == DirectBuffer ? Owner.DirectBufferLength : data.Length);
 
							NotifyData(data, false);
 
							continue;
						}
					}

					if (!dispatch)
					{
						break;
					}
 
					if (ConnectionState != StateFaulted)
					{
						break;
					}

					// On a faulted connection the remaining partial data is discarded, so the
					// close notification below can run.
					ReadStart = ReadPosition = WriteEnd;

					break;
				}
			}
			finally
			{
				IsDispatching = false;

				// A requested close happens only after the buffer has drained.
				if (CloseAfterDrain && PendingClose)
					if (!HasPendingData())
					{
						PendingClose = false;
						ConnectOrClose(false, false);
					}
			}

			// The close is reported once, after all data has been delivered, and then the stored
			// error is cleared.
			if (dispatch && ConnectionState == StateFaulted && !HasPendingData())
			{
				ResetFilter();

				NotifyClosed(LastError2);
				LastError2 = null;
			}

			// An open connection re-arms the next receive after each dispatch pass.
			if (dispatch && ConnectionState == StateOpen)
				StartReceive();
		}

		/// <summary>
		/// Returns bytes per second since RateWindowStart, or -1 when no limit is set. For example,
		/// 5000 RateBytes over 2500 ms gives 5000 / 2.5 = 2000.
		/// </summary>
		private long GetCurrentRate()
		{
			long now;
			long rate;

			lock (SyncRoot)
			{
				now = FileSystem.StreamUtil.CurrentMillis();

				if (now - RateSampleStart > RateWindowMs)
				{
					RateWindowStart = rate = now;
					RateSampleStart = rate;

					RateBytes = 0;
				}

				if (RateLimit <= 0)
				{
					rate = -1;
				}
				else if (now - RateWindowStart <= 0)
				{
					rate = 0;
				}
				else
				{
					if (RateBytes < 0)
					{
						RateBytes = 0;
					}

					rate = (long)(RateBytes / ((now - RateWindowStart) / 1000.0));
				}
			}

			return rate;
		}

		/// <summary>
		/// These hooks throw NotSupportedException, so a subclass must override each one it
		/// reaches.
		/// </summary>
		protected virtual bool CanReadNow()
		{
			throw new NotSupportedException();
		}

		protected virtual void BeginConnect()
		{
			throw new NotSupportedException();
		}

		protected virtual void ResetState()
		{
			throw new NotSupportedException();
		}

		public virtual void StartReceive()
		{
			throw new NotSupportedException();
		}

		public virtual void SendCore(byte[] buffer, int offset, int length, int mode, bool force)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Raises the owner's connected event, with a null error on success.
		/// </summary>
		public virtual void NotifyError2(CngException error)
		{
			Owner.FireConnected(error);
		}

		public virtual void NotifyClosed(CngException error)
		{
			// Owner is cleared by DisposeManaged, so a late close after dispose raises nothing.
			if (Owner != null)
				Owner.FireDisconnected(error);
		}

		public virtual void NotifyData(byte[] data, bool complete)
		{
			Owner.FireDataIn(data, complete);
		}

		public virtual void NotifyFault(CngException error)
		{
			Owner.FireError(error);
		}

		public virtual void NotifyConnected()
		{
			Owner.FireReadyToSend();
		}

		public virtual void NotifyWouldBlock()
		{
			Owner.FireWouldBlock();
		}

		public virtual void NotifySend(int tag, byte[] data)
		{
			Owner.FireTaggedResponse(tag, data);
		}

		/// <summary>
		/// Same as WriteBuffered, but it runs a full Dispatch. That pass may close a faulted
		/// connection and restarts receiving on an open one.
		/// </summary>
		public int SendBuffered(byte[] buffer, int offset, int length)
		{
			int count = Math.Min(length, GetFreeSpace());

			Array.Copy(buffer, offset, ReceiveBuffer, WriteEnd, count);

			Owner.TraceData(1, buffer, offset, count);
			WriteEnd = WrapIndex(WriteEnd, count);
			Dispatch();
			return count;
		}

		public void SendWithTag(byte[] buffer, int offset, int length, int mode, int tag)
		{
			SendCore(buffer, offset, length, mode, true);
			// The tag is stored only after SendCore returns, and SendTagged uses it.
			ResponseTag = tag;
		}

		public void SendTagged(byte[] data)
		{
			NotifySend(ResponseTag, data);
		}

		public void OnError(CngException error)
		{
		}

		public void OnClosed()
		{
		}

		/// <summary>
		/// Marks the filter as detached, so the next OnDataReceived copies FilterBuffer into the
		/// ring. It wakes waiters, and marks the connection faulted outside the lock when retry is
		/// enabled.
		/// </summary>
		public void DetachFilter(bool markFaulted)
		{
			lock (SyncRoot)
			{
				IsFilterDetached = true;
				UseFilterBuffer = false;
				if (Filter != null)
				{
					SavedProperties = Filter.GetProperties();
					Filter = null;
				}
				PlatformUtil.PulseAll(SyncRoot);
			}
			if (markFaulted && RetryEnabled)
				ConnectionState = StateFaulted;
		}

		public void PollIdle()
		{
			Owner.DoEvents();
		}

		public StreamFilter GetFilter()
		{
			return Filter;
		}

		public void SetRetryEnabled(bool value)
		{
			RetryEnabled = value;
		}

		public bool GetRetryEnabled()
		{
			return RetryEnabled;
		}

		public void SetCloseOnEnd(bool value)
		{
			CloseOnEnd = value;
		}

		public bool GetCloseOnEnd()
		{
			return CloseOnEnd;
		}

		/// <summary>
		/// Switches the socket to blocking and allocates a 20480-byte FilterBuffer. If data has
		/// already been received, it clears the dispatch guard and restarts receiving so the filter
		/// sees new bytes.
		/// </summary>
		public void AttachFilter(StreamFilter filter)
		{
			ActiveSocket.Blocking = true;
			FilterBuffer = new byte[20480];
			UseFilterBuffer = !HasReceivedData;
			IsFilterDetached = false;
			Filter = filter;
			Filter.Attach(this);
			if (HasReceivedData)
			{
				IsDispatching = false;
				StartReceive();
			}
		}

		/// <summary>
		/// Without CloseOnEnd, the filter is detached at once and its properties kept. Afterwards
		/// the socket's Blocking setting is restored to BlockingMode.
		/// </summary>
		public void RemoveFilter()
		{
			lock (SyncRoot)
			{
				if (Filter != null)
				{
					if (CloseOnEnd)
					{
						Filter.Close();
					}
					else
					{
						SavedProperties = Filter.GetProperties();
						Filter = null;
						IsFilterDetached = true;
						UseFilterBuffer = false;
					}
				}
			}

			// With CloseOnEnd set, this waits for the filter's close to clear Filter, pumping
			// events meanwhile. This pump runs after SyncRoot is released.
			while (Filter != null)
			{
				Owner.DoEvents();
			}

			if (ActiveSocket != null) {
				ActiveSocket.Blocking = BlockingMode;
			}
		}

		public bool GetHasReceivedData()
		{
			return HasReceivedData;
		}

		public void SetHasReceivedData(bool value)
		{
			HasReceivedData = value;
		}
	}
}
