/*
 * Runs one SCP transfer over an SSH channel, receiving files for a download or sending them for an
 * upload. BuildScpCommand or SetCommand sets the remote scp command line, which Execute hands to
 * the context under the name exec. ReceiveFiles parses the server's T, D, C and E lines and
 * finishes files whose bytes OnDataReceived writes. SendFiles queues local files and directory
 * markers, then streams them. Both are step machines over _XyB, with _cXC naming the active
 * direction. With _z9b set, each call advances one pass and ReportProgress re-enters; otherwise
 * the call loops to the end.
 */
using System;

namespace Certificates {
	/// <summary>
	/// Summary description for SCPCommand.
	/// </summary>
	internal class ScpCommand : ChannelBase {
		/// <summary>
		/// Step values for _XyB and _cXC. StepAwaitingResponse and StepReadingResponse are both 1.
		/// The code also uses StepReady and StepReadingResponse as the plain numbers 0 and 1 for
		/// list indexes, string offsets, lengths and the SCP warning byte, so changing any value
		/// here also changes those uses.
		/// </summary>
		public const int StepReady = 0;
		public const int StepAwaitingResponse = 1;
		public const int StepReadingResponse = 1;
		public const int StepParsingMessage = 2;
		public const int StepOpeningFile = 3;
		public const int StepTransferring = 4;
		public const int StepCompleted = 5;
		/// <summary>
		/// A single zero byte: the SCP acknowledgement sent after each accepted header and at the
		/// start of a download.
		/// </summary>
		private static byte[] _ackByte = new byte[1];
		/// <summary>
		/// Separator of the local file system; AppendSeparator and IsPlainName check it alongside
		/// '/'.
		/// </summary>
		private static char _localSeparator = FileSystem.FileHandle.SeparatorChar;
		private const char RemoteSeparator = '/';
		private bool _overwrite;                        // whether we delete existing file upon download
		private bool _recursive;                        // whether the paths are recursive (-r option)
		private bool _preserveTimes;                    // whether to preserve modification time (-p option)
		/// <summary>
		/// Set only when StepOpeningFile opened the local file itself. Only then is the writer
		/// passed to _5LA at the end of a file, so a caller-supplied input stream stays open.
		/// </summary>
		private bool _ownsWriteStream;
		private bool _ignoreErrors = true;
		/// <summary>
		/// Set once a C header is accepted and the writer is ready. OnDataReceived writes packets
		/// to the file only while it is set, and clears it once _fileSize bytes have arrived.
		/// </summary>
		private bool _receivingData;
		/// <summary>
		/// Read by SendFiles as a count of _Zsc._cU() calls after each file header, taken as value
		/// / 20 rounded down. The default 20 gives one call, and values below 20 give none.
		/// </summary>
		private int _transferWindow = 20;
		/// <summary>
		/// Seconds, either parsed from a T line or read from a local file; in T parsing, 0 marks
		/// the slot as not yet filled.
		/// </summary>
		private int _modifiedTime; // time of last data modification
		private int _accessTime; // time of last access.

		private long _bytesTransferred;
		/// <summary>
		/// Stays -1 until a C header or a queued item supplies a size.
		/// </summary>
		private long _fileSize = -1;

		private string _command = "";                             // command string that client gets
		private string _remoteDirectory = "";                  // remote repository for recursive mode...
		private string _remoteFile = "";                    // remote file to be copied
		private string _localFile = "";                    // local file to be copied
		private string _currentLocalPath = "";                              // local file to write data to
		private string _currentFileName = "";                            // name to be used by protocol for transferring
		private string _currentRemotePath = "";                              // path used in protocol (for saving files)
		private string _serverMessage = "";                      // used to hold contents from server
		private string _fileMode = "0600";                          // file permissions of current file
		private string _directoryMode = "0700";                          // permissions of directories

		private FileSystem.ByteStream _inputStream = null;
		private FileSystem.ByteStream _outputStream = null;
		private FileSystem.ByteStream _writeStream = null;

		/// <summary>
		/// Bytes from OnDataReceived that are not file content: acknowledgement bytes, error lines
		/// and header lines. ReadResponse and ProcessResponses consume them from the front.
		/// </summary>
		private ByteBuffer _responseBuffer = new ByteBuffer();
		/// <summary>
		/// TransferItem entries, processed from index 0. The queue is null between uploads, and a
		/// non-null queue makes SendFiles resume instead of rebuilding it.
		/// </summary>
		private FileSystem.ObjectList _uploadQueue = null;
		/// <summary>
		/// Directory names from D lines, with the innermost last. BuildPath joins them under the
		/// base paths, and each E line removes the last one.
		/// </summary>
		private FileSystem.ObjectList _directoryStack = new FileSystem.ObjectList();

		public ScpCommand(string name) : base(name) {
		}
		public void SetOverwrite(bool value) {
			_overwrite = value;
		}
		public void SetRecursive(bool value) {
			_recursive = value;
		}
		public void SetIgnoreErrors(bool value) {
			_ignoreErrors = value;
		}
		public void SetPreserveTimes(bool value) {
			_preserveTimes = value;
		}
		public void SetTransferWindow(int value) {
			_transferWindow = value;
		}
		public void SetCommand(string value) {
			_command = value;
		}
		/// <summary>
		/// Sets the remote repository.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetLocalDirectory(string value) {
			_remoteDirectory = value;
		}
		/// <summary>
		/// Sets the remote file.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetFileName(string value) {
			_remoteFile = value;
		}
		/// <summary>
		/// Sets the local file.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetRemotePath(string value) {
			_localFile = value;
		}
		/// <summary>
		/// Sets the file mode.  This is the file mode (e.g. r+w+x) that should be given to a file
		/// Once downloaded.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetFileMode(string value) {
			_fileMode = value;
		}
		/// <summary>
		/// Sets the mode for directories written to the remote drive via SCP.  This is set a la UNIX
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetDirectoryMode(string value) {
			_directoryMode = value;
		}
		/// <summary>
		/// Sets the input stream.  This is the stream we are to write data to for a local file.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetInputStream(FileSystem.ByteStream value) {
			_inputStream = value;
		}
		/// <summary>
		/// Sets the output stream.  This is the stream we are to read data from for a local file.
		/// </summary>
		/// <param name="value">The value to be set.</param>
		public void SetOutputStream(FileSystem.ByteStream value) {
			_outputStream = value;
		}
		public bool GetOverwrite() {
			return _overwrite;
		}
		public bool IsRecursive() {
			return _recursive;
		}
		public bool GetIgnoreErrors() {
			return _ignoreErrors;
		}
		public bool GetPreserveTimes() {
			return _preserveTimes;
		}
		public int GetTransferWindow() {
			return _transferWindow;
		}
		public string GetCommand() {
			return _command;
		}
		public string FormatModifiedTime() {
			return FormatTime(_modifiedTime);
		}
		public string FormatAccessTime() {
			return FormatTime(_accessTime);
		}
		public string GetLocalDirectory() {
			return _remoteDirectory;
		}
		public string GetFileName() {
			return _remoteFile;
		}
		public string GetRemotePath() {
			return _localFile;
		}
		public string GetFileMode() {
			return _fileMode;
		}
		public string GetDirectoryMode() {
			return _directoryMode;
		}
		public FileSystem.ByteStream GetInputStream() {
			return _inputStream;
		}
		public FileSystem.ByteStream GetOutputStream() {
			return _outputStream;
		}
		/// <summary>
		/// Creates the command string in standard SCP format
		/// </summary>
		/// <param name="download">Whether the file to be copied is remote (download), or local (upload)</param>
		public void BuildScpCommand(bool download) {
			// Example: directory data and file a.txt, downloaded with times preserved and
			// recursion, give options "-fpr " and the command scp -fpr data/a.txt. SCP's -f asks
			// the remote scp to send and -t asks it to receive.
			string remotePath = AppendSeparator(_remoteDirectory, '/') + _remoteFile;
			string options = (download ? "-f" : "-t") + (_preserveTimes ? "p" : "") + (_recursive ? "r " : " ");
			// An upload read from local files with a wildcard or directory source sends several
			// files, so the remote target becomes the directory part of the path with a trailing
			// '/'.
			if (!download && _outputStream == null) {
				if (HasWildcards(_localFile) || new FileSystem.FileHandle(_localFile).IsDirectory()) {
					remotePath = AppendSeparator(GetDirectoryPart(remotePath), '/');
				}
			}
			_command = "scp " + options + QuoteIfNeeded(remotePath);
		}
		#region IClonable Members

		/// <summary>
		/// Restores the values of a new instance with fresh buffers so another transfer can run.
		/// Stream fields are only dropped, not closed, here.
		/// </summary>
		public override void Reset() {
			_overwrite = false;
			_recursive = false;
			_ignoreErrors = true;
			_preserveTimes = false;
			_ownsWriteStream = false;
			_receivingData = false;
			_transferWindow = 20;
			_modifiedTime = 0;
			_accessTime = 0;
			_fileSize = -1;
			_bytesTransferred = 0;
			_command = "";
			_remoteDirectory = "";
			_remoteFile = "";
			_localFile = "";
			_currentLocalPath = "";
			_currentFileName = "";
			_currentRemotePath = "";
			_serverMessage = "";
			_fileMode = "0600";
			_directoryMode = "0700";
			_inputStream = null;
			_outputStream = null;
			_writeStream = null;
			_responseBuffer = new ByteBuffer();
			_directoryStack = new FileSystem.ObjectList();
		}
		/// <summary>
		/// Copies the settings and stream fields of another ScpCommand, but not per-file progress,
		/// the response buffer, the directory stack or the upload queue. A source of any other
		/// ChannelBase type fails the cast with InvalidCastException.
		/// </summary>
		public override void CopyFrom(ChannelBase source) {
			_overwrite = ((ScpCommand)source)._overwrite;
			_recursive = ((ScpCommand)source)._recursive;
			_ignoreErrors = ((ScpCommand)source)._ignoreErrors;
			_preserveTimes = ((ScpCommand)source)._preserveTimes;
			_transferWindow = ((ScpCommand)source)._transferWindow;
			_command = ((ScpCommand)source)._command;
			_remoteDirectory = ((ScpCommand)source)._remoteDirectory;
			_remoteFile = ((ScpCommand)source)._remoteFile;
			_localFile = ((ScpCommand)source)._localFile;
			_directoryMode = ((ScpCommand)source)._directoryMode;
			_fileMode = ((ScpCommand)source)._fileMode;
			_inputStream = ((ScpCommand)source)._inputStream;
			_outputStream = ((ScpCommand)source)._outputStream;
			_writeStream = ((ScpCommand)source)._writeStream;
		}

		#endregion
		/// <summary>
		/// Acts only when _z9b is set. It re-enters ReceiveFiles when _cXC is 1 and SendFiles when
		/// it is 2, so each call advances the active transfer by one loop pass.
		/// </summary>
		public override void ReportProgress() {
			if (_z9b) {
				if (_cXC == StepReadingResponse) {
					ReceiveFiles();
				}
				else if (_cXC == StepParsingMessage) {
					SendFiles();
				}
			}
		}
		/// <summary>
		/// Sends whatever _command holds, so BuildScpCommand or SetCommand must run first. The
		/// command is logged through _Zsc and handed to the context under the name exec.
		/// </summary>
		public override void Execute(CommandContext context) {
			base.Execute(context);
			_Zsc._kHC("SCP command: " + GetCommand());
			context._HvC(this, "exec", GetCommand());
		}
		/// <summary>
		/// remotePath is only used to derive directory parts for reports. multipleFiles is true for
		/// a recursive copy or a wildcard path, and it turns per-file failures from exceptions into
		/// reports so the remaining files continue.
		/// </summary>
		public string ReceiveFiles() {
			string remotePath = AppendSeparator(_remoteDirectory, '/') + _remoteFile;
			bool multipleFiles = _recursive || HasWildcards(remotePath);
			// Runs on the first call only: clears leftover directory names and the stored error,
			// marks the download active in _cXC, and sends the zero byte that tells the remote scp
			// to start sending.
			if (_cXC == StepReady) {
				_directoryStack.Clear();
				_cXC = StepReadingResponse;
				_bLc = null;
				if (_z9b) {
					_KY = _Zsc._LCd();
				}
				_7Ec(_ackByte);
			}
			bool nonBlocking;
			CngException error;
			// With _z9b clear, this loop runs until the transfer ends; with it set, one pass runs
			// per call and ReportProgress drives the next.
			do {
				if (_Zsc != null && !_Zsc._QAC() || _xpB() || _Zsc._nCB()) {
					break;
				}
				// Once an error is stored, the loop calls _dlb(), pumps _Zsc._cU() until _xpB()
				// holds, and then stops.
				if (_bLc != null) {
					_dlb();
					while (!_xpB()) {
						_Zsc._cU();
					}
					break;
				}
				try {
					switch (_XyB) {
					// Per-file reset before the next server line; every current-file field returns
					// to its empty value.
					case StepReady:
						_ownsWriteStream = false;
						_receivingData = false;
						_fileSize = -1;
						_bytesTransferred = 0;
						_currentLocalPath = "";
						_currentFileName = "";
						_currentRemotePath = "";
						_serverMessage = "";
						_XyB = StepReadingResponse;
						break;
					case StepReadingResponse:
						try {
							_serverMessage = ReadResponse(false);
						}
						catch (CngException readError) {
							// A warning line (1104, from a leading byte 1) is only reported and
							// skipped when errors are ignored and several files are being copied.
							// Any other failure is rethrown with the same code and message, and
							// the outer catch ends the transfer.
							if (_ignoreErrors && multipleFiles && readError._iTB() == 1104) {
								if (_Zsc != null)
									_Zsc._wYB(_KY, readError._iTB(), readError._Lpb());
							}
							else {
								throw new CngException(readError._iTB(), readError._Lpb());
							}
						}
						// ReadResponse returns "" for an acknowledgement. When _fwA holds for the
						// message, the step stays at reading and the next pass reads again.
						if (ByteArrayHelper._fwA(_serverMessage)) {
							break;
						}

						if (_xpB()) // must read response, but ignore results (other than socket failure)
						{
							try {
								ReadResponse(true);
								break;
							}
							catch (CngException readError) {
								if (_ignoreErrors && multipleFiles && readError._iTB() == 1104) {
									_Zsc._wYB(_KY, readError._iTB(), readError._Lpb());
								}
								else {
									throw new CngException(readError._iTB(), readError._Lpb());
								}
								break;
							}
						}
						_XyB = StepParsingMessage;
						goto case StepParsingMessage;
					case StepParsingMessage:
						// T line, for example T100 0 200 0. The 100 fills _modifiedTime. The next
						// 0 parses as 0 and so leaves _accessTime free. The 200 fills it, and the
						// last token stops the loop. Unparsable tokens are skipped.
						if (_serverMessage.StartsWith("T", StringComparison.Ordinal)) {
							FileSystem.Tokenizer tokens = new FileSystem.Tokenizer(ByteArrayHelper._40C(_serverMessage, 1), " ", false);
							_modifiedTime = 0;
							_accessTime = 0;
							while (tokens._MYb()) {
								string token = tokens._Y1B();
								if (token.Trim().Length == 0) {
									continue;
								}
								try {
									if (_modifiedTime == 0)
										_modifiedTime = int.Parse(token);
									else if (_accessTime == 0)
										_accessTime = int.Parse(token);
									else
										break;
								}
								catch (Exception) {
								}
							}
							// After the acknowledgement the step returns to StepReady, so the C or
							// D line that follows is read next.
							_7Ec(_ackByte);
							_XyB = StepReady;
							goto case StepReady;
						}
						else if (_serverMessage.StartsWith("E", StringComparison.Ordinal)) {
							_currentRemotePath = BuildPath(
									GetDirectoryPart(remotePath),
									_directoryStack, '/');
							_currentLocalPath = BuildPath(
								_localFile, _directoryStack,
								_localSeparator);
							_Zsc._L5c(_KY, StepAwaitingResponse, _currentLocalPath, "", _currentRemotePath);
							_directoryStack.RemoveAt(_directoryStack.Count - 1);
							_7Ec(_ackByte);
							_XyB = StepReady;
							goto case StepReady;
						}
						else {
							// C and D lines carry mode, size and name, split at the first two
							// spaces, as in C0644 1024 notes.txt. Any later spaces stay part of
							// the name.
							string line = _serverMessage.Trim();
							int space = line.IndexOf(' ');
							string mode = ByteArrayHelper._YRc(line, StepReadingResponse, space);
							string rest = ByteArrayHelper._40C(line, space + 1);

							space = rest.IndexOf(' ');
							long size = ByteArrayHelper._2jA(ByteArrayHelper._YRc(rest, StepReady, space), 10);
							string name = ByteArrayHelper._40C(rest, space + 1);
							// A server-supplied name must be one plain component: not empty, . or
							// .., and free of '/', '\' and the local separator. This keeps every
							// created path below _localFile; any other name fails with 1103.
							if ((_serverMessage.StartsWith("D", StringComparison.Ordinal) ||
								_serverMessage.StartsWith("C", StringComparison.Ordinal)) && !IsPlainName(name)) {
								throw new CngException(1103, "SCP protocol error. Invalid file name: " + name);
							}
							// D line: the directory is pushed, its mode is kept in _directoryMode,
							// it is created locally with its parents by Mkdirs, and then it is
							// acknowledged.
							if (_serverMessage.StartsWith("D", StringComparison.Ordinal)) {
								_directoryStack.Add(name);
								_currentRemotePath = BuildPath(GetDirectoryPart(remotePath), _directoryStack, '/');
								_currentLocalPath = BuildPath(_localFile, _directoryStack, _localSeparator);
								_directoryMode = mode;
								_Zsc._duB(_KY, StepAwaitingResponse, _currentLocalPath, "", _currentRemotePath, new string[] { mode });
								FileSystem.FileHandle directory = new FileSystem.FileHandle(_currentLocalPath);
								directory.Mkdirs();
								_7Ec(_ackByte);
								_XyB = StepReady;
								goto case StepReady;
							}
							else if (_serverMessage.StartsWith("C", StringComparison.Ordinal)) {
								// the default is to save at remote path into the same folder local one is located
								_currentRemotePath = BuildPath(GetDirectoryPart(remotePath), _directoryStack, '/');
								_currentFileName = name;
								bool isDirectory = false;
								// A single-file download writes to _localFile unless that is an
								// existing directory. Several files, or a directory target, go to
								// the stacked subfolders under _localFile plus the server's name.
								// Example with '\': out, stack a and b, and name x.txt give
								// out\a\b\x.txt.
								if (!multipleFiles) {
									_currentLocalPath = _localFile;
									isDirectory = new FileSystem.FileHandle(_currentLocalPath).IsDirectory();
								}
								if (multipleFiles || isDirectory) {
									_currentLocalPath = BuildPath(_localFile, _directoryStack, _localSeparator) + _currentFileName;
								}
								_Zsc._duB(_KY, StepAwaitingResponse, _currentLocalPath, _currentFileName, _currentRemotePath, new string[] { mode });
								_fileSize = size;
								_fileMode = mode;
							}
							else {
								// Any other leading letter is a protocol error that carries the
								// rest of the line.
								throw new CngException(1103, "SCP protocol error. " + ByteArrayHelper._40C(_serverMessage, 1));
							}
						}
						if (_Zsc._nCB()) {
							break;
						}
						_XyB = StepOpeningFile;
						goto case StepOpeningFile;
					case StepOpeningFile:
						// A caller-supplied input stream takes the data of every file in place of
						// a local file, and it is not marked as owned.
						_writeStream = _inputStream;
						if (_writeStream == null) {
							FileSystem.FileHandle localFile = new FileSystem.FileHandle(_currentLocalPath);
							// An existing file without overwrite, or a failed create, is reported
							// and answered with a warning line instead of the acknowledgement when
							// several files are copied. For a single file, the code throws before
							// sending and the transfer ends.
							if (!_overwrite && localFile.Exists()) {
								string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
								if (multipleFiles) {
									_Zsc._wYB(_KY, 1102, message);
								}
								else {
									throw new CngException(1102, message);
								}
								SendError(message);
								_XyB = StepReady;
								goto case StepReady;
							}
							try {
								_writeStream = new FileSystem.LocalFileWriter(_currentLocalPath, !_overwrite);
							}
							catch (System.IO.IOException ioError) {
								string message = "Cannot create file: " + CngException._brA(ioError);
								if (multipleFiles) {
									_Zsc._wYB(_KY, 306, message);
								}
								else {
									throw new CngException(306, message);
								}
								SendError(message);
								_XyB = StepReady;
								goto case StepReady;
							}
							_ownsWriteStream = true;
						}
						// Only now is the acknowledgement sent, which starts the file data that
						// OnDataReceived writes.
						_receivingData = true;
						_7Ec(_ackByte);
						_XyB = StepTransferring;
						goto case StepTransferring;
					// Pumps _Zsc._cU() each pass until OnDataReceived clears _receivingData or an
					// error is stored. The final acknowledgement is then sent and the file is
					// finished.
					case StepTransferring:
						_Zsc._cU();
						if (!_Zsc._QAC()) {
							string message = "Encountered error while waiting for packet: server disconnected.";
							throw new CngException(1001, message);
						}
						if (!_receivingData || _bLc != null) {
							_7Ec(_ackByte);
							_Zsc._L5c(_KY, StepAwaitingResponse, _currentLocalPath, _currentFileName, _currentRemotePath);
							_XyB = StepCompleted;
						}
						break;
					case StepCompleted:
						lock (_Ej) {
							if (_writeStream != null) {
								try {
									_writeStream._TC();
								}
								catch (System.IO.IOException ioError) {
									string message = "Cannot write LocalFile: " + CngException._brA(ioError);
									_Zsc._wYB(_KY, 304, message);
									if (_bLc == null)
										_bLc = new CngException(304, message);
								}
								if (_ownsWriteStream) {
									try {
										_writeStream._5LA();
									}
									catch (System.IO.IOException) {
									}
								}
								_writeStream = null;
							}
						}
						UpdateFileTimes(_currentLocalPath, false);
						_XyB = StepReady;
						continue;
					}
				}
				catch (Exception ex) {
					if (ex is CngException) {
						_bLc = (CngException)ex;
					}
					else {
						_bLc = new CngException(ex);
					}
					_Zsc._wYB(_KY, _bLc._iTB(), _bLc._Lpb());
					_XyB = StepCompleted;
				}
				// Finishing a file happens under the lock OnDataReceived also takes. The writer
				// gets _TC(), and a failure there becomes 304 if no error is stored yet. Only an
				// owned writer goes to _5LA, and file times are applied afterwards.
				if (_XyB == StepCompleted) {
					lock (_Ej) {
						if (_writeStream != null) {
							try {
								_writeStream._TC();
							}
							catch (System.IO.IOException ioError) {
								string message = "Cannot write LocalFile: " + CngException._brA(ioError);
								_Zsc._wYB(_KY, 304, message);
								if (_bLc == null)
									_bLc = new CngException(304, message);
							}
							if (_ownsWriteStream) {
								try {
									_writeStream._5LA();
								}
								catch (System.IO.IOException) {
								}
							}
							_writeStream = null;
						}
					}
					UpdateFileTimes(_currentLocalPath, false);
					_XyB = StepReady;
				}
			} while (!_z9b);
			// Once _xpB() holds, the download is wound up. The input stream goes to _5LA only when
			// _Zsc._cHc() holds, and _cXC returns to StepReady so ReportProgress stops
			// re-entering. In non-blocking mode the result is reported with code 0 when no error
			// was stored; blocking callers get the stored error thrown.
			nonBlocking = _z9b;
			error = _bLc;
			if (_xpB()) {
				if (_inputStream != null && _Zsc != null && _Zsc._cHc()) {
					try {
						_inputStream._5LA();
					}
					catch (System.IO.IOException) {
					}
				}
				_cXC = StepReady;
				if (nonBlocking) {
					int code = error != null ? error._iTB() : StepReady;
					string text = error != null ? error._Lpb() : "";
					_Zsc._yjc(_KY, code, text, _localFile, _remoteFile, _remoteDirectory);
				}
				_RPb();
			}
			if (!nonBlocking && error != null) {
				throw error;
			}
			return _KY;
		}
		/// <summary>
		/// The first call builds the queue. Every call then works on the item at index 0, so D
		/// markers, files and E markers go out in queue order.
		/// </summary>
		public string SendFiles() {
			if (_uploadQueue == null) {
				string remotePath = AppendSeparator(_remoteDirectory, '/') + _remoteFile;
				bool isDirectory = false;
				_cXC = StepParsingMessage;
				_bLc = null;
				if (_z9b) {
					_KY = _Zsc._LCd();
				}
				_uploadQueue = new FileSystem.ObjectList();
				// A caller-supplied output stream is sent as one file named after the last part of
				// the remote path. Its size comes from _nfb(), and a failure there is ignored.
				if (_outputStream != null) {
					TransferItem item = new TransferItem();
					item._9uB = _outputStream;
					try {
						item._GGb = _outputStream._nfb();
					}
					catch (System.IO.IOException) {
					}
					UpdateFileTimes("", true);
					item._GxB = "";
					item._xM = GetFileNamePart(remotePath);
					item._Szc = GetDirectoryPart(remotePath);
					item._Tb = _Zsc._cHc();
					_uploadQueue.Add(item);
				}
				else {
					// A wildcard source sends matching files from its directory, a directory
					// source sends all its files (pattern *), and anything else is queued as one
					// file. Directory sources target the directory part of the remote path.
					string localDirectory = "";
					string pattern = "*";
					if (HasWildcards(_localFile)) {
						isDirectory = true;
						localDirectory = GetDirectoryPart(_localFile);
						pattern = GetFileNamePart(_localFile);
					}
					else {
						FileSystem.FileHandle localFile = new FileSystem.FileHandle(_localFile);
						// determine whether given a directory or file name
						if (localFile.IsDirectory()) {
							isDirectory = true;
							localDirectory = _localFile;
						}
					}
					if (isDirectory) {
						remotePath = GetDirectoryPart(remotePath);
						QueueDirectory(pattern, localDirectory, remotePath);
					}
					else {
						QueueFile(_localFile, remotePath);
					}
				}
			}
			do {
				if (_uploadQueue.Count == 0 || _Zsc._nCB()) {
					break;
				}
				TransferItem current = (TransferItem)_uploadQueue[StepReady];
				try {
					// Once an error is stored, every remaining item rethrows it here and is
					// dropped through the catch below. The queue therefore drains, with the error
					// reported once per item.
					if (_bLc != null) {
						throw _bLc;
					}
					switch (_XyB) {
					case StepReady:
						_fileSize = current._GGb;
						_bytesTransferred = 0;
						_XyB = StepReadingResponse;
						break;
					case StepReadingResponse:
						// Markers from QueueDirectory have a name in _JQB: a D line with
						// _directoryMode and size 0 when entering, and a bare E line when leaving.
						// No reply is read here; those acknowledgements stay in _responseBuffer
						// until a later ReadResponse or ProcessResponses removes them.
						if (current._JQB.Length > 0) {
							string header = "";
							if (current._EgB) {
								string[] modes = { _directoryMode };
								_Zsc._duB(_KY, StepReady, current._GxB, "", current._xM, modes);
								header = "D" + modes[0] + " 0 " + current._JQB + LineEndings.LineFeed;
								_7Ec(ByteArrayHelper._aVC(header));
							}
							else {
								header = "E" + LineEndings.LineFeed;
								_7Ec(ByteArrayHelper._aVC(header));
								_Zsc._L5c(_KY, StepReady, current._GxB, "", current._xM);
							}
							_XyB = StepCompleted;
						}
						else {
							UpdateFileTimes(current._GxB, true);
							string[] modes = { _fileMode };
							_Zsc._duB(_KY, StepReady, current._GxB, current._xM, current._Szc, modes);
							// With times preserved, a T line with the file's seconds and zero
							// microseconds goes out first and must be acknowledged. The C header
							// with mode, size and name follows. A reply other than the
							// acknowledgement is protocol error 1103.
							if (_preserveTimes) {
								string times = "T" + _modifiedTime + " 0 " + _accessTime + " 0\n";
								_7Ec(ByteArrayHelper._aVC(times));
								string response = "";
								response = ReadResponse(false);
								if (!ByteArrayHelper._fwA(response)) {
									throw new CngException(1103, "SCP protocol error. " + response + ".");
								}
							}
							string header = "C" + modes[0] + " " + current._GGb + " " + current._xM +
									LineEndings.LineFeed;
							_7Ec(ByteArrayHelper._aVC(header));
							string reply = "";
							reply = ReadResponse(false);
							if (!ByteArrayHelper._fwA(reply)) {
								throw new CngException(1103, "SCP protocol error. " + reply + ".");
							}
							for (int i = 0; i < (_transferWindow / 20); i++) {
								_Zsc._cU();
							}
							_Zsc._jHB(StepReady);
							_bytesTransferred = 0;
							_XyB = StepTransferring;
							goto case StepTransferring;
						}
						break;
					// Each pass first checks _responseBuffer for an error line, then reads up to
					// 1024 bytes and passes them to _q4C. A read of 0 or less before _fileSize
					// bytes have gone out raises EndOfStreamException.
					case StepTransferring:
						if (!_Zsc._QAC()) {
							string message = "Encountered error while waiting for packet: server disconnected.";
							throw new CngException(1001, message);
						}
						try {
							ProcessResponses();
						}
						catch (CngException responseError) {
							throw new CngException(responseError._iTB(), responseError._Lpb());
						}
						if (!_Zsc._nCB()) {
							byte[] buffer = new byte[1024];
							int len = 0;
							try {
								// Read failures and an early end of the stream end the transfer
								// with an error.
								len = current._9uB._yzb(buffer, StepReady, buffer.Length);
							}
							catch (Exception readError) {
								throw new CngException(readError);
							}
							if (len <= 0 && _bytesTransferred < _fileSize) {
								throw new System.IO.EndOfStreamException("Unexpected end of LocalFile.");
							}
							if (len >= 0) {
								_q4C(buffer, StepReady, len);
								_Zsc._jHB(StepReady);
								_bytesTransferred += len;
								// Only an exact multiple of 262144 triggers ReportProgress, for
								// example after 256 full 1024-byte reads. Shorter reads can step
								// past every multiple.
								if ((_bytesTransferred % (262144)) == 0) // 256kb
								{
									ReportProgress();
								}
								byte[] bufferCopy = ByteArrayHelper._xgA(buffer, StepReady, (int)len);
								// Percent sent, truncated: 512 of 2048 gives 25. A zero-size file
								// reports -1.
								int percent = _fileSize != 0 ? (int)(((double)_bytesTransferred / (double)_fileSize) * 100f) : -1;
								_Zsc._3XA(_KY, StepReady, current._GxB, current._xM, current._Szc, _bytesTransferred,
									percent, bufferCopy);
								// When the full size has been sent, the end is reported, the zero
								// byte ends the data, and the remote acknowledgement is awaited. A
								// zero-size file gets here on its first 0-byte read.
								if (_XyB == StepTransferring && _bytesTransferred >= _fileSize) {
									_Zsc._L5c(_KY, StepReady, current._GxB, current._xM, current._Szc);
									_7Ec(_ackByte);
									ReadResponse(false);
									_XyB = StepCompleted;
								}
							}
						}
						break;
					case StepCompleted:
						if (current._Tb) {
							try {
								current._9uB._5LA();
							}
							catch (System.IO.IOException) {
							}
						}
						_uploadQueue.RemoveAt(StepReady);
						if (_uploadQueue.Count == StepReady) {
							_dlb();
							while (!_xpB()) {
								_Zsc._cU();
							}
						}
						_XyB = StepReady;
						break;
					}
				}
				catch (Exception ex) {
					if (ex is CngException) {
						_bLc = (CngException)ex;
					}
					else {
						_bLc = new CngException(ex);
					}
					_Zsc._wYB(_KY, _bLc._iTB(), _bLc._Lpb());
					_XyB = StepCompleted;
				}
				if (_XyB == StepCompleted) {
					if (current._Tb) {
						try {
							current._9uB._5LA();
						}
						catch (System.IO.IOException) {
						}
					}
					_uploadQueue.RemoveAt(StepReady);
					// After the last item, _dlb() is called and _Zsc._cU() is pumped until _xpB()
					// holds, which lets the wind-up below run.
					if (_uploadQueue.Count == StepReady) {
						_dlb();
						while (!_xpB()) {
							_Zsc._cU();
						}
					}
					_XyB = StepReady;
				}
			} while (!_z9b);
			bool nonBlocking = _z9b;
			CngException error = _bLc;
			// The wind-up matches ReceiveFiles but also drops the queue, so the next SendFiles
			// call builds a new one. In non-blocking mode the result goes to _Zsc._BTA.
			if (_xpB()) {
				_cXC = StepReady;
				_uploadQueue = null;

				if (nonBlocking) {
					int code = error != null ? error._iTB() : StepReady;
					string text = error != null ? error._Lpb() : "";
					_Zsc._BTA(_KY, code, text, _localFile, _remoteFile, _remoteDirectory);
				}
				_RPb();
			}
			if (!nonBlocking && error != null) {
				throw error;
			}
			return _KY;
		}
		/// <summary>
		/// Walks a local directory depth-first, queueing files that match pattern. With recursion,
		/// each subdirectory is queued as an enter marker, then its contents, then a leave marker,
		/// so every D line is followed by its files and a matching E. Without recursion,
		/// subdirectories are skipped.
		/// </summary>
		private void QueueDirectory(string pattern, string localDirectory, string remoteDirectory) {
			// An empty directory part, as from a wildcard with no folder, means the current
			// directory.
			if (localDirectory.Equals("")) {
				localDirectory = ".";
			}
			FileSystem.FileHandle directory = null;
			try {
				directory = new FileSystem.FileHandle(localDirectory).CloneFile();
			}
			catch (System.IO.IOException ioError) {
				string message = "Cannot open LocalFile: " + CngException._brA(ioError);
				_Zsc._wYB(_KY, 303, message);
				return;
			}
			// A null listing queues nothing and reports nothing.
			string[] names = directory.ListNames();
			if (names == null) {
				return;
			}
			for (int i = 0; i < names.Length; i++) {
				string name = names[i];
				string localPath = AppendSeparator(localDirectory, _localSeparator) + name;
				string remotePath = AppendSeparator(remoteDirectory, '/') + name;
				try {
					FileSystem.FileHandle entry = new FileSystem.FileHandle(localPath);
					if (entry.IsDirectory()) {
						if (_recursive) {
							TransferItem item = new TransferItem();
							item._GxB = localPath;
							item._xM = remotePath;
							item._JQB = name;
							item._EgB = true;
							_uploadQueue.Add(item);
							QueueDirectory(pattern, localPath, remotePath);
							item = new TransferItem();
							item._GxB = localPath;
							item._xM = remotePath;
							item._JQB = name;
							item._EgB = false;
							_uploadQueue.Add(item);
						}
					}
					else {
						if (WildcardMatcher.IsMatchIgnoreCase(name, pattern,
							_localSeparator != '/')) {
							QueueFile(localPath, remotePath);
						}
					}
				}
				catch (CngException entryError) {
					// Error 1001, used in this class for a server disconnect, aborts the whole
					// walk. Other per-entry errors are reported and the walk continues.
					if (entryError._iTB() == 1001) {
						throw entryError;
					}
					_Zsc._wYB(_KY, entryError._iTB(), entryError._Lpb());
				}
			}
		}
		/// <summary>
		/// Queues one file with its size from the file handle and a reader opened now. A missing
		/// file (305) or one that cannot be opened (303) is reported and skipped, not thrown.
		/// </summary>
		private void QueueFile(string localPath, string remotePath) {
			FileSystem.FileHandle file = new FileSystem.FileHandle(localPath);
			if (!file.Exists()) {
				_Zsc._wYB(_KY, 305, "Could not open file \"" + localPath +
					"\".");
				return;
			}
			FileSystem.ByteStream stream = null;
			try {
				stream = new FileSystem.FileReader(localPath);
			}
			catch (System.IO.IOException ioError) {
				string message = "Cannot open LocalFile: " + CngException._brA(ioError);
				_Zsc._wYB(_KY, 303, message);
				return;
			}
			TransferItem item = new TransferItem();
			item._9uB = stream;
			item._GxB = localPath;
			item._xM = GetFileNamePart(remotePath);
			item._Szc = GetDirectoryPart(remotePath);
			item._GGb = file.Size;
			item._Tb = true;
			_uploadQueue.Add(item);
		}
		/// <summary>
		/// Sends an SCP warning: byte 1, then the message, then a line feed.
		/// </summary>
		private void SendError(string message) {
			ByteBuffer buffer = new ByteBuffer();
			buffer.AppendByte(StepReadingResponse);
			buffer.AppendText(message);
			buffer.Append(LineEndings.LineFeedBytes);
			_7Ec(buffer.ToArray());
		}
		/// <summary>
		/// Pumps _Zsc._cU() under the lock until _responseBuffer starts with a complete reply. A
		/// leading 0 byte is consumed and gives "". A leading 1 or 2 begins an error line, which is
		/// consumed and thrown as 1104 or 1103. Any other complete line, such as a header, is
		/// consumed and returned. With once set, a single pass runs; otherwise a lost connection
		/// throws 1001. When _xpB() already holds and once is false, nothing is read and "" is
		/// returned.
		/// </summary>
		private string ReadResponse(bool once) {
			string response = "";
			while (!_xpB() || once) {
				lock (_Ej) {
					_Zsc._cU();
					if (_responseBuffer.GetLength() > StepReady) {
						int end = -1;
						if (_responseBuffer.ByteAt(StepReady) == 0) {
							_responseBuffer.RemoveRange(StepReady, StepReadingResponse);
							break;
						}
						if (_responseBuffer.ByteAt(StepReady) == StepReadingResponse ||
							_responseBuffer.ByteAt(StepReady) == StepParsingMessage) {
							end = _responseBuffer.FindIndex(LineEndings.LineFeedBytes);
							if (end > StepReady) {
								string message = ByteArrayHelper._gVc(
									_responseBuffer.Slice(StepReadingResponse,
									end));
								int code = _responseBuffer.ByteAt(StepReady) == StepReadingResponse ?
									1104 : 1103;
								_responseBuffer.RemoveRange(StepReady, end + StepReadingResponse);
								throw new CngException(code, message);
							}
						}
						else {
							end = _responseBuffer.FindIndex(LineEndings.LineFeedBytes);
							if (end > StepReady) {
								response = ByteArrayHelper._gVc(_responseBuffer.Slice(StepReady,
									end));
								_responseBuffer.RemoveRange(StepReady, end + StepReadingResponse);
								break;
							}
						}
					}
				}
				if (once) {
					return response;
				}
				if (_Zsc != null && !_Zsc._QAC()) {
					string message = "Encountered error while waiting for packet: server disconnected.";
					throw new CngException(1001, message);
				}
			}
			return response;
		}
		/// <summary>
		/// Non-blocking form of ReadResponse used during uploads. It never pumps and handles only
		/// the front entry: it drops a 0 byte or a complete ordinary line, and throws 1104 or 1103
		/// for a complete warning or error line. An incomplete line waits for a later call.
		/// </summary>
		private void ProcessResponses() {
			if (_responseBuffer.GetLength() > StepReady) {
				int end = -1;
				if (_responseBuffer.ByteAt(StepReady) == 0) {
					_responseBuffer.RemoveRange(StepReady, StepReadingResponse);
					return;
				}
				if (_responseBuffer.ByteAt(StepReady) == StepReadingResponse ||
					_responseBuffer.ByteAt(StepReady) == StepParsingMessage) {
					end = _responseBuffer.FindIndex(LineEndings.LineFeedBytes);
					if (end > StepReady) {
						string message = ByteArrayHelper._gVc(_responseBuffer.Slice(StepReadingResponse, end));
						int code = _responseBuffer.ByteAt(StepReady) == StepReadingResponse ? 1104 : 1103;
						_responseBuffer.RemoveRange(StepReady, end + StepReadingResponse);
						throw new CngException(code, message);
					}
				}
				else {
					end = _responseBuffer.FindIndex(LineEndings.LineFeedBytes);
					if (end > StepReady) {
						_responseBuffer.RemoveRange(StepReady, end + StepReadingResponse);
					}
				}
			}
		}
		/// <summary>
		/// With read set, loads the times to send. They stay 0 unless times are preserved; then
		/// both take the file's last-modified milliseconds / 1000 (1234567 gives 1234), or _aOb() /
		/// 1000 when the path does not exist. Otherwise, it sets the local modified time from
		/// _modifiedTime in milliseconds and reports 1105 on failure.
		/// </summary>
		private void UpdateFileTimes(string path, bool read) {
			if (read) {
				_modifiedTime = _accessTime = StepReady;
				if (_preserveTimes) {
					if (new FileSystem.FileHandle(path).Exists()) {
						FileSystem.FileHandle file = new FileSystem.FileHandle(path);
						_modifiedTime = (int)(file.GetLastModified() / 1000);
						_accessTime = _modifiedTime;
					}
					else {
						_modifiedTime = (int)(new TimeValue()._aOb() / 1000);
						_accessTime = _modifiedTime;
					}
				}
			}
			else {
				try {
					if (_preserveTimes) {
						long modified = (long)_modifiedTime * 1000L;
						new FileSystem.FileHandle(path).SetLastModified(modified);
					}
				}
				catch (Exception) {
					_Zsc._wYB(_KY, 1105, "Failed to set the file time.(file:" + path + ")");
				}
			}
		}
		/// <summary>
		/// During a download's data phase, only the bytes still owed are written: with 90 of 100
		/// done, a 20-byte packet writes 10, ends the file and drops the rest. Outside that phase,
		/// non-empty packets go to _responseBuffer. A write failure stores 304 and ends the data
		/// phase.
		/// </summary>
		public override void OnDataReceived(ByteBuffer3 packet) {
			byte[] data = packet.ReadBlob();
			if (_cXC == StepReadingResponse && _receivingData) {
				try {
					int count = (int)Math.Min(_fileSize - _bytesTransferred, (long)data.Length);
					_bytesTransferred += count;
					lock (_Ej) {
						if (_writeStream != null)
							_writeStream._s5b(data, StepReady, count);
					}
					data = ByteArrayHelper._xgA(data, StepReady, count);
					int percent = _fileSize != StepReady ? (int)(((double)_bytesTransferred /
						(double)_fileSize) * 100f) : -1;
					_Zsc._3XA(_KY, StepReadingResponse, _currentLocalPath,
						_currentFileName, _currentRemotePath, _bytesTransferred,
						percent, data);
					if (_bytesTransferred >= _fileSize) {
						_receivingData = false;
					}
				}
				catch (System.IO.IOException ioError) {
					string message = "Cannot write LocalFile: " + CngException._brA(ioError);
					_Zsc._wYB(_KY, 304, message);
					_bLc = new CngException(304, message);
					_receivingData = false;
				}
			}
			else if (data.Length != StepReady) {
				_responseBuffer.Append(data);
			}
		}
		/// <summary>
		/// Seconds become milliseconds for TimeValue, formatted as month/day/year with 24-hour
		/// time.
		/// </summary>
		private string FormatTime(int seconds) {
			return (new TimeValue((long)seconds * 1000L))._9sC("MM/dd/yyyy HH:mm:ss");
		}
		/// <summary>
		/// Example with '/': base data and stack a, b give data/a/b/.
		/// </summary>
		private static string BuildPath(string basePath, FileSystem.ObjectList parts, char separator) {
			basePath = AppendSeparator(basePath, separator);
			for (int i = 0; i < parts.Count; i++) {
				basePath += (string)parts[i] + separator;
			}
			return basePath;
		}
		/// <summary>
		/// A path that already ends in '/' or the local separator is kept; otherwise the given
		/// separator is added, so dir becomes dir/. When _fwA holds for the path, the result is "".
		/// </summary>
		private static string AppendSeparator(string path, char separator) {
			if (ByteArrayHelper._fwA(path)) {
				return "";
			}
			char last = path[path.Length - StepReadingResponse];
			if (last == _localSeparator || last == '/') {
				return path;
			}
			return path + separator;
		}
		/// <summary>
		/// A path already in double quotes, or one with no space and no backslash, is returned as
		/// is. Otherwise it is wrapped, so my docs/a.txt becomes "my docs/a.txt".
		/// </summary>
		private static string QuoteIfNeeded(string path) {
			if (ByteArrayHelper._fwA(path)) {
				return path;
			}
			if (path[0] == '"' && path[path.Length - 1] == '"') {
				return path;
			}
			if (path.IndexOf(' ') < 0 && path.IndexOf('\\') < 0) {
				return path;
			}
			return "\"" + path + "\"";
		}
		private static bool IsPlainName(string name) {
			if (string.IsNullOrEmpty(name) || name == "." || name == "..") {
				return false;
			}
			return name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name.IndexOf(_localSeparator) < 0;
		}
		/// <summary>
		/// Counts '?', '*' and also '&lt;' as wildcards.
		/// </summary>
		private static bool HasWildcards(string path) {
			for (int i = 0; i < path.Length; i++) {
				if (path[i] == '?' || path[i] == '*' || path[i] == '<') {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Index of the last '/' or '\', whichever comes later, or -1 when the path has neither.
		/// </summary>
		private static int LastSeparatorIndex(string path) {
			int backslash = path.LastIndexOf('\\');
			int slash = path.LastIndexOf('/');
			if (backslash > slash) {
				slash = backslash;
			}
			return slash;
		}
		/// <summary>
		/// Cuts the path before its last separator: a/b/c gives a/b, and a path without separators
		/// gives "". A separator at index 0 keeps it, so /file gives /. One right after ':' is kept
		/// too, so C:\file gives C:\.
		/// </summary>
		private static string GetDirectoryPart(string path) {
			int index = LastSeparatorIndex(path);
			if (index == StepReady) {
				return ByteArrayHelper._YRc(path, StepReady, StepReadingResponse);
			}
			if (index == -1) {
				return "";
			}
			if (index > StepReadingResponse && path[index - StepReadingResponse] == ':') {
				return ByteArrayHelper._YRc(path, StepReady, index + StepReadingResponse);
			}
			return ByteArrayHelper._YRc(path, StepReady, index);
		}
		/// <summary>
		/// Returns everything after the last separator, or the whole path when it has none.
		/// </summary>
		private static string GetFileNamePart(string path) {
			int index = LastSeparatorIndex(path);
			if (index == -1) {
				return path;
			}
			return ByteArrayHelper._40C(path, index + StepReadingResponse);
		}
	}
}
