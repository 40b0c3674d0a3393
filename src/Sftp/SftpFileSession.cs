/*
 * Runs an SFTP client over an SSH session channel, either by building and parsing SFTP packets
 * itself or, when useSftpChannel is set, by handing most calls to an SftpSession object. In the
 * direct path each public operation becomes a numbered action run by PerformAction, which allows
 * one action at a time under syncObject, reconnects or fails when disconnected, and at the end
 * restores the action field and rethrows the recorded error. Outgoing requests pass through
 * SendPacket, which fills in the length and the next request id; OnDataReceived reassembles
 * incoming bytes into whole packets in receivedPackets, and ReceivePacket takes them off the front
 * and checks id, type and status. Transfers run as lists of TransferJob objects fed from
 * transferQueue, either one request at a time or pipelined through a per-job queue whose marker
 * steps through stat, open, data, close and set-times states. Listener callbacks report file
 * starts, progress, completions, errors and directory entries.
 */
namespace Sftp
{
	internal class SftpFileSession : ISshChannel, ISftpOperationListener
	{
		public const int TransferModeAscii = 1;

		public const int ProtocolVersionTwo = 2;

		public const int ProtocolVersionThree = 3;

		/// <summary>
		/// Algorithm list sent in the check-file-handle request; CheckFileHash sends the variant
		/// without md5 when FIPS mode is on.
		/// </summary>
		public const string HashAlgorithmsAll = "sha256,sha224,sha384,sha512,sha1,md5";

		public const string HashAlgorithmsNoMd5 = "sha256,sha224,sha384,sha512,sha1";

		public const int TransferModeDefault = 1;

		/// <summary>
		/// Set during connect to the smaller of the requested and the server version; it decides
		/// request layouts later, such as the extra attribute words for 4 and above and the
		/// long-name field in listings for 3 and below.
		/// </summary>
		public int NegotiatedVersion;

		private int transferMode;

		/// <summary>
		/// True while one SendPacket call is writing to the channel; other senders pump
		/// ProcessEvents until it clears, so packets never interleave.
		/// </summary>
		private bool sending;

		/// <summary>
		/// Raised while SendAndReceive or ReceivePacket waits for a reply; it is cleared and
		/// syncObject pulsed in their finally blocks.
		/// </summary>
		private bool waiting;

		/// <summary>
		/// Set by Disconnect and cleared when a new action starts; transfer loops read it to stop
		/// taking queued files and to steer open jobs toward closing, and CheckInterrupted turns it
		/// into an error.
		/// </summary>
		private bool interrupted;

		/// <summary>
		/// Status code of the last STATUS reply that ReceivePacket parsed; callers that tolerate a
		/// status read it after SendAndReceive to tell a tolerated status from success.
		/// </summary>
		private int lastStatus;

		private int lastResponseId;

		/// <summary>
		/// Zero when idle; a nonzero value makes PerformAction refuse new work. OpenTransferJob and
		/// CreateOpenRequest also read it to choose the open mode, which is why CopyRemoteData sets
		/// it to 3 and 4 around its opens.
		/// </summary>
		private int currentAction;

		private SshChannel channel;

		private Runtime2.IDataStream localOutputStream;

		private Runtime2.IDataStream localInputStream;

		private long startOffset;

		private long transferredLimit;

		private int maxDataSize;

		/// <summary>
		/// Collects the 4-byte length prefix of an incoming packet, which may arrive split across
		/// several OnDataReceived calls.
		/// </summary>
		private byte[] lengthBuffer;

		private int lengthBytesRead;

		/// <summary>
		/// Body length taken from lengthBuffer; the body is copied into packetBuffer until
		/// packetBytesRead reaches it.
		/// </summary>
		private int packetLength;

		private byte[] packetBuffer;

		private int packetBytesRead;

		/// <summary>
		/// 0 while reading the length prefix, 1 while reading the body.
		/// </summary>
		private int receiveState;

		/// <summary>
		/// Incremented by SendPacket for every packet except INIT; right after a send it holds the
		/// id the reply must carry.
		/// </summary>
		private int requestId;

		/// <summary>
		/// Cached remote attributes; cleared when the remote file or the symlink option changes,
		/// and loaded again on demand by GetFileProperties.
		/// </summary>
		private IStringSink fileProperties;

		private bool resumeSupport;

		private bool allowBackslash;

		private bool preserveFileTime;

		private int protocolVersion = 3;

		private IFileTransferEvents listener;

		private bool realTimeUpload;

		private long freeSpace;

		private long totalSpace;

		/// <summary>
		/// When true, paths set while connected are sent through REALPATH so remotePath holds the
		/// server's canonical form.
		/// </summary>
		private bool resolveRemotePath = true;

		private string remotePath = "";

		private string remoteFile = "";

		private string pendingPath = "";

		private string localFile = "";

		private bool ignoreFileMaskCase = true;

		private SftpSession session;

		/// <summary>
		/// When true, PerformAction reports a failed action through the listener but does not
		/// rethrow it.
		/// </summary>
		private bool ignoreErrors;

		private bool symLinkAttrs;

		/// <summary>
		/// Whole incoming packets with the type byte already consumed, placed by OnDataReceived
		/// through InsertSorted and taken from index 0 by ReceivePacket.
		/// </summary>
		private Runtime2.ObjectList receivedPackets = new Runtime2.ObjectList();

		/// <summary>
		/// Handle of the open remote directory, or NoBytes when none is open; CloseRemoteHandle
		/// does nothing for NoBytes.
		/// </summary>
		private byte[] directoryHandle = ConnectionDefaults.NoBytes;

		private string fileTimeFormat = "";

		private CryptoException lastException;

		/// <summary>
		/// When true, most operations go straight to the SftpSession object instead of running an
		/// action in this class.
		/// </summary>
		private bool useSftpChannel;

		/// <summary>
		/// Raised while OpenSession builds a session so a concurrent caller waits rather than
		/// opening a second channel.
		/// </summary>
		private bool openingSession;

		private bool useServerFileTime;

		private Runtime2.ObjectList directoryEntries = new Runtime2.ObjectList();

		private bool ignoreMkdirPathErrors;

		private bool asyncTransfer = true;

		/// <summary>
		/// Byte count and write offset for the copy-data request, filled from the CopyRemoteData
		/// option string.
		/// </summary>
		private long copyLength;

		private long copyWriteOffset;

		/// <summary>
		/// Capacity of each job's request queue in the pipelined transfers; a full queue stops new
		/// requests until replies drain it.
		/// </summary>
		private int maxOutstandingPackets = 8;

		/// <summary>
		/// End-of-line bytes used for text-mode conversion; the server value can be replaced by the
		/// newline extension during version negotiation.
		/// </summary>
		private byte[] serverEol = ConnectionDefaults.DefaultServerEol;

		private byte[] localEol = ConnectionDefaults.DefaultLocalEol;

		private bool checkInterrupt = true;

		private int realTimeUploadAgeLimit = 1;

		/// <summary>
		/// Flat list of pairs, remote name first and local name second, as EnqueueTransfer adds
		/// them; consumers always remove two entries at a time.
		/// </summary>
		private Runtime2.ObjectList transferQueue = new Runtime2.ObjectList();

		/// <summary>
		/// Attributes of the directory entry being processed, set only while ReadDirectory handles
		/// that entry so listener code can read the Attr options.
		/// </summary>
		private IStringSink currentEntryAttributes;

		/// <summary>
		/// Upper bound on jobs open at the same time when files come from transferQueue.
		/// </summary>
		private int simultaneousTransferLimit = 5;

		/// <summary>
		/// Only the values 2 and 3 cause CanonicalizePath to append a control byte to the REALPATH
		/// request.
		/// </summary>
		private int realPathControlFlag = 1;

		private int timeout = 2000;

		private string[] ignoreEntries = new string[0];

		private string fileMaskDelimiter = "";

		private string excludeFileMask = "";

		private string sftpServerExec = "";

		private bool reconnectOnFailure = true;

		private bool normalizeRemotePath = true;

		private bool useFxpStat = true;

		private string copyDestination = "";

		/// <summary>
		/// Uses the owner as the event listener when it implements IFileTransferEvents, resets all
		/// state, then turns flow control off.
		/// </summary>
		public SftpFileSession(object owner, object context) : base(owner, context)
		{
			if (owner is IFileTransferEvents) {
				listener = (IFileTransferEvents)owner;
			}
			ResetState();
			SetFlowControlEnabled(false);
		}

		/// <summary>
		/// Returns every setting and piece of protocol state to its default and closes any attached
		/// local streams, ignoring close failures.
		/// </summary>
		private void ResetState()
		{
			NegotiatedVersion = 0;
			protocolVersion = 3;
			transferMode = 0;
			sending = false;
			waiting = false;
			interrupted = false;
			lastStatus = 0;
			lastResponseId = 0;
			currentAction = 0;
			channel = null;
			resolveRemotePath = true;
			// In direct mode this runs the change-directory action with an empty path; while
			// disconnected that leaves remotePath as ".".
			ChangeDirectory("");
			remoteFile = "";
			pendingPath = "";
			localFile = "";
			ignoreFileMaskCase = true;
			startOffset = 0L;
			transferredLimit = 0L;
			maxDataSize = 0;
			freeSpace = 0L;
			totalSpace = 0L;
			lengthBuffer = null;
			lengthBytesRead = 0;
			packetLength = 0;
			packetBuffer = null;
			packetBytesRead = 0;
			receivedPackets = new Runtime2.ObjectList();
			receiveState = 0;
			requestId = 0;
			directoryHandle = ConnectionDefaults.NoBytes;
			fileProperties = null;
			fileTimeFormat = "";
			directoryEntries = new Runtime2.ObjectList();
			resumeSupport = false;
			allowBackslash = false;
			asyncTransfer = true;
			preserveFileTime = false;
			maxOutstandingPackets = 8;
			serverEol = ConnectionDefaults.DefaultServerEol;
			localEol = ConnectionDefaults.DefaultLocalEol;
			realTimeUpload = false;
			checkInterrupt = true;
			realTimeUploadAgeLimit = 1;
			transferQueue = new Runtime2.ObjectList();
			simultaneousTransferLimit = 5;
			realPathControlFlag = 1;
			ignoreEntries = new string[0];
			fileMaskDelimiter = "";
			// Streams are closed and dropped so a later transfer cannot reuse one attached for an
			// earlier call.
			if (localOutputStream != null) {
				try {
					localOutputStream.Close();
				}
				catch (System.IO.IOException) {
				}
				localOutputStream = null;
			}
			if (localInputStream != null) {
				try {
					localInputStream.Close();
				}
				catch (System.IO.IOException) {
				}
				localInputStream = null;
			}
			// The length buffer is recreated and SetMaxDataSize reallocates packetBuffer, so no
			// partial packet survives a reset.
			lengthBuffer = new byte[4];
			SetBlockingInternal(true);
			SetAutoClose(true);
			SetMaxDataSize(32768);
			SetEncoding("UTF-8");
		}

		/// <summary>
		/// Keeps the listener in step with the event target whenever the new target implements
		/// IFileTransferEvents.
		/// </summary>
		public override void SetEventTarget(object target)
		{
			if (target is IFileTransferEvents) {
				listener = (IFileTransferEvents)target;
			}
			base.SetEventTarget(target);
		}

		public void RunAction(int action)
		{
			PerformAction(action);
		}

		public int GetCurrentAction()
		{
			return currentAction;
		}

		public void SetPendingPath(string path)
		{
			pendingPath = path;
		}

		public string GetPendingPath()
		{
			return pendingPath;
		}

		public Runtime2.ObjectList GetDirectoryEntries()
		{
			return directoryEntries;
		}

		/// <summary>
		/// True when no action is running.
		/// </summary>
		public bool IsIdle()
		{
			return currentAction == 0;
		}

		public void SetIgnoreFileMaskCase(bool value)
		{
			ignoreFileMaskCase = value;
		}

		public bool GetIgnoreFileMaskCase()
		{
			return ignoreFileMaskCase;
		}

		/// <summary>
		/// Clamps the data size to 4096..131072 and sizes the receive buffer 256 bytes larger, with
		/// a floor of 32768; 200000 gives 131072 and a 131328-byte buffer, while 1000 gives 4096
		/// and a 32768-byte buffer.
		/// </summary>
		public void SetMaxDataSize(int size)
		{
			maxDataSize = System.Math.Max(4096, System.Math.Min(size, 131072));
			int bufferSize = System.Math.Max(maxDataSize + 256, 32768);
			packetBuffer = new byte[bufferSize];
		}

		public int GetMaxDataSize()
		{
			return maxDataSize;
		}

		/// <summary>
		/// End-of-line values are kept as bytes; they are converted to ASCII bytes when set and
		/// decoded back when read.
		/// </summary>
		private string GetLocalEol()
		{
			return ByteUtil.DecodeText(localEol);
		}

		private void SetLocalEol(string value)
		{
			localEol = ByteUtil.GetAsciiBytes(value);
		}

		private string GetServerEol()
		{
			return ByteUtil.DecodeText(serverEol);
		}

		private void SetServerEol(string value)
		{
			serverEol = ByteUtil.GetAsciiBytes(value);
		}

		/// <summary>
		/// Only 0 and 1 are accepted; mode 1 turns on end-of-line conversion in transfers when the
		/// local and server sequences differ.
		/// </summary>
		public void SetTransferMode(int mode)
		{
			if (mode != 0 && mode != 1) {
				throw new CryptoException(202, "TransferMode must be either tmBinary or tmASCII.");
			}
			transferMode = mode;
		}

		public int GetTransferMode()
		{
			return transferMode;
		}

		/// <summary>
		/// The value is also passed to an existing session as its overwrite flag.
		/// </summary>
		public void SetResumeSupport(bool value)
		{
			resumeSupport = value;
			if (session != null) {
				session.SetOverwrite(value);
			}
		}

		public bool GetResumeSupport()
		{
			return resumeSupport;
		}

		public void SetLocalFile(string path)
		{
			localFile = path;
		}

		public string GetLocalFile()
		{
			return localFile;
		}

		/// <summary>
		/// Clears cached attributes so the next GetFileProperties call queries the new file.
		/// </summary>
		public void SetRemoteFile(string path)
		{
			if (useSftpChannel) {
				session.SetRemoteTarget(path);
			}
			else {
				remoteFile = path;
			}
			fileProperties = null;
		}

		public string GetRemoteFile()
		{
			if (useSftpChannel) {
				return session.GetRemoteTarget();
			}
			return remoteFile;
		}

		public long GetStartOffset()
		{
			return startOffset;
		}

		public void SetStartOffset(long offset)
		{
			startOffset = offset;
		}

		public long GetTransferredLimit()
		{
			return transferredLimit;
		}

		public void SetTransferredLimit(long limit)
		{
			transferredLimit = limit;
		}

		public bool GetIgnoreErrors()
		{
			return ignoreErrors;
		}

		public void SetIgnoreErrors(bool value)
		{
			ignoreErrors = value;
		}

		public bool GetReconnectOnFailure()
		{
			return reconnectOnFailure;
		}

		public void SetReconnectOnFailure(bool value)
		{
			reconnectOnFailure = value;
		}

		public bool IsUsingSftpChannel()
		{
			return useSftpChannel;
		}

		public void SetUsingSftpChannel(bool value)
		{
			useSftpChannel = value;
		}

		/// <summary>
		/// Sets the working directory; while connected and resolving, the path is canonicalized by
		/// a REALPATH round trip under the lock, so the stored value ends with a separator.
		/// </summary>
		public void SetRemotePath(string path)
		{
			if (useSftpChannel) {
				session.SetCurrentDirectory(path);
				return;
			}
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				if (IsConnected() && resolveRemotePath) {
					path = CanonicalizePath(path);
				}
				remotePath = path;
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		public void SetPendingDirectory(string path)
		{
			ChangeDirectory(path);
		}

		/// <summary>
		/// Runs the change-directory action under syncObject; the monitor is re-entrant, so
		/// PerformAction can take the same lock again.
		/// </summary>
		public void ChangeDirectory(string path)
		{
			if (useSftpChannel) {
				session.SetCurrentDirectory(path);
				return;
			}
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				SetPendingPath(path);
				PerformAction(11);
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Reads remotePath under the lock so a path being changed on another thread is not seen
		/// half-updated.
		/// </summary>
		public string GetRemotePath()
		{
			if (useSftpChannel) {
				return session.GetWorkingDirectory();
			}
			string path;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				path = remotePath;
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			return path;
		}

		public void SetResolveRemotePath(bool value)
		{
			resolveRemotePath = value;
		}

		public bool GetResolveRemotePath()
		{
			return resolveRemotePath;
		}

		public void SetLastException(CryptoException exception)
		{
			lastException = exception;
		}

		public CryptoException GetLastException()
		{
			return lastException;
		}

		public void SetTimeout(int value)
		{
			timeout = value;
		}

		public int GetTimeout()
		{
			return timeout;
		}

		public long GetSentBytes()
		{
			if (session != null) {
				return session.GetCacheExpiry();
			}
			return 0L;
		}

		public IStringSink GetCurrentFileInfo()
		{
			if (useSftpChannel) {
				return session.GetCurrentEntryAttributes();
			}
			return currentEntryAttributes;
		}

		public override void Reset()
		{
			base.Reset();
			ResetState();
		}

		/// <summary>
		/// Runs action 2, which needs no connection and has no case of its own, so only the common
		/// start and end steps of PerformAction run.
		/// </summary>
		public void Prepare()
		{
			PerformAction(2);
		}

		/// <summary>
		/// Runs action 5, which PerformAction hands to the upload routines; in that mode the remote
		/// size is read first and writing begins after it.
		/// </summary>
		public void RunDownloadQueue()
		{
			PerformAction(5);
		}

		/// <summary>
		/// In direct mode runs action 14, which opens the file under pendingPath and closes the
		/// handle at once.
		/// </summary>
		public void DownloadFile(string path)
		{
			if (useSftpChannel) {
				session.SetRemoteTarget(path);
				session.ResolveRealPath(false);
			}
			else {
				SetPendingPath(path);
				PerformAction(14);
			}
		}

		/// <summary>
		/// In direct mode sends a REMOVE for pendingPath through action 6.
		/// </summary>
		public void DeleteFile(string path)
		{
			if (useSftpChannel) {
				session.SetRemoteTarget(path);
				session.OpenFileHandle(false);
			}
			else {
				SetPendingPath(path);
				PerformAction(6);
			}
		}

		/// <summary>
		/// Runs action 3, which PerformAction hands to the download routines.
		/// </summary>
		public void RunTransferQueue()
		{
			PerformAction(3);
		}

		/// <summary>
		/// Opens the session lazily, or waits for one being opened, before the blocking upload.
		/// </summary>
		public int ExecuteCommand(string directory, string file, long offset, int length, byte[] data)
		{
			if (session == null || openingSession) {
				OpenSession();
			}
			return session.UploadBlocking(directory, file, offset, length, data);
		}

		public void SendRequest(string key)
		{
			if (session != null) {
				session.RemoveCachedData(key);
			}
		}

		/// <summary>
		/// Action 0 skips the busy check and goes straight to Disconnect.
		/// </summary>
		public override void Cancel()
		{
			PerformAction(0);
		}

		public void ListDirectory()
		{
			if (useSftpChannel) {
				session.OpenDirectoryHandle(false);
			}
			else {
				PerformAction(8);
			}
		}

		/// <summary>
		/// In channel mode connects, starts a fresh session and sets its directory to the empty
		/// path; otherwise runs connect action 1.
		/// </summary>
		protected internal override void Connect()
		{
			if (useSftpChannel) {
				base.Connect();
				OnStateChanged();
				session = null;
				OpenSession();
				session.SetCurrentDirectory("");
			}
			else {
				PerformAction(1);
			}
		}

		/// <summary>
		/// Action 26 needs no connection and only calls the base Start.
		/// </summary>
		public override void Start()
		{
			PerformAction(26);
		}

		public void MakeDirectory(string path)
		{
			if (useSftpChannel) {
				session.CreateDirectory(path, false);
			}
			else {
				SetPendingPath(path);
				PerformAction(9);
			}
		}

		public void RemoveDirectory(string path)
		{
			if (useSftpChannel) {
				session.RemoveDirectory(path, false);
			}
			else {
				SetPendingPath(path);
				PerformAction(10);
			}
		}

		/// <summary>
		/// Renames remoteFile, taken relative to remotePath, to newName.
		/// </summary>
		public void RenameFile(string newName)
		{
			if (useSftpChannel) {
				session.RenameFile(newName, false);
			}
			else {
				SetPendingPath(newName);
				PerformAction(7);
			}
		}

		/// <summary>
		/// When set, downloads write into this stream instead of opening localFile.
		/// </summary>
		public void SetUploadStream(Runtime2.IDataStream stream)
		{
			localOutputStream = stream;
		}

		/// <summary>
		/// Runs action 4, an upload that opens the remote file directly and writes from
		/// startOffset.
		/// </summary>
		public void RunUploadQueue()
		{
			PerformAction(4);
		}

		public void SendFileData(string directory, string file, long offset, int length, byte[] data)
		{
			if (session == null || openingSession) {
				OpenSession();
			}
			session.DownloadBlocking(directory, file, offset, length, data);
		}

		/// <summary>
		/// When set, uploads read from this stream instead of opening localFile.
		/// </summary>
		public void SetDownloadStream(Runtime2.IDataStream stream)
		{
			localInputStream = stream;
		}

		/// <summary>
		/// In direct mode runs action 12, which fails unless fileProperties has been set.
		/// </summary>
		public void SetRemoteFileProperties()
		{
			if (useSftpChannel) {
				session.SetFileProperties(fileProperties, false);
			}
			else {
				RunAction(12);
			}
		}

		/// <summary>
		/// Remote name first, then local name; every consumer of transferQueue reads the pair in
		/// that order.
		/// </summary>
		public void EnqueueTransfer(string localName, string remoteName)
		{
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				transferQueue.Add(remoteName);
				transferQueue.Add(localName);
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		public void ClearQueue()
		{
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				transferQueue.Clear();
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Forwards to the session's OnClose when a session exists, as PerformAction also does
		/// after each action.
		/// </summary>
		public void FlushChannel()
		{
			if (session != null) {
				session.OnClose();
			}
		}

		public bool CheckRemoteFileExists()
		{
			return RemoteFileExists();
		}

		/// <summary>
		/// A bare option name returns the current value as text; a name with a value stores it and
		/// returns "". Names not matched here go to the base class.
		/// </summary>
		protected internal override string ProcessOption(ConfigAccessor option)
		{
			if (option.NameEquals("FileTimeFormat")) {
				if (option.IsBareName()) {
					return fileTimeFormat;
				}
				fileTimeFormat = option.GetValue();
			}
			else if (option.NameEquals("TransferMode")) {
				if (option.IsBareName()) {
					return string.Concat(GetTransferMode());
				}
				SetTransferMode(option.GetIntValue());
			}
			else if (option.NameEquals("DisableRealPath")) {
				if (option.IsBareName()) {
					return string.Concat(!GetResolveRemotePath());
				}
				// The option is the inverse of resolveRemotePath, so setting it true stops
				// REALPATH resolution.
				SetResolveRemotePath(!option.GetBoolValue());
			}
			else if (option.NameEquals("MaxFileData")) {
				if (option.IsBareName()) {
					return string.Concat(GetMaxDataSize());
				}
				// Passes through SetMaxDataSize, so out-of-range values are clamped and the
				// receive buffer is resized.
				SetMaxDataSize(option.GetIntValue());
			}
			else if (option.NameEquals("ProtocolVersion")) {
				if (option.IsBareName()) {
					return string.Concat(protocolVersion);
				}
				// Sent in the next INIT and given to new sessions; it does not change a connection
				// that is already negotiated.
				protocolVersion = option.GetIntValue();
			}
			else if (option.NameEquals("IgnoreFileMaskCasing")) {
				if (option.IsBareName()) {
					return string.Concat(GetIgnoreFileMaskCase());
				}
				SetIgnoreFileMaskCase(option.GetBoolValue());
			}
			else if (option.NameEquals("StartByte")) {
				if (option.IsBareName()) {
					return string.Concat(GetStartOffset());
				}
				SetStartOffset(option.GetLongValue());
			}
			else if (option.NameEquals("TransferredDataLimit")) {
				if (option.IsBareName()) {
					return string.Concat(GetTransferredLimit());
				}
				SetTransferredLimit(option.GetLongValue());
			}
			else if (option.NameEquals("ResetRemotePath")) {
				if (option.IsBareName()) {
					return remotePath;
				}
				ResetRemotePath(option.GetValue());
			}
			else if (option.NameEquals("LocalEOL")) {
				if (option.IsBareName()) {
					return GetLocalEol() ?? "";
				}
				SetLocalEol(option.GetValue());
			}
			else if (option.NameEquals("ServerEOL")) {
				if (option.IsBareName()) {
					return GetServerEol() ?? "";
				}
				SetServerEol(option.GetValue());
			}
			else if (option.NameEquals("RealTimeUpload")) {
				if (option.IsBareName()) {
					return string.Concat(realTimeUpload);
				}
				realTimeUpload = option.GetBoolValue();
			}
			else if (option.NameEquals("CheckInterrupt")) {
				if (option.IsBareName()) {
					return string.Concat(checkInterrupt);
				}
				checkInterrupt = option.GetBoolValue();
			}
			else if (option.NameEquals("RealTimeUploadAgeLimit")) {
				if (option.IsBareName()) {
					return string.Concat(realTimeUploadAgeLimit);
				}
				realTimeUploadAgeLimit = option.GetIntValue();
			}
			else if (option.NameEquals("IgnoreEntries")) {
				if (option.IsBareName()) {
					return ByteUtil.Join(ignoreEntries, ",");
				}
				// Stored as a split list; AddDirectoryEntry drops names that equal an entry after
				// lowercasing.
				ignoreEntries = ByteUtil.Split(option.GetValue(), ",", true, false);
			}
			else if (option.NameEquals("SimultaneousTransferLimit")) {
				if (option.IsBareName()) {
					return string.Concat(simultaneousTransferLimit);
				}
				simultaneousTransferLimit = option.GetIntValue();
			}
			else {
				if (option.NameEquals("NegotiatedProtocolVersion") && option.IsBareName()) {
					return string.Concat(NegotiatedVersion);
				}
				if (option.NameEquals("RealPathControlFlag")) {
					if (option.IsBareName()) {
						return string.Concat(realPathControlFlag);
					}
					realPathControlFlag = option.GetIntValue();
				}
				else if (option.NameEquals("AllowBackslashInName")) {
					if (option.IsBareName()) {
						return string.Concat(allowBackslash);
					}
					allowBackslash = option.GetBoolValue();
				}
				else {
					if (option.NameEquals("ReadLink") && !option.IsBareName()) {
						return ReadLink(option.GetValue());
					}
					if (option.NameEquals("SendSFTPPacket") && !option.IsBareName()) {
						return SendRawPacket(option.GetValue());
					}
					if (option.NameEquals("AsyncTransfer")) {
						if (option.IsBareName()) {
							return string.Concat(asyncTransfer);
						}
						asyncTransfer = option.GetBoolValue();
					}
					else if (option.NameEquals("PreserveFileTime")) {
						if (option.IsBareName()) {
							return string.Concat(preserveFileTime);
						}
						preserveFileTime = option.GetBoolValue();
					}
					else if (option.NameEquals("MaxOutstandingPackets")) {
						if (option.IsBareName()) {
							return string.Concat(maxOutstandingPackets);
						}
						maxOutstandingPackets = option.GetIntValue();
					}
					else if (option.NameEquals("FileMaskDelimiter")) {
						if (option.IsBareName()) {
							return fileMaskDelimiter;
						}
						fileMaskDelimiter = option.GetRawValue();
					}
					else if (option.NameEquals("ExcludeFileMask")) {
						if (option.IsBareName()) {
							return excludeFileMask;
						}
						excludeFileMask = option.GetRawValue();
					}
					else {
						// Runs the hash comparison; a mismatch or failure is thrown by
						// PerformAction unless ignoreErrors is set, so "True" is only reached
						// otherwise.
						if (option.NameEquals("CheckFileHash") && option.IsBareName()) {
							PerformAction(15);
							return "True";
						}
						if (option.NameEquals("FreeSpace") && option.IsBareName()) {
							return string.Concat(freeSpace);
						}
						if (option.NameEquals("TotalSpace") && option.IsBareName()) {
							return string.Concat(totalSpace);
						}
						// In direct mode runs action 16; the results are then read through
						// FreeSpace and TotalSpace.
						if (option.NameEquals("GetSpaceInfo") && option.IsBareName()) {
							if (useSftpChannel) {
								session.GetFileSystemStatus(false);
								freeSpace = session.GetTotalSpace();
								totalSpace = session.GetAvailableSpace();
							}
							else {
								PerformAction(16);
							}
						}
						else if (option.NameEquals("GetSymLinkAttrs")) {
							if (option.IsBareName()) {
								return string.Concat(symLinkAttrs);
							}
							// Cached attributes are dropped only when the flag actually changes,
							// since it switches between STAT and LSTAT.
							if (symLinkAttrs != option.GetBoolValue()) {
								symLinkAttrs = option.GetBoolValue();
								fileProperties = null;
							}
						}
						else if (option.NameEquals("NormalizeRemotePath")) {
							if (option.IsBareName()) {
								return string.Concat(normalizeRemotePath);
							}
							normalizeRemotePath = option.GetBoolValue();
						}
						else {
							// The Attr options read currentEntryAttributes, which is set only
							// while a directory entry is being reported, so they give values only
							// from inside the listener's entry callback; otherwise they give "" or
							// "-1".
							if (option.NameEquals("AttrAccessTime") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return FormatTime(currentEntryAttributes.AccessTime);
								}
								return "";
							}
							if (option.NameEquals("AttrCreationTime") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return FormatTime(currentEntryAttributes.CreationTime);
								}
								return "";
							}
							if (option.NameEquals("AttrFileType") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return string.Concat(currentEntryAttributes.FileType);
								}
								return "-1";
							}
							if (option.NameEquals("AttrGroupId") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return currentEntryAttributes.Group;
								}
								return "";
							}
							if (option.NameEquals("AttrLinkCount") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return string.Concat(currentEntryAttributes.LinkCount);
								}
								return "-1";
							}
							if (option.NameEquals("AttrOwnerId") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return currentEntryAttributes.Owner;
								}
								return "";
							}
							if (option.NameEquals("AttrPermission") && option.IsBareName()) {
								if (currentEntryAttributes != null) {
									return string.Concat(currentEntryAttributes.Permissions);
								}
								return "-1";
							}
							if (option.NameEquals("SftpServerExec")) {
								if (option.IsBareName()) {
									return sftpServerExec;
								}
								sftpServerExec = option.GetValue();
							}
							else if (option.NameEquals("UseFxpStat")) {
								if (option.IsBareName()) {
									return string.Concat(useFxpStat);
								}
								useFxpStat = option.GetBoolValue();
							}
							else if (option.NameEquals("UseServerFileTime")) {
								if (option.IsBareName()) {
									return string.Concat(useServerFileTime);
								}
								useServerFileTime = option.GetBoolValue();
							}
							else
							{
								// Returns the handle as hex; CloseFile accepts the same hex form.
								if (option.NameEquals("OpenFile") && option.IsBareName()) {
									return ByteUtil.BytesToHex(OpenFileHandle(GetRemotePath(), GetRemoteFile(), true));
								}
								if (option.NameEquals("CloseFile") && !option.IsBareName()) {
									CloseFileHandle(ByteUtil.FromHex(option.GetRawValue()));
								}
								else if (option.NameEquals("SendFileData") && !option.IsBareName()) {
									// Uses the session directly, so a session must already exist.
									byte[] data = ByteUtil.FromHex(option.GetRawValue());
									session.DownloadBlocking(session.GetWorkingDirectory(), session.GetRemoteTarget(), startOffset, data.Length, data);
								}
								else if (option.NameEquals("UseSFTPChannel") || option.NameEquals("EnableDirectUpload")) {
									if (option.IsBareName()) {
										return string.Concat(useSftpChannel);
									}
									useSftpChannel = option.GetBoolValue();
								}
								else if (option.NameEquals("IgnoreMkdirPathErrors")) {
									if (option.IsBareName()) {
										return string.Concat(ignoreMkdirPathErrors);
									}
									ignoreMkdirPathErrors = option.GetBoolValue();
								}
								else if (option.NameEquals("CopyRemoteFile") && !option.IsBareName()) {
									copyDestination = option.GetRawValue();
									PerformAction(27);
								}
								else if (option.NameEquals("CopyRemoteData") && !option.IsBareName()) {
									// Parses "key=value" parts separated by ";", keys compared
									// without case; for
									// "DestFile=/b.bin;Length=4096;WriteOffset=0" it sets the
									// destination, 4096 and 0. Parts without "=" or with "=" first
									// are skipped, and unparsable numbers become 0.
									copyLength = 0L;
									copyWriteOffset = 0L;
									string[] parts = ByteUtil.Split(option.GetRawValue(), ";", true);
									for (int i = 0; i < parts.Length; i++) {
										int separator = parts[i].IndexOf("=", System.StringComparison.Ordinal);
										if (separator > 0) {
											string key = ByteUtil.Substring(parts[i], 0, separator);
											string value = ByteUtil.Substring(parts[i], separator + 1);
											if (ByteUtil.EqualsIgnoreCase(key, "destfile")) {
												copyDestination = value;
											}
											else if (ByteUtil.EqualsIgnoreCase(key, "length")) {
												try {
													copyLength = int.Parse(value);
												}
												catch (System.Exception) {
													copyLength = 0L;
												}
											}
											else if (ByteUtil.EqualsIgnoreCase(key, "writeoffset")) {
												try {
													copyWriteOffset = int.Parse(value);
												}
												catch (System.Exception) {
													copyWriteOffset = 0L;
												}
											}
										}
									}
									PerformAction(28);
								}
								else {
									return base.ProcessOption(option);
								}
							}
						}
					}
				}
			}
			return "";
		}

		/// <summary>
		/// Builds a one-line log description of an SFTP packet with optional hex dump; outgoing
		/// packets still carry their 4-byte length prefix, so the type byte sits at offset 4
		/// instead of 0.
		/// </summary>
		public static string DescribePacket(DataBuffer packet, bool outgoing, bool dumpData, bool dumpPayload)
		{
			Runtime2.TextBuilder builder = new Runtime2.TextBuilder();
			builder.Append("[SFTP] ");
			builder.Append(outgoing ? "Outgoing" : "Incoming");
			builder.Append(" packet type ");
			int offset = outgoing ? 4 : 0;
			string typeName = "------";
			int type = packet.GetByte(offset) & 255;
			builder.Append("(" + type + ")");
			// Pads after the type number so names line up for one-, two- and three-digit types.
			builder.Append((type >= 100) ? ": " : ((type >= 10) ? " : " : "  : "));
			switch (packet.GetByte(offset)) {
			case 1:
				typeName = "SSH_FXP_INIT";
				break;
			case 2:
				typeName = "SSH_FXP_VERSION";
				break;
			case 3:
				typeName = "SSH_FXP_OPEN";
				break;
			case 4:
				typeName = "SSH_FXP_CLOSE";
				break;
			case 5:
				typeName = "SSH_FXP_READ";
				break;
			case 6:
				typeName = "SSH_FXP_WRITE";
				break;
			case 7:
				typeName = "SSH_FXP_LSTAT";
				break;
			case 8:
				typeName = "SSH_FXP_FSTAT";
				break;
			case 9:
				typeName = "SSH_FXP_SETSTAT";
				break;
			case 10:
				typeName = "SSH_FXP_FSETSTAT";
				break;
			case 11:
				typeName = "SSH_FXP_OPENDIR";
				break;
			case 12:
				typeName = "SSH_FXP_READDIR";
				break;
			case 13:
				typeName = "SSH_FXP_REMOVE";
				break;
			case 14:
				typeName = "SSH_FXP_MKDIR";
				break;
			case 15:
				typeName = "SSH_FXP_RMDIR";
				break;
			case 16:
				typeName = "SSH_FXP_REALPATH";
				break;
			case 17:
				typeName = "SSH_FXP_STAT";
				break;
			case 18:
				typeName = "SSH_FXP_RENAME";
				break;
			case 19:
				typeName = "SSH_FXP_READLINK";
				break;
			case 20:
				typeName = "SSH_FXP_SYMLINK";
				break;
			case 101:
				typeName = "SSH_FXP_STATUS";
				break;
			case 102:
				typeName = "SSH_FXP_HANDLE";
				break;
			case 103:
				typeName = "SSH_FXP_DATA";
				break;
			case 104:
				typeName = "SSH_FXP_NAME";
				break;
			case 105:
				typeName = "SSH_FXP_ATTRS";
				break;
			case 200:
				typeName = "SSH_FXP_EXTENDED";
				break;
			case 201:
				typeName = "SSH_FXP_EXTENDED_REPLY";
				break;
			}
			builder.Append(typeName);
			// Parsing uses a copy so the packet's own read position is untouched.
			DataBuffer reader = new DataBuffer(packet.ToArray());
			reader.ReadBytes(offset);
			// INIT and VERSION carry no request id; every other type has it right after the type
			// byte.
			if (packet.GetByte(offset) != 1 && packet.GetByte(offset) != 2) {
				builder.Append(", RequestId: " + packet.GetInt32(offset + 1));
			}
			// Size counts from the type byte, so the length prefix of an outgoing packet is
			// excluded.
			builder.Append(", Size: " + (packet.GetLength() - offset));
			long length = 0L;
			long position = 0L;
			byte[] handle = ConnectionDefaults.NoBytes;
			switch (packet.GetByte(offset)) {
			case 5:
				reader.ReadByte();
				reader.ReadUInt32();
				handle = reader.ReadBlob();
				position = reader.ReadUInt64();
				// The mask keeps the 32-bit length as unsigned in the long value.
				length = reader.ReadUInt32() & 4294967295L;
				builder.Append(string.Concat(new object[] {
					" (Offset=",
					position,
					" Len=",
					length,
					" Handle=",
					ByteUtil.BytesToHex(handle),
					")"
				}));
				break;
			case 6:
				reader.ReadByte();
				reader.ReadUInt32();
				handle = reader.ReadBlob();
				position = reader.ReadUInt64();
				length = reader.ReadUInt32() & 4294967295L;
				builder.Append(string.Concat(new object[] {
					" (Offset=",
					position,
					" Len=",
					length,
					" Handle=",
					ByteUtil.BytesToHex(handle),
					")"
				}));
				// Bulk write and data packets are hex-dumped only when payload dumping is enabled.
				if (!dumpPayload) {
					dumpData = false;
				}
				break;
			case 17:
				reader.ReadByte();
				reader.ReadUInt32();
				builder.Append(" (Path=" + reader.ReadStringWithEncoding("UTF-8") + ")");
				break;
			case 7:
				reader.ReadByte();
				reader.ReadUInt32();
				builder.Append(" (Path=" + reader.ReadStringWithEncoding("UTF-8") + ")");
				break;
			case 103:
				reader.ReadByte();
				reader.ReadUInt32();
				builder.Append(" (Len=" + reader.ReadUInt32() + ")");
				if (!dumpPayload) {
					dumpData = false;
				}
				break;
			case 102:
				reader.ReadByte();
				reader.ReadUInt32();
				handle = reader.ReadBlob();
				builder.Append(" (Handle=" + ByteUtil.BytesToHex(handle) + ")");
				break;
			case 3:
				reader.ReadByte();
				reader.ReadUInt32();
				builder.Append(" (Path=" + reader.ReadStringWithEncoding("UTF-8") + ")");
				break;
			case 4:
				break;
			}
			if (dumpData) {
				LogBuilder dump = new LogBuilder();
				dump.Append(LineBreak);
				dump.AppendHex(packet.GetBytes(offset, packet.GetLength() - offset));
				builder.Append(dump.GetText());
			}
			return builder.ToString();
		}

		/// <summary>
		/// Describes packets only above log level 1 and adds the hex dump only above level 2.
		/// </summary>
		public void LogPacket(DataBuffer packet, bool outgoing)
		{
			if (GetLogLevel() > 1) {
				LogDetailAtLevel(GetLogLevel(), DescribePacket(packet, outgoing, (GetLogLevel() > 2), DumpsPayloads()), InfoCategory);
			}
		}

		private void ResetRemotePath(string path)
		{
			remotePath = path;
		}

		/// <summary>
		/// True while action 3, 4 or 8 runs; Disconnect uses it to decide whether to wait for the
		/// running action.
		/// </summary>
		private bool IsTransferInProgress()
		{
			bool result;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				result = (currentAction == 3 || currentAction == 4 || currentAction == 8);
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			return result;
		}

		/// <summary>
		/// Sets the interrupt flag once and either disconnects at once or, during a transfer, lets
		/// the running loop wind down.
		/// </summary>
		internal override void Disconnect()
		{
			if (!IsConnected()) {
				return;
			}
			// Read before taking the lock, since IsTransferInProgress takes it itself.
			bool notTransferring = !IsTransferInProgress();
			int action;
			object lockObject = syncObject;
			System.Threading.Monitor.Enter(lockObject);
			try {
				// A second call while the flag is still set returns without effect.
				if (interrupted) {
					return;
				}
				interrupted = true;
				DictionaryHelper.PulseAll(syncObject);
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			// With no transfer running the connection is dropped right away.
			if (notTransferring) {
				base.Disconnect();
				ConnectInternal(false, false);
				return;
			}
			// From another thread, pumps events until the running action ends and PerformAction
			// restores the action field; on the worker thread it returns so the loop can see the
			// flag.
			if (DictionaryHelper.CurrentThread() != GetWorkerThread()) {
				action = currentAction;
				while (currentAction == action) {
					ProcessEvents();
				}
			}
		}

		/// <summary>
		/// Creates the SftpSession once on a free channel number, copying this object's settings
		/// into it before version negotiation.
		/// </summary>
		private void OpenSession()
		{
			int channelNumber;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				// A second caller waits here while another opening is under way, then returns if
				// that produced a session.
				while (openingSession) {
					ProcessEvents();
				}
				if (session != null) {
					return;
				}
				openingSession = true;
				try {
					if (session != null) {
						return;
					}
					// Probes channel numbers from NextChannelNumber upward, wrapping at
					// GetMaxChannels; with next 5, max 8 and 5 to 7 taken, it settles on 0, and it
					// fails once the probe comes back to the starting number.
					channelNumber = NextChannelNumber;
					while (DictionaryHelper.SyncedGet(ChannelTable, string.Concat(channelNumber)) != null) {
						channelNumber = (channelNumber + 1) % GetMaxChannels();
						if (channelNumber == NextChannelNumber) {
							throw new CryptoException(NoChannelsError, "No channels available.");
						}
					}
					NextChannelNumber = channelNumber;
					LogInfo("Attempting to open \"session\" channel [" + channelNumber + "].");
					session = new SftpSession(this, "session", string.Concat(channelNumber));
					session.SetLocalWindowInfo(channelNumber, GetLocalWindow(), GetLocalMaxPacket());
					DictionaryHelper.SyncedSet(ChannelTable, string.Concat(channelNumber), session);
					// Settings go to the session before NegotiateVersion so the negotiation and
					// later requests use them.
					session.SetOverwrite(resumeSupport);
					session.SetPermissions(transferMode);
					session.SetWindowsPaths(allowBackslash);
					session.SetBufferSize(maxDataSize);
					session.SetFileNameEncodingBytes(localEol);
					session.SetMaxProtocolVersion(protocolVersion);
					session.SetCacheRefreshMs(timeout);
					session.SetSubsystemCommand(sftpServerExec);
					// openingSession is cleared in finally so a failed open does not leave waiters
					// looping.
					session.NegotiateVersion(this);
				}
				finally {
					openingSession = false;
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Runs one numbered operation in direct mode: guards and connection checks under the lock,
		/// the operation itself, then error reporting, state restore and rethrow.
		/// </summary>
		private void PerformAction(int action)
		{
			int previousAction = currentAction;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				// Action 0 cancels by disconnecting and returns before the busy check.
				if (action == 0) {
					Disconnect();
					return;
				}
				// Only one action runs at a time; a second caller gets error 143 instead of
				// waiting.
				if (currentAction != 0) {
					throw new CryptoException(143, "Busy performing current action.");
				}
				// Actions 1, 2, 11 and 26 run while disconnected; the rest reconnect through
				// action 1 when reconnectOnFailure is set, or fail.
				switch (action) {
				case 1:
				case 2:
				case 11:
				case 26:
					break;
				default:
					if (!IsConnected()) {
						if (reconnectOnFailure) {
							RunAction(1);
						}
						else {
							throw new CryptoException(DisconnectedError, "Connection disconnected.");
						}
					}
					break;
				}
				// The interrupt flag is cleared so an earlier Disconnect does not abort this new
				// action.
				currentAction = action;
				interrupted = false;
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			OnStateChanged();
			lastException = null;
			try {
				DataBuffer request = null;
				DataBuffer response = null;
				string path;
				switch (action) {
				case 1:
				{
					// Opens the session channel and asks it for sftpServerExec as an exec command
					// when set, otherwise the sftp subsystem; if that request fails a plain shell
					// is requested instead.
					base.Connect();
					OnStateChanged();
					session = null;
					channel = _gid("session");
					try {
						if (!ByteUtil.IsNullOrEmpty(sftpServerExec)) {
							SendChannelRequest(channel, "exec", sftpServerExec);
						}
						else {
							SendChannelRequest(channel, "subsystem", "sftp");
						}
					}
					catch (CryptoException) {
						LogInfo("Request for sftp subsystem failed; attempting fallback.");
						SendChannelRequest(channel, "shell", null);
					}
					// INIT carries the requested version; the VERSION reply carries the server's.
					request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpInit);
					request.WriteUInt32(protocolVersion);
					response = SendAndReceive(request, SshHelpers.SftpVersion, 0, "FXP initialization");
					int serverVersion = response.ReadUInt32();
					// The lower version wins; requesting 6 from a server offering 3 gives 3, and
					// requesting 3 from a server offering 6 also gives 3.
					NegotiatedVersion = System.Math.Min(protocolVersion, serverVersion);
					// Extension pairs are read only above version 3; the first newline extension
					// sets serverEol and ends the scan.
					if (NegotiatedVersion > 3) {
						while (response.GetPosition() < response.GetLength()) {
							string extensionName = response.ReadStringDefault();
							string extensionData = response.ReadStringDefault();
							if (extensionName.Equals("newline")) {
								serverEol = ByteUtil.GetAsciiBytes(extensionData);
								break;
							}
						}
					}
					LogInfo("Negotiated SFTP protocol draft version: " + NegotiatedVersion);
					// The starting path is resolved with a trailing separator; a failure keeps its
					// code but gets a message naming the path.
					if (resolveRemotePath) {
						try {
							remotePath = CanonicalizePath(AppendSeparator(remotePath));
						}
						catch (CryptoException ex) {
							string message = "Could not resolve initial remote path \"" + remotePath + "\": " + ex.GetMessageText();
							throw new CryptoException(ex.GetCode(), message);
						}
					}
					break;
				}
				case 26:
					base.Start();
					break;
				// asyncTransfer chooses the pipelined routine over the one-request-at-a-time
				// routine.
				case 3:
					if (asyncTransfer) {
						DownloadAsync();
					}
					else {
						DownloadSync();
					}
					break;
				case 4:
				case 5:
					if (asyncTransfer) {
						UploadAsync();
					}
					else {
						UploadSync();
					}
					break;
				// A pendingPath starting with the separator is absolute; otherwise it is joined to
				// remotePath.
				case 14:
					path = "";
					if (pendingPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
						path = pendingPath;
					}
					else {
						path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, pendingPath);
					}
					{
						TransferJob job = null;
						try {
							// The handle is closed as soon as it is opened, so the result is
							// whether the open succeeded.
							job = OpenTransferJob(path, 0L);
						}
						finally {
							if (job != null) {
								CloseFileHandle(job.GetData());
							}
						}
						break;
					}
				case 6:
					path = "";
					if (pendingPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
						path = pendingPath;
					}
					else {
						path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, pendingPath);
					}
					request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRemove);
					request.WriteStringWithEncoding(path, GetEncoding());
					SendAndReceive(request, SshHelpers.PacketStatus, 0, "File delete");
					break;
				case 7:
				{
					// The target resolves like pendingPath elsewhere, while the source is always
					// remoteFile joined to remotePath.
					string targetPath = pendingPath;
					if (!pendingPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
						targetPath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, targetPath);
					}
					// Version 1 servers are refused with error 1104 before anything is sent.
					if (NegotiatedVersion == 1) {
						string message = "Server does not support renaming (version " + NegotiatedVersion + ").";
						throw new CryptoException(1104, message);
					}
					path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, remoteFile);
					request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRename);
					request.WriteStringWithEncoding(path, GetEncoding());
					request.WriteStringWithEncoding(targetPath, GetEncoding());
					SendAndReceive(request, SshHelpers.PacketStatus, 0, "File rename");
					break;
				}
				case 8:
					ReadDirectory();
					break;
				case 9:
				{
					// Absolute paths start from "/", relative ones from remotePath; each component
					// is appended in turn, so "a/b/c" is handled as "a", then "a/b", then "a/b/c"
					// under the start.
					string directory = null;
					if (pendingPath.StartsWith(SftpPathConstants.Separator, System.StringComparison.Ordinal)) {
						directory = "/";
					}
					else {
						directory = remotePath;
					}
					string[] parts = ByteUtil.Split(pendingPath, SftpPathConstants.Separator);
					// With errors ignored, every parent is created blindly and failures swallowed;
					// only the last component's creation must succeed.
					if (ignoreMkdirPathErrors) {
						for (int i = 0; i < parts.Length - 1; i++) {
							directory = SshHelpers.CombineRemotePath(allowBackslash, directory, parts[i]);
							request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpMkdir);
							request.WriteStringWithEncoding(directory, GetEncoding());
							request.WriteUInt32(0);
							// Version 4 and later add a type byte after the empty attribute flags.
							if (NegotiatedVersion >= 4) {
								request.WriteByteValue(2);
							}
							try {
								SendAndReceive(request, SshHelpers.PacketStatus, 0, "Make directory");
							}
							catch (CryptoException) {
							}
						}
						directory = SshHelpers.CombineRemotePath(allowBackslash, directory, parts[parts.Length - 1]);
						request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpMkdir);
						request.WriteStringWithEncoding(directory, GetEncoding());
						request.WriteUInt32(0);
						if (NegotiatedVersion >= 4) {
							request.WriteByteValue(2);
						}
						SendAndReceive(request, SshHelpers.PacketStatus, 0, "Make directory");
					}
					else {
						// Without ignoring errors, each prefix is checked with STAT and only
						// missing ones are created, so an existing tree is not an error.
						for (int i = 0; i < parts.Length; i++) {
							directory = SshHelpers.CombineRemotePath(allowBackslash, directory, parts[i]);
							if (!FileExistsRemote(directory)) {
								request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpMkdir);
								request.WriteStringWithEncoding(directory, GetEncoding());
								request.WriteUInt32(0);
								if (NegotiatedVersion >= 4) {
									request.WriteByteValue(2);
								}
								SendAndReceive(request, SshHelpers.PacketStatus, 0, "Make directory");
							}
						}
					}
					break;
				}
				case 10:
					path = "";
					if (pendingPath.StartsWith(SftpPathConstants.Separator, System.StringComparison.Ordinal)) {
						path = pendingPath;
					}
					else {
						path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, pendingPath);
					}
					request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRmdir);
					request.WriteStringWithEncoding(path, GetEncoding());
					SendAndReceive(request, SshHelpers.PacketStatus, 0, "Remove directory");
					break;
				case 11:
				{
					// An empty path means "."; "." is not joined to remotePath, so it
					// canonicalizes to the current directory.
					path = pendingPath;
					if (path == null || path.Length == 0) {
						path = ".";
					}
					if (remotePath != null && remotePath.Length > 0 && !path.Equals(".")) {
						path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, path);
					}
					// While disconnected the joined path is stored unresolved.
					if (IsConnected() && resolveRemotePath) {
						path = CanonicalizePath(AppendSeparator(path));
					}
					remotePath = path;
					// Cached listing entries belong to the old directory and are cleared.
					directoryEntries.Clear();
					break;
				}
				case 12:
				{
					// Action 12 needs attributes supplied by the caller through SetFileProperties.
					if (fileProperties == null) {
						string message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
						throw new CryptoException(1100, message);
					}
					TransferJob job = null;
					try {
						if (session != null) {
							session.RetryRemotePath(remotePath, remoteFile);
						}
						// Version 4 and later set attributes on an open handle with FSETSTAT;
						// older versions use SETSTAT by path.
						if (NegotiatedVersion >= 4) {
							job = OpenTransferJob(remoteFile, startOffset);
						}
						if (job != null) {
							request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpFsetstat);
							request.WriteBlob(job.GetData());
						}
						else {
							path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, remoteFile);
							request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpSetstat);
							request.WriteStringWithEncoding(path, GetEncoding());
						}
						fileProperties.WriteTo(request, NegotiatedVersion);
						SendAndReceive(request, SshHelpers.PacketStatus, 0, "Set file properties");
					}
					finally {
						if (NegotiatedVersion >= 4 && IsConnected() && job != null) {
							CloseFileHandle(job.GetData());
						}
					}
					// Attributes are read back from the server after the change so the cache shows
					// the stored values.
					fileProperties = QueryFileProperties(remoteFile, symLinkAttrs);
					break;
				}
				case 13:
					fileProperties = QueryFileProperties(remoteFile, symLinkAttrs);
					break;
				case 15:
					CheckFileHash();
					break;
				case 16:
					QuerySpaceInfo();
					break;
				case 27:
					CopyRemoteFile();
					break;
				case 28:
					CopyRemoteData();
					break;
				}
			}
			catch (CryptoException ex) {
				// Operation failures are reported through the listener and kept; other exception
				// types pass straight through.
				ReportError(ex.GetCode(), ex.GetMessageText());
				lastException = ex;
			}
			finally {
				EndAction();
				object finishLock;
				System.Threading.Monitor.Enter(finishLock = syncObject);
				try {
					// currentAction still holds this action, so pendingPath survives only a
					// connect; every other action clears it, and each path-based call must set it
					// again.
					if (currentAction != 1) {
						pendingPath = "";
					}
					currentAction = previousAction;
					// The kept error is rethrown unless ignoreErrors is set.
					if (lastException != null && !ignoreErrors) {
						throw lastException;
					}
					ThrowPendingErrors();
				}
				finally {
					System.Threading.Monitor.Exit(finishLock);
				}
				if (session != null) {
					session.OnClose();
				}
			}
		}

		/// <summary>
		/// Gets attributes for a path, by STAT or LSTAT when useFxpStat is set, or else by scanning
		/// a listing of remotePath.
		/// </summary>
		private IStringSink QueryFileProperties(string path, bool symLink)
		{
			if (!path.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
				path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, path);
			}
			if (useFxpStat) {
				DataBuffer statRequest = SshHelpers.CreateHeaderPacket(symLink ? SshHelpers.SftpLstat : SshHelpers.SftpStat);
				statRequest.WriteStringWithEncoding(path, GetEncoding());
				// Version 4 and later send a flag word with all low 16 bits set to ask for
				// attributes.
				if (NegotiatedVersion >= 4) {
					statRequest.WriteUInt32(65535);
				}
				return new IStringSink(SendAndReceive(statRequest, SshHelpers.PacketAttrs, 0, "Get file properties"), NegotiatedVersion);
			}
			// Fallback: lists remotePath and returns the first matching entry, or null once a
			// STATUS reply ends the listing.
			OpenRemoteDirectory(remotePath);
			bool done = false;
			try {
				do {
					CheckInterrupted();
					DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpReaddir);
					request.WriteBlob(directoryHandle);
					// Status code 1 is accepted by ReceivePacket instead of raising, and any
					// STATUS reply ends the loop.
					DataBuffer response = SendAndReceive(request, SshHelpers.PacketName, 1, "Read remote directory");
					if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketName) {
						int count = response.ReadUInt32();
						for (int i = 0; i < count; i++) {
							string name = response.ReadStringWithEncoding(GetEncoding());
							if (NegotiatedVersion <= 3) {
								response.ReadStringWithEncoding(GetEncoding());
							}
							IStringSink attributes = new IStringSink(response, NegotiatedVersion);
							if (name.Equals(remoteFile)) {
								return attributes;
							}
						}
					}
					else if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus) {
						done = true;
					}
				}
				while (!done);
			}
			finally {
				CloseRemoteDirectory();
			}
			return null;
		}

		/// <summary>
		/// Asks the server for a hash of the remote file, hashes the local file with the algorithm
		/// it chose, and throws 1109 unless the bytes match exactly.
		/// </summary>
		private void CheckFileHash()
		{
			TransferJob job = null;
			try {
				job = OpenTransferJob(remoteFile, startOffset);
				DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
				request.WriteString("check-file-handle");
				request.WriteBlob(job.GetData());
				request.WriteString(ConnectionDefaults.FipsEnabled ? HashAlgorithmsNoMd5 : HashAlgorithmsAll);
				// Start offset 0, length 0 and block size 0 follow the handle.
				request.WriteUInt64(0L);
				request.WriteUInt64(0L);
				request.WriteUInt32(0);
				DataBuffer response = SendAndReceive(request, SshHelpers.PacketExtendedReply, 0, "Check file hash");
				string algorithm = response.ReadStringDefault();
				byte[] remoteHash = response.ReadBytes(response.ReadUInt32());
				ByteBuffer localHash = new ByteBuffer();
				// Any local failure leaves localHash empty, so the length check fails and the
				// mismatch error is thrown.
				try {
					Runtime2.LocalFileInfo fileInfo = new Runtime2.LocalFileInfo(localFile);
					long fileLength = fileInfo.FileLength;
					localHash.Write(SshHelpers.ComputeFileHash(localFile, 0L, fileLength, algorithm));
				}
				catch (System.Exception) {
				}
				if (localHash.GetLength() == remoteHash.Length) {
					bool match = true;
					for (int i = 0; i < remoteHash.Length; i++) {
						if (localHash.ByteAt(i) != remoteHash[i]) {
							match = false;
							break;
						}
					}
					if (match) {
						return;
					}
				}
				throw new CryptoException(1109, "Hashes do not match. The remote file is different from the localfile.");
			}
			finally {
				if (job != null) {
					CloseFileHandle(job.GetData());
				}
			}
		}

		/// <summary>
		/// Gets free and total space for remotePath from the statvfs extension, falling back to the
		/// space-available extension; each failure sets both values to 0.
		/// </summary>
		private void QuerySpaceInfo()
		{
			DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
			request.WriteString("statvfs@openssh.com");
			request.WriteString(remotePath);
			DataBuffer response = new DataBuffer();
			try {
				response = SendAndReceive(request, SshHelpers.PacketExtendedReply, 0, "Statvfs");
				// The first field is skipped; the second is the block size, the third the total
				// and the fourth the free block count, and the remaining seven are read past.
				response.ReadUInt64();
				long blockSize = response.ReadUInt64();
				long totalBlocks = response.ReadUInt64();
				long freeBlocks = response.ReadUInt64();
				response.ReadUInt64();
				response.ReadUInt64();
				response.ReadUInt64();
				response.ReadUInt64();
				response.ReadUInt64();
				response.ReadUInt64();
				response.ReadUInt64();
				// Byte counts are blocks times block size; 1000 free 4096-byte blocks give
				// 4,096,000.
				freeSpace = freeBlocks * blockSize;
				totalSpace = totalBlocks * blockSize;
				return;
			}
			catch (System.Exception ex) {
				freeSpace = (totalSpace = 0L);
				ReportError(ex.GetHashCode(), CryptoException.GetMessage(ex));
			}
			// Reached only when the statvfs request failed.
			request = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
			request.WriteString("space-available");
			request.WriteString(remotePath);
			response = new DataBuffer();
			try {
				response = SendAndReceive(request, SshHelpers.PacketExtendedReply, 0, "Query avaliable space");
			}
			catch (System.Exception ex) {
				freeSpace = (totalSpace = 0L);
				ReportError(ex.GetHashCode(), CryptoException.GetMessage(ex));
				return;
			}
			try {
				long bytesOnDevice = response.ReadUInt64();
				long unusedBytesOnDevice = response.ReadUInt64();
				long bytesAvailableToUser = response.ReadUInt64();
				long unusedBytesAvailableToUser = response.ReadUInt64();
				response.ReadUInt32();
				// Device-wide counts are used when nonzero, otherwise the per-user counts.
				freeSpace = ((unusedBytesOnDevice > 0L) ? unusedBytesOnDevice : unusedBytesAvailableToUser);
				totalSpace = ((bytesOnDevice > 0L) ? bytesOnDevice : bytesAvailableToUser);
			}
			catch (System.Exception) {
				freeSpace = (totalSpace = 0L);
			}
		}

		/// <summary>
		/// Asks the server to copy remoteFile to copyDestination with the copy-file extension;
		/// relative paths are joined to remotePath first.
		/// </summary>
		public void CopyRemoteFile()
		{
			string sourcePath = remoteFile;
			if (!sourcePath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
				sourcePath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, remoteFile);
			}
			string destinationPath = copyDestination;
			if (!destinationPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
				destinationPath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, copyDestination);
			}
			DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
			request.WriteString("copy-file");
			request.WriteString(sourcePath);
			request.WriteString(destinationPath);
			// resumeSupport is sent as the overwrite flag.
			request.WriteBool(resumeSupport);
			SendAndReceive(request, SshHelpers.PacketStatus, 0, "Copy remote file");
		}

		/// <summary>
		/// Copies a byte range between two remote files with the copy-data extension, opening a
		/// read handle on the source and a write handle on the destination.
		/// </summary>
		public void CopyRemoteData()
		{
			TransferJob sourceJob = null;
			TransferJob destinationJob = null;
			try {
				string sourcePath = remoteFile;
				if (!sourcePath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
					sourcePath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, remoteFile);
				}
				try {
					// currentAction is switched to the download and upload values so
					// OpenTransferJob and CreateOpenRequest open in read and write mode, and is
					// set back to 28 afterwards.
					currentAction = 3;
					sourceJob = OpenTransferJob(sourcePath, 0L);
				}
				finally {
					currentAction = 28;
				}
				string destinationPath = copyDestination;
				if (!destinationPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
					destinationPath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, copyDestination);
				}
				try {
					currentAction = 4;
					destinationJob = OpenTransferJob(destinationPath, copyWriteOffset);
				}
				finally {
					currentAction = 28;
				}
				// Source handle, read offset startOffset and copyLength, then destination handle
				// and copyWriteOffset.
				DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
				request.WriteString("copy-data");
				request.WriteBlob(sourceJob.GetData());
				request.WriteUInt64(startOffset);
				request.WriteUInt64(copyLength);
				request.WriteBlob(destinationJob.GetData());
				request.WriteUInt64(copyWriteOffset);
				SendAndReceive(request, SshHelpers.PacketStatus, 0, "Copy remote data");
			}
			finally {
				if (sourceJob != null) {
					CloseRemoteHandle(sourceJob.GetData());
				}
				if (destinationJob != null) {
					CloseRemoteHandle(destinationJob.GetData());
				}
			}
		}

		/// <summary>
		/// Sends one request and waits for the reply whose id matches the id just sent;
		/// allowedStatus names one status to treat as success.
		/// </summary>
		private DataBuffer SendAndReceive(DataBuffer request, byte expectedType, int allowedStatus, string operation)
		{
			DataBuffer result;
			try {
				object lockObject;
				System.Threading.Monitor.Enter(lockObject = syncObject);
				try {
					waiting = true;
					// lastStatus is cleared so callers see only this reply's status.
					lastStatus = 0;
				}
				finally {
					System.Threading.Monitor.Exit(lockObject);
				}
				SendPacket(request);
				// requestId was just advanced by SendPacket, so it is the id to expect.
				result = ReceivePacket(expectedType, allowedStatus, requestId, operation);
			}
			finally {
				object finishLock;
				System.Threading.Monitor.Enter(finishLock = syncObject);
				try {
					waiting = false;
					DictionaryHelper.PulseAll(syncObject);
				}
				finally {
					System.Threading.Monitor.Exit(finishLock);
				}
			}
			return result;
		}

		/// <summary>
		/// Sends caller-supplied packet bytes in hex after a 4-byte length slot; the bytes must
		/// begin with the type and a 4-byte id slot, which SendPacket overwrites.
		/// </summary>
		private string SendRawPacket(string packetText)
		{
			byte[] data = HexToBytes(packetText);
			DataBuffer request = new DataBuffer();
			// An allowedStatus of -1 skips status and type checks; the id is still checked.
			request.WriteUInt32(0);
			request.AppendBytes(data);
			DataBuffer response = SendAndReceive(request, 0, -1, "");
			return BytesToHex(response.ToArray());
		}

		/// <summary>
		/// Not ready while the connection is rekeying; SendPacket waits on this before writing.
		/// </summary>
		protected internal override bool IsReady()
		{
			return base.IsReady() && !IsRekeying;
		}

		/// <summary>
		/// Writes one framed request: waits for other senders and for readiness, fills in the
		/// length and request id, then sends.
		/// </summary>
		private void SendPacket(DataBuffer request)
		{
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				// One sender at a time; waiting threads pump events until the sending flag drops.
				while (sending) {
					ProcessEvents();
				}
				if (!sending) {
					while (!IsReady()) {
						ProcessEvents();
					}
				}
				sending = true;
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			try {
				// The length excludes its own four bytes; a 13-byte buffer gets 9.
				request.SetInt32At(0, request.GetLength() - 4);
				// The id goes after the 4-byte length and the type byte; INIT is skipped because
				// that slot holds the version.
				if (request.GetByte(4) != 1) {
					request.SetInt32At(5, requestId = requestId + 1);
				}
				channel.SendExtendedData(request.GetRawBuffer(), 0, request.GetLength());
			}
			finally {
				// Logging and clearing the flag run in finally so a failed send does not block
				// later senders.
				LogPacket(request, true);
				object finishLock;
				System.Threading.Monitor.Enter(finishLock = syncObject);
				try {
					sending = false;
					DictionaryHelper.PulseAll(syncObject);
				}
				finally {
					System.Threading.Monitor.Exit(finishLock);
				}
			}
		}

		/// <summary>
		/// Waits for a packet, takes the front one and checks its id, then its status or type,
		/// before returning it with the read position just past the id.
		/// </summary>
		protected internal DataBuffer ReceivePacket(int expectedType, int allowedStatus, int expectedId, string operation)
		{
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				waiting = true;
				try {
					// Pumps events until a packet arrives, failing if the connection drops
					// meanwhile.
					while (receivedPackets.Count == 0) {
						ProcessEvents();
						if (!IsConnected()) {
							string message = "Encountered error while waiting for packet: server disconnected.";
							throw new CryptoException(ServerDisconnectedError, message);
						}
					}
				}
				finally {
					waiting = false;
					DictionaryHelper.PulseAll(syncObject);
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			DataBuffer packet = null;
			// Packets were stored with the type byte consumed, so the next read is the id.
			packet = (DataBuffer)receivedPackets[0];
			receivedPackets.RemoveAt(0);
			int packetType = ISftpRequestContext.GetPacketType(packet);
			try {
				// VERSION replies carry no id and skip the id check.
				if (packetType != SshHelpers.SftpVersion) {
					lastResponseId = packet.ReadUInt32();
					if (lastResponseId != expectedId) {
						string message = operation + " failed: received invalid response from server (expected response id " + expectedId + "; received " + lastResponseId + ").";
						throw new CryptoException(BadPacketError, message);
					}
				}
				// With -1 no status or type check is made.
				if (allowedStatus != -1) {
					if (packetType == SshHelpers.PacketStatus) {
						lastStatus = packet.ReadUInt32();
						if (lastStatus != 0 && lastStatus != allowedStatus) {
							string statusText = null;
							// Above version 2 the server's message text is read; older versions
							// get text from a local table. A result looks like "File delete failed
							// [3]: Permission denied."
							if (NegotiatedVersion > 2) {
								statusText = packet.ReadStringWithEncoding(GetEncoding());
							}
							else {
								statusText = SshHelpers.GetStatusMessage(lastStatus);
							}
							string message = operation + " failed [" + lastStatus + "]";
							if (statusText != null && statusText.Length > 0) {
								message = message + ": " + statusText;
							}
							if (!message.EndsWith(".", System.StringComparison.Ordinal)) {
								message += ".";
							}
							throw new CryptoException(1103, message);
						}
					}
					else if (packetType != expectedType) {
						string message = operation + " failed: received invalid response from server (expected response type " + expectedType + "; received " + packetType + ").";
						throw new CryptoException(BadPacketError, message);
					}
				}
				// Before returning, waits until the channel's send window is open again.
				while (channel.GetSendWindow() <= 0L) {
					ProcessEvents();
				}
			}
			finally {
				LogPacket(packet, false);
			}
			return packet;
		}

		/// <summary>
		/// Sends CLOSE for a handle; does nothing when disconnected or when the handle is NoBytes.
		/// </summary>
		private void CloseRemoteHandle(byte[] handle)
		{
			if (!IsConnected()) {
				return;
			}
			if (!ByteBuffer.ContentEquals(handle, ConnectionDefaults.NoBytes)) {
				DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
				request.WriteBlob(handle);
				SendAndReceive(request, SshHelpers.PacketStatus, 0, "Close file handle");
			}
		}

		/// <summary>
		/// Closes the local side of every job and, when connected, its nonempty remote handle.
		/// </summary>
		private void CloseJobs(Runtime2.ObjectList jobs)
		{
			for (int i = 0; i < jobs.Count; i++) {
				TransferJob job = (TransferJob)jobs[i];
				if (!job.IsClosed()) {
					job.Close();
				}
				if (job.GetData() != null && job.GetData().Length > 0 && IsConnected()) {
					CloseFileHandle(job.GetData());
				}
			}
		}

		/// <summary>
		/// Opens a directory handle into directoryHandle for the READDIR loops;
		/// CloseRemoteDirectory releases it.
		/// </summary>
		public void OpenRemoteDirectory(string path)
		{
			if (useSftpChannel) {
				session.CanonicalizeRequest(path);
				return;
			}
			DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpOpendir);
			request.WriteStringWithEncoding(path, GetEncoding());
			DataBuffer response = SendAndReceive(request, SshHelpers.PacketHandle, 0, "Open remote directory");
			directoryHandle = response.ReadBlob();
		}

		public void CloseRemoteDirectory()
		{
			if (useSftpChannel) {
				session.GetCachedHandle();
			}
			else {
				CloseRemoteHandle(directoryHandle);
				directoryHandle = ConnectionDefaults.NoBytes;
			}
		}

		/// <summary>
		/// Lists remotePath into directoryEntries, applying include and exclude masks, and reports
		/// each kept entry to the listener.
		/// </summary>
		private void ReadDirectory()
		{
			directoryEntries.Clear();
			if (remotePath == null || remotePath.Length == 0) {
				string message = "You must set RemotePath before attempting to list the directory.";
				throw new CryptoException(1106, message);
			}
			OpenRemoteDirectory(remotePath);
			bool done = false;
			try {
				// The start event fires after the directory opens; the complete event fires only
				// when the listing ends without error.
				NotifyFileStart(1, "", remotePath);
				do {
					CheckInterrupted();
					DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpReaddir);
					request.WriteBlob(directoryHandle);
					DataBuffer response = SendAndReceive(request, SshHelpers.PacketName, 1, "Read remote directory");
					if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketName) {
						int count = response.ReadUInt32();
						// An empty NAME packet also ends the listing.
						if (count == 0) {
							LogDetailAtLevel(1, "Empty directory listing packet. Aborting read remote directory.", InfoCategory);
							done = true;
						}
						for (int i = 0; i < count; i++) {
							string fileName = response.ReadStringWithEncoding(GetEncoding());
							string longName = fileName;
							// Version 3 and below send a long name after each file name; newer
							// versions do not, so the file name stands in both places.
							if (NegotiatedVersion <= 3) {
								longName = response.ReadStringWithEncoding(GetEncoding());
							}
							IStringSink attributes = new IStringSink(response, NegotiatedVersion);
							// Attributes are exposed for the listener callback and cleared after
							// the entry.
							currentEntryAttributes = attributes;
							DirectoryEntryInfo entry = new DirectoryEntryInfo(longName, fileName, attributes.IsDirectory, attributes.IsLink, attributes.Size, FormatTime(attributes.ModifiedTime));
							// With neither remoteFile nor excludeFileMask set, every entry is
							// kept.
							bool include = ByteUtil.IsNullOrEmpty(remoteFile) && ByteUtil.IsNullOrEmpty(excludeFileMask);
							if (!include) {
								// With a delimiter both masks are lists: remoteFile "*.txt|*.log",
								// delimiter "|" and exclude "old*" keep "a.txt", drop "old.log"
								// and drop "b.csv". An exclude match always wins over an include
								// match.
								if (!ByteUtil.IsNullOrEmpty(fileMaskDelimiter)) {
									if (!ByteUtil.IsNullOrEmpty(remoteFile)) {
										string[] masks = ByteUtil.Split(remoteFile, fileMaskDelimiter, true);
										for (int j = 0; j < masks.Length; j++) {
											if (FileNameMatcher.IsMatchIgnoreCase(fileName, masks[j], ignoreFileMaskCase)) {
												include = true;
												break;
											}
										}
									}
									else {
										include = true;
									}
									if (!ByteUtil.IsNullOrEmpty(excludeFileMask)) {
										string[] excludeMasks = ByteUtil.Split(excludeFileMask, fileMaskDelimiter, true);
										bool excluded = false;
										for (int k = 0; k < excludeMasks.Length; k++) {
											if (FileNameMatcher.IsMatchIgnoreCase(fileName, excludeMasks[k], ignoreFileMaskCase)) {
												excluded = true;
												break;
											}
										}
										if (excluded) {
											include = false;
										}
									}
								}
								else {
									// Without a delimiter each mask is matched as a single
									// pattern.
									if (!ByteUtil.IsNullOrEmpty(remoteFile)) {
										include = FileNameMatcher.IsMatchIgnoreCase(fileName, remoteFile, ignoreFileMaskCase);
									}
									else {
										include = true;
									}
									if (!ByteUtil.IsNullOrEmpty(excludeFileMask)) {
										bool excluded = FileNameMatcher.IsMatchIgnoreCase(fileName, excludeFileMask, ignoreFileMaskCase);
										if (excluded) {
											include = false;
										}
									}
								}
							}
							if (include) {
								AddDirectoryEntry(entry);
							}
							currentEntryAttributes = null;
						}
					}
					else if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus) {
						done = true;
					}
				}
				while (!done);
			}
			finally {
				CloseRemoteDirectory();
			}
			NotifyFileComplete(1, "", remotePath);
		}

		/// <summary>
		/// In direct mode opens a remote file with mode 4 for writing or 3 for reading, the same
		/// codes the transfer actions use, and returns the handle.
		/// </summary>
		public byte[] OpenFileHandle(string directory, string file, bool write)
		{
			if (useSftpChannel) {
				return session.OpenHandle(directory, file, write);
			}
			DataBuffer request = SshHelpers.CreateOpenRequest(directory, file, write ? 4 : 3, 0L, NegotiatedVersion, transferMode, resumeSupport, allowBackslash, ConnectionDefaults.Backslash, GetEncoding());
			DataBuffer response = SendAndReceive(request, SshHelpers.PacketHandle, 0, "Open remote file");
			return response.ReadBlob();
		}

		/// <summary>
		/// Opens a remote file for the current action and wraps the handle in a TransferJob with
		/// its start offset and, when known, the remote size and times.
		/// </summary>
		private TransferJob OpenTransferJob(string path, long offset)
		{
			if (path.Length == 0) {
				string message = "You must set RemoteFile before attempting a download or upload.";
				throw new CryptoException(1107, message);
			}
			IStringSink attributes = null;
			// Downloads always read attributes first; action 5 reads them only when the file
			// already exists.
			if (currentAction == 3 || (currentAction == 5 && FileExistsRemote(path))) {
				attributes = QueryFileProperties(path, false);
			}
			DataBuffer request = SshHelpers.CreateOpenRequest(remotePath, path, currentAction, offset, NegotiatedVersion, transferMode, resumeSupport, allowBackslash, ConnectionDefaults.Backslash, GetEncoding());
			DataBuffer response = SendAndReceive(request, SshHelpers.PacketHandle, 0, "Open remote file");
			TransferJob job = new TransferJob(path, response.ReadBlob());
			// For action 5 the job starts at the remote size, so data is written after the
			// existing content.
			if (currentAction == 5 && attributes != null) {
				job.SetStartByte(attributes.Size);
			}
			else {
				job.SetStartByte(offset);
			}
			// The transfer limit is copied onto the job; the download loops trim data past it.
			job.elapsed = transferredLimit;
			if (attributes != null) {
				// The remote size is stored through SetBytesTransferred; the download loops use
				// that value as the total for percent.
				job.SetBytesTransferred(attributes.Size);
				job.SetModifiedTime(attributes.ModifiedTime);
				job.SetAccessTime(attributes.AccessTime);
				job.SetCreateTime(attributes.CreationTime);
			}
			return job;
		}

		public void CloseFileHandle(byte[] handle)
		{
			if (useSftpChannel) {
				session.CloseHandle(handle);
				return;
			}
			CloseRemoteHandle(handle);
		}

		/// <summary>
		/// Opens queued pairs as jobs until the queue is empty or the simultaneous limit is
		/// reached; a pair that fails to open is reported and skipped.
		/// </summary>
		private void StartQueuedTransfers(Runtime2.ObjectList jobs)
		{
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				while (transferQueue.Count >= 2 && jobs.Count < simultaneousTransferLimit) {
					if (!IsConnected()) {
						string message = "Connection closed unexpectedly.";
						throw new CryptoException(DisconnectedError, message);
					}
					string remoteName = (string)transferQueue[0];
					string localName = (string)transferQueue[1];
					transferQueue.RemoveAt(0);
					transferQueue.RemoveAt(0);
					try {
						TransferJob job = null;
						if (currentAction == 3) {
							job = OpenTransferJob(remoteName, 0L);
							job.Open(localName, resumeSupport);
							NotifyFileStart(1, job.GetFileName(), job.GetLocalFile());
						}
						else {
							long[] fileLength = new long[1];
							Runtime2.IDataStream input = null;
							try {
								// For uploads the local file opens first and is closed again if
								// the remote open fails.
								input = TransferJob.OpenForUpload(localName, fileLength, 0L);
								job = OpenTransferJob(remoteName, 0L);
								job.AttachNamed(localName, input, true);
								job.SetBytesTransferred(fileLength[0]);
								NotifyFileStart(0, job.GetFileName(), job.GetLocalFile());
							}
							catch (CryptoException ex) {
								if (input != null) {
									try {
										input.Close();
									}
									catch (System.IO.IOException) {
									}
								}
								throw ex;
							}
						}
						if (job != null) {
							jobs.Add(job);
						}
					}
					catch (CryptoException ex) {
						// A failed pair is reported with both names and the loop moves to the next
						// pair.
						ReportFileError(ex.GetCode(), ex.GetMessageText(), localName, remoteName);
					}
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Reads a symbolic link target; version 3 or later is required.
		/// </summary>
		private string ReadLink(string path)
		{
			if (NegotiatedVersion < 3) {
				throw new CryptoException(1103, string.Concat("Not supported for SFTP version ", NegotiatedVersion));
			}
			DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpReadlink);
			request.WriteStringWithEncoding(path, GetEncoding());
			// Status 5 is accepted by ReceivePacket and then reported as a missing link target
			// with code 1106.
			DataBuffer response = SendAndReceive(request, SshHelpers.PacketName, 5, "Read link.");
			if (lastStatus == 5) {
				string message = "Cannot resolve symbol link \"" + path + "\": link target does not exist.";
				throw new CryptoException(1106, message);
			}
			response.ReadUInt32();
			path = response.ReadStringWithEncoding(GetEncoding());
			return path;
		}

		/// <summary>
		/// Pipelined download: each job keeps up to maxOutstandingPackets requests in flight and
		/// steps its marker through stat, open, read, close and done as replies come back.
		/// </summary>
		private void DownloadAsync()
		{
			Runtime2.ObjectList jobs = new Runtime2.ObjectList();
			bool singleFile = false;
			TransferJob job;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				// With an empty queue a single job is built from remoteFile and localFile; errors
				// for it are thrown rather than reported per file.
				if (transferQueue.Count <= 0) {
					singleFile = true;
					job = new TransferJob(remoteFile, null);
					job.elapsed = transferredLimit;
					job.SetStartByte(startOffset);
					job.SetBytesTotal(startOffset);
					// GetFileName holds the local path and GetLocalFile the remote path here, and
					// the rest of the loop uses them that way.
					job.SetFileName(localFile);
					job.SetLocalFile(remoteFile);
					job.Queue.SetCapacity(maxOutstandingPackets);
					// Marker 0 sends STAT first to learn size and times; marker 3 skips to the
					// open.
					if (useFxpStat) {
						job.Queue.SetMarker(0);
					}
					else {
						job.Queue.SetMarker(3);
					}
					try {
						if (localOutputStream != null) {
							job.Attach(localOutputStream, AutoCloseStreams);
						}
						else {
							job.Open(localFile, resumeSupport);
						}
					}
					catch (CryptoException ex) {
						try {
							job.Close();
						}
						catch (CryptoException) {
						}
						throw ex;
					}
					jobs.Add(job);
					NotifyFileStart(1, job.GetFileName(), job.GetLocalFile());
					// startOffset is cleared so later actions do not inherit it.
					startOffset = 0L;
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			if (!IsConnected()) {
				string message = "Connection closed unexpectedly.";
				throw new CryptoException(DisconnectedError, message);
			}
			object loopLock;
			System.Threading.Monitor.Enter(loopLock = syncObject);
			try {
				try {
					// Runs while queued pairs or open jobs remain; an interrupt stops new pairs
					// and ends the loop once no jobs are left.
					while (transferQueue.Count > 0 || jobs.Count > 0) {
						if (transferQueue.Count > 0) {
							if (interrupted && jobs.Count == 0) {
								break;
							}
							while (!interrupted && transferQueue.Count >= 2 && jobs.Count < simultaneousTransferLimit) {
								if (!IsConnected()) {
									string message = "Connection closed unexpectedly.";
									throw new CryptoException(DisconnectedError, message);
								}
								string remoteName = (string)transferQueue[0];
								string localName = (string)transferQueue[1];
								transferQueue.RemoveAt(0);
								transferQueue.RemoveAt(0);
								try {
									TransferJob queuedJob = new TransferJob(remoteName, null);
									queuedJob.SetFileName(localName);
									queuedJob.SetLocalFile(remoteName);
									queuedJob.Queue.SetCapacity(maxOutstandingPackets);
									if (useFxpStat) {
										queuedJob.Queue.SetMarker(0);
									}
									else {
										queuedJob.Queue.SetMarker(3);
									}
									queuedJob.Open(localName, resumeSupport);
									NotifyFileStart(1, queuedJob.GetFileName(), queuedJob.GetLocalFile());
									if (queuedJob != null) {
										jobs.Add(queuedJob);
									}
								}
								catch (CryptoException ex) {
									ReportFileError(ex.GetCode(), ex.GetMessageText(), localName, remoteName);
								}
							}
						}
						// Each pass may send one request for a job, then handles at most one
						// reply, which can belong to any job.
						for (int i = 0; i < jobs.Count; i++)
						{
							if (!IsConnected()) {
								string message = "Connection closed unexpectedly.";
								throw new CryptoException(DisconnectedError, message);
							}
							job = (TransferJob)jobs[i];
							// A closed job is marked 1 so the cleanup pass removes it.
							if (job.IsClosed()) {
								job.Queue.SetMarker(1);
							}
							else {
								// On interrupt, jobs with an open handle (markers 4 and 5) go to
								// closing, and jobs not yet holding one finish at once.
								if (interrupted && !job.Queue.IsFull()) {
									if (3 < job.Queue.GetMarker() && job.Queue.GetMarker() < 6) {
										job.Queue.SetMarker(6);
									}
									else if (job.Queue.GetMarker() <= 3) {
										job.Queue.SetMarker(10);
									}
								}
								// Marker 0 sends STAT and waits in 2; the reply sets attributes
								// and moves to 3.
								if (job.Queue.GetMarker() == 0 && !job.Queue.IsFull()) {
									if (job.GetLocalFile().Length == 0) {
										string message = "You must set RemoteFile before attempting a download or upload.";
										throw new CryptoException(1107, message);
									}
									string statPath = job.GetLocalFile();
									if (!statPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
										statPath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, job.GetLocalFile());
									}
									DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpStat);
									request.WriteStringWithEncoding(statPath, GetEncoding());
									if (NegotiatedVersion >= 4) {
										request.WriteUInt32(65535);
									}
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(2);
								}
								else if (job.Queue.GetMarker() == 3 && !job.Queue.IsFull()) {
									// Marker 3 sends OPEN and waits in 4; the reply stores the
									// handle and moves to 5.
									DataBuffer request = SshHelpers.CreateOpenRequest(remotePath, job.GetLocalFile(), currentAction, startOffset, NegotiatedVersion, transferMode, resumeSupport, allowBackslash, ConnectionDefaults.Backslash, GetEncoding());
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(4);
								}
								else if (job.Queue.GetMarker() == 5 && !job.Queue.IsFull()) {
									// bytesTotal is the next read offset and startByte the bytes
									// received, so their difference is the data requested but not
									// yet returned.
									long outstanding = job.GetBytesTotal() - job.GetStartByte();
									long readOffset = job.GetBytesTotal();
									// A read goes out either when the size is unknown or passed
									// and nothing is in flight, as a probe for more data, or when
									// still inside the known size and the outstanding bytes fit in
									// the local window.
									if ((job.GetBytesTransferred() == 0L || readOffset > job.GetBytesTransferred()) && job.Queue.GetCount() == 0 || (readOffset <= job.GetBytesTransferred() && outstanding < channel.GetLocalWindow())) {
										DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRead);
										request.WriteBlob(job.GetData());
										request.WriteUInt64(readOffset);
										// The read is shrunk to fit the window: with a 100000-byte
										// window, 80000 outstanding and 32768 max, it asks for
										// 20000 and bytesTotal grows by 20000.
										if (channel.GetLocalWindow() < outstanding + maxDataSize && outstanding < channel.GetLocalWindow()) {
											request.WriteUInt32Value(channel.GetLocalWindow() - outstanding);
											job.SetBytesTotal(readOffset + channel.GetLocalWindow() - outstanding);
										}
										else {
											request.WriteUInt32(maxDataSize);
											job.SetBytesTotal(readOffset + maxDataSize);
										}
										SendPacket(request);
										job.Queue.Enqueue(requestId);
									}
								}
								else if (job.Queue.GetMarker() == 6 && !job.Queue.IsFull()) {
									// Marker 6 sends CLOSE and waits in 7.
									DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
									request.WriteBlob(job.GetData());
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(7);
								}
								ProcessEvents();
								CryptoException error = null;
								try {
									if (receivedPackets.Count > 0) {
										// Finds the smallest id still awaited across all jobs;
										// note that job is reassigned to that job, so the reply
										// handling and the finish checks below act on it, not on
										// jobs[i].
										int nextId = requestId;
										for (int j = 0; j < jobs.Count; j++) {
											TransferJob candidate = (TransferJob)jobs[j];
											if (candidate.Queue.GetCount() > 0 && candidate.Queue.Peek() < nextId) {
												job = candidate;
												nextId = candidate.Queue.Peek();
											}
										}
										// The id sits at offset 1, after the type byte; a front
										// packet with a higher id means the awaited reply has not
										// come yet, so this pass moves on.
										if (((DataBuffer)receivedPackets[0]).GetInt32(1) > nextId) {
											continue;
										}
										if (job.Queue.GetMarker() == 2) {
											DataBuffer response = ReceivePacket(105, 0, nextId, "Get file properties");
											job.Queue.Attributes = new IStringSink(response, NegotiatedVersion);
											job.Queue.RemoveFront(nextId);
											job.Queue.SetMarker(3);
										}
										else if (job.Queue.GetMarker() == 4) {
											DataBuffer response = ReceivePacket(102, 0, nextId, "Open remote file");
											// The open reply gives the handle, and attributes from
											// the earlier STAT become size and times.
											job.SetData(response.ReadBlob());
											if (job.Queue.Attributes != null) {
												job.SetBytesTransferred(job.Queue.Attributes.Size);
												job.SetModifiedTime(job.Queue.Attributes.ModifiedTime);
												job.SetAccessTime(job.Queue.Attributes.AccessTime);
												job.SetCreateTime(job.Queue.Attributes.CreationTime);
											}
											job.Queue.RemoveFront(nextId);
											job.Queue.SetMarker(5);
										}
										else if (job.Queue.GetMarker() == 5) {
											DataBuffer response = null;
											try {
												response = ReceivePacket(103, 1, nextId, "Read remote file");
											}
											catch (CryptoException ex) {
												// Status 23 while bytesTotal exceeds the known size
												// is treated like end of file: a bare STATUS-type
												// buffer is built so the job moves to closing.
												if (lastStatus == 23 && job.GetBytesTotal() > job.GetBytesTransferred()) {
													response = new DataBuffer();
													response.WriteByteValue(101);
												}
												else {
													throw ex;
												}
											}
											job.Queue.RemoveFront(nextId);
											if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketData) {
												bool limitReached = false;
												byte[] data = response.ReadBlob();
												// With a limit set, data past it is cut: limit
												// 100000, 90000 taken and 32768 received keeps 10000
												// and requests cancellation.
												if (job.elapsed > 0L && data.Length + job.GetResumeOffset() > job.elapsed) {
													data = ByteUtil.CopyRange(data, 0, (int)(job.elapsed - job.GetResumeOffset()));
													limitReached = true;
												}
												job.SetStartByte(job.GetStartByte() + data.Length);
												// Once the received bytes reach the known size,
												// bytesTotal is pinned to it so no reads go past the
												// end.
												if (job.GetStartByte() == job.GetBytesTransferred()) {
													job.SetBytesTotal(job.GetBytesTransferred());
												}
												job.AddResumeOffset(data.Length);
												Runtime2.IDataStream output = job.GetReader();
												if (output != null) {
													// In text mode with differing end-of-line bytes,
													// server sequences are replaced with local ones as
													// data is written.
													if (transferMode == 1 && SshHelpers.ArraysDiffer(localEol, serverEol)) {
														SshHelpers.ReplaceBytes(output, data, serverEol, localEol);
													}
													else {
														output.Write(data);
													}
												}
												// Percent is received over size, 16384 of 65536
												// giving 25; -1 when the size is 0 or unknown.
												int percent = (job.GetBytesTransferred() != 0L) ? ((int)(job.GetStartByte() / (double)job.GetBytesTransferred() * 100.0)) : -1;
												bool[] cancel = new bool[]
												{
													limitReached
												};
												NotifyTransferProgress(1, job.GetFileName(), job.GetLocalFile(), job.GetStartByte(), percent, data, cancel);
												// A cancel from the listener, or a reached limit,
												// sends the job to closing.
												if (cancel[0]) {
													job.Queue.SetMarker(6);
												}
											}
											else if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus && (lastStatus == SshHelpers.StatusEndOfFile || (lastStatus == 23 && job.GetBytesTotal() > job.GetBytesTransferred()))) {
												job.Queue.SetMarker(6);
											}
										}
										else if (job.Queue.GetMarker() == 7) {
											DataBuffer response = null;
											try {
												// Close failures are reported and handled as a
												// STATUS reply, so the job still finishes once no
												// ids remain.
												response = ReceivePacket(103, 1, nextId, "Close file handle");
											}
											catch (CryptoException ex) {
												ReportError(ex.GetCode(), CryptoException.GetMessage(ex));
												response = new DataBuffer();
												response.WriteByteValue(101);
											}
											job.Queue.RemoveFront(nextId);
											if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus && job.Queue.GetCount() == 0) {
												job.Queue.SetMarker(10);
											}
										}
									}
								}
								catch (CryptoException ex) {
									error = ex;
								}
								catch (System.IO.IOException ex) {
									string message = "Cannot write LocalFile: " + CryptoException.GetMessage(ex);
									error = new CryptoException(FileWriteError, message);
								}
								bool finished = false;
								// A job finishes on marker 10 or on any error; its local output is
								// closed first.
								if (job.Queue.GetMarker() == 10 || error != null) {
									job.Close();
									// A file resumed past byte zero (its start byte less the bytes received) keeps its data.
									if (error != null && error.GetCode() == 1103 && job.GetStartByte() == job.GetResumeOffset()) {
										new Runtime2.LocalFileInfo(job.GetFileName()).Delete();
									}
									finished = true;
								}
								if (error != null) {
									// A single-file download throws; queued downloads report and
									// continue with the other jobs.
									if (singleFile) {
										throw error;
									}
									ReportFileError(error.GetCode(), error.GetMessageText(), job.GetFileName(), job.GetLocalFile());
								}
								else if (finished) {
									NotifyFileComplete(1, job.GetFileName(), job.GetLocalFile());
									if (preserveFileTime) {
										SetLocalFileTimes(job.GetFileName(), job.GetModifiedTime(), job.GetAccessTime(), job.GetCreateTime());
									}
								}
							}
						}
						// Removes jobs that are closed, done or marked 1 so the loop ends once all
						// are gone.
						int index = 0;
						while (index < jobs.Count) {
							TransferJob finishedJob = (TransferJob)jobs[index];
							if (!finishedJob.IsClosed() && finishedJob.Queue.GetMarker() != 10 && finishedJob.Queue.GetMarker() != 1) {
								index++;
							}
							else {
								jobs.RemoveAt(index);
							}
						}
					}
				}
				finally {
					// An interrupt is raised as an error here, after the loop has unwound.
					CheckInterrupted();
					CloseJobs(jobs);
				}
			}
			finally {
				System.Threading.Monitor.Exit(loopLock);
			}
		}

		/// <summary>
		/// Sequential download: each pass sends one READ per open job and waits for its reply
		/// before moving to the next job.
		/// </summary>
		private void DownloadSync()
		{
			Runtime2.ObjectList jobs = new Runtime2.ObjectList();
			bool singleFile = false;
			bool noQueue = false;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				// Queued pairs are opened up to the limit; otherwise the single job opens the
				// remote file at startOffset and writes to the attached stream or localFile.
				if (transferQueue.Count > 0) {
					StartQueuedTransfers(jobs);
				}
				else {
					noQueue = true;
					singleFile = true;
					// A failed local open closes the job and its remote handle before rethrowing.
					TransferJob job = OpenTransferJob(remoteFile, startOffset);
					job.elapsed = transferredLimit;
					try {
						if (localOutputStream != null) {
							job.Attach(localOutputStream, AutoCloseStreams);
						}
						else {
							job.Open(localFile, resumeSupport);
						}
					}
					catch (CryptoException ex) {
						try {
							job.Close();
							CloseFileHandle(job.GetData());
						}
						catch (CryptoException) {
						}
						throw ex;
					}
					jobs.Add(job);
					NotifyFileStart(1, job.GetFileName(), job.GetLocalFile());
					startOffset = 0L;
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			if (!IsConnected()) {
				string message = "Connection closed unexpectedly.";
				throw new CryptoException(DisconnectedError, message);
			}
			object loopLock;
			System.Threading.Monitor.Enter(loopLock = syncObject);
			try {
				try {
					// Repeats passes until no jobs remain, checking the connection, interrupts and
					// pending errors before each job.
					while (true) {
						bool removeClosed = false;
						for (int i = 0; i < jobs.Count; i++)
						{
							if (!IsConnected()) {
								string message = "Connection closed unexpectedly.";
								throw new CryptoException(DisconnectedError, message);
							}
							CheckInterrupted();
							ThrowPendingErrors();
							TransferJob job = (TransferJob)jobs[i];
							if (job.IsClosed()) {
								removeClosed = true;
							}
							else {
								CryptoException error = null;
								bool finished = false;
								try {
									DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRead);
									request.WriteBlob(job.GetData());
									request.WriteUInt64(job.GetStartByte());
									// The read asks for the smaller of the local window and
									// maxDataSize; a 20000-byte window with a 32768 maximum asks
									// for 20000.
									if (channel.GetLocalWindow() < maxDataSize) {
										request.WriteUInt32(channel.GetLocalWindow());
									}
									else {
										request.WriteUInt32(maxDataSize);
									}
									DataBuffer response = SendAndReceive(request, SshHelpers.PacketData, 1, "Read remote file");
									if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketData) {
										bool limitReached = false;
										byte[] data = response.ReadBlob();
										if (job.elapsed > 0L && data.Length + job.GetResumeOffset() > job.elapsed) {
											data = ByteUtil.CopyRange(data, 0, (int)(job.elapsed - job.GetResumeOffset()));
											limitReached = true;
										}
										job.SetStartByte(job.GetStartByte() + data.Length);
										job.AddResumeOffset(data.Length);
										Runtime2.IDataStream output = job.GetReader();
										if (output != null) {
											if (transferMode == 1 && SshHelpers.ArraysDiffer(localEol, serverEol)) {
												SshHelpers.ReplaceBytes(output, data, serverEol, localEol);
											}
											else {
												output.Write(data);
											}
										}
										int percent;
										if (job.GetBytesTransferred() == 0L) {
											percent = -1;
										}
										else {
											percent = (int)(job.GetStartByte() / (double)job.GetBytesTransferred() * 100.0);
										}
										bool[] cancel = new bool[]
										{
											limitReached
										};
										NotifyTransferProgress(1, job.GetFileName(), job.GetLocalFile(), job.GetStartByte(), percent, data, cancel);
										finished = cancel[0];
									}
									else if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus) {
										// Only an end-of-file status finishes the job; other
										// tolerated statuses leave it for the next pass.
										finished = (lastStatus == SshHelpers.StatusEndOfFile);
									}
								}
								catch (CryptoException ex) {
									error = ex;
								}
								catch (System.IO.IOException ex) {
									string message = "Cannot write LocalFile: " + CryptoException.GetMessage(ex);
									error = new CryptoException(FileWriteError, message);
								}
								if (finished || error != null) {
									removeClosed = true;
									job.Close();
									// The remote handle is closed unless the error has code 201; a
									// close failure becomes the job's error or, if there already
									// is one, is reported on its own.
									if (error == null || error.GetCode() != 201) {
										try {
											CloseFileHandle(job.GetData());
										}
										catch (CryptoException ex) {
											if (error == null) {
												error = ex;
											}
											else {
												ReportFileError(ex.GetCode(), "Failed to close remote file: " + ex.GetMessageText(), job.GetFileName(), job.GetLocalFile());
											}
										}
									}
								}
								if (error != null) {
									if (singleFile) {
										throw error;
									}
									ReportFileError(error.GetCode(), error.GetMessageText(), job.GetFileName(), job.GetLocalFile());
								}
								else if (finished) {
									NotifyFileComplete(1, job.GetFileName(), job.GetLocalFile());
									if (preserveFileTime) {
										SetLocalFileTimes(job.GetFileName(), job.GetModifiedTime(), job.GetAccessTime(), job.GetCreateTime());
									}
								}
							}
						}
						int index = 0;
						while (removeClosed && index < jobs.Count)
						{
							TransferJob closedJob = (TransferJob)jobs[index];
							if (closedJob.IsClosed()) {
								jobs.RemoveAt(index);
							}
							else {
								index++;
							}
						}
						// After each pass, with a queue in use, the timeout clock is restarted and
						// freed slots are refilled from transferQueue.
						if (!noQueue) {
							RefreshTimeoutClock(0);
							StartQueuedTransfers(jobs);
						}
						if (jobs.Count <= 0) {
							break;
						}
						// The single-file rule holds only while one job remains, so later errors
						// in a multi-job run are reported rather than thrown.
						singleFile = (singleFile && jobs.Count <= 1);
					}
				}
				finally {
					CloseJobs(jobs);
				}
			}
			finally {
				System.Threading.Monitor.Exit(loopLock);
			}
		}

		/// <summary>
		/// Pipelined upload: each job reads local data in maxDataSize blocks and keeps writes in
		/// flight, stepping its marker through stat, open, write, close, optional set-times and
		/// done.
		/// </summary>
		private void UploadAsync()
		{
			Runtime2.ObjectList jobs = new Runtime2.ObjectList();
			bool singleFile = false;
			bool noQueue = false;
			TransferJob job;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				OnStateChanged();
				if (transferQueue.Count <= 0) {
					singleFile = true;
					noQueue = true;
					long[] fileLength = new long[1];
					Runtime2.IDataStream input = null;
					try {
						// Without an upload stream the local file opens at startOffset and its
						// length comes back in fileLength.
						if (localInputStream == null) {
							input = TransferJob.OpenForUpload(localFile, fileLength, startOffset);
						}
					}
					catch (CryptoException ex) {
						if (input != null) {
							try {
								input.Close();
							}
							catch (System.IO.IOException) {
							}
						}
						throw ex;
					}
					job = new TransferJob(remoteFile, null);
					job.elapsed = transferredLimit;
					job.SetStartByte(startOffset);
					job.SetFileName(localFile);
					job.SetLocalFile(remoteFile);
					job.Queue.SetCapacity(maxOutstandingPackets);
					// Action 4 opens the remote file directly; action 5 first sends STAT to learn
					// the remote size for appending.
					if (currentAction == 4) {
						job.Queue.SetMarker(3);
					}
					else if (currentAction == 5) {
						job.Queue.SetMarker(0);
					}
					try {
						if (localInputStream != null) {
							try {
								// A failed seek on the upload stream is reported but the upload
								// goes on.
								if (startOffset > 0L) {
									localInputStream.Seek(startOffset);
								}
							}
							catch (System.IO.IOException) {
								ReportError(LocalFileReadError, "Failed to skip '" + startOffset + "' bytes for upload stream.");
							}
							job.AttachNamed("", localInputStream, AutoCloseStreams);
							try {
								// The stream's Available count, plus startOffset for action 4,
								// becomes the total for percent; a failure to read it leaves the
								// total unset.
								job.SetBytesTransferred(localInputStream.Available() + ((currentAction == 4) ? startOffset : 0L));
							}
							catch (System.Exception) {
							}
						}
						else {
							job.AttachNamed(localFile, input, true);
							// For a file, the total is its length less startOffset for action 5.
							job.SetBytesTransferred(fileLength[0] - ((currentAction == 4) ? 0L : startOffset));
						}
						// Action 4 moves the position counter by startOffset so progress counts
						// the skipped bytes.
						if (currentAction == 4) {
							job.Advance(startOffset);
						}
					}
					catch (CryptoException ex) {
						try {
							job.Close();
							CloseFileHandle(job.GetData());
						}
						catch (CryptoException) {
						}
						throw ex;
					}
					jobs.Add(job);
					NotifyFileStart(0, job.GetFileName(), job.GetLocalFile());
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			if (!IsConnected()) {
				string message = "Connection closed unexpectedly.";
				throw new CryptoException(DisconnectedError, message);
			}
			// One read buffer is reused for all jobs; sentData keeps a copy of the last block for
			// the progress callback.
			byte[] readBuffer = new byte[maxDataSize];
			byte[] sentData = null;
			CryptoException error = null;
			object loopLock;
			System.Threading.Monitor.Enter(loopLock = syncObject);
			try {
				try {
					while (transferQueue.Count > 0 || jobs.Count > 0) {
						if (transferQueue.Count > 0) {
							if (interrupted && jobs.Count == 0) {
								break;
							}
							while (!interrupted && transferQueue.Count >= 2 && jobs.Count < simultaneousTransferLimit) {
								if (!IsConnected()) {
									string message = "Connection closed unexpectedly.";
									throw new CryptoException(DisconnectedError, message);
								}
								string remoteName = (string)transferQueue[0];
								string localName = (string)transferQueue[1];
								transferQueue.RemoveAt(0);
								transferQueue.RemoveAt(0);
								try {
									TransferJob queuedJob = new TransferJob(remoteName, null);
									queuedJob.SetFileName(localName);
									queuedJob.SetLocalFile(remoteName);
									queuedJob.Queue.SetCapacity(maxOutstandingPackets);
									if (currentAction == 4) {
										queuedJob.Queue.SetMarker(3);
									}
									else if (currentAction == 5) {
										queuedJob.Queue.SetMarker(0);
									}
									long[] queuedLength = new long[1];
									Runtime2.IDataStream queuedInput = null;
									try {
										queuedInput = TransferJob.OpenForUpload(localName, queuedLength, 0L);
										queuedJob.AttachNamed(localName, queuedInput, true);
										queuedJob.SetBytesTransferred(queuedLength[0]);
										NotifyFileStart(0, queuedJob.GetFileName(), queuedJob.GetLocalFile());
									}
									catch (CryptoException ex) {
										if (queuedInput != null) {
											try {
												queuedInput.Close();
											}
											catch (System.IO.IOException) {
											}
										}
										throw ex;
									}
									if (queuedJob != null) {
										jobs.Add(queuedJob);
									}
								}
								catch (CryptoException ex) {
									ReportFileError(ex.GetCode(), ex.GetMessageText(), localName, remoteName);
								}
							}
						}
						for (int i = 0; i < jobs.Count; i++)
						{
							if (!IsConnected()) {
								string message = "Connection closed unexpectedly.";
								throw new CryptoException(DisconnectedError, message);
							}
							job = (TransferJob)jobs[i];
							if (job.IsClosed()) {
								job.Queue.SetMarker(1);
							}
							else
							{
								// The error is reset per job so one job's failure does not finish
								// another.
								error = null;
								if (interrupted && !job.Queue.IsFull()) {
									if (3 < job.Queue.GetMarker() && job.Queue.GetMarker() < 6) {
										job.Queue.SetMarker(6);
									}
									else if (job.Queue.GetMarker() <= 3) {
										job.Queue.SetMarker(10);
									}
								}
								if (job.Queue.GetMarker() == 0 && !job.Queue.IsFull()) {
									// Outside action 5 the stat step is skipped; the continue also
									// skips reply handling for this pass.
									if (currentAction != 5) {
										job.Queue.SetMarker(3);
										continue;
									}
									if (job.GetLocalFile().Length == 0) {
										string message = "You must set RemoteFile before attempting a download or upload.";
										throw new CryptoException(1107, message);
									}
									string statPath = job.GetLocalFile();
									if (!statPath.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
										statPath = SshHelpers.CombineRemotePath(allowBackslash, remotePath, job.GetLocalFile());
									}
									DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpStat);
									request.WriteStringWithEncoding(statPath, GetEncoding());
									if (NegotiatedVersion >= 4) {
										request.WriteUInt32(65535);
									}
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(2);
								}
								else if (job.Queue.GetMarker() == 3 && !job.Queue.IsFull()) {
									if (job.GetLocalFile().Length == 0) {
										string message = "You must set RemoteFile before attempting a download or upload.";
										throw new CryptoException(1107, message);
									}
									DataBuffer request = SshHelpers.CreateOpenRequest(remotePath, job.GetLocalFile(), currentAction, startOffset, NegotiatedVersion, transferMode, resumeSupport, allowBackslash, ConnectionDefaults.Backslash, GetEncoding());
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(4);
								}
								else if (job.Queue.GetMarker() == 5 && !job.Queue.IsFull()) {
									// In real-time mode a deadline of now plus
									// realTimeUploadAgeLimit seconds is set before the first read.
									if (realTimeUpload && job.GetStatus() == null) {
										job.SetStatus(new TimeStamp().AddSeconds(realTimeUploadAgeLimit));
									}
									try {
										// An empty read means no data right now; in real-time mode
										// the job keeps waiting until the deadline passes, then
										// closes once no writes are pending.
										int count = job.GetWriter()._fn(readBuffer, 0, readBuffer.Length);
										if (count <= 0) {
											if (realTimeUpload && job.GetStatus().CompareTo2(TimeStamp.Create()) > 0) {
												continue;
											}
											if (job.Queue.GetCount() == 0) {
												job.Queue.SetMarker(6);
											}
										}
										else {
											DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpWrite);
											request.WriteBlob(job.GetData());
											request.WriteUInt64(job.GetStartByte());
											// In text mode local end-of-line sequences become
											// server ones; the total grows by the change in size,
											// so 1000 bytes becoming 1010 add 10, except in
											// real-time mode.
											if (transferMode == 1 && SshHelpers.ArraysDiffer(localEol, serverEol)) {
												int originalCount = count;
												sentData = SshHelpers.ReplaceBytesCopy(readBuffer, localEol, serverEol, count);
												count = sentData.Length;
												request.WriteBlobRange(sentData, 0, count);
												if (!realTimeUpload) {
													job.SetBytesTransferred(job.GetBytesTransferred() + (count - originalCount));
												}
											}
											else {
												request.WriteBlobRange(readBuffer, 0, count);
												sentData = new byte[count];
												Runtime2.BufferOps.CopyArray(readBuffer, 0, sentData, 0, count);
											}
											SendPacket(request);
											job.Queue.Enqueue(requestId);
											// The remote offset and the position both advance by
											// the bytes sent, which after conversion can differ
											// from the bytes read.
											job.SetStartByte(job.GetStartByte() + count);
											job.Advance(count);
										}
									}
									catch (CryptoException ex) {
										error = ex;
									}
									catch (System.IO.IOException ex) {
										string message = "Cannot read LocalFile: " + CryptoException.GetMessage(ex);
										error = new CryptoException(LocalFileReadError, message);
									}
								}
								else if (job.Queue.GetMarker() == 6 && !job.Queue.IsFull()) {
									DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
									request.WriteBlob(job.GetData());
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(7);
								}
								else if (job.Queue.GetMarker() == 8 && !job.Queue.IsFull()) {
									DataBuffer request = CreateSetTimesPacket(job);
									SendPacket(request);
									job.Queue.Enqueue(requestId);
									job.Queue.SetMarker(9);
								}
								ProcessEvents();
								try {
									if (receivedPackets.Count > 0) {
										// As in the download loop, the reply is matched to the job
										// with the smallest awaited id, and job is reassigned to
										// it.
										int nextId = requestId;
										for (int j = 0; j < jobs.Count; j++) {
											TransferJob candidate = (TransferJob)jobs[j];
											if (candidate.Queue.GetCount() > 0 && candidate.Queue.Peek() < nextId) {
												job = candidate;
												nextId = candidate.Queue.Peek();
											}
										}
										if (((DataBuffer)receivedPackets[0]).GetInt32(1) > nextId) {
											continue;
										}
										if (job.Queue.GetMarker() == 2) {
											try {
												DataBuffer response = ReceivePacket(105, 0, nextId, "Get file properties");
												job.Queue.Attributes = new IStringSink(response, NegotiatedVersion);
											}
											catch (CryptoException) {
											}
											job.Queue.RemoveFront(nextId);
											job.Queue.SetMarker(3);
										}
										else if (job.Queue.GetMarker() == 4) {
											DataBuffer response = null;
											// A failed open throws for the single upload; for
											// queued files the local reader is closed, the job
											// marked done and the error reported.
											if (noQueue) {
												response = ReceivePacket(102, 0, nextId, "Open remote file");
											}
											else {
												try {
													response = ReceivePacket(102, 0, nextId, "Open remote file");
												}
												catch (CryptoException ex) {
													if (job.GetWriter() != null) {
														try {
															job.GetWriter().Close();
														}
														catch (System.IO.IOException) {
														}
													}
													job.Queue.RemoveFront(nextId);
													job.Queue.SetMarker(10);
													ReportFileError(ex.GetCode(), ex.GetMessageText(), job.GetFileName(), job.GetLocalFile());
													continue;
												}
											}
											if (error == null) {
												job.SetData(response.ReadBlob());
												// For action 5 with known attributes, writing starts
												// at the remote size.
												if (currentAction == 5 && job.Queue.Attributes != null) {
													job.SetStartByte(job.Queue.Attributes.Size);
												}
												job.Queue.SetMarker(5);
											}
											// startOffset is cleared once the first open reply is
											// handled.
											startOffset = 0L;
											job.Queue.RemoveFront(nextId);
										}
										else if (job.Queue.GetMarker() == 5) {
											try {
												ReceivePacket(101, 0, nextId, "Write remote file");
											}
											catch (CryptoException ex) {
												// A status error with other writes still in flight
												// lowers the queue capacity to the number pending
												// and the loop goes on; otherwise the error
												// propagates.
												if (ex.GetCode() == 1103) {
													job.Queue.RemoveFront(nextId);
													if (job.Queue.GetCount() > 0) {
														job.Queue.SetCapacity(job.Queue.GetCount());
														continue;
													}
												}
												throw ex;
											}
											job.Queue.RemoveFront(nextId);
											// Percent is position over total, 8192 of 32768 giving
											// 25; -1 in real-time mode or with no total.
											job.Queue.ProgressPercent = ((job.GetBytesTransferred() != 0L && !realTimeUpload) ? ((int)(job.GetPosition() / (double)job.GetBytesTransferred() * 100.0)) : -1);
											bool[] cancel = new bool[]
											{
												false
											};
											NotifyTransferProgress(0, job.GetFileName(), job.GetLocalFile(), job.GetPosition(), job.Queue.ProgressPercent, sentData, cancel);
											if (cancel[0]) {
												job.Queue.SetMarker(6);
											}
											// Each acknowledged write pushes the real-time
											// deadline forward.
											if (realTimeUpload) {
												job.SetStatus(new TimeStamp().AddSeconds(realTimeUploadAgeLimit));
											}
										}
										else if (job.Queue.GetMarker() == 7) {
											DataBuffer response = ReceivePacket(103, 1, nextId, "Close file handle");
											job.Queue.RemoveFront(nextId);
											if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus && job.Queue.GetCount() == 0) {
												// After close, time preservation adds a SETSTAT step
												// unless the run was interrupted.
												if (preserveFileTime && !interrupted) {
													job.Queue.SetMarker(8);
												}
												else {
													job.Queue.SetMarker(10);
												}
											}
										}
										else if (job.Queue.GetMarker() == 9) {
											DataBuffer response = ReceivePacket(101, 0, nextId, "Set file properties");
											job.Queue.RemoveFront(nextId);
											if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus && job.Queue.GetCount() == 0) {
												job.Queue.SetMarker(10);
											}
										}
									}
								}
								catch (CryptoException ex) {
									error = ex;
								}
								bool finished = false;
								if (job.Queue.GetMarker() == 10 || error != null) {
									job.Close();
									finished = true;
								}
								if (error != null) {
									if (singleFile) {
										throw error;
									}
									ReportFileError(error.GetCode(), error.GetMessageText(), job.GetFileName(), job.GetLocalFile());
								}
								else if (finished) {
									NotifyFileComplete(0, job.GetFileName(), job.GetLocalFile());
								}
							}
						}
						int index = 0;
						while (index < jobs.Count) {
							TransferJob finishedJob = (TransferJob)jobs[index];
							if (!finishedJob.IsClosed() && finishedJob.Queue.GetMarker() != 10 && finishedJob.Queue.GetMarker() != 1) {
								index++;
							}
							else {
								jobs.RemoveAt(index);
							}
						}
					}
				}
				finally {
					CheckInterrupted();
					CloseJobs(jobs);
				}
			}
			finally {
				System.Threading.Monitor.Exit(loopLock);
			}
		}

		/// <summary>
		/// Sequential upload: each pass reads one block per job and writes it; the single-file case
		/// sends writes without waiting and collects replies as they arrive.
		/// </summary>
		private void UploadSync()
		{
			Runtime2.ObjectList jobs = new Runtime2.ObjectList();
			bool singleFile = false;
			Runtime2.ObjectList pendingWrites = null;
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				OnStateChanged();
				if (transferQueue.Count > 0) {
					StartQueuedTransfers(jobs);
				}
				else {
					// pendingWrites exists only for the single-file case and holds ids of writes
					// still awaiting a reply.
					pendingWrites = new Runtime2.ObjectList();
					singleFile = true;
					long[] fileLength = new long[1];
					Runtime2.IDataStream input = null;
					try {
						if (localInputStream == null) {
							input = TransferJob.OpenForUpload(localFile, fileLength, startOffset);
						}
					}
					catch (CryptoException ex) {
						if (input != null) {
							try {
								input.Close();
							}
							catch (System.IO.IOException) {
							}
						}
						throw ex;
					}
					TransferJob job = null;
					try {
						// A failed remote open closes the local file and, when auto-close is on,
						// the caller's stream before rethrowing.
						job = OpenTransferJob(remoteFile, startOffset);
					}
					catch (CryptoException ex) {
						if (input != null) {
							try {
								input.Close();
							}
							catch (System.IO.IOException) {
							}
						}
						if (localInputStream != null && AutoCloseStreams) {
							try {
								localInputStream.Close();
							}
							catch (System.IO.IOException) {
							}
						}
						throw ex;
					}
					try {
						if (localInputStream != null) {
							try {
								if (startOffset > 0L) {
									localInputStream.Seek(startOffset);
								}
							}
							catch (System.IO.IOException) {
								ReportError(LocalFileReadError, "Failed to skip '" + startOffset + "' bytes for upload stream.");
							}
							job.AttachNamed("", localInputStream, AutoCloseStreams);
							try {
								job.SetBytesTransferred(localInputStream.Available() + ((currentAction == 4) ? startOffset : 0L));
							}
							catch (System.IO.IOException) {
							}
						}
						else {
							job.AttachNamed(localFile, input, true);
							job.SetBytesTransferred(fileLength[0] - ((currentAction == 4) ? 0L : startOffset));
						}
						if (currentAction == 4) {
							job.Advance(startOffset);
						}
					}
					catch (CryptoException ex) {
						try {
							job.Close();
							CloseFileHandle(job.GetData());
						}
						catch (CryptoException) {
						}
						throw ex;
					}
					jobs.Add(job);
					NotifyFileStart(0, job.GetFileName(), job.GetLocalFile());
					startOffset = 0L;
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
			if (!IsConnected()) {
				string message = "Connection closed unexpectedly.";
				throw new CryptoException(DisconnectedError, message);
			}
			object loopLock;
			System.Threading.Monitor.Enter(loopLock = syncObject);
			try {
				try {
					byte[] readBuffer = new byte[maxDataSize];
					while (true) {
						bool removeClosed = false;
						for (int i = 0; i < jobs.Count; i++)
						{
							if (!IsConnected()) {
								string message = "Connection closed unexpectedly.";
								throw new CryptoException(DisconnectedError, message);
							}
							CheckInterrupted();
							ThrowPendingErrors();
							TransferJob job = (TransferJob)jobs[i];
							if (job.IsClosed()) {
								removeClosed = true;
							}
							else {
								// In real-time mode a deadline is set before the first read and
								// renewed after every block.
								if (realTimeUpload && job.GetStatus() == null) {
									job.SetStatus(new TimeStamp().AddSeconds(realTimeUploadAgeLimit));
								}
								CryptoException error = null;
								bool finished = false;
								byte[] sentData = null;
								try {
									int count = job.GetWriter()._fn(readBuffer, 0, readBuffer.Length);
									if (count <= 0) {
										// An empty read waits while the real-time deadline lies
										// ahead; otherwise the job is finished.
										if (realTimeUpload && job.GetStatus().CompareTo2(TimeStamp.Create()) > 0) {
											continue;
										}
										finished = true;
									}
									if (!finished) {
										DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpWrite);
										request.WriteBlob(job.GetData());
										request.WriteUInt64(job.GetStartByte());
										if (transferMode == 1 && SshHelpers.ArraysDiffer(localEol, serverEol)) {
											int originalCount = count;
											sentData = SshHelpers.ReplaceBytesCopy(readBuffer, localEol, serverEol, count);
											count = sentData.Length;
											request.WriteBlobRange(sentData, 0, count);
											if (!realTimeUpload) {
												job.SetBytesTransferred(job.GetBytesTransferred() + (count - originalCount));
											}
										}
										else {
											request.WriteBlobRange(readBuffer, 0, count);
											sentData = new byte[count];
											Runtime2.BufferOps.CopyArray(readBuffer, 0, sentData, 0, count);
										}
										lastStatus = 0;
										// In the single-file case the write is sent without
										// waiting; replies already received are matched in order
										// and the first failure is kept.
										if (pendingWrites != null) {
											SendPacket(request);
											pendingWrites.Add(requestId);
											// Once more than 200 writes are unacknowledged the
											// timeout clock is restarted.
											if (pendingWrites.Size() > 200) {
												RefreshTimeoutClock(0);
											}
											while (receivedPackets.Count > 0) {
												try {
													try {
														ReceivePacket(101, 0, (int)pendingWrites[0], "Write remote file");
													}
													catch (CryptoException ex) {
														if (error == null) {
															error = ex;
														}
													}
												}
												finally {
													pendingWrites.RemoveAt(0);
												}
											}
										}
										else {
											// Queued uploads wait for each write's status before
											// reading the next block.
											SendAndReceive(request, SshHelpers.PacketStatus, 0, "Write remote file");
										}
										job.SetStartByte(job.GetStartByte() + count);
										job.Advance(count);
										int percent = (job.GetBytesTransferred() != 0L && !realTimeUpload) ? ((int)(job.GetPosition() / (double)job.GetBytesTransferred() * 100.0)) : -1;
										bool[] cancel = new bool[]
										{
											finished
										};
										NotifyTransferProgress(0, job.GetFileName(), job.GetLocalFile(), job.GetPosition(), percent, sentData, cancel);
										finished = cancel[0];
										if (realTimeUpload) {
											job.SetStatus(new TimeStamp().AddSeconds(realTimeUploadAgeLimit));
										}
									}
								}
								catch (CryptoException ex) {
									error = ex;
								}
								catch (System.IO.IOException ex) {
									string message = "Cannot read LocalFile: " + CryptoException.GetMessage(ex);
									error = new CryptoException(LocalFileReadError, message);
								}
								DataBuffer setTimesRequest = null;
								// A finished job drains all pending write replies before its
								// handle is closed, so late failures still count.
								if (finished || error != null) {
									removeClosed = true;
									if (error == null) {
										// The set-times request is built while the job is still
										// open and sent after the handle is closed; failing to
										// send it is only reported.
										if (finished && preserveFileTime) {
											setTimesRequest = CreateSetTimesPacket(job);
										}
									}
									job.Close();
									try {
										while (pendingWrites != null && pendingWrites.Count > 0) {
											try {
												try {
													ReceivePacket(101, 0, (int)pendingWrites[0], "Write remote file");
												}
												catch (CryptoException ex) {
													if (error == null) {
														error = ex;
													}
												}
											}
											finally {
												pendingWrites.RemoveAt(0);
											}
										}
										// pendingWrites is dropped here, so the queue refill after
										// this pass runs.
										pendingWrites = null;
										CloseFileHandle(job.GetData());
									}
									catch (CryptoException ex) {
										error = ex;
									}
								}
								if (error != null) {
									if (singleFile) {
										throw error;
									}
									ReportFileError(error.GetCode(), error.GetMessageText(), job.GetFileName(), job.GetLocalFile());
								}
								else if (finished) {
									if (setTimesRequest != null) {
										try {
											SendAndReceive(setTimesRequest, SshHelpers.PacketStatus, 0, "Set file properties");
										}
										catch (System.Exception ex) {
											ReportError(1100, "Failed to set remote file times. (" + CryptoException.GetMessage(ex) + ")");
										}
									}
									NotifyFileComplete(0, job.GetFileName(), job.GetLocalFile());
								}
							}
						}
						int index = 0;
						while (removeClosed && index < jobs.Count)
						{
							TransferJob closedJob = (TransferJob)jobs[index];
							if (closedJob.IsClosed()) {
								jobs.RemoveAt(index);
							}
							else {
								index++;
							}
						}
						// Refills from transferQueue unless a single upload still has writes
						// pending.
						if (pendingWrites == null) {
							RefreshTimeoutClock(0);
							StartQueuedTransfers(jobs);
						}
						if (jobs.Count <= 0) {
							break;
						}
						singleFile = (singleFile && jobs.Count <= 1);
					}
				}
				finally {
					CloseJobs(jobs);
				}
			}
			finally {
				System.Threading.Monitor.Exit(loopLock);
			}
		}

		/// <summary>
		/// Builds a SETSTAT for the remote file carrying the local file's modified, accessed and
		/// creation times; returns null after reporting when that fails.
		/// </summary>
		private DataBuffer CreateSetTimesPacket(TransferJob job)
		{
			DataBuffer request = null;
			try {
				string path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, job.GetLocalFile());
				request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpSetstat);
				request.WriteStringWithEncoding(path, GetEncoding());
				IStringSink attributes = new IStringSink();
				Runtime2.LocalFileInfo fileInfo = new Runtime2.LocalFileInfo(job.GetFileName());
				attributes.SetFlags(56);
				attributes.SetModifiedTime(fileInfo.GetLastModified());
				attributes.SetAccessTime(fileInfo.GetLastAccessed());
				attributes.SetCreateTime(fileInfo.GetCreated());
				attributes.WriteTo(request, NegotiatedVersion);
			}
			catch (System.Exception ex) {
				ReportError(1100, "Failed to set remote file times. (" + CryptoException.GetMessage(ex) + ")");
			}
			return request;
		}

		/// <summary>
		/// Throws InterruptedError when the interrupt flag is set; does nothing when checkInterrupt
		/// is off.
		/// </summary>
		private void CheckInterrupted()
		{
			if (!checkInterrupt) {
				return;
			}
			object lockObject;
			System.Threading.Monitor.Enter(lockObject = syncObject);
			try {
				DictionaryHelper.WaitWithTimeout(syncObject, 0);
				if (interrupted) {
					throw new CryptoException(InterruptedError, "Interrupted.");
				}
			}
			finally {
				System.Threading.Monitor.Exit(lockObject);
			}
		}

		/// <summary>
		/// Adds a trailing "/" unless the path is empty or already ends with "/", "." or "..", or
		/// normalization is off: "docs" becomes "docs/".
		/// </summary>
		private string AppendSeparator(string path)
		{
			if (!ByteUtil.IsNullOrEmpty(path) && normalizeRemotePath && !path.EndsWith("/", System.StringComparison.Ordinal) && !path.EndsWith(".", System.StringComparison.Ordinal) && !path.EndsWith("..", System.StringComparison.Ordinal)) {
				return path + "/";
			}
			return path;
		}

		/// <summary>
		/// Resolves a path with REALPATH and returns it with a trailing separator; "/home/u/../x"
		/// resolved by the server to "/home/x" comes back as "/home/x/".
		/// </summary>
		private string CanonicalizePath(string path)
		{
			DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRealpath);
			request.WriteStringWithEncoding(path, GetEncoding());
			// Only flag values 2 and 3 append a control byte; the default 1 sends the bare path.
			if (realPathControlFlag == 2 || realPathControlFlag == 3) {
				request.WriteByteValue((byte)realPathControlFlag);
			}
			DataBuffer response = SendAndReceive(request, SshHelpers.PacketName, 2, "Canonicalize path");
			// Status 2 is accepted by ReceivePacket and then turned into error 1106 when it is the
			// no-file status.
			if (lastStatus == SshHelpers.StatusNoFile) {
				string message = "Cannot resolve path \"" + path + "\": path does not exist.";
				throw new CryptoException(1106, message);
			}
			response.ReadUInt32();
			path = response.ReadStringWithEncoding(GetEncoding());
			if (!path.EndsWith(SftpPathConstants.Separator, System.StringComparison.Ordinal)) {
				path += SftpPathConstants.Separator;
			}
			return path;
		}

		public bool RemoteFileExists()
		{
			return FileExistsRemote(remoteFile);
		}

		/// <summary>
		/// Checks existence with STAT; returns false when disconnected.
		/// </summary>
		public bool FileExistsRemote(string path)
		{
			if (!IsConnected()) {
				return false;
			}
			if (!path.StartsWith(SshHelpers.NormalizeSeparator(allowBackslash, ConnectionDefaults.Backslash), System.StringComparison.Ordinal)) {
				path = SshHelpers.CombineRemotePath(allowBackslash, remotePath, path);
			}
			DataBuffer request = SshHelpers.CreateHeaderPacket(SshHelpers.SftpStat);
			request.WriteStringWithEncoding(path, GetEncoding());
			// Version 4 and later send an empty attribute flag word.
			if (NegotiatedVersion >= 4) {
				request.WriteUInt32(0);
			}
			DataBuffer response = SendAndReceive(request, SshHelpers.PacketAttrs, 2, "Get file properties");
			// Statuses other than 0 and 2 raise in ReceivePacket, so a STATUS reply here means the
			// file exists unless it is the no-file status.
			if (ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketStatus) {
				return lastStatus != SshHelpers.StatusNoFile;
			}
			return ISftpRequestContext.GetPacketType(response) == SshHelpers.PacketAttrs;
		}

		public void RefreshFileProperties()
		{
			if (useSftpChannel) {
				fileProperties = session.GetFileProperties(false);
			}
			else {
				RunAction(13);
			}
		}

		public long GetRemoteFileSize()
		{
			if (session != null) {
				return session.GetCurrentTransferSize();
			}
			return -1L;
		}

		public string GetSessionId()
		{
			if (session != null) {
				return session.GetCurrentFileName();
			}
			return "";
		}

		/// <summary>
		/// Loads attributes on first use after the cache was cleared.
		/// </summary>
		public IStringSink GetFileProperties()
		{
			if (fileProperties == null) {
				RefreshFileProperties();
			}
			return fileProperties;
		}

		public void SetFileProperties(IStringSink properties)
		{
			fileProperties = properties;
		}

		/// <summary>
		/// Formats with fileTimeFormat, falling back to the given default pattern;
		/// useServerFileTime is passed through.
		/// </summary>
		public string FormatTime(long time)
		{
			return SshHelpers.FormatTimestamp(time, fileTimeFormat, "MM/dd/yyyy HH:mm:ss", useServerFileTime);
		}

		/// <summary>
		/// Applies each time only when positive and reports each failure separately, so one failing
		/// setter does not stop the others.
		/// </summary>
		private void SetLocalFileTimes(string path, long modifiedTime, long accessedTime, long creationTime)
		{
			Runtime2.LocalFileInfo fileInfo = new Runtime2.LocalFileInfo(path);
			if (modifiedTime > 0L) {
				try {
					fileInfo.SetLastModified(modifiedTime);
				}
				catch (System.Exception) {
					ReportError(1100, "Failed to set last modified time. (file: " + path + ")");
				}
			}
			if (accessedTime > 0L) {
				try {
					fileInfo.SetLastAccessed(accessedTime);
				}
				catch (System.Exception) {
					ReportError(1100, "Failed to set last accessed time. (file: " + path + ")");
				}
			}
			if (creationTime > 0L) {
				try {
					fileInfo.SetCreated(creationTime);
				}
				catch (System.Exception) {
					ReportError(1100, "Failed to set creation time. (file: " + path + ")");
				}
			}
		}

		public override void OnStatus(int code, string message)
		{
			if (listener != null) {
				listener.OnStatus(code, message);
			}
		}

		/// <summary>
		/// Reassembles SFTP packets from channel data that can split or join packets anywhere; the
		/// leading 32-bit value of each chunk is the number of bytes that follow.
		/// </summary>
		protected internal override void OnDataReceived(SshChannel source, DataBuffer data)
		{
			int remaining = data.ReadUInt32();
			int count = 0;
			while (remaining > 0) {
				int state = receiveState;
				if (state != 0) {
					if (state == 1) {
						// State 1 copies body bytes up to the packet length; a 9-byte body
						// arriving as 2 bytes and then 7 completes on the second call.
						count = System.Math.Min(remaining, packetLength - packetBytesRead);
						data.ReadInto(packetBuffer, packetBytesRead, count);
						packetBytesRead += count;
						remaining -= count;
						if (packetBytesRead == packetLength) {
							DataBuffer packet = new DataBuffer(packetBuffer, 0, packetLength);
							// The type byte is consumed before storing, so ReceivePacket reads the
							// id next; waiters are then pulsed.
							packet.ReadByte();
							SshHelpers.InsertSorted(packet, receivedPackets);
							lengthBytesRead = 0;
							receiveState = 0;
							DictionaryHelper.PulseAll(syncObject);
						}
					}
				}
				else {
					// State 0 gathers the 4 length bytes, possibly across calls.
					count = System.Math.Min(remaining, 4 - lengthBytesRead);
					data.ReadInto(lengthBuffer, lengthBytesRead, count);
					lengthBytesRead += count;
					remaining -= count;
					if (lengthBytesRead >= 4) {
						packetLength = ByteUtil.ReadInt32(lengthBuffer, 0);
						// A zero or negative length resets the reader and is rejected as a bad
						// packet.
						if (packetLength <= 0) {
							lengthBytesRead = 0;
							receiveState = 0;
							string message = "Received invalid packet length from server (" + packetLength + ").";
							throw new CryptoException(BadPacketError, message);
						}
						// The buffer grows for packets larger than it; it is never shrunk here.
						if (packetLength > packetBuffer.Length) {
							packetBuffer = new byte[packetLength];
						}
						packetBytesRead = 0;
						receiveState = 1;
					}
				}
			}
		}

		public override void OnPrompt(string source, int code, string message, string detail)
		{
			if (listener != null) {
				listener.OnPrompt(source, code, message);
			}
		}

		/// <summary>
		/// Unless logging off, calls ConnectInternal(false, false) after the base handling, as
		/// Disconnect does.
		/// </summary>
		protected internal override void OnChannelClosed(SshChannel source)
		{
			base.OnChannelClosed(source);
			if (!IsLoggingOff) {
				ConnectInternal(false, false);
			}
		}

		/// <summary>
		/// Adds an entry to directoryEntries and the listener unless its name equals an ignore
		/// entry lowercased with invariant culture.
		/// </summary>
		public void AddDirectoryEntry(DirectoryEntryInfo entry)
		{
			for (int i = 0; i < ignoreEntries.Length; i++) {
				if (entry.GetFileName().Equals(ignoreEntries[i].ToLower(System.Globalization.CultureInfo.InvariantCulture))) {
					return;
				}
			}
			directoryEntries.Add(entry);
			if (listener != null) {
				listener.OnDirectoryEntry(entry.GetLongName(), entry.GetFileName(), entry.IsDirectory(), entry.GetSize(), entry.GetFileTime(), entry.IsLink());
			}
		}

		public override void OnWarning(int code, string message)
		{
			if (listener != null) {
				listener.OnWarning(code, message);
			}
		}

		public void NotifyFileComplete(int direction, string localName, string remoteName)
		{
			if (listener != null) {
				listener.OnFileComplete(direction, localName, remoteName);
			}
		}

		/// <summary>
		/// Reports through ReportFileError with empty local and remote names.
		/// </summary>
		public override void ReportError(int code, string message)
		{
			ReportFileError(code, message, "", "");
		}

		public void ReportFileError(int code, string message, string localName, string remoteName)
		{
			if (listener != null) {
				listener.OnError(code, message, localName, remoteName);
			}
		}

		public void NotifyFileStart(int direction, string localName, string remoteName)
		{
			if (listener != null) {
				listener.OnFileStart(direction, localName, remoteName);
			}
		}

		public void NotifyTransferProgress(int direction, string localName, string remoteName, long position, int percent, byte[] data, bool[] cancel)
		{
			if (listener != null) {
				listener.OnProgress(direction, localName, remoteName, position, percent, data, cancel);
			}
		}

		public string GetEmptyText()
		{
			return "";
		}

		public bool ShouldCloseStream()
		{
			return CloseStreams;
		}

		/// <summary>
		/// These listener interface methods forward session events to the matching file-transfer
		/// notifications.
		/// </summary>
		public void HandleError(string source, int code, string message, string localName, string remoteName)
		{
			ReportFileError(code, message, localName, remoteName);
		}

		public void NotifyProgress(string source, int direction, string localName, string remoteName, string detail, long position, int percent, byte[] data, bool[] cancel)
		{
			NotifyTransferProgress(direction, localName, remoteName, position, percent, data, cancel);
		}

		public void NotifyStart(string source, int direction, string localName, string remoteName, string detail, string[] extra)
		{
			NotifyFileStart(direction, localName, remoteName);
		}

		public void NotifyComplete(string source, int direction, string localName, string remoteName, string detail)
		{
			NotifyFileComplete(direction, localName, remoteName);
		}

		public void AddEntry(string source, DirectoryEntryInfo entry)
		{
			AddDirectoryEntry(entry);
		}

		/// <summary>
		/// Remaining listener interface callbacks take no action here.
		/// </summary>
		public void OnUnhandledDirectoryEvent(string source, int code, string first, string second, string third, string fourth)
		{
		}

		public void OnUnhandledFileEvent(string source, int code, string first, string second, string third, string fourth)
		{
		}

		public void OnUnhandledAttributeEvent(string source, int code, string first, string second, string third, string fourth)
		{
		}

		public void OnUnhandledHashEvent(string source, int code, string first, string second, string third)
		{
		}

		public void OnUnhandledSpaceEvent(string source, int code, string first, string second, string third)
		{
		}

		public void OnUnhandledMessageEvent(string source, int code, string first, string second)
		{
		}

		public void OnUnhandledPromptEvent(string source, int code, string first, string second)
		{
		}

		public void OnUnhandledProgressEvent(string source, int code, string first, string second, string third)
		{
		}

		public void OnUnhandledCompletionEvent(string source, int code, string first, string second, string third, string fourth)
		{
		}

		public void OnUnhandledTransferEvent(string source, int code, string first, string second, string third)
		{
		}
	}
}
