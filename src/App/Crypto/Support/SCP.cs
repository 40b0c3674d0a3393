/*
 * Runs the scp copy protocol over an "exec" channel, either receiving files from the remote side
 * (ReceiveFiles) or sending local files or a stream to it (SendFiles); the same file also holds a
 * named command reference and cipher and MAC size lookups. A transfer is configured through the
 * setters, BuildScpCommand forms the remote command line, and StartExecution opens the channel
 * with it. Each direction is a state machine kept in the inherited state field: in synchronous
 * mode the method loops until the channel closes, and in asynchronous mode each ContinueTransfer
 * call runs one pass. Incoming bytes reach OnDataReceived, which either writes file content to the
 * current output or queues protocol replies in replyBuffer for ReadReply and CheckReply to parse.
 */
using System;

namespace App.Crypto.Support
{
    /// <summary>
    /// Holds the settings of one SCP transfer together with the progress of the file currently in
    /// flight; settings are set before StartExecution, and the progress fields are rewritten by the
    /// transfer methods and OnDataReceived as the protocol advances.
    /// </summary>
    class ScpCommand: SessionCommand {

        /// <summary>
        /// The transfer methods store StateIdle, StateAwaitReply or StateParseReply in operation,
        /// and ContinueTransfer and OnDataReceived read 1 as a download and 2 as an upload; the
        /// state switches use the literals 0 to 5 directly, where 5 means the current file or
        /// directory item is finished.
        /// </summary>
        public const int StateIdle = 0;
        public const int StateCommand = 1;
        public const int StateAwaitReply = 1;
        public const int StateParseReply = 2;
        public const int StateOpenTarget = 3;
        public const int StateTransfer = 4;
        public const int StateComplete = 5;

        /// <summary>
        /// Remote paths are always joined with '/', while AppendSeparator, IsPlainName and
        /// LastSeparatorIndex also accept it as a separator in local paths.
        /// </summary>
        private const char RemoteSeparator = '/';

        private bool overwrite;
        private bool recursive;
        private bool preserveTimes;
        /// <summary>
        /// True only when ReceiveFiles opened a file stream itself, so the finishing step closes
        /// it; a caller-supplied outputStream is only flushed there.
        /// </summary>
        private bool ownsOutput;
        /// <summary>
        /// While true, OnDataReceived treats incoming bytes as file content instead of protocol
        /// replies; it is set in state 3 and cleared once fileSize bytes have arrived or a write
        /// fails, which lets state 4 finish the file.
        /// </summary>
        private bool receivingData;
        /// <summary>
        /// Times in whole seconds, parsed from a T line during a download or read from the local
        /// file before an upload; 0 means no time was found.
        /// </summary>
        private int modifiedTime;
        private int accessTime;
        private long bytesTransferred;
        private ArrayHelpers.DataStream outputStream;
        private ArrayHelpers.DataStream inputStream;
        /// <summary>
        /// The stream OnDataReceived writes to; it is read, flushed and cleared under syncRoot so
        /// file content is never written to a stream being closed.
        /// </summary>
        private ArrayHelpers.DataStream currentOutput;
        /// <summary>
        /// Built by the first SendFiles call of an upload and set back to null when the channel
        /// closes, so a null value means the next SendFiles call starts a new upload; its head is
        /// the item being sent.
        /// </summary>
        private ArrayHelpers.ObjectList uploadQueue;

        private bool continueOnError = true;
        /// <summary>
        /// After a file header is accepted SendFiles pumps host events waitFactor/20 times, so the
        /// default 20 gives one pass and any value below 20 gives none.
        /// </summary>
        private int waitFactor = 20;
        /// <summary>
        /// Expected byte count of the current file, -1 until a header or queued item sets it;
        /// progress percentages and the end-of-file test compare against it.
        /// </summary>
        private long fileSize = -1;
        private string scpCommand = "";
        /// <summary>
        /// localDirectory and localFileName are joined into the remote path given to scp, while
        /// targetPath names the local file, directory or wildcard pattern.
        /// </summary>
        private string localDirectory = "";
        private string localFileName = "";
        private string targetPath = "";
        /// <summary>
        /// Sent as the mode in C and D headers when uploading; during a download they are
        /// overwritten with the mode of each received header.
        /// </summary>
        private string filePermissions = "0600";
        private string directoryPermissions = "0700";
        private string currentLocalPath = "";
        private string currentFileName = "";
        private string currentRemoteDirectory = "";
        /// <summary>
        /// Last text line read in state 1, kept in a field so state 2 can parse it on a later pass.
        /// </summary>
        private string replyLine = "";
        /// <summary>
        /// Protocol bytes received outside file content; OnDataReceived appends to the end and
        /// ReadReply and CheckReply consume complete replies from the front.
        /// </summary>
        private ByteBuffer replyBuffer = new ByteBuffer();
        /// <summary>
        /// Names from received D headers not yet closed by an E line, in order of entry; BuildPath
        /// appends them to form the current remote and local directories.
        /// </summary>
        private ArrayHelpers.ObjectList directoryStack = new ArrayHelpers.ObjectList();

        public ScpCommand(string name)
            : base(name) { }

        public void SetOverwrite(bool value) { overwrite = value; }
        public void SetRecursive(bool value) { recursive = value; }
        public void SetContinueOnError(bool value) { continueOnError = value; }
        public void SetPreserveTimes(bool value) { preserveTimes = value; }
        public void SetWaitFactor(int value) { waitFactor = value; }
        public void SetScpCommand(string value) { scpCommand = value; }
        public void SetLocalDirectory(string value) { localDirectory = value; }
        public void SetLocalFileName(string value) { localFileName = value; }
        public void SetTargetPath(string value) { targetPath = value; }
        public void SetPermissions(string value) { filePermissions = value; }
        public void SetDirectoryPermissions(string value) { directoryPermissions = value; }
        public void SetOutputStream(ArrayHelpers.DataStream value) { outputStream = value; }
        public void SetInputStream(ArrayHelpers.DataStream value) { inputStream = value; }

        public bool IsOverwrite() { return overwrite; }
        public bool IsRecursive() { return recursive; }
        public bool IsContinueOnError() { return continueOnError; }
        public bool IsPreserveTimes() { return preserveTimes; }
        public int GetWaitFactor() { return waitFactor; }
        public string GetScpCommand() { return scpCommand; }
        public string GetModifiedTimeText() { return FormatTime(modifiedTime); }
        public string GetAccessTimeText() { return FormatTime(accessTime); }
        public string GetLocalDirectory() { return localDirectory; }
        public string GetLocalFileName() { return localFileName; }
        public string GetTargetPath() { return targetPath; }
        public string GetPermissions() { return filePermissions; }
        public string GetDirectoryPermissions() { return directoryPermissions; }
        public ArrayHelpers.DataStream GetOutputStream() { return outputStream; }
        public ArrayHelpers.DataStream GetInputStream() { return inputStream; }

        /// <summary>
        /// For example a download with preserveTimes and recursive set, localDirectory "dir" and
        /// localFileName "a b" gives "scp -fpr " followed by "dir/a b" in double quotes, the quotes
        /// coming from the space in the path.
        /// </summary>
        public void BuildScpCommand(bool download)
        {
            string path = AppendSeparator(localDirectory, RemoteSeparator) + localFileName;
            string options = (download ? "-f" : "-t") + (preserveTimes ? "p" : "") + (recursive ? "r " : " ");
            // An upload from local files whose target is a wildcard pattern or an existing
            // directory sends several names, so the remote path becomes its directory with a
            // trailing separator, e.g. "dir/x" becomes "dir/"; with inputStream set the single
            // stream keeps the full remote path.
            if (!download && inputStream == null)
            {
                if (HasWildcards(targetPath) || new ArrayHelpers.FileMetadata(targetPath).IsDirectory()) path = AppendSeparator(GetDirectoryName(path), RemoteSeparator);
            }
            scpCommand = "scp " + options + QuoteIfNeeded(path);
        }

        /// <summary>
        /// Restores every setting to its default and clears per-file progress, giving a fresh reply
        /// buffer and directory stack; uploadQueue is not touched here.
        /// </summary>
        public override void ResetState()
        {
            overwrite = false;
            recursive = false;
            continueOnError = true;
            preserveTimes = false;
            ownsOutput = false;
            receivingData = false;
            waitFactor = 20;
            modifiedTime = 0;
            accessTime = 0;
            fileSize = -1;
            bytesTransferred = 0;
            scpCommand = "";
            localDirectory = "";
            localFileName = "";
            targetPath = "";
            currentLocalPath = "";
            currentFileName = "";
            currentRemoteDirectory = "";
            replyLine = "";
            filePermissions = "0600";
            directoryPermissions = "0700";
            outputStream = null;
            inputStream = null;
            currentOutput = null;
            replyBuffer = new ByteBuffer();
            directoryStack = new ArrayHelpers.ObjectList();
        }

        /// <summary>
        /// Copies settings and the stream references, so both commands share the same stream
        /// objects; per-file counters, times, the reply buffer and the directory stack are not
        /// copied. The argument must be an ScpCommand, otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        public override void CopyStateFrom(SessionCommand command)
        {
            overwrite = ((ScpCommand)command).overwrite;
            recursive = ((ScpCommand)command).recursive;
            continueOnError = ((ScpCommand)command).continueOnError;
            preserveTimes = ((ScpCommand)command).preserveTimes;
            waitFactor = ((ScpCommand)command).waitFactor;
            scpCommand = ((ScpCommand)command).scpCommand;
            localDirectory = ((ScpCommand)command).localDirectory;
            localFileName = ((ScpCommand)command).localFileName;
            targetPath = ((ScpCommand)command).targetPath;
            directoryPermissions = ((ScpCommand)command).directoryPermissions;
            filePermissions = ((ScpCommand)command).filePermissions;
            outputStream = ((ScpCommand)command).outputStream;
            inputStream = ((ScpCommand)command).inputStream;
            currentOutput = ((ScpCommand)command).currentOutput;
        }

        /// <summary>
        /// Only acts in asynchronous mode, where each call runs one pass of the transfer that
        /// operation marks; in synchronous mode ReceiveFiles and SendFiles loop by themselves, so
        /// nothing is done here.
        /// </summary>
        public override void ContinueTransfer()
        {
            if (isAsync)
            {
                if (operation == 1)
                {
                    ReceiveFiles();
                }
                else if (operation == 2)
                {
                    SendFiles();
                }
            }
        }

        /// <summary>
        /// scpCommand must already be set, by BuildScpCommand or SetScpCommand, because the channel
        /// is opened to run exactly that string.
        /// </summary>
        public override void StartExecution(CommandHost commandHost)
        {
            base.StartExecution(commandHost);
            host.Log("SCP command: " + GetScpCommand());
            commandHost.OpenChannel(this, "exec", GetScpCommand());
        }

        /**
         * Downloads the file from server.
         *
         * @return							-The unique id of this event.
         * @throws CacheFormatException		-Thrown when there is an error accessing server.
         */
        public string ReceiveFiles()
        {
            // This is the path given to scp -f; recursion or a wildcard in it means several files
            // may arrive, and in that case per-file failures are reported with FireError and the
            // transfer goes on with the next file.
            string remotePath = AppendSeparator(localDirectory, RemoteSeparator) + localFileName;
            bool multiple = recursive || HasWildcards(remotePath);

            // Only the first call of a download initializes it: the directory stack is cleared,
            // operation is marked as a download, an event id is taken in asynchronous mode, and a
            // single zero byte is sent to tell the remote source to start. Later asynchronous
            // calls find operation at 1 and skip this.
            if (operation == StateIdle)
            {
                directoryStack.Clear();
                operation = StateAwaitReply;
                lastError = null;
                if (isAsync)
                {
                    eventId = host.NextEventId();
                }
                Send(zeroByte);
            }

            // In synchronous mode this loops until a break below; in asynchronous mode it runs one
            // pass per call, and the next ContinueTransfer resumes from the saved state.
            do
            {
                // Stepping stops when the host is disconnected, the channel has closed or the host
                // is busy; state is left as it is, so a later pass continues from the same step.
                if ((host != null && !host.IsConnected()) || IsClosed() || host.IsBusy())
                {
                    break;
                }

                // Once an error has been recorded, here or by OnDataReceived, the channel is
                // closed and waited on so the completion block after the loop runs.
                if (lastError != null)
                {
                    CloseChannel();
                    while (!IsClosed()) host.DoEvents();
                    break;
                }

                try
                {
                    switch (state)
                    {
                        // Clears per-file progress before reading the next header, but keeps
                        // modifiedTime and accessTime so the times from a preceding T line still
                        // apply to the file that follows it.
                        case 0:
                            ownsOutput = false;
                            receivingData = false;
                            fileSize = -1;
                            bytesTransferred = 0;
                            currentLocalPath = "";
                            currentFileName = "";
                            currentRemoteDirectory = "";
                            replyLine = "";
                            state = 1;
                            break;

                        case 1:
                            try
                            {
                                // An empty result means a zero-byte acknowledgement was consumed
                                // or the channel closed without a full line.
                                replyLine = ReadReply(false);
                            }
                            catch (CacheFormatException ex)
                            {
                                // A 1104 error line from the source is only reported when
                                // continueOnError is set and several files are expected, leaving
                                // replyLine empty so this pass ends and the next one reads again;
                                // any other error is rethrown to the outer catch, which ends the
                                // transfer.
                                if (continueOnError && multiple && ex.GetCode() == 1104)
                                {
                                    if (host != null)
                                    {
                                        host.FireError(eventId, ex.GetCode(), ex.GetMessage());
                                    }
                                }
                                else
                                {
                                    throw new CacheFormatException(ex.GetCode(), ex.GetMessage());
                                }
                            }
                            if (TextUtilities.IsNullOrEmpty(replyLine))
                            {
                                break;
                            }
                            // If the channel has closed, one more single pass over replyBuffer
                            // raises any pending error line, and the line already read is not
                            // processed.
                            if (IsClosed())
                            {
                                try
                                {
                                    ReadReply(true);
                                }
                                catch (CacheFormatException ex)
                                {
                                    if (continueOnError && multiple && ex.GetCode() == 1104)
                                    {
                                        host.FireError(eventId, ex.GetCode(), ex.GetMessage());
                                    }
                                    else
                                    {
                                        throw new CacheFormatException(ex.GetCode(), ex.GetMessage());
                                    }
                                }
                                break;
                            }
                            state = 2;
                            goto case 2;

                        case 2:
                            // A time line such as "T100 0 200 0" is tokenized into 100, 0, 200, 0:
                            // the first sets modifiedTime to 100, the second sets accessTime to 0,
                            // the third replaces that zero with 200, and the fourth ends the loop
                            // because both are set. Tokens that fail to parse are skipped.
                            if (replyLine.StartsWith("T", StringComparison.Ordinal))
                            {
                                ArrayHelpers.StringTokenizer tokenizer = new ArrayHelpers.StringTokenizer(TextUtilities.Substring(replyLine, 1), " ", false);
                                modifiedTime = 0;
                                accessTime = 0;
                                while (tokenizer.HasMoreTokens())
                                {
                                    string token = tokenizer.NextToken();
                                    if (token.Trim().Length != 0)
                                    {
                                        try
                                        {
                                            if (modifiedTime == 0) { modifiedTime = int.Parse(token); }
                                            else if (accessTime == 0) { accessTime = int.Parse(token); }
                                            else { break; }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                // Each header is acknowledged with a zero byte so the source sends
                                // its next line; going back to case 0 then reads it.
                                Send(zeroByte);
                                state = 0;
                                goto case 0;
                            }
                            else if (replyLine.StartsWith("E", StringComparison.Ordinal))
                            {
                                // The paths are built while the directory being closed is still on
                                // the stack, so FireEndTransfer names that directory before it is
                                // popped.
                                currentRemoteDirectory = BuildPath(GetDirectoryName(remotePath), directoryStack, RemoteSeparator);
                                currentLocalPath = BuildPath(targetPath, directoryStack, localSeparator);
                                host.FireEndTransfer(eventId, 1, currentLocalPath, "", currentRemoteDirectory);
                                directoryStack.RemoveAt(directoryStack.Count - 1);
                                Send(zeroByte);
                                state = 0;
                                goto case 0;
                            }
                            
                            // A header such as "C0644 12 a.txt" splits at its first two spaces
                            // into mode, size and name; the name is the whole rest of the line, so
                            // it may itself contain spaces.
                            string line = replyLine.Trim();

                            int space = line.IndexOf(' ');
                            string mode = TextUtilities.Substring(line, 1, space);
                            line = TextUtilities.Substring(line, space + 1);
                            space = line.IndexOf(' ');
                            long size = TextUtilities.ParseLong(TextUtilities.Substring(line, 0, space), 10);
                            string name = TextUtilities.Substring(line, space + 1);

                            // The name is appended to local and remote paths, so it must be a
                            // single path component: empty names, "." and ".." and names holding
                            // any separator are rejected as a protocol error.
                            if (!IsPlainName(name))
                            {
                                throw new CacheFormatException(1103, "SCP protocol error. Invalid file name: " + name);
                            }
                            
                            if (replyLine.StartsWith("D", StringComparison.Ordinal))
                            {
                                // A D header opens a subdirectory: it is pushed, its mode becomes
                                // directoryPermissions, and the matching local directory with any
                                // missing parents is created before the header is acknowledged.
                                directoryStack.Add(name);
                                currentRemoteDirectory = BuildPath(GetDirectoryName(remotePath), directoryStack, RemoteSeparator);
                                currentLocalPath = BuildPath(targetPath, directoryStack, localSeparator);

                                directoryPermissions = mode;
                                host.FireStartTransfer(eventId, 1, currentLocalPath, "", currentRemoteDirectory, new string[] { mode });
                                ArrayHelpers.FileMetadata directory = new ArrayHelpers.FileMetadata(currentLocalPath);
                                directory.CreateDirectories();

                                Send(zeroByte);
                                state = 0;
                                goto case 0;
                            }
                            else if (replyLine.StartsWith("C", StringComparison.Ordinal))
                            {
                                // For a single file the target is targetPath itself unless that is
                                // an existing directory; with several files, or a directory
                                // target, the name is appended after targetPath and the stack,
                                // e.g. "out", stack ["a"] and "b.txt" give out, a and b.txt joined
                                // by localSeparator.
                                currentRemoteDirectory = BuildPath(GetDirectoryName(remotePath), directoryStack, RemoteSeparator);
                                currentFileName = name;
                                bool isDirectory = false;
                                if (!multiple)
                                {
                                    currentLocalPath = targetPath;
                                    isDirectory = new ArrayHelpers.FileMetadata(currentLocalPath).IsDirectory();
                                }
                                if (multiple || isDirectory)
                                {
                                    currentLocalPath = BuildPath(targetPath, directoryStack, localSeparator) + currentFileName;
                                }
                                host.FireStartTransfer(eventId, 1, currentLocalPath, currentFileName, currentRemoteDirectory, new string[] { mode });
                                
                                fileSize = size;
                                filePermissions = mode;
                            }
                            else
                            {
                                // Any other leading letter is a protocol error 1103 carrying the
                                // rest of the line.
                                throw new CacheFormatException(1103, "SCP protocol error. " + TextUtilities.Substring(replyLine, 1));
                            }
                            // If the host is busy the pass ends with state still 2, so the next
                            // pass parses the same replyLine again before opening the output.
                            if (host.IsBusy())
                            {
                                break;
                            }
                            state = 3;
                            goto case 3;

                        case 3:
                            // A caller-supplied outputStream takes every downloaded file; only
                            // without it is a local file opened per file.
                            currentOutput = outputStream;
                            if (currentOutput == null)
                            {
                                ArrayHelpers.FileMetadata target = new ArrayHelpers.FileMetadata(currentLocalPath);
                                // With Overwrite off, an existing file is an error: with several
                                // files it is reported and an error line is sent so the source
                                // skips this file, while for a single file the throw ends the
                                // whole transfer before SendError is reached.
                                if (!overwrite && target.Exists())
                                {
                                    string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                                    if (multiple)
                                    {
                                        host.FireError(eventId, 1102, message);
                                    }
                                    else
                                    {
                                        throw new CacheFormatException(1102, message);
                                    }
                                    SendError(message);
                                    state = 0;
                                    goto case 0;
                                }
                                try
                                {
                                    currentOutput = new ArrayHelpers.FileWriteStream(currentLocalPath, !overwrite);
                                }
                                catch (System.IO.IOException ex)
                                {
                                    // A file that cannot be created is handled the same way, with
                                    // code 306 in place of 1102.
                                    string message = "Cannot create file: " + CacheFormatException.DescribeException(ex);
                                    if (multiple)
                                    {
                                        host.FireError(eventId, 306, message);
                                    }
                                    else
                                    {
                                        throw new CacheFormatException(306, message);
                                    }
                                    SendError(message);
                                    state = 0;
                                    goto case 0;
                                }
                                ownsOutput = true;
                            }
                            // receivingData is set before the acknowledgement goes out, so file
                            // content sent in reply is routed to the output by OnDataReceived
                            // rather than into replyBuffer.
                            receivingData = true;
                            Send(zeroByte);
                            state = 4;
                            goto case 4;

                        case 4:
                            // The file content itself is written by OnDataReceived while events
                            // are pumped here; this step only waits until it has cleared
                            // receivingData or recorded an error.
                            host.DoEvents();
                            if (!host.IsConnected())
                            {
                                string message = "Encountered error while waiting for packet: server disconnected.";
                                throw new CacheFormatException(1001, message);
                            }
                            if (!receivingData || lastError != null)
                            {
                                // The zero byte acknowledges the file's data to the source before
                                // the file is marked finished.
                                Send(zeroByte);
                                host.FireEndTransfer(eventId, 1, currentLocalPath, currentFileName, currentRemoteDirectory);
                                state = 5;
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception becomes lastError and is reported once; state 5 still flushes
                    // and closes the current output, and the lastError check at the top of the
                    // next pass then closes the channel.
                    if (ex is CacheFormatException) { lastError = (CacheFormatException)ex; }
                    else { lastError = new CacheFormatException(ex); }
                    host.FireError(eventId, lastError.GetCode(), lastError.GetMessage());
                    state = 5;
                }
                if (state == 5)
                {
                    // The lock is shared with OnDataReceived, so no write can reach currentOutput
                    // while it is flushed, closed and cleared.
                    lock (syncRoot)
                    {
                        if (currentOutput != null)
                        {
                            try
                            {
                                currentOutput.Flush();
                            }
                            catch (System.IO.IOException ioError)
                            {
                                string message = "Cannot write LocalFile: " + CacheFormatException.DescribeException(ioError);
                                host.FireError(eventId, 304, message);
                                // A flush failure only becomes lastError when no earlier error was
                                // recorded, so the first failure is the one finally reported or
                                // thrown.
                                if (lastError == null) { lastError = new CacheFormatException(304, message); }
                            }
                            if (ownsOutput)
                            {
                                try
                                {
                                    currentOutput.Close();
                                }
                                catch (System.IO.IOException)
                                {
                                }
                            }
                            currentOutput = null;
                        }
                    }
                    // With preserveTimes set, the time read from the T line is applied to the
                    // finished local file.
                    UpdateFileTimes(currentLocalPath, false);
                    state = 0;
                }
            }
            while (!isAsync);

            // isAsync and lastError are copied to locals, and only the copies are used after the
            // completion steps.
            bool wasAsync = isAsync;
            CacheFormatException error = lastError;
            // Completion runs only once the channel has closed; until then an asynchronous call
            // just returns the event id and waits for the next ContinueTransfer.
            if (IsClosed())
            {
                if (outputStream != null)
                {
                    // The caller's outputStream is closed only when the host asks for streams to
                    // be closed after a transfer.
                    if (host != null && host.CloseStreamAfterTransfer())
                    {
                        try
                        {
                            outputStream.Close();
                        }
                        catch (System.IO.IOException)
                        {
                        }
                    }
                }
                operation = StateIdle;
                if (wasAsync)
                {
                    int code = (error != null) ? error.GetCode() : 0;
                    string message = (error != null) ? error.GetMessage() : "";
                    host.FireDownloadComplete(eventId, code, message, targetPath, localFileName, localDirectory);
                }
                Complete();
            }
            // A synchronous caller gets the first recorded error as an exception, while an
            // asynchronous one receives it through FireDownloadComplete.
            if (!wasAsync && error != null)
            {
                throw error;
            }

            return eventId;
        }

        /**
         * Uploads the file to server.
         *
         * @return							- unique id of upload event.
         * @throws CacheFormatException		- Thrown when there is an error accessing server.
         */
        public string SendFiles()
        {
            // The first call of an upload builds uploadQueue; later asynchronous calls find it set
            // and go straight to the loop.
            if (uploadQueue == null)
            {
                string remotePath = AppendSeparator(localDirectory, RemoteSeparator) + localFileName;
                bool multiple = false;

                operation = StateParseReply;
                lastError = null;
                if (isAsync)
                {
                    eventId = host.NextEventId();
                }

                uploadQueue = new ArrayHelpers.ObjectList();
                // With inputStream set, exactly one item is queued under the remote path's file
                // name; its size stays at the item default if the stream length cannot be read.
                if (inputStream != null)
                {
                    TransferItem item = new TransferItem();
                    item.Stream = inputStream;
                    try
                    {
                        item.Size = inputStream.Length();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    UpdateFileTimes("", true);
                    item.LocalPath = "";
                    item.RemoteName = GetFileName(remotePath);
                    item.RemoteDirectory = GetDirectoryName(remotePath);
                    item.CloseStream = host.CloseStreamAfterTransfer();
                    uploadQueue.Add(item);
                }
                else
                {
                    string directory = "";
                    string pattern = "*";
                    // A wildcard target is split into a directory and a file pattern, an existing
                    // directory sends all its entries through the "*" pattern, and anything else
                    // is sent as one file.
                    if (HasWildcards(targetPath))
                    {
                        multiple = true;
                        directory = GetDirectoryName(targetPath);
                        pattern = GetFileName(targetPath);
                    }
                    else
                    {
                        ArrayHelpers.FileMetadata file = new ArrayHelpers.FileMetadata(targetPath);
                        if (file.IsDirectory())
                        {
                            multiple = true;
                            directory = targetPath;
                        }
                    }
                    if (multiple)
                    {
                        // When several files are sent, the remote path is reduced to its directory
                        // and every entry keeps its own name under it.
                        remotePath = GetDirectoryName(remotePath);
                        QueueDirectory(pattern, directory, remotePath);
                    }
                    else
                    {
                        QueueFile(targetPath, remotePath);
                    }
                }
            }

            do
            {
                // Stepping stops when the queue is empty or the host is busy; the saved state lets
                // a later call continue the same item.
                if (uploadQueue.Count == 0 || host.IsBusy())
                {
                    break;
                }

                TransferItem current = (TransferItem)uploadQueue[0];

                try
                {
                    // A recorded error is rethrown for each item, so every remaining item is
                    // reported and dropped in turn until the queue empties and the channel closes.
                    if (lastError != null)
                    {
                        throw lastError;
                    }
                    switch (state)
                    {
                        case 0:
                            fileSize = current.Size;
                            bytesTransferred = 0;
                            state = 1;
                            break;

                        case 1:
                            // Directory items only send headers: with the default mode, entering
                            // "a" sends "D0700 0 a" and leaving sends "E", each followed by a
                            // linefeed, and the item is finished at once.
                            if (current.DirectoryName.Length > 0)
                            {
                                string header = "";
                                if (current.EnterDirectory)
                                {
                                    string[] directoryModes = new string[1] { directoryPermissions };
                                    host.FireStartTransfer(eventId, 0, current.LocalPath, "", current.RemoteName, directoryModes);
                                    header = "D" + directoryModes[0] + " 0 " + current.DirectoryName + ProtocolConstants.LineFeed;
                                    Send(TextUtilities.GetBytes(header));
                                }
                                else
                                {
                                    header = "E" + ProtocolConstants.LineFeed;
                                    Send(TextUtilities.GetBytes(header));
                                    host.FireEndTransfer(eventId, 0, current.LocalPath, "", current.RemoteName);
                                }
                                state = 5;
                                break;
                            }
                            // Reads the local file's time for the T line; it is zeroed when
                            // preserveTimes is off.
                            UpdateFileTimes(current.LocalPath, true);

                            string[] fileModes = new string[1] { filePermissions };
                            host.FireStartTransfer(eventId, 0, current.LocalPath, current.RemoteName, current.RemoteDirectory, fileModes);

                            if (preserveTimes)
                            {
                                // accessTime equals modifiedTime here, so a modification time of
                                // 100 gives "T100 0 100 0" and a linefeed; any non-empty reply is
                                // a protocol error, while an error line makes ReadReply throw by
                                // itself.
                                string timeHeader = "T" + modifiedTime + " 0 " + accessTime + " 0" + '\n';
                                Send(TextUtilities.GetBytes(timeHeader));
                                string timeReply = ReadReply(false);
                                if (!TextUtilities.IsNullOrEmpty(timeReply))
                                {
                                    throw new CacheFormatException(1103, "SCP protocol error. " + timeReply + ".");
                                }
                            }
                            
                            // For example, mode "0600", size 1234 and name "a b.txt" give "C0600
                            // 1234 a b.txt" followed by a linefeed.
                            string fileHeader = "C" + fileModes[0] + " " + current.Size + " " + current.RemoteName + ProtocolConstants.LineFeed;
                            Send(TextUtilities.GetBytes(fileHeader));
                            // A text reply to the C header is a protocol error; a zero byte comes
                            // back as an empty string and lets the data start.
                            string reply = ReadReply(false);
                            if (!TextUtilities.IsNullOrEmpty(reply))
                            {
                                throw new CacheFormatException(1103, "SCP protocol error. " + reply + ".");
                            }
                            for (int i = 0; i < waitFactor/20; i++)
                            {
                                host.DoEvents();
                            }
                            host.ResetTimer(0);
                            bytesTransferred = 0;
                            state = 4;
                            goto case 4;

                        case 4:
                            // Each pass first checks the link, then lets CheckReply consume any
                            // acknowledgement or raise an error line that arrived while data was
                            // being sent.
                            if (!host.IsConnected())
                            {
                                string message = "Encountered error while waiting for packet: server disconnected.";
                                throw new CacheFormatException(1001, message);
                            }
                            try
                            {
                                CheckReply();
                            }
                            catch (CacheFormatException ex)
                            {
                                throw new CacheFormatException(ex.GetCode(), ex.GetMessage());
                            }

                            if (!host.IsBusy())
                            {
                                // Data goes out in chunks of at most 1024 bytes, one chunk per
                                // pass while the host is not busy.
                                byte[] buffer = new byte[1024];
                                int read = 0;
                                try
                                {
                                    read = current.Stream.Read(buffer, 0, buffer.Length);
                                }
                                catch (Exception readError)
                                {
                                    throw new CacheFormatException(readError);
                                }
                                // A stream that ends before fileSize bytes were sent fails the
                                // item through the outer catch.
                                if (read <= 0 && bytesTransferred < fileSize)
                                {
                                    throw new System.IO.EndOfStreamException("Unexpected end of LocalFile.");
                                }
                                // A read of 0 after all bytes were sent still enters here so the
                                // end test below runs; a zero-length file sends an empty chunk and
                                // finishes on its first pass.
                                if (read >= 0)
                                {
                                    SendBytes(buffer, 0, read);
                                    host.ResetTimer(0);
                                    bytesTransferred += read;
                                    // With full 1024-byte reads this calls ContinueTransfer every
                                    // 256 chunks, since 262144 is 256 times 1024.
                                    if (bytesTransferred % 262144 == 0)
                                    {
                                        ContinueTransfer();
                                    }
                                    byte[] sent = TextUtilities.CopyRange(buffer, 0, read);
                                    // For example 512 of 2048 bytes gives 25; a zero fileSize
                                    // gives -1 so no division by zero takes place.
                                    int percent = (fileSize != 0) ? (int)((double)bytesTransferred / (double)fileSize * 100.0) : -1;
                                    host.FireTransfer(eventId, 0, current.LocalPath, current.RemoteName, current.RemoteDirectory, bytesTransferred, percent, sent);
                                    // state is checked again because ContinueTransfer can re-enter
                                    // SendFiles in asynchronous mode and may already have finished
                                    // this item.
                                    if (state == 4 && bytesTransferred >= fileSize)
                                    {
                                        host.FireEndTransfer(eventId, 0, current.LocalPath, current.RemoteName, current.RemoteDirectory);

                                        // The zero byte ends the file's data, and the reply is
                                        // awaited before the item is removed.
                                        Send(zeroByte);
                                        ReadReply(false);

                                        state = 5;
                                    }
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    if (ex is CacheFormatException) { lastError = (CacheFormatException)ex; }
                    else { lastError = new CacheFormatException(ex); }
                    host.FireError(eventId, lastError.GetCode(), lastError.GetMessage());
                    state = 5;
                }
                // A finished item closes its stream when the item owns it and is dequeued; after
                // the last one the channel is closed and waited on so the completion block runs.
                if (state == 5)
                {
                    if (current.CloseStream)
                    {
                        try
                        {
                            current.Stream.Close();
                        }
                        catch (System.IO.IOException)
                        {
                        }
                    }
                    uploadQueue.RemoveAt(0);
                    if (uploadQueue.Count == 0)
                    {
                        CloseChannel();
                        while (!IsClosed()) host.DoEvents();
                    }
                    state = 0;
                }
            }
            while (!isAsync);

            bool wasAsync = isAsync;
            CacheFormatException error = lastError;
            if (IsClosed())
            {
                operation = StateIdle;
                // Clearing the queue makes the next SendFiles call begin a new upload.
                uploadQueue = null;

                if (wasAsync)
                {
                    // A synchronous caller gets the first recorded error as an exception, while an
                    // asynchronous one receives it through FireUploadComplete.
                    int code = (error != null) ? error.GetCode() : 0;
                    string message = (error != null) ? error.GetMessage() : "";
                    host.FireUploadComplete(eventId, code, message, targetPath, localFileName, localDirectory);
                }
                Complete();
            }
            if (!wasAsync && error != null)
            {
                throw error;
            }

            return eventId;
        }

        /// <summary>
        /// Queues a directory's entries depth first: with recursive set, each subdirectory becomes
        /// an enter item, then its own entries, then a leave item, e.g. "a" holding "x.txt" gives
        /// enter a, x.txt, leave a. Files are queued only when their name matches the pattern. An
        /// empty directory name means ".".
        /// </summary>
        private void QueueDirectory(string pattern, string directory, string remoteDirectory)
        {
            if (directory.Equals(""))
            {
                directory = ".";
            }
            ArrayHelpers.FileMetadata folder = null;
            try
            {
                // A directory that cannot be resolved is reported as 303 and contributes nothing
                // to the queue.
                folder = new ArrayHelpers.FileMetadata(directory).GetCanonicalFile();
            }
            catch (System.IO.IOException ex)
            {
                string message = "Cannot open LocalFile: " + CacheFormatException.DescribeException(ex);
                host.FireError(eventId, 303, message);
                return;
            }

            string[] names = folder.List();
            if (names == null)
            {
                return;
            }
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                string localPath = AppendSeparator(directory, localSeparator) + name;
                string remotePath = AppendSeparator(remoteDirectory, RemoteSeparator) + name;
                try
                {
                    ArrayHelpers.FileMetadata file = new ArrayHelpers.FileMetadata(localPath);
                    if (file.IsDirectory())
                    {
                        // Subdirectories are skipped entirely unless recursive is set, even when
                        // their name would match the pattern.
                        if (recursive)
                        {
                            TransferItem item = new TransferItem();
                            item.LocalPath = localPath;
                            item.RemoteName = remotePath;
                            item.DirectoryName = name;
                            item.EnterDirectory = true;
                            uploadQueue.Add(item);
                            QueueDirectory(pattern, localPath, remotePath);
                            item = new TransferItem();
                            item.LocalPath = localPath;
                            item.RemoteName = remotePath;
                            item.DirectoryName = name;
                            item.EnterDirectory = false;
                            uploadQueue.Add(item);
                        }
                    }
                    else if (PathMatcher.Matches(name, pattern, localSeparator != RemoteSeparator))
                    {
                        QueueFile(localPath, remotePath);
                    }
                }
                catch (CacheFormatException ex)
                {
                    // A 1001 error is rethrown and stops the listing; any other error is reported
                    // and the next entry is tried.
                    if (ex.GetCode() == 1001)
                    {
                        throw ex;
                    }
                    host.FireError(eventId, ex.GetCode(), ex.GetMessage());
                }
            }
        }

        /// <summary>
        /// Queues one local file as an upload item; a missing file is reported as 305 and is not
        /// queued.
        /// </summary>
        private void QueueFile(string localPath, string remotePath)
        {
            ArrayHelpers.FileMetadata file = new ArrayHelpers.FileMetadata(localPath);
            if (!file.Exists())
            {
                host.FireError(eventId, 305, "Could not open file \"" + localPath + "\".");
                return;
            }
            ArrayHelpers.DataStream stream = null;
            try
            {
                stream = new ArrayHelpers.FileReadStream(localPath);
            }
            catch (System.IO.IOException ex)
            {
                string message = "Cannot open LocalFile: " + CacheFormatException.DescribeException(ex);
                host.FireError(eventId, 303, message);
            }

            TransferItem item = new TransferItem();
            item.Stream = stream;
            item.LocalPath = localPath;
            item.RemoteName = GetFileName(remotePath);
            item.RemoteDirectory = GetDirectoryName(remotePath);
            // The item owns the stream opened here, so it is closed once the item finishes.
            item.Size = file.Length;
            item.CloseStream = true;
            uploadQueue.Add(item);
        }

        /// <summary>
        /// Sends a line made of byte 1, the message and a linefeed, the same form ReadReply turns
        /// into error 1104 when it is received.
        /// </summary>
        private void SendError(string message)
        {
            ByteBuffer buffer = new ByteBuffer();
            buffer.AppendByte(1);
            buffer.AppendString(message);
            buffer.Append(ProtocolConstants.LineFeedByte);
            Send(buffer.ToArray());
        }

        /// <summary>
        /// Waits for one complete reply at the front of replyBuffer while pumping host events: a
        /// zero byte gives an empty string, a line starting with byte 1 or 2 throws 1104 or 1103
        /// with its text, and any other line is returned without its linefeed. With once set it
        /// makes a single pass and may return an empty string; otherwise it returns an empty string
        /// when the channel closes and throws 1001 on disconnect.
        /// </summary>
        private string ReadReply(bool once)
        {
            string line = "";
            while (!IsClosed() || once)
            {
                lock (syncRoot)
                {
                    host.DoEvents();
                    if (replyBuffer.GetLength() > 0)
                    {
                        int end = -1;
                        if (replyBuffer.ByteAt(0) == 0)
                        {
                            replyBuffer.Remove(0, 1);
                            break;
                        }
                        else if (replyBuffer.ByteAt(0) == 1 || replyBuffer.ByteAt(0) == 2)
                        {
                            end = replyBuffer.IndexOf(ProtocolConstants.LineFeedByte);
                            if (end > 0)
                            {
                                string message = TextUtilities.GetString(replyBuffer.Slice(1, end));
                                // Byte 1 gives code 1104, which the download loop can report and
                                // skip, while byte 2 gives 1103.
                                int code = (replyBuffer.ByteAt(0) == 1) ? 1104 : 1103;

                                replyBuffer.Remove(0, end + 1);
                                throw new CacheFormatException(code, message);
                            }
                        }
                        else
                        {
                            end = replyBuffer.IndexOf(ProtocolConstants.LineFeedByte);
                            if (end > 0)
                            {
                                line = TextUtilities.GetString(replyBuffer.Slice(0, end));
                                replyBuffer.Remove(0, end + 1);
                                break;
                            }
                        }
                    }
                }
                if (once)
                {
                    return line;
                }
                if (host != null && !host.IsConnected())
                {
                    string message = "Encountered error while waiting for packet: server disconnected.";
                    throw new CacheFormatException(1001, message);
                }
            }
            return line;
        }

        /// <summary>
        /// Same reply parsing as ReadReply but without waiting or pumping events: a zero byte is
        /// consumed, a complete error line throws, a text line is dropped, and an incomplete reply
        /// stays in the buffer for a later call.
        /// </summary>
        private void CheckReply()
        {
            if (replyBuffer.GetLength() > 0)
            {
                int end = -1;
                if (replyBuffer.ByteAt(0) == 0)
                {
                    replyBuffer.Remove(0, 1);
                    return;
                }
                else if (replyBuffer.ByteAt(0) == 1 || replyBuffer.ByteAt(0) == 2)
                {
                    end = replyBuffer.IndexOf(ProtocolConstants.LineFeedByte);
                    if (end > 0)
                    {
                        string message = TextUtilities.GetString(replyBuffer.Slice(1, end));
                        int code = (replyBuffer.ByteAt(0) == 1) ? 1104 : 1103;

                        replyBuffer.Remove(0, end + 1);
                        throw new CacheFormatException(code, message);
                    }
                }
                else
                {
                    end = replyBuffer.IndexOf(ProtocolConstants.LineFeedByte);
                    if (end > 0)
                    {
                        replyBuffer.Remove(0, end + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Before sending it zeroes the times and, with preserveTimes, takes the file's
        /// last-modified milliseconds divided by 1000 (1234567 gives 1234), or the current time if
        /// the file does not exist. After receiving it applies modifiedTime to the file when
        /// preserveTimes is set and reports failure as 1105.
        /// </summary>
        private void UpdateFileTimes(string path, bool beforeSend)
        {
            if (beforeSend)
            {
                modifiedTime = accessTime = 0;
                if (preserveTimes)
                {
                    if (new ArrayHelpers.FileMetadata(path).Exists())
                    {
                        ArrayHelpers.FileMetadata file = new ArrayHelpers.FileMetadata(path);
                        modifiedTime = (int)(file.LastModified() / 1000L);
                        accessTime = modifiedTime;
                    }
                    else
                    {
                        modifiedTime = (int)(new Asn1TimeCodec().CurrentTimeMillis() / 1000L);
                        accessTime = modifiedTime;
                    }
                }
            }
            else
            {
                try
                {
                    if (preserveTimes)
                    {
                        // The 1000L factor makes the product a long, so seconds values above
                        // 2147483 cannot overflow int.
                        long time = modifiedTime * 1000L;
                        new ArrayHelpers.FileMetadata(path).SetLastModified(time);
                    }
                }
                catch (System.Exception)
                {
                    host.FireError(eventId, 1105, "Failed to set the file time.(file:" + path + ")");
                }
            }
        }

        /// <summary>
        /// During a download's content phase the bytes go to the current output; at all other times
        /// they are kept in replyBuffer for ReadReply and CheckReply.
        /// </summary>
        public override void OnDataReceived(BinaryBuffer data)
        {
            byte[] bytes = data.GetBytes();
            if (operation == 1 && receivingData)
            {
                try
                {
                    // Only bytes up to fileSize are written and reported: with fileSize 1000, 900
                    // already received and a 300-byte chunk, count is 100, bytesTransferred
                    // reaches 1000 and receivingData is cleared.
                    int count = (int)System.Math.Min(fileSize - bytesTransferred, bytes.Length);
                    bytesTransferred += count;
                    lock (syncRoot)
                    {
                        if (currentOutput != null)
                        {
                            currentOutput.Write(bytes, 0, count);
                        }
                    }
                    bytes = TextUtilities.CopyRange(bytes, 0, count);
                    int percent = (fileSize != 0) ? (int)((double)bytesTransferred / (double)fileSize * 100.0) : -1;
                    host.FireTransfer(eventId, 1, currentLocalPath, currentFileName, currentRemoteDirectory, bytesTransferred, percent, bytes);
                    if (bytesTransferred >= fileSize)
                    {
                        receivingData = false;
                    }
                }
                catch (System.IO.IOException ex)
                {
                    // A write failure is recorded as 304 and stops the content phase, so state 4
                    // finishes the file and the next pass closes the channel.
                    string message = "Cannot write LocalFile: " + CacheFormatException.DescribeException(ex);
                    host.FireError(eventId, 304, message);
                    lastError = new CacheFormatException(304, message);
                    receivingData = false;
                }
            }
            else
            {
                if (bytes.Length > 0)
                {
                    replyBuffer.Append(bytes);
                }
            }
        }

        /// <summary>
        /// Converts seconds to milliseconds and formats them as "MM/dd/yyyy HH:mm:ss"; a time of 0
        /// means none was read.
        /// </summary>
        private string FormatTime(int seconds)
        {
            return new Asn1TimeCodec(((long)seconds) * 1000L).Format("MM/dd/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Appends each stacked name and a separator, e.g. "out", ["a", "b"] and '/' give
        /// "out/a/b/"; an empty base gives "a/b/".
        /// </summary>
        private static string BuildPath(string basePath, ArrayHelpers.ObjectList parts, char separator)
        {
            basePath = AppendSeparator(basePath, separator);
            for (int i = 0; i < parts.Count; i++)
            {
                basePath = basePath + (string)parts[i] + separator;
            }
            return basePath;
        }
        
        /// <summary>
        /// Returns an empty string for a null or empty path, so joining a name to it leaves the
        /// bare name; a path already ending in either separator is returned as it is.
        /// </summary>
        private static string AppendSeparator(string path, char separator)
        {
            if (TextUtilities.IsNullOrEmpty(path))
            {
                return "";
            }

            char last = path[path.Length - 1];
            if (last == localSeparator || last == RemoteSeparator)
            {
                return path;
            }
            else
            {
                return path + separator;
            }
        }

        /// <summary>
        /// Wraps a path in double quotes only when it has a space or backslash and is not already
        /// quoted, e.g. "my dir/f" is quoted but "dir/f" is not.
        /// </summary>
        private static string QuoteIfNeeded(string path)
        {
            if (TextUtilities.IsNullOrEmpty(path))
            {
                return path;
            }

            if (path[0] == '"' && path[path.Length - 1] == '"')
            {
                return path;
            }
            else if (path.IndexOf(' ') < 0 && path.IndexOf('\\') < 0)
            {
                return path;
            }
            else
            {
                return "\"" + path + "\"";
            }
        }

        /// <summary>
        /// Accepts only a non-empty single name: ".", ".." and any name holding '/', '\' or the
        /// local separator are rejected.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            if (TextUtilities.IsNullOrEmpty(name) || name.Equals(".") || name.Equals(".."))
            {
                return false;
            }
            return name.IndexOf(RemoteSeparator) < 0 && name.IndexOf('\\') < 0 && name.IndexOf(localSeparator) < 0;
        }

        /// <summary>
        /// '?', '*' and '&lt;' all count as wildcards, so a path holding any of them is treated as
        /// a pattern.
        /// </summary>
        private static bool HasWildcards(string path)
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
        /// Returns the later of the last '\' and the last '/', or -1 when neither occurs.
        /// </summary>
        private static int LastSeparatorIndex(string path)
        {
            int backslash = path.LastIndexOf('\\');
            int index = path.LastIndexOf(RemoteSeparator);
            if (backslash > index)
            {
                index = backslash;
            }
            return index;
        }

        /// <summary>
        /// "/x" gives "/", "C:\x" keeps the separator and gives "C:\", "dir/x" gives "dir", and a
        /// path with no separator gives an empty string.
        /// </summary>
        private static string GetDirectoryName(string path)
        {
            int index = LastSeparatorIndex(path);
            if (index == 0)
            {
                return TextUtilities.Substring(path, 0, 1);
            }
            else if (index == -1)
            {
                return "";
            }
            else if (index > 1 && path[index - 1] == ':')
            {
                return TextUtilities.Substring(path, 0, index + 1);
            }
            else
            {
                return TextUtilities.Substring(path, 0, index);
            }
        }
        
        /// <summary>
        /// Returns the text after the last '/' or '\', e.g. "dir/x" gives "x", or the whole path
        /// when there is no separator.
        /// </summary>
        private static string GetFileName(string path)
        {
            int index = LastSeparatorIndex(path);
            if (index == -1)
            {
                return path;
            }
            else
            {
                return TextUtilities.Substring(path, index + 1);
            }
        }

        /// <summary>
        /// The single zero byte sent as the start signal and as each acknowledgement; one array is
        /// shared by all instances.
        /// </summary>
        private static byte[] zeroByte= new byte[1];
        /// <summary>
        /// Taken once from FileMetadata, so every instance joins local paths with the same
        /// character.
        /// </summary>
        private static char localSeparator = ArrayHelpers.FileMetadata.Separator;

    }

    /// <summary>
    /// Pairs a reference name with the command it belongs to, plus a sequence number.
    /// </summary>
    class CommandReference : CloneableBase
    {
        public SessionCommand ownerCommand;
        public int sequenceNumber;
        public string referenceName = "";

        public CommandReference(string name, SessionCommand command)
        {
            referenceName = name;
            ownerCommand = command;
        }

        public string GetReferenceName()
        {
            return (referenceName == null ? "" : referenceName);
        }

        /// <summary>
        /// The copy shares the same owner command and name but starts with a sequence number of 0.
        /// </summary>
        public override object Clone()
        {
            CommandReference copy = new CommandReference(referenceName, ownerCommand);
            return copy;
        }
    }

    /// <summary>
    /// Maps SSH cipher and MAC algorithm names to byte sizes; unknown names throw
    /// CacheFormatException 1005.
    /// </summary>
    class AlgorithmSizes
    {
        public AlgorithmSizes() { }

        /// <summary>
        /// Names must match exactly: the AES names give 16, the 3DES, CAST and Blowfish names give
        /// 8, the arcfour names give 0, the two GCM names give 12 and the chacha20 name gives 8.
        /// </summary>
        public static int GetBlockSize(string algorithm)
        {
            if (algorithm.Equals("aes256-cbc") || algorithm.Equals("aes256-ctr") ||
                algorithm.Equals("aes192-cbc") || algorithm.Equals("aes192-ctr") || algorithm.Equals("aes128-cbc") || algorithm.Equals("aes128-ctr"))
            {
                return 16;
            }
            else if (algorithm.Equals("3des-cbc") || algorithm.Equals("3des-ctr"))
            {
                return 8;
            }
            else if (algorithm.Equals("cast128-cbc"))
            {
                return 8;
            }
            else if (algorithm.Equals("blowfish-cbc"))
            {
                return 8;
            }
            else if (algorithm.Equals("arcfour") || algorithm.Equals("arcfour128") || algorithm.Equals("arcfour256"))
            {
                return 0;
            }
            else if (algorithm.Equals("aes128-gcm@openssh.com") || algorithm.Equals("aes256-gcm@openssh.com"))
            {
                return 12;
            }
            else if (algorithm.Equals("chacha20-poly1305@openssh.com"))
            {
                return 8;
            }

            string message = "Cipher algorithm \"" + algorithm + "\" not supported.";
            throw new CacheFormatException(1005, message);
        }

        /// <summary>
        /// Names must match exactly; the size follows the key length in the name, e.g. "aes192-ctr"
        /// gives 24, "3des-cbc" gives 24 and "arcfour256" gives 32.
        /// </summary>
        public static int GetKeySize(string algorithm)
        {
            if (algorithm.Equals("aes256-cbc") || algorithm.Equals("aes256-ctr") || algorithm.Equals("aes256-gcm@openssh.com"))
            {
                return 32;
            }
            else if (algorithm.Equals("aes192-cbc") || algorithm.Equals("aes192-ctr"))
            {
                return 24;
            }
            else if (algorithm.Equals("aes128-cbc") || algorithm.Equals("aes128-ctr") || algorithm.Equals("aes128-gcm@openssh.com"))
            {
                return 16;
            }
            else if (algorithm.Equals("3des-cbc") || algorithm.Equals("3des-ctr"))
            {
                return 24;
            }
            else if (algorithm.Equals("cast128-cbc"))
            {
                return 16;
            }
            else if (algorithm.Equals("blowfish-cbc"))
            {
                return 16;
            }
            else if (algorithm.Equals("arcfour") || algorithm.Equals("arcfour128"))
            {
                return 16;
            }
            else if (algorithm.Equals("arcfour256"))
            {
                return 32;
            }
            else if (algorithm.Equals("chacha20-poly1305@openssh.com"))
            {
                return 64;
            }
            string message = "Cipher algorithm \"" + algorithm + "\" not supported.";
            throw new CacheFormatException(1005, message);
        }

        /// <summary>
        /// Names are matched by prefix, so anything starting with "hmac-sha2-512" gives 64; only
        /// the hmac-sha1 family honours truncated, dropping from 20 to 16, and every name starting
        /// with "umac-" gives 16.
        /// </summary>
        public static int GetMacSize(string algorithm, bool truncated)
        {
            if (algorithm.StartsWith("hmac-sha1", StringComparison.Ordinal))
            {
                if (!truncated)
                {
                    return 20;
                }
                return 16;
            }
            if (algorithm.StartsWith("hmac-md5", StringComparison.Ordinal))
            {
                return 16;
            }
            if (algorithm.StartsWith("hmac-sha2-256", StringComparison.Ordinal))
            {
                return 32;
            }
            if (algorithm.StartsWith("hmac-sha2-512", StringComparison.Ordinal))
            {
                return 64;
            }
            if (algorithm.StartsWith("hmac-ripemd160", StringComparison.Ordinal))
            {
                return 20;
            }
            if (algorithm.StartsWith("umac-", StringComparison.Ordinal))
            {
                return 16;
            }

            string message = "HMAC algorithm \"" + algorithm + "\" not supported.";
            throw new CacheFormatException(1005, message);
        }
    }
}
