/*
 * Runs one SFTP session over an SSH channel, as a client or as a server depending on the host it
 * is built with. OnMessageReceived cuts incoming channel data into length-prefixed packets and
 * queues them in responses. A server session dispatches each packet at once to a Handle method,
 * which asks the request handler for a result and sends the reply. A client session models each
 * operation as an SftpRequest in the requests list: a small state machine that sends a packet,
 * records its id and waits, while OnClose routes queued replies to requests by id and advances
 * each request one step. Blocking calls pump OnClose until their request reaches CompletedState;
 * open handles used by the buffer transfers are cached for a limited time and closed in the
 * background when they expire.
 */
using System;
using System.IO;
using System.Collections;

namespace Sftp
{
    /// <summary>
    /// Members used here but not declared in this class, such as SendExtendedData, GetSendWindow,
    /// IsClosedChannel, GetHost, GetLabel, lastError, autoFlush and isAttached, come from
    /// SessionChannel2.
    /// </summary>
    internal class SftpSession : SessionChannel2
    {
        /// <summary>
        /// Request states. A request starts at ReadyState (0), passes through steps specific to its
        /// type and ends at CompletedState (99), the value every blocking loop waits for. Names
        /// that share a value, such as ErrorState and FailedState (3) or FinalizeState and
        /// CleanupState (4), denote one and the same state, so two of them can never both be case
        /// labels in one switch.
        /// </summary>
        public const int ReadyState = 0;
        public const int CompletedState = 99;
        public const int OpenState = 1;
        public const int WaitingState = 2;
        public const int ErrorState = 3;
        public const int FailedState = 3;
        public const int FinalizeState = 4;
        public const int CleanupState = 4;

        /// <summary>
        /// StepOne and StepTwo, like the Phase, Mode and Stage names below, serve as state numbers
        /// in the request processors. Some also serve as SFTP packet type bytes: StageTen in
        /// CreateHeaderPacket and HandleSetStat, and StageEleven when a directory is opened.
        /// </summary>
        public const int StepOne = 1;
        public const int StepTwo = 2;

        public const int PhaseOne = 1;
        public const int PhaseTwo = 2;
        public const int PhaseThree = 3;
        public const int PhaseFour = 4;

        public const int ModeOne = 1;
        public const int ModeTwo = 2;
        public const int ModeThree = 3;
        public const int ModeFour = 4;
        public const int ModeFive = 5;
        public const int LevelFive = 5;
        public const int ScaleFive = 5;
        /// <summary>
        /// StageSix, StageSixB and StageSixC all equal 6, and LevelFive, ScaleFive, ModeFive and
        /// FivePlaceholder all equal 5. The download uses LevelFive and StageSixC for the same
        /// numeric states that the upload names ScaleFive and StageSix.
        /// </summary>
        public const int StageSix = 6;
        public const int StageSixB = 6;
        public const int StageSixC = 6;


        /// <summary>
        /// In several processors StageSeven sends CLOSE and StageEight waits for its status.
        /// StageEleven is the finishing state: reaching it makes a processor report the result, set
        /// CompletedState and remove the request from the list.
        /// </summary>
        public const int StageSeven = 7;
        public const int StageEight = 8;
        public const int StageNine = 9;
        public const int StageTen = 10;
        public const int StageEleven = 11;
        public const int FivePlaceholder = 5;
        /// <summary>
        /// MaxCacheEntries is both the handle count at which a cache sweep is forced and the number
        /// of milliseconds by which the sweep's look-ahead margin grows on each extra pass in
        /// CollectExpiredHandles.
        /// </summary>
        public const int MaxCacheEntries = 500;
        public const int DefaultCacheLimit = 2000;
        /// <summary>
        /// Largest incoming packet body accepted, 262144 bytes (256 KiB). OnMessageReceived rejects
        /// a longer length unless the packet buffer is already that large.
        /// </summary>
        private const int MaxPacketLength = 262144;
        /// <summary>
        /// Cap on the data a server read reply may carry, 261120 bytes. This leaves 1024 bytes
        /// below MaxPacketLength for the reply's header fields.
        /// </summary>
        private const int MaxReadLength = MaxPacketLength - 1024;

        private bool overwrite;
        private bool windowsPaths;
        /// <summary>
        /// Version this client agreed in NegotiateVersion. serverVersion, below, is what HandleInit
        /// agreed when the session acts as a server; the request processors read the first and the
        /// Handle methods read the second.
        /// </summary>
        private int protocolVersion;
        private int permissions;
        private int bufferSize;
        /// <summary>
        /// Re-entry guard for OnClose, set under syncRoot and cleared in that method's finally
        /// block.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Last request id handed out by SendPacket. Ids start at 1 and go up by one for each
        /// non-INIT packet a client session sends.
        /// </summary>
        private int requestId;
        /// <summary>
        /// Monitor shared with the host. It guards the request and response lists, and OnClose
        /// waits on it and SendPacket pulses it. It stays null until Attach or the host constructor
        /// assigns it, and until then any lock on it throws.
        /// </summary>
        private Object syncRoot;
        /// <summary>
        /// Time in milliseconds at which CollectExpiredHandles next sweeps the handle cache, even
        /// when the cache is small.
        /// </summary>
        private long cacheExpiry;
        /// <summary>
        /// Framing state for OnMessageReceived. readState 0 means the 4-byte length prefix is being
        /// gathered into lengthBytes, and 1 means the body is being gathered into packetBuffer. The
        /// counters survive between calls, so one packet may span any number of channel messages.
        /// </summary>
        private int readState;
        private byte[] lengthBytes;
        private int lengthBytesRead;
        private int packetLength;
        private byte[] packetBuffer;
        private int packetBytesRead;
        /// <summary>
        /// Re-entry guard for ProcessIncomingRequests, tested and set under syncRoot and cleared in
        /// its finally block.
        /// </summary>
        private bool dispatching;
        private int serverVersion;
        /// <summary>
        /// Set only when the host implements ICertListSink, which also puts the session in the
        /// server role. Its Report, ReadBlock and WriteBlock methods decide the status and content
        /// of every server reply.
        /// </summary>
        private ICertListSink requestHandler;
        /// <summary>
        /// Receives progress, error and completion callbacks for client requests. Attach sets it to
        /// the connection.
        /// </summary>
        private ISftpOperationListener listener;

        /// <summary>
        /// Options that CopyOptions copies into every new request. startByte is a one-shot resume
        /// offset: ProcessDownload and ProcessUpload set it back to 0 once their transfer has
        /// started.
        /// </summary>
        private bool allowResume;
        private bool preserveTimestamps;
        private bool textMode;
        private long startByte;
        private long maxBytes;
        /// <summary>
        /// Filled by ProcessQuerySpace from the server's reply, and set to 0 when a query attempt
        /// fails.
        /// </summary>
        private long totalSpace;
        private long availableSpace;

        /// <summary>
        /// While not null, GetFileProperties returns it without a server round trip.
        /// SetRemoteTarget and ClearCachedAttributes clear it.
        /// </summary>
        private IStringSink cachedAttributes;
        private Runtime2.IDataStream downloadStream;
        private Runtime2.IDataStream uploadStream;
        /// <summary>
        /// Holds the attributes of the directory entry being handed to listener.AddEntry during a
        /// listing and is cleared after each entry, so GetCurrentEntryAttributes is meaningful only
        /// inside that callback.
        /// </summary>
        private IStringSink currentEntryAttributes;

        /// <summary>
        /// True for a client session. The host constructor sets it to false when the host
        /// implements ICertListSink. It decides whether SendPacket assigns request ids and whether
        /// incoming packets are dispatched as soon as they arrive.
        /// </summary>
        private bool isClient = true;
        /// <summary>
        /// Highest version offered in INIT and accepted from a peer's INIT. The negotiated version
        /// never exceeds it.
        /// </summary>
        private int maxProtocolVersion = 3;
        /// <summary>
        /// fileNameEncoding and newlineBytes are byte sequences handed to the write-packet builder.
        /// On download they are compared and passed to ReplaceBytes when Permissions is 1. A
        /// server's newline extension in NegotiateVersion replaces newlineBytes.
        /// </summary>
        private byte[] fileNameEncoding = ConnectionDefaults.DefaultFileNameEncoding;
        private byte[] newlineBytes = ConnectionDefaults.DefaultNewline;
        /// <summary>
        /// Pending client requests, newest at index 0 because AddRequest inserts at the front, and
        /// raw incoming packets in arrival order.
        /// </summary>
        private Runtime2.ObjectList requests = new Runtime2.ObjectList();
        private Runtime2.ObjectList responses = new Runtime2.ObjectList();
        /// <summary>
        /// Handle cache keyed by the path followed by the bool flag, for example
        /// "/data/a.binFalse", since C# turns a bool into "True" or "False" when concatenating.
        /// Every lookup moves an entry's expiry 5000 ms forward.
        /// </summary>
        private int handleCacheTimeout = 5000;
        private Hashtable handleCache = new Hashtable();
        /// <summary>
        /// Language tag written into every status reply that SendStatus builds.
        /// </summary>
        private string statusLanguage = "";
        private bool resolvePaths = true;
        private bool followLinks = true;
        /// <summary>
        /// Defaults to 1. ProcessCanonicalize appends the mode byte to REALPATH only when the mode
        /// is 2 or 3.
        /// </summary>
        private int resolveMode = 1;
        private int connectionRetryCount = 1;
        /// <summary>
        /// Upper bound on READ or WRITE packets in flight for each transfer in ProcessDownload and
        /// ProcessUpload. The buffer-based transfers use a fixed 5 instead.
        /// </summary>
        private int maxPendingRequests = 8;
        /// <summary>
        /// Base remote directory that every request copies as RemotePath. remoteTarget, below, is
        /// the file name copied as RemoteFile.
        /// </summary>
        private string workingDirectory = "";
        private string remoteTarget = "";
        private string localPath = "";
        private string searchPattern = "";
        private string dateFormat = "";
        private string subsystemCommand = "";
        /// <summary>
        /// Minimum interval in milliseconds between handle-cache sweeps while fewer than
        /// MaxCacheEntries handles are cached.
        /// </summary>
        private int cacheRefreshMs = 2000;
        /// <summary>
        /// currentFileName and currentTransferSize are set only while ProcessBufferWrite is inside
        /// listener.NotifyProgress and are reset in a finally block, so their getters return real
        /// values only from within that callback.
        /// </summary>
        private string currentFileName = "";
        /// <summary>
        /// Directory handle obtained by ProcessOpenDirectory. GetCachedHandle closes it and clears
        /// the field.
        /// </summary>
        private byte[] cachedHandle;
        private long currentTransferSize;

        /// <summary>
        /// Client constructor. The session has no host yet, so syncRoot and the listener stay unset
        /// until Attach. It allocates the 4-byte length buffer and a 32768-byte packet buffer and
        /// starts in the "." directory, which Attach canonicalizes when resolvePaths is true.
        /// </summary>
        internal SftpSession(string name) : base(name)
        {
            requests.Clear();
            responses.Clear();
            handleCache.Clear();
            autoFlush = true;
            lengthBytes = new byte[4];
            SetBufferSize(32768);
            isClient = true;
            workingDirectory = ".";
        }

        /// <summary>
        /// Host constructor. The role comes from the interfaces the host implements, and syncRoot
        /// is taken from the host so the session and its host lock the same monitor. A host
        /// implementing ICertListSink makes this a server session whose incoming packets are
        /// answered as they arrive.
        /// </summary>
        internal SftpSession(ISftpRequestContext host, string channelName, string channelType) : base(host, channelName, channelType)
        {
            requests.Clear();
            responses.Clear();
            handleCache.Clear();
            autoFlush = true;
            lengthBytes = new byte[4];
            syncRoot = host.SyncRoot;
            isClient = !(host is ICertListSink);
            // listener is set only when the host implements ISftpOperationListener.
            if (host is ISftpOperationListener)
            {
                listener = (ISftpOperationListener)host;
            }
            if (host is ICertListSink)
            {
                requestHandler = (ICertListSink)host;
            }
        }

        public void SetOverwrite(bool value)
        {
            overwrite = value;
        }

        public void SetWindowsPaths(bool value)
        {
            windowsPaths = value;
        }

        public void SetMaxProtocolVersion(int value)
        {
            maxProtocolVersion = value;
        }

        public void SetPermissions(int value)
        {
            permissions = value;
        }

        /// <summary>
        /// Clamps the transfer chunk to 4096..131072 bytes and sizes the receive buffer at least
        /// 256 bytes larger, never under 32768. For example, 1000 gives 4096 with a 32768-byte
        /// buffer, and 200000 gives 131072 with 131328. The packet buffer is replaced, so a body
        /// that OnMessageReceived has only partly read would be lost.
        /// </summary>
        public void SetBufferSize(int size)
        {
            bufferSize = System.Math.Max(4096, System.Math.Min(size, 131072));
            int capacity = System.Math.Max(bufferSize + 256, 32768);
            packetBuffer = new byte[capacity];
        }

        public void SetFileNameEncodingBytes(byte[] value)
        {
            fileNameEncoding = value;
        }

        public void SetFileNameEncoding(string value)
        {
            // Stores the bytes that ByteUtil.ToBytes produces. GetRemoteEncodingName turns them
            // back into text with ByteUtil.DecodeText.
            fileNameEncoding = ByteUtil.ToBytes(value);
        }

        public void SetNewlineBytes(byte[] value)
        {
            newlineBytes = value;
        }

        public void SetNewlineSequence(string value)
        {
            newlineBytes = ByteUtil.ToBytes(value);
        }

        /// <summary>
        /// Resume offset for the next transfer only. ProcessDownload and ProcessUpload reset it to
        /// 0 once they start, and ProcessSetAttributes passes it to its open request.
        /// </summary>
        public void SetStartByte(long value)
        {
            startByte = value;
        }

        public void SetWorkingDirectory(string value)
        {
            workingDirectory = value;
        }

        public void SetRemoteTarget(string value)
        {
            remoteTarget = value;
            // Changing the target drops cached attributes, so that GetFileProperties asks the
            // server about the new file.
            cachedAttributes = null;
        }

        public void SetLocalPath(string value)
        {
            localPath = value;
        }

        public void SetSubsystemCommand(string value)
        {
            subsystemCommand = value;
        }

        /// <summary>
        /// When true, an upload keeps reading its source after the source runs dry, until
        /// RetryCount seconds pass with no new data, and it reports progress as -1 percent.
        /// </summary>
        public void SetAllowResume(bool value)
        {
            allowResume = value;
        }

        /// <summary>
        /// Downloads copy the remote file times to the local file. Uploads end with a SETSTAT that
        /// copies the local file's times to the remote file.
        /// </summary>
        public void SetPreserveTimestamps(bool value)
        {
            preserveTimestamps = value;
        }

        /// <summary>
        /// Makes GetFileProperties and ProcessDownload query the file with LSTAT instead of STAT.
        /// </summary>
        public void SetTextMode(bool value)
        {
            textMode = value;
        }

        /// <summary>
        /// When true, SetCurrentDirectory and Attach send the directory to the server and store the
        /// canonical path it returns.
        /// </summary>
        public void SetResolvePaths(bool value)
        {
            resolvePaths = value;
        }

        /// <summary>
        /// Passed as the third argument of FileNameMatcher.Matches when directory listings are
        /// filtered.
        /// </summary>
        public void SetFollowLinks(bool value)
        {
            followLinks = value;
        }

        /// <summary>
        /// Delimiters that split RemoteFile into several masks in ProcessListDirectory. When empty,
        /// RemoteFile is used as a single mask.
        /// </summary>
        public void SetSearchPattern(string value)
        {
            searchPattern = value;
        }

        public void SetDateFormat(string value)
        {
            dateFormat = value;
        }

        /// <summary>
        /// A supplied stream replaces the local file as the download target. The listener's
        /// ShouldCloseStream decides whether it is closed at the end.
        /// </summary>
        public void SetDownloadStream(Runtime2.IDataStream value)
        {
            downloadStream = value;
        }

        /// <summary>
        /// A supplied stream replaces the local file as the upload source. StartByte bytes are
        /// skipped from it first.
        /// </summary>
        public void SetUploadStream(Runtime2.IDataStream value)
        {
            uploadStream = value;
        }

        public void SetMaxPendingRequests(int value)
        {
            maxPendingRequests = value;
        }

        /// <summary>
        /// Download cap in bytes. Data past it is cut off, and the transfer closes once the
        /// outstanding reads are answered. A value of 0 or less means no cap.
        /// </summary>
        public void SetMaxBytes(long value)
        {
            maxBytes = value;
        }

        /// <summary>
        /// Seconds an AllowResume upload waits for new data from its source before it finishes.
        /// </summary>
        public void SetConnectionRetryCount(int value)
        {
            connectionRetryCount = value;
        }

        public void SetCacheRefreshMs(int value)
        {
            cacheRefreshMs = value;
        }

        public bool GetOverwrite()
        {
            return overwrite;
        }

        public bool GetWindowsPaths()
        {
            return windowsPaths;
        }

        public long GetStartByte()
        {
            return startByte;
        }

        public string GetWorkingDirectory()
        {
            return workingDirectory;
        }

        public string GetRemoteTarget()
        {
            return remoteTarget;
        }

        public string GetLocalPath()
        {
            return localPath;
        }

        /// <summary>
        /// Time at which the next handle-cache sweep is due, in BufferOps.CurrentTimeMillis units.
        /// </summary>
        public long GetCacheExpiry()
        {
            return cacheExpiry;
        }

        public bool GetAllowResume()
        {
            return allowResume;
        }

        public bool GetPreserveTimestamps()
        {
            return preserveTimestamps;
        }

        public bool GetTextMode()
        {
            return textMode;
        }

        public bool GetResolvePaths()
        {
            return resolvePaths;
        }

        public bool GetFollowLinks()
        {
            return followLinks;
        }

        public string GetRemoteEncodingName()
        {
            return ByteUtil.DecodeText(fileNameEncoding);
        }

        public string GetNewlineSequenceText()
        {
            return ByteUtil.DecodeText(newlineBytes);
        }

        public string GetSearchPattern()
        {
            return searchPattern;
        }

        public string GetDateFormat()
        {
            return dateFormat;
        }

        public string GetSubsystemCommand()
        {
            return subsystemCommand;
        }

        public Runtime2.IDataStream GetDownloadStream()
        {
            return downloadStream;
        }

        public Runtime2.IDataStream GetUploadStream()
        {
            return uploadStream;
        }

        public int GetPermissions()
        {
            return permissions;
        }

        public int GetMaxPendingRequests()
        {
            return maxPendingRequests;
        }

        public long GetMaxBytes()
        {
            return maxBytes;
        }

        /// <summary>
        /// Values from the last GetFileSystemStatus. Both are 0 after a failed query.
        /// </summary>
        public long GetTotalSpace()
        {
            return totalSpace;
        }

        public long GetAvailableSpace()
        {
            return availableSpace;
        }

        public int GetConnectionRetryCount()
        {
            return connectionRetryCount;
        }

        public int GetBufferSize()
        {
            return bufferSize;
        }

        public int GetMaxProtocolVersion()
        {
            return maxProtocolVersion;
        }

        public int GetProtocolVersion()
        {
            return protocolVersion;
        }

        public IStringSink GetCurrentEntryAttributes()
        {
            return currentEntryAttributes;
        }

        public int GetCacheRefreshMs()
        {
            return cacheRefreshMs;
        }

        /// <summary>
        /// Returns the packet framer to the start of a length prefix and drops any partly received
        /// packet. The buffer is rebuilt at the default 32768-byte chunk, so an earlier
        /// SetBufferSize choice is lost.
        /// </summary>
        public void ResetState()
        {
            readState = 0;
            lengthBytes = new byte[4];
            lengthBytesRead = 0;
            packetLength = 0;
            packetBuffer = null;
            SetBufferSize(32768);
        }

        public void ClearCachedAttributes()
        {
            cachedAttributes = null;
        }

        /// <summary>
        /// Packets queued here are read from index 0 by OnClose in the client role, by
        /// ProcessIncomingRequests in the server role, and by NegotiateVersion for the VERSION
        /// reply.
        /// </summary>
        public void EnqueueResponse(DataBuffer packet)
        {
            lock (syncRoot)
            {
                responses.Add(packet);
            }
        }

        /// <summary>
        /// Evicts and closes one cached handle for a path key. The key built with true is tried
        /// before the one built with false, so when both exist only the true entry goes. The CLOSE
        /// is sent right away as a type-19 request whose status OnClose consumes later.
        /// </summary>
        public void RemoveCachedData(string key)
        {
            if (handleCache.Count == 0)
            {
                return;
            }
            bool forWrite = true;
            byte[] handle = LookupCachedHandle(key, forWrite);
            if (handle == null)
            {
                forWrite = false;
                handle = LookupCachedHandle(key, forWrite);
            }
            if (handle == null)
            {
                return;
            }
            // Removes the entry under the same flag that found it.
            handleCache.Remove(key + forWrite);
            lock (syncRoot)
            {
                QueueCloseHandle(handle);
            }
        }

        /// <summary>
        /// Used after a failed open in the buffer transfers. A fileName that already starts with
        /// the path separator is taken as it is; otherwise it is joined to directory. Any handle
        /// cached under the result is closed.
        /// </summary>
        public void RetryRemotePath(string directory, string fileName)
        {
            string path = fileName;
            if (!path.StartsWith(SshHelpers.NormalizeSeparator(windowsPaths, "\\"), StringComparison.Ordinal))
            {
                path = SshHelpers.CombineRemotePath(windowsPaths, directory, fileName);
            }
            RemoveCachedData(path);
        }

        private void RemoveFirstResponse()
        {
            lock (syncRoot)
            {
                responses.RemoveAt(0);
            }
        }

        /// <summary>
        /// Responses are taken oldest first: PeekResponse reads index 0 and RemoveFirstResponse
        /// removes it, always used as a pair.
        /// </summary>
        private DataBuffer PeekResponse()
        {
            return (DataBuffer)responses[0];
        }

        private int GetResponseCount()
        {
            return responses.Count;
        }

        private void CacheHandle(string key, bool forWrite, byte[] handle)
        {
            CachedEntry entry = new CachedEntry(handle);
            // The expiry is an absolute time in BufferOps.CurrentTimeMillis units, compared during
            // sweeps.
            entry.Expiry = Runtime2.BufferOps.CurrentTimeMillis() + handleCacheTimeout;
            DictionaryHelper.Put(handleCache, key + forWrite, entry);
        }

        /// <summary>
        /// Returns null when nothing is cached for the key and flag. A hit pushes the expiry
        /// another 5000 ms out, so a handle used more often than that is not swept while the cache
        /// stays under MaxCacheEntries.
        /// </summary>
        private byte[] LookupCachedHandle(string key, bool forWrite)
        {
            CachedEntry entry = (CachedEntry)DictionaryHelper.Get(handleCache, key + forWrite);
            if (entry == null)
            {
                return null;
            }
            entry.Expiry = Runtime2.BufferOps.CurrentTimeMillis() + handleCacheTimeout;
            return entry.Handle;
        }

        /// <summary>
        /// Sweeps at most once per cacheRefreshMs unless 500 or more handles are cached, and
        /// returns null when no sweep is due. Each pass removes entries whose expiry falls before
        /// now plus a margin that starts at 0 and grows by 500 ms per pass, and passes repeat while
        /// more than 500 remain, so a crowded cache also loses entries that have not yet expired.
        /// Example: 600 entries all due 1200 ms from now survive the passes with margins 0, 500 and
        /// 1000, and all go in the pass with margin 1500.
        /// </summary>
        private Runtime2.ObjectList CollectExpiredHandles()
        {
            // Either condition alone starts a sweep: the refresh time has passed, or the cache
            // holds at least MaxCacheEntries handles.
            if (Runtime2.BufferOps.CurrentTimeMillis() < cacheExpiry && handleCache.Count < MaxCacheEntries)
            {
                return null;
            }
            long margin = 0;
            Runtime2.ObjectList expired = new Runtime2.ObjectList();
            do
            {
                IEnumerator keys = DictionaryHelper.Keys(handleCache);
                while (keys.MoveNext())
                {
                    string key = (string)keys.Current;
                    CachedEntry entry = (CachedEntry)DictionaryHelper.Get(handleCache, key);
                    if (Runtime2.BufferOps.CurrentTimeMillis() + margin > entry.Expiry)
                    {
                        handleCache.Remove(key);
                        expired.Add(entry.Handle);
                    }
                }
                margin += MaxCacheEntries;
            } while (handleCache.Count > MaxCacheEntries);
            // The next time-based sweep is due cacheRefreshMs, 2000 ms by default, after this one.
            cacheExpiry = Runtime2.BufferOps.CurrentTimeMillis() + cacheRefreshMs;
            return expired;
        }

        /// <summary>
        /// New requests go to the front, so OnClose's backward loop advances the oldest request
        /// first, while its id lookup scans the newest first.
        /// </summary>
        private void AddRequest(SftpRequest request)
        {
            lock (syncRoot)
            {
                requests.Insert(0, request);
            }
        }

        private SftpRequest GetRequest(int index)
        {
            return (SftpRequest)requests[index];
        }

        private void RemoveRequest(SftpRequest request)
        {
            lock (syncRoot)
            {
                requests.RemoveItem(request);
            }
        }

        private int GetRequestCount()
        {
            return requests.Count;
        }

        /// <summary>
        /// Called at the end of each OnClose pass while syncRoot is held. Each swept handle gets
        /// its own CLOSE request.
        /// </summary>
        private void CloseExpiredHandles()
        {
            Runtime2.ObjectList expired = CollectExpiredHandles();
            for (int i = 0; expired != null && i < expired.Count; i++)
            {
                QueueCloseHandle((byte[])expired[i]);
            }
        }

        /// <summary>
        /// Sends CLOSE at once and tracks it as a type-19 request parked in state 2. OnClose's type
        /// switch has no case for type 19, so such a request finishes only when a matching reply
        /// reaches CompleteCloseHandle, which removes it.
        /// </summary>
        private void QueueCloseHandle(byte[] handle)
        {
            SftpRequest request = new SftpRequest();
            request.Type = 19;
            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
            packet.WriteBlob(handle);
            int id = SendPacket(packet);
            request.AddPendingId(id);
            request.State = 2;
            AddRequest(request);
        }

        /// <summary>
        /// Reassembles SFTP packets from channel data of any size. The first int of data is taken
        /// as the number of bytes to consume, and the loop alternates between filling the 4-byte
        /// length and filling the body, keeping partial progress in fields across calls. Example: a
        /// 14-byte chunk whose prefix says 10 fills lengthBytes, reads 10 body bytes and queues one
        /// packet; a 3-byte chunk only moves lengthBytesRead to 3 and returns.
        /// </summary>
        protected internal override void OnMessageReceived(DataBuffer data)
        {
            int remaining = data.ReadInt32();
            int count = 0;
            while (remaining > 0)
            {
                int state = readState;

                if (state == 0)
                {
                    // Takes only what is still missing from the 4-byte prefix, or less if the
                    // chunk ends first.
                    count = System.Math.Min(remaining, 4 - lengthBytesRead);
                    data.ReadInto(lengthBytes, lengthBytesRead, count);
                    lengthBytesRead += count;
                    remaining -= count;
                    if (lengthBytesRead >= 4)
                    {
                        // The prefix is complete. packetLength counts the type byte and everything
                        // after it.
                        packetLength = ByteUtil.ReadInt32(lengthBytes, 0);
                        // Rejects a zero or negative length, and a length above MaxPacketLength
                        // that the current buffer cannot hold. The counters are cleared first, so
                        // the framer is back at a prefix if the caller keeps going after the
                        // exception.
                        if (packetLength < 1 || (packetLength > MaxPacketLength && packetLength > packetBuffer.Length))
                        {
                            int invalidLength = packetLength;
                            lengthBytesRead = 0;
                            packetLength = 0;
                            throw new CryptoException(ISftpRequestContext.ErrorBadPacket, "Received invalid SFTP packet length: " + invalidLength + ".");
                        }
                        // A length within the limit but larger than the current buffer grows the
                        // buffer, and the larger buffer is kept for later packets.
                        if (packetLength > packetBuffer.Length)
                        {
                            packetBuffer = new byte[packetLength];
                        }
                        packetBytesRead = 0;
                        readState = 1;
                    }
                }
                else
                {
                    // Body bytes are copied at packetBytesRead until packetLength is reached.
                    // Surplus bytes stay in data and start the next packet in the same loop.
                    count = System.Math.Min(remaining, packetLength - packetBytesRead);
                    data.ReadInto(packetBuffer, packetBytesRead, count);
                    packetBytesRead += count;
                    remaining -= count;
                    if (packetBytesRead == packetLength)
                    {
                        // The queued packet starts at the type byte, because the length prefix
                        // went into lengthBytes. ReadByte moves past the type so handlers start at
                        // the request id; CheckResponse rewinds and reads the type again.
                        DataBuffer packet = new DataBuffer(packetBuffer, 0, packetLength);
                        packet.ReadByte();
                        EnqueueResponse(packet);
                        // A server session answers at once. A client session leaves the packet for
                        // OnClose or NegotiateVersion.
                        if (!isClient)
                        {
                            ProcessIncomingRequests();
                        }
                        // Back to prefix mode for the next packet, which may follow in the same
                        // chunk.
                        lengthBytesRead = 0;
                        readState = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Server-side dispatcher. The dispatching flag makes a second call return at once while
        /// one is running; the running loop only stops when the queue is empty, so packets queued
        /// in the meantime are still handled. The flag is cleared in finally, so a handler that
        /// throws does not block later dispatch.
        /// </summary>
        private void ProcessIncomingRequests()
        {
            DataBuffer packet;

            lock (syncRoot)
            {
                if (dispatching)
                {
                    return;
                }
                dispatching = true;
            }

            try
            {

                // Each packet leaves the queue before it is handled, so a handler that throws does
                // not leave it behind to be handled again.
                while (GetResponseCount() > 0)
                {
                    packet = PeekResponse();
                    RemoveFirstResponse();
                    if (requestHandler != null)
                    {
                        // The request handler sees each incoming packet; false marks the inbound
                        // direction, as true does for outbound packets in SendPacket.
                        requestHandler.ReportSource(packet, false);
                    }

                    // GetPacketType reads the type at byte 0. Each handler then reads the request
                    // id as its first field, because OnMessageReceived already read past the type
                    // byte.
                    switch (GetPacketType(packet))
                    {
                        // StepOne equals 1, the INIT type, which carries a version instead of a
                        // request id.
                        case StepOne:
                            {
                                HandleInit(packet);
                                break;
                            }
                        case SshHelpers.SftpRealpath:
                            {
                                HandleRealPath(packet);
                                break;
                            }
                        case SshHelpers.SftpOpendir:
                            {
                                HandleOpenDir(packet);
                                break;
                            }
                        case SshHelpers.SftpReaddir:
                            {
                                HandleReadDir(packet);
                                break;
                            }
                        case SshHelpers.SftpClose:
                            {
                                HandleClose(packet);
                                break;
                            }
                        // LSTAT, FSTAT and STAT share one handler, which tells FSTAT apart by the
                        // packet type.
                        case SshHelpers.SftpLstat:
                        case SshHelpers.SftpFstat:
                        case SshHelpers.SftpStat:
                            {
                                HandleStat(packet);
                                break;
                            }
                        case SshHelpers.SftpRemove:
                            {
                                HandleRemove(packet);
                                break;
                            }
                        case SshHelpers.SftpRename:
                            {
                                HandleRename(packet);
                                break;
                            }
                        case SshHelpers.SftpRmdir:
                            {
                                HandleRemoveDir(packet);
                                break;
                            }
                        case SshHelpers.SftpMkdir:
                            {
                                HandleMakeDir(packet);
                                break;
                            }
                        case SshHelpers.SftpSetstat:
                        case SshHelpers.SftpFsetstat:
                            {
                                HandleSetStat(packet);
                                break;
                            }
                        case SshHelpers.SftpOpen:
                            {
                                HandleOpen(packet);
                                break;
                            }
                        case SshHelpers.SftpRead:
                            {
                                HandleRead(packet);
                                break;
                            }
                        case SshHelpers.SftpWrite:
                            {
                                HandleWrite(packet);
                                break;
                            }
                        case SshHelpers.PacketExtended:
                            {
                                HandleExtended(packet);
                                break;
                            }
                        // Unknown types are logged and answered with status code 8. The request id
                        // is read here because nothing else has consumed it.
                        default:
                            {
                                GetHost().LogMessage("Received unsupported SFTP packet type: " + GetPacketType(packet) + ".");
                                SendStatus(packet.ReadInt32(), 8);
                                break;
                            }
                    }
                }
            }
            finally
            {
                lock (syncRoot)
                {
                    dispatching = false;
                }
            }
        }

        /// <summary>
        /// Serves as the client's pump, called in a loop by every blocking wait. One pass first
        /// moves each queued response to the request whose pending ids include the response's id,
        /// then advances every request by one step of its state machine, oldest first. Each
        /// processor that finishes removes its own request from the list.
        /// </summary>
        public override void OnClose()
        {
            int responseId;
            DataBuffer response;
            int index;
            SftpRequest request;

            // A session not yet attached to a host has nothing to pump.
            if (GetHost() == null)
            {
                return;
            }

            lock (syncRoot)
            {
                // A concurrent or nested call gives the running pass up to 20 ms on syncRoot and
                // returns. Callers then check their own request's state again.
                if (closing)
                {
                    DictionaryHelper.Wait(syncRoot, 20);
                    return;
                }
                closing = true;
            }

            bool completed = true;

            try
            {
                // A response whose id matches no pending request is removed and dropped. A match
                // stops the search, so one response feeds one request. CLOSE requests queued by
                // QueueCloseHandle are finished here, since the type switch below has no case for
                // them.
                while (GetResponseCount() > 0)
                {
                    response = PeekResponse();
                    RemoveFirstResponse();
                    // Incoming packets start with the type byte, so the 32-bit request id sits at
                    // offset 1.
                    responseId = response.GetInt32At(1);
                    for (int i = 0; i < GetRequestCount(); i++)
                    {
                        SftpRequest pending = GetRequest(i);
                        if (pending.HasPendingId(responseId))
                        {
                            // The response is only attached here; the request's processor examines
                            // it below.
                            pending.AddResponse(response);
                            if (pending.Type != 19)
                            {
                                break;
                            }
                            else
                            {
                                CompleteCloseHandle(pending);
                            }
                            break;
                        }
                    }
                }

                lock (syncRoot)
                {
                    // Walking from the end visits the oldest request first. A processor that
                    // removes its own request at index i leaves the lower indexes, which are still
                    // to be visited, unchanged.
                    for (index = GetRequestCount() - 1; index >= 0; index--)
                    {
                        request = GetRequest(index);
                        // A channel-level error recorded in lastError is copied into every
                        // request, so processors that check Error at entry fail on this pass.
                        // lastError is cleared after the loop.
                        if (lastError != null)
                        {
                            request.Error = lastError;
                        }

                        switch (request.Type)
                        {
                            // The buffer transfers return false while they wait for a reply. That
                            // makes this pass end with a 20 ms wait on syncRoot before the caller
                            // runs the next one.
                            case 18:
                                {
                                    if (ProcessBufferWrite(request))
                                    {
                                        break;
                                    }
                                    completed = false;
                                    break;
                                }
                            case 17:
                                {
                                    if (ProcessBufferRead(request))
                                    {
                                        break;
                                    }
                                    completed = false;
                                    break;
                                }
                            case 4:
                            case 5:
                                {
                                    ProcessUpload(request);
                                    break;
                                }
                            case 3:
                                {
                                    ProcessDownload(request);
                                    break;
                                }
                            case 14:
                                {
                                    ProcessResolveRealPath(request);
                                    break;
                                }
                            case 6:
                                {
                                    ProcessFileDelete(request);
                                    break;
                                }
                            case 8:
                                {
                                    ProcessListDirectory(request);
                                    break;
                                }
                            case 9:
                                {
                                    ProcessMakeDirectory(request);
                                    break;
                                }
                            case 10:
                                {
                                    ProcessRemoveDirectory(request);
                                    break;
                                }
                            case 7:
                                {
                                    ProcessRename(request);
                                    break;
                                }
                            case 12:
                                {
                                    ProcessSetAttributes(request);
                                    break;
                                }
                            case 20:
                                {
                                    ProcessExistsCheck(request);
                                    break;
                                }
                            case 13:
                                {
                                    ProcessGetAttributes(request);
                                    break;
                                }
                            case 21:
                                {
                                    ProcessReadLink(request);
                                    break;
                                }
                            case 22:
                                {
                                    ProcessCanonicalize(request);
                                    break;
                                }
                            case 16:
                                {
                                    ProcessQuerySpace(request);
                                    break;
                                }
                            case 23:
                                {
                                    ProcessOpenDirectory(request);
                                    break;
                                }
                            case 24:
                                {
                                    ProcessOpenHandle(request);
                                    break;
                                }
                            case 25:
                                {
                                    ProcessCloseHandle(request);
                                    break;
                                }
                        }
                    }
                    lastError = null;
                    // Expired cached handles are closed while syncRoot is still held, after every
                    // request has had its step.
                    CloseExpiredHandles();
                }
            }
            finally
            {
                // closing is cleared even when a processor throws, so the next call can run a
                // pass.
                closing = false;
            }
            if (!completed)
            {
                lock (syncRoot)
                {
                    DictionaryHelper.Wait(syncRoot, 20);
                }
                OnRequestsCompleted();
            }

        }

        protected internal void OnRequestsCompleted()
        {
        }

        /// <summary>
        /// Queues a type-18 request and pumps OnClose until it completes. ProcessBufferWrite serves
        /// type 18, so the first length bytes of buffer are written to remoteFile in remotePath
        /// starting at offset, reusing a cached handle if one exists. A closed channel or a lost
        /// connection throws, and the request is removed before the exception is rethrown.
        /// </summary>
        public void DownloadBlocking(string remotePath, string remoteFile, long offset, int length, byte[] buffer)
        {
            SftpRequest request = CreateDownloadRequest(remotePath, remoteFile, offset, length, buffer);
            try
            {
                // Each round lets OnClose advance this request and every other queued one.
                while (request.State != CompletedState)
                {
                    if (IsClosedChannel())
                    {
                        throw new CryptoException("Channel is closed.");
                    }

                    if (!GetHost().IsConnected())
                    {
                        throw new CryptoException("Connection disconnected.");
                    }
                    OnClose();
                }
            }
            catch (CryptoException ex)
            {
                RemoveRequest(request);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the type-18 request without CopyOptions, so only the arguments and a handle
        /// cached with false are set. ProcessBufferWrite reads session options such as permissions
        /// from the session fields when it runs. Offset advances as data goes out, while
        /// InitialOffset keeps the start.
        /// </summary>
        public SftpRequest CreateDownloadRequest(string remotePath, string remoteFile, long offset, int length, byte[] buffer)
        {
            SftpRequest request = new SftpRequest();
            request.Type = 18;
            request.RemotePath = remotePath;
            request.RemoteFile = remoteFile;
            request.InitialOffset = request.Offset = offset;
            request.Length = length;
            request.Buffer = buffer;
            request.Handle = LookupCachedHandle(remotePath + remoteFile, false);
            request.State = 0;
            AddRequest(request);
            return request;
        }

        /// <summary>
        /// Same loop for a type-17 request, served by ProcessBufferRead. It reads length bytes at
        /// offset from the remote file into buffer and returns how many arrived, which can be fewer
        /// than length at end of file.
        /// </summary>
        public int UploadBlocking(string remotePath, string remoteFile, long offset, int length, byte[] buffer)
        {
            SftpRequest request = CreateUploadRequest(remotePath, remoteFile, offset, length, buffer);
            try
            {
                while (request.State != CompletedState)
                {
                    if (IsClosedChannel())
                    {
                        throw new CryptoException("Channel is closed.");
                    }

                    if (!GetHost().IsConnected())
                    {
                        throw new CryptoException("Connection disconnected.");
                    }
                    OnClose();
                }
            }
            catch (CryptoException ex)
            {
                RemoveRequest(request);
                throw ex;
            }
            return request.BytesReceived;
        }

        /// <summary>
        /// Handles for this request type are looked up, and stored by ProcessBufferRead, with the
        /// flag true.
        /// </summary>
        public SftpRequest CreateUploadRequest(string remotePath, string remoteFile, long offset, int length, byte[] buffer)
        {
            SftpRequest request = new SftpRequest();
            request.Type = 17;
            request.RemotePath = remotePath;
            request.RemoteFile = remoteFile;
            request.InitialOffset = request.Offset = offset;
            request.Length = length;
            request.Buffer = buffer;
            request.Handle = LookupCachedHandle(remotePath + remoteFile, true);
            request.State = 0;
            AddRequest(request);
            return request;
        }

        /// <summary>
        /// An empty or null path means ".". When connected and resolvePaths is set, the result goes
        /// to the server with a trailing slash and is replaced by the canonical answer, which ends
        /// in the separator. If canonicalization throws, the working directory is left unchanged.
        /// </summary>
        public void SetCurrentDirectory(string path)
        {
            if (path == null || path.Length == 0)
            {
                path = ".";
            }

            // When a working directory is set, the path is always passed with it to
            // CombineRemotePath, which decides how an absolute path is treated.
            if (!ByteUtil.IsNullOrEmpty(workingDirectory))
            {
                path = SshHelpers.CombineRemotePath(windowsPaths, workingDirectory, path);
            }

            // Without a live connection, or with resolvePaths off, the joined path is stored as it
            // is and gets no trailing slash.
            if (GetHost() != null && GetHost().IsConnected() && resolvePaths)
            {
                path = CanonicalizePath(EnsureTrailingSlash(path));
            }

            SetWorkingDirectory(path);
        }

        public long GetCurrentTransferSize()
        {
            return currentTransferSize;
        }

        public string GetCurrentFileName()
        {
            return currentFileName;
        }

        /// <summary>
        /// Marks the queued request that has this id with error 1040; nothing is sent to the
        /// server. Processors that rethrow Error at the start of a step then report the cancel
        /// through HandleError and finish the request on the next OnClose pass. Synchronous
        /// requests have an empty Id, so a non-empty id can only match an asynchronous request.
        /// </summary>
        public void CancelOperation(string operationId)
        {
            lock (syncRoot)
            {
                for (int i = GetRequestCount() - 1; i >= 0; i--)
                {
                    SftpRequest request = GetRequest(i);
                    // The search starts from the oldest request and stops at the first match.
                    if (operationId.Equals(request.Id))
                    {
                        request.Error = new CryptoException(1040, "Operation has been canceled.");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a type-14 request, served by ProcessResolveRealPath. With async the request id is
        /// returned, and the request advances whenever some other call pumps OnClose. Otherwise the
        /// call waits for completion, throws the request's error if one is set, and returns an
        /// empty string.
        /// </summary>
        public string ResolveRealPath(bool async)
        {
            SftpRequest request = CreateRequest(14);

            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Opens the target using request type 14 as the open mode and closes the handle again, so
        /// it reports whether the server will open the path. State 0 sends the open, WaitingState
        /// takes the handle, StageSeven and StageEight close it, and StageEleven raises
        /// OnUnhandledHashEvent for asynchronous requests. A waiting state with no reply calls
        /// ProcessEvents and keeps the request where it is for the next pass.
        /// </summary>
        private void ProcessResolveRealPath(SftpRequest request)
        {
            try
            {
                // A cancel or a channel error stored by OnClose is rethrown here, so the catch
                // below reports it and finishes the request.
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            string path = request.RemoteFile;

                            // A RemoteFile that starts with the separator is used as it is;
                            // otherwise it is joined to RemotePath.
                            if (!request.RemoteFile.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                            }

                            // The open mode is request.Type, 14 here, and the offset is 0.
                            DataBuffer openPacket = SshHelpers.CreateOpenRequest(request.RemotePath, path, request.Type, 0, protocolVersion, request.Permissions, request.Overwrite, request.WindowsPaths, "\\", GetHost().GetEncoding());
                            int openId = SendPacket(openPacket);
                            request.AddPendingId(openId);
                            request.State = WaitingState;
                            // goto case goes on to the waiting step in this same pass instead of
                            // waiting for the next one.
                            goto case WaitingState;
                        }

                    case WaitingState:
                        {
                            // No reply yet: ProcessEvents lets the host read more data, and break
                            // leaves the state unchanged for the next pass.
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                // Only a HANDLE reply with this request's id passes. A status
                                // reply throws into the catch below.
                                CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                                request.Handle = response.ReadBlob();
                            }
                            request.RemoveResponse();
                            request.RemovePendingId();
                            request.State = StageSeven;
                            goto case StageSeven;
                        }
                    case StageSeven:
                        {
                            DataBuffer closePacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
                            closePacket.WriteBlob(request.Handle);
                            int closeId = SendPacket(closePacket);
                            request.AddPendingId(closeId);
                            request.State = StageEight;
                            goto case StageEight;
                        }
                    case StageEight:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Close file handle");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the request. Exceptions other than CryptoException are wrapped,
                // the listener's HandleError gets the code and text, and the state jumps to
                // StageEleven so the finishing block below runs.
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                // Completion events fire only for asynchronous requests, because WaitForRequest
                // blanks the Id of synchronous ones. On success the code is 0 and the text is
                // empty.
                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    int code = request.Error == null ? 0 : request.Error.GetCode();
                    string message = request.Error == null ? "" : request.Error.GetMessageText();
                    listener.OnUnhandledHashEvent(request.Id, code, message, request.RemoteFile, request.RemotePath);
                }
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues a type-6 request, which ProcessFileDelete serves by sending REMOVE for the
        /// target. With async the id is returned; otherwise the call waits and returns "".
        /// </summary>
        public string OpenFileHandle(bool async)
        {
            SftpRequest request = CreateRequest(6);
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Two steps: send REMOVE for the path, then accept only a status of 0, since CheckResponse
        /// with allowed status 0 lets no other status through. Completion raises
        /// OnUnhandledSpaceEvent for asynchronous requests.
        /// </summary>
        private void ProcessFileDelete(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            string path = request.RemoteFile;

                            if (!request.RemoteFile.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                            }

                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRemove);
                            packet.WriteString(path, GetHost().GetEncoding());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }

                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "File delete");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }
                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string message = request.Error == null ? "" : request.Error.GetMessageText();
                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    listener.OnUnhandledSpaceEvent(request.Id, code, message, request.RemoteFile, request.RemotePath);
                }
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// newName is stored on the type-7 request and resolved against RemotePath unless it
        /// already starts with the separator.
        /// </summary>
        public string RenameFile(string newName, bool async)
        {
            SftpRequest request = CreateRequest(7);
            request.NewName = newName;
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// The old path is always RemotePath joined with RemoteFile, even when RemoteFile is
        /// absolute, while an absolute NewName is kept as it is. RENAME carries both paths, and the
        /// outcome reaches OnUnhandledCompletionEvent, with NewName, for asynchronous requests.
        /// </summary>
        private void ProcessRename(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            string newPath = request.NewName;

                            if (!request.NewName.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                newPath = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.NewName);
                            }
                            string oldPath = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRename);
                            packet.WriteString(oldPath, GetHost().GetEncoding());
                            packet.WriteString(newPath, GetHost().GetEncoding());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }

                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "File rename");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }
                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string message = request.Error == null ? "" : request.Error.GetMessageText();
                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    listener.OnUnhandledCompletionEvent(request.Id, code, message, request.RemoteFile, request.RemotePath, request.NewName);
                }

                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// An asynchronous call returns false without waiting. The result is read from
        /// request.Exists only after a synchronous wait.
        /// </summary>
        public bool FileExists(bool async)
        {
            SftpRequest request = CreateRequest(20);

            if (async)
            {
                return false;
            }

            WaitForRequest(request);
            return request.Exists;
        }

        /// <summary>
        /// Sends STAT and turns the reply into a bool instead of an error. CheckResponse lets
        /// statuses 0 and 2 through and throws on any other. A status reply then counts as existing
        /// unless its code at offset 5 equals StatusNoFile, and an ATTRS reply always counts as
        /// existing. This processor does not check request.Error at the start.
        /// </summary>
        private void ProcessExistsCheck(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            string path = request.RemoteFile;
                            if (!path.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, path);
                            }

                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpStat);
                            packet.WriteString(path, GetHost().GetEncoding());
                            // From version 4 on, STAT carries a flags word. A zero word is sent,
                            // as only the reply type and status matter here.
                            if (protocolVersion >= 4)
                            {
                                packet.WriteInt32(0);
                            }

                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketAttrs, 2, pendingId, "Get file properties");

                                if (GetPacketType(response) == SshHelpers.PacketStatus)
                                {
                                    request.Exists = !(response.GetInt32At(5) == SshHelpers.StatusNoFile);
                                }
                                else
                                {
                                    request.Exists = GetPacketType(response) == SshHelpers.PacketAttrs;
                                }
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Returns cachedAttributes when set. Otherwise a type-13 request queries the target: with
        /// async the call returns null, and a synchronous call returns the IStringSink built from
        /// the ATTRS reply.
        /// </summary>
        public IStringSink GetFileProperties(bool async)
        {
            if (cachedAttributes != null)
            {
                return cachedAttributes;
            }

            SftpRequest request = CreateRequest(13);

            if (async)
            {
                return null;
            }

            WaitForRequest(request);
            return request.Attributes;
        }

        /// <summary>
        /// Uses LSTAT when TextMode is set and STAT otherwise. From version 4 on, the flags word
        /// 65535 sets all 16 low bits. Only an ATTRS reply is accepted, and any nonzero status
        /// throws.
        /// </summary>
        private void ProcessGetAttributes(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            string path = request.RemoteFile;
                            if (!path.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, path);
                            }
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(request.TextMode ? SshHelpers.SftpLstat : SshHelpers.SftpStat);
                            packet.WriteString(path, GetHost().GetEncoding());
                            if (protocolVersion >= 4)
                            {
                                packet.WriteInt32(65535);
                            }
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketAttrs, 0, pendingId, "Get file properties");
                                // IStringSink parses the ATTRS body from the current read
                                // position, just after the id, using the negotiated version for
                                // its layout.
                                request.Attributes = new IStringSink(response, protocolVersion);
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }
                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Applies the given attributes to the current target through a type-12 request. With async
        /// the id is returned.
        /// </summary>
        public string SetFileProperties(IStringSink attributes, bool async)
        {
            SftpRequest request = CreateRequest(12);
            request.Attributes = attributes;
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// From version 4 on, the file is opened first and the attributes are sent with packet type
        /// 10 on the handle, which is then closed. Below version 4 the attributes go straight to
        /// SETSTAT by path. Both the open and the path use the session's workingDirectory,
        /// remoteTarget, windowsPaths and related fields as they are when the step runs, not the
        /// request's copies. Asynchronous requests get OnUnhandledTransferEvent.
        /// </summary>
        private void ProcessSetAttributes(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            // The route through a handle is taken only from version 4 on.
                            if (protocolVersion >= 4)
                            {
                                request.State = PhaseThree;
                            }
                            else
                            {
                                request.State = StageNine;
                                goto case StageNine;
                            }
                            goto case PhaseThree;
                        }
                    case PhaseThree:
                        {
                            // Open mode 14, with the session's current startByte, permissions and
                            // overwrite setting.
                            DataBuffer openPacket = SshHelpers.CreateOpenRequest(workingDirectory, remoteTarget, 14, startByte, protocolVersion, permissions, overwrite, windowsPaths, "\\", GetHost().GetEncoding());
                            int openId = SendPacket(openPacket);
                            request.AddPendingId(openId);
                            request.State = FinalizeState;
                            goto case FinalizeState;
                        }
                    case FinalizeState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                                request.Handle = response.ReadBlob();
                            }
                            request.RemoveResponse();
                            request.RemovePendingId();
                            request.State = StageNine;
                            goto case StageNine;
                        }
                    case StageNine:
                        {
                            DataBuffer packet = null;
                            string path;
                            // A handle exists only after the version-4 open. The by-path form
                            // passes GetLabel() as the encoding argument.
                            if (request.Handle != null)
                            {
                                packet = SshHelpers.CreateHeaderPacket(StageTen);
                                packet.WriteBlob(request.Handle);
                            }
                            else
                            {
                                path = SshHelpers.CombineRemotePath(windowsPaths, workingDirectory, remoteTarget);
                                packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpSetstat);
                                packet.WriteString(path, GetLabel());
                            }
                            // The same attribute block follows either form, encoded for
                            // protocolVersion.
                            request.Attributes.WriteTo(packet, protocolVersion);
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = StageTen;
                            goto case StageTen;
                        }
                    case StageTen:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Set file properties");
                                request.RemoveResponse();
                                request.RemovePendingId();
                            }

                            // With a handle, the request must close it before finishing. The
                            // by-path form finishes here.
                            if (request.Handle != null)
                            {
                                request.State = StageSeven;
                            }
                            else
                            {
                                request.State = StageEleven;
                                break;
                            }
                            goto case StageSeven;
                        }
                    case StageSeven:
                        {
                            DataBuffer closePacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
                            closePacket.WriteBlob(request.Handle);
                            int closeId = SendPacket(closePacket);
                            request.AddPendingId(closeId);
                            request.State = StageEight;
                            goto case StageEight;
                        }
                    case StageEight:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Close file handle");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string message = request.Error == null ? "" : request.Error.GetMessageText();

                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    listener.OnUnhandledTransferEvent(request.Id, code, message, request.RemoteFile, request.RemotePath);
                }
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues type 9 (StageNine). path may hold several levels, and every missing one is
        /// created.
        /// </summary>
        public string CreateDirectory(string path, bool async)
        {
            SftpRequest request = CreateRequest(StageNine);
            request.TargetPath = path;
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Creates every missing directory along TargetPath, one level per round. State 0 splits
        /// the path into PathParts. StepOne appends the next part and sends STAT for it.
        /// WaitingState skips levels that exist, LevelFive sends MKDIR and StageSixC waits for its
        /// status. StepOne ends the request once no parts remain. Example: "a/b" under "/home/u/"
        /// checks the join of "/home/u/" and "a", creates it if it is missing, then does the same
        /// with that path joined to "b".
        /// </summary>
        private void ProcessMakeDirectory(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            string basePath = "";

                            // The leading separator decides the starting point: "/" for an
                            // absolute target and RemotePath for a relative one.
                            if (request.TargetPath.StartsWith(SftpPathConstants.Separator, System.StringComparison.Ordinal))
                            {
                                basePath = "/";
                            }
                            else
                            {
                                basePath = request.RemotePath;
                            }

                            // TargetPath is reset to that base and grows by one part per round,
                            // while PathParts shrinks.
                            string[] parts = ByteUtil.Split(request.TargetPath, SftpPathConstants.Separator);
                            request.TargetPath = basePath;

                            for (int i = 0; i < parts.Length; i++)
                            {
                                request.PathParts.Add(parts[i]);
                            }

                            request.State = StepOne;
                            goto case StepOne;
                        }
                    case StepOne:
                        {
                            // When no parts remain, every level exists or was created, and the
                            // request finishes.
                            if (request.PathParts.Count == 0)
                            {
                                request.State = StageEleven;
                                break;
                            }

                            request.TargetPath = SshHelpers.CombineRemotePath(request.WindowsPaths, request.TargetPath, (string)request.PathParts[0]);
                            request.PathParts.RemoveAt(0);

                            if (!request.TargetPath.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                request.TargetPath = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.TargetPath);
                            }

                            DataBuffer statPacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpStat);
                            statPacket.WriteString(request.TargetPath, GetHost().GetEncoding());
                            if (protocolVersion >= 4)
                            {
                                statPacket.WriteInt32(0);
                            }
                            int statId = SendPacket(statPacket);
                            request.AddPendingId(statId);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            int pendingId = request.GetPendingId();
                            DataBuffer response = request.GetResponse();
                            CheckResponse(response, SshHelpers.PacketAttrs, 2, pendingId, "Get file properties");
                            request.RemoveResponse();
                            request.RemovePendingId();

                            // Any status other than StatusNoFile, and any ATTRS reply, is taken as
                            // an existing directory, and the next part follows in this pass. Only
                            // StatusNoFile leads to MKDIR.
                            if (GetPacketType(response) == SshHelpers.PacketStatus)
                            {
                                if (response.GetInt32At(5) != SshHelpers.StatusNoFile)
                                {
                                    request.State = StepOne;
                                    goto case StepOne;
                                }
                                request.State = LevelFive;
                            }
                            else
                            {
                                if (GetPacketType(response) == SshHelpers.PacketAttrs)
                                {
                                    request.State = StepOne;
                                    goto case StepOne;
                                }
                                request.State = LevelFive;
                            }
                            goto case LevelFive;
                        }
                    case LevelFive:
                        {
                            DataBuffer mkdirPacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpMkdir);
                            mkdirPacket.WriteString(request.TargetPath, GetHost().GetEncoding());
                            // MKDIR carries an attribute block: a zero flags word and, when
                            // maxProtocolVersion is 4 or more, an attribute type of 2 written by
                            // WriteAttributeType.
                            mkdirPacket.WriteInt32(0);

                            if (maxProtocolVersion >= 4)
                            {
                                mkdirPacket.WriteAttributeType(2);
                            }
                            int mkdirId = SendPacket(mkdirPacket);
                            request.AddPendingId(mkdirId);
                            request.State = StageSixC;
                            goto case StageSixC;
                        }
                    case StageSixC:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Make directory");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                // After a successful MKDIR the next part is processed in this same
                                // pass.
                                request.State = StepOne;
                                goto case StepOne;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string message = request.Error == null ? "" : request.Error.GetMessageText();
                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    // The event carries RemotePath, not the path that was created.
                    listener.OnUnhandledPromptEvent(request.Id, code, message, request.RemotePath);
                }

                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues type 10 (StageTen) for the given directory.
        /// </summary>
        public string RemoveDirectory(string path, bool async)
        {
            SftpRequest request = CreateRequest(StageTen);
            request.TargetPath = path;
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// A TargetPath that starts with SftpPathConstants.Separator is sent as it is; otherwise it
        /// is joined to RemotePath. One RMDIR and its status make up the whole exchange, and
        /// asynchronous requests get OnUnhandledProgressEvent with TargetPath.
        /// </summary>
        private void ProcessRemoveDirectory(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            string path = "";

                            if (request.TargetPath.StartsWith(SftpPathConstants.Separator, System.StringComparison.Ordinal))
                            {
                                path = request.TargetPath;
                            }
                            else
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.TargetPath);
                            }

                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRmdir);
                            packet.WriteString(path, GetHost().GetEncoding());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Remove directory");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }
                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string message = request.Error == null ? "" : request.Error.GetMessageText();
                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    listener.OnUnhandledProgressEvent(request.Id, code, message, request.TargetPath, request.RemotePath);
                }

                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues a type-8 request (StageEight), served by ProcessListDirectory, which lists
        /// RemotePath and passes matching entries to listener.AddEntry.
        /// </summary>
        public string OpenDirectoryHandle(bool async)
        {
            SftpRequest request = CreateRequest(StageEight);

            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Lists a directory. It opens the directory with packet type 11, the value of StageEleven,
        /// then sends READDIR on the handle again and again until the server answers with a status
        /// instead of names, then closes the handle. Entries that pass the RemoteFile filter go to
        /// listener.AddEntry. NotifyStart fires once the handle is open, and NotifyComplete fires
        /// on every finish, errors included.
        /// </summary>
        private void ProcessListDirectory(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            request.State = FailedState;
                            goto case FailedState;
                        }
                    case FailedState:
                        {
                            // Type 11 carries only the directory path, and the reply must be a
                            // HANDLE.
                            DataBuffer openPacket = SshHelpers.CreateHeaderPacket(StageEleven);
                            openPacket.WriteString(request.RemotePath, GetHost().GetEncoding());
                            int openId = SendPacket(openPacket);
                            request.AddPendingId(openId);
                            request.State = FinalizeState;
                            goto case FinalizeState;
                        }
                    case FinalizeState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote directory");
                                // The directory handle is kept on the request for READDIR and the
                                // final CLOSE.
                                request.Handle = response.ReadBlob();
                                request.RemoveResponse();
                                request.RemovePendingId();
                                string[] startInfo = { "" };
                                // Listing start is announced with direction 1 and an empty local
                                // file name.
                                listener.NotifyStart(request.Id, 1, "", request.RemoteFile, request.RemotePath, startInfo);
                                request.State = StepOne;
                                goto case StepOne;
                            }
                            break;
                        }
                    case StepOne:
                        {
                            DataBuffer readPacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpReaddir);
                            readPacket.WriteBlob(request.Handle);
                            int readId = SendPacket(readPacket);
                            request.AddPendingId(readId);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                // Status 1 is allowed besides 0. Any status reply ends the loop
                                // and closes the directory.
                                CheckResponse(response, SshHelpers.PacketName, 1, pendingId, "Read remote directory");
                                request.RemoveResponse();
                                request.RemovePendingId();

                                if (GetPacketType(response) == SshHelpers.PacketName)
                                {
                                    // Each entry holds a file name, a long name only up to version
                                    // 3, and an attribute block whose layout follows
                                    // protocolVersion; skipping a field would misalign the rest of
                                    // the batch. From version 4 on, the file name also serves as
                                    // the long name given to DirectoryEntryInfo.
                                    int count = response.ReadInt32();
                                    for (int i = 0; i < count; i++)
                                    {
                                        string fileName = response.ReadString(GetHost().GetEncoding());
                                        string longName = fileName;
                                        if (protocolVersion <= 3)
                                        {
                                            longName = response.ReadString(GetHost().GetEncoding());
                                        }

                                        IStringSink attributes = new IStringSink(response, protocolVersion);
                                        currentEntryAttributes = attributes;

                                        DirectoryEntryInfo entry = new DirectoryEntryInfo(longName, fileName, attributes.IsDirectory, attributes.IsLink, attributes.Size,
                                            SshHelpers.FormatFileTime(attributes.ModifiedTime, request.DateFormat, "MM/dd/yyyy HH:mm:ss"));

                                        // An empty RemoteFile lists everything. Otherwise
                                        // RemoteFile is a mask, or, when SearchPattern is set,
                                        // ByteUtil.SplitTokens cuts it into several masks and an
                                        // entry is kept if any of them matches.
                                        bool matched = request.RemoteFile == null || request.RemoteFile.Length == 0;

                                        if (!matched)
                                        {
                                            if (!ByteUtil.IsNullOrEmpty(request.SearchPattern))
                                            {
                                                string[] masks = ByteUtil.SplitTokens(request.RemoteFile, request.SearchPattern, true);

                                                for (int m = 0; m < masks.Length && !matched; m++)
                                                {
                                                    matched = FileNameMatcher.Matches(fileName, masks[m], request.FollowLinks);
                                                }
                                            }
                                            else
                                            {
                                                matched = FileNameMatcher.Matches(fileName, request.RemoteFile, request.FollowLinks);
                                            }
                                        }

                                        if (matched)
                                        {
                                            listener.AddEntry(request.Id, entry);
                                        }

                                        currentEntryAttributes = null;
                                    }
                                }
                                else if (GetPacketType(response) == SshHelpers.PacketStatus)
                                {
                                    request.State = StageSeven;
                                    goto case StageSeven;
                                }
                                // After a name batch another READDIR is sent in the same pass.
                                request.State = StepOne;
                                goto case StepOne;
                            }
                        }
                    case StageSeven:
                        {
                            DataBuffer closePacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
                            closePacket.WriteBlob(request.Handle);
                            int closeId = SendPacket(closePacket);
                            request.AddPendingId(closeId);
                            request.State = StageEight;
                            goto case StageEight;
                        }
                    case StageEight:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Close file handle");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }
                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            // NotifyComplete is called even when Id is empty. The event with the result code is
            // only for asynchronous requests.
            if (request.State == StageEleven)
            {
                int code = request.Error == null ? 0 : request.Error.GetCode();
                string message = request.Error == null ? "" : request.Error.GetMessageText();
                listener.NotifyComplete(request.Id, 1, "", request.RemoteFile, request.RemotePath);
                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    listener.OnUnhandledMessageEvent(request.Id, code, message, request.RemotePath);
                }
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Reads a symbolic link through a type-21 request. path replaces RemotePath and is sent
        /// unchanged, without joining. An asynchronous call returns "" rather than the id.
        /// </summary>
        public string GetLinkTarget(string path, bool async)
        {
            SftpRequest request = CreateRequest(21);
            request.RemotePath = path;
            if (async)
            {
                return "";
            }

            WaitForRequest(request);
            return request.TargetPath;
        }

        /// <summary>
        /// Refused with code 1103 below version 3. The reply may be NAME or a status of 0 or 5.
        /// When the 32-bit value at offset 5 is 5 the request fails with 1106; otherwise the name
        /// count is skipped and the first name becomes TargetPath. GetLabel() is the encoding
        /// argument for both strings.
        /// </summary>
        private void ProcessReadLink(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            if (protocolVersion < 3)
                            {
                                throw new CryptoException(1103, "Not supported for SFTP version " + protocolVersion);
                            }

                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpReadlink);
                            packet.WriteString(request.RemotePath, GetLabel());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketName, 5, pendingId, "Read link.");

                                if (response.GetInt32At(5) == 5)
                                {
                                    string message = "Cannot resolve symbol link \"" + request.RemotePath + "\": link target does not exist.";

                                    throw new CryptoException(1106, message);
                                }
                                response.ReadInt32();

                                request.TargetPath = response.ReadString(GetLabel());
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues a type-23 request, served by ProcessOpenDirectory. It opens path as a directory
        /// and keeps the handle in cachedHandle, which GetCachedHandle closes later; a second call
        /// before that close replaces the stored handle.
        /// </summary>
        public void CanonicalizeRequest(string path)
        {
            SftpRequest request = CreateRequest(23);
            request.RemotePath = path;
            WaitForRequest(request);
        }

        /// <summary>
        /// Sends packet type 11 with RemotePath and stores the returned handle in the session-wide
        /// cachedHandle, not on the request. No completion event is raised.
        /// </summary>
        private void ProcessOpenDirectory(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(StageEleven);
                            packet.WriteString(request.RemotePath, GetLabel());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote directory");
                                // The handle goes into a session field, so only one such handle is
                                // held at a time.
                                cachedHandle = response.ReadBlob();
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Opens a file and returns its raw handle. The caller owns the handle and closes it with
        /// CloseHandle. forWrite selects open mode 4, otherwise mode 3.
        /// </summary>
        public byte[] OpenHandle(string remotePath, string remoteFile, bool forWrite)
        {
            SftpRequest request = CreateRequest(24);
            request.RemotePath = remotePath;
            request.RemoteFile = remoteFile;
            request.ForWrite = forWrite;
            WaitForRequest(request);
            return request.FileHandle;
        }

        /// <summary>
        /// Only a HANDLE reply is accepted. It lands in FileHandle, which OpenHandle returns.
        /// </summary>
        private void ProcessOpenHandle(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            DataBuffer packet = SshHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, request.ForWrite ? 4 : 3, 0, protocolVersion, request.Permissions, request.Overwrite, request.WindowsPaths, "\\",
                                GetHost().GetEncoding());

                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                                request.FileHandle = response.ReadBlob();
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Closes the handle kept by CanonicalizeRequest. The field is cleared only after a
        /// successful close, because WaitForRequest throws on failure.
        /// </summary>
        public void GetCachedHandle()
        {
            SftpRequest request = CreateRequest(25);
            request.FileHandle = cachedHandle;
            WaitForRequest(request);
            cachedHandle = null;
        }

        public void CloseHandle(byte[] handle)
        {
            SftpRequest request = CreateRequest(25);
            request.FileHandle = handle;
            WaitForRequest(request);
        }

        /// <summary>
        /// Sends CLOSE on FileHandle and requires a status reply. Unlike QueueCloseHandle, this
        /// close is waited for.
        /// </summary>
        private void ProcessCloseHandle(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
                            packet.WriteBlob(request.FileHandle);
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Close Handle");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);

                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queries space for the working directory. The results land in totalSpace and
        /// availableSpace, not in the return value.
        /// </summary>
        public string GetFileSystemStatus(bool async)
        {
            SftpRequest request = CreateRequest(16);
            request.RemotePath = workingDirectory;
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        private void ProcessQuerySpace(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
                            // Extension request: the extension name as text, then the path with
                            // GetLabel() as the encoding argument.
                            packet.WriteText("statvfs@openssh.com");

                            packet.WriteString(request.RemotePath, GetLabel());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;

                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();

                                try
                                {
                                    CheckResponse(response, SshHelpers.PacketExtendedReply, 0, pendingId, "Statvfs");
                                    long blockSize = 0;
                                    long freeBlocks = 0;
                                    long totalBlocks = 0;
                                    // Eleven 64-bit fields follow the id. The second is the
                                    // multiplier for the third and the fourth, which give
                                    // availableSpace and totalSpace. Example: 4096, 1000 and 250
                                    // give availableSpace 4096000 and totalSpace 1024000.
                                    response.ReadInt64();
                                    blockSize = response.ReadInt64();
                                    freeBlocks = response.ReadInt64();
                                    totalBlocks = response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    response.ReadInt64();
                                    totalSpace = totalBlocks * blockSize;
                                    availableSpace = freeBlocks * blockSize;
                                    request.State = StageEleven;
                                    // On success the finish is reached straight away, without
                                    // detaching the response and pending id; the whole request is
                                    // removed at the end.
                                    goto case StageEleven;
                                }
                                catch (CryptoException statError)
                                {
                                    totalSpace = availableSpace = 0L;
                                    // The error is only a marker for choosing the fallback. It is
                                    // cleared below before the second extension is tried.
                                    listener.ReportError(statError.GetHashCode(), statError.GetMessageText());
                                    request.Error = statError;
                                }

                                request.RemoveResponse();
                                request.RemovePendingId();

                                if (request.Error != null)
                                {
                                    request.Error = null;
                                    request.State = FailedState;
                                    goto case FailedState;
                                }
                                else
                                {
                                    request.State = StageEleven;
                                    goto case StageEleven;
                                }
                            }
                        }
                    case FailedState:
                        {
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.PacketExtended);
                            // Same layout as the first query: the extension name, then the path.
                            packet.WriteText("space-available");

                            packet.WriteString(request.RemotePath, GetLabel());
                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = FinalizeState;

                            goto case FinalizeState;
                        }

                    case FinalizeState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();

                                try
                                {
                                    CheckResponse(response, SshHelpers.PacketExtendedReply, 0, pendingId, "Query avaliable space");
                                    long bytesOnDevice = 0;
                                    long unusedBytesOnDevice = 0;
                                    long bytesAvailableToUser = 0;
                                    long unusedBytesAvailableToUser = 0;

                                    // The reply holds four 64-bit values and one 32-bit value.
                                    // totalSpace is the second value, or the fourth when the
                                    // second is 0 or less. availableSpace is the first value, or
                                    // the third when the first is 0 or less.
                                    bytesOnDevice = response.ReadInt64();
                                    unusedBytesOnDevice = response.ReadInt64();
                                    bytesAvailableToUser = response.ReadInt64();
                                    unusedBytesAvailableToUser = response.ReadInt64();
                                    response.ReadInt32();
                                    totalSpace = unusedBytesOnDevice > 0 ? unusedBytesOnDevice : unusedBytesAvailableToUser;
                                    availableSpace = bytesOnDevice > 0 ? bytesOnDevice : bytesAvailableToUser;

                                }
                                catch (CryptoException spaceError)
                                {
                                    totalSpace = availableSpace = 0L;
                                    request.Error = spaceError;
                                }

                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                                goto case StageEleven;
                            }
                        }
                    case StageEleven:
                        {
                            // The fallback's error, if any, is thrown here to reach the common
                            // catch, which reports it and finishes the request.
                            if (request.Error != null)
                            {
                                throw request.Error;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Queues a type-3 request, served by ProcessDownload, which copies the remote target to
        /// LocalFile or to the supplied download stream.
        /// </summary>
        public string ProbeRemoteFile(bool async)
        {
            SftpRequest request = CreateRequest(3);
            if (async)
            {
                return request.Id;
            }

            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Queues an upload served by ProcessUpload: append selects type 4, otherwise type 5. Type
        /// 4 skips the remote STAT and counts StartByte as already sent. Type 5 queries the remote
        /// file and, once it is open, writes from the remote file's current size.
        /// </summary>
        public string OpenOrCreateFile(bool append, bool async)
        {
            SftpRequest request = CreateRequest(append ? 4 : 5);

            if (async)
            {
                return request.Id;
            }
            WaitForRequest(request);
            return "";
        }

        /// <summary>
        /// Download state machine. It prepares the local sink, queries the file for its size, opens
        /// it with mode 3 at StartByte, keeps up to MaxPending READs in flight, writes each DATA
        /// reply to the sink and closes the handle. On finish the sinks are closed, a fresh
        /// download that failed with code 1103 deletes its local file, and the remote times are
        /// copied to the local file when requested.
        /// </summary>
        private void ProcessDownload(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }

                switch (request.State)
                {
                    case 0:
                        {
                            try
                            {
                                // Offset starts at the resume point; the open below also passes
                                // StartByte.
                                request.Offset = request.StartByte;

                                if (request.DownloadStream != null)
                                {
                                    // A supplied stream is closed at the end or kept open, as the
                                    // listener decides. With neither a stream nor a LocalFile, the
                                    // data is only passed on through NotifyProgress.
                                    request.CloseStream = listener.ShouldCloseStream();
                                }
                                else if (request.LocalFile.Length > 0)
                                {
                                    Runtime2.LocalFileInfo localFile = new Runtime2.LocalFileInfo(request.LocalFile);
                                    // A fresh download will not overwrite an existing file unless
                                    // Overwrite is set, and a resumed download needs the local
                                    // file to exist.
                                    if (!request.Overwrite && localFile.Exists() && request.StartByte == 0)
                                    {
                                        string existsMessage = "Cannot download file: LocalFile exists and Overwrite is set to false.";

                                        throw new CryptoException(1108, existsMessage);
                                    }

                                    if (request.StartByte > 0L && !localFile.Exists())
                                    {
                                        string missingMessage = "Cannot download file: LocalFile does not exist and StartByte > 0";

                                        throw new CryptoException(1107, missingMessage);
                                    }

                                    try
                                    {
                                        // The second argument is true unless Overwrite is set with
                                        // StartByte 0. Overwrite false gives true, Overwrite with
                                        // StartByte 0 gives false, and Overwrite with StartByte
                                        // above 0 gives true.
                                        request.DownloadStream = new Runtime2.LocalFileWriter(request.LocalFile, request.Overwrite ? request.StartByte > 0 : true);
                                    }
                                    catch (IOException ioError)
                                    {
                                        string createMessage = "Cannot create file: " + CryptoException.GetMessage(ioError);

                                        throw new CryptoException(ISshChannel.ErrorCreateFile, createMessage);
                                    }
                                }
                            }
                            catch (CryptoException startError)
                            {
                                try
                                {
                                    // On a setup failure, whatever was opened is closed, ignoring
                                    // errors from closing, before the original error propagates.
                                    request.CloseStreams();
                                }
                                catch (CryptoException)
                                {
                                }

                                throw startError;
                            }

                            string[] startInfo = new string[] { "" };
                            listener.NotifyStart(request.Id, 1, request.LocalFile, request.RemoteFile, request.RemotePath, startInfo);
                            // The session's resume offset is used up: the next transfer starts
                            // from 0 unless SetStartByte is called again.
                            startByte = 0L;
                            request.State = StepOne;
                            goto case StepOne;
                        }
                    case StepOne:
                        {
                            string path = request.RemoteFile;
                            if (!path.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, path);
                            }

                            // Same choice as ProcessGetAttributes: LSTAT when TextMode is set,
                            // STAT otherwise, with 65535 as flags from version 4 on.
                            DataBuffer statPacket = SshHelpers.CreateHeaderPacket(request.TextMode ? SshHelpers.SftpLstat : SshHelpers.SftpStat);
                            statPacket.WriteString(path, GetHost().GetEncoding());

                            if (protocolVersion >= 4)
                            {
                                statPacket.WriteInt32(65535);
                            }

                            int statId = SendPacket(statPacket);
                            request.AddPendingId(statId);

                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            DataBuffer response = request.GetResponse();
                            CheckResponse(response, SshHelpers.PacketAttrs, 0, request.GetPendingId(), "Get file properties");
                            request.Attributes = new IStringSink(response, protocolVersion);

                            // FileSize drives the read loop and the percentage. A size of 0
                            // switches both to the forms used when no size is known.
                            if (request.Attributes != null)
                            {
                                request.FileSize = request.Attributes.Size;
                            }

                            request.RemoveResponse();
                            request.RemovePendingId();

                            request.State = PhaseThree;
                            goto case PhaseThree;
                        }
                    case PhaseThree:
                        {
                            // Open mode 3 at StartByte. request.Overwrite and Permissions go to
                            // the open builder as well.
                            DataBuffer openPacket = SshHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, 3, request.StartByte, protocolVersion, request.Permissions, request.Overwrite, request.WindowsPaths, "\\", GetHost().GetEncoding());
                            int openId = SendPacket(openPacket);
                            request.AddPendingId(openId);
                            request.State = FinalizeState;
                            goto case FinalizeState;
                        }
                    case FinalizeState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            int pendingId = request.GetPendingId();
                            DataBuffer response = request.GetResponse();
                            CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                            request.Handle = response.ReadBlob();
                            request.RemoveResponse();
                            request.RemovePendingId();
                            request.State = LevelFive;
                            goto case LevelFive;
                        }
                    case LevelFive:
                        {
                            // Precedence makes this (pending below MaxPending and Offset below
                            // FileSize) or FileSize equal to 0. Each READ asks for BufferSize
                            // bytes or whatever remains. Example: FileSize 100000, BufferSize
                            // 32768 and MaxPending 8 send reads at 0, 32768, 65536 and 98304, the
                            // last one for 1696 bytes, and Offset ends at 100000. With FileSize 0,
                            // one READ is sent and the break below ends the loop.
                            while (request.PendingCount() < request.MaxPending && request.Offset < request.FileSize || request.FileSize == 0)
                            {
                                long remaining;
                                if (request.BufferSize >= request.FileSize - request.Offset)
                                {
                                    remaining = request.FileSize - request.Offset;
                                }
                                else
                                {
                                    remaining = request.BufferSize;
                                }

                                int length = (int)remaining;

                                DataBuffer readPacket = SshHelpers.CreateDataPacket(request.Handle, request.Offset, length);
                                int readId = SendPacket(readPacket);

                                // Offset counts bytes requested, not bytes received. It ends the
                                // pipeline when it reaches FileSize.
                                request.Offset = request.Offset + length;
                                request.AddPendingId(readId);
                                if (request.FileSize == 0)
                                {
                                    break;
                                }
                            }

                            request.State = StageSixC;
                            goto case StageSixC;
                        }
                    case StageSixC:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            int pendingId = request.GetPendingId();
                            DataBuffer response = request.GetResponse();
                            // DATA is expected, and status 1 is let through as well. A byte 0 of
                            // 103 marks a DATA reply; a status reply equal to StatusEndOfFile goes
                            // straight to the close.
                            CheckResponse(response, SshHelpers.PacketData, 1, pendingId, "Read remote file");
                            request.RemoveResponse();
                            request.RemovePendingId();
                            bool[] cancel = null;

                            if (response.GetByteAt(0) == 103)
                            {
                                bool truncated = false;
                                int dataLength = response.ReadInt32();
                                byte[] data = response.ReadBytes(dataLength);

                                // MaxBytes trims the chunk that would cross the cap and marks it
                                // truncated. Example: MaxBytes 50000 with 40000 received and a
                                // 32768-byte chunk keeps 10000 bytes and sets truncated, which
                                // also seeds the cancel flag.
                                if (request.MaxBytes > 0 && data.Length + request.BytesReceived > request.MaxBytes)
                                {
                                    data = ByteUtil.CopyRange(data, 0, (int)(request.MaxBytes - request.BytesReceived));
                                    truncated = true;
                                }

                                // BytesReceived counts the bytes kept after the MaxBytes trim.
                                request.BytesReceived = request.BytesReceived + data.Length;
                                Runtime2.IDataStream output = request.DownloadStream;

                                if (output != null)
                                {
                                    try
                                    {
                                        // When Permissions is 1 and the two byte sequences differ,
                                        // the data goes through ReplaceBytes with both sequences;
                                        // otherwise the bytes are written unchanged.
                                        if (request.Permissions == 1 && SshHelpers.ArraysDiffer(request.FileNameEncoding, request.NewlineBytes))
                                        {
                                            SshHelpers.ReplaceBytes(output, data, request.NewlineBytes, request.FileNameEncoding);
                                        }
                                        else
                                        {
                                            output.Write(data);
                                        }
                                    }
                                    catch (IOException writeError)
                                    {
                                        throw new CryptoException(writeError);
                                    }
                                }

                                int percent;
                                // Percent is -1 when the size is unknown. Otherwise, for example,
                                // 40000 of 100000 bytes gives 40.
                                if (request.FileSize == 0)
                                {
                                    percent = -1;
                                }
                                else
                                {
                                    percent = (int)(request.BytesReceived / (double)request.FileSize * 100);
                                }

                                // The listener may set cancel[0] during NotifyProgress. A true
                                // flag, or a truncation, closes the transfer once no reads are
                                // outstanding.
                                bool[] flags = new bool[1];
                                flags[0] = truncated;
                                cancel = flags;

                                listener.NotifyProgress(request.Id, 1, request.LocalFile, request.RemoteFile, request.RemotePath, request.BytesReceived, percent, data, cancel);
                            }
                            else if (GetPacketType(response) == SshHelpers.PacketStatus && response.GetInt32At(5) == SshHelpers.StatusEndOfFile)
                            {
                                request.State = StageSeven;
                                goto case StageSeven;
                            }

                            // Replies are taken one per pass while reads are outstanding. Only
                            // when the last reply is in does the request either close, on a cancel
                            // or when every byte has been requested, or refill the pipeline.
                            if (request.PendingCount() != 0)
                            {
                                break;
                            }

                            if (cancel[0] || request.Offset == request.FileSize)
                            {
                                request.State = StageSeven;
                                goto case StageSeven;
                            }
                            else
                            {
                                request.State = LevelFive;
                                goto case LevelFive;
                            }
                        }
                    case StageSeven:
                        {
                            DataBuffer closePacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
                            closePacket.WriteBlob(request.Handle);
                            int closeId = SendPacket(closePacket);
                            request.AddPendingId(closeId);
                            request.State = StageEight;
                            goto case StageEight;
                        }
                    case StageEight:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Close file handle");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                // Sinks are closed before the partial-file delete and the time copy below.
                request.CloseStreams();

                // A fresh download that ended with a server status error, code 1103, leaves no
                // partial file behind. A resumed download keeps what it had.
                if (request.Error != null && request.Error.GetCode() == 1103 && request.StartByte == 0L)
                {
                    Runtime2.LocalFileInfo partialFile = new Runtime2.LocalFileInfo(request.LocalFile);
                    partialFile.Delete();
                }

                listener.NotifyComplete(request.Id, 1, request.LocalFile, request.RemoteFile, request.RemotePath);

                // The remote times come from the reply to the query made at the start of the
                // transfer.
                if (request.PreserveTimestamps && request.Attributes != null)
                {
                    SetLocalFileTimes(request.LocalFile, request.Attributes.ModifiedTime, request.Attributes.AccessTime, request.Attributes.CreationTime);
                }

                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    int code = request.Error != null ? request.Error.GetCode() : 0;
                    string message = request.Error != null ? request.Error.GetMessageText() : "";
                    listener.OnUnhandledDirectoryEvent(request.Id, code, message, request.LocalFile, request.RemoteFile, request.RemotePath);
                }
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Upload state machine shared by types 4 and 5. It opens the source, queries the remote
        /// file (type 5 only), opens it with the request type as the mode, keeps up to MaxPending
        /// WRITEs in flight, closes, and can then copy the local file times to the remote file with
        /// SETSTAT. State 0 only prepares and announces the transfer and returns; the open is sent
        /// on the next OnClose pass.
        /// </summary>
        private void ProcessUpload(SftpRequest request)
        {
            try
            {
                if (request.Error != null)
                {
                    throw request.Error;
                }
                switch (request.State)
                {
                    case 0:
                        {
                            // One-element array used as an out parameter: OpenForUpload stores the
                            // local file size in fileSize[0].
                            long[] fileSize = new long[1];
                            Runtime2.IDataStream localStream = null;

                            try
                            {
                                // The local file is opened here only when no stream was supplied;
                                // it becomes the upload stream further down.
                                if (request.UploadStream == null)
                                {
                                    localStream = TransferJob.OpenForUpload(request.LocalFile, fileSize, request.StartByte);
                                }
                            }
                            catch (CryptoException openError)
                            {
                                if (localStream != null)
                                {
                                    try
                                    {
                                        localStream.Close();
                                    }
                                    catch (IOException)
                                    {
                                    }
                                }
                                throw openError;
                            }

                            request.Offset = request.StartByte;

                            // Type 4 goes straight to the open; type 5 first queries the remote
                            // file.
                            if (request.Type == 4)
                            {
                                request.State = PhaseThree;
                            }
                            else if (request.Type == 5)
                            {
                                request.State = ModeOne;
                            }

                            try
                            {
                                if (request.UploadStream != null)
                                {
                                    try
                                    {
                                        if (request.StartByte > 0L)
                                        {
                                            // A failed skip is only reported, with code 305, and
                                            // the upload goes on from the stream's current
                                            // position.
                                            request.UploadStream.Skip(request.StartByte);
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        listener.ReportError(305, "Failed to skip '" + request.StartByte + "' bytes for upload stream.");
                                    }

                                    request.CloseStream = listener.ShouldCloseStream();

                                    try
                                    {
                                        // Size of a supplied stream, plus StartByte for type 4, so
                                        // that FileSize and BytesSent, which also starts at
                                        // StartByte for type 4, use the same scale. If the stream
                                        // cannot report a length, FileSize is left as it was.
                                        request.FileSize = request.UploadStream.GetLength() + (request.Type == 4 ? request.StartByte : 0L);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    request.UploadStream = localStream;
                                    request.CloseStream = true;
                                    // For a local file, type 4 keeps the full size and type 5 uses
                                    // the size minus StartByte. Example: a 5000-byte file with
                                    // StartByte 1000 gives FileSize 5000 and BytesSent 1000 for
                                    // type 4, and FileSize 4000 for type 5.
                                    request.FileSize = fileSize[0] - (request.Type == 4 ? 0L : request.StartByte);
                                }
                                if (request.Type == 4)
                                {
                                    request.BytesSent = request.StartByte;
                                }
                            }
                            catch (CryptoException startError)
                            {
                                try
                                {
                                    request.CloseStreams();
                                }
                                catch (CryptoException)
                                {
                                }
                                throw startError;
                            }

                            // NotifyStart uses direction 0 for uploads and 1 for downloads. The
                            // break ends this pass in the new state.
                            string[] startInfo = new string[] { "" };
                            listener.NotifyStart(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath, startInfo);
                            break;
                        }
                    case ModeOne:
                        {
                            string path = request.RemoteFile;

                            if (!path.StartsWith(SshHelpers.NormalizeSeparator(request.WindowsPaths, "\\"), StringComparison.Ordinal))
                            {
                                path = SshHelpers.CombineRemotePath(request.WindowsPaths, request.RemotePath, request.RemoteFile);
                            }

                            DataBuffer statPacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpStat);
                            statPacket.WriteString(path, GetHost().GetEncoding());

                            if (protocolVersion >= 4)
                            {
                                statPacket.WriteInt32(65535);
                            }

                            int statId = SendPacket(statPacket);
                            request.AddPendingId(statId);

                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            DataBuffer response = request.GetResponse();
                            int pendingId = request.GetPendingId();

                            // A failed query is ignored, so a missing remote file leaves
                            // Attributes as it was, and the write offset then stays at StartByte.
                            try
                            {
                                CheckResponse(response, SshHelpers.PacketAttrs, 0, pendingId, "Get file properties");
                                request.Attributes = new IStringSink(response, protocolVersion);
                            }
                            catch (CryptoException)
                            {
                            }
                            request.RemoveResponse();
                            request.RemovePendingId();

                            request.State = PhaseThree;
                            goto case PhaseThree;
                        }
                    case PhaseThree:
                        {
                            // The request type, 4 or 5, is the open mode, with StartByte as the
                            // offset.
                            DataBuffer openPacket = SshHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, request.Type, request.StartByte, protocolVersion, request.Permissions, request.Overwrite,
                                request.WindowsPaths, "\\", GetHost().GetEncoding());
                            int openId = SendPacket(openPacket);
                            request.AddPendingId(openId);
                            request.State = FinalizeState;
                            goto case FinalizeState;
                        }
                    case FinalizeState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            DataBuffer response = request.GetResponse();
                            int pendingId = request.GetPendingId();
                            CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                            request.Handle = response.ReadBlob();

                            // Type 5 writes after the remote file's current size when the query
                            // succeeded.
                            if (request.Type == 5 && request.Attributes != null)
                            {
                                request.Offset = request.Attributes.Size;
                            }

                            // The session's resume offset is used once and then cleared.
                            startByte = 0L;
                            request.RemoveResponse();
                            request.RemovePendingId();

                            request.State = ScaleFive;
                            goto case ScaleFive;
                        }
                    case ScaleFive:
                        {
                            // Fills the pipeline up to MaxPending WRITEs, allocating a new buffer
                            // for every read from the source.
                            while (request.PendingCount() < request.MaxPending)
                            {
                                // With AllowResume the deadline is RetryCount seconds after the
                                // first read, and it moves forward after every acknowledged write.
                                if (request.AllowResume && request.Deadline == null)
                                {
                                    request.Deadline = new TimeStamp().AddSeconds(request.RetryCount);
                                }

                                request.Buffer = new byte[request.BufferSize];
                                try
                                {
                                    // An IOException from the source is wrapped and ends the
                                    // upload through the catch below.
                                    int readLength = request.UploadStream.Read(request.Buffer, 0, request.Buffer.Length);

                                    // End of source. With AllowResume and the deadline still
                                    // ahead, the loop reads again at once. Otherwise the request
                                    // closes if nothing is outstanding, or waits for the remaining
                                    // acknowledgements.
                                    if (readLength <= 0)
                                    {
                                        if (request.AllowResume && request.Deadline.CompareTo2(TimeStamp.Create()) > 0)
                                        {
                                            continue;
                                        }
                                        if (request.PendingCount() == 0)
                                        {
                                            request.State = StageSeven;
                                            goto case StageSeven;
                                        }

                                        request.State = StageSix;
                                        goto case StageSix;
                                    }

                                    // The write goes to Offset, which started at the remote size
                                    // for type 5 and at StartByte for type 4. Permissions,
                                    // FileNameEncoding and NewlineBytes are handed to the packet
                                    // builder.
                                    DataBuffer writePacket = SshHelpers.CreateWritePacket(request.Handle, request.Offset, request.Buffer, 0, readLength, request.Permissions, request.FileNameEncoding, request.NewlineBytes);
                                    int writeId = SendPacket(writePacket);
                                    request.AddPendingId(writeId);

                                    request.Offset += readLength;
                                    request.BytesSent += readLength;
                                }
                                catch (IOException readError)
                                {
                                    throw new CryptoException(readError);
                                }
                            }

                            request.State = StageSix;
                            goto case StageSix;
                        }
                    case StageSix:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            int pendingId = request.GetPendingId();
                            DataBuffer response = request.GetResponse();
                            CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Write remote file");
                            request.RemoveResponse();
                            request.RemovePendingId();

                            // BytesSent counts bytes sent, not bytes acknowledged. Percent is -1
                            // when FileSize is 0 or AllowResume is set; otherwise, for example,
                            // 3000 of 5000 bytes gives 60.
                            int percent = request.FileSize != 0 && !request.AllowResume ? (int)(request.BytesSent / (double)request.FileSize * 100) : -1;

                            bool[] cancel = new bool[1];

                            listener.NotifyProgress(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath, request.BytesSent, percent, request.Buffer, cancel);

                            if (request.AllowResume)
                            {
                                request.Deadline = new TimeStamp().AddSeconds(request.RetryCount);
                            }

                            if (request.PendingCount() != 0)
                            {
                                break;
                            }

                            // Without AllowResume the upload ends once every byte of FileSize has
                            // been sent and acknowledged. With AllowResume only a cancel, or the
                            // idle deadline in ScaleFive, ends it.
                            if (cancel[0] || (request.BytesSent == request.FileSize && !request.AllowResume))
                            {
                                request.State = StageSeven;
                                goto case StageSeven;
                            }
                            else
                            {
                                request.State = ScaleFive;
                                goto case ScaleFive;
                            }
                        }
                    case StageSeven:
                        {
                            DataBuffer closePacket = SshHelpers.CreateHeaderPacket(SshHelpers.SftpClose);
                            closePacket.WriteBlob(request.Handle);
                            int closeId = SendPacket(closePacket);
                            request.AddPendingId(closeId);
                            request.State = StageEight;
                            goto case StageEight;
                        }
                    case StageEight:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                                break;
                            }

                            int pendingId = request.GetPendingId();
                            DataBuffer response = request.GetResponse();
                            CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Close file handle");
                            request.RemoveResponse();
                            request.RemovePendingId();

                            if (GetPacketType(response) != SshHelpers.PacketStatus)
                            {
                                break;
                            }

                            // The handle is already closed, so it is cleared to make
                            // CreateSetTimesPacket build a SETSTAT by path.
                            if (request.PreserveTimestamps)
                            {
                                request.Handle = null;
                                request.State = StageNine;
                            }
                            else
                            {
                                request.State = StageEleven;
                                break;
                            }
                            goto case StageNine;
                        }
                    case StageNine:
                        {
                            // CreateSetTimesPacket builds the packet from the local file's times.
                            DataBuffer timesPacket = CreateSetTimesPacket(request);
                            int timesId = SendPacket(timesPacket);
                            request.AddPendingId(timesId);
                            request.State = StageTen;
                            goto case StageTen;
                        }
                    case StageTen:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Set file properties");
                                request.RemoveResponse();
                                request.RemovePendingId();

                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                // CloseStreams runs before the listener hears of completion.
                request.CloseStreams();

                listener.NotifyComplete(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath);

                if (!ByteUtil.IsNullOrEmpty(request.Id))
                {
                    int code = request.Error == null ? 0 : request.Error.GetCode();
                    string message = request.Error == null ? "" : request.Error.GetMessageText();
                    // The completion event depends on the type: 5 raises OnUnhandledAttributeEvent
                    // and 4 raises OnUnhandledFileEvent.
                    if (request.Type == 5)
                    {
                        listener.OnUnhandledAttributeEvent(request.Id, code, message, request.LocalFile, request.RemoteFile, request.RemotePath);
                    }

                    if (request.Type == 4)
                    {
                        listener.OnUnhandledFileEvent(request.Id, code, message, request.LocalFile, request.RemoteFile, request.RemotePath);
                    }
                }
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Byte 0 is the type only for packets queued by OnMessageReceived, which strips the length
        /// prefix. Outgoing packets hold their length there.
        /// </summary>
        protected internal byte GetPacketType(DataBuffer packet)
        {
            return packet.GetByteAt(0);
        }

        /// <summary>
        /// Server-side status reply. The request id is written at offset 5 here because SendPacket
        /// assigns ids only in the client role. The message text comes from GetStatusMessage and is
        /// UTF-8 encoded.
        /// </summary>
        private void SendStatus(int id, int status)
        {
            string message = SshHelpers.GetStatusMessage(status);
            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.PacketStatus);
            packet.SetInt32At(5, id);
            packet.WriteInt32(status);
            packet.WriteString(message, "UTF-8");
            packet.WriteText(statusLanguage);
            SendPacket(packet);
        }

        /// <summary>
        /// Answers INIT with the lower of the peer's version and maxProtocolVersion, treating a
        /// version of 0 or less as 1. Above version 3 the VERSION reply also advertises the newline
        /// extension with the session's newline bytes. Example: a peer offering 6 against a maximum
        /// of 3 gets 3 and no extension.
        /// </summary>
        private void HandleInit(DataBuffer packet)
        {
            // INIT carries a version, not a request id, so the first int is the peer's version.
            int clientVersion = packet.ReadInt32();
            if (clientVersion <= 0)
            {
                clientVersion = 1;
            }

            serverVersion = System.Math.Min(clientVersion, maxProtocolVersion);
            GetHost().LogMessage("Negotiated SFTP protocol draft version: " + serverVersion);
            packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpVersion);
            packet.WriteInt32(serverVersion);
            if (serverVersion > 3)
            {
                packet.WriteText("newline");
                packet.WriteText(ByteUtil.ToText(newlineBytes));
            }
            SendPacket(packet);
        }

        private void HandleRealPath(DataBuffer packet)
        {
        }

        /// <summary>
        /// The handler fills handle[0] and status[0] through one-element arrays. Status 0 sends the
        /// handle text in a HANDLE reply, and any other value sends a status reply. Without a
        /// handler the status stays 0 and an empty handle is returned.
        /// </summary>
        private void HandleOpenDir(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            string[] handle = new string[] { "" };
            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportNames(path, handle, status);
            }

            if (status[0] == 0)
            {
                DataBuffer reply = SshHelpers.CreateHeaderPacket(SshHelpers.PacketHandle);
                reply.SetInt32At(5, id);
                reply.WriteText(handle[0]);
                SendPacket(reply);
            }
            else
            {
                SendStatus(id, status[0]);
            }
        }

        private void HandleReadDir(DataBuffer packet)
        {
        }

        /// <summary>
        /// The handle arrives as text and goes to ReportCounts. The reply is always a status with
        /// the handler's code, or 0 when there is no handler.
        /// </summary>
        private void HandleClose(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string handle = packet.ReadText();

            int[] status;

            int[] initial = { 0 };

            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportCounts(handle, status);
            }

            SendStatus(id, status[0]);
        }

        /// <summary>
        /// Serves STAT, LSTAT and FSTAT. The flags word is read only above version 3 and otherwise
        /// defaults to 65535. For FSTAT the string read as the path is the handle, marked by
        /// isHandle.
        /// </summary>
        private void HandleStat(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int flags = 65535;
            if (serverVersion > 3)
            {
                flags = packet.ReadInt32();
            }

            bool isHandle = GetPacketType(packet) == SshHelpers.SftpFstat;

            int[] status;
            IStringSink attributes;
            DataBuffer reply;

            int[] initial = { 0 };
            status = initial;

            // A blank attribute set that the handler fills in. It is encoded for serverVersion
            // when the status stays 0.
            attributes = new IStringSink();
            if (requestHandler != null)
            {
                requestHandler.ReportCertificateFlags(path, isHandle, flags, attributes, status);
            }

            if (status[0] == 0)
            {
                reply = SshHelpers.CreateHeaderPacket(SshHelpers.PacketAttrs);
                reply.SetInt32At(5, id);
                attributes.WriteTo(reply, serverVersion);
                SendPacket(reply);
            }
            else
            {
                SendStatus(id, status[0]);
            }
        }

        /// <summary>
        /// REMOVE goes to ReportIndexes, and the reply is always a status.
        /// </summary>
        private void HandleRemove(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");

            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportIndexes(path, status);
            }

            SendStatus(id, status[0]);
        }

        /// <summary>
        /// Reads the old and new paths, plus a flags word above version 3, and replies with the
        /// handler's status.
        /// </summary>
        private void HandleRename(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string oldPath = packet.ReadString("UTF-8");
            string newPath = packet.ReadString("UTF-8");
            int flags = 0;
            if (serverVersion > 3)
            {
                flags = packet.ReadInt32();
            }

            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportStrings(oldPath, newPath, flags, status);
            }

            SendStatus(id, status[0]);
        }

        /// <summary>
        /// RMDIR goes to ReportKeyIds, and the reply is always a status.
        /// </summary>
        private void HandleRemoveDir(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");

            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportKeyIds(path, status);
            }

            SendStatus(id, status[0]);
        }

        /// <summary>
        /// The MKDIR attribute block is parsed with serverVersion before the handler sees it.
        /// </summary>
        private void HandleMakeDir(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            IStringSink attributes = new IStringSink(packet, serverVersion);

            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportKeyData(path, attributes, status);
            }

            SendStatus(id, status[0]);
        }

        /// <summary>
        /// Serves SETSTAT and FSETSTAT. Packet type 10 (StageTen) marks the handle form, whose
        /// string field is then the handle.
        /// </summary>
        private void HandleSetStat(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            bool isHandle = GetPacketType(packet) == StageTen;

            IStringSink attributes = new IStringSink(packet, serverVersion);

            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.ReportCertificateData(path, isHandle, attributes, status);
            }

            SendStatus(id, status[0]);
        }

        /// <summary>
        /// An access word is read only from version 5 on, before the flags word and the attributes.
        /// The handler returns either a handle text or a status.
        /// </summary>
        private void HandleOpen(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int access = 0;

            if (serverVersion >= 5)
            {
                access = packet.ReadInt32();
            }

            int flags = packet.ReadInt32();
            IStringSink attributes = new IStringSink(packet, serverVersion);

            int[] status;
            string[] handle;
            DataBuffer reply;

            int[] initial = { 0 };
            status = initial;

            handle = new string[] { "" };

            if (requestHandler != null)
            {
                requestHandler.ReportStatus(path, access, flags, attributes, handle, status);
            }

            if (status[0] == 0)
            {
                reply = SshHelpers.CreateHeaderPacket(SshHelpers.PacketHandle);
                reply.SetInt32At(5, id);
                reply.WriteText(handle[0]);
                SendPacket(reply);
            }
            else
            {
                SendStatus(id, status[0]);
            }
        }

        /// <summary>
        /// Read requests are capped so the reply fits the packet limit: a negative length, or one
        /// above MaxReadLength, becomes 261120. Example: a request for 1,000,000 bytes gets a
        /// 261120-byte buffer, and the handler decides how much of it to fill.
        /// </summary>
        private void HandleRead(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string handle = packet.ReadText();
            long offset = packet.ReadInt64();
            int length = packet.ReadInt32();
            if (length < 0 || length > MaxReadLength)
            {
                length = MaxReadLength;
            }

            int[] status;
            byte[] data;
            int count;
            DataBuffer reply;

            int[] initial = { 0 };
            status = initial;

            data = new byte[length];
            // count bytes are sent. Without a handler the reply is a DATA packet with no data.
            count = requestHandler == null ? 0 : requestHandler.ReadBlock(handle, offset, length, data, status);

            if (status[0] == 0)
            {
                reply = SshHelpers.CreateHeaderPacket(SshHelpers.PacketData);
                reply.SetInt32At(5, id);
                reply.WriteBlobRange(data, 0, count);
                SendPacket(reply);
            }
            else
            {
                SendStatus(id, status[0]);
            }
        }

        /// <summary>
        /// The data goes to WriteBlock with the handle text and the offset. The reply is always a
        /// status.
        /// </summary>
        private void HandleWrite(DataBuffer packet)
        {
            int id = packet.ReadInt32();
            string handle = packet.ReadText();
            long offset = packet.ReadInt64();
            byte[] data = packet.ReadBlob();

            int[] status;

            int[] initial = { 0 };
            status = initial;

            if (requestHandler != null)
            {
                requestHandler.WriteBlock(handle, data, offset, status);
            }

            SendStatus(id, status[0]);
        }

        private void HandleExtended(DataBuffer packet)
        {
        }

        /// <summary>
        /// Step function for type-18 requests, called once per OnClose pass. It returns false while
        /// it waits for a reply, which makes OnClose pause 20 ms. It has no catch of its own, so
        /// errors propagate out of OnClose to the blocking wait. A finished request goes straight
        /// to CompletedState with no completion event.
        /// </summary>
        private bool ProcessBufferWrite(SftpRequest request)

        {
            bool ready = true;

            switch (request.State)
            {
                // A handle cached by an earlier call on the same path skips the open.
                case 0:
                    {
                        if (request.Handle == null)
                        {
                            request.State = StepOne;
                            goto case StepOne;
                        }
                        else
                        {
                            request.State = PhaseThree;
                            goto case PhaseThree;
                        }
                    }

                case StepOne:
                    {
                        // Sends the open built by BuildOpenRequest from the session's permissions
                        // and path settings. This step does not jump to the wait; the reply is
                        // examined on a later pass.
                        DataBuffer openPacket = SshHelpers.BuildOpenRequest(request.RemotePath, request.RemoteFile, request.Type, request.Offset, protocolVersion, permissions, 2, windowsPaths, "\\", GetHost().GetEncoding());
                        int openId = SendPacket(openPacket);
                        request.AddPendingId(openId);
                        request.State = WaitingState;
                        break;
                    }
                case WaitingState:
                    {
                        if (request.ResponseCount() == 0)
                        {
                            ready = false;
                            break;
                        }

                        int pendingId = request.GetPendingId();
                        bool opened = true;
                        DataBuffer response = request.GetResponse();

                        // A failed open evicts and closes any handle cached for the path, then
                        // retries from StepOne on the next pass. The sixth failure in a row
                        // throws. A successful open resets the count.
                        try
                        {
                            CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                        }
                        catch (CryptoException ex)
                        {
                            opened = false;
                            request.RetryAttempts++;
                            RetryRemotePath(request.RemotePath, request.RemoteFile);
                            if (request.RetryAttempts > 5)
                            {
                                throw ex;
                            }
                        }

                        if (opened)
                        {
                            request.RetryAttempts = 0;
                            request.Handle = response.ReadBlob();
                        }

                        request.RemoveResponse();
                        request.RemovePendingId();
                        if (opened)
                        {
                            request.State = PhaseThree;
                        }
                        else
                        {
                            request.State = StepOne;
                        }

                        if (!opened)
                        {
                            break;
                        }

                        // The new handle is cached under RemotePath + RemoteFile with false, the
                        // key that CreateDownloadRequest looks up.
                        CacheHandle(request.RemotePath + request.RemoteFile, false, request.Handle);
                        break;
                    }
                case PhaseThree:
                    {
                        // At most 5 writes are outstanding, each taking up to bufferSize bytes
                        // from Buffer at BytesSent. Example: Length 100000 with bufferSize 32768
                        // sends 32768, 32768, 32768 and 1696 bytes in one pass.
                        while (request.PendingCount() < 5 && request.BytesSent < request.Length)
                        {
                            try
                            {
                                // chunk is the rest of Length or bufferSize, whichever is smaller.
                                // The remote Offset and BytesSent in Buffer advance together.
                                int chunk = request.Length - (int)request.BytesSent > bufferSize ? bufferSize : request.Length - (int)request.BytesSent;
                                DataBuffer writePacket = SshHelpers.CreateWritePacket(request.Handle, request.Offset, request.Buffer, (int)request.BytesSent, chunk, permissions, fileNameEncoding, newlineBytes);
                                int writeId = SendPacket(writePacket);
                                request.Offset = request.Offset + chunk;
                                request.BytesSent = request.BytesSent + chunk;
                                request.AddPendingId(writeId);
                            }
                            catch (IOException)
                            {
                            }
                        }
                        request.State = PhaseFour;
                        break;
                    }
                case PhaseFour:
                    {
                        if (request.ResponseCount() == 0)
                        {
                            ready = false;
                            break;
                        }

                        int pendingId = request.GetPendingId();
                        // If the id from GetPendingId is lower than the id of the first response
                        // held by the request, the pass reports not ready and leaves both in
                        // place.
                        if (pendingId < request.GetResponse().GetInt32At(1))
                        {
                            ready = false;
                        }
                        else
                        {
                            DataBuffer response = request.GetResponse();
                            CheckResponse(response, SshHelpers.PacketStatus, 0, pendingId, "Write remote file");
                            request.RemoveResponse();
                            request.RemovePendingId();

                            int percent = -1;

                            bool[] cancel;

                            bool[] flags = new bool[1];
                            cancel = flags;

                            try
                            {
                                // The transfer start and the path are visible through
                                // GetCurrentTransferSize and GetCurrentFileName only while
                                // NotifyProgress runs. Percent is always -1 here.
                                currentTransferSize = request.InitialOffset;
                                currentFileName = request.RemotePath;

                                listener.NotifyProgress(request.Id, 0, request.LocalFile, request.RemoteFile, request.RemotePath, request.BytesSent, percent, request.Buffer, cancel);
                            }
                            finally
                            {
                                currentTransferSize = 0L;
                                currentFileName = "";
                            }

                            // When the batch is fully acknowledged, the request completes if all
                            // Length bytes went out; otherwise it queues the next batch.
                            if (request.PendingCount() == 0)
                            {
                                if (request.BytesSent == request.Length)
                                {
                                    request.State = CompletedState;
                                    RemoveRequest(request);
                                }
                                else
                                {
                                    request.State = PhaseThree;
                                }
                            }
                        }
                        break;
                    }
            }

            return ready;
        }

        /// <summary>
        /// Step function for type-17 requests. It opens the file or reuses a handle cached with
        /// true, keeps up to 5 READs of up to bufferSize bytes in flight, and copies each DATA
        /// reply into Buffer at BytesReceived. Like ProcessBufferWrite, it returns false while
        /// waiting and lets exceptions escape to its caller.
        /// </summary>
        private bool ProcessBufferRead(SftpRequest request)
        {
            bool ready = true;
            DataBuffer openPacket;
            int openId, pendingId;
            bool opened;
            DataBuffer response;

            switch (request.State)
            {
                case 0:
                    {
                        if (request.Handle == null)
                        {
                            request.State = StepOne;
                            goto case StepOne;
                        }
                        else
                        {
                            request.State = PhaseThree;
                            goto case PhaseThree;
                        }
                    }

                case StepOne:
                    {
                        // The open uses CreateOpenRequest with the session's permissions,
                        // overwrite setting and windowsPaths.
                        openPacket = SshHelpers.CreateOpenRequest(request.RemotePath, request.RemoteFile, request.Type, request.Offset, protocolVersion, permissions, overwrite, windowsPaths, "\\", GetHost().GetEncoding());
                        openId = SendPacket(openPacket);
                        request.AddPendingId(openId);
                        request.State = WaitingState;
                        break;
                    }
                case WaitingState:
                    {
                        if (request.ResponseCount() == 0)
                        {
                            ready = false;
                            break;
                        }

                        pendingId = request.GetPendingId();

                        opened = true;

                        response = request.GetResponse();

                        try
                        {
                            CheckResponse(response, SshHelpers.PacketHandle, 0, pendingId, "Open remote file");
                        }
                        catch (CryptoException ex)
                        {
                            opened = false;
                            RetryRemotePath(request.RemotePath, request.RemoteFile);
                            request.RetryAttempts++;
                            if (request.RetryAttempts > 5)
                            {
                                throw ex;
                            }
                        }

                        if (opened)
                        {
                            request.RetryAttempts = 0;
                            request.Handle = response.ReadBlob();
                        }

                        request.RemoveResponse();
                        request.RemovePendingId();

                        if (opened)
                        {
                            request.State = PhaseThree;
                        }
                        else
                        {
                            request.State = StepOne;
                        }

                        if (!opened)
                        {
                            break;
                        }

                        CacheHandle(request.RemotePath + request.RemoteFile, true, request.Handle);
                        break;
                    }
                case PhaseThree:
                    {
                        // Offset minus InitialOffset is the amount requested so far. Example:
                        // InitialOffset 4096, Length 10000 and bufferSize 32768 give a single READ
                        // of 10000 bytes at offset 4096.
                        while (request.PendingCount() < 5 && request.Offset - request.InitialOffset < request.Length)
                        {
                            // Each READ asks for bufferSize bytes or whatever is left of Length.
                            int chunk = (int)(bufferSize < (request.Length + request.InitialOffset - request.Offset)
                                ? bufferSize
                                : request.Length + request.InitialOffset - request.Offset);

                            DataBuffer readPacket = SshHelpers.CreateDataPacket(request.Handle, request.Offset, chunk);
                            int readId = SendPacket(readPacket);
                            request.Offset = request.Offset + chunk;
                            request.AddPendingId(readId);
                        }
                        request.State = PhaseFour;
                        break;
                    }
                case PhaseFour:
                    {
                        if (request.ResponseCount() == 0)
                        {
                            ready = false;
                            break;
                        }

                        int expectedId = request.GetPendingId();

                        // Same ordering check as in ProcessBufferWrite: a response id above the
                        // pending id ends the pass as not ready.
                        if (expectedId < request.GetResponse().GetInt32At(1))
                        {
                            ready = false;
                        }
                        else
                        {
                            DataBuffer data = request.GetResponse();
                            CheckResponse(data, SshHelpers.PacketData, 1, expectedId, "Read remote file");

                            // A byte 0 of 103 marks a DATA reply; a status 1 reply adds nothing.
                            // Replies are copied in the order they are taken, at the running
                            // BytesReceived position.
                            if (data.GetByteAt(0) == 103)
                            {
                                int length = data.ReadInt32();
                                data.ReadInto(request.Buffer, request.BytesReceived, length);
                                request.BytesReceived = request.BytesReceived + length;
                            }

                            request.RemovePendingId();
                            request.RemoveResponse();

                            if (request.PendingCount() == 0)
                            {
                                // Completes when all bytes have arrived or when every byte has
                                // been requested, so a read that stops early at end of file still
                                // finishes, with a smaller BytesReceived.
                                if (request.BytesReceived == request.Length || (request.Offset - request.InitialOffset == request.Length))
                                {
                                    request.State = CompletedState;
                                    RemoveRequest(request);
                                }
                                else
                                {
                                    request.State = PhaseThree;
                                }
                            }
                        }
                        break;
                    }
            }
            return ready;
        }

        /// <summary>
        /// Appends "/" to a non-empty path that lacks it: "/home/u" becomes "/home/u/", while ""
        /// and "/home/u/" come back unchanged.
        /// </summary>
        private string EnsureTrailingSlash(string path)
        {
            if (!ByteUtil.IsNullOrEmpty(path) && !path.EndsWith("/", StringComparison.Ordinal))
            {
                return path + "/";
            }
            return path;
        }

        /// <summary>
        /// Blocking REALPATH round trip that returns the server's path, which ProcessCanonicalize
        /// makes end in the separator. It throws the request's error, for example 1106 when the
        /// path does not exist.
        /// </summary>
        private string CanonicalizePath(string path)
        {
            SftpRequest request = CreateRequest(22);

            request.RemotePath = path;
            WaitForRequest(request);

            return request.RemotePath;
        }

        /// <summary>
        /// REALPATH carries the path and, for resolve mode 2 or 3, the mode as one extra byte. A
        /// status reply of StatusNoFile becomes error 1106. Otherwise the name count is skipped and
        /// the first name replaces RemotePath.
        /// </summary>
        private void ProcessCanonicalize(SftpRequest request)
        {
            try
            {
                switch (request.State)
                {
                    case 0:
                        {
                            DataBuffer packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpRealpath);
                            packet.WriteString(request.RemotePath, GetHost().GetEncoding());

                            if (request.ResolveMode == PhaseTwo || request.ResolveMode == PhaseThree)
                            {
                                packet.WriteByte((byte)request.ResolveMode);
                            }

                            int id = SendPacket(packet);
                            request.AddPendingId(id);
                            request.State = WaitingState;
                            goto case WaitingState;
                        }
                    case WaitingState:
                        {
                            if (request.ResponseCount() == 0)
                            {
                                GetHost().ProcessEvents();
                            }
                            else
                            {
                                int pendingId = request.GetPendingId();
                                DataBuffer response = request.GetResponse();
                                CheckResponse(response, SshHelpers.PacketName, 2, pendingId, "Canonicalize path");
                                request.RemoveResponse();
                                request.RemovePendingId();
                                if (response.GetInt32At(5) == SshHelpers.StatusNoFile)
                                {
                                    string message = "Cannot resolve path \"" + request.RemotePath + "\": path does not exist.";
                                    throw new CryptoException(1106, message);
                                }

                                response.ReadInt32();

                                request.RemotePath = response.ReadString(GetHost().GetEncoding());

                                // The stored path always ends in the separator.
                                if (!request.RemotePath.EndsWith(SftpPathConstants.Separator, StringComparison.Ordinal))
                                {
                                    request.RemotePath += SftpPathConstants.Separator;
                                }

                                request.State = StageEleven;
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                if (ex is CryptoException)
                {
                    request.Error = (CryptoException)ex;
                }
                else
                {
                    request.Error = new CryptoException(ex);
                }

                listener.HandleError(request.Id, request.Error.GetCode(), request.Error.GetMessageText(), request.LocalFile, request.RemoteFile);
                request.State = StageEleven;
            }

            if (request.State == StageEleven)
            {
                request.State = CompletedState;
                RemoveRequest(request);
            }
        }

        /// <summary>
        /// Finishes a background CLOSE from QueueCloseHandle. Only requests parked in state 2 with
        /// a response attached are checked and removed. A nonzero status throws out of OnClose's
        /// matching loop.
        /// </summary>
        private void CompleteCloseHandle(SftpRequest request)
        {
            int state = request.State;

            if (state != PhaseTwo)
            {
                return;
            }

            if (request.ResponseCount() == 0)
            {
                return;
            }

            DataBuffer response = request.GetResponse();
            CheckResponse(response, SshHelpers.PacketStatus, 0, request.GetPendingId(), "Close file handle");
            request.RemoveResponse();
            request.RemovePendingId();

            RemoveRequest(request);
        }

        /// <summary>
        /// Builds the SETSTAT that copies the local file's modified, access and creation times to
        /// the remote file, with attribute flags 56 set alongside them. The handle form, packet
        /// type 10, is used only from version 4 on and only when a handle exists; the path form
        /// joins the session's workingDirectory with RemoteFile. Any failure is reported with code
        /// 1100, and the packet is returned as far as it was built.
        /// </summary>
        private DataBuffer CreateSetTimesPacket(SftpRequest request)
        {
            DataBuffer packet = null;

            try
            {
                if (protocolVersion >= 4 && request.Handle != null)
                {
                    packet = SshHelpers.CreateHeaderPacket(StageTen);
                    packet.WriteBlob(request.Handle);
                }
                else
                {
                    string path = SshHelpers.CombineRemotePath(windowsPaths, workingDirectory, request.RemoteFile);
                    packet = SshHelpers.CreateHeaderPacket(SshHelpers.SftpSetstat);
                    packet.WriteString(path, GetHost().GetEncoding());
                }

                IStringSink attributes = new IStringSink();
                Runtime2.LocalFileInfo localFile = new Runtime2.LocalFileInfo(request.LocalFile);

                attributes.SetFlags(56);
                attributes.SetModifiedTime(localFile.GetLastModified());
                attributes.SetAccessTime(localFile.GetLastAccess());
                attributes.SetCreationTime(localFile.GetCreationTime());
                attributes.WriteTo(packet, protocolVersion);
            }
            catch (Exception ex)
            {
                listener.ReportError(1100, "Failed to set remote file times. (" + CryptoException.GetMessage(ex) + ")");
            }

            return packet;
        }

        /// <summary>
        /// Each time is applied only when it is positive. Each failure is reported separately with
        /// code 1100, so one failed setter does not stop the others.
        /// </summary>
        private void SetLocalFileTimes(string path, long modified, long accessed, long created)
        {
            Runtime2.LocalFileInfo localFile = new Runtime2.LocalFileInfo(path);
            if (modified > 0L)
            {
                try
                {
                    localFile.SetLastModified(modified);
                }
                catch (Exception)
                {
                    listener.ReportError(1100, "Failed to set last modified time. (file: " + path + ")");
                }
            }
            if (accessed > 0L)
            {
                try
                {
                    localFile.SetLastAccess(accessed);
                }
                catch (Exception)
                {
                    listener.ReportError(1100, "Failed to set last accessed time. (file: " + path + ")");
                }
            }
            if (created > 0L)
            {
                try
                {
                    localFile.SetCreationTime(created);
                }
                catch (Exception)
                {
                    listener.ReportError(1100, "Failed to set creation time. (file: " + path + ")");
                }
            }
        }

        /// <summary>
        /// Sends one outgoing packet and returns its request id. It first waits, pumping host
        /// events, until the host reports ready. It then writes the length field and, in the client
        /// role and for any type except INIT, the next request id at offset 5. Server-role packets
        /// and INIT keep whatever id they were built with, and 0 is returned for them.
        /// </summary>
        private int SendPacket(DataBuffer packet)
        {
            int id, result;

            lock (syncRoot)
            {
                // syncRoot stays held during the wait, and Monitor lets the same thread enter it
                // again when the pumped events lock it.
                while (!GetHost().IsReady())
                {
                    if (GetHost() != null)
                    {
                        GetHost().ProcessEvents();
                    }
                }
            }

            id = 0;

            try
            {
                // The length field covers everything after the 4-byte prefix; for example, a
                // 13-byte packet gets 9.
                packet.SetInt32At(0, packet.GetLength() - 4);
                // Byte 4, right after the prefix, is the type. Type 1 is INIT, which has no id
                // field.
                if (isClient && packet.GetByteAt(4) != 1)
                {
                    id = requestId = requestId + 1;
                    packet.SetInt32At(5, id);
                }
                SendExtendedData(packet.GetBuffer(), 0, packet.GetLength());
                result = id;
            }
            finally
            {
                if (isClient)
                {
                    // The trace goes to the host as either ISshSessionChannel or SftpFileSession.
                    // A client host must be one of the two, or the cast throws.
                    if (GetHost() is ISshSessionChannel)
                    {
                        ((ISshSessionChannel)GetHost()).TracePacket(packet, true);
                    }
                    else
                    {
                        ((SftpFileSession)GetHost()).LogPacket(packet, true);
                    }
                }
                else if (requestHandler != null)
                {
                    requestHandler.ReportSource(packet, true);
                }

                lock (syncRoot)
                {
                    // Wakes threads waiting on syncRoot, such as an OnClose caller in its 20 ms
                    // wait.
                    DictionaryHelper.NotifyAll(syncRoot);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks a reply and leaves the read position just after the id, or after the status code
        /// for a status reply, which is where callers continue reading. A status of 0 or
        /// allowedStatus passes. Any other status throws 1103 with the server's text from version 3
        /// on, or with GetStatusMessage's text below that. A reply of the wrong type throws
        /// ErrorBadPacket, and allowedStatus -1 skips both checks. Example: expecting ATTRS with
        /// allowed status 2 and id 7 accepts ATTRS, or status 0 or 2, with id 7, and throws "Get
        /// file properties failed [3]: ..." for status 3.
        /// </summary>
        private void CheckResponse(DataBuffer response, int expectedType, int allowedStatus, int expectedId, string operation)
        {
            // After Rewind the type byte is read again, even though OnMessageReceived already
            // consumed it once.
            response.Rewind();
            int type = response.ReadByte();

            try
            {
                int id;
                string message;

                // VERSION replies carry no id, so the id check is skipped for them.
                if (type != SshHelpers.SftpVersion)
                {
                    id = response.ReadInt32();
                    if (id != expectedId)
                    {
                        message = operation + " failed: received invalid response from server (expected response id " + expectedId + "; received " + id + ").";
                        throw new CryptoException(ISftpRequestContext.ErrorBadPacket, message);
                    }
                }

                if (allowedStatus != -1)
                {
                    if (type == SshHelpers.PacketStatus)
                    {
                        int status = response.ReadInt32();
                        if (status != 0 && status != allowedStatus)
                        {
                            string description = null;
                            if (protocolVersion > 2)
                            {
                                description = response.ReadString(GetHost().GetEncoding());
                            }
                            else
                            {
                                description = SshHelpers.GetStatusMessage(status);
                            }

                            string failure = operation + " failed [" + status + "]";
                            if (description != null && description.Length > 0)
                            {
                                failure = failure + ": " + description;
                            }

                            // The message always ends with a period.
                            if (!failure.EndsWith(".", StringComparison.Ordinal))
                            {
                                failure += ".";
                            }

                            throw new CryptoException(1103, failure);
                        }
                    }
                    else if (type != expectedType)
                    {
                        string invalid = operation + " failed: received invalid response from server (expected response type " + expectedType + "; received " + type + ").";
                        throw new CryptoException(ISftpRequestContext.ErrorBadPacket, invalid);
                    }
                }

                // Before returning, it pumps host events until GetSendWindow is positive, so a
                // processor that sends right after a check finds the window open.
                while (GetSendWindow() <= 0)
                {
                    if (GetHost() != null)
                    {
                        GetHost().ProcessEvents();
                    }
                }
            }
            finally
            {
                if (isClient)
                {
                    if (GetHost() is ISshSessionChannel)
                    {
                        ((ISshSessionChannel)GetHost()).TracePacket(response, false);
                    }
                    else
                    {
                        ((SftpFileSession)GetHost()).LogPacket(response, false);
                    }
                }
                else if (requestHandler != null)
                {
                    requestHandler.ReportSource(response, false);
                }
            }
        }

        /// <summary>
        /// Binds a client session to its connection. The listener and syncRoot come from the
        /// connection, names use UTF-8, the queues and handle cache are emptied, the SFTP version
        /// is negotiated, and when resolvePaths is set the starting directory is canonicalized. A
        /// failed resolution is rethrown with the original code and a message that names the path.
        /// </summary>
        public override void Attach(ISshSessionChannel connection)
        {
            base.Attach(connection);

            // The connection becomes the listener, so every progress, error and completion
            // callback goes to it.
            listener = connection;
            syncRoot = connection.SyncRoot;
            connection.SetEncoding("UTF-8");

            requests.Clear();
            responses.Clear();
            handleCache.Clear();

            NegotiateVersion(connection);

            if (resolvePaths)
            {
                try
                {
                    workingDirectory = CanonicalizePath(EnsureTrailingSlash(workingDirectory));
                }
                catch (CryptoException ex)
                {
                    string message = "Could not resolve initial remote path \"" + workingDirectory + "\": " + ex.GetMessageText();
                    throw new CryptoException(ex.GetCode(), message);
                }
            }
        }

        /// <summary>
        /// Copies the session options into a new request of the given type and queues it. Settings
        /// changed afterwards do not reach this request.
        /// </summary>
        public SftpRequest CreateRequest(int type)
        {
            SftpRequest request = new SftpRequest();
            request.Type = type;
            CopyOptions(request);
            AddRequest(request);

            return request;
        }

        /// <summary>
        /// Blocks by pumping OnClose until the request reaches CompletedState. A closed channel or
        /// a lost connection removes the request and throws.
        /// </summary>
        public void WaitForRequest(SftpRequest request)
        {
            // Blanking Id makes the request synchronous: completion events guarded by a non-empty
            // Id are skipped, and CancelOperation with a non-empty id cannot find it.
            request.Id = "";

            try
            {
                while (request.State != CompletedState)
                {
                    if (IsClosedChannel())
                    {
                        throw new CryptoException("Channel is closed.");
                    }

                    if (!GetHost().IsConnected())
                    {
                        throw new CryptoException("Connection disconnected.");
                    }

                    OnClose();
                }
            }
            catch (CryptoException ex)
            {
                RemoveRequest(request);
                throw ex;
            }

            // A request can finish with Error set, because processors store failures instead of
            // throwing them; that error is thrown here.
            if (request.Error != null)
            {
                RemoveRequest(request);
                throw request.Error;
            }
        }

        /// <summary>
        /// Copies the settings into the request, resets State to 0 and sets Id from
        /// listener.GetEmptyText(). RemotePath and RemoteFile come from the working directory and
        /// target, and several public methods overwrite them right after.
        /// </summary>
        public void CopyOptions(SftpRequest request)
        {
            request.AllowResume = allowResume;
            request.FollowLinks = followLinks;
            request.Overwrite = overwrite;
            request.PreserveTimestamps = preserveTimestamps;
            request.WindowsPaths = windowsPaths;
            request.TextMode = textMode;
            request.MaxVersion = maxProtocolVersion;
            request.BufferSize = bufferSize;
            request.MaxPending = maxPendingRequests;
            request.RetryCount = connectionRetryCount;
            request.Permissions = permissions;
            request.MaxBytes = maxBytes;
            request.SearchPattern = searchPattern;
            request.DateFormat = dateFormat;
            request.LocalFile = localPath;
            request.StartByte = startByte;
            request.ResolveMode = resolveMode;
            request.RemotePath = workingDirectory;
            request.RemoteFile = remoteTarget;
            request.DownloadStream = downloadStream;
            request.UploadStream = uploadStream;
            request.FileNameEncoding = fileNameEncoding;
            request.NewlineBytes = newlineBytes;
            request.State = 0;
            request.Id = listener.GetEmptyText();
        }

        /// <summary>
        /// Starts SFTP on a channel. It runs subsystemCommand with exec when one is set, or
        /// requests the sftp subsystem otherwise, and falls back to a shell request if that throws.
        /// It then sends INIT offering maxProtocolVersion, pumps events until the first packet is
        /// queued and takes that packet as the VERSION reply. The agreed version is the lower of
        /// the two. From version 4 on, extension name and data pairs are scanned until one named
        /// newline is found, and its data replaces newlineBytes.
        /// </summary>
        protected internal void NegotiateVersion(ISshChannel channel)
        {
            channel.Register(this, null);

            try
            {
                if (!ByteUtil.IsNullOrEmpty(subsystemCommand))
                {
                    channel.SendRequest(this, "exec", subsystemCommand);
                }
                else
                {
                    channel.SendRequest(this, "subsystem", "sftp");
                }
            }
            catch (CryptoException)
            {
                channel.LogMessage("Request for sftp subsystem failed; attempting fallback.");
                channel.SendRequest(this, "shell", null);
            }

            DataBuffer init = SshHelpers.CreateHeaderPacket(SshHelpers.SftpInit);

            init.WriteInt32(maxProtocolVersion);

            // INIT gets no request id from SendPacket, so initId is 0. CheckResponse skips the id
            // check for VERSION replies.
            int initId = SendPacket(init);

            // Client sessions only queue incoming packets, so the first packet to arrive is taken
            // as the VERSION reply.
            while (GetResponseCount() == 0)
            {
                channel.ProcessEvents();
            }

            DataBuffer version = PeekResponse();
            RemoveFirstResponse();

            CheckResponse(version, SshHelpers.SftpVersion, 0, initId, "FXP initialization");

            protocolVersion = version.ReadInt32();
            // Example: a server answering 6 to an offer of 3 gives 3.
            protocolVersion = System.Math.Min(maxProtocolVersion, protocolVersion);

            if (protocolVersion > 3)
            {
                // Extension pairs are read as text until the packet ends or the newline extension
                // is found.
                while (version.GetPosition() < version.GetLength())
                {
                    string extensionName = version.ReadText();
                    string extensionData = version.ReadText();

                    if (extensionName.Equals("newline"))
                    {
                        newlineBytes = ByteUtil.ToBytes(extensionData);
                        break;
                    }
                }
            }

            channel.LogMessage("Negotiated SFTP protocol draft version: " + protocolVersion);

            isAttached = true;
        }
    }
}
