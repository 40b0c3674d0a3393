/*
 * Runs one SFTP channel in either the client role or the server role. OnDataReceived rebuilds
 * length-prefixed packets from channel data and queues them on _incomingPackets. In the server
 * role, DispatchServerPackets hands each packet to a Handle method, which asks the
 * FileEventHandler and writes a reply. In the client role, ProcessRequests first gives each reply
 * to the pending SftpRequest that accepts its id, then steps every request's state machine by
 * kind. The public Sync methods build a request through CreateRequest and ApplyOptions, then block
 * in WaitForRequest, which pumps ProcessRequests until the request reaches state 99. OnConnected
 * must run first: it sets _syncRoot, the lock shared by the queues, flags and wait/pulse calls,
 * and negotiates the version through InitializeSession.
 */
namespace Certificates
{

	using System;
	using System.Collections;
	using FileSystem;

	/// <summary>
	/// An SFTP session/channel implementation based on the SSH File Transfer Protocol. </summary>
	internal class SftpChannel : global::ChannelBase
	{
		/// <summary>
		/// Of these values, only StateFinished's 99 also appears as a literal below: it is the
		/// request state that ends the WaitForRequest, WriteFileSync and ReadFileSync loops.
		/// Several names here share one number, so a comparison against them cannot tell those
		/// names apart.
		/// </summary>
		public const int StateNew = 0x00000000;
		public const int StateFinished = 99;
		public const int StateQueued = 0x00000001;
		public const int StateSent = 0x00000002;
		public const int StateAwaitingStat = 0x00000003;
		public const int StateAwaitingReply = 0x00000003;
		public const int StateTransferring = 0x00000004;
		public const int StateReadingChunks = 0x00000004;
		public const int VersionOne = 0x00000001;
		public const int VersionTwo = 2;

		/// <summary>
		/// Open-mode and packet-type numbers. DispatchServerPackets and the packet builders use
		/// PacketInit, PacketVersion, PacketOpen, PacketClose, PacketRead, PacketWrite,
		/// PacketLstat, PacketFstat, PacketSetStat and PacketFsetStat; other entries in this block
		/// reuse some of the same values.
		/// </summary>
		public const int OpenRead = 0x00000001;
		public const int OpenWrite = 0x00000002;
		public const int OpenAppend = 0x00000003;
		public const int OpenCreate = 0x00000004;
		public const int PacketInit = 0x00000001;
		public const int PacketVersion = 0x00000002;
		public const int PacketOpen = 0x00000003;
		public const int PacketClose = 0x00000004;
		public const int StatusEof = 0x00000005;
		public const int PacketRead = 0x00000005;
		public const int KindDownload = 0x00000005;
		public const int PacketWrite = 0x00000006;
		public const int KindUpload = 0x00000006;
		public const int PacketStat = 0x00000006;
		public const int PacketLstat = 0x00000007;
		public const int PacketFstat = 0x00000008;
		public const int PacketSetStat = 0x00000009;
		public const int PacketFsetStat = 0x0000000A;
		public const int StateFailed = 0x0000000B;
		public const int PacketOpenDir = 0x00000005;
		/// <summary>
		/// When _handleCache holds this many entries (500), CollectExpiredHandles scans at once
		/// instead of waiting for _cacheExpiry, and it keeps scanning until the count is back at or
		/// below 500.
		/// </summary>
		public const int MaxCachedHandles = 0x000001F4;
		public const int MaxHandleAgeMs = 0x000007D0;

		// Largest incoming packet accepted from the peer, and largest single read served to a client.
		private const int MaxPacketLength = 0x00040000;
		private const int MaxReadLength = 0x00020000;

		/// <summary>
		/// Copied into each request as _NMB. Download setup checks it before overwriting a local
		/// file, and open packets receive it as the overwrite argument.
		/// </summary>
		private bool _overwriteExisting;
		private bool _windowsPathStyle;
		/// <summary>
		/// Set by InitializeSession to the lower of the requested and server versions. Client
		/// packet builders and reply parsers use it to decide which optional fields to write or
		/// read.
		/// </summary>
		private int _protocolVersion;
		private int _transferMode;
		private int _maxChunkSize;
		/// <summary>
		/// Re-entry guard for ProcessRequests. A second caller that finds it set waits up to 20 ms
		/// on _syncRoot and returns without doing any work.
		/// </summary>
		private bool _processing;
		/// <summary>
		/// Counter that SendPacket pre-increments for every client packet other than type 1, so the
		/// first numbered request gets id 1.
		/// </summary>
		private int _lastRequestId;
		/// <summary>
		/// The lock shared by the request list, the packet queue, the dispatch flag and the
		/// Wait/Pulse calls. The session-context constructor and OnConnected assign it; the
		/// name-only constructor leaves it unassigned.
		/// </summary>
		private object _syncRoot;
		/// <summary>
		/// Millisecond time before which CollectExpiredHandles returns null unless the cache is
		/// full. It starts at zero, so the first call always scans.
		/// </summary>
		private long _cacheExpiry;

		// incoming
		private int _receiveState;
		/// <summary>
		/// Holds the length prefix as it arrives; _lengthBytesRead counts how many of its 4 bytes
		/// are filled so far.
		/// </summary>
		private byte[] _lengthBuffer;
		private int _lengthBytesRead;
		/// <summary>
		/// Body length decoded from the prefix. OnDataReceived checks it against the range 1 to
		/// MaxPacketLength before using it.
		/// </summary>
		private int _packetLength;
		/// <summary>
		/// Receive buffer for packet bodies. SetMaxChunkSize allocates it, and OnDataReceived
		/// replaces it with a larger array when a packet does not fit.
		/// </summary>
		private byte[] _packetBuffer;
		private int _packetBytesRead;
		/// <summary>
		/// Set while DispatchServerPackets is draining the queue, so a nested or concurrent call
		/// returns at once and leaves its packet to the running loop.
		/// </summary>
		private bool _dispatching;
		/// <summary>
		/// Version agreed in HandleInit for the server role. The Handle methods use it to decide
		/// which optional fields incoming packets carry; the client role uses _protocolVersion
		/// instead.
		/// </summary>
		private int _serverSessionVersion;
		/// <summary>
		/// Set only when the session context implements FileEventHandler. Its presence also sets
		/// _isClient to false in the session-context constructor.
		/// </summary>
		private FileEventHandler _fileEventHandler;
		/// <summary>
		/// Receives job ids, progress, listing entries, errors and completion calls for client
		/// requests. OnConnected replaces it with the owning connection.
		/// </summary>
		private StatusEventHandler _statusHandler;
		private bool _resumeTransfers;
		private bool _preserveFileTimes;
		private bool _followSymlinks;
		/// <summary>
		/// Copied into each request as _FOA. ProcessDownload and ProcessUpload set it back to 0
		/// once used, so a later transfer starts at byte 0 unless it is set again.
		/// </summary>
		private long _startOffset;
		/// <summary>
		/// Copied into requests as _RzA. When positive, ProcessDownload cuts received data so the
		/// total never passes it, then ends the transfer.
		/// </summary>
		private long _maxTransferBytes;
		/// <summary>
		/// These two totals are written only by ProcessFileSystemStats, from either the statvfs
		/// reply or the space-available reply.
		/// </summary>
		private long _freeSpace;
		private long _totalSpace;
		/// <summary>
		/// When not null, GetFileAttributesSync returns it without sending a request.
		/// SetRemoteFilePath and ClearCachedListEntry set it back to null.
		/// </summary>
		private FileStat _cachedAttributes;
		private ByteStream _outputStream;
		private ByteStream _inputStream;
		/// <summary>
		/// Holds the attributes of the listing entry being reported, and only while that entry's
		/// callback runs in ProcessListDirectory.
		/// </summary>
		private FileStat _currentListEntry;
		/// <summary>
		/// Handle from the last OpenDirectory call. It stays open until CloseDirectoryHandleSync
		/// closes it and clears this field.
		/// </summary>
		private byte[] _directoryHandle;
		/// <summary>
		/// Non-zero only while ProcessWriteChunk's progress callback is running; the method resets
		/// it, with _currentTransferPath, in a finally block.
		/// </summary>
		private long _currentTransferTotal;

		/// <summary>
		/// Selects the role. When true, SendPacket numbers requests and the queue waits for
		/// ProcessRequests; when false, OnDataReceived dispatches each packet to the server
		/// handlers.
		/// </summary>
		private bool _isClient = true;
		/// <summary>
		/// Version offered in the init packet and the upper bound of both negotiated versions.
		/// </summary>
		private int _requestedVersion = 3;
		/// <summary>
		/// Marker and newline bytes for text-mode transfers. A version 4+ peer can replace _newline
		/// through the newline extension during init.
		/// </summary>
		private byte[] _textMarker = ConfigurableProvider.NewLineBytes;
		private byte[] _newline = ConfigurableProvider.CrLfBytes;
		// Client to server requests.
		private ObjectList _requests = new ObjectList();
		// Packets received and waiting to be processed.
		private ObjectList _incomingPackets = new ObjectList();
		/// <summary>
		/// Milliseconds a cached handle lives after its last use. Both CacheHandle and a hit in
		/// GetCachedHandle reset the expiry to now plus this value.
		/// </summary>
		private int _handleLifetime = 5000;
		// Open handles by path.
		private Hashtable _handleCache = new Hashtable();

		private string _languageTag = "";

		private bool _resolveRelativePaths = true;

		private bool _caseSensitiveFilter = true;

		/// <summary>
		/// Copied into requests as _Flb. ProcessResolvePath writes a control byte only for 2 or 3,
		/// so this default of OpenRead (1) adds none.
		/// </summary>
		private int _realPathControl = OpenRead;

		/// <summary>
		/// Copied into requests as _kbb, the timer length that resume-mode uploads re-arm in
		/// ProcessUpload.
		/// </summary>
		private int _keepAliveInterval = 1;

		/// <summary>
		/// Copied into requests as _3vb. ProcessDownload and ProcessUpload stop sending new chunk
		/// requests once _DE() reaches it.
		/// </summary>
		private int _maxOutstandingRequests = 8;

		private string _remoteWorkingDirectory = "";

		private string _remoteFilePath = "";

		private string _localFilePath = "";
		private string _patternSeparator = "";
		private string _dateFormat = "";
		private string _subsystemCommand = "";

		/// <summary>
		/// Milliseconds between expired-handle scans; CollectExpiredHandles adds it to the current
		/// time after each scan.
		/// </summary>
		private int _cacheTtl = 2000;

		private string _currentTransferPath = "";

		/// <summary>
		/// Name-only constructor: sets up the queues, the length buffer, a 32K chunk size and
		/// client role, but assigns no lock or handlers.
		/// </summary>
		internal SftpChannel(string name) : base(name)
		{
			_requests.Clear();
			_incomingPackets.Clear();
			_handleCache.Clear();
			_mfA = true;
			_lengthBuffer = new byte[4];
			// Besides the chunk size, this allocates _packetBuffer: Max(32,768 + 256, 32,768)
			// gives 33,024 bytes.
			SetMaxChunkSize(0x00008000);
			_isClient = true;
			// Relative remote paths start from "." until OnConnected or ChangeDirectory resolves a
			// real directory.
			_remoteWorkingDirectory = ".";
		}

		/// <summary>
		/// Create an SFTP session/channel object for use in a given session context.
		/// </summary>
		internal SftpChannel(SessionContext context, string channelType, string channelName) : base(context, channelType, channelName)
		{
			_requests.Clear();
			_incomingPackets.Clear();
			_handleCache.Clear();
			_mfA = true;
			_lengthBuffer = new byte[4];
			// Shares the context's lock, so this channel and its context serialize on the same
			// object.
			_syncRoot = context.SyncRoot;
			// A context that handles file events turns the channel into the server side. A context
			// may implement both interfaces, in which case both handler fields are set.
			_isClient = !(context is FileEventHandler);
			if (context is StatusEventHandler)
			{
				_statusHandler = (StatusEventHandler)context;
			}
			if (context is FileEventHandler)
			{
				_fileEventHandler = (FileEventHandler)context;
			}
		}

		public void SetOverwriteExisting(bool value)
		{
			_overwriteExisting = value;
		}

		public void SetWindowsPathStyle(bool value)
		{
			_windowsPathStyle = value;
		}

		public void SetRequestedVersion(int value)
		{
			_requestedVersion = value;
		}

		public void SetTransferMode(int value)
		{
			_transferMode = value;
		}

		/// <summary>
		/// Clamps the chunk size to the range 4,096 to 131,072, then allocates a receive buffer
		/// with 256 bytes to spare but at least 32,768 bytes. For example, 1,000 becomes 4,096 with
		/// a 32,768-byte buffer, and 200,000 becomes 131,072 with a 131,328-byte buffer. The buffer
		/// is replaced, not grown in place, so call this between packets.
		/// </summary>
		public void SetMaxChunkSize(int value)
		{
			_maxChunkSize = System.Math.Max(4096, System.Math.Min(value, 131072)); // 4K <= value <= 128K.
			int bufferSize = System.Math.Max(_maxChunkSize + 256, 32768);
			_packetBuffer = new byte[bufferSize];
		}

		public void SetTextMarkerBytes(byte[] value)
		{
			_textMarker = value;
		}

		public void SetTextMarker(string value)
		{
			_textMarker = ByteArrayHelper._v8c(value);
		}

		public void SetNewlineBytes(byte[] value)
		{
			_newline = value;
		}

		public void SetNewline(string value)
		{
			_newline = ByteArrayHelper._v8c(value);
		}

		public void SetStartOffset(long value)
		{
			_startOffset = value;
		}

		public void SetRemoteWorkingDirectory(string value)
		{
			_remoteWorkingDirectory = value;
		}

		/// <summary>
		/// Dropping the cached attributes stops GetFileAttributesSync from returning the previous
		/// file's data.
		/// </summary>
		public void SetRemoteFilePath(string value)
		{
			_remoteFilePath = value;
			_cachedAttributes = null;
		}

		public void SetLocalFilePath(string value)
		{
			_localFilePath = value;
		}

		public void SetSubsystemCommand(string value)
		{
			_subsystemCommand = value;
		}

		public void SetResumeTransfers(bool value)
		{
			_resumeTransfers = value;
		}

		public void SetPreserveFileTimes(bool value)
		{
			_preserveFileTimes = value;
		}

		public void SetFollowSymlinks(bool value)
		{
			_followSymlinks = value;
		}

		public void SetResolveRelativePaths(bool value)
		{
			_resolveRelativePaths = value;
		}

		public void SetCaseSensitiveFilter(bool value)
		{
			_caseSensitiveFilter = value;
		}

		public void SetPatternSeparator(string value)
		{
			_patternSeparator = value;
		}

		public void SetDateFormat(string value)
		{
			_dateFormat = value;
		}

		public void SetOutputStream(ByteStream value)
		{
			_outputStream = value;
		}

		public void SetInputStream(ByteStream value)
		{
			_inputStream = value;
		}

		public void SetMaxOutstandingRequests(int value)
		{
			_maxOutstandingRequests = value;
		}

		public void SetMaxTransferBytes(long value)
		{
			_maxTransferBytes = value;
		}

		public void SetKeepAliveInterval(int value)
		{
			_keepAliveInterval = value;
		}

		public void SetCacheTtl(int value)
		{
			_cacheTtl = value;
		}

		public bool GetOverwriteExisting()
		{
			return _overwriteExisting;
		}

		public bool GetWindowsPathStyle()
		{
			return _windowsPathStyle;
		}

		public long GetStartOffset()
		{
			return _startOffset;
		}

		/// <summary>
		/// Returns the current working directory used to resolve relative remote paths. </summary>
		public string GetRemoteWorkingDirectory()
		{
			return _remoteWorkingDirectory;
		}

		public string GetRemoteFilePath()
		{
			return _remoteFilePath;
		}

		public string GetLocalFilePath()
		{
			return _localFilePath;
		}

		public long GetCacheExpiryTicks()
		{
			return _cacheExpiry;
		}

		public bool GetResumeTransfers()
		{
			return _resumeTransfers;
		}

		public bool GetPreserveFileTimes()
		{
			return _preserveFileTimes;
		}

		public bool GetFollowSymlinks()
		{
			return _followSymlinks;
		}

		public bool GetResolveRelativePaths()
		{
			return _resolveRelativePaths;
		}

		public bool GetCaseSensitiveFilter()
		{
			return _caseSensitiveFilter;
		}

		public string GetTextMarker()
		{
			return (ByteArrayHelper._ayB(_textMarker));
		}

		public string GetNewline()
		{
			return (ByteArrayHelper._ayB(_newline));
		}

		public string GetPatternSeparator()
		{
			return _patternSeparator;
		}

		public string GetDateFormat()
		{
			return _dateFormat;
		}

		public string GetSubsystemCommand()
		{
			return _subsystemCommand;
		}

		public ByteStream GetOutputStream()
		{
			return _outputStream;
		}

		public ByteStream GetInputStream()
		{
			return _inputStream;
		}

		public int GetTransferMode()
		{
			return _transferMode;
		}

		public int GetMaxOutstandingRequests()
		{
			return _maxOutstandingRequests;
		}

		public long GetMaxTransferBytes()
		{
			return _maxTransferBytes;
		}

		public long GetTotalSpaceBytes()
		{
			return _freeSpace;
		}

		public long GetAvailableSpaceBytes()
		{
			return _totalSpace;
		}

		public int GetKeepAliveInterval()
		{
			return _keepAliveInterval;
		}

		public int GetMaxChunkSize()
		{
			return _maxChunkSize;
		}

		public int GetRequestedVersion()
		{
			return _requestedVersion;
		}

		/// <summary>
		/// Returns the negotiated protocol version. </summary>
		public int GetProtocolVersion()
		{
			return _protocolVersion;
		}

		public FileStat GetCurrentListEntry()
		{
			return _currentListEntry;
		}

		public int GetCacheTtl()
		{
			return _cacheTtl;
		}

		/// <summary>
		/// Resets the incoming packet state of this channel. </summary>
		public void ResetState()
		{
			_receiveState = 0;
			_lengthBuffer = new byte[4];
			_lengthBytesRead = 0;
			_packetLength = 0;
			_packetBuffer = null;
			SetMaxChunkSize(0x00008000);
		}

		public void ClearCachedListEntry()
		{
			_cachedAttributes = null;
		}

		/// <summary>
		/// Runs on the receiving side; the lock keeps the append from racing the readers that
		/// remove packets.
		/// </summary>
		public void EnqueuePacket(ByteBuffer3 packet)
		{
			lock (_syncRoot)
			{
				_incomingPackets.Add(packet);
			}
		}

		/// <summary>
		/// Checks the read-mode entry first, then the write-mode entry. Only one of them is removed
		/// per call, and a close is queued for its handle. For example, path "/d/f" cached for
		/// reading is found under the key "/d/fTrue"; a path with no entry returns without sending
		/// anything.
		/// </summary>
		public void RemoveCachedHandle(string path)
		{
			if (_handleCache.Count == 0)
			{
				return;
			}

			bool containsKeyLevel = true;
			byte[] data = GetCachedHandle(path, containsKeyLevel);
			if (data == null)
			{
				containsKeyLevel = false;
				data = GetCachedHandle(path, containsKeyLevel);
			}
			if (data == null)
			{
				return;
			}

			// Rebuilds the key in the same format CacheHandle uses: the path followed by True or
			// False, as written by bool's string form.
			_handleCache.Remove(path + "" + containsKeyLevel);

			// QueueCloseHandle adds a request to _requests, so the lock covers that list change.
			// The close reply is matched later in ProcessRequests and finished there by
			// ConfirmClose.
			lock (_syncRoot)
			{
				QueueCloseHandle(data);
			}
		}

		/// <summary>
		/// A name that starts with the root separator is used as is; any other name is joined to
		/// the directory with CombinePath before the cache lookup.
		/// </summary>
		public void InvalidateCachedHandle(string directory, string fileName)
		{
			string path = fileName;
			if (!path.StartsWith(FileTransferUtil.NormalizeRootSeparator(_windowsPathStyle, "\\"), StringComparison.Ordinal))
			{
				path = FileTransferUtil.CombinePath(_windowsPathStyle, directory, fileName);
			}

			RemoveCachedHandle(path);
		}

		// **** helper methods ***

		private void RemoveFirstPacket()
		{
			lock (_syncRoot)
			{
				_incomingPackets.RemoveAt(0);
			}
		}

		/// <summary>
		/// Callers check PendingPacketCount first, because reading index 0 of an empty list throws.
		/// </summary>
		private ByteBuffer3 PeekPacket()
		{
			return (ByteBuffer3) _incomingPackets[0];
		}

		private int PendingPacketCount()
		{
			return _incomingPackets.Count;
		}

		/// <summary>
		/// Stores the handle with an expiry of now plus _handleLifetime. With the default 5,000 ms,
		/// a handle cached at time 10,000 expires at 15,000 unless GetCachedHandle touches it
		/// again.
		/// </summary>
		private void CacheHandle(string path, bool forRead, byte[] handle)
		{
			HandleCacheEntry entry = new HandleCacheEntry(handle);
			entry._oaB = StreamUtil.CurrentMillis() + _handleLifetime;
			PlatformUtil.SyncedSet(_handleCache, path + "" + forRead, entry);
		}

		/// <summary>
		/// A hit pushes the expiry forward again, so a handle in steady use stays cached. A miss
		/// returns null, and the caller then opens the file.
		/// </summary>
		private byte[] GetCachedHandle(string path, bool forRead)
		{
			HandleCacheEntry entry = (HandleCacheEntry) PlatformUtil.SyncedGet(_handleCache, path + "" + forRead);

			if (entry == null)
			{
				return null;
			}

			entry._oaB = StreamUtil.CurrentMillis() + _handleLifetime; // refresh the time.
			return entry._xI;
		}

		/// <summary>
		/// Returns null and does nothing until _cacheExpiry has passed or the cache holds
		/// MaxCachedHandles entries. Each pass removes entries whose expiry falls before now plus a
		/// margin. The margin starts at 0 and grows by 500 ms per pass while more than 500 entries
		/// remain, so an overfull cache loses the handles that expire soonest first. The removed
		/// handles are returned so the caller can close them, and the next scan is scheduled
		/// _cacheTtl ms later.
		/// </summary>
		private ObjectList CollectExpiredHandles()
		{
			if (StreamUtil.CurrentMillis() < _cacheExpiry && _handleCache.Count < MaxCachedHandles)
			{
				return null;
			}

			long i = 0L;
			ObjectList expired = new ObjectList();
			do
			{
				var enumerator = PlatformUtil.DictionaryKeys(_handleCache);
				while (enumerator.MoveNext())
				{
					string key = (string) enumerator.Current;
					HandleCacheEntry value = (HandleCacheEntry) PlatformUtil.SyncedGet(_handleCache, key);
					// With the current time at 10,000 and a margin of 500, every entry that
					// expires before 10,500 is dropped in this pass.
					if (StreamUtil.CurrentMillis() + i > value._oaB)
					{
						_handleCache.Remove(key);
						expired.Add(value._xI);
					}
				}
				i += 500L;
			} while (_handleCache.Count > MaxCachedHandles);
			_cacheExpiry = StreamUtil.CurrentMillis() + _cacheTtl;
			return expired;
		}

		/// <summary>
		/// New requests go to index 0. The reverse loop in ProcessRequests therefore steps the
		/// oldest request first, while reply matching scans from the newest.
		/// </summary>
		private void AddRequest(SftpRequest request)
		{
			lock (_syncRoot)
			{
				_requests.Insert(0,request);
			}
		}

		private SftpRequest GetRequest(int index)
		{
			return (SftpRequest) _requests[index];
		}

		private void RemoveRequest(SftpRequest request)
		{
			lock (_syncRoot)
			{
				_requests._wRC(request);
			}
		}

		private int RequestCount()
		{
			return _requests.Count;
		}

		/// <summary>
		/// Called once per ProcessRequests pass while the lock is held; each expired handle gets
		/// its own close request.
		/// </summary>
		private void CloseExpiredHandles()
		{
			ObjectList expired = CollectExpiredHandles();
			for (int i = 0; expired != null && i < expired.Count; i++)
			{
				QueueCloseHandle((byte[]) expired[i]);
			}
		}

		/// <summary>
		/// Sends the close packet right away and records it as a kind-19 request already in state
		/// 2. The request-stepping switch has no case for kind 19, so only ConfirmClose, reached
		/// when the reply comes in, finishes and removes it.
		/// </summary>
		private void QueueCloseHandle(byte[] handle)
		{
			SftpRequest request = new SftpRequest();
			request._yOb = 19;
			ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
			closePacket.WriteBlob(handle);
			int closeId = SendPacket(closePacket);
			request._eeC(closeId);
			request._C4c = 2;
			AddRequest(request);
		}

		/// <summary>
		/// Rebuilds SFTP packets from channel data that may split or join them. The leading uint32
		/// gives how many payload bytes follow. In state 0 the bytes fill the 4-byte length prefix;
		/// in state 1 they fill the body. For example, a 9-byte body that arrives as 6 bytes and
		/// then 7 bytes is handled as 4 prefix bytes plus 2 body bytes, then 7 more body bytes that
		/// complete it.
		/// </summary>
		protected internal override void OnDataReceived(ByteBuffer3 data)
		{
			int remaining = data.ReadUInt32();
			int count = 0;

			while (remaining > 0)
			{
				if (_receiveState == 0)
				{ // receiving the packet length.
					count = System.Math.Min(remaining, 4 - _lengthBytesRead);
					data.ReadBytesInto(_lengthBuffer, _lengthBytesRead, count);
					_lengthBytesRead += count;
					remaining -= count;

					if (_lengthBytesRead >= 4)
					{
						// A length outside the range 1 to 262,144 (MaxPacketLength) fails with
						// error 1105 before any buffer is allocated.
						_packetLength = ByteArrayHelper._vO(_lengthBuffer, 0);
						if (_packetLength < 1 || _packetLength > MaxPacketLength)
						{
							throw new CngException(1105, "Received invalid SFTP packet length: " + _packetLength + ".");
						}
						if (_packetLength > _packetBuffer.Length)
						{
							// The buffer only ever grows; later, smaller packets keep using the
							// larger array.
							_packetBuffer = new byte[_packetLength]; // Re-allocates.
						}

						_packetBytesRead = 0;
						_receiveState = 1;
					}
					continue;
				}

				count = System.Math.Min(remaining, _packetLength - _packetBytesRead);
				data.ReadBytesInto(_packetBuffer, _packetBytesRead, count);
				_packetBytesRead += count;
				remaining -= count;

				if (_packetBytesRead == _packetLength)
				{
					ByteBuffer3 packet = new ByteBuffer3(_packetBuffer, 0, _packetLength);
					// Skips the type byte, so the server handlers start reading at the request id.
					// GetPacketType still finds the type, because it reads absolute byte 0.
					packet.ReadByte();
					EnqueuePacket(packet);

					// The server role handles packets as soon as they complete; the client role
					// leaves them queued for ProcessRequests or for the init wait.
					if (!_isClient)
					{
						DispatchServerPackets();
					}

					// Resets for the next length prefix. _packetBytesRead is reset only once the
					// next prefix is complete.
					_lengthBytesRead = 0;
					_receiveState = 0;
				}
			}
		}

		/// <summary>
		/// Drains the incoming queue on one thread at a time. Each packet is first passed to
		/// _fileEventHandler._FNb with false, then sent by its type byte to a Handle method. Types
		/// with no case get status 8 back. The finally block clears _dispatching even when a
		/// handler throws, so later packets can still be dispatched.
		/// </summary>
		private void DispatchServerPackets()
		{
			lock (_syncRoot)
			{
				if (_dispatching)
				{
					return;
				}

				_dispatching = true;
			}

			try
			{
				while (PendingPacketCount() > 0)
				{
					ByteBuffer3 packet = PeekPacket();
					RemoveFirstPacket();

					if (_fileEventHandler != null)
					{
						_fileEventHandler._FNb(packet, false);
					}

					byte packetType = GetPacketType(packet);

					switch (packetType)
					{
						case PacketInit:
							HandleInit(packet);
							break;

						case 16:
							HandleRealPath(packet);
							break;

						case 11:
							HandleOpenDirectory(packet);
							break;

						case 12:
							HandleReadDirectory(packet);
							break;

						case PacketClose:
							HandleClose(packet);
							break;

						case PacketLstat:
						case PacketFstat:
						case 17:
							HandleStat(packet);
							break;

						case 13:
							HandleRemove(packet);
							break;

						case 18:
							HandleRename(packet);
							break;

						case 15:
							HandleRemoveDirectory(packet);
							break;

						case 14:
							HandleMakeDirectory(packet);
							break;

						case PacketSetStat:
						case PacketFsetStat:
							HandleSetStat(packet);
							break;

						case PacketOpen:
							HandleOpen(packet);
							break;

						case PacketRead:
							HandleRead(packet);
							break;

						case PacketWrite:
							HandleWrite(packet);
							break;

						case 200:
							HandleExtended(packet);
							break;

						default:
							_Kv()._uEA("Received unsupported SFTP packet type: " + GetPacketType(packet) + ".");
							// The next uint32 is the request id, because OnDataReceived already
							// consumed the type byte.
							SendStatus(packet.ReadUInt32(), 8); // Send failure.
							break;
					}
				}
			}
			finally
			{
				lock (_syncRoot)
				{
					_dispatching = false;
				}
			}
		}

		/// <summary>
		/// Runs one pass of the client engine. First it drains incoming replies, giving each to the
		/// first request, newest first, whose _g6 accepts the reply id. Then, under the lock, it
		/// steps every queued request by kind, oldest first. Close requests (kind 19) are finished
		/// in the reply loop through ConfirmClose. The chunk kinds 17 and 18 report whether they
		/// could make progress; if either had to wait, the pass ends with a 20 ms wait and OnIdle,
		/// so callers looping on this method do not spin.
		/// </summary>
		public override void ProcessRequests()
		{
			if (_Kv() == null)
			{
				return;
			}

			lock (_syncRoot)
			{
				if (_processing)
				{
					// A concurrent caller waits up to 20 ms, until SendPacket pulses the lock or
					// the time runs out, and leaves the work to the pass already running.
					PlatformUtil.WaitWithTimeout(_syncRoot, 20);
					return;
				}

				_processing = true;
			}

			bool completed = true;

			try
			{
				// Read all incoming buffers and hand them to their requests.
				while (PendingPacketCount() > 0)
				{
					ByteBuffer3 packet = PeekPacket();
					RemoveFirstPacket();
					// The reply id sits at offset 1, right after the type byte.
					int replyId = packet.GetInt32(1);

					for (int i = 0; i < RequestCount(); i++)
					{
						SftpRequest pending = GetRequest(i);

						if (!pending._g6(replyId))
						{
							continue;
						}

						pending._qr(packet);

						if (pending._yOb != 19)
						{
							break;
						}

						ConfirmClose(pending);
						break;
					}
				}
				// Handle current requests.
				lock (_syncRoot)
				{
					// The reverse order steps the oldest request first, because AddRequest inserts
					// at index 0. It also keeps the lower indexes valid when a handler removes its
					// own request.
					for (int index = RequestCount() - 1; index >= 0; index--)
					{
						SftpRequest request = GetRequest(index);
						// The pending _bLc error is copied onto every request stepped in this pass
						// and then cleared. Handlers that test _tXb on entry throw it and finish.
						if (_bLc != null)
						{
							request._tXb = _bLc;
						}

						switch (request._yOb)
						{
							case 18:
								if (!ProcessWriteChunk(request))
								{
									completed = false;
								}
								continue;

							case 17:
								if (!ProcessReadChunk(request))
								{
									completed = false;
								}
								continue;

							case 4:
							case 5:
								ProcessUpload(request);
								continue;

							case 3:
								ProcessDownload(request);
								continue;

							case 14:
								ProcessMakeFile(request);
								continue;

							case 6:
								ProcessDelete(request);
								continue;

							case 8:
								ProcessListDirectory(request);
								continue;

							case 9:
								ProcessMakeDirectories(request);
								continue;

							case 10:
								ProcessRemoveDirectory(request);
								continue;

							case 7:
								ProcessRename(request);
								continue;

							case 12:
								ProcessSetAttributes(request);
								continue;

							case 20:
								ProcessExists(request);
								continue;

							case 13:
								ProcessGetAttributes(request);
								continue;

							case 21:
								ProcessReadLink(request);
								continue;

							case 22:
								ProcessResolvePath(request);
								continue;

							case 16:
								ProcessFileSystemStats(request);
								continue;

							case 23:
								ProcessOpenDirectory(request);
								continue;

							case 24:
								ProcessOpenFile(request);
								continue;

							case 25:
								ProcessCloseHandle(request);
								continue;

							default:
								continue;
						}
					}
					// The shared error is cleared only after every request has received it, and
					// expired cached handles are closed once per pass.
					_bLc = null;
					CloseExpiredHandles();
				}
			}
			finally
			{
				_processing = false;
			}

			if (!completed)
			{
				lock (_syncRoot)
				{
					PlatformUtil.WaitWithTimeout(_syncRoot, 20);
				}

				OnIdle();
			}
		}

		protected internal void OnIdle()
		{
		}

		/// <summary>
		/// Queues a kind-18 chunk write and pumps ProcessRequests until it reaches state 99. A
		/// closed channel or a lost connection removes the request and rethrows. Errors raised
		/// inside ProcessWriteChunk also pass through the catch and remove the request.
		/// </summary>
		public void WriteFileSync(string directory, string fileName, long offset, int length, byte[] buffer)
		{
			SftpRequest request = CreateWriteRequest(directory, fileName, offset, length, buffer);
			try
			{
				while (request._C4c != 99)
				{
					if (_xpB())
					{
						throw new CngException("Channel is closed.");
					}
					if (!_Kv()._QAC())
					{
						throw new CngException("Connection disconnected.");
					}

					ProcessRequests();
				}
			}
			catch (CngException ex)
			{
				RemoveRequest(request);
				throw ex;
			}
		}

		/// <summary>
		/// _W0c keeps the starting offset, while _mZA advances as chunks are sent. A write handle
		/// cached for directory + fileName is reused; when there is none, ProcessWriteChunk opens
		/// the file first and then caches the new handle.
		/// </summary>
		public SftpRequest CreateWriteRequest(string directory, string fileName, long offset, int length, byte[] buffer)
		{
			SftpRequest request = new SftpRequest();
			request._yOb = 18;
			request._5Kc = directory;
			request._pEA = fileName;
			request._W0c = request._mZA = offset;
			request._hLb = length;
			request._w7b = buffer;
			// The key is a plain concatenation, the same form ProcessWriteChunk uses when it
			// caches a handle it opened.
			request._jad = GetCachedHandle(directory + fileName, false);
			request._C4c = 0;
			AddRequest(request);
			return request;
		}

		/// <summary>
		/// Returns _t8c, the number of bytes copied into buffer. It can be smaller than length when
		/// the server answers the remaining reads with an accepted end status instead of data.
		/// </summary>
		public int ReadFileSync(string directory, string fileName, long offset, int length, byte[] buffer)
		{
			SftpRequest request = CreateReadRequest(directory, fileName, offset, length, buffer);
			try
			{
				while (request._C4c != 99)
				{
					if (_xpB())
					{
						throw new CngException("Channel is closed.");
					}
					if (!_Kv()._QAC())
					{
						throw new CngException("Connection disconnected.");
					}

					ProcessRequests();
				}
			}
			catch (CngException ex)
			{
				RemoveRequest(request);
				throw ex;
			}

			return request._t8c;
		}

		/// <summary>
		/// Mirrors CreateWriteRequest, but looks up the read-mode cached handle; ProcessReadChunk
		/// opens and caches one when none is found.
		/// </summary>
		public SftpRequest CreateReadRequest(string directory, string fileName, long offset, int length, byte[] buffer)
		{
			SftpRequest request = new SftpRequest();
			request._yOb = 17;
			request._5Kc = directory;
			request._pEA = fileName;
			request._W0c = request._mZA = offset;
			request._hLb = length;
			request._w7b = buffer;
			request._jad = GetCachedHandle(directory + fileName, true);
			request._C4c = 0;
			AddRequest(request);
			return request;
		}

		/// <summary>
		/// Set the current working directory. </summary>
		/// <param name="newDir"> the new working directory. </param>
		public void ChangeDirectory(string newDir)
		{
			if (newDir == null || newDir.Length == 0)
			{
				newDir = ".";
			}

			if (!ByteArrayHelper._fwA(_remoteWorkingDirectory))
			{
				newDir = FileTransferUtil.CombinePath(_windowsPathStyle, _remoteWorkingDirectory, newDir);
			}

			if (_Kv() != null)
			{
				if (_Kv()._QAC() && _resolveRelativePaths)
				{
					newDir = ResolvePath(EnsureTrailingSlash(newDir));
				}
			}
			SetRemoteWorkingDirectory(newDir);
		}

		public long GetCurrentTransferTotal()
		{
			return _currentTransferTotal;
		}

		public string GetCurrentTransferPath()
		{
			return _currentTransferPath;
		}

		/// <summary>
		/// Cancels the pending request identified by the job ID.
		/// </summary>
		/// <param name="jobID"> the job ID to cancel. </param>
		public void CancelRequest(string jobID)
		{
			lock (_syncRoot)
			{
				// Iterate in reverse and cancel the first job that matches.
				for (int index = RequestCount() - 1; index >= 0; index--)
				{
					SftpRequest request = GetRequest(index);
					if (jobID.Equals(request._Hgb))
					{
						request._tXb = new CngException(1040, "Operation has been canceled.");
						return;
					}
				}
			}
		}

		/// <summary>
		/// Kind 14 is stepped by ProcessMakeFile. With async set, the job id is returned at once
		/// and later ProcessRequests passes carry the request to its end.
		/// </summary>
		public string MakeDirectorySync(bool async)
		{
			SftpRequest request = CreateRequest(14);
			if (async)
			{
				return request._Hgb;
			}
			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// Opens _pEA through CreateOpenPacket with the request kind as the open mode, then closes
		/// the handle at once. The states run 0 (send open), 2 (await handle), 7 (send close), 8
		/// (await status) and 11 (report and finish). Each send step falls straight into its wait
		/// step with goto, so a reply already matched is used in the same pass.
		/// </summary>
		private void ProcessMakeFile(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						string path = request._pEA;
						// Paths that begin with the root separator are absolute; any other name is
						// joined to the request's working directory.
						if (!request._pEA.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							path = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._pEA);
						}

						ByteBuffer3 openPacket = FileTransferUtil.CreateOpenPacket(request._5Kc, path, request._yOb, 0L, _protocolVersion, request._Je, request._NMB, request._cwb, "\\", _Kv().GetEncoding());

						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation of open remote file.
						// No reply has been delivered yet. _Kv()._cU() is called and the state
						// stays 2, so the next ProcessRequests pass checks again.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedOpenId = request._FSC();
						ByteBuffer3 openReply = request._HZA();
						// A status reply with a non-zero code fails with error 1103, and any reply
						// type other than 102 or status fails with 1105. This leaves the read
						// position at the handle.
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote file");
						request._jad = openReply.ReadBlob();
						request._BXA();
						request._PMC();
						request._C4c = 7;
						goto case 7;

					case 7: // Closing handle.
						ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
						closePacket.WriteBlob(request._jad);
						int closeId = SendPacket(closePacket);
						request._eeC(closeId);
						request._C4c = 8;
						goto case 8;

					case 8: // Receiving confirmation of close.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedCloseId = request._FSC();
							ByteBuffer3 closeReply = request._HZA();
							ValidateReply(closeReply, 101, 0, expectedCloseId, "Close file handle");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				// Every failure is stored on the request as a CngException, reported through _y1A,
				// and moves the request to state 11, so the completion block below runs for it
				// once.
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				// Completion is reported only when _fwA is false for the job id; the error code
				// and text are 0 and "" on success.
				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
					string errorText = request._tXb == null ? "" : request._tXb._Lpb();
					_statusHandler._swA(request._Hgb, errorCode, errorText, request._pEA, request._5Kc);
				}
				// State 99 ends the wait loop in WaitForRequest, and removing the request from
				// _requests stops any further stepping.
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		public string DeleteFileSync(bool async)
		{
			SftpRequest request = CreateRequest(6);
			if (async)
			{
				return request._Hgb;
			}

			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// Sends one remove request for the resolved path and finishes on a status 0 reply. Any
		/// other status code becomes error 1103 through ValidateReply.
		/// </summary>
		private void ProcessDelete(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						string path = request._pEA;
						if (!request._pEA.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							path = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._pEA);
						}
						ByteBuffer3 removePacket = FileTransferUtil.CreatePacket(13);
						removePacket.WriteStringWithEncoding(path, _Kv().GetEncoding());

						int removeId = SendPacket(removePacket);
						request._eeC(removeId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 101, 0, expectedId, "File delete");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
				string errorText = request._tXb == null ? "" : request._tXb._Lpb();
				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					_statusHandler._TEC(request._Hgb, errorCode, errorText, request._pEA, request._5Kc);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		public string RenameFileSync(string newName, bool async)
		{
			SftpRequest request = CreateRequest(7);
			request._W7c = newName;
			if (async)
			{
				return request._Hgb;
			}

			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// Only the new name gets the absolute-path check. The old path is always built by
		/// CombinePath from the working directory and _pEA, and both names are written with the
		/// connection's encoding.
		/// </summary>
		private void ProcessRename(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						string newPath = request._W7c;
						if (!request._W7c.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							newPath = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._W7c);
						}

						string oldPath = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._pEA);
						ByteBuffer3 renamePacket = FileTransferUtil.CreatePacket(18);
						renamePacket.WriteStringWithEncoding(oldPath, _Kv().GetEncoding());
						renamePacket.WriteStringWithEncoding(newPath, _Kv().GetEncoding());

						int renameId = SendPacket(renamePacket);
						request._eeC(renameId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 101, 0, expectedId, "File rename");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
				string errorText = request._tXb == null ? "" : request._tXb._Lpb();
				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					_statusHandler._ryB(request._Hgb, errorCode, errorText, request._pEA, request._5Kc, request._W7c);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// With async set, this returns false without waiting, so the answer is available only to
		/// synchronous callers.
		/// </summary>
		public bool FileExistsSync(bool async)
		{
			SftpRequest request = CreateRequest(20);
			if (async)
			{
				return false;
			}

			WaitForRequest(request);
			return request._mEc; // result.
		}

		/// <summary>
		/// This handler does not test _tXb on entry, so CancelRequest has no effect on it. It
		/// accepts a status reply with code 0 or 2, or an attributes reply. For example, code 2
		/// gives false, code 0 gives true, and an attributes reply (105) gives true.
		/// </summary>
		private void ProcessExists(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						string path = request._pEA;
						if (!path.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							path = FileTransferUtil.CombinePath(request._cwb, request._5Kc, path);
						}

						ByteBuffer3 statPacket = FileTransferUtil.CreatePacket(17);
						statPacket.WriteStringWithEncoding(path, _Kv().GetEncoding());
						// From version 4, a stat request carries a flag word. It is zero here,
						// because only the reply type matters; ProcessGetAttributes sends 0xffff
						// because it parses the attributes.
						if (_protocolVersion >= 4)
						{
							statPacket.WriteUInt32(0x00000000); // Attribute flags.
						}

						int statId = SendPacket(statPacket);
						request._eeC(statId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 105, 2, expectedId, "Get file properties");
							if (GetPacketType(reply) == 101)
							{
								// "No such file" means the file does not exist.
								request._mEc = !(reply.GetInt32(5) == 2);
							}
							else
							{
								request._mEc = GetPacketType(reply) == 105;
							}
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// Returns the cached attributes without sending anything when they are set. With async set
		/// it returns null, and the stat result is never handed back.
		/// </summary>
		public FileStat GetFileAttributesSync(bool async)
		{
			if (_cachedAttributes != null)
			{
				return _cachedAttributes;
			}

			SftpRequest request = CreateRequest(13);
			if (async)
			{
				return null;
			}

			WaitForRequest(request);
			return request._XYC;
		}

		/// <summary>
		/// Sends PacketLstat when _mHc (copied from _followSymlinks) is set, and type 17 otherwise.
		/// The attributes reply is then parsed into a FileStat for the negotiated version.
		/// </summary>
		private void ProcessGetAttributes(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						string path = request._pEA;
						if (!path.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							path = FileTransferUtil.CombinePath(request._cwb, request._5Kc, path);
						}

						ByteBuffer3 statPacket = FileTransferUtil.CreatePacket(request._mHc ? (byte)PacketLstat : (byte)17);
						statPacket.WriteStringWithEncoding(path, _Kv().GetEncoding());
						if (_protocolVersion >= 4)
						{
							statPacket.WriteUInt32(0xffff); // Attribute flags.
						}

						int statId = SendPacket(statPacket);
						request._eeC(statId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 105, 0, expectedId, "Get file properties");
							request._XYC = new FileStat(reply, _protocolVersion);
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		public string SetFileAttributesSync(FileStat attributes, bool async)
		{
			SftpRequest request = CreateRequest(12);
			request._XYC = attributes;
			if (async)
			{
				return request._Hgb;
			}
			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// From version 4, opens the remote file, sets the attributes by handle, and closes it
		/// (states 3, 4, 9, 10, 7, 8). Older versions jump to state 9 and set the attributes by
		/// path. The path, offset, mode and overwrite flag come from the channel's own fields, not
		/// from the request, so changing them while this request is pending changes what it
		/// targets.
		/// </summary>
		private void ProcessSetAttributes(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						if (_protocolVersion >= 4)
						{
							request._C4c = 3;
						}
						else
						{
							request._C4c = 9;
							goto case 9;
						}
						goto case 3;

					case 3: // Open remote file.
						ByteBuffer3 openPacket = FileTransferUtil.CreateOpenPacket(_remoteWorkingDirectory, _remoteFilePath, 14, _startOffset, _protocolVersion, _transferMode, _overwriteExisting, _windowsPathStyle, "\\", _Kv().GetEncoding());

						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 4;
						goto case 4;

					case 4: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}
						int expectedOpenId = request._FSC();
						ByteBuffer3 openReply = request._HZA();
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote file");
						request._jad = openReply.ReadBlob();
						request._BXA();
						request._PMC();
						request._C4c = 9;
						goto case 9;

					case 9: // Put file attributes, by handle or by path.
						ByteBuffer3 setPacket = null;
						if (request._jad != null)
						{
							setPacket = FileTransferUtil.CreatePacket(PacketFsetStat);
							setPacket.WriteBlob(request._jad);
						}
						else
						{
							string remotePath = FileTransferUtil.CombinePath(_windowsPathStyle, _remoteWorkingDirectory, _remoteFilePath);
							setPacket = FileTransferUtil.CreatePacket(PacketSetStat); // Remote path.
							setPacket.WriteStringWithEncoding(remotePath, _6yb());
						}

						// _AwA serializes the attributes in the layout of the negotiated version,
						// after the handle or path.
						request._XYC._AwA(setPacket, _protocolVersion);

						int setId = SendPacket(setPacket);
						request._eeC(setId);
						request._C4c = 10;
						goto case 10;

					case 10: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}
						int expectedSetId = request._FSC();
						ByteBuffer3 setReply = request._HZA();
						ValidateReply(setReply, 101, 0, expectedSetId, "Set file properties");
						request._BXA();
						request._PMC();
						// Only a handle opened in state 3 needs closing; the by-path route
						// finishes here.
						if (request._jad != null)
						{
							request._C4c = 7;
						}
						else
						{
							request._C4c = 11;
							break;
						}
						goto case 7;

					case 7: // Closing handle.
						ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
						closePacket.WriteBlob(request._jad);

						int closeId = SendPacket(closePacket);
						request._eeC(closeId);
						request._C4c = 8;
						goto case 8;

					case 8: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedCloseId = request._FSC();
							ByteBuffer3 closeReply = request._HZA();
							ValidateReply(closeReply, 101, 0, expectedCloseId, "Close file handle");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
				string errorText = request._tXb == null ? "" : request._tXb._Lpb();
				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					_statusHandler._cA(request._Hgb, errorCode, errorText, request._pEA, request._5Kc);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		public string CreateDirectoriesSync(string path, bool async)
		{
			SftpRequest request = CreateRequest(9);
			request._NqB = path;
			if (async)
			{
				return request._Hgb;
			}
			WaitForRequest(request);
			return "";
		}

		// Make directories, one path element at a time.
		private void ProcessMakeDirectories(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				switch (request._C4c)
				{
					case 0:
						string basePath = "";
						if (request._NqB.StartsWith(PathSeparators._reA, StringComparison.Ordinal))
						{
							basePath = "/"; // Resolve from root.
						}
						else
						{
							basePath = request._5Kc;
						}

						string[] parts = ByteArrayHelper._BXc(request._NqB, PathSeparators._reA);
						request._NqB = basePath;
						for (int i = 0; i < parts.Length; i++)
						{
							request._2Qc.Add(parts[i]);
						}

						request._C4c = 1;
						goto case 1;

					case 1: // Next directory.
						if (request._2Qc.Count == 0)
						{
							request._C4c = 11;
							break;
						}

						request._NqB = FileTransferUtil.CombinePath(request._cwb, request._NqB, (string) request._2Qc[0]);
						request._2Qc.RemoveAt(0);

						// A prefix that is still relative after the join is joined to the working
						// directory before the stat is sent.
						if (!request._NqB.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							request._NqB = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._NqB);
						}
						ByteBuffer3 statPacket = FileTransferUtil.CreatePacket(17);
						statPacket.WriteStringWithEncoding(request._NqB, _Kv().GetEncoding());
						if (_protocolVersion >= 4)
						{
							statPacket.WriteUInt32(0x00000000); // Flags
						}

						int statId = SendPacket(statPacket);
						request._eeC(statId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receive attribute response.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}
						int expectedStatId = request._FSC();
						ByteBuffer3 statReply = request._HZA();
						// Accepts attributes, status 0, or status 2. Status 0 and attributes mean
						// the element exists; status 2 leads to the mkdir step. Any other status
						// code fails the whole request with 1103.
						ValidateReply(statReply, 105, 2, expectedStatId, "Get file properties");
						request._BXA();
						request._PMC();
						if (GetPacketType(statReply) == 101)
						{
							if (statReply.GetInt32(5) != 2)
							{
								request._C4c = 1;
								goto case 1;
							}
							request._C4c = 5;
						}
						else
						{
							if (GetPacketType(statReply) == 105)
							{ // directory exists, go on with the next one.
								request._C4c = 1;
								goto case 1;
							}
							request._C4c = 5;
						}
						goto case 5;

					case 5: // Create directory.
						ByteBuffer3 mkdirPacket = FileTransferUtil.CreatePacket(14);
						mkdirPacket.WriteStringWithEncoding(request._NqB, _Kv().GetEncoding());
						// Zero attribute flags leave the new directory's attributes to the server.
						// When the requested version is 4 or higher, a type byte follows the
						// flags.
						mkdirPacket.WriteUInt32(0x00000000);
						if (_requestedVersion >= 4)
						{
							mkdirPacket.WriteByteValue(0x00000002);
						}

						int mkdirId = SendPacket(mkdirPacket);
						request._eeC(mkdirId);
						request._C4c = 6;
						goto case 6;

					case 6: // Receiving confirmation of remote directory creation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedMkdirId = request._FSC();
							ByteBuffer3 mkdirReply = request._HZA();
							ValidateReply(mkdirReply, 101, 0, expectedMkdirId, "Make directory");
							request._BXA();
							request._PMC();
							// After each mkdir succeeds, the loop goes back to state 1 for the
							// next element, until _2Qc is empty.
							request._C4c = 1;
							goto case 1;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
				string errorText = request._tXb == null ? "" : request._tXb._Lpb();
				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					_statusHandler._hyA(request._Hgb, errorCode, errorText, request._5Kc);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		public string RemoveDirectorySync(string path, bool async)
		{
			SftpRequest request = CreateRequest(10);
			request._NqB = path;
			if (async)
			{
				return request._Hgb;
			}
			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// A path that starts with PathSeparators._reA is sent as is; anything else is joined to
		/// the working directory with CombinePath.
		/// </summary>
		private void ProcessRemoveDirectory(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						string path = "";
						if (request._NqB.StartsWith(PathSeparators._reA, StringComparison.Ordinal))
						{
							path = request._NqB;
						}
						else
						{
							path = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._NqB);
						}

						ByteBuffer3 rmdirPacket = FileTransferUtil.CreatePacket(15);
						rmdirPacket.WriteStringWithEncoding(path, _Kv().GetEncoding());

						int rmdirId = SendPacket(rmdirPacket);
						request._eeC(rmdirId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 101, 0, expectedId, "Remove directory");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
				string errorText = request._tXb == null ? "" : request._tXb._Lpb();
				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					_statusHandler._HTB(request._Hgb, errorCode, errorText, request._NqB, request._5Kc);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		public string ListDirectorySync(bool async)
		{
			SftpRequest request = CreateRequest(8);
			if (async)
			{
				return request._Hgb;
			}

			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// Opens the working directory (states 3 and 4), announces the start through _duB, then
		/// repeats the read request (states 1 and 2) until a status reply arrives, and finally
		/// closes the handle (states 7 and 8). One name reply can hold several entries. Each entry
		/// becomes a FileEntry and is passed to _Phb if it passes the name filter in _pEA.
		/// </summary>
		private void ProcessListDirectory(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						request._C4c = 3;
						goto case 3;

					case 3: // Open remote directory.
						ByteBuffer3 openPacket = FileTransferUtil.CreatePacket(11);
						openPacket.WriteStringWithEncoding(request._5Kc, _Kv().GetEncoding());

						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 4;
						goto case 4;

					case 4: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedOpenId = request._FSC();
						ByteBuffer3 openReply = request._HZA();
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote directory");
						request._jad = openReply.ReadBlob();
						request._BXA();
						request._PMC();
						string[] listing = new string[]{""};
						_statusHandler._duB(request._Hgb, 1, "", request._pEA, request._5Kc, listing);

						request._C4c = 1;
						goto case 1;

					case 1: // Read directory contents.
						ByteBuffer3 readPacket = FileTransferUtil.CreatePacket(12);
						readPacket.WriteBlob(request._jad);

						int readId = SendPacket(readPacket);
						request._eeC(readId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving entries or eof.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedReadId = request._FSC();
						ByteBuffer3 readReply = request._HZA();
						// Accepts a name reply, or a status reply with code 0 or 1. Any status
						// reply reaching the branch below ends the listing and closes the handle.
						ValidateReply(readReply, 104, 1, expectedReadId, "Read remote directory");
						request._BXA();
						request._PMC();
						if (GetPacketType(readReply) == 104)
						{
							int entryCount = readReply.ReadUInt32();
							for (int entryIndex = 0; entryIndex < entryCount; entryIndex++)
							{
								string fileName = readReply.ReadStringWithEncoding(_Kv().GetEncoding());
								string longName = fileName;

								// Up to version 3, each entry carries a long display name after
								// the file name; later versions carry only the file name, which
								// then fills both fields.
								if (_protocolVersion <= 3)
								{
									longName = readReply.ReadStringWithEncoding(_Kv().GetEncoding());
								}

								FileStat attributes = new FileStat(readReply, _protocolVersion);
								_currentListEntry = attributes;

								FileEntry entry = new FileEntry(longName, fileName, attributes._dBd, attributes._TWA, attributes._lSc, FileTransferUtil.FormatTimestamp(attributes._VgB, request._NwA, "MM/dd/yyyy HH:mm:ss"));

								// A null or empty filter matches every entry. With a separator set
								// in _qA, the filter is split into patterns and any single match
								// is enough: for example, with ";" the filter "*.txt;*.log"
								// accepts "a.log". _9V, copied from _caseSensitiveFilter, is
								// passed to each match.
								bool matches = request._pEA == null || request._pEA.Length == 0;
								if (!matches)
								{
									if (!ByteArrayHelper._fwA(request._qA))
									{
										string[] patterns = ByteArrayHelper._CXC(request._pEA, request._qA, true);
										for (int patternIndex = 0; patternIndex < patterns.Length && !matches; patternIndex++)
										{
											matches = WildcardMatcher.IsMatchIgnoreCase(fileName, patterns[patternIndex], request._9V);
										}
									}
									else
									{
										matches = WildcardMatcher.IsMatchIgnoreCase(fileName, request._pEA, request._9V);
									}
								}

								if (matches)
								{
									_statusHandler._Phb(request._Hgb, entry);
								}

								_currentListEntry = null;
							}
						}
						else if (GetPacketType(readReply) == 101)
						{
							request._C4c = 7;
							goto case 7;
						}
						request._C4c = 1;
						goto case 1;

					case 7: // Closing handle.
						ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
						closePacket.WriteBlob(request._jad);

						int closeId = SendPacket(closePacket);
						request._eeC(closeId);
						request._C4c = 8;
						goto case 8;

					case 8: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedCloseId = request._FSC();
							ByteBuffer3 closeReply = request._HZA();
							ValidateReply(closeReply, 101, 0, expectedCloseId, "Close file handle");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
				string errorText = request._tXb == null ? "" : request._tXb._Lpb();
				// _L5c is sent for every finished listing, whether it succeeded or failed, before
				// the job-id-gated completion callback.
				_statusHandler._L5c(request._Hgb, 1, "", request._pEA, request._5Kc);

				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					_statusHandler._LBb(request._Hgb, errorCode, errorText, request._5Kc);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// The link path travels in _5Kc and the target comes back in _NqB. With async set, the
		/// method returns "" without waiting.
		/// </summary>
		public string ReadLinkSync(string linkPath, bool async)
		{
			SftpRequest request = CreateRequest(21);
			request._5Kc = linkPath;
			if (async)
			{
				return "";
			}
			WaitForRequest(request);
			return request._NqB;
		}

		/// <summary>
		/// Versions below 3 fail with 1103. A status reply with code 5 becomes error 1106.
		/// Otherwise, after the count, the first name in the reply is taken as the link target,
		/// using _6yb() as the encoding.
		/// </summary>
		private void ProcessReadLink(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						if (_protocolVersion < 3)
						{
							throw new CngException(1103, "Not supported for SFTP version " + _protocolVersion);
						}

						ByteBuffer3 readLinkPacket = FileTransferUtil.CreatePacket(19);
						readLinkPacket.WriteStringWithEncoding(request._5Kc, _6yb());

						int readLinkId = SendPacket(readLinkPacket);
						request._eeC(readLinkId);
						request._C4c = 2;
						goto case 2;

					case 2:
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 104, 5, expectedId, "Read link.");

							if (reply.GetInt32(5) == 5)
							{
								string message = "Cannot resolve symbol link \"" + request._5Kc + "\": link target does not exist.";
								throw new CngException(1106, message);
							}
							reply.ReadUInt32(); // count.
							request._NqB = reply.ReadStringWithEncoding(_6yb());

							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		// Opens a remote directory for internal use.
		public void OpenDirectory(string path)
		{
			SftpRequest request = CreateRequest(23);
			request._5Kc = path;
			WaitForRequest(request);
		}

		private void ProcessOpenDirectory(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						ByteBuffer3 openPacket = FileTransferUtil.CreatePacket(11);
						openPacket.WriteStringWithEncoding(request._5Kc, _6yb());

						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 2;
						goto case 2;

					case 2:
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 102, 0, expectedId, "Open remote directory");
							_directoryHandle = reply.ReadBlob();
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		// Opens a remote file for internal use; forWrite selects write access.
		public byte[] ReadFileBytesSync(string directory, string fileName, bool forWrite)
		{
			SftpRequest request = CreateRequest(24);
			request._5Kc = directory;
			request._pEA = fileName;
			request._GX = forWrite;
			WaitForRequest(request);
			return request._HYC;
		}

		private void ProcessOpenFile(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						ByteBuffer3 openPacket = FileTransferUtil.CreateOpenPacket(request._5Kc, request._pEA, request._GX ? 4 : 3, 0L, _protocolVersion, request._Je, request._NMB, request._cwb, "\\", _Kv().GetEncoding());

						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 102, 0, expectedId, "Open remote file");
							request._HYC = reply.ReadBlob();
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		// Closes the directory handle opened by OpenDirectory.
		public void CloseDirectoryHandleSync()
		{
			SftpRequest request = CreateRequest(25);
			request._HYC = _directoryHandle;
			WaitForRequest(request);
			_directoryHandle = null;
		}

		// Closes a remote handle for internal use.
		public void CloseHandleSync(byte[] handle)
		{
			SftpRequest request = CreateRequest(25);
			request._HYC = handle;
			WaitForRequest(request);
		}

		/// <summary>
		/// Sends the close for _HYC and finishes on a status 0 reply; any other code fails with
		/// 1103 through ValidateReply.
		/// </summary>
		private void ProcessCloseHandle(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
						closePacket.WriteBlob(request._HYC);

						int closeId = SendPacket(closePacket);
						request._eeC(closeId);
						request._C4c = 2;
						goto case 2;

					case 2:
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 101, 0, expectedId, "Close Handle");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		// utility.

		public string GetFileSystemStatsSync(bool async)
		{
			SftpRequest request = CreateRequest(16);
			request._5Kc = _remoteWorkingDirectory; // path.
			if (async)
			{
				return request._Hgb;
			}
			WaitForRequest(request);
			return "";
		}

		private void ProcessFileSystemStats(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						ByteBuffer3 statvfsPacket = FileTransferUtil.CreatePacket(200);
						statvfsPacket.WriteString("statvfs@openssh.com");
						statvfsPacket.WriteStringWithEncoding(request._5Kc, _6yb());

						int statvfsId = SendPacket(statvfsPacket);
						request._eeC(statvfsId);
						request._C4c = 2;
						goto case 2;

					case 2:
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedStatvfsId = request._FSC();
						ByteBuffer3 statvfsReply = request._HZA();
						try
						{
							ValidateReply(statvfsReply, 201, 0, expectedStatvfsId, "Statvfs");
							long blockSize = 0L;
							long blocks = 0L;
							long freeBlocks = 0L;

							statvfsReply.ReadUInt64(); // f_bsize

							blockSize = statvfsReply.ReadUInt64(); // f_frsize, the unit of the block counts
							blocks = statvfsReply.ReadUInt64();
							freeBlocks = statvfsReply.ReadUInt64();
							statvfsReply.ReadUInt64(); // f_bavail
							statvfsReply.ReadUInt64(); // f_files
							statvfsReply.ReadUInt64(); // f_ffree
							statvfsReply.ReadUInt64(); // f_favail
							statvfsReply.ReadUInt64(); // f_fsid
							statvfsReply.ReadUInt64(); // f_flag
							statvfsReply.ReadUInt64(); // f_namemax

							_freeSpace = blockSize * freeBlocks;
							_totalSpace = blockSize * blocks;
							request._C4c = 11;
							goto case 11;
						}
						catch (CngException statvfsEx)
						{
							// A failed query sets both totals to zero before the fallback or final
							// error.
							_freeSpace = _totalSpace = 0L;
							_statusHandler._8EA(statvfsEx.GetHashCode(), statvfsEx._Lpb());
							request._tXb = statvfsEx;
						}
						request._BXA();
						request._PMC();

						if (request._tXb != null)
						{
							request._C4c = 3;
						}
						else
						{
							request._C4c = 11;
							goto case 11;
						}
						goto case 3;

					case 3: // Fall back to space-available.
						ByteBuffer3 spacePacket = FileTransferUtil.CreatePacket(200);
						spacePacket.WriteString("space-available");
						spacePacket.WriteStringWithEncoding(request._5Kc, _6yb());

						int spaceId = SendPacket(spacePacket);
						request._eeC(spaceId);
						request._C4c = 4;
						goto case 4;

					case 4:
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedSpaceId = request._FSC();
						ByteBuffer3 spaceReply = request._HZA();
						try
						{
							ValidateReply(spaceReply, 201, 0, expectedSpaceId, "Query avaliable space");
							long bytesOnFilesystem = 0L;
							long bytesFree = 0L;
							long bytesAvailableToUser = 0L;
							long bytesAvailableOnFilesystem = 0L;

							bytesOnFilesystem = spaceReply.ReadUInt64();
							bytesFree = spaceReply.ReadUInt64();
							bytesAvailableToUser = spaceReply.ReadUInt64();
							bytesAvailableOnFilesystem = spaceReply.ReadUInt64();
							spaceReply.ReadUInt32(); // bytes-per-block

							// Prefers the bytes-free and bytes-on-filesystem fields, and falls
							// back to the other two when the preferred value is 0. For example, if
							// bytes-free is 0 and available-on-filesystem is 5,000, free space
							// becomes 5,000.
							_freeSpace = bytesFree > 0L ? bytesFree : bytesAvailableOnFilesystem;
							_totalSpace = bytesOnFilesystem > 0L ? bytesOnFilesystem : bytesAvailableToUser;
							// Clears the statvfs error, so a successful fallback finishes without
							// an error.
							request._tXb = null;
						}
						catch (CngException spaceEx)
						{
							_freeSpace = _totalSpace = 0L;
							request._tXb = spaceEx;
						}
						request._BXA();
						request._PMC();
						request._C4c = 11;
						goto case 11;

					// An error left over from the fallback is thrown into the shared catch, which
					// reports it and finishes the request.
					case 11:
						if (request._tXb != null)
						{
							throw request._tXb;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// Kind 3 is stepped by ProcessDownload; with async set, the job id is returned and later
		/// passes finish it.
		/// </summary>
		public string DownloadFileSync(bool async)
		{
			SftpRequest request = CreateRequest(3);
			if (async)
			{
				return request._Hgb;
			}

			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// With overwrite set, this queues kind 4, which opens the remote file at once. Otherwise
		/// it queues kind 5, which first stats the remote file and then writes from its current
		/// size.
		/// </summary>
		public string TransferFileSync(bool overwrite, bool async)
		{
			SftpRequest request = CreateRequest(overwrite ? 4 : 5);
			if (async)
			{
				return request._Hgb;
			}

			WaitForRequest(request);
			return "";
		}

		/// <summary>
		/// The states run 0 (prepare the local sink), 1 and 2 (stat for the size), 3 and 4 (open),
		/// 5 (send pipelined reads), 6 (take data), 7 and 8 (close), and 11 (clean up and report).
		/// </summary>
		private void ProcessDownload(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						try
						{
							// _mZA is the next remote offset to request, starting at the
							// configured start byte.
							request._mZA = request._FOA;
							// When an output stream was supplied, data goes to it and no local
							// file is opened; _d0A then takes _cHc()'s answer.
							if (request._ffB != null)
							{
								request._d0A = _statusHandler._cHc();
							}
							else if (request._aJ.Length > 0)
							{
								FileHandle localFile = new FileHandle(request._aJ);
								// Refuses to replace an existing file unless overwrite is on or a
								// start offset is set. It also refuses to resume (offset above 0)
								// into a file that does not exist.
								if (!request._NMB && localFile.Exists() && request._FOA == 0L)
								{
									string existsMessage = "Cannot download file: LocalFile exists and Overwrite is set to false.";
									throw new CngException(1108, existsMessage);
								}
								if (request._FOA > 0L && !localFile.Exists())
								{
									string missingMessage = "Cannot download file: LocalFile does not exist and StartByte > 0";
									throw new CngException(1107, missingMessage);
								}

								try
								{
									// The second argument is true unless overwrite is on and the
									// start offset is 0.
									request._ffB = new LocalFileWriter(request._aJ, (!request._NMB) || request._FOA > 0L);
								}
								catch (System.IO.IOException ioEx)
								{
									string createMessage = "Cannot create file: " + CngException._brA(ioEx);
									throw new CngException(306, createMessage);
								}
							}
						}
						catch (CngException setupEx)
						{
							// Calls _Eh before rethrowing the setup error, and ignores _Eh's own
							// errors so the setup error is the one reported.
							try
							{
								request._Eh();
							}
							catch (CngException)
							{
							}
							throw setupEx;
						}

						string[] listing = new string[]{""};
						_statusHandler._duB(request._Hgb, 1, request._aJ, request._pEA, request._5Kc, listing);

						// Resets the channel's start offset, so it applies to this download only.
						_startOffset = 0L;

						request._C4c = 1;
						goto case 1;

					case 1: // Get file attributes on remote path.
						string statPath = request._pEA;
						if (!statPath.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							statPath = FileTransferUtil.CombinePath(request._cwb, request._5Kc, statPath);
						}
						ByteBuffer3 statPacket = FileTransferUtil.CreatePacket(request._mHc ? (byte)PacketLstat : (byte)17);
						statPacket.WriteStringWithEncoding(statPath, _Kv().GetEncoding());
						if (_protocolVersion >= 4)
						{
							statPacket.WriteUInt32(0x0000ffff);
						}

						int statId = SendPacket(statPacket);
						request._eeC(statId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedStatId = request._FSC();
						ByteBuffer3 statReply = request._HZA();
						ValidateReply(statReply, 105, 0, expectedStatId, "Get file properties");

						request._XYC = new FileStat(statReply, _protocolVersion);

						if (request._XYC != null)
						{
							// _jyA, the expected total, is taken from the stat size; 0 is handled
							// specially by the read loop and the progress figure.
							request._jyA = request._XYC._lSc;
						}

						request._BXA();
						request._PMC();
						request._C4c = 3;
						goto case 3;

					case 3: // Open remote file for reading.
						ByteBuffer3 openPacket = FileTransferUtil.CreateOpenPacket(request._5Kc, request._pEA, 3, request._FOA, _protocolVersion, request._Je, request._NMB, request._cwb, "\\", _Kv().GetEncoding());
						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 4;
						goto case 4;

					case 4: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedOpenId = request._FSC();
						ByteBuffer3 openReply = request._HZA();
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote file");
						request._jad = openReply.ReadBlob();

						request._BXA();
						request._PMC();
						request._C4c = 5;
						goto case 5;

					case 5: // Send read requests ahead, limited by the number of outstanding requests.
						// The condition reads as (outstanding below _3vb and _mZA below size) or
						// size equal to 0; a size of 0 sends one read per entry into this state.
						// Example: a size of 100,000 with 32,768-byte chunks sends reads at 0,
						// 32,768, 65,536 and 98,304, the last one 1,696 bytes long.
						while (request._DE() < request._3vb && request._mZA < request._jyA || request._jyA == 0L)
						{
							int chunkLength = (int)(request._5 < request._jyA - request._mZA ? request._5 : request._jyA - request._mZA);
							ByteBuffer3 readPacket = FileTransferUtil.CreateWritePacket(request._jad, request._mZA, chunkLength);
							int readId = SendPacket(readPacket);
							request._mZA += chunkLength;
							request._eeC(readId);
							if (request._jyA == 0L)
							{
								break;
							}
						}
						request._C4c = 6;
						goto case 6;

					case 6: // Receiving data.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedReadId = request._FSC();
						ByteBuffer3 readReply = request._HZA();
						// Accepts a data reply (103), or a status reply with code 0 or 1. A status
						// reply with code 1 moves the request to close.
						ValidateReply(readReply, 103, 1, expectedReadId, "Read remote file");
						request._BXA();
						request._PMC();
						bool[] cancel = null;

						if (readReply.GetByte(0) == 103)
						{
							bool limitReached = false;

							int dataLength = readReply.ReadUInt32();
							byte[] data = readReply.ReadBytes(dataLength);
							// With a limit set, data that would pass it is cut. For example, with
							// a limit of 50,000, 40,000 bytes received and 32,768 arriving, 10,000
							// bytes are kept and the transfer ends.
							if (request._RzA > 0L && data.Length + request._t8c > request._RzA)
							{
								data = ByteArrayHelper._xgA(data, 0, (int)(request._RzA - request._t8c));
								limitReached = true;
							}
							request._t8c += data.Length;

							// Write it to the local output if there is one.
							ByteStream output = request._ffB;
							if (output != null)
							{
								try
								{
									// In transfer mode 1, when NeedsReplacement is true for the
									// marker and newline bytes, WriteReplaced writes the data in
									// place of a direct _SV call.
									if (request._Je == 1 && FileTransferUtil.NeedsReplacement(request._ijc, request._dV))
									{
										FileTransferUtil.WriteReplaced(output, data, request._dV, request._ijc);
									}
									else
									{
										output._SV(data);
									}
								}
								catch (System.IO.IOException writeError)
								{
									throw new CngException(writeError);
								}
							}

							// Example: 65,536 bytes of 100,000 gives 65. The value is -1 when the
							// size is unknown (0).
							int percent = request._jyA != 0L ? (int)(((double)request._t8c / (double) request._jyA) * 100d) : -1;
							// cancel[0] starts as limitReached, so reaching the limit stops the
							// transfer the same way a cancel from the status handler would.
							cancel = new bool[] {limitReached};
							_statusHandler._5xb(request._Hgb, 1, request._aJ, request._pEA, request._5Kc, request._t8c, percent, data, cancel);
						}
						else if (GetPacketType(readReply) == 101 && readReply.GetInt32(5) == 1)
						{
							request._C4c = 7;
							goto case 7;
						}

						// Waits until every pipelined read has been answered before deciding
						// whether to stop or send more.
						if (request._DE() != 0)
						{
							break;
						}

						// Stops when cancelled, at the limit, or once every byte up to the stat
						// size has been requested; otherwise another batch of reads is sent.
						if (cancel[0] || request._mZA == request._jyA)
						{
							request._C4c = 7;
						}
						else
						{
							request._C4c = 5;
							goto case 5;
						}
						goto case 7;

					case 7: // Closing handle.
						ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
						closePacket.WriteBlob(request._jad);

						int closeId = SendPacket(closePacket);
						request._eeC(closeId);
						request._C4c = 8;
						goto case 8;

					case 8: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedCloseId = request._FSC();
							ByteBuffer3 closeReply = request._HZA();
							ValidateReply(closeReply, 101, 0, expectedCloseId, "Close file handle");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				// _Eh runs on both success and failure, before any status callback.
				request._Eh();
				if (request._tXb != null)
				{
					// After a 1103 failure on a download that started at offset 0, the local file
					// at _aJ is deleted.
					if (request._tXb._iTB() == 1103 && request._FOA == 0L)
					{
						FileHandle file = new FileHandle(request._aJ);
						file.Delete();
					}
				}
				_statusHandler._L5c(request._Hgb, 1, request._aJ, request._pEA, request._5Kc);

				// Remote times are copied to the local file only when preserving times was
				// requested and stat attributes were received.
				if (request._fmC && request._XYC != null)
				{
					ApplyLocalFileTimes(request._aJ, request._XYC._VgB, request._XYC._K9c, request._XYC._JcC);
				}

				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
					string errorText = request._tXb == null ? "" : request._tXb._Lpb();
					_statusHandler._yjc(request._Hgb, errorCode, errorText, request._aJ, request._pEA, request._5Kc);
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// Kind 4 opens the remote file directly. Kind 5 stats it first and writes from the remote
		/// size. Setup in state 0 ends with break, so the first network step starts on the next
		/// ProcessRequests pass. The later states run 5 (send pipelined writes), 6 (take
		/// acknowledgements), 7 and 8 (close), then 9 and 10 to copy local times when requested.
		/// </summary>
		private void ProcessUpload(SftpRequest request)
		{
			try
			{
				if (request._tXb != null)
				{
					throw request._tXb;
				}

				int state = request._C4c;
				switch (state)
				{
					case 0:
						long[] fileLength = new long[1];
						ByteStream localStream = null;
						try
						{
							// A local file is opened only when no input stream was supplied;
							// fileLength[0] receives its length.
							if (request._n2B == null)
							{
								localStream = LocalFileOpener._PeB(request._aJ, fileLength, request._FOA);
							}
						}
						catch (CngException openEx)
						{
							if (localStream != null)
							{
								try
								{
									localStream._5LA();
								}
								catch (System.IO.IOException)
								{
								}
							}
							throw openEx;
						}

						request._mZA = request._FOA;

						if (request._yOb == 4)
						{
							request._C4c = 3;
						}
						else if (request._yOb == 5)
						{
							request._C4c = 1;
						}

						try
						{
							if (request._n2B != null)
							{
								try
								{
									if (request._FOA > 0L)
									{
										// Skips past the start offset in a supplied stream. If the
										// skip fails, error 305 is reported but the upload goes
										// on.
										request._n2B._ju(request._FOA);
									}
								}
								catch (System.IO.IOException)
								{
									_statusHandler._8EA(305, "Failed to skip '" + request._FOA + "' bytes for upload stream.");
								}

								request._d0A = _statusHandler._cHc();

								try
								{
									if (request._yOb == 4)
									{
										// For kind 4 the total includes the start offset, because
										// _Ob starts counting at that offset.
										request._jyA = request._n2B._nfb() + request._FOA;
									}
									else
									{
										request._jyA = request._n2B._nfb();
									}
								}
								catch (Exception)
								{
								}
							}
							else
							{
								request._n2B = localStream;
								request._d0A = true;

								if (request._yOb == 4)
								{
									// Example: a 10,000-byte file with offset 1,000. Kind 4 counts
									// from 1,000 up to a total of 10,000; kind 5 expects a total
									// of 9,000, the bytes left after the offset.
									request._jyA = fileLength[0];
								}
								else
								{
									request._jyA = fileLength[0] - request._FOA;
								}
							}

							if (request._yOb == 4)
							{
								request._Ob = request._FOA;
							}
						}
						catch (CngException streamEx)
						{
							try
							{
								request._Eh();
							}
							catch (CngException)
							{
							}
							throw streamEx;
						}

						string[] listing = new string[]{""};
						_statusHandler._duB(request._Hgb, 0, request._aJ, request._pEA, request._5Kc, listing);
						break;

					case 1: // Get properties of the remote file.
						string statPath = request._pEA;
						if (!statPath.StartsWith(FileTransferUtil.NormalizeRootSeparator(request._cwb, "\\"), StringComparison.Ordinal))
						{
							statPath = FileTransferUtil.CombinePath(request._cwb, request._5Kc, request._pEA);
						}
						ByteBuffer3 statPacket = FileTransferUtil.CreatePacket(17);
						statPacket.WriteStringWithEncoding(statPath, _Kv().GetEncoding());
						if (_protocolVersion >= 4)
						{
							statPacket.WriteUInt32(0x0000ffff); // Attribute flags.
						}

						int statId = SendPacket(statPacket);
						request._eeC(statId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedStatId = request._FSC();
						ByteBuffer3 statReply = request._HZA();
						try
						{
							ValidateReply(statReply, 105, 0, expectedStatId, "Get file properties");
							// A failed stat is ignored; without attributes, the append starts at
							// the local start offset instead of the remote size.
							request._XYC = new FileStat(statReply, _protocolVersion);
						}
						catch (CngException)
						{
						}

						request._BXA();
						request._PMC();
						request._C4c = 3;
						goto case 3;

					case 3: // Open remote file.
						ByteBuffer3 openPacket = FileTransferUtil.CreateOpenPacket(request._5Kc, request._pEA, request._yOb, request._FOA, _protocolVersion, request._Je, request._NMB, request._cwb, "\\", _Kv().GetEncoding());

						int openId = SendPacket(openPacket);
						request._eeC(openId);
						request._C4c = 4;
						goto case 4;

					case 4: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedOpenId = request._FSC();
						ByteBuffer3 openReply = request._HZA();
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote file");
						request._jad = openReply.ReadBlob();

						if (request._yOb == 5 && request._XYC != null)
						{
							request._mZA = request._XYC._lSc; // Append from the remote end of file.
						}

						_startOffset = 0L;

						request._BXA();
						request._PMC();
						request._C4c = 5;
						goto case 5;

					case 5: // Send write requests ahead, limited by the number of outstanding requests.
						while (request._DE() < request._3vb)
						{
							// In resume mode (_CRc, from _resumeTransfers), a timer of _kbb is
							// armed. While _O4b._y2C reports time left, an empty read retries
							// instead of ending the upload.
							if (request._CRc && request._O4b == null)
							{
								request._O4b = new TimeValue()._rbb(request._kbb);
							}

							request._w7b = new byte[request._5];
							try
							{
								int bytesRead = request._n2B._yzb(request._w7b, 0, request._w7b.Length);
								// End of input: if nothing is outstanding the request goes
								// straight to close; otherwise the remaining acknowledgements are
								// collected first.
								if (bytesRead <= 0)
								{
									if (request._CRc && request._O4b._y2C(TimeValue._dic()) > 0)
									{
										continue;
									}

									if (request._DE() == 0)
									{
										request._C4c = 7;
										goto case 7;
									}
									request._C4c = 6;
									goto case 6;
								}

								ByteBuffer3 dataPacket = FileTransferUtil.CreateDataPacket(request._jad, request._mZA, request._w7b, 0, bytesRead, request._Je, request._ijc, request._dV);
								int dataId = SendPacket(dataPacket);
								request._eeC(dataId);
								request._mZA += bytesRead;
								request._Ob += bytesRead;
							}
							catch (System.IO.IOException readError)
							{
								throw new CngException(readError);
							}
						}
						request._C4c = 6;
						goto case 6;

					case 6: // Receiving confirmation of written data.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}

						int expectedWriteId = request._FSC();
						ByteBuffer3 writeReply = request._HZA();
						ValidateReply(writeReply, 101, 0, expectedWriteId, "Write remote file");
						request._BXA();
						request._PMC();
						// Example: 4,096 of 16,384 gives 25. The value is -1 when the total is 0
						// or in resume mode.
						int percent = request._jyA == 0L || request._CRc ? -1 : (int)(((double)request._Ob / (double)request._jyA) * 100d);
						bool[] cancel = new bool[1];
						_statusHandler._5xb(request._Hgb, 0, request._aJ, request._pEA, request._5Kc, request._Ob, percent, request._w7b, cancel);
						if (request._CRc)
						{
							request._O4b = new TimeValue()._rbb(request._kbb);
						}

						if (request._DE() != 0)
						{
							break;
						}

						// Outside resume mode, the upload ends when all counted bytes are
						// acknowledged. In resume mode it ends only by cancel or at end of input.
						if (cancel[0] || (request._Ob == request._jyA && !request._CRc))
						{
							request._C4c = 7;
						}
						else
						{
							request._C4c = 5;
							goto case 5;
						}
						goto case 7;

					case 7: // Closing handle.
						ByteBuffer3 closePacket = FileTransferUtil.CreatePacket(PacketClose);
						closePacket.WriteBlob(request._jad);

						int closeId = SendPacket(closePacket);
						request._eeC(closeId);
						request._C4c = 8;
						goto case 8;

					case 8: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
							break;
						}
						int expectedCloseId = request._FSC();
						ByteBuffer3 closeReply = request._HZA();
						ValidateReply(closeReply, 101, 0, expectedCloseId, "Close file handle");
						request._BXA();
						request._PMC();

						if (GetPacketType(closeReply) != 101)
						{
							break;
						}

						if (request._fmC)
						{
							// Clears the handle, so BuildSetTimesPacket sets the times by path on
							// the closed file.
							request._jad = null;
							request._C4c = 9;
						}
						else
						{
							request._C4c = 11;
							break;
						}
						goto case 9;

					case 9: // Put the local file times on the remote file.
						ByteBuffer3 timesPacket = BuildSetTimesPacket(request);
						int timesId = SendPacket(timesPacket);
						request._eeC(timesId);
						request._C4c = 10;
						goto case 10;

					case 10: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedTimesId = request._FSC();
							ByteBuffer3 timesReply = request._HZA();
							ValidateReply(timesReply, 101, 0, expectedTimesId, "Set file properties");
							request._BXA();
							request._PMC();
							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				request._Eh();

				_statusHandler._L5c(request._Hgb, 0, request._aJ, request._pEA, request._5Kc);

				if (!ByteArrayHelper._fwA(request._Hgb))
				{
					int errorCode = request._tXb == null ? 0 : request._tXb._iTB();
					string errorText = request._tXb == null ? "" : request._tXb._Lpb();
					// Kind 5 and kind 4 each report completion through their own callback.
					if (request._yOb == 5)
					{
						_statusHandler._vrB(request._Hgb, errorCode, errorText, request._aJ, request._pEA, request._5Kc);
					}

					if (request._yOb == 4)
					{
						_statusHandler._BTA(request._Hgb, errorCode, errorText, request._aJ, request._pEA, request._5Kc);
					}
				}

				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// Reads absolute byte 0, so the result does not depend on how far the packet has been
		/// read.
		/// </summary>
		protected internal byte GetPacketType(ByteBuffer3 packet)
		{
			return packet.GetByte(0);
		}

		/// <summary>
		/// Writes the request id at offset 5, after the 4-byte length and the type byte, followed
		/// by the code, the UTF-8 message from GetErrorMessage, and the language tag. In the server
		/// role SendPacket does not renumber packets, so this id is the one sent.
		/// </summary>
		private void SendStatus(int requestId, int status)
		{
			string message = FileTransferUtil.GetErrorMessage(status);
			ByteBuffer3 statusPacket = FileTransferUtil.CreatePacket(101);
			statusPacket.SetUInt32(5, requestId);
			statusPacket.WriteUInt32(status);
			statusPacket.WriteStringWithEncoding(message, "UTF-8");
			statusPacket.WriteString(_languageTag);
			SendPacket(statusPacket);
		}

		/// <summary>
		/// Agrees on the lower of the client's version and _requestedVersion, treating 0 or a
		/// negative value as 1; for example, a client offering 6 against a requested 3 gets 3.
		/// Above version 3, the reply also advertises this side's newline bytes as an extension
		/// pair.
		/// </summary>
		private void HandleInit(ByteBuffer3 packet)
		{
			int clientVersion = packet.ReadUInt32();
			if (clientVersion <= 0)
			{
				clientVersion = 1;
			}
			this._serverSessionVersion = System.Math.Min(clientVersion, _requestedVersion);

			_Kv()._uEA("Negotiated SFTP protocol draft version: " + _serverSessionVersion);

			ByteBuffer3 versionPacket = FileTransferUtil.CreatePacket(PacketVersion);
			versionPacket.WriteUInt32(_serverSessionVersion);
			if (_serverSessionVersion > 3)
			{
				versionPacket.WriteString("newline");
				versionPacket.WriteString(ByteArrayHelper._gVc(_newline));
			}
			SendPacket(versionPacket);
		}

		private void HandleRealPath(ByteBuffer3 packet)
		{
		}

		/// <summary>
		/// The handler fills handle[0] and status[0]. Status 0 sends the handle back; any other
		/// code sends a status reply. With no handler, status stays 0 and an empty handle string is
		/// returned.
		/// </summary>
		private void HandleOpenDirectory(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");

			string[] handle = new string[]{""};
			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._ywB(path, handle, status);
			}

			if (status[0] == 0)
			{
				ByteBuffer3 handlePacket = FileTransferUtil.CreatePacket(102);
				handlePacket.SetUInt32(5, requestId);
				handlePacket.WriteString(handle[0]);
				SendPacket(handlePacket);
				return;
			}
			SendStatus(requestId, status[0]);
		}

		private void HandleReadDirectory(ByteBuffer3 packet)
		{
		}

		/// <summary>
		/// Replies with the status the handler set, or 0 when there is no handler.
		/// </summary>
		private void HandleClose(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string handle = packet.ReadStringDefault();

			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._rFc(handle, status);
			}
			SendStatus(requestId, status[0]);
		}

		/// <summary>
		/// Flags default to 0xffff for version 3 and below, whose stat packets carry none. For
		/// fstat, isHandle is true and the string read as path holds the handle.
		/// </summary>
		private void HandleStat(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");
			int flags = 0x0000ffff;
			if (_serverSessionVersion > 3)
			{
				flags = packet.ReadUInt32();
			}

			bool isHandle = GetPacketType(packet) == PacketFstat;
			int[] status = new int[1];
			FileStat attributes = new FileStat();
			if (_fileEventHandler != null)
			{
				_fileEventHandler._Jyc(path, isHandle, flags, attributes, status);
			}

			if (status[0] == 0)
			{
				ByteBuffer3 attrsPacket = FileTransferUtil.CreatePacket(105);
				attrsPacket.SetUInt32(5, requestId);
				attributes._AwA(attrsPacket, _serverSessionVersion);
				SendPacket(attrsPacket);
				return;
			}
			SendStatus(requestId, status[0]);
		}

		private void HandleRemove(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");
			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._Y9b(path, status);
			}
			SendStatus(requestId, status[0]);
		}

		/// <summary>
		/// From version 4 on, a flags word follows the two paths and is passed through to the
		/// handler.
		/// </summary>
		private void HandleRename(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string oldPath = packet.ReadStringWithEncoding("UTF-8");
			string newPath = packet.ReadStringWithEncoding("UTF-8");
			int flags = 0;
			if (_serverSessionVersion > 3)
			{
				flags = packet.ReadUInt32();
			}

			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._7d(oldPath, newPath, flags, status);
			}
			SendStatus(requestId, status[0]);
		}

		private void HandleRemoveDirectory(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");

			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._ES(path, status);
			}
			SendStatus(requestId, status[0]);
		}

		/// <summary>
		/// Attributes follow the path, laid out for the agreed version, and are parsed before the
		/// handler is called.
		/// </summary>
		private void HandleMakeDirectory(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");

			FileStat attributes = new FileStat(packet, _serverSessionVersion);
			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._pHc(path, attributes, status);
			}
			SendStatus(requestId, status[0]);
		}

		private void HandleSetStat(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");
			bool isHandle = GetPacketType(packet) == PacketFsetStat;

			FileStat attributes = new FileStat(packet, _serverSessionVersion);
			int[] status = new int[1];
			if (_fileEventHandler != null)
			{
				_fileEventHandler._YnA(path, isHandle, attributes, status);
			}
			SendStatus(requestId, status[0]);
		}

		/// <summary>
		/// Version 5 and above put a desired-access word before the flags; earlier versions leave
		/// it at 0.
		/// </summary>
		private void HandleOpen(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string path = packet.ReadStringWithEncoding("UTF-8");
			int desiredAccess = 0;
			if (_serverSessionVersion >= 5)
			{
				desiredAccess = packet.ReadUInt32();
			}
			int flags = packet.ReadUInt32();
			FileStat attributes = new FileStat(packet, _serverSessionVersion);
			int[] status = new int[1];
			string[] handle = new string[]{""};
			if (_fileEventHandler != null)
			{
				_fileEventHandler._v2C(path, desiredAccess, flags, attributes, handle, status);
			}

			if (status[0] == 0)
			{
				ByteBuffer3 handlePacket = FileTransferUtil.CreatePacket(102);
				handlePacket.SetUInt32(5, requestId);
				handlePacket.WriteString(handle[0]);
				SendPacket(handlePacket);
				return;
			}
			SendStatus(requestId, status[0]);
		}

		/// <summary>
		/// A length above 131,072 (MaxReadLength), or one that reads as negative because it is too
		/// large for an int, is cut to 131,072. This bounds the buffer allocated for each read.
		/// Only the first bytesRead bytes are returned, as a data reply.
		/// </summary>
		private void HandleRead(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string handle = packet.ReadStringDefault();
			long offset = packet.ReadUInt64();
			int length = packet.ReadUInt32();
			if (length < 0 || length > MaxReadLength)
			{
				length = MaxReadLength;
			}
			int[] status = new int[1];
			byte[] buffer = new byte[length];
			int bytesRead = _fileEventHandler == null ? 0 : _fileEventHandler._iKB(handle, offset, length, buffer, status);

			if (status[0] == 0)
			{
				ByteBuffer3 dataPacket = FileTransferUtil.CreatePacket(103);
				dataPacket.SetUInt32(5, requestId);
				dataPacket.WriteBlobRange(buffer, 0, bytesRead);
				SendPacket(dataPacket);
				return;
			}
			SendStatus(requestId, status[0]);
		}

		/// <summary>
		/// Passes the handle, data and offset to the handler and replies with its status, or 0 when
		/// there is no handler.
		/// </summary>
		private void HandleWrite(ByteBuffer3 packet)
		{
			int requestId = packet.ReadUInt32();
			string handle = packet.ReadStringDefault();
			long offset = packet.ReadUInt64();
			byte[] data = packet.ReadBlob();
			int[] status = new int[1];

			if (_fileEventHandler != null)
			{
				_fileEventHandler._H0b(handle, data, offset, status);
			}
			SendStatus(requestId, status[0]);
		}

		private void HandleExtended(ByteBuffer3 packet)
		{
		}

		// *** private methods ***

		private bool ProcessWriteChunk(SftpRequest request)
		{
			bool ready = true;
			int state = request._C4c;
			switch (state)
			{
				case 0:
					if (request._jad == null)
					{
						request._C4c = 1;
						goto case 1;
					}

					request._C4c = 3;
					goto case 3;

				case 1: // Re-open.
					ByteBuffer3 openPacket = FileTransferUtil.BuildOpenPacket(request._5Kc, request._pEA, request._yOb, request._mZA, _protocolVersion, _transferMode, 2, _windowsPathStyle, "\\", _Kv().GetEncoding());
					int openId = SendPacket(openPacket);
					request._eeC(openId);
					request._C4c = 2;
					break;

				case 2: // Get result.
					if (request._ddb() == 0)
					{
						ready = false;
						break;
					}
					int expectedOpenId = request._FSC();
					bool opened = true;
					ByteBuffer3 openReply = request._HZA();
					try
					{
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote file");
					}
					catch (CngException openEx)
					{
						opened = false;
						// A failed open drops any cached handle for the file and tries again from
						// state 1; the sixth failure in a row is thrown.
						request._pt++;
						InvalidateCachedHandle(request._5Kc, request._pEA);
						if (request._pt > 5)
						{
							throw openEx;
						}
					}
					if (opened)
					{
						request._pt = 0;
						request._jad = openReply.ReadBlob();
					}
					request._BXA();
					request._PMC();
					if (opened)
					{
						request._C4c = 3;
					}
					else
					{
						request._C4c = 1;
					}

					if (!opened)
					{
						break;
					}

					// Caches the new handle under directory + fileName with the write flag false,
					// so the next CreateWriteRequest for the same file skips the open.
					CacheHandle(request._5Kc + request._pEA, false, request._jad);
					break;

				case 3: // Send write requests ahead.
					// At most five writes are in flight. For example, an _hLb of 100,000 with
					// 32,768-byte chunks sends three 32,768-byte writes and one of 1,696 bytes,
					// taken from _w7b at offset _Ob.
					while (request._DE() < 5 && request._Ob < request._hLb)
					{
						try
						{
							int chunkLength = request._hLb - (int)request._Ob > _maxChunkSize ? _maxChunkSize : request._hLb - (int)request._Ob;
							ByteBuffer3 dataPacket = FileTransferUtil.CreateDataPacket(request._jad, request._mZA, request._w7b, (int)request._Ob, chunkLength, _transferMode, _textMarker, _newline);
							int dataId = SendPacket(dataPacket);
							request._mZA += chunkLength;
							request._Ob += chunkLength;
							request._eeC(dataId);
						}
						catch (System.IO.IOException)
						{
						}
					}
					request._C4c = 4;
					break;

				case 4: // Receiving confirmation.
					if (request._ddb() == 0)
					{
						ready = false;
					}
					else
					{
						int expectedId = request._FSC();
						// When the queued reply's id is higher than the one _FSC() expects, the
						// step reports not ready and leaves that reply for later.
						if (expectedId < request._HZA().GetInt32(1))
						{
							ready = false;
						}
						else
						{
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 101, 0, expectedId, "Write remote file");
							request._BXA();
							request._PMC();
							int percent = -1;
							bool[] cancel = new bool[1];
							try
							{
								// The transfer total and path are visible to the status handler
								// only during this callback; the finally block resets them even if
								// the callback throws.
								_currentTransferTotal = request._W0c;
								_currentTransferPath = request._5Kc;
								_statusHandler._5xb(request._Hgb, 0, request._aJ, request._pEA, request._5Kc, request._Ob, percent, request._w7b, cancel);
							}
							finally
							{
								_currentTransferTotal = 0;
								_currentTransferPath = "";
							}

							if (request._DE() == 0)
							{
								if (request._Ob == request._hLb)
								{
									request._C4c = 99;
									RemoveRequest(request);
								}
								else
								{
									request._C4c = 3;
								}
							}
						}
					}
					break;
			}
			return ready;
		}

		/// <summary>
		/// Works like ProcessWriteChunk but for reads. Data goes into the caller's buffer at _t8c,
		/// the handle is cached in read mode, and the request ends when all bytes arrive or all
		/// have been requested.
		/// </summary>
		private bool ProcessReadChunk(SftpRequest request)
		{
			bool ready = true;
			int state = request._C4c;
			switch (state)
			{
				case 0:
					if (request._jad == null)
					{
						request._C4c = 1;
						goto case 1;
					}
					request._C4c = 3;
					goto case 3;

				case 1: // Re-open.
					ByteBuffer3 openPacket = FileTransferUtil.CreateOpenPacket(request._5Kc, request._pEA, request._yOb, request._mZA, _protocolVersion, _transferMode, _overwriteExisting, _windowsPathStyle, "\\", _Kv().GetEncoding());
					int openId = SendPacket(openPacket);
					request._eeC(openId);
					request._C4c = 2;
					break;

				case 2: // Get result.
					if (request._ddb() == 0)
					{
						ready = false;
						break;
					}
					int expectedOpenId = request._FSC();
					bool opened = true;
					ByteBuffer3 openReply = request._HZA();
					try
					{
						ValidateReply(openReply, 102, 0, expectedOpenId, "Open remote file");
					}
					catch (CngException openEx)
					{
						opened = false;
						InvalidateCachedHandle(request._5Kc, request._pEA);
						request._pt++;
						if (request._pt > 5)
						{
							throw openEx;
						}
					}
					if (opened)
					{
						request._pt = 0;
						request._jad = openReply.ReadBlob();
					}
					request._BXA();
					request._PMC();
					if (opened)
					{
						request._C4c = 3;
					}
					else
					{
						request._C4c = 1;
					}
					if (!opened)
					{
						break;
					}

					CacheHandle(request._5Kc + request._pEA, true, request._jad);
					break;

				case 3: // Send read requests ahead.
					while (request._DE() < 5 && request._mZA - request._W0c < request._hLb)
					{
						// Requests are bounded relative to the start offset _W0c. For example,
						// offset 1,000 with length 50,000 and 32,768-byte chunks sends reads at
						// 1,000 (32,768 bytes) and 33,768 (17,232 bytes).
						int chunkLength = (int)(_maxChunkSize < request._hLb + request._W0c - request._mZA ? _maxChunkSize : request._hLb + request._W0c - request._mZA);
						ByteBuffer3 readPacket = FileTransferUtil.CreateWritePacket(request._jad, request._mZA, chunkLength);
						int readId = SendPacket(readPacket);
						request._mZA += chunkLength;
						request._eeC(readId);
					}
					request._C4c = 4;
					break;

				case 4: // Receiving data.
					if (request._ddb() == 0)
					{
						ready = false;
					}
					else
					{
						int expectedId = request._FSC();
						if (expectedId < request._HZA().GetInt32(1))
						{
							ready = false;
						}
						else
						{
							ByteBuffer3 reply = request._HZA();
							ValidateReply(reply, 103, 1, expectedId, "Read remote file");

							if (reply.GetByte(0) == 103)
							{
								int dataLength = reply.ReadUInt32();
								// Replies are taken in id order because of the check above, so the
								// bytes land in the buffer in file order.
								reply.ReadBytesInto(request._w7b, request._t8c, dataLength);
								request._t8c += dataLength;
							}
							request._PMC();
							request._BXA();
							if (request._DE() == 0)
							{
								// Finishes when every requested byte has arrived, or when every
								// byte was requested but an accepted end status left _t8c short.
								if (request._t8c == request._hLb || request._mZA - request._W0c == request._hLb)
								{
									request._C4c = 99;
									RemoveRequest(request);
								}
								else
								{
									request._C4c = 3;
								}
							}
						}
					}
					break;
			}
			return ready;
		}

		/// <summary>
		/// Adds "/" to any path that does not end with it, unless _fwA holds for the path. For
		/// example, "dir" becomes "dir/".
		/// </summary>
		private string EnsureTrailingSlash(string path)
		{
			if (!ByteArrayHelper._fwA(path) && !path.EndsWith("/",  StringComparison.Ordinal))
			{
				return path + "/";
			}
			return path;
		}

		// realpath.
		private string ResolvePath(string path)
		{
			SftpRequest request = CreateRequest(22);
			request._5Kc = path;
			WaitForRequest(request);
			return request._5Kc;
		}

		private void ProcessResolvePath(SftpRequest request)
		{
			try
			{
				int state = request._C4c;
				switch (state)
				{
					case 0:
						ByteBuffer3 realPathPacket = FileTransferUtil.CreatePacket(16);
						realPathPacket.WriteStringWithEncoding(request._5Kc, _Kv().GetEncoding());
						// The control byte is written only when _Flb is 2 or 3.
						if (request._Flb == 2 || request._Flb == 3)
						{
							realPathPacket.WriteByte((byte)request._Flb);
						}

						int realPathId = SendPacket(realPathPacket);
						request._eeC(realPathId);
						request._C4c = 2;
						goto case 2;

					case 2: // Receiving confirmation.
						if (request._ddb() == 0)
						{
							_Kv()._cU();
						}
						else
						{
							int expectedId = request._FSC();
							ByteBuffer3 reply = request._HZA();
							// Accepts a name reply, or a status reply with code 0 or 2; a code of
							// 2 at offset 5 becomes error 1106 below.
							ValidateReply(reply, 104, 2, expectedId, "Canonicalize path");
							request._BXA();
							request._PMC();

							if (reply.GetInt32(5) == 2)
							{
								string message = "Cannot resolve path \"" + request._5Kc + "\": path does not exist.";
								throw new CngException(1106, message);
							}

							reply.ReadUInt32(); // count.
							request._5Kc = reply.ReadStringWithEncoding(_Kv().GetEncoding());
							if (!request._5Kc.EndsWith(PathSeparators._reA, StringComparison.Ordinal))
							{
								request._5Kc += PathSeparators._reA;
							}

							request._C4c = 11;
						}
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is CngException)
				{
					request._tXb = (CngException)ex;
				}
				else
				{
					request._tXb = new CngException(ex);
				}

				_statusHandler._y1A(request._Hgb, request._tXb._iTB(), request._tXb._Lpb(), request._aJ, request._pEA);
				request._C4c = 11;
			}

			// Request done, remove it.
			if (request._C4c == 11)
			{
				request._C4c = 99;
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// Finishes a kind-19 close queued by QueueCloseHandle once a reply has been delivered. A
		/// failing status throws out of ProcessRequests to the caller.
		/// </summary>
		private void ConfirmClose(SftpRequest request)
		{
			if (request._C4c == 2 && request._ddb() != 0)
			{
				ByteBuffer3 reply = request._HZA();
				ValidateReply(reply, 101, 0, request._FSC(), "Close file handle");
				request._BXA();
				request._PMC();
				RemoveRequest(request);
			}
		}

		/// <summary>
		/// Sets the times by handle from version 4 when a handle is held, and by path under the
		/// working directory otherwise. The attributes carry the local file's modified, accessed
		/// and created times. Any error goes to _8EA, and the packet built so far is returned,
		/// which is null if the failure came before CreatePacket.
		/// </summary>
		private ByteBuffer3 BuildSetTimesPacket(SftpRequest request)
		{
			ByteBuffer3 packet = null;
			try
			{
				if (_protocolVersion >= 4 && request._jad != null)
				{
					packet = FileTransferUtil.CreatePacket(PacketFsetStat);
					packet.WriteBlob(request._jad);
				}
				else
				{
					string remotePath = FileTransferUtil.CombinePath(_windowsPathStyle, _remoteWorkingDirectory, request._pEA);
					packet = FileTransferUtil.CreatePacket(PacketSetStat); // Remote path.
					packet.WriteStringWithEncoding(remotePath, _Kv().GetEncoding());
				}
				FileHandle localFile = new FileHandle(request._aJ);
				FileStat attributes = new FileStat();
				attributes._Xcc(0x00000038); // Flags, atime and mtime.
				attributes._IOC(localFile.GetLastModified());
				attributes._loC(localFile.GetLastAccessed());
				attributes._Axc(localFile.GetCreated());

				attributes._AwA(packet, _protocolVersion);
			}
			catch (Exception ex)
			{
				_statusHandler._8EA(1100, "Failed to set remote file times. (" + CngException._brA(ex) + ")");
			}
			return packet;
		}

		/// <summary>
		/// Zero or negative times are skipped. Each setter that fails is reported separately with
		/// 1100 and does not stop the others.
		/// </summary>
		private void ApplyLocalFileTimes(string path, long lastModified, long lastAccessed, long created)
		{
			FileHandle file = new FileHandle(path);
			if (lastModified > 0L)
			{
				try
				{
					file.SetLastModified(lastModified);
				}
				catch (Exception)
				{
					_statusHandler._8EA(1100, "Failed to set last modified time. (file: " + path + ")");
				}
			}

			if (lastAccessed > 0L)
			{
				try
				{
					file.SetLastAccessed(lastAccessed);
				}
				catch (Exception)
				{
					_statusHandler._8EA(1100, "Failed to set last accessed time. (file: " + path + ")");
				}
			}

			if (created > 0L)
			{
				try
				{
					file.SetCreated(created);
				}
				catch (Exception)
				{
					_statusHandler._8EA(1100, "Failed to set creation time. (file: " + path + ")");
				}
			}
		}

		// Synchronize output and mark this client busy while sending messages.
		private int SendPacket(ByteBuffer3 packet)
		{
			int requestId;
			lock (_syncRoot)
			{
				while (!_Kv()._AS())
				{
					if (_Kv() != null)
					{
						_Kv()._cU();
					}
				}
			}
			requestId = 0;

			try
			{
				// The length field excludes itself: a 13-byte packet gets 9.
				packet.SetUInt32(0, packet.GetLength() - 4);

				// Byte 4 is the type, right after the 4-byte length; the id goes at offset 5.
				if (_isClient && packet.GetByte(4) != 1)
				{
					requestId = ++_lastRequestId;
					packet.SetUInt32(5, requestId);
				}
				_Z1b(packet.GetRawBuffer(), 0, packet.GetLength());
			}
			finally
			{
				if (_isClient)
				{
					if (_Kv() is CommandContext)
					{
						((CommandContext)_Kv())._2wB(packet, true);
					}
					else
					{
						((SessionChannelV1)_Kv())._3RC(packet, true);
					}
				}
				else if (_fileEventHandler != null)
				{
					_fileEventHandler._FNb(packet, true);
				}

				lock (_syncRoot)
				{
					PlatformUtil.PulseAll(_syncRoot);
				}
			}
			return requestId;
		}

		/// <summary>
		/// Rewinds, then checks three things in order. First the id, skipped for type 2. Then the
		/// status: a status reply with code 0 or acceptedStatus passes, and any other code throws
		/// 1103. Last the type: any type other than expectedType or a status reply throws 1105. An
		/// acceptedStatus of -1 skips both the status and type checks. The read position ends after
		/// the id, or after the code for a status reply, which is where callers continue. Every
		/// reply is then passed to the observer with false.
		/// </summary>
		private void ValidateReply(ByteBuffer3 reply, int expectedType, int acceptedStatus, int expectedId, string operation)
		{
			reply.Rewind();
			int type = reply.ReadByte();
			try
			{
				if (type != 2)
				{
					int replyId = reply.ReadUInt32();
					if (replyId != expectedId)
					{
						string message = operation + " failed: received invalid response from server (expected response id " + expectedId + "; received " + replyId + ").";
						throw new CngException(1105, message);
					}
				}

				if (acceptedStatus != -1)
				{
					if (type == 101)
					{
						int status = reply.ReadUInt32();
						if (status != 0 && status != acceptedStatus)
						{
							string statusMessage = null;
							// Above version 2 the server's own message is used. For older
							// versions, the text comes from GetErrorMessage; for example, code 4
							// on "File delete" gives "File delete failed [4]: ..." with a final
							// period added.
							if (_protocolVersion > 2)
							{
								statusMessage = reply.ReadStringWithEncoding(_Kv().GetEncoding());
							}
							else
							{
								statusMessage = FileTransferUtil.GetErrorMessage(status);
							}

							string text = operation + " failed [" + status + "]";
							if (statusMessage != null && statusMessage.Length > 0)
							{
								text += ": " + statusMessage;
							}

							if (!text.EndsWith(".", StringComparison.Ordinal))
							{
								text += ".";
							}

							throw new CngException(1103, text);
						}
					}
					else if (type != expectedType)
					{
						string typeMessage = operation + " failed: received invalid response from server (expected response type " + expectedType + "; received " + type + ").";
						throw new CngException(1105, typeMessage);
					}
				}

				// Keeps calling _cU() until _CrB() turns positive before returning.
				while (_CrB() <= 0L)
				{
					if (_Kv() != null)
					{
						_Kv()._cU();
					}
				}
			}
			finally
			{
				if (_isClient)
				{
					if (_Kv() is CommandContext)
					{
						((CommandContext)_Kv())._2wB(reply, false);
					}
					else
					{
						((SessionChannelV1)_Kv())._3RC(reply, false);
					}
				}
				else if (_fileEventHandler != null)
				{
					_fileEventHandler._FNb(reply, false);
				}
			}
		}

		/// <summary>
		/// Initializes the SFTP channel on the given connection, negotiates the protocol version and resolves the
		/// initial working directory.
		/// </summary>
		/// <param name="owner"> the connection from which the channel is invoked. </param>
		/// <exception cref="CngException"> protocol error or working directory setup error </exception>
		public override void OnConnected(CommandContext owner)
		{
			base.OnConnected(owner);
			this._statusHandler = owner;
			this._syncRoot = owner.SyncRoot;

			owner.SetEncoding("UTF-8");

			_requests.Clear();
			_incomingPackets.Clear();
			_handleCache.Clear();

			InitializeSession(owner);

			if (_resolveRelativePaths)
			{
				try
				{
					_remoteWorkingDirectory = ResolvePath(EnsureTrailingSlash(_remoteWorkingDirectory));
				}
				catch (CngException ex)
				{
					// Keeps the original error code and adds the unresolved path to the message.
					string message = "Could not resolve initial remote path \"" + _remoteWorkingDirectory + "\": " + ex._Lpb();
					throw new CngException(ex._iTB(), message);
				}
			}
		}

		/// <summary>
		/// The request is queued as soon as it is created. Callers set any extra fields, such as
		/// _W7c or _NqB, right after this returns and before pumping ProcessRequests.
		/// </summary>
		public SftpRequest CreateRequest(int kind)
		{
			SftpRequest request = new SftpRequest();
			request._yOb = kind;
			ApplyOptions(request);

			AddRequest(request);

			return request;
		}

		/// <summary>
		/// Blanks the job id first, then pumps ProcessRequests until the request reaches state 99.
		/// An error stored on the finished request is thrown after it completes. A closed channel
		/// or a lost connection stops the wait, removes the request and rethrows.
		/// </summary>
		public void WaitForRequest(SftpRequest request)
		{
			request._Hgb = "";
			try
			{
				while (request._C4c != 99)
				{
					if (_xpB())
					{
						throw new CngException("Channel is closed.");
					}
					if (!_Kv()._QAC())
					{
						throw new CngException("Connection disconnected.");
					}

					ProcessRequests();
				}
			}
			catch (CngException ex)
			{
				RemoveRequest(request);
				throw ex;
			}

			if (request._tXb != null)
			{
				RemoveRequest(request);
				throw request._tXb;
			}
		}

		/// <summary>
		/// Takes a snapshot of the channel settings at creation, so later setter calls do not
		/// change a queued request. The exceptions are handlers that read channel fields directly,
		/// such as ProcessSetAttributes, ProcessWriteChunk and ProcessReadChunk. Streams and byte
		/// arrays are shared by reference with the channel.
		/// </summary>
		public void ApplyOptions(SftpRequest request)
		{
			request._CRc = _resumeTransfers;
			request._9V = _caseSensitiveFilter;
			request._NMB = _overwriteExisting;
			request._fmC = _preserveFileTimes;
			request._cwb = _windowsPathStyle;
			request._mHc = _followSymlinks;
			request._Tp = _requestedVersion; // protocol version.
			request._5 = _maxChunkSize;
			request._3vb = _maxOutstandingRequests;
			request._kbb = _keepAliveInterval;
			request._Je = _transferMode;
			request._RzA = _maxTransferBytes;
			request._qA = _patternSeparator;
			request._NwA = _dateFormat;
			request._aJ = _localFilePath; // local file.
			request._FOA = _startOffset;
			request._Flb = _realPathControl;
			request._5Kc = _remoteWorkingDirectory; // work directory.
			request._pEA = _remoteFilePath; // remote file.
			request._ffB = _outputStream;
			request._n2B = _inputStream;
			request._ijc = _textMarker;
			request._dV = _newline;
			request._C4c = 0; // First state.
			// Every request takes a job id from the status handler; WaitForRequest blanks it again
			// for synchronous calls.
			request._Hgb = _statusHandler._LCd(); // job id.
		}

		/// <summary>
		/// Starts the remote side with exec of _subsystemCommand when one is set, or with the sftp
		/// subsystem otherwise, and falls back to a shell if that request fails. It then sends init
		/// with _requestedVersion and waits for the first incoming packet. The lower of the
		/// requested and server versions becomes _protocolVersion; for example, requested 3 against
		/// a server's 6 gives 3.
		/// </summary>
		protected internal void InitializeSession(ChannelBase session)
		{
			session._UPA(this, null);

			try
			{
				if (!ByteArrayHelper._fwA(_subsystemCommand))
				{
					session._HvC(this, "exec", _subsystemCommand);
				}
				else
				{
					session._HvC(this, "subsystem", "sftp");
				}
			}
			catch (CngException)
			{
				session._uEA("Request for sftp subsystem failed; attempting fallback.");
				session._HvC(this, "shell", null);
			}

			ByteBuffer3 requestAcquisition = FileTransferUtil.CreatePacket(PacketInit);
			requestAcquisition.WriteUInt32(this._requestedVersion);
			int lRequestAcquisitionHandle = SendPacket(requestAcquisition);

			// Wait for the version reply.
			while (PendingPacketCount() == 0)
			{
				session._cU();
			}
			ByteBuffer3 incm = this.PeekPacket();
			RemoveFirstPacket();

			// The id check is skipped for type 2, so the 0 that SendPacket returned for init is
			// never compared.
			ValidateReply(incm, 2, 0, lRequestAcquisitionHandle, "FXP initialization");

			_protocolVersion = incm.ReadUInt32();
			_protocolVersion = System.Math.Min(_requestedVersion, _protocolVersion);

			if (_protocolVersion > 3)
			{
				// From version 4, the remaining bytes are read as name/value pairs. Reading stops
				// at the first "newline" pair, whose value replaces _newline.
				while (incm.GetPosition() < incm.GetLength())
				{
					string dhKey = incm.ReadStringDefault();
					string dhValue = incm.ReadStringDefault();
					if (dhKey.Equals("newline"))
					{
						_newline = ByteArrayHelper._v8c(dhValue);
						break;
					}
				}
			}

			session._uEA("Negotiated SFTP protocol draft version: " + _protocolVersion);
			_mk = true;
		}
	}

}
