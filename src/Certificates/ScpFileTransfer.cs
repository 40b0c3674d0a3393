/*
 * Runs SCP uploads and downloads over an SSH session channel by running a remote scp command in
 * sink (-t) or source (-f) mode and exchanging its line-based records. The public Start methods go
 * through PerformAction, which allows one action at a time, connects first when needed and returns
 * to the previous state afterwards. Uploads send local files, directories or a caller's stream as
 * T, C, D and E records. Downloads read those records in a loop. Meanwhile OnDataReceived either
 * writes file bytes to the current output stream or queues protocol bytes in _responseBuffer for
 * ReadResponseLine. Start, progress, completion and error events go to an optional IProtocolWriter
 * listener.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FileSystem;

namespace Certificates
{
    class ScpFileTransfer : ScpSessionBase
    {
        public const int ErrorGeneral = 1100;
        public const int ErrorSetupMissing = 1101;
        public const int ErrorOverwriteDenied = 1102;
        public const int ErrorProtocol = 1103;
        public const int ErrorRemote = 1104;
        public const int ErrorFileTime = 1105;


        public const char PathSeparator = '/';

        // Action identifiers
        const int ActionNone = 0;
        /// <summary>
        /// The action ids also serve as plain numbers elsewhere in this class. ActionNone (0),
        /// ActionDisconnect (1) and ActionConnect (2) are compared with SCP status bytes and used
        /// as buffer offsets and lengths. 0 and 1 are also passed as the upload and download
        /// direction in listener events, so changing these values changes those uses too.
        /// </summary>
        const int ActionDisconnect = 1;
        const int ActionConnect = 2;
        const int ActionDownload = 3;
        const int ActionUpload = 4;

        // Action state
        private int _currentAction;
        /// <summary>
        /// Null between sessions; StartScpSession sets it and CloseSession clears it on every path.
        /// </summary>
        private SshChannel _channel;										// SCP session channel
        /// <summary>
        /// Supplied by the caller; when set, it receives every downloaded file in turn instead of
        /// LocalFile, and is closed after a download only when CloseStreamAfterTransfer is set.
        /// </summary>
        private FileSystem.ByteStream _downloadStream;										// Download stream
        /// <summary>
        /// Target of OnDataReceived for the file being received: either _downloadStream or a file
        /// the download loop opened itself. It is null between files.
        /// </summary>
        private FileSystem.ByteStream _outputStream;										// Current output stream
        /// <summary>
        /// Supplied by the caller; when set, it is uploaded as one file and LocalFile is ignored.
        /// </summary>
        private FileSystem.ByteStream _uploadStream;										// Upload stream
        /// <summary>
        /// Null when the sink is not an IProtocolWriter; every Report method then does nothing.
        /// </summary>
        private IProtocolWriter _listener;										// Event sink

        // Options
        private string _remotePath = "";
		private string _remoteFile = "";
		private string _localFile = "";
		private bool _interrupted;
		/// <summary>
		/// -1 means no file is announced; otherwise it is the size from the current C record, which
		/// caps how many bytes OnDataReceived writes.
		/// </summary>
		private long _fileSize = -1;
		private string _currentLocalFile = "";
		private string _currentFileName = "";
		private string _currentRemotePath = "";
		private long _bytesReceived;
		private string _fileMode = "0600";
        private string _directoryPermissions = "0700";
        private bool _overwrite;
		/// <summary>
		/// Set by the download loop after it acknowledges a C record, and cleared by OnDataReceived
		/// once _fileSize bytes have arrived; the download loop waits on it.
		/// </summary>
		private bool _receivingFile;
		/// <summary>
		/// A local write failure raised in the data callback, kept until the download loop reports
		/// or throws it.
		/// </summary>
		private QuicException _writeError;
		/// <summary>
		/// Channel bytes that are not file contents; ReadResponseLine and CheckServerResponse
		/// consume SCP status bytes and lines from its front.
		/// </summary>
		private ByteBuffer _responseBuffer = new ByteBuffer();
		private bool _recursive;
		/// <summary>
		/// Turns false on channel EOF or close, which ends the read loops in ReadResponseLine and
		/// Download.
		/// </summary>
		private bool _channelOpen;
		private bool _ignoreWarning = true;
		/// <summary>
		/// Divided by 20 (integer division) to give the number of DoEvents passes WaitForServer
		/// makes before upload data is sent.
		/// </summary>
		private int _serverResponseWindow = 20;
		/// <summary>
		/// Times in seconds, as carried in T records; they are filled from a received T record or
		/// from the local file before an upload.
		/// </summary>
		private int _lastModifiedTime;
		private int _lastAccessedTime;
		private bool _preserveFileTime = true;

        /// <summary>
        /// Every sink is passed to the base, but only an IProtocolWriter is kept as listener.
        /// </summary>
        public ScpFileTransfer(Object sink, Object context) : base(sink, context)
        {
            if (sink is IProtocolWriter)
            {
                _listener = (IProtocolWriter) sink;
            }
            InitState();
		}

		/// <summary>
		/// Restores option defaults and per-transfer state, then closes and drops all three
		/// streams, including ones the caller supplied, ignoring IOException from Close. Afterwards
		/// it sets the base flags and UTF-8 encoding. Both the constructor and Reset run it.
		/// </summary>
		private void InitState()
		{
			_currentAction = ActionNone;
			_channel = null;
            _remotePath = "";
            _remoteFile = "";
            _localFile = "";
			_interrupted = false;
			_fileSize = -1;
			_currentLocalFile = "";
			_currentFileName = "";
			_currentRemotePath = "";
			_bytesReceived = 0L;
			_fileMode = "0600";
            _directoryPermissions = "0700";
            _overwrite = false;
			_receivingFile = false;
			_responseBuffer = new ByteBuffer();
			_recursive = false;
			_channelOpen = false;
			_ignoreWarning = true;
			_serverResponseWindow = 20;
			_lastModifiedTime = 0;
			_lastAccessedTime = 0;
			_preserveFileTime = true;

			if (_downloadStream != null)
			{
				try
				{
					_downloadStream.Close();
				}
				catch (System.IO.IOException)
				{
				}
				_downloadStream = null;
			}

			if (_outputStream != null)
			{
				try
				{
					_outputStream.Close();
				}
				catch (System.IO.IOException)
				{
				}
				_outputStream = null;
			}

			if (_uploadStream != null)
			{
				try
				{
					_uploadStream.Close();
				}
				catch (System.IO.IOException)
				{
				}
				_uploadStream = null;
			}

			SetChannelFlag(true);
			SetSessionFlag(true);
			SetEncoding("UTF-8");
		}

		// Set another event sink.
		public override void AttachListener(object sink)
		{
			if (sink is IProtocolWriter)
			{
				_listener = (IProtocolWriter) sink;
			}
			base.AttachListener(sink);
		}

		/// <summary>
		/// Takes a raw action id; 0 requests cancellation instead of starting anything.
		/// </summary>
		public void StartAction(int action)
		{
			PerformAction(action);
        }

        /// <summary>
        /// Returns the running action id, 0 when idle.
        /// </summary>
        public int GetState()
        {
            return _currentAction;
        }

		public bool IsIdle()
		{
			return _currentAction == ActionNone;
		}

		public void SetLocalFile(string value)
		{
			_localFile = value;
		}

		public string GetLocalFile()
		{
			return _localFile;
		}

		public string GetRemotePath()
		{
			return _remotePath;
		}

		public void SetRemotePath(string value)
		{
			_remotePath = value;
		}

		public void SetRemoteFile(string value)
		{
			_remoteFile = value;
		}

		public string GetRemoteFile()
		{
			return _remoteFile;
		}

		public bool IsOverwrite()
		{
			return _overwrite;
		}

		public void SetOverwrite(bool value)
		{
			_overwrite = value;
		}

		public string GetFileMode()
		{
			return _fileMode;
		}

		/// <summary>
		/// Null is stored as empty. The text goes into C records unchanged, so "0644" yields a
		/// header like "C0644 12 a.txt". Each received file's mode replaces it during a download.
		/// </summary>
		public void SetFileMode(string value)
		{
			_fileMode = (value != null?value:"");
		}

		// Reset operation
		public override void Reset()
		{
			base.Reset();
			this.InitState();
		}

		public void StartConnect()
		{
			PerformAction(ActionConnect);
		}

		public void StartDownload()
		{
			PerformAction(ActionDownload);
		}

		public void StartUpload()
		{
			PerformAction(ActionUpload);
		}

		public override void Cancel()
		{
            PerformAction(ActionNone);
		}

		protected internal override void Disconnect()
		{
			PerformAction(ActionDisconnect);
		}

		public void SetDownloadStream(FileSystem.ByteStream stream)
		{
			_downloadStream = stream;
		}

		public void SetUploadStream(FileSystem.ByteStream stream)
		{
			_uploadStream = stream;
		}

		/// <summary>
		/// Handles the options named below and passes any other name to the base. A bare name reads
		/// the value as text, with bools as True or False. A name with a value sets it and returns
		/// empty. LastModifiedTime and LastAccessedTime match only as bare names, so setting them
		/// goes down the chain to the base.
		/// </summary>
		protected internal override string ProcessOption(ConfigItem item)
		{
			if (item.NameEquals("RecursiveMode"))
			{
				if (item.IsBareName()) // get property
				{
					return _recursive.ToString() ?? "";
                }else{
					_recursive = item.GetBoolValue(); // set property
				}
			}
            else if (item.NameEquals("DirectoryPermissions"))
            {
                if (item.IsBareName()) // get property
                {
                    return _directoryPermissions;
                }
                else
                {
                    _directoryPermissions = item.GetValue(); // set property
                }
            }
			else if (item.NameEquals("IgnoreWarning"))
			{
				if (item.IsBareName()) // get property
				{
					return _ignoreWarning.ToString() ?? "";
				}
				else
				{
					_ignoreWarning = item.GetBoolValue(); // set property
				}
			}
			else if (item.NameEquals("ServerResponseWindow"))
			{
				if (item.IsBareName()) // get property
				{
					return _serverResponseWindow.ToString() ?? "";
				}
				else
				{
					// Values below 20 make WaitForServer do no passes.
					_serverResponseWindow = item.GetIntValue(); // set property
				}
			}
			else if (item.NameEquals("LastModifiedTime") && item.IsBareName()) // get property
			{
				return FormatTime(_lastModifiedTime);
			}
			else if (item.NameEquals("LastAccessedTime") && item.IsBareName()) // get property
			{
				return FormatTime(_lastAccessedTime);
			}
			else if (item.NameEquals("PreserveFileTime"))
			{
				if (item.IsBareName()) // get property
				{
					return _preserveFileTime.ToString() ?? "";
				}
				else // set property
				{
					_preserveFileTime = item.GetBoolValue();
				}
			}
			else
			{
				return base.ProcessOption(item);
			}
			return "";
		}

		// Stop operation
		internal override void CancelInternal()
		{
			lock (SyncRoot)
			{
				if (_interrupted)
				{
					return;
				}
				_interrupted = true;
				if ((object) GetWorkerThread() == (object) PlatformUtil.CurrentThread())
				{
					return;
				}
				PlatformUtil.PulseAll(SyncRoot);
			}
			// The wait runs outside the lock so the worker can take SyncRoot to finish its action.
			while (IsTransferring())
			{
				DoEvents();
			}
		}

		private bool IsTransferring()
		{
			lock (SyncRoot)
			{
				return _currentAction == ActionDownload || _currentAction == ActionUpload;
			}
		}

		// Check if operation needs to be interrupted
		private void CheckInterrupted()
		{
			lock (SyncRoot)
			{
				if (_interrupted)
				{
					throw new QuicException(ErrorNotInitialized, "Interrupted.");
				}
			}
		}

		/// <summary>
		/// Pumps events a fixed number of times: 20 gives one pass, 100 gives five, 10 gives none.
		/// </summary>
		private void WaitForServer()
		{
			for (int i = 0; i < (_serverResponseWindow / 20); i++)
			{
				DoEvents();
			}
		}

		/// <summary>
		/// Runs one action on the calling thread; while any action is running, another start throws
		/// busy. QuicException errors are stored with SetLastError. Whatever happens, EndAction
		/// runs, the previous state returns and ThrowPendingErrors is called under the lock.
		/// </summary>
		private void PerformAction(int action)
		{
			int previousAction = _currentAction;

			// ActionNone is never stored as an action. It only requests cancellation of the
			// current one, outside the lock, which the worker needs to end.
			if (action == ActionNone) // special action: interrupt the current operation
			{
				CancelInternal();
				return;
			}

			lock (SyncRoot)
			{
				if (_currentAction != ActionNone)
				{
					throw new QuicException(143, "Busy performing current action.");
				}
				// Download and upload connect first when not connected. The nested call runs while
				// this thread holds the reentrant lock and sees the idle state, which it restores
				// when done. It must come before _currentAction is set, or it would see this
				// action and throw busy.
				if (!(action == ActionDisconnect || action == ActionConnect || IsConnected()))
				{
					StartAction(ActionConnect);
				}

				_currentAction = action;
				// Clears a cancel left over from an earlier action so it cannot stop this one.
				_interrupted = false;
			}
			UpdateState();

			try
			{
				switch (action)
				{
					case ActionDisconnect: // disconnect
						// Any open SCP channel is closed before the base disconnects or
						// reconnects.
						this.CloseSession();
						base.Disconnect();
						UpdateState();
						break;

					case ActionConnect: // connect
						this.CloseSession();
						base.Connect();
						UpdateState();
						break;

					case ActionDownload: // download file(s)
						this.Download();
						break;

					case ActionUpload: // upload file(s)
						this.Upload();
						break;

				}
			}
			catch (QuicException ex)
			{
				SetLastError(ex);
			}
			finally
			{
				this.EndAction();
				lock (SyncRoot)
				{
					_currentAction = previousAction;
					ThrowPendingErrors();
				}
			}
		}

		/// <summary>
		/// Closes any previous channel, opens a session channel and runs scp through an exec
		/// request. For example, arguments "-t /data/a.txt" run "scp -t /data/a.txt". _channelOpen
		/// is set only after the request is sent.
		/// </summary>
		private void StartScpSession(string arguments)
		{
			this.CloseSession(); // Make sure that there are no active sessions running

			// Start SCP session
			_channel = OpenChannel("session");
			string command = "scp " + arguments;
			LogInfo("SCP command: " + command);
            SendChannelRequest(_channel, "exec", command);
			_channelOpen = true;
		}

		private void EndScpSession()
		{
			// End SCP session
			this.CloseSession();
		}

		/// <summary>
		/// Sends the entries of one local directory into the remote directory the SCP sink is
		/// currently in. Files whose names match pattern go through UploadFile. Subdirectories are
		/// sent only in recursive mode, wrapped in D and E records, and the same pattern applies at
		/// every level. Cancel and timeout are checked before each entry.
		/// </summary>
		private void UploadDirectory(string pattern, string localDir, string remoteDir)
		{
			// An empty local directory means the current directory.
			if (localDir.Equals(""))
			{
				localDir = ".";
			}

			FileHandle directory = null;
            string [] names;
			try
			{
				directory = new FileHandle(localDir).CloneFile();
			}
			catch (System.IO.IOException ex)
			{
                string message = "Cannot open LocalFile: " + QuicException.Describe(ex);
				// An unreadable directory is reported and skipped rather than thrown, so the
				// caller's loop goes on.
				this.ReportFileError(ErrorBufferTooSmall, message, localDir, "", remoteDir);
				return;
			}
            names = directory.ListNames();

            // A null listing ends this directory without error.
            if (names == null)
			{
				return ; // Invalid directory or empty (nothing to upload).
			}
            for (int i = 0; i < names.Length; i++)
			{
				string name = names[i];
				this.CheckInterrupted();
				this.CheckTimeout(ActionDisconnect);

				// Each side keeps its own separator; for example, on a backslash system localDir
				// "C:\src", remoteDir "/dst" and name "a.txt" give "C:\src\a.txt" and
				// "/dst/a.txt".
				string localPath = AppendSeparator(localDir, LocalSeparator) + name;
				string remotePath = AppendSeparator(remoteDir, '/') + name;

				try
				{
                    FileHandle entry = new FileHandle(localPath);
					if (entry.IsDirectory()) // recursively upload sub directories
					{
						if (_recursive)
						{
							string[] modes = new string[] { _directoryPermissions };
							this.ReportFileStart(ActionNone, localPath, "", remotePath, modes);
							// D record with mode, size 0 and the bare name, e.g. "D0700 0 sub";
							// the E record sent after the recursion leaves that remote directory
							// again.
							string header = "D" + modes[0] + " 0 " + name + "\n";
							SendBytes(_channel, StringUtil.GetBytes(header));
							this.UploadDirectory(pattern, localPath, remotePath);
							header = "E" + "\n";
							SendBytes(_channel, StringUtil.GetBytes(header));
							this.ReportFileDone(ActionNone, localPath, "", remotePath);
						}
					}
					else if (WildcardMatcher.IsMatchIgnoreCase(name, pattern, !('/' == LocalSeparator)))
					{
						this.UploadFile(localPath, remotePath);
					}
				}
				catch (QuicException ex)
				{
					// A server disconnect ends the whole upload; any other error is reported for
					// this entry and the loop continues.
					if (ex.GetCode() == ErrorDisconnected) // server disconnect
					{
						throw ex;
					}
					this.ReportFileError(ex.GetCode(), ex.GetMessage(), localPath, name, remoteDir);
				}
			}
		}

		/// <summary>
		/// Opens the local file and reads its time for the T record, then sends it under the last
		/// component of remotePath. The reader is closed on every path, ignoring close errors.
		/// </summary>
		private void UploadFile(string localPath, string remotePath)
		{
            FileHandle file = new FileHandle(localPath);
			if (!file.Exists())
			{
				throw new QuicException(ErrorCryptoFailure, "Could not open file \"" + localPath + "\".");
			}

			ByteStream input = null;
			try
			{
				input = new FileReader(localPath);
			}
			catch (System.IO.IOException ex)
			{
				string message = "Cannot open LocalFile: " + QuicException.Describe(ex);
				throw new QuicException(ErrorBufferTooSmall, message);
			}

			try
			{
				this.UpdateFileTime(localPath, true);
				// For example, remotePath "/dst/a.txt" gives file name "a.txt" and directory
				// "/dst".
				this.SendFile(input, localPath, GetFileName(remotePath), GetDirectory(remotePath), file.Size);
			}
			finally
			{
				try
				{
					input.Close();
				}
				catch (System.IO.IOException)
				{
				}
			}
		}

		/// <summary>
		/// Sends one file to the SCP sink: an optional T record, a C record, exactly length bytes,
		/// then a zero byte, reading a reply after each step. A 1 or 2 status byte makes
		/// ReadResponse throw, and a plain text line in place of a status is thrown as
		/// ErrorProtocol.
		/// </summary>
		private void SendFile(ByteStream source, string localPath, string fileName, string remoteDir, long length)
		{
            string[] modes = new string[] { _fileMode };
            this.ReportFileStart(ActionNone, localPath, fileName, remoteDir, modes); // File transfer start event.

			if (_preserveFileTime)
			{
				// For example, times 100 and 200 give "T100 0 200 0".
				string timeHeader = "T" + _lastModifiedTime.ToString() + " 0 " + _lastAccessedTime.ToString() + " 0\n";
				SendBytes(_channel, StringUtil.GetBytes(timeHeader));
				string timeResponse = this.ReadResponse();
				if (!IsEmpty(timeResponse))
				{
					throw new QuicException(ErrorProtocol, "SCP protocol error. " + timeResponse + ".");
				}
			}

			// For example, mode "0600", length 1234 and name "a.txt" give "C0600 1234 a.txt".
			string fileHeader = "C" + modes[ActionNone] + " " + length.ToString() + " " + fileName + "\n";
			SendBytes(_channel, StringUtil.GetBytes(fileHeader));
			string response = ReadResponse();

			if (!IsEmpty(response))
			{
				throw new QuicException(ErrorProtocol, "SCP protocol error. " + response + ".");
			}

			try
			{
				long sent = 0L;
				this.WaitForServer();
				this.ResetTimer(ActionNone);
				while (sent < length)
				{
					if (!IsConnected())
					{
						string message = "Encountered error while waiting for packet: server disconnected.";
						throw new QuicException(ErrorDisconnected, message);
					}
					// Each chunk first polls queued server bytes without blocking, so an error the
					// server sends mid-upload is thrown instead of surfacing only at the end.
					this.CheckServerResponse();
					this.CheckInterrupted();
					this.ThrowPendingErrors();
					byte[] buffer = new byte[1024];
					int count = source.Read(buffer, 0, buffer.Length);
					// A source shorter than the announced length ends the upload with an error.
					if (count <= 0)
					{
						throw new System.IO.EndOfStreamException("Unexpected end of LocalFile.");
					}
					WriteBytes(_channel, buffer, 0, count);
					this.ResetTimer(ActionNone);
					sent += (long) count;
					// With full 1024-byte reads this pumps events every 256 chunks (256 KiB); a
					// short read moves sent off those multiples.
					if (sent % 262144L == 0L)
					{
						this.DoEvents();
					}
					byte[] chunk = StringUtil.CopyRange(buffer, 0, count);
					// Percent is truncated, e.g. 512 of 2048 bytes gives 25; a zero length would
					// give -1, but then the loop sends nothing.
					int percent = length != 0L?(int) ((double) sent / (double) length * 100d):-1;
					this.ReportProgress(ActionNone, localPath, fileName, remoteDir, sent, percent, chunk);
				}
				ReportFileDone(ActionNone, localPath, fileName, remoteDir); // File transfer succeeded event.
				// The zero byte ends the file data; the server's status for the file is read after
				// it.
				SendBytes(_channel, AckBytes);
				this.ReadResponse();
			}
			catch (System.IO.IOException ex)
            {
                string message = "Cannot read file: " + QuicException.Describe(ex);
				throw new QuicException(ErrorCryptoFailure, message);
			}
			catch (QuicException ex)
			{
				// Takes off one status line that is still queued, without waiting on a closed
				// channel; if it is an error status, that error is thrown instead of this one.
				this.ReadResponseLine(true);
				throw ex;
			}
		}

		/// <summary>
		/// Checks setup, then sends one of three things: the caller's upload stream as one file, a
		/// directory or wildcard from LocalFile through UploadDirectory, or a single local file.
		/// The whole upload holds SyncRoot, and the SCP session is closed on every exit.
		/// </summary>
		private void Upload()
		{
			lock (SyncRoot)
			{
				if (IsEmpty(_remoteFile) && IsEmpty(_remotePath))
				{
					string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
					throw new QuicException(ErrorSetupMissing, message);
				}
                if (_uploadStream == null && IsEmpty(_localFile))
                {
                    string message = "You must set LocalFile or UploadStream before attempting to upload.";
                    throw new QuicException(ErrorSetupMissing, message);
                }

				string remote;
				// For example, RemotePath "/data" and RemoteFile "a.txt" give "/data/a.txt"; an
				// empty RemotePath leaves only the file name.
				remote = AppendSeparator(_remotePath, '/') + _remoteFile;
				bool isDirectory = false;

				// Sink flags: -t, then p when times are preserved and r when recursive, e.g. "-tp
				// " or "-tpr ".
				string command = "-t" + (_preserveFileTime?"p":"") + (_recursive? "r " : " ");

                try
                {
					if (_uploadStream != null)
					{
						this.StartScpSession(command + QuoteName(remote));

						try
						{
							long length = 0L;
							try
							{
								// A stream whose length cannot be read is sent with length 0, so
								// no data follows its C record.
								length = _uploadStream.GetLength();
							}
							catch (System.IO.IOException)
							{
							}
							this.UpdateFileTime("", true);
							this.SendFile(_uploadStream, "", GetFileName(remote), GetDirectory(remote), length);
						}
						finally
						{
							if (CloseStreamAfterTransfer)
							{
								try
								{
									_uploadStream.Close();
								}
								catch (System.IO.IOException)
								{
								}
							}
						}
					}
					else
					{
						string localDir = "";
						string pattern = "*";
                
						// A wildcard splits LocalFile into directory and pattern, e.g.
						// "C:\docs\*.txt" gives "C:\docs" and "*.txt"; a plain directory keeps
						// pattern "*".
						if (HasWildcard(_localFile))
						{
							isDirectory = true;
							localDir = GetDirectory(_localFile);
							pattern = GetFileName(_localFile);
						}
						else
						{
                            FileHandle local = new FileHandle(_localFile);
							if (local.IsDirectory())
							{
								isDirectory = true;
								localDir = _localFile;
							}
						}

						if (isDirectory)
						{
							// Directory uploads drop RemoteFile and target the remote directory,
							// e.g. "/data/a.txt" becomes "/data"; the scp target gets a trailing
							// slash.
							remote = GetDirectory(remote);
							this.StartScpSession(command + QuoteName(AppendSeparator(remote, '/')));
							this.UploadDirectory(pattern, localDir, remote);
							return ; // directory uploaded.
						}

						this.StartScpSession(command + QuoteName(remote));
                        this.UploadFile(_localFile, remote);
					}
				}
                finally
                {
					this.EndScpSession();
				}
			}
		}

		/// <summary>
		/// Runs scp in source mode and handles its records until the channel closes. T stores
		/// times, D creates a local directory and pushes its name, E pops it, and C receives one
		/// file, whose bytes arrive through OnDataReceived while this loop pumps events. Per-file
		/// errors are only reported when several files are expected and thrown otherwise.
		/// </summary>
		private void Download()
		{
			lock (SyncRoot)
			{
				if (_downloadStream == null && IsEmpty(_localFile))
				{
					string message = "You must set LocalFile or DownloadStream before attempting to download.";
					throw new QuicException(ErrorSetupMissing, message);
				}
				if (IsEmpty(_remoteFile) && IsEmpty(_remotePath))
				{
					string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
					throw new QuicException(ErrorSetupMissing, message);
				}

				string remote;

				remote = AppendSeparator(_remotePath, '/') + _remoteFile;

				// Source flags, e.g. "-fp " or "-fpr ".
				string command = "-f" + (_preserveFileTime? "p" : "") + (_recursive? "r " : " ");

				// Several files may come when recursive or when the remote path has a wildcard.
				bool multiple = _recursive || HasWildcard(remote);

				this.StartScpSession(command + QuoteName(remote));

				// An error already recorded is thrown before the first zero byte, which tells the
				// source to start sending.
				this.HandleError(LastError, "", "", "", false);
				SendBytes(_channel, AckBytes);

				try
				{
                    // Stack of names from D records; BuildPath turns it into the current local and
                    // remote paths.
                    FileSystem.ObjectList directories = new FileSystem.ObjectList();

                    while (IsConnected() && _channelOpen)
					{
						// Per-file state is cleared before each record so values from the previous
						// file cannot carry over.
						_currentLocalFile = "";
						_currentFileName = "";
						_currentRemotePath = "";
						_fileSize = -1;
						_receivingFile = false;
						_bytesReceived = 0L;
						_writeError = null;
						LastError = null;

						string line = "";
						// A zero status byte reads as "", so blank results are skipped until a
						// record line arrives or the channel closes.
						while (IsEmpty(line) && _channelOpen)
						{
							try
							{
								line = ReadResponse();
							}
							catch (QuicException ex)
							{
								// Remote errors become warnings when IgnoreWarning is set and several files are transferred.
								this.HandleError(ex, "", "", "", _ignoreWarning & multiple && ex.GetCode() == ErrorRemote);
							}
						}

						// Once the channel has closed, one queued line is drained and the loop
						// ends; an error in it is handled as above.
						if (!_channelOpen)
						{
							try
							{
								ReadResponseLine(true);
								break;
							}
							catch (QuicException ex)
							{
								// Remote errors become warnings when IgnoreWarning is set and several files are transferred.
								HandleError(ex, "", "", "", _ignoreWarning & multiple && ex.GetCode() == ErrorRemote);
								break;
							}
						}

						this.HandleError(LastError, "", "", "", false);
						// Takes the first two numbers. For "T100 0 200 0": 100 becomes the
						// modified time, and 0 fills the access slot but leaves it 0. Then 200
						// replaces it, and the last 0 finds both set and stops. Tokens that do not
						// parse are skipped.
						if (line.StartsWith("T", System.StringComparison.Ordinal))
						{
							FileSystem.Tokenizer tokens = new FileSystem.Tokenizer(StringUtil.SubstringFrom(line, 1), " ", false);
							_lastModifiedTime = 0;
							_lastAccessedTime = 0;
							while (tokens.HasMoreTokens())
							{
								string token = tokens.NextToken();
								if (token.Trim().Length != 0)
								{
									try
									{
										if (_lastModifiedTime == 0)
										{
											_lastModifiedTime = int.Parse(token);
										}
										else if (_lastAccessedTime == 0)
										{
											_lastAccessedTime = int.Parse(token);
										}
										else
										{
											break;
										}
									}
									catch (System.Exception)
									{
									}
								}
							}
							SendBytes(_channel, AckBytes);
						}
						else if (line.StartsWith("E", System.StringComparison.Ordinal))
						{
							// Reports the directory at the top of the stack as done, then pops it.
							_currentRemotePath = BuildPath(GetDirectory(remote), directories, '/');
							_currentLocalFile = BuildPath(_localFile, directories, LocalSeparator);
							this.ReportFileDone(ActionDisconnect, _currentLocalFile, "", _currentRemotePath);
                            directories.RemoveAt(directories.Count - 1);
							SendBytes(_channel, AckBytes);
						}
						else
						{
							// Splits at the first two spaces. For example, "C0644 1234 my
							// file.txt" gives mode "0644", size 1234 and name "my file.txt"; the
							// name is the whole rest, spaces included.
							string trimmed = line.Trim();
							int space = trimmed.IndexOf(' ');
							string mode = StringUtil.SubstringRange(trimmed, 1, space);
							string rest = StringUtil.SubstringFrom(trimmed, space + 1);
							space = rest.IndexOf(' ');
							long size = StringUtil.ParseLong(StringUtil.SubstringRange(rest, 0, space), 10);
							string name = StringUtil.SubstringFrom(rest, space + 1);
							// D and C names must be a single component other than "." or ".." and
							// contain neither separator; otherwise ErrorProtocol is thrown before
							// any path is built from them.
							if ((line.StartsWith("D", System.StringComparison.Ordinal) || line.StartsWith("C", System.StringComparison.Ordinal)) && !IsPlainEntryName(name))
							{
								string error = "SCP protocol error. Unexpected file name \"" + name + "\".";
								HandleError(new QuicException(ErrorProtocol, error), "", "", "", false);
							}
							if (line.StartsWith("D", System.StringComparison.Ordinal))
							{
                                directories.Add(name);
								_currentRemotePath = BuildPath(GetDirectory(remote), directories, '/');
								_currentLocalFile = BuildPath(_localFile, directories, LocalSeparator);
								// The received mode replaces DirectoryPermissions.
								_directoryPermissions = mode;
								this.ReportFileStart(ActionDisconnect, _currentLocalFile, "", _currentRemotePath, new string[] {mode});
                                FileHandle dir = new FileHandle(_currentLocalFile);
								dir.Mkdirs();
								SendBytes(_channel, AckBytes);
								continue ;
							}
							else if (line.StartsWith("C", System.StringComparison.Ordinal))
							{
								_currentRemotePath = BuildPath(GetDirectory(remote), directories, '/');
								_currentFileName = name;
								bool localIsDirectory = false;
								// A single file goes to LocalFile itself unless that is a
								// directory. Several files, or a directory target, get the file
								// name appended. For example, LocalFile "C:\dl" with stack ["sub"]
								// and name "a.txt" gives "C:\dl\sub\a.txt".
								if (!multiple)
								{
									_currentLocalFile = _localFile;
                                    localIsDirectory = new FileHandle(_currentLocalFile).IsDirectory();
								}

								if (multiple | localIsDirectory)
								{
									_currentLocalFile = BuildPath(_localFile, directories, LocalSeparator) + _currentFileName;
								}

								this.ReportFileStart(ActionDisconnect, _currentLocalFile, _currentFileName, _currentRemotePath, new string[] {mode});
								_fileSize = size;
								_fileMode = mode;
							}
							else
							{
								// Any other first letter is a protocol error and is thrown.
								string error = "SCP protocol error. " + StringUtil.SubstringFrom(line, 1);
								HandleError(new QuicException(ErrorProtocol, error), "", "", "", false);
								continue ;
							}

							this.CheckInterrupted();
                            bool ownsStream = false;

							_outputStream = _downloadStream;
							if (_outputStream == null)
							{
                                FileHandle target = new FileHandle(_currentLocalFile);
								// When several files are expected, an existing file without
								// Overwrite is reported and refused to the server with a warning
								// line; otherwise HandleError throws before the line is sent.
								if (!_overwrite && target.Exists())
								{
									string error = "Cannot download file: LocalFile exists and Overwrite is set to false.";
									this.HandleError(new QuicException(ErrorOverwriteDenied, error), _currentLocalFile, _currentFileName, _currentRemotePath, multiple);
									SendError(error);
									continue ;
								}

								try
								{
									_outputStream = new LocalFileWriter(_currentLocalFile, !_overwrite);
								}
								catch (System.IO.IOException ex)
								{
									string error = "Cannot create file: " + QuicException.Describe(ex);
									// A file that cannot be created is handled the same way:
									// reported and refused when several files are expected, thrown
									// otherwise.
									this.HandleError(new QuicException(ErrorTimeout, error), "", "", "", multiple);
									SendError(error);
									continue ;
								}
                                ownsStream = true;
							}

							try
							{
								_receivingFile = true;
								// The zero byte asks the source for the data. The loop then waits
								// until OnDataReceived has taken _fileSize bytes or an error is
								// recorded.
								SendBytes(_channel, AckBytes);
								while (_receivingFile && LastError == null)
								{
									DoEvents();
									if (!IsConnected())
									{
										string message = "Encountered error while waiting for packet: server disconnected.";
										throw new QuicException(ErrorDisconnected, message);
									}
									this.CheckInterrupted();
									if (this.HandleError(LastError, _currentLocalFile, _currentFileName, _currentRemotePath, multiple))
									{
										break;
									}
								}
								// Acknowledges the end of the file, also after a local write
								// failure.
								SendBytes(_channel, AckBytes);
								if (_writeError == null)
								{
									this.ReportFileDone(ActionDisconnect, _currentLocalFile, _currentFileName, _currentRemotePath); // File download succeeded event.
								}
							}
							catch (QuicException ex)
							{
								// A failure while waiting is kept in LastError; code 201 is
								// rethrown after cleanup, and other codes are cleared at the next
								// record.
								LastError = ex;
							}
							finally
							{
								_receivingFile = false;
								// Flush and close happen even on error; a caller's stream is
								// flushed but left open.
								if (_outputStream != null)
								{
									try
									{
										_outputStream.Flush();
									}
									catch (System.IO.IOException)
									{
									}
									if (ownsStream)
									{
										try
										{
											_outputStream.Close();
										}
										catch (System.IO.IOException)
										{
										}
									}
									_outputStream = null;
								}
							}

							// Applies the time from the last T record, only when PreserveFileTime
							// is set.
							this.UpdateFileTime(_currentLocalFile, false);
							// A failed write of the local file is thrown, or only reported when
							// more than one file is expected.
							this.HandleError(_writeError, _currentLocalFile, _currentFileName, _currentRemotePath, multiple);
							if (LastError != null && LastError.GetCode() == 201)
							{
								throw LastError;
							}
						}
					}

					if (_downloadStream != null && CloseStreamAfterTransfer)
					{
						try
						{
							_downloadStream.Close();
						}
						catch (System.IO.IOException)
						{
						}
					}
				}
				finally
				{
					this.EndScpSession();
				}
			}
		}

		/// <summary>
		/// Closes the SCP channel if there is one, swallowing every exception.
		/// </summary>
		private void CloseSession()
		{
			try
			{
				if (_channel != null)
				{
					this.CloseChannel(_channel);
				}
			}
			catch (System.Exception)
			{
			}
			finally
			{
				_channel = null;
			}
		}

		/// <summary>
		/// Sends an SCP warning line: byte 1, the text and a line feed, so "x" goes out as 01 'x'
		/// 0A.
		/// </summary>
		private void SendError(string message)
		{
            ByteBuffer buffer = new ByteBuffer();
			buffer.AppendByte(1);
			buffer.AppendText(message);
            buffer.Append(ConfigurableProvider.LineFeedBytes);
            SendBytes(_channel, buffer.ToArray());
		}

		private string ReadResponse()
		{
			return this.ReadResponseLine(false);
		}

		/// <summary>
		/// Takes the next SCP reply from _responseBuffer, pumping events under the lock until one
		/// is complete. A leading 0 byte is removed and gives "". A leading 1 or 2 with a full line
		/// throws ErrorRemote or ErrorProtocol. Any other line is returned without its line feed.
		/// Without drain it waits while the channel is open and throws ErrorDisconnected if the
		/// connection drops. With drain it makes one pass even on a closed channel.
		/// </summary>
		private string ReadResponseLine(bool drain)
		{
			string result = ""; // acumulate data

			while (_channelOpen | drain)
			{
				lock (SyncRoot)
				{
					DoEvents();
					if (_responseBuffer.GetLength() > 0)
					{
						int end = -1;
						if (_responseBuffer.ByteAt(ActionNone) == ActionNone)
						{
							_responseBuffer.RemoveRange(ActionNone, ActionDisconnect);
							break;
						}
						else if (_responseBuffer.ByteAt(ActionNone) == ActionDisconnect || _responseBuffer.ByteAt(ActionNone) == ActionConnect)
						{
                            end = _responseBuffer.FindIndex(ConfigurableProvider.LineFeedBytes);
							if (end > 0)
							{
                                // For example, bytes 01 "no such file" 0A throw ErrorRemote with
                                // "no such file" and remove all of them.
                                string message = StringUtil.GetString(_responseBuffer.Slice(ActionDisconnect, end));
								int code = _responseBuffer.ByteAt(ActionNone) == ActionDisconnect ? ErrorRemote : ErrorProtocol;
								_responseBuffer.RemoveRange(ActionNone, end + 1);
								throw new QuicException(code, message);
							}
						}
						else // plain response line
						{
                            end = _responseBuffer.FindIndex(ConfigurableProvider.LineFeedBytes);
							if (end > 0)
							{
								result = StringUtil.GetString(_responseBuffer.Slice(ActionNone, end));
								_responseBuffer.RemoveRange(ActionNone, end + 1);
								break;
							}
						}
					}
				}
				if (drain)
				{
					return result;
				}
				if (!IsConnected())
				{
					string message = "Encountered error while waiting for packet: server disconnected.";
					throw new QuicException(ErrorDisconnected, message);
				}
			}
			return result;
		}

		/// <summary>
		/// Non-blocking form of ReadResponseLine used between upload chunks: it pumps no events,
		/// drops a 0 byte or a plain line, and throws on a complete 1 or 2 status line. Incomplete
		/// lines stay queued.
		/// </summary>
		private void CheckServerResponse()
		{
			if (_responseBuffer.GetLength() > 0)
			{
				int end = -1;
				if (_responseBuffer.ByteAt(ActionNone) == ActionNone)
				{
					_responseBuffer.RemoveRange(ActionNone, 1);
					return ;
				}
				else if (_responseBuffer.ByteAt(ActionNone) == ActionDisconnect || _responseBuffer.ByteAt(ActionNone) == ActionConnect)
				{
					end = _responseBuffer.FindIndex(ConfigurableProvider.LineFeedBytes);
					if (end > 0)
					{
						string message = StringUtil.GetString(_responseBuffer.Slice(ActionDisconnect, end));
						int code = _responseBuffer.ByteAt(ActionNone) == ActionDisconnect ? ErrorRemote : ErrorProtocol;
						_responseBuffer.RemoveRange(ActionNone, end + 1);
						throw new QuicException(code, message);
					}
				}
				else // plain response line
				{
					end = _responseBuffer.FindIndex(ConfigurableProvider.LineFeedBytes);
					if (end > 0)
					{
						_responseBuffer.RemoveRange(ActionNone, end + 1);
					}
				}
			}
		}

		/// <summary>
		/// Returns false for null. Otherwise it reports the error for the given paths and returns
		/// true when reportOnly is set, or throws it.
		/// </summary>
		private bool HandleError(QuicException error, string localPath, string fileName, string remotePath, bool reportOnly)
		{
			if (error != null)
			{
				if (reportOnly)
				{
					this.ReportFileError(error.GetCode(), error.GetMessage(), localPath, fileName, remotePath);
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
		/// Seconds are widened to long before multiplying to milliseconds, so large values do not
		/// overflow int, then formatted as month/day/year with 24-hour time.
		/// </summary>
		private string FormatTime(int seconds)
		{
            DateParser time = new DateParser((long) seconds * (long) 1000);
			return time.Format("MM/dd/yyyy HH:mm:ss");
		}

		/// <summary>
		/// With read set, it fills both times for an upload's T record, or leaves them 0 when times
		/// are not preserved. Otherwise it stamps a downloaded file's modification time from the
		/// last T record.
		/// </summary>
		private void UpdateFileTime(string path, bool read)
		{
            if (read)
			{
				_lastModifiedTime = _lastAccessedTime = 0;
                if (_preserveFileTime)
				{
					if (new FileHandle(path).Exists())
					{
                        FileHandle file = new FileHandle(path);
						// Milliseconds are truncated to whole seconds, e.g. 1500 ms gives 1, and
						// the access time is set to the same value.
						_lastModifiedTime = (int) (file.GetLastModified() / 1000L);
						_lastAccessedTime = _lastModifiedTime;
					}
					else
					{
                        DateParser now = new DateParser();
						_lastModifiedTime = (int) (now.GetTime() / 1000L);
						_lastAccessedTime = _lastModifiedTime;
					}
				}
			}
			else
			{
				try
				{
                    if (_preserveFileTime)
                    {
                        long modified = (long)_lastModifiedTime * 1000L;
                        new FileHandle(path).SetLastModified(modified);
                    }
				}
				catch (System.Exception)
				{
					// A failure to set the time is reported as ErrorFileTime and does not stop the
					// download.
					ReportFailure(ErrorFileTime, "Failed to set the file time.(file:" + path + ")");
				}
			}
		}

		/// <summary>
		/// Runs for every channel data packet. While a download is receiving a file, bytes go to
		/// the output stream, up to the announced size. All other data is queued in _responseBuffer
		/// for the reply readers.
		/// </summary>
		protected internal override void OnDataReceived(SshChannel channel, ByteBuffer3 packet)
		{
            byte[] data = packet.ReadBlob(); // data received
			if (_currentAction == ActionDownload && _receivingFile)
			{
				try
				{
					// For example, size 1500 with 1024 received and a 1000-byte packet writes 476
					// bytes, reports 100 percent and ends the wait.
					int count = (int) System.Math.Min(_fileSize - _bytesReceived, data.Length);
					_bytesReceived += count;
					if (_outputStream != null && _writeError == null)
					{
						_outputStream.Write(data, 0, count);
					}
                    data = StringUtil.CopyRange(data, 0, count);
					int percent = _fileSize != 0L?(int) ((double) _bytesReceived / (double) _fileSize * 100d):-1;
                    this.ReportProgress(ActionDisconnect, _currentLocalFile, _currentFileName, _currentRemotePath, _bytesReceived, percent, data);
					if (_bytesReceived >= _fileSize)
					{
						_receivingFile = false; // On entire file received, stop waiting
					}
				}
				catch (System.IO.IOException ex)
				{
					string message = "Cannot write LocalFile: " + QuicException.Describe(ex);
					// The write failure is kept rather than thrown. This runs in the data callback;
					// the rest of the file's data is still read, so that it is not taken for
					// protocol lines, and the download loop then raises the error.
					_writeError = new QuicException(ErrorBadState, message);
					// After the failure the remaining file bytes are still counted but not
					// written, and receiving stops once the size is reached.
					_receivingFile = _bytesReceived < _fileSize;
				}
			}
			else if (data.Length != 0)
			{
                _responseBuffer.Append(data); // Not in download mode, or not receiving file data yet,
						// data waits in buffer
			}
		}

		/// <summary>
		/// True for null or a zero-length string.
		/// </summary>
		private static bool IsEmpty(string value)
		{
			return value == null || !(value.Length > 0);
		}

		/// <summary>
		/// True only for a non-empty name other than "." or ".." that contains neither '/' nor the
		/// local separator.
		/// </summary>
		private static bool IsPlainEntryName(string name)
		{
			if (IsEmpty(name) || name.Equals(".") || name.Equals(".."))
			{
				return false;
			}
			return name.IndexOf('/') < 0 && name.IndexOf(LocalSeparator) < 0;
		}

		/// <summary>
		/// Appends each stack entry plus the separator, e.g. root "/data" with ["a","b"] and '/'
		/// gives "/data/a/b/"; an empty root gives "a/b/".
		/// </summary>
		private static string BuildPath(string root, FileSystem.ObjectList parts, char separator)
		{
			root = AppendSeparator(root, separator);
			for (int i = 0; i < parts.Count; i++)
			{
				root = root + (string) parts[i] + separator;
			}
			return root;
		}

		/// <summary>
		/// Either separator counts as already present: "/data/" stays, "/data" becomes "/data/",
		/// and an empty or null path gives "".
		/// </summary>
		private static string AppendSeparator(string path, char separator)
		{
			if (IsEmpty(path))
			{
				return ""; // Ensure that string has trailing slash (or backslash)
			}
			char last = path[path.Length - 1];
			if (last == LocalSeparator || last == '/')
			{
				return path;
			}
			return path + separator;
		}

		/// <summary>
		/// Quotes only names with a space or backslash that are not already quoted, e.g. "my file"
		/// becomes "\"my file\""; null and empty come back unchanged.
		/// </summary>
		private static string QuoteName(string name)
		{
			if (IsEmpty(name))
			{
				return name; // place quotes around name if needed
			}
			if (name[0] == '"' && name[name.Length - 1] == '"')
			{
				return name;
			}
			if (name.IndexOf(' ') < 0 && name.IndexOf('\\') < 0)
			{
				return name;
			}
			return "\"" + name + "\"";
		}

		/// <summary>
		/// True if the path contains '?', '*' or '&lt;'.
		/// </summary>
		public static bool HasWildcard(string path)
		{
            for (int i = 0; i < path.Length; i++)
			{
				char c = path[i];
				if (c == '?' || c == '*' || c == '<')
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Index of the later of the last '/' and the last '\', or -1 if there is neither.
		/// </summary>
		private static int LastSeparatorIndex(string path)
		{
            int backslash = path.LastIndexOf('\\');
			int slash = path.LastIndexOf('/');
			if (backslash > slash)
			{
				slash = backslash;
			}
			return slash;
		}

		/// <summary>
		/// For example, "/a" gives "/", "file" gives "", "C:\x" gives "C:\", and "/a/b" gives "/a".
		/// </summary>
		private static string GetDirectory(string path)
		{
			int index = LastSeparatorIndex(path);
			if (index == 0) // UNIX root
			{
				return StringUtil.SubstringRange(path, 0, ActionDisconnect); // include slash
			}
			if (index == -1) // no path
			{
				return ""; // current directory, no path
			}
			if (index > 1 && path[index - 1] == ':') // WinNT root
			{
				return StringUtil.SubstringRange(path, 0, index + 1); // include backslash
			}
			return StringUtil.SubstringRange(path, 0, index);
		}

		/// <summary>
		/// Text after the last separator, e.g. "/dst/a.txt" gives "a.txt"; a path without
		/// separators is returned whole.
		/// </summary>
		private static string GetFileName(string path)
		{
			int index = LastSeparatorIndex(path);
			if (index == -1)
			{
				return path;
			}
			return StringUtil.SubstringFrom(path, index + 1);
		}

		/// <summary>
		/// Clearing the flag ends the download loop and ReadResponseLine's wait.
		/// </summary>
		protected internal override void OnChannelClosed(SshChannel channel)
		{
			_channelOpen = false;
		}

		protected internal override void OnChannelEof(SshChannel channel)
		{
			_channelOpen = false;
		}

		/// <summary>
		/// The Report methods below only forward to the listener when one is set.
		/// </summary>
		public override void ReportStatus(int code, string message)
		{
			if (_listener != null)
			{
				_listener.WriteStatus(code, message);
			}
		}

		public override void ReportFileEntry(string entry, int code, string text, string extra)
		{
			if (_listener != null)
			{
				_listener.WriteRecord(entry, code, text);
			}
		}

		public override void ReportWarning(int code, string message)
		{
			if (_listener != null)
			{
				_listener.WriteCode(code, message);
			}
		}

		public void ReportFileDone(int direction, string localPath, string fileName, string remotePath)
		{
			if (_listener != null)
			{
				_listener.WriteHeader(direction, localPath, fileName, remotePath);
			}
		}

		/// <summary>
		/// Routed as a file error with empty paths.
		/// </summary>
		public override void ReportFailure(int code, string message)
		{
			this.ReportFileError(code, message, "", "", "");
		}

		public void ReportFileError(int code, string message, string localPath, string fileName, string remotePath)
		{
			if (_listener != null)
			{
				_listener.WriteEntry(code, message, localPath, fileName, remotePath);
			}
		}

		public void ReportFileStart(int direction, string localPath, string fileName, string remotePath, string[] modes)
		{
			if (_listener != null)
			{
				_listener.WriteEntryList(direction, localPath, fileName, remotePath, modes);
			}
		}

		public void ReportProgress(int direction, string localPath, string fileName, string remotePath, long bytes, int percent, byte[] data)
		{
			if (_listener != null)
			{
				_listener.WriteChunk(direction, localPath, fileName, remotePath, bytes, percent, data);
			}
		}

        /// <summary>
        /// A single zero byte, SCP's OK status, sent as acknowledgement and as the end-of-data
        /// marker after a file.
        /// </summary>
        private static byte[] AckBytes = new byte[1];
        /// <summary>
        /// Separator of the local file system; remote paths in this class are built with '/'.
        /// </summary>
        private static char LocalSeparator = FileHandle.SeparatorChar;
    }
}
