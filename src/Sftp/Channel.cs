/*
 * Tracks the state of SSH channels and of the file transfers that run over them. IntQueue is a
 * bounded first-in, first-out list of packet sizes: sizes are appended as packets go out and
 * removed from the front only when a matching size comes back. TransferJob holds one transfer's
 * handle, byte counters, timestamps and the local stream it reads or writes; Open, OpenForUpload,
 * Attach and AttachNamed set up that stream, and Close releases it. SshChannel keeps local and
 * remote window and packet limits and a locked outgoing buffer, and splits incoming bytes into
 * chunks by fixed size, delimiter or minimum length before handing each chunk to its host's
 * OnChannelData. SessionChannel2 adds Attach and Detach, which bind a channel to a session
 * connection and later unbind it.
 */
#pragma warning disable CS8632, CS8669

using System;

namespace Sftp
{
    /// <summary>
    /// Represents a simple window for SSH data transmission.
    /// </summary>
    internal class IntQueue
    {
        /// <summary>
        /// Queued sizes in arrival order, with the oldest at index 0; only the first _count slots
        /// hold live entries.
        /// </summary>
        private int[] _items;
        private int _count;
        /// <summary>
        /// Stored by SetMarker and returned by GetMarker; nothing else in this class reads it.
        /// </summary>
        private int _marker;

        public IStringSink Observer;
        /// <summary>
        /// The logical limit that Enqueue and IsFull check. It can be smaller than _items.Length,
        /// because SetCapacity grows the array but never shrinks it.
        /// </summary>
        private int _capacity = 128;
        /// <summary>
        ///  Creates a window of default size (128 octets).
        /// </summary>
        internal IntQueue()
        {
            // Field initializers run before the constructor body, so the array starts with 128
            // slots.
            _items = new int[_capacity];
        }
        /// <summary>
        /// Adds a packet to the window.
        /// </summary>
        /// <param name="size">packet size</param>
        /// <returns>0 on success</returns>
        public int Enqueue(int size)
        {
            // Appends at the tail. When the limit is reached, nothing is stored and 1 is returned;
            // with capacity 128 and 128 entries, the 129th call returns 1.
            if (_count < _capacity)
            {
                _items[_count] = size;
                _count++;
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Removes a packet from the window.
        /// </summary>
        /// <param name="size">packet size</param>
        /// <returns>0 on success</returns>
        public int RemoveFront(int size)
        {
            // The front entry is removed only when it equals the given size, so removals must come
            // in the same order as the enqueues. For example, with the queue holding 32768 then
            // 1024, RemoveFront(1024) returns 1 and the queue is left unchanged.
            if ((_count > 0) && (_items[0] == size))
            {
                // Shifts every remaining entry one slot left, so each removal costs time in
                // proportion to the queue length.
                for (int i = 1; i < _count; i++)
                {
                    _items[i - 1] = _items[i];
                }
                _count--;
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Returns the inflight packet size.
        /// </summary>
        /// <returns>packet size</returns>
        internal int Peek()
        {
            if (_count > 0)
            {
                return _items[0];
            }
            else
            {
                // Returns -1 for an empty queue. A stored -1 would look the same to callers.
                return -1;
            }
        }
        /// <summary>
        /// Returns True if the window is full.
        /// </summary>
        /// <returns>True of False</returns>
        internal bool IsFull()
        {
            // Uses the same limit as Enqueue, so a true result means the next Enqueue returns 1.
            return _count == _capacity;
        }
        /// <summary>
        /// Gets the fitted packets count.
        /// </summary>
        /// <returns>packet count</returns>
        internal int GetCount()
        {
            return _count;
        }
        /// <summary>
        /// Returns the max packet size.
        /// </summary>
        /// <returns>size</returns>
        internal int GetMarker()
        {
            return _marker;
        }
        /// <summary>
        /// Sets the max packet size.
        /// </summary>
        /// <param name="marker">max packet size</param>
        /// <returns>0 on success</returns>
        internal int SetMarker(int marker)
        {
            _marker = marker;
            return 0;
        }
        /// <summary>
        /// Sets the window size.
        /// </summary>
        /// <param name="capacity">window size</param>
        /// <returns>0 on success</returns>
        internal int SetCapacity(int capacity)
        {
            // The array only grows. Lowering the capacity keeps the array and any entries beyond
            // the new limit.
            if (capacity > _items.Length)
            {
                // Array.Resize copies the existing entries into the larger array, so queued sizes
                // survive.
                Array.Resize(ref _items, capacity);
            }
            _capacity = capacity;
            return 0;
        }
        /// <summary>
        /// Gets the window size.
        /// </summary>
        /// <returns>window size</returns>
        internal int GetCapacity()
        {
            return _capacity;
        }
        // The names SftpFileSession calls these members by.
        public IStringSink Attributes { get { return Observer; } set { Observer = value; } }
        /// <summary>
        /// A public field that this class never reads or writes.
        /// </summary>
        public int ProgressPercent;
        /// <summary>
        /// This and the following aliases forward to the named methods and return their results
        /// unchanged.
        /// </summary>
        internal int _dlB(int size) { return Enqueue(size); }
        internal int _1Sb(int size) { return RemoveFront(size); }
        internal int _qbA() { return Peek(); }
        internal bool _MlA() { return IsFull(); }
        internal int _mdA() { return GetCount(); }
        internal int _L6A() { return GetMarker(); }
        internal int _9uc(int marker) { return SetMarker(marker); }
        internal int _rGd(int capacity) { return SetCapacity(capacity); }
    }
    /// <summary>
    /// Represents a file transfer request.<para/>
    /// </summary>
    internal class TransferJob
    {
        /// <summary>
        /// An opaque byte array taken in the constructor or through SetData and returned by
        /// GetData.
        /// </summary>
        private byte[] _handle;
        /// <summary>
        /// A nonzero value marks a resumed download: Open then requires the local file to exist and
        /// changes the writer's flag.
        /// </summary>
        private long _startByte;
        private long _bytesTransferred;
        private long _bytesTotal;
        private long _position;
        private long _resumeOffset;
        private long _modifiedTime;
        private long _accessTime;
        private long _createTime;
        /// <summary>
        /// Set by Open or Attach, returned by GetReader, and flushed and closed by Close.
        /// </summary>
        private Runtime2.IDataStream _outputStream;
        /// <summary>
        /// Set by AttachNamed, returned by GetWriter, and closed by Close without a flush.
        /// </summary>
        private Runtime2.IDataStream _inputStream;
        private TimeStamp _status;
        /// <summary>
        /// Starts as true. Open, Attach and AttachNamed set it to false, and Close sets it back to
        /// true.
        /// </summary>
        private bool _closed = true;
        /// <summary>
        /// Decides whether Close closes the streams or only drops its references to them.
        /// </summary>
        private bool _ownsStream = true;
        private string _localFile = "";
        private string _fileName = "";
        /// <summary>
        /// Each job gets its own queue of packet sizes.
        /// </summary>
        public IntQueue Queue = new IntQueue();
        public long elapsed;
        /// <summary>
        /// Sets the Handle.
        /// </summary>
        /// <param name="handle">Handle</param>
        public void SetData(byte[] handle)
        {
            _handle = handle;
        }
        /// <summary>
        /// Returnsthe Handle.
        /// </summary>
        /// <returns>Handle</returns>
        public byte[] GetData()
        {
            return _handle;
        }
        public long GetStartByte()
        {
            return _startByte;
        }
        public void SetStartByte(long value)
        {
            _startByte = value;
        }
        public long GetBytesTransferred()
        {
            return _bytesTransferred;
        }
        public void SetBytesTransferred(long value)
        {
            _bytesTransferred = value;
        }
        public long GetBytesTotal()
        {
            return _bytesTotal;
        }
        public void SetBytesTotal(long value)
        {
            _bytesTotal = value;
        }
        public long GetAccessTime()
        {
            return _accessTime;
        }
        public void SetAccessTime(long value)
        {
            _accessTime = value;
        }
        public long GetCreateTime()
        {
            return _createTime;
        }
        public void SetCreateTime(long value)
        {
            _createTime = value;
        }
        public long GetModifiedTime()
        {
            return _modifiedTime;
        }
        public void SetModifiedTime(long value)
        {
            _modifiedTime = value;
        }
        public Runtime2.IDataStream GetReader()
        {
            return _outputStream;
        }
        public Runtime2.IDataStream GetWriter()
        {
            return _inputStream;
        }
        public bool IsClosed()
        {
            return _closed;
        }
        public TimeStamp GetStatus()
        {
            return _status;
        }
        public void SetStatus(TimeStamp value)
        {
            _status = value;
        }
        public void SetPosition(long value)
        {
            _position = value;
        }
        public long GetPosition()
        {
            return _position;
        }
        /// <summary>
        /// Adds to the current position; a negative value moves it back.
        /// </summary>
        public void Advance(long value)
        {
            _position += value;
        }
        public void SetResumeOffset(long value)
        {
            _resumeOffset = value;
        }
        public long GetResumeOffset()
        {
            return _resumeOffset;
        }
        public void AddResumeOffset(long value)
        {
            _resumeOffset += value;
        }
        public void SetLocalFile(string value)
        {
            _localFile = value;
        }
        public string GetLocalFile()
        {
            return _localFile;
        }
        public void SetFileName(string value)
        {
            _fileName = value;
        }
        public string GetFileName()
        {
            return _fileName;
        }
        /// <summary>
        /// Leaves both streams null and _closed true until Open or one of the attach methods runs.
        /// </summary>
        internal TransferJob(string localFile, byte[] handle)
        {
            _localFile = localFile;
            _handle = handle;
        }
        public void Close()
        {
            // The output stream is flushed before it is closed so buffered data reaches the file.
            // An IOException from the flush is swallowed so the close still goes ahead.
            if (_outputStream != null)
            {
                try
                {
                    _outputStream.Flush();
                }
                catch (System.IO.IOException)
                {
                }
                // Streams attached with ownsStream false stay open for their owner; only this
                // job's reference to them is cleared.
                if (_ownsStream)
                {
                    try
                    {
                        _outputStream.Close();
                    }
                    catch(System.IO.IOException)
                    {

                    }
                }
                // The reference is cleared in both cases, so a second Close skips this stream.
                _outputStream = null;
            }
            if (_inputStream != null)
            {
                if (_ownsStream)
                {
                    try
                    {
                        _inputStream.Close();
                    }
                    catch (System.IO.IOException)
                    {

                    }
                }
                _inputStream = null;
            }
            _closed = true;
        }
        public void Open(string localFile, bool overwrite)
        {
            // An empty path skips file checks and creation, yet the job is still marked open, with
            // no output stream.
            if (localFile.Length > 0)
            {
                // The overwrite check below only applies when _startByte is 0, so a resume with
                // overwrite false goes on to the next check.
                Runtime2.LocalFileInfo fileInfo = new Runtime2.LocalFileInfo(localFile);
                // If overwrite is set to false, make sure the file does not exist.
                if (!overwrite && fileInfo.Exists() && _startByte == 0)
                {
                    string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                    throw new CryptoException(1108, message);
                }
                // A resume needs an existing file; for example, a start byte of 1000 with no local
                // file throws code 1107.
                if (_startByte > 0)
                {
                    if (!fileInfo.Exists())
                    {
                        string message = "Cannot download file: LocalFile does not exist and StartByte > 0";
                        throw new CryptoException(1107, message);
                    }
                }
                try
                {
                    // The second argument is true when overwrite is false or a start byte is set,
                    // and false only for a fresh overwriting download.
                    _outputStream = new Runtime2.LocalFileWriter(localFile, !overwrite || _startByte > 0);
                } 
                catch (System.IO.IOException ex)
                {
                    // Only an IOException is wrapped, with ISshChannel.ErrorCreateFile; other
                    // exception types pass through unchanged.
                    string message = "Cannot create file: " + CryptoException.GetMessage(ex);
                    throw new CryptoException(ISshChannel.ErrorCreateFile, message);
                }
            }
            // _fileName is set even when the path is empty.
            _fileName = localFile;
            _ownsStream = true;
            _closed = false;
        }
        /// <summary>
        /// fileSize is a one-element array used as an output slot: fileSize[0] receives the file
        /// length before the file is opened. Each failure throws a CryptoException instead of
        /// returning null.
        /// </summary>
        public static Runtime2.IDataStream OpenForUpload(string localFile, long[] fileSize, long offset)
        {
            Runtime2.IDataStream stream = null;
	        string error;
	        // An empty path and a missing file both throw code 1107.
	        if (localFile.Length == 0)
            {
                error = "You must set LocalFile or UploadStream before attempting to upload.";
                throw new CryptoException(1107, error);
            }
            Runtime2.LocalFileInfo fileInfo = new Runtime2.LocalFileInfo(localFile);
	        if (!fileInfo.Exists())
            {
                string message = "Cannot upload file: LocalFile does not exist.";
                throw new CryptoException(1107, message);
            }
            fileSize[0] = fileInfo.Length;
            try
            {
                stream = new Runtime2.LocalFileReader(localFile);
            }
            catch (System.IO.IOException ex)
            {
                string message = "Cannot open LocalFile: " + CryptoException.GetMessage(ex);
                throw new CryptoException(ISshChannel.ErrorLocalFile, message);
            }
            // Only a positive offset causes a seek; zero or a negative offset reads from the
            // start.
            if (offset > 0)
            {
                try
                {
                    stream.Seek(offset);
                }
                catch (System.IO.IOException ex)
                {
                    string message = "Cannot seek into LocalFile: " + CryptoException.GetMessage(ex);
                    throw new CryptoException(ISshChannel.ErrorLocalFile, message);
                }
	        }
	        return stream;
        }
        /// <summary>
        /// Installs a caller-supplied stream as the output stream, which GetReader returns. Unlike
        /// AttachNamed, it keeps the current _bytesTransferred.
        /// </summary>
        public void Attach(Runtime2.IDataStream stream, bool ownsStream)
        {
            _closed = false;
            _outputStream = stream;
            _ownsStream = ownsStream;
        }
        /// <summary>
        /// Installs the stream as the input stream, which GetWriter returns, and resets
        /// _bytesTransferred to 0 so counting starts fresh for this file.
        /// </summary>
        public void AttachNamed(string fileName, Runtime2.IDataStream stream, bool ownsStream)
        {
            _fileName = fileName;
            _closed = false;
            _inputStream = stream;
            _ownsStream = ownsStream;
            _bytesTransferred = 0;
        }        
    }
    // Internal representation of a SSH channel.
    internal class SshChannel : CloneableBase
    {
        // constants
        public const int StateClosed = 0;   // New channel
        public const int StateOpening = 1; // W8 for reply
        public const int StateOpen = 2;   // The channel is established
        public const int StateEof = 4;   // The channel is gracefully closed      
        /// <summary>
        /// Becomes null after SendClose, SetHost(null) or a Detach. Most methods check for null
        /// first, but SendMessage, SendMessageWith and Unregister do not.
        /// </summary>
        private ISftpRequestContext _host;

        private string _channelData = "";
        /// <summary>
        /// Every pending-data method locks on this buffer object, so appends and removals from
        /// different threads do not interleave.
        /// </summary>
        private ByteBuffer _pendingBuffer = new ByteBuffer(); // Data ready to transmit to the server
        private bool _receiveEnabled = true; // Is window available?
        private string _channelType;
        private int _localChannelId;  // Our channel identifier
        private int _localWindowSize;  // Channel window size
        private int _localMaxPacket;  // Maximum packet size

        /// <summary>
        /// Collects incoming bytes until ProcessInput or ProcessDelimited finds a complete chunk;
        /// leftover bytes wait for the next call.
        /// </summary>
        private ByteBuffer _receiveBuffer = new ByteBuffer(); // an internal buffer for data coming from the server

        private int _remoteChannelId;  // Server's channel;
        private long _remoteWindowSize; // Server's window size
        private int _remoteMaxPacket;   // Maximal packet size
        private bool _eofSent;
        private bool _closed;

        /// <summary>
        /// When this is 0, ProcessInput delivers everything buffered as one chunk.
        /// </summary>
        private int _readSize; // Controls how the data is being sent to DataRetrieved event, by FixedLength octets
        /// <summary>
        /// True while ProcessInput is running, so a SetReadSize call from a data handler does not
        /// start a nested ProcessInput.
        /// </summary>
        private bool _processing;

        private string _delimiter = ""; // Controls how the data is being sent to DataRetrieved event, by Delimiter
        private int _flags;

        /// <summary>
        /// Stored and returned only; this class does not use it in any window arithmetic.
        /// </summary>
        private long _initialWindow;
        private int _exitCode;
        private int _sendLimit;
        private bool _delimiterFound;
        private int _minBytes;
        public bool autoFlush;
        public long GetInitialWindow()
        {
            return _initialWindow;
        }
        public void SetInitialWindow(long value)
        {
            _initialWindow = value;
        }
        public int GetFlags()
        {
            return _flags;
        }
        public void SetFlags(int value)
        {
            _flags = value;
        }
        public int GetMinBytes()
        {
            return  _minBytes;
        }
        public void SetMinBytes(int value)
        {
            _minBytes = value;
        }
        /// <summary>
        /// Retrieves the Delimiter.
        /// </summary>
        /// <returns>Delimiter</returns>
        public string GetDelimiter()
        {
            return _delimiter;
        }
        /// <summary>
        /// Returns True when the last chunk of data passed to the user ended at the delimiter.
        /// </summary>
        /// <returns>True if the delimiter was found, False otherwise</returns>
        public bool IsDelimiterFound()
        {
            return _delimiterFound;
        }
        public void SetDelimiter(string value)
        {
            _delimiter = value;
        }
        public void ProcessInput(byte[] data)
        {
            // The flag is raised before any callback runs, so a handler that calls SetReadSize
            // only changes the size; the loop below applies the new size on its next pass.
            _processing = true;
            try
            {
                if ((data != null) && (data.Length > 0))
                {
                    _receiveBuffer.Append(data);
                }
                // One DataBuffer is reused for every chunk, and its contents are replaced at the
                // start of each iteration.
                DataBuffer buffer = new DataBuffer();
                // With a read size of 4 and 10 buffered bytes, two 4-byte chunks are delivered and
                // 2 bytes stay buffered. With a read size of 0, the whole buffer goes out as one
                // chunk. An empty buffer ends the loop in both cases.
                while ((_receiveBuffer.GetLength() >= _readSize)&&(_receiveBuffer.GetLength() > 0))
                {
                    if (_readSize > 0)
                    {
                        data = _receiveBuffer.GetRange(0, _readSize);
                        _receiveBuffer = _receiveBuffer.Remove(0, _readSize);
                    }
                    else
                    {
                        data = _receiveBuffer.ToArray();
                        _receiveBuffer.Clear();
                    }
                    buffer.Reset();
                    buffer.WriteBytes(data);
                    buffer.Rewind();
                    // Without a host, chunks are still taken out of the buffer and then dropped.
                    if (_host != null)
                    {
                        _host.OnChannelData(this, buffer);
                    }
                }
            }
            finally
            {
                // The finally block clears the flag even if a handler throws; any undelivered
                // bytes stay in _receiveBuffer.
                _processing = false;
            }
        }
        /// <summary>
        /// Delivers a chunk when either _minBytes bytes are buffered or the delimiter appears in
        /// the buffer. If _minBytes is 0 and the delimiter is empty, nothing is delivered and data
        /// only accumulates.
        /// </summary>
        public void ProcessDelimited(byte[] data)
        {
            if ((data != null) && (data.Length > 0))
            {
                _receiveBuffer.Append(data);
            }
		    int index = -1;
		    DataBuffer buffer = new DataBuffer();
		    // Because || short-circuits, the delimiter search runs and index is reassigned only
		    // when the minimum-byte test fails.
		    while (((_minBytes > 0) && (_receiveBuffer.GetLength() >= _minBytes)&&(_receiveBuffer.GetLength()>0)) || 
                ((_delimiter.Length > 0) && ((index = _receiveBuffer.IndexOf(ByteUtil.GetBytes(_delimiter))) >= 0)))
            {
                if (index >= 0)
                {
                    // The delimiter is cut from the chunk and removed along with it. For example,
                    // with a 2-character delimiter found at index 2 in a 6-byte buffer, 2 bytes
                    // are delivered, 4 are removed and 2 remain.
                    data = _receiveBuffer.GetRange(0, index);
                    _receiveBuffer = _receiveBuffer.Remove(0, index + _delimiter.Length);
                }
                else
                {
                    // The minimum-byte path delivers the whole buffer, not exactly _minBytes
                    // bytes.
                    data = _receiveBuffer.ToArray();
                    _receiveBuffer.Clear();
                }
			    // Tells the handler, through IsDelimiterFound, whether the current chunk ended at
			    // a delimiter.
			    _delimiterFound = (index>=0);
			    buffer.Reset();
			    buffer.WriteBytes(data);
			    buffer.Rewind();
			    if (_host != null) 
				    _host.OnChannelData(this, buffer);
		    }		    
        }
        /// <summary>
        /// Gets the fixed-size length to be returned as a chunk of data to the user.
        /// </summary>
        /// <returns>Size in octets</returns>
        public int GetReadSize()
        {
            return _readSize;
        }
        /// <summary>
        ///  Sets the fixed-size length to be returned as a chunk of data to the user.
        /// </summary>
        /// <param name="size">Size in octets</param>
        public void SetReadSize(int size)
        {
            // Re-chunks already buffered data at once under the new size, except during
            // ProcessInput, whose loop applies the new size itself.
            _readSize = size;
            if (!_processing)
            {
                ProcessInput(null);
            }
        }
        internal SshChannel(ISftpRequestContext host,string channelType,string channelData)
        {
            _host = host;
            _channelType = channelType;
            _channelData = channelData;
            
        }
        /// <summary>
        /// Sets channel data during channel Open phase
        /// </summary>
        /// <param name="channelId">Channel identifier</param>
        /// <param name="windowSize">Window size</param>
        /// <param name="maxPacket">Maximum packet size</param>
        public void SetLocalWindowInfo(int channelId, int windowSize, int maxPacket)
        {
            // These are our side's values: the channel id, receive window and maximum packet size.
            _localChannelId = channelId;
            _localMaxPacket = maxPacket;
            _localWindowSize = windowSize;
        }
        /// <summary>
        /// Forwards to SetLocalWindowInfo unchanged.
        /// </summary>
        public void _jrA(int channelId, int windowSize, int maxPacket)
        {
            SetLocalWindowInfo(channelId, windowSize, maxPacket);
        }
        /// <summary>
        /// Sets internal fields of a channel during the channel Open phase.
        /// </summary>
        /// <param name="channelId">remote channel identifier</param>
        /// <param name="windowSize">window size</param>
        /// <param name="maxPacket">maximal packet size</param>
        public void SetRemoteWindowInfo(int channelId, long windowSize, int maxPacket)
        {
            _remoteChannelId = channelId;
            _remoteMaxPacket = maxPacket;
            _remoteWindowSize = windowSize;
        }
        /// <summary>
        /// Use this menthod to check whether channel has any more data to send to the server 
        /// </summary>
        /// <returns>True if the channel has more data to send to the server</returns>
        public bool HasPendingData()
        {
            lock (_pendingBuffer)
            {
                return (_pendingBuffer.GetLength()) > 0;
            }
        }
        public int GetPendingCount()
        {
            lock (_pendingBuffer)
            {
                return (_pendingBuffer.GetLength());
            }
        }

        /// <summary>
        /// Reads the buffer under the same lock that AppendPending and RemovePending take.
        /// </summary>
        public byte[] GetPendingBytes()
		{
            lock (_pendingBuffer)
            {
                return _pendingBuffer.GetBytes();
            }
        }
        
        public void AppendPending(byte[] data, int offset, int count)
		{
            lock (_pendingBuffer)
            {
                // AppendRange is given an end index rather than a count; offset 5 with count 10
                // passes the range 5 to 15.
                _pendingBuffer.AppendRange(data, offset, offset + count);
            }
		}
        /// <summary>
        /// Removes data of the specified size from the outgoing buffer.
        /// </summary>
        /// <param name="count">Number of octets</param>
        public void RemovePending(int count)
        {
            // Removing exactly the buffered length clears the buffer; a smaller count removes that
            // many bytes from the front.
            lock (_pendingBuffer)
            {
                if (count == _pendingBuffer.GetLength())
                {
                    _pendingBuffer.Clear();
                }
                else
                {
                    _pendingBuffer.Remove(0, count);
                }
            }
        }

        public string GetChannelType()
        {
            return _channelType;
        }
        public string GetChannelData()
        {
            return _channelData;
        }
        public int GetLocalChannelId()
        {
            return _localChannelId;
        }
        public int GetLocalWindow()
        {
            return _localWindowSize;
        }
        /// <summary>
        /// Our maximum packet size, as sent to the server in the channel open request.
        /// </summary>
        /// <returns>Maximal packet size</returns>
        public int GetLocalMaxPacket()
        {
            return _localMaxPacket;
        }
        public int GetSendLimit()
        {
            return _sendLimit;
        }
        public int GetChannelNumber()
        {
            return _remoteChannelId;
        }
        public long GetSendWindow()
        {
            return _remoteWindowSize;
        }
        public int GetMaxPacket()
        {
            return _remoteMaxPacket;
        }
        /// <summary>
        /// Calculates the optimal size of the packet to be sent over the channel.
        /// </summary>
        /// <returns>Packet size</returns>
        public long GetSendableBytes()
        {
            // With a remote maximum packet of 32768 and a remote window of 10000, this returns
            // 10000.
            return Math.Min(_remoteMaxPacket, _remoteWindowSize);
        }
        public void ReduceLocalWindow(int count)
        {
            // None of these four adjusters checks bounds, so callers must keep the window counts
            // consistent with the data actually sent or received.
            _localWindowSize -= count;
        }
        public void ReduceSendWindow(int count)
        {
            _remoteWindowSize -= count;
        }
        public void IncreaseLocalWindow(int count)
        {
            _localWindowSize += count;
        }
        public void IncreaseSendWindow(int count)
        {
            _remoteWindowSize += count;
        }
        /// <summary>
        /// Spreads the Window Adjustment request.
        /// </summary>
        public void Unregister()
        {
            // Calls the host without a null check; SetReceiveEnabled checks for a host before
            // calling this.
            _host.AdjustWindow(this);
        }
        public void SetReceiveEnabled(bool enabled)
        {
            // Nothing changes when the value is the same, when there is no host, or when the host
            // has flow control disabled; in those cases _receiveEnabled keeps its old value.
            if (_receiveEnabled == enabled)
            {
                return;
            }
            if (_host == null)
            {
                return;
            }
            if (_host.IsFlowControlEnabled())
            {
                _receiveEnabled = enabled;
                // GetLocalWindow reads the local window size here. Re-enabling receive when it
                // has run out asks the host to adjust the window.
                if ((_receiveEnabled) && (GetLocalWindow() <= 0))
                {
                    Unregister();
                }
            }
        }
        public bool IsReceiveEnabled()
        {
            return _receiveEnabled;
        }
        public void Send(byte[] data)
        {
            SendData(data, 0, data.Length);
        }
        public void SendData(byte[] data, int offset, int count)
        {
            if (_host != null)
            {
                // When the host reports an extended data type above 0, SendData uses the
                // extended-data path instead of plain channel data.
                if(_host.GetExtendedDataType() >0)
                {
                    _host.SendExtendedData(this, data, offset, count);
                }
                else
                {
                    _host.SendChannelData(this, data, offset, count);
                }
            }
        }
        public void SendExtendedData(byte[] data, int offset, int count)
        {
            if (_host != null)
            {
                _host.SendExtendedData(this, data, offset, count);
            }
        }
        public void SendStandardData(byte[] data, int offset, int count)
        {
            if (_host != null)
            {
                _host.SendChannelData(this, data, offset, count);
            }
        }
        public bool IsExitSuccess()
        {
            // _exitCode defaults to 0, so a channel whose exit code was never set counts as
            // successful.
            return _exitCode == 0;
        }
        public void SetSendLimit(int value)
        {
            _sendLimit = value;
        }
        public int GetExitCode()
        {
            return _exitCode;
        }
        public void SetExitCode(int value)
        {
            _exitCode = value;
        }
        public string GetRemoteHost()
        {
            if (_host != null)
            {
                return _host.GetRemoteHost();
            }
            return "";
        }
        public bool IsClosedChannel()
        {
            return _closed;
        }
        public void SetClosed(bool value)
        {
            _closed = value;
        }
        public void SendClose()
        {
            if ((!_closed) && (_host != null))
            {
                // The host is detached and the channel marked closed before sending, so a second
                // SendClose and any later host-checking calls do nothing. The channel is marked
                // closed even if the host is disconnected and the message is never sent.
                ISftpRequestContext host = _host;
                _host = null;
                _closed = true;
                // As in the SSH connection protocol, the close message carries the server's
                // channel number as the recipient.
                DataBuffer message = RequestFieldCodec.CreateFromByte(ISftpRequestContext.MsgChannelClose);
                message.WriteInt(_remoteChannelId);
                if (host.IsConnected())
                {
                    host.SendMessage(message);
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
        public void SendEof()
        {
            // SendEof keeps the host. _eofSent is set after the if block as well, so with no host
            // or no connection the EOF is marked sent and not tried again.
            if ((!_eofSent) && (_host != null))
            {
                DataBuffer message = RequestFieldCodec.CreateFromByte(ISftpRequestContext.MsgChannelEof);
                message.WriteInt(_remoteChannelId);
                if (_host.IsConnected())
                {
                    _host.SendMessage(message);
                } 
            }
            _eofSent = true;
        }
        public void SendMessage(DataBuffer message)
        {
            // No null check: after SendClose or Detach this throws NullReferenceException.
            _host.SendMessage(message);
        }
        public void SendMessageWith(DataBuffer message, bool firstFlag, bool secondFlag)
        {
            _host.SendMessageWith(message, firstFlag, secondFlag);
        }
        public override object Clone()
        {
            // Cloning always fails with code 702.
            throw new CryptoException(702, "Clone is not supported by SSHChannel.");
        }
        public string GetTypeName()
        {
            return _channelType;
        }
        /// <summary>
        /// Reserves 48 bytes of the remote maximum packet for overhead and falls back to
        /// fallbackPacket when the remote maximum is below 48. For example, with a maximum of
        /// 32768, a length of 100000 and a window of 20000, maxData is 32720 and the result is
        /// 20000.
        /// </summary>
        public int GetSafeLength(int length, int fallbackPacket)
        {
            long result = 0;
            int maxData = GetMaxPacket() - 48;
            if (maxData < 0) 
                maxData = fallbackPacket - 48;
            result = (length < maxData) ? length : maxData;  /* limited by the length of the data */
            result = ((result < GetSendWindow()) ? result : GetSendWindow());    /* limited by the remote port's window size */
            return (int)result;
        }
        public void SetHost(ISftpRequestContext host)
        {
            _host = host;
        }
        public ISftpRequestContext GetHost()
		{
            return _host;
        }

        // overrideable methods
        protected internal virtual void OnMessageReceived(DataBuffer message)
        {
		
	    }    
    }
    /// <summary>
    /// A session channel that can be bound to and unbound from a session connection; it records
    /// readiness, retry and error counts, and the last error.
    /// </summary>
    internal class SessionChannel2 : SshChannel
    {
        /// <summary>
        /// Step and result codes that this class defines but does not read itself.
        /// </summary>
        public const int StepInit = 0;
        public const int StepRun = 1;
        public const int StepWait = 2;
        public const int StepDone = 3;
        public const int ResultOk = 0;
        public const int ResultPending = 1;
        public const int ResultFailed = 2;
        protected internal bool isReady;
        protected internal bool isAttached;
        protected internal int retryCount;
        protected internal int errorCount;
        protected internal ISshSessionChannel connection;
        protected internal string label = "";        
        
        protected internal object sessionId;
        protected internal CryptoException lastError;
        /// <summary>
        /// Starts with no host and the "session" type; a host is assigned when Attach is called.
        /// </summary>
        public SessionChannel2(string channelData):base(null,"session",channelData)
        {
        }
        public SessionChannel2(ISftpRequestContext host, string channelType, string channelData)
            : base(host, channelType, channelData)
        {
        }
        public void SetReady(bool ready)
        {
            isReady = ready;
        }
        public bool IsReady()
        {
            return isReady;
        }
        public bool IsAttached()
        {
            return isAttached;
        }
        public int GetErrorCount()
        {
            return errorCount;
        }
        public void SetError(int code, string message)
        {
            // Only records the error for later inspection; nothing is thrown.
            lastError = new CryptoException(code, message);
        }
        
        /// <summary>
        /// The host is set before registration, so the channel can send as soon as it is
        /// registered. The closed and EOF flags are reset so a reused channel can close and send
        /// EOF again. The channel is stored in the connection's channel table under its channel
        /// data, or the empty string when that is null, and SftpSession instances skip
        /// RegisterChannel.
        /// </summary>
        public virtual void Attach(ISshSessionChannel channelConnection)
        {
            isAttached = true;
            connection = channelConnection;
            sessionId = connection.SessionId;
            // Bind channel to a session
            SetHost(channelConnection);
            SetClosed(false);
            SetEofSent(false);
            DictionaryHelper.Put(channelConnection.GetChannels(), GetChannelData() ?? "", this);
            if (!(this is SftpSession))
            {
                channelConnection.RegisterChannel(this, null);
            }
        }
        /// <summary>
        /// Clears the counters, the error and the host so the channel can be attached again. It
        /// does not remove the channel from the connection's table or send a close.
        /// </summary>
        public void Detach()
        {
            isAttached = false;
            isReady = false;
            retryCount = 0;
            errorCount = 0;
            connection = null;
            sessionId = null;
            lastError = null;
            // Unbind channel to a session
            SetHost(null);
        }
        /// <summary>
        /// These hooks are empty here for subclasses to override.
        /// </summary>
        public virtual void OnOpen() { }
        public virtual void OnChannelUpdate(SessionChannel2 channel) { }
        public virtual void OnClose() { }
        public virtual void OnEof() { }
        public virtual void OnMessage(DataBuffer message) { }
        public virtual void OnRequest(string request, DataBuffer message, bool[] handled) { }
        public virtual void OnData(DataBuffer data) { }

    }

}
