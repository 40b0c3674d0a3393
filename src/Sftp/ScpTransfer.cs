/*
 * Runs SCP uploads and downloads by starting a remote scp command on an SSH session channel and
 * then following its line protocol. RunAction keeps one action at a time: it checks and sets
 * _state under SyncRoot, may connect first, hands off to DoUpload or DoDownload, and puts the
 * previous state back in its finally block. Both transfers open their channel through StartScp and
 * close it through EndScp. OnDataReceived sends incoming bytes either into the file being received
 * or into _responseBuffer, where ReadLine and CheckResponse read acknowledgements and control
 * lines. Start, progress, completion and error events go to an optional ITransferListener.
 */
using System;

namespace Sftp
{
    internal class ScpTransfer : ISshChannel
    {
        /// <summary>
        /// ErrorRemote marks a server line that began with byte 1. ErrorProtocol marks a line that
        /// began with byte 2, as well as any reply or header this class cannot accept.
        /// </summary>
        public const int ErrorUnknown = 1100;
        public const int ErrorMissingPath = 1101;
        public const int ErrorFileExists = 1102;
        public const int ErrorProtocol = 1103;
        public const int ErrorRemote = 1104;
        public const int ErrorSetFileTime = 1105;
        public const char ForwardSlash = '/';
        /// <summary>
        /// These are the values _state takes, and 0 means idle. IsTransferring treats only 3 and 4
        /// as a running transfer. Passing ActionNone to RunAction starts an abort and never becomes
        /// a state.
        /// </summary>
        const int ActionNone = 0;
        const int ActionDisconnect = 1;
        const int ActionPrepare = 2;
        const int ActionDownload = 3;
        const int ActionUpload = 4;
        int _state;
        SshChannel _channel;
        Runtime2.IDataStream _downloadStream;
        /// <summary>
        /// Holds the stream that OnDataReceived writes file bytes into. It is either the caller's
        /// _downloadStream or a LocalFileWriter that DoDownload opened for one file, and it is set
        /// back to null after every file.
        /// </summary>
        Runtime2.IDataStream _writeStream;
        Runtime2.IDataStream _uploadStream;
        ITransferListener _listener;
        bool _interrupted;
        long _bytesReceived;
        bool _overwrite;
        /// <summary>
        /// While this is true, OnDataReceived treats incoming bytes as file content, up to
        /// _fileSize, instead of protocol lines. It is cleared once the whole file has arrived or
        /// the transfer ends.
        /// </summary>
        bool _receivingFile;
        /// <summary>
        /// Holds a local write failure for the current file so that receiving can go on. DoDownload
        /// reports or throws it after the file's data has been consumed.
        /// </summary>
        CryptoException _writeError;
        bool _recursive;
        /// <summary>
        /// StartScp sets this flag, and OnChannelClosed or OnChannelEnded clears it. ReadLine and
        /// the download loop stop waiting once it is false.
        /// </summary>
        bool _channelOpen;
        /// <summary>
        /// Times are kept in Unix seconds. A download fills them from the server's T line, and an
        /// upload fills them from the local file through UpdateFileTime.
        /// </summary>
        int _modifiedTime;
        int _accessedTime;
        string _remotePath = "";
        string _remoteFile = "";
        string _localFile = "";
        /// <summary>
        /// A value of -1 means no C header has been read for the current item.
        /// </summary>
        long _fileSize = -1L;
        string _currentLocalPath = "";
        string _currentFileName = "";
        string _currentRemotePath = "";
        /// <summary>
        /// Modes are octal text that goes straight into C and D header lines. A download replaces
        /// them with the modes the server sends, and the new values stay until ResetState.
        /// </summary>
        string _fileMode = "0600";
        string _directoryMode = "0700";
        ByteBuffer _responseBuffer = new ByteBuffer();
        bool _ignoreWarning = true;
        /// <summary>
        /// WaitForWindow runs DoEvents _responseWindow / 20 times. The default of 20 gives one
        /// pass, and any value below 20 gives none.
        /// </summary>
        int _responseWindow = 20;
        bool _preserveFileTime = true;

        /// <summary>
        /// The listener is stored only if it implements ITransferListener; otherwise every Notify
        /// and Report call does nothing. The base class still receives the object.
        /// </summary>
        public ScpTransfer(object listener, object context) : base(listener, context)
        {
            if (listener is ITransferListener)
            {
                _listener = (ITransferListener)listener;
            }
            ResetState();
        }

        /// <summary>
        /// Returns every transfer setting to its default and closes any held stream, ignoring
        /// IOException. It also puts the base back to blocking mode, auto close and UTF-8 encoding.
        /// </summary>
        private void ResetState()
        {
            _state = 0;
            _channel = null;
            _remotePath = "";
            _remoteFile = "";
            _localFile = "";
            _interrupted = false;
            _fileSize = -1L;
            _currentLocalPath = "";
            _currentFileName = "";
            _currentRemotePath = "";
            _bytesReceived = 0L;
            _fileMode = "0600";
            _directoryMode = "0700";
            _overwrite = false;
            _receivingFile = false;
            _responseBuffer = new ByteBuffer();
            _recursive = false;
            _channelOpen = false;
            _ignoreWarning = true;
            _responseWindow = 20;
            _modifiedTime = 0;
            _accessedTime = 0;
            _preserveFileTime = true;
            // This also closes streams the caller supplied through SetDownloadStream and
            // SetUploadStream. After Reset they must be set again.
            if (_downloadStream != null)
            {
                try { _downloadStream.Close(); } catch (System.IO.IOException) { }
                _downloadStream = null;
            }
            if (_writeStream != null)
            {
                try { _writeStream.Close(); } catch (System.IO.IOException) { }
                _writeStream = null;
            }
            if (_uploadStream != null)
            {
                try { _uploadStream.Close(); } catch (System.IO.IOException) { }
                _uploadStream = null;
            }
            SetBlocking(true);
            SetAutoClose(true);
            SetEncoding("UTF-8");
        }

        public override void SetListener(object listener)
        {
            if (listener is ITransferListener)
            {
                _listener = (ITransferListener)listener;
            }
            base.SetListener(listener);
        }

        public void ExecuteAction(int action) { RunAction(action); }

        public int GetState() { return _state; }

        public bool IsIdle() { return _state == 0; }

        public void SetLocalFile(string value) { _localFile = value; }

        public string GetLocalFile() { return _localFile; }

        public string GetRemotePath() { return _remotePath; }

        public void SetRemotePath(string value) { _remotePath = value; }

        public void SetRemoteFile(string value) { _remoteFile = value; }

        public string GetRemoteFile() { return _remoteFile; }

        public bool GetOverwrite() { return _overwrite; }

        public void SetOverwrite(bool value) { _overwrite = value; }

        public string GetFileMode() { return _fileMode; }

        /// <summary>
        /// A null value is kept as an empty string, so GetFileMode never returns null.
        /// </summary>
        public void SetFileMode(string value) { _fileMode = value != null ? value : ""; }

        public override void Reset()
        {
            base.Reset();
            ResetState();
        }

        public void Prepare() { RunAction(ActionPrepare); }

        public void BeginDownload() { RunAction(ActionDownload); }

        public void BeginUpload() { RunAction(ActionUpload); }

        /// <summary>
        /// Goes through RunAction with ActionNone, which calls Process. Process sets the interrupt
        /// flag and waits for a running transfer to end without claiming _state.
        /// </summary>
        public override void Abort() { RunAction(ActionNone); }

        /// <summary>
        /// Because this runs action 1 through RunAction, it is refused with code 143 while another
        /// action runs. Before base.Connect it releases any open SCP channel.
        /// </summary>
        protected internal override void Connect() { RunAction(ActionDisconnect); }

        public void SetDownloadStream(Runtime2.IDataStream stream) { _downloadStream = stream; }

        public void SetUploadStream(Runtime2.IDataStream stream) { _uploadStream = stream; }

        /// <summary>
        /// For a get, each branch returns the value as text, with booleans given by string.Concat
        /// as "True" or "False". For a set, it stores the value and returns an empty string. A set
        /// of LastModifiedTime or LastAccessedTime matches none of the branches here and goes to
        /// base.HandleOption.
        /// </summary>
        protected internal override string HandleOption(ConfigAccessor option)
        {
            if (option.Is("RecursiveMode"))
            {
                if (option.IsGet()) { return string.Concat(_recursive); }
                _recursive = option.GetBool();
            }
            else if (option.Is("DirectoryPermissions"))
            {
                if (option.IsGet()) { return _directoryMode; }
                _directoryMode = option.GetString();
            }
            else if (option.Is("IgnoreWarning"))
            {
                if (option.IsGet()) { return string.Concat(_ignoreWarning); }
                _ignoreWarning = option.GetBool();
            }
            else if (option.Is("ServerResponseWindow"))
            {
                if (option.IsGet()) { return string.Concat(_responseWindow); }
                _responseWindow = option.GetInt();
            }
            else
            {
                if (option.Is("LastModifiedTime") && option.IsGet())
                {
                    return FormatTime(_modifiedTime);
                }
                else if (option.Is("LastAccessedTime") && option.IsGet())
                {
                    return FormatTime(_accessedTime);
                }
                else if (option.Is("PreserveFileTime"))
                {
                    if (option.IsGet()) { return string.Concat(_preserveFileTime); }
                    _preserveFileTime = option.GetBool();
                }
                else
                {
                    return base.HandleOption(option);
                }
            }
            return "";
        }

        /// <summary>
        /// Sets _interrupted once under the lock; a second call returns at once. On the worker
        /// thread it returns without waiting, because the transfer it would wait for cannot advance
        /// there. On another thread it wakes anything waiting on SyncRoot, then pumps DoEvents
        /// until _state is no longer 3 or 4. The CheckInterrupted calls inside the transfer loops
        /// then throw and unwind it.
        /// </summary>
        internal override void Process()
        {
            lock (SyncRoot)
            {
                if (_interrupted) { return; }
                _interrupted = true;
                if (GetWorkerThread() == DictionaryHelper.CurrentThread()) { return; }
                DictionaryHelper.NotifyAll(SyncRoot);
            }
            while (IsTransferring())
            {
                DoEvents();
            }
        }

        bool IsTransferring()
        {
            lock (SyncRoot)
            {
                return _state == ActionDownload || _state == ActionUpload;
            }
        }

        /// <summary>
        /// The upload and download loops call this between steps. The exception it throws unwinds
        /// through their finally blocks, which close streams and the SCP channel.
        /// </summary>
        void CheckInterrupted()
        {
            lock (SyncRoot)
            {
                if (_interrupted)
                {
                    throw new CryptoException(ErrorInterrupted, "Interrupted.");
                }
            }
        }

        /// <summary>
        /// The count uses integer division. A window of 100 gives five DoEvents passes before the
        /// first data chunk, 39 gives one, and 19 gives none.
        /// </summary>
        void WaitForWindow()
        {
            for (int i = 0; i < _responseWindow / 20; i++)
            {
                DoEvents();
            }
        }

        /// <summary>
        /// The lock is re-entrant, so a nested call stays on the same thread. For example,
        /// RunAction(3) from idle saves previous 0 and, still inside the lock, calls
        /// ExecuteAction(1). That inner call sets _state to 1, connects, and restores 0 in its
        /// finally. The outer call then sets _state to 3.
        /// </summary>
        void RunAction(int action)
        {
            int previous = _state;
            // ActionNone is the abort path. It goes to Process, which only flags an interrupt,
            // and it never takes over the state. It runs outside the lock, which the worker
            // needs to end the transfer that Process waits for.
            if (action == ActionNone)
            {
                Process();
                return;
            }
            lock (SyncRoot)
            {
                // Checking and setting _state inside one lock means only one of two competing
                // callers can start an action. The other gets code 143.
                if (_state != ActionNone)
                {
                    throw new CryptoException(143, "Busy performing current action.");
                }
                switch (action)
                {
                    case ActionDisconnect:
                    case ActionPrepare:
                        break;
                    default:
                        // Transfers that need a session first connect (action 1) if the session
                        // is not connected.
                        if (!IsConnected()) { ExecuteAction(ActionDisconnect); }
                        break;
                }
                _state = action;
                // Clearing the flag here stops an abort of an earlier action from ending this one
                // at its first CheckInterrupted.
                _interrupted = false;
            }
            OnStateChanged();
            try
            {
                switch (action)
                {
                    case ActionDisconnect:
                        ReleaseChannel();
                        base.Connect();
                        OnStateChanged();
                        break;
                    case ActionDownload:
                        DoDownload();
                        break;
                    case ActionUpload:
                        DoUpload();
                        break;
                }
            }
            catch (CryptoException ex)
            {
                // Only CryptoException is handed to the base HandleException. Any other exception
                // propagates after the finally block has restored the state.
                HandleException(ex);
            }
            finally
            {
                EndAction();
                lock (SyncRoot)
                {
                    _state = previous;
                    PulseWaiters();
                }
            }
        }

        /// <summary>
        /// Any earlier channel is closed first, so each transfer has exactly one exec channel. The
        /// flag is set after the exec request, so ReadLine waits on the new channel, and it falls
        /// again once the server's scp process closes the channel.
        /// </summary>
        void StartScp(string arguments)
        {
            ReleaseChannel();
            _channel = OpenChannel("session");
            string command = "scp " + arguments;
            LogInfo("SCP command: " + command);
            SendChannelRequest(_channel, "exec", command);
            _channelOpen = true;
        }

        void EndScp()
        {
            ReleaseChannel();
        }

        /// <summary>
        /// Walks one local directory level. Subdirectories are sent as a D line, then their
        /// contents through recursion, then an E line, but only when RecursiveMode is on; otherwise
        /// they are skipped. Files whose names match mask go through UploadFile. An error on one
        /// entry is reported to the listener and the loop moves on. A disconnect is rethrown, and
        /// CheckInterrupted sits outside the try block, so an abort also ends the whole walk.
        /// </summary>
        void UploadDirectory(string mask, string localDir, string remoteDir)
        {
            // An empty directory means the current one. For example, LocalFile "*.txt" has
            // directory name "" and is read from ".".
            if (localDir.Equals("")) { localDir = "."; }
            Runtime2.LocalFileInfo directory = null;
            string message;
            try
            {
                directory = new Runtime2.LocalFileInfo(localDir).GetAbsoluteFile();
            }
            catch (System.IO.IOException ex)
            {
                message = "Cannot open LocalFile: " + CryptoException.GetMessage(ex);
                ReportFileError(ErrorLocalFile, message, localDir, "", remoteDir);
                return;
            }
            string[] names = directory.List();
            if (names == null) { return; }
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                CheckInterrupted();
                UpdateActivity(1);
                // Local paths are joined with the platform separator and remote paths with '/'.
                // AppendSeparator adds nothing when the path already ends in either separator.
                string localPath = AppendSeparator(localDir, LocalSeparator) + name;
                string remotePath = AppendSeparator(remoteDir, ForwardSlash) + name;
                try
                {
                    Runtime2.LocalFileInfo entry = new Runtime2.LocalFileInfo(localPath);
                    if (entry.IsDirectory())
                    {
                        if (_recursive)
                        {
                            string[] mode = new string[] { _directoryMode };
                            NotifyFileStart(0, localPath, "", remotePath, mode);
                            // For a subdirectory named docs with default settings this sends
                            // "D0700 0 docs\n". Because mode is an array, a listener in
                            // NotifyFileStart can replace mode[0] before it is sent.
                            string line = "D" + mode[0] + " 0 " + name + "\n";
                            SendData(_channel, ByteUtil.GetBytes(line));
                            UploadDirectory(mask, localPath, remotePath);
                            line = "E\n";
                            SendData(_channel, ByteUtil.GetBytes(line));
                            NotifyFileComplete(0, localPath, "", remotePath);
                        }
                    }
                    else if (FileNameMatcher.Matches(name, mask, !(ForwardSlash == LocalSeparator)))
                    {
                        UploadFile(localPath, remotePath);
                    }
                }
                catch (CryptoException ex)
                {
                    if (ex.GetCode() == ErrorDisconnected) { throw ex; }
                    ReportFileError(ex.GetCode(), ex.GetMessageText(), localPath, name, remoteDir);
                }
            }
        }

        /// <summary>
        /// The file times are read into the fields before SendFile so that the T line carries them.
        /// The reader is closed in finally whether or not the send succeeds.
        /// </summary>
        void UploadFile(string localPath, string remotePath)
        {
            Runtime2.LocalFileInfo file = new Runtime2.LocalFileInfo(localPath);
            if (!file.Exists())
            {
                throw new CryptoException(ErrorReadFile, "Could not open file \"" + localPath + "\".");
            }
            Runtime2.IDataStream stream = null;
            try
            {
                stream = new Runtime2.LocalFileReader(localPath);
            }
            catch (System.IO.IOException ex)
            {
                string message = "Cannot open LocalFile: " + CryptoException.GetMessage(ex);
                throw new CryptoException(ErrorLocalFile, message);
            }
            try
            {
                UpdateFileTime(localPath, true);
                SendFile(stream, localPath, GetFileName(remotePath), GetDirectoryName(remotePath), file.Length);
            }
            finally
            {
                try { stream.Close(); } catch (System.IO.IOException) { }
            }
        }

        /// <summary>
        /// Sends one file in this order: an optional T line and its acknowledgement, the C header
        /// and its acknowledgement, then the data in 1024-byte reads, a zero byte and a final
        /// acknowledgement. For a 3000-byte file a.txt with mode 0644 the header is "C0644 3000
        /// a.txt\n". The chunks are 1024, 1024 and 952 bytes, reported as 34, 68 and 100 percent.
        /// </summary>
        void SendFile(Runtime2.IDataStream stream, string localPath, string fileName, string remoteDir, long size)
        {
            string[] mode = new string[] { _fileMode };
            NotifyFileStart(0, localPath, fileName, remoteDir, mode);
            string timeLine;
            if (_preserveFileTime)
            {
                // With modified and accessed times of 1700000000 the line is "T1700000000 0
                // 1700000000 0\n", where each zero is a sub-second field.
                timeLine = "T" + _modifiedTime + " 0 " + _accessedTime + " 0" + '\n';
                SendData(_channel, ByteUtil.GetBytes(timeLine));
                string timeReply = ReadResponse();
                // ReadLine returns an empty string for a zero-byte acknowledgement and throws by
                // itself on lines that begin with byte 1 or 2. Any other text reply is therefore
                // treated as a protocol error.
                if (!IsEmpty(timeReply))
                {
                    throw new CryptoException(ErrorProtocol, "SCP protocol error. " + timeReply + ".");
                }
            }
            string header = "C" + mode[0] + " " + size + " " + fileName + "\n";
            SendData(_channel, ByteUtil.GetBytes(header));
            string headerReply = ReadResponse();
            if (!IsEmpty(headerReply))
            {
                throw new CryptoException(ErrorProtocol, "SCP protocol error. " + headerReply + ".");
            }
            try
            {
                long sent = 0L;
                WaitForWindow();
                SetIdleTime(0);
                while (sent < size)
                {
                    string message;
                    if (!IsConnected())
                    {
                        message = "Encountered error while waiting for packet: server disconnected.";
                        throw new CryptoException(ErrorDisconnected, message);
                    }
                    // This check does not wait. It consumes an acknowledgement if one is buffered,
                    // throws if the server has already sent an error line, and otherwise lets the
                    // send go on. A server rejection therefore stops the upload mid-file instead
                    // of after all data is sent.
                    CheckResponse();
                    CheckInterrupted();
                    PulseWaiters();
                    byte[] buffer = new byte[1024];
                    int count = stream.Read(buffer, 0, buffer.Length);
                    // A stream shorter than the announced size ends here. EndOfStreamException is
                    // an IOException, so the catch below turns it into ErrorReadFile.
                    if (count <= 0) { throw new System.IO.EndOfStreamException("Unexpected end of LocalFile."); }
                    WriteChannel(_channel, buffer, 0, count);
                    SetIdleTime(0);
                    sent += count;
                    // Events are pumped only when the running total lands exactly on a multiple of
                    // 262144. With full 1024-byte reads that happens every 256 chunks.
                    if (sent % 262144L == 0L)
                    {
                        DoEvents();
                    }
                    // The copy holds exactly count bytes, so the listener never sees leftover
                    // bytes from an earlier, longer read in the buffer.
                    byte[] chunk = ByteUtil.CopyOf(buffer, 0, count);
                    int percent = size != 0L ? (int)(sent / (double)size * 100d) : -1;
                    NotifyProgress(0, localPath, fileName, remoteDir, sent, percent, chunk);
                }
                NotifyFileComplete(0, localPath, fileName, remoteDir);
                // The zero byte ends the file data for the server, and ReadResponse then waits for
                // its acknowledgement.
                SendData(_channel, ZeroByte);
                ReadResponse();
            }
            catch (System.IO.IOException ex)
            {
                string message = "Cannot read file: " + CryptoException.GetMessage(ex);
                throw new CryptoException(ErrorReadFile, message);
            }
            catch (CryptoException ex)
            {
                // In drain mode ReadLine makes a single pass, consuming one buffered reply without
                // waiting for more, before the error is rethrown.
                ReadLine(true);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the whole upload while holding SyncRoot. After checking the inputs it takes one of
        /// three paths: an upload stream sent as a single file, a wildcard or directory walked by
        /// UploadDirectory, or a single local file. EndScp closes the channel in finally on every
        /// path, including the early return.
        /// </summary>
        void DoUpload()
        {
            string missingRemote;
            string missingLocal;
            string remote;
            bool isDirectory;
            string arguments;
            long size;
            string localDir;
            string mask;
            Runtime2.LocalFileInfo local;
            lock (SyncRoot)
            {
                if (IsEmpty(_remoteFile) && IsEmpty(_remotePath))
                {
                    missingRemote = "You must set RemoteFile or RemotePath before attempting a download or upload.";
                    throw new CryptoException(ErrorMissingPath, missingRemote);
                }
                if (_uploadStream == null && IsEmpty(_localFile))
                {
                    missingLocal = "You must set LocalFile or UploadStream before attempting to upload.";
                    throw new CryptoException(ErrorMissingPath, missingLocal);
                }
                // RemotePath "/data" with RemoteFile "x.bin" gives "/data/x.bin". An empty
                // RemotePath becomes "" in AppendSeparator, which leaves RemoteFile alone.
                remote = AppendSeparator(_remotePath, ForwardSlash) + _remoteFile;
                isDirectory = false;
                // With PreserveFileTime on and RecursiveMode off, the arguments are "-tp ". With
                // both on they are "-tpr ". The flags are followed by the quoted target.
                arguments = "-t" + (_preserveFileTime ? "p" : "") + (_recursive ? "r " : " ");
                try
                {
                    if (_uploadStream != null)
                    {
                        StartScp(arguments + QuotePath(remote));
                        try
                        {
                            size = 0L;
                            try
                            {
                                // If the length cannot be read, the size stays 0. The C header
                                // then announces zero bytes and the send loop does not run.
                                size = _uploadStream.GetLength();
                            }
                            catch (System.IO.IOException) { }
                            // The T line takes its times from this path if it exists, and
                            // otherwise from the current clock.
                            UpdateFileTime("", true);
                            SendFile(_uploadStream, "", GetFileName(remote), GetDirectoryName(remote), size);
                        }
                        finally
                        {
                            // The caller's upload stream is closed only when the base CloseStreams
                            // setting asks for it.
                            if (CloseStreams)
                            {
                                try { _uploadStream.Close(); } catch (System.IO.IOException) { }
                            }
                        }
                        return;
                    }
                    localDir = "";
                    mask = "*";
                    // A wildcard splits LocalFile into a folder and a mask. For example,
                    // "C:\out\*.log" gives localDir "C:\out" and mask "*.log".
                    if (HasWildcard(_localFile))
                    {
                        isDirectory = true;
                        localDir = GetDirectoryName(_localFile);
                        mask = GetFileName(_localFile);
                    }
                    else
                    {
                        local = new Runtime2.LocalFileInfo(_localFile);
                        if (local.IsDirectory())
                        {
                            isDirectory = true;
                            localDir = _localFile;
                        }
                    }
                    if (isDirectory)
                    {
                        // For a directory, the target is the directory part of remote. RemotePath
                        // "/data" with an empty RemoteFile makes remote "/data/", which becomes
                        // "/data", and scp is started on "/data/".
                        remote = GetDirectoryName(remote);
                        StartScp(arguments + QuotePath(AppendSeparator(remote, ForwardSlash)));
                        UploadDirectory(mask, localDir, remote);
                    }
                    else
                    {
                        StartScp(arguments + QuotePath(remote));
                        UploadFile(_localFile, remote);
                    }
                }
                finally
                {
                    EndScp();
                }
            }
        }

        /// <summary>
        /// Runs the whole download while holding SyncRoot. It starts "scp -f", sends a zero byte,
        /// and then reads one control line per pass. A T line stores the times, a D line pushes a
        /// directory onto the stack and creates it locally, an E line pops it, and a C line
        /// receives one file; each is acknowledged with a zero byte. The loop ends when the channel
        /// closes or the session drops, and EndScp runs in finally.
        /// </summary>
        void DoDownload()
        {
            string missingLocal;
            string missingRemote;
            string remote, arguments;
            bool isMultiple;
            Runtime2.ObjectList directories;
            string response;
            Runtime2.Tokenizer tokens;
            string token, rest;
            int space;
            string mode;
            long size;
            string name;
            Runtime2.LocalFileInfo directory;
            bool isLocalDirectory;
            string protocolError;
            bool ownsStream;
            Runtime2.LocalFileInfo target;
            string existsMessage;
            string createMessage;
            string disconnectedMessage;
            lock (SyncRoot)
            {
                if (_downloadStream == null && IsEmpty(_localFile))
                {
                    missingLocal = "You must set LocalFile or DownloadStream before attempting to download.";
                    throw new CryptoException(ErrorMissingPath, missingLocal);
                }
                if (IsEmpty(_remoteFile) && IsEmpty(_remotePath))
                {
                    missingRemote = "You must set RemoteFile or RemotePath before attempting a download or upload.";
                    throw new CryptoException(ErrorMissingPath, missingRemote);
                }
                remote = AppendSeparator(_remotePath, ForwardSlash) + _remoteFile;
                arguments = "-f" + (_preserveFileTime ? "p" : "") + (_recursive ? "r " : " ");
                // When recursion or a wildcard may bring several files, LocalFile is treated as a
                // directory for naming. Most per-file errors are then reported instead of thrown.
                isMultiple = _recursive || HasWildcard(remote);
                StartScp(arguments + QuotePath(remote));
                // Throws any error the base already recorded while the command was being started.
                HandleError(LastError, "", "", "", false);
                // The first zero byte tells the sending scp process to start sending.
                SendData(_channel, ZeroByte);
                try
                {
                    directories = new Runtime2.ObjectList();
                    while (IsConnected() && _channelOpen)
                    {
                        _currentLocalPath = "";
                        _currentFileName = "";
                        _currentRemotePath = "";
                        _fileSize = -1L;
                        _receivingFile = false;
                        _bytesReceived = 0L;
                        _writeError = null;
                        LastError = null;
                        response = "";
                        // An empty reply is a zero byte, and the loop reads again. A byte-1 server
                        // message during a multi-file download with IgnoreWarning on is reported,
                        // and reading goes on. Every other error is thrown through HandleError.
                        while (IsEmpty(response) && _channelOpen)
                        {
                            try
                            {
                                response = ReadResponse();
                            }
                            catch (CryptoException ex)
                            {
                                HandleError(ex, "", "", "", _ignoreWarning && isMultiple != false && ex.GetCode() == ErrorRemote);
                            }
                        }
                        // Once the channel has closed, one drain pass consumes what is left, and
                        // the outer loop ends.
                        if (!_channelOpen)
                        {
                            try
                            {
                                ReadLine(true);
                                break;
                            }
                            catch (CryptoException ex)
                            {
                                HandleError(ex, "", "", "", _ignoreWarning && isMultiple != false && ex.GetCode() == ErrorRemote);
                                break;
                            }
                        }
                        HandleError(LastError, "", "", "", false);
                        if (response.StartsWith("T", System.StringComparison.Ordinal))
                        {
                            // A field that parses to 0 leaves its slot open. For "T1700000000 0
                            // 1700000001 0" the first token sets the modified time. The "0" sets
                            // the accessed time to 0, so "1700000001" fills it. The last "0"
                            // reaches the break.
                            tokens = new Runtime2.Tokenizer(ByteUtil.Substring(response, 1), " ", false);
                            _modifiedTime = 0;
                            _accessedTime = 0;
                            while (tokens.HasMoreTokens())
                            {
                                token = tokens.NextToken();
                                if (token.Trim().Length != 0)
                                {
                                    try
                                    {
                                        if (_modifiedTime == 0)
                                        {
                                            _modifiedTime = int.Parse(token);
                                        }
                                        else if (_accessedTime == 0)
                                        {
                                            _accessedTime = int.Parse(token);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    catch (System.Exception) { }
                                }
                            }
                            SendData(_channel, ZeroByte);
                        }
                        else if (response.StartsWith("E", System.StringComparison.Ordinal))
                        {
                            // The paths are built before the pop, so the completion event names
                            // the directory being closed.
                            _currentRemotePath = BuildPath(GetDirectoryName(remote), directories, ForwardSlash);
                            _currentLocalPath = BuildPath(_localFile, directories, LocalSeparator);
                            NotifyFileComplete(1, _currentLocalPath, "", _currentRemotePath);
                            directories.RemoveAt(directories.Count - 1);
                            SendData(_channel, ZeroByte);
                        }
                        else
                        {
                            // Splits the header at its first two spaces. For "C0644 3000 a.txt"
                            // the fields are mode 0644, size 3000 and name a.txt; a name that
                            // contains spaces stays whole.
                            rest = response.Trim();
                            space = rest.IndexOf(' ');
                            mode = ByteUtil.Substring(rest, 1, space);
                            rest = ByteUtil.Substring(rest, space + 1);
                            space = rest.IndexOf(' ');
                            size = ByteUtil.ParseLong(ByteUtil.Substring(rest, 0, space), 10);
                            name = ByteUtil.Substring(rest, space + 1);
                            // A name is accepted only if it is not empty, ".", or "..", and
                            // contains no separator. Each created path therefore stays one level
                            // below the current local directory. A rejected line is not
                            // acknowledged.
                            if (!IsPlainName(name))
                            {
                                protocolError = "SCP protocol error. Invalid file name: " + name;
                                HandleError(new CryptoException(ErrorProtocol, protocolError), "", "", "", false);
                                continue;
                            }
                            if (response.StartsWith("D", System.StringComparison.Ordinal))
                            {
                                directories.Add(name);
                                _currentRemotePath = BuildPath(GetDirectoryName(remote), directories, ForwardSlash);
                                _currentLocalPath = BuildPath(_localFile, directories, LocalSeparator);
                                // The server's mode replaces DirectoryPermissions and stays in
                                // effect until ResetState.
                                _directoryMode = mode;
                                NotifyFileStart(1, _currentLocalPath, "", _currentRemotePath, new string[] { mode });
                                directory = new Runtime2.LocalFileInfo(_currentLocalPath);
                                directory.MakeDirectories();
                                SendData(_channel, ZeroByte);
                            }
                            else
                            {
                                if (response.StartsWith("C", System.StringComparison.Ordinal))
                                {
                                    _currentRemotePath = BuildPath(GetDirectoryName(remote), directories, ForwardSlash);
                                    _currentFileName = name;
                                    isLocalDirectory = false;
                                    // In a single-file download, LocalFile is the target unless it
                                    // is an existing directory; then the remote name is added to
                                    // it. For example, an existing folder "C:\in" receiving a.txt
                                    // gives "C:\in\a.txt".
                                    if (!isMultiple)
                                    {
                                        _currentLocalPath = _localFile;
                                        isLocalDirectory = new Runtime2.LocalFileInfo(_currentLocalPath).IsDirectory();
                                    }
                                    if (isMultiple || isLocalDirectory)
                                    {
                                        _currentLocalPath = BuildPath(_localFile, directories, LocalSeparator) + _currentFileName;
                                    }
                                    NotifyFileStart(1, _currentLocalPath, _currentFileName, _currentRemotePath, new string[] { mode });
                                    _fileSize = size;
                                    _fileMode = mode;
                                }
                                else
                                {
                                    protocolError = "SCP protocol error. " + ByteUtil.Substring(response, 1);
                                    HandleError(new CryptoException(ErrorProtocol, protocolError), "", "", "", false);
                                    continue;
                                }
                                CheckInterrupted();
                                ownsStream = false;
                                _writeStream = _downloadStream;
                                if (_writeStream == null)
                                {
                                    target = new Runtime2.LocalFileInfo(_currentLocalPath);
                                    // In a multi-file download the conflict is reported, the
                                    // server is sent a byte-1 message so it skips this file, and
                                    // the loop reads the next line. Otherwise HandleError throws
                                    // before the message is sent.
                                    if (!_overwrite && target.Exists())
                                    {
                                        existsMessage = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                                        HandleError(new CryptoException(ErrorFileExists, existsMessage), _currentLocalPath, _currentFileName, _currentRemotePath, isMultiple);
                                        SendError(existsMessage);
                                        continue;
                                    }
                                    try
                                    {
                                        _writeStream = new Runtime2.LocalFileWriter(_currentLocalPath, !_overwrite);
                                    }
                                    catch (System.IO.IOException ex)
                                    {
                                        createMessage = "Cannot create file: " + CryptoException.GetMessage(ex);
                                        HandleError(new CryptoException(ErrorCreateFile, createMessage), "", "", "", isMultiple);
                                        SendError(createMessage);
                                        continue;
                                    }
                                    ownsStream = true;
                                }
                                try
                                {
                                    // The flag is set before the zero byte, so data that arrives
                                    // in reply to it goes to the file and not into
                                    // _responseBuffer.
                                    _receivingFile = true;
                                    SendData(_channel, ZeroByte);
                                    // DoEvents lets OnDataReceived run. It clears _receivingFile
                                    // once _fileSize bytes have arrived, which ends this wait.
                                    while (_receivingFile && LastError == null)
                                    {
                                        DoEvents();
                                        if (!IsConnected())
                                        {
                                            disconnectedMessage = "Encountered error while waiting for packet: server disconnected.";
                                            throw new CryptoException(ErrorDisconnected, disconnectedMessage);
                                        }
                                        CheckInterrupted();
                                        if (HandleError(LastError, _currentLocalPath, _currentFileName, _currentRemotePath, isMultiple))
                                        {
                                            break;
                                        }
                                    }
                                    // This acknowledges the finished file. The completion event is
                                    // skipped if the local write failed.
                                    SendData(_channel, ZeroByte);
                                    if (_writeError == null)
                                    {
                                        NotifyFileComplete(1, _currentLocalPath, _currentFileName, _currentRemotePath);
                                    }
                                }
                                catch (CryptoException ex)
                                {
                                    // The exception is kept in LastError. Only code 201 is
                                    // rethrown below. The next pass clears LastError before
                                    // reading again.
                                    LastError = ex;
                                }
                                finally
                                {
                                    // Flushes the stream but closes only a file stream this method
                                    // opened. The caller's DownloadStream stays open for later
                                    // files and is closed at the end only when CloseStreams is
                                    // set.
                                    _receivingFile = false;
                                    if (_writeStream != null)
                                    {
                                        try { _writeStream.Flush(); } catch (System.IO.IOException) { }
                                        if (ownsStream)
                                        {
                                            try { _writeStream.Close(); } catch (System.IO.IOException) { }
                                        }
                                        _writeStream = null;
                                    }
                                }
                                // Applied after the stream is closed, and only when
                                // PreserveFileTime is on. It uses the last T line's modified time,
                                // and a failure is reported through ReportError, not thrown.
                                UpdateFileTime(_currentLocalPath, false);
                                // A failed write of the local file is thrown, or only reported
                                // when more than one file is expected.
                                HandleError(_writeError, _currentLocalPath, _currentFileName, _currentRemotePath, isMultiple);
                                if (LastError != null && LastError.GetCode() == 201)
                                {
                                    throw LastError;
                                }
                            }
                        }
                    }
                    if (_downloadStream != null && CloseStreams)
                    {
                        try { _downloadStream.Close(); } catch (System.IO.IOException) { }
                    }
                }
                finally
                {
                    EndScp();
                }
            }
        }

        /// <summary>
        /// Exceptions from closing are swallowed, and _channel is always cleared in finally, so a
        /// later StartScp opens a fresh channel.
        /// </summary>
        void ReleaseChannel()
        {
            try
            {
                try
                {
                    if (_channel != null)
                    {
                        CloseSshChannel(_channel);
                    }
                }
                catch (System.Exception) { }
            }
            finally
            {
                _channel = null;
            }
        }

        /// <summary>
        /// Sends byte 1, the message and a newline. A sending scp process takes this as a refusal
        /// of the current file.
        /// </summary>
        void SendError(string message)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.AppendByte(1);
            buffer.AppendString(message);
            buffer.Append(ConnectionDefaults.NewLine);
            SendData(_channel, buffer.ToArray());
        }

        string ReadResponse()
        {
            return ReadLine(false);
        }

        /// <summary>
        /// Waits while the channel is open. Each pass pumps DoEvents under the lock and then looks
        /// at the head of the buffer. A zero byte is consumed and ends the wait. A complete line
        /// that begins with byte 1 or 2 is removed and thrown as ErrorRemote or ErrorProtocol with
        /// the text after the marker. Any other complete line is returned without its newline. An
        /// incomplete line stays buffered for the next pass. In drain mode the method returns after
        /// one pass, and a lost session throws ErrorDisconnected.
        /// </summary>
        string ReadLine(bool drain)
        {
            string line = "";
            while (_channelOpen || drain)
            {
                int end;
                string message;
                int code;
                string disconnected;
                lock (SyncRoot)
                {
                    DoEvents();
                    if (_responseBuffer.GetLength() > 0)
                    {
                        end = -1;
                        if (_responseBuffer.ByteAt(0) == 0)
                        {
                            _responseBuffer.Remove(0, 1);
                            break;
                        }
                        else if (_responseBuffer.ByteAt(0) == 1 || _responseBuffer.ByteAt(0) == 2)
                        {
                            end = _responseBuffer.IndexOf(ConnectionDefaults.NewLine);
                            // Requiring end > 0 means a line must hold at least one byte before
                            // its newline. For byte-1 and byte-2 lines the marker itself is that
                            // byte.
                            if (end > 0)
                            {
                                message = ByteUtil.GetString(_responseBuffer.GetRange(1, end));
                                code = _responseBuffer.ByteAt(0) == 1 ? ErrorRemote : ErrorProtocol;
                                _responseBuffer.Remove(0, end + 1);
                                throw new CryptoException(code, message);
                            }
                        }
                        else
                        {
                            end = _responseBuffer.IndexOf(ConnectionDefaults.NewLine);
                            if (end > 0)
                            {
                                line = ByteUtil.GetString(_responseBuffer.GetRange(0, end));
                                _responseBuffer.Remove(0, end + 1);
                                break;
                            }
                        }
                    }
                }
                if (drain)
                {
                    return line;
                }
                if (!IsConnected())
                {
                    disconnected = "Encountered error while waiting for packet: server disconnected.";
                    throw new CryptoException(ErrorDisconnected, disconnected);
                }
            }
            return line;
        }

        /// <summary>
        /// A version of ReadLine's parsing that does not wait, used while sending data. It takes at
        /// most one item from the buffer, throws on an error line, and throws away any other
        /// complete text line.
        /// </summary>
        void CheckResponse()
        {
            if (_responseBuffer.GetLength() > 0)
            {
                int end = -1;
                if (_responseBuffer.ByteAt(0) == 0)
                {
                    _responseBuffer.Remove(0, 1);
                    return;
                }
                else if (_responseBuffer.ByteAt(0) == 1 || _responseBuffer.ByteAt(0) == 2)
                {
                    end = _responseBuffer.IndexOf(ConnectionDefaults.NewLine);
                    if (end > 0)
                    {
                        string message = ByteUtil.GetString(_responseBuffer.GetRange(1, end));
                        int code = _responseBuffer.ByteAt(0) == 1 ? ErrorRemote : ErrorProtocol;
                        _responseBuffer.Remove(0, end + 1);
                        throw new CryptoException(code, message);
                    }
                }
                else
                {
                    end = _responseBuffer.IndexOf(ConnectionDefaults.NewLine);
                    if (end > 0)
                    {
                        _responseBuffer.Remove(0, end + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a null error. With report true, it passes the error to the listener
        /// and returns true so the caller can skip the item. With report false, it throws, which
        /// ends the current transfer.
        /// </summary>
        bool HandleError(CryptoException error, string localPath, string fileName, string remotePath, bool report)
        {
            if (error != null)
            {
                if (report)
                {
                    ReportFileError(error.GetCode(), error.GetMessageText(), localPath, fileName, remotePath);
                }
                else
                {
                    throw error;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The multiplication is done in long, so 2,000,000,000 seconds becomes 2,000,000,000,000
        /// milliseconds without int overflow.
        /// </summary>
        string FormatTime(int seconds)
        {
            return new TimeStamp(seconds * 1000L).FormatUtc("MM/dd/yyyy HH:mm:ss");
        }

        /// <summary>
        /// When read is true, it loads times for an upload: both are 0 unless PreserveFileTime is
        /// on. It then takes the local file's LastModified in milliseconds, divided down to seconds
        /// (1,700,000,000,123 becomes 1,700,000,000), or the current clock if the path does not
        /// exist. The accessed time always copies the modified time. When read is false, it applies
        /// only the modified time to the downloaded file.
        /// </summary>
        void UpdateFileTime(string path, bool read)
        {
            Runtime2.LocalFileInfo file;
            if (read)
            {
                _modifiedTime = _accessedTime = 0;
                if (_preserveFileTime)
                {
                    if (new Runtime2.LocalFileInfo(path).Exists())
                    {
                        file = new Runtime2.LocalFileInfo(path);
                        _modifiedTime = (int)(file.LastModified() / 1000L);
                        _accessedTime = _modifiedTime;
                        return;
                    }
                    _modifiedTime = (int)(new TimeStamp().GetUtcUnixMillis() / 1000L);
                    _accessedTime = _modifiedTime;
                }
                return;
            }
            long millis;
            try
            {
                if (_preserveFileTime)
                {
                    millis = _modifiedTime * 1000L;
                    new Runtime2.LocalFileInfo(path).SetLastModified(millis);
                }
            }
            catch (System.Exception)
            {
                ReportError(ErrorSetFileTime, "Failed to set the file time.(file:" + path + ")");
            }
        }

        /// <summary>
        /// During a file receive, it takes at most the bytes still owed. With _fileSize 3000, 2048
        /// already received and a 1000-byte packet, count is 952, the total reaches 3000, and
        /// receiving ends. At all other times, incoming bytes are protocol data.
        /// </summary>
        protected internal override void OnDataReceived(SshChannel channel, DataBuffer data)
        {
            byte[] bytes = data.ReadBlob();
            if (_state == ActionDownload && _receivingFile)
            {
                try
                {
                    int count = (int)System.Math.Min(_fileSize - _bytesReceived, bytes.Length);
                    _bytesReceived += count;
                    // After a write error the bytes are still counted and reported, but they are
                    // no longer written.
                    if (_writeStream != null && _writeError == null)
                    {
                        _writeStream.Write(bytes, 0, count);
                    }
                    bytes = ByteUtil.CopyOf(bytes, 0, count);
                    int percent = _fileSize != 0L ? (int)(_bytesReceived / (double)_fileSize * 100d) : -1;
                    NotifyProgress(1, _currentLocalPath, _currentFileName, _currentRemotePath, _bytesReceived, percent, bytes);
                    if (_bytesReceived >= _fileSize)
                    {
                        _receivingFile = false;
                    }
                }
                catch (System.IO.IOException ex)
                {
                    string message = "Cannot write LocalFile: " + CryptoException.GetMessage(ex);
                    // The rest of the file's data is still read, so that it is not taken for
                    // protocol lines.
                    _writeError = new CryptoException(ErrorWriteFile, message);
                    _receivingFile = _bytesReceived < _fileSize;
                }
            }
            else if (bytes.Length > 0)
            {
                // Empty packets are ignored. Everything else waits here for ReadLine or
                // CheckResponse.
                _responseBuffer.Append(bytes);
            }
        }

        private static bool IsEmpty(string value)
        {
            return value == null || !(value.Length > 0);
        }

        private static bool IsPlainName(string name)
        {
            return !IsEmpty(name) && !name.Equals(".") && !name.Equals("..")
                && name.IndexOf(ForwardSlash) < 0 && name.IndexOf('\\') < 0 && name.IndexOf(LocalSeparator) < 0;
        }

        /// <summary>
        /// Every part is followed by the separator. Base "/data" with parts a and b gives
        /// "/data/a/b/". An empty base gives "a/b/".
        /// </summary>
        private static string BuildPath(string basePath, Runtime2.ObjectList parts, char separator)
        {
            basePath = AppendSeparator(basePath, separator);
            for (int i = 0; i < parts.Count; i++)
            {
                basePath = string.Concat(basePath, (string)parts[i], separator);
            }
            return basePath;
        }

        /// <summary>
        /// An empty path stays empty, so joining it with a name yields the name alone. A path that
        /// already ends in either separator is kept as it is.
        /// </summary>
        private static string AppendSeparator(string path, char separator)
        {
            if (IsEmpty(path)) { return ""; }
            char last = path[path.Length - 1];
            if (last == LocalSeparator || last == ForwardSlash)
            {
                return path;
            }
            return string.Concat(path, separator);
        }

        /// <summary>
        /// Quotes the path only when it holds a space or a backslash and is not already wrapped in
        /// quotes. For example, /home/u/a b.txt is sent in double quotes.
        /// </summary>
        private static string QuotePath(string path)
        {
            if (IsEmpty(path)) { return path; }
            if (path[0] == '"' && path[path.Length - 1] == '"')
            {
                return path;
            }
            if (path.IndexOf(' ') < 0 && path.IndexOf('\\') < 0)
            {
                return path;
            }
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Besides '?' and '*', the character '&lt;' also counts as a wildcard here.
        /// </summary>
        public static bool HasWildcard(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '?' || c == '*' || c == '<')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns whichever separator comes last. "a\b/c" gives 3, and a path with neither gives
        /// -1.
        /// </summary>
        private static int LastSeparatorIndex(string path)
        {
            int backslash = path.LastIndexOf('\\');
            int index = path.LastIndexOf(ForwardSlash);
            if (backslash > index) { index = backslash; }
            return index;
        }

        /// <summary>
        /// "/a" gives "/" and "a.txt" gives "". "/data/x" gives "/data". "C:\a.txt" has its
        /// separator right after a colon, so the separator is kept and the result is "C:\".
        /// </summary>
        private static string GetDirectoryName(string path)
        {
            int index = LastSeparatorIndex(path);
            if (index == 0)
            {
                return ByteUtil.Substring(path, 0, 1);
            }
            if (index == -1) { return ""; }
            if (index > 1 && path[index - 1] == ':')
            {
                return ByteUtil.Substring(path, 0, index + 1);
            }
            return ByteUtil.Substring(path, 0, index);
        }

        /// <summary>
        /// "/data/x" gives "x", "/data/" gives "", and a path without separators is returned whole.
        /// </summary>
        private static string GetFileName(string path)
        {
            int index = LastSeparatorIndex(path);
            if (index == -1) { return path; }
            return ByteUtil.Substring(path, index + 1);
        }

        /// <summary>
        /// Either event ends waiting in ReadLine and stops the download loop.
        /// </summary>
        protected internal override void OnChannelClosed(SshChannel channel)
        {
            _channelOpen = false;
        }

        protected internal override void OnChannelEnded(SshChannel channel)
        {
            _channelOpen = false;
        }

        public override void OnLog(int level, string message)
        {
            if (_listener != null) { _listener.OnLog(level, message); }
        }

        public override void OnTransferStatus(string source, int code, string message, string detail)
        {
            if (_listener != null) { _listener.OnStatus(source, code, message); }
        }

        public override void OnWarning(int code, string message)
        {
            if (_listener != null) { _listener.OnWarning(code, message); }
        }

        public void NotifyFileComplete(int direction, string localPath, string fileName, string remotePath)
        {
            if (_listener != null) { _listener.OnFileComplete(direction, localPath, fileName, remotePath); }
        }

        /// <summary>
        /// General errors reach the listener through OnFileError with empty path and name fields.
        /// </summary>
        public override void ReportError(int code, string message)
        {
            ReportFileError(code, message, "", "", "");
        }

        public void ReportFileError(int code, string message, string localPath, string fileName, string remotePath)
        {
            if (_listener != null)
            {
                _listener.OnFileError(code, message, localPath, fileName, remotePath);
            }
        }

        /// <summary>
        /// The array lets the listener replace mode[0]. Uploads send the possibly changed value,
        /// while downloads pass a new array and ignore any change.
        /// </summary>
        public void NotifyFileStart(int direction, string localPath, string fileName, string remotePath, string[] mode)
        {
            if (_listener != null) { _listener.OnFileStart(direction, localPath, fileName, remotePath, mode); }
        }

        public void NotifyProgress(int direction, string localPath, string fileName, string remotePath, long bytesTransferred, int percent, byte[] data)
        {
            if (_listener != null)
            {
                _listener.OnProgress(direction, localPath, fileName, remotePath, bytesTransferred, percent, data);
            }
        }

        /// <summary>
        /// A single zero byte serves both as the SCP acknowledgement and as the start signal. The
        /// array is shared by all instances.
        /// </summary>
        static byte[] ZeroByte = new byte[1];
        static char LocalSeparator = Runtime2.LocalFileInfo.Separator;
    }
}
