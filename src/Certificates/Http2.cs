/*
 * Implements the client side of an HTTP/2 connection, along with the byte-level helpers that
 * message bodies pass through. Http2Session holds the negotiated settings, the two HPACK dynamic
 * tables and a single active stream. It sends the connection preface, numbers new streams,
 * refreshes a read deadline whenever bytes move, and forwards all output to its connection object.
 * The frame classes build a payload in each subclass and then let Http2Frame.Encode prepend the
 * nine-byte header, while HeadersFrame encodes and decodes HPACK header blocks against the
 * session's tables. ResponseDecoder strips gzip or zlib headers and inflates response chunks,
 * GzipCompressStream compresses a request body on demand, and ThreadedChunkStream and
 * BufferedPipeStream move data through background threads that share a caller-supplied lock and
 * poll in 20 ms steps.
 */
namespace Certificates
{
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Text;
	using System.Threading;
	/// <summary>
	/// Per-connection HTTP/2 state. Only one stream is tracked at a time: OpenStream replaces
	/// activeStream, and the data, close and timeout methods all act on that one stream. SendFrame
	/// and SendRawBytes push the read deadline forward and then hand the bytes to the connection.
	/// </summary>
	internal class Http2Session
	{
		public const int NoLimit = -1;
		/// <summary>
		/// The fixed connection preface that must come before the first frame on an HTTP/2
		/// connection; SendPreface writes it as a string ahead of the SETTINGS frame.
		/// </summary>
		private const string Preface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";
		public const int DefaultHeaderTableSize = 4096;
		private Logger2 connection;
		private Http2Stream activeStream;
		private HeaderTable inboundHeaderTable = new HeaderTable();
		private HeaderTable outboundHeaderTable = new HeaderTable();
		private bool prefaceSent;
		/// <summary>
		/// Client-opened streams use odd identifiers: OpenStream hands out 1, 3, 5 and so on, and
		/// Reset starts the sequence again at 1.
		/// </summary>
		private int nextStreamId = 1;
		private int headerTableSize = DefaultHeaderTableSize;
		private int enablePush = 0;
		private int maxConcurrentStreams = 100;
		/// <summary>
		/// Advertised in SendPreface both as the SETTINGS initial window size and as the
		/// connection-level WINDOW_UPDATE increment; Reset leaves it unchanged.
		/// </summary>
		private int connectionWindowSize = 2097152;
		private int initialStreamWindowSize = 65535;
		private int maxFrameSize = 16384;
		private int maxHeaderListSize = 32768;
		/// <summary>
		/// Receive windows are public fields that code outside this class updates; SendPreface adds
		/// the advertised increment to the connection window.
		/// </summary>
		public int ConnectionReceiveWindow = 65535;
		public int StreamReceiveWindow = 65535;
		/// <summary>
		/// Read timeout in seconds, where zero or less turns deadline tracking off. readDeadline is
		/// in the milliseconds of StreamUtil.CurrentMillis, so every refresh multiplies the timeout
		/// by 1000.
		/// </summary>
		private int readTimeout;
		private long readDeadline;
		/// <summary>
		/// Comma-separated header names that EncodeHeaders sends as literals without adding them to
		/// the table; an empty string lets every header be indexed.
		/// </summary>
		private string nonIndexedHeaders = "";
		internal Http2Session(Logger2 connection)
		{
			this.connection = connection;
			// Reset calls Reset on both header tables, so it depends on the field initializers
			// having created them before the constructor body runs.
			Reset();
		}
		public Http2Stream GetActiveStream()
		{
			return activeStream;
		}
		public HeaderTable GetInboundHeaderTable()
		{
			return inboundHeaderTable;
		}
		public HeaderTable GetOutboundHeaderTable()
		{
			return outboundHeaderTable;
		}
		public int GetConnectionId()
		{
			return connection.GetConnectionId();
		}
		public int GetHeaderTableSize()
		{
			return headerTableSize;
		}
		public int GetEnablePush()
		{
			return enablePush;
		}
		public int GetMaxConcurrentStreams()
		{
			return maxConcurrentStreams;
		}
		public int GetConnectionWindowSize()
		{
			return connectionWindowSize;
		}
		public int GetInitialStreamWindowSize()
		{
			return initialStreamWindowSize;
		}
		public int GetMaxFrameSize()
		{
			return maxFrameSize;
		}
		public int GetMaxHeaderListSize()
		{
			return maxHeaderListSize;
		}
		public string GetNonIndexedHeaders()
		{
			return nonIndexedHeaders;
		}
		public int GetReadTimeout()
		{
			return readTimeout;
		}
		public void SetHeaderTableSize(int value)
		{
			headerTableSize = value;
		}
		public void SetEnablePush(int value)
		{
			enablePush = value;
		}
		public void SetMaxConcurrentStreams(int value)
		{
			maxConcurrentStreams = value;
		}
		public void SetConnectionWindowSize(int value)
		{
			connectionWindowSize = value;
		}
		public void SetInitialStreamWindowSize(int value)
		{
			initialStreamWindowSize = value;
		}
		public void SetMaxFrameSize(int value)
		{
			maxFrameSize = value;
		}
		public void SetMaxHeaderListSize(int value)
		{
			maxHeaderListSize = value;
		}
		public void SetNonIndexedHeaders(string value)
		{
			nonIndexedHeaders = value;
		}
		public void SetReadTimeout(int value)
		{
			readTimeout = value;
		}
		/// <summary>
		/// Drops the connection reference. The sending, flushing, logging, event and connection-id
		/// methods all forward to it, so none of them may be called afterwards.
		/// </summary>
		public void Detach()
		{
			connection = null;
		}
		/// <summary>
		/// Returns the session to a fresh state: no active stream, empty HPACK tables, default
		/// settings, stream numbering back at 1, and the preface marked unsent.
		/// connectionWindowSize, maxFrameSize, StreamReceiveWindow, readTimeout and
		/// nonIndexedHeaders keep their current values.
		/// </summary>
		public void Reset()
		{
			activeStream = null;
			inboundHeaderTable.Reset();
			outboundHeaderTable.Reset();
			headerTableSize = DefaultHeaderTableSize;
			enablePush = 0;
			maxConcurrentStreams = 100;
			initialStreamWindowSize = 65535;
			maxHeaderListSize = 32768;
			prefaceSent = false;
			nextStreamId = 1;
			ConnectionReceiveWindow = 65535;
		}
		/// <summary>
		/// The order is fixed: the preface string first, then the SETTINGS frame, then a connection
		/// WINDOW_UPDATE. With the defaults the increment is 2097152, so ConnectionReceiveWindow
		/// rises from 65535 to 2162687. Afterwards IsPrefaceSent reports true until the next Reset.
		/// </summary>
		public void SendPreface()
		{
			connection.SendString(Preface);
			SettingsFrame settings = new SettingsFrame();
			settings.SetMaxConcurrentStreams(maxConcurrentStreams);
			settings.SetInitialWindowSize(connectionWindowSize);
			SendFrame(settings.Encode());
			LogHttp2("Send HTTP/2 Frame type is SettingsFrame(" + settings.GetFrameFlags().ToString() + ").", "HTTP2");
			WindowUpdateFrame windowUpdate = new WindowUpdateFrame();
			windowUpdate.SetWindowSizeIncrement(connectionWindowSize);
			SendFrame(windowUpdate.Encode());
			LogHttp2("Send HTTP/2 Frame type is WindowUpdateFrame(" + windowUpdate.GetFrameFlags().ToString() + ").", "HTTP2");
			ConnectionReceiveWindow += connectionWindowSize;
			prefaceSent = true;
		}
		public bool IsPrefaceSent()
		{
			return prefaceSent;
		}
		/// <summary>
		/// Creates a new stream and gives it the next odd identifier before its headers are
		/// encoded. The counter advances by 2 only after SendHeaders returns, so if SendHeaders
		/// throws, the same identifier is handed out again on the next call.
		/// </summary>
		public void OpenStream(FileSystem.ObjectList headers, bool endStream)
		{
			activeStream = new Http2Stream(this);
			activeStream.SetStreamId(nextStreamId);
			activeStream.SendHeaders(headers, endStream);
			nextStreamId += 2;
		}
		public void SendStreamData(byte[] data, int offset, int length, bool endStream)
		{
			// A stream whose session has been cleared counts as detached, and the data is ignored.
			// Unlike ForwardStreamData, this method requires activeStream to be non-null.
			if (activeStream.GetSession() != null)
			{
				activeStream.SendData(data, offset, length, endStream);
			}

		}
		/// <summary>
		/// Does nothing when the timeout is disabled. Otherwise, if no send or received data has
		/// refreshed readDeadline in time, the active stream is told through OnReadTimeout. With
		/// readTimeout 30, this happens once more than 30000 ms pass after the last refresh.
		/// </summary>
		public void CheckReadTimeout()
		{
			if (readTimeout <= 0)
			{
				return;
			}

			if (FileSystem.StreamUtil.CurrentMillis() > readDeadline)
			{
				activeStream.OnReadTimeout();
			}

		}
		public void CloseActiveStream()
		{
			if (activeStream.GetSession() != null)
			{
				activeStream.Close();
			}

		}
		public void ResetSession()
		{
			Reset();
		}
		public void FlushConnection()
		{
			connection.Flush();
		}
		/// <summary>
		/// Passes received DATA bytes to the active stream, first pushing the deadline forward so
		/// that arriving data counts as activity. Data that arrives with no live stream is dropped.
		/// </summary>
		public void ForwardStreamData(byte[] data, int length, bool endStream)
		{
			if (readTimeout > 0)
			{
				readDeadline = FileSystem.StreamUtil.CurrentMillis() + readTimeout * 1000;
			}

			if (activeStream != null && activeStream.GetSession() != null)
			{
				activeStream.ReceiveData(data, length, endStream);
			}

		}
		/// <summary>
		/// Each outgoing frame counts as activity and refreshes the read deadline before the bytes
		/// go to SendRawBytes.
		/// </summary>
		public void SendFrame(byte[] frame)
		{
			if (readTimeout > 0)
			{
				readDeadline = FileSystem.StreamUtil.CurrentMillis() + readTimeout * 1000;
			}

			SendRawBytes(frame, 0, frame.Length, 1);
		}
		public void SendRawBytes(byte[] data, int offset, int length, int kind)
		{
			if (readTimeout > 0)
			{
				readDeadline = FileSystem.StreamUtil.CurrentMillis() + readTimeout * 1000;
			}

			connection.SendRawBytes(data, offset, length, kind);
		}
		public void SendConnectionEvent(int eventId, object eventData)
		{
			connection.FireEvent(eventId, eventData);
		}
		public void LogInfo(string message, string category)
		{
			connection.LogInfo(message, category);
		}
		public void LogHttp2(string message, string category)
		{
			connection.LogHttp2(message, category);
		}
	}
	/// <summary>
	/// Decodes gzip or deflate response bodies chunk by chunk. SetContentEncoding must be called
	/// first to create the buffers and the decompressor. DecodeChunk then strips the gzip or zlib
	/// header once, feeds the rest to the decompressor, and leaves that call's output in
	/// decodedBuffer.
	/// </summary>
	internal class ResponseDecoder
	{
		/// <summary>
		/// Chooses DeflateDecompressor when true and Inflater when false. SetContentEncoding reads
		/// it when creating the decompressor, so changing it later does not affect a body already
		/// in progress.
		/// </summary>
		private bool useRawDeflate = true;
		private Inflater inflater;
		private DeflateDecompressor deflateDecompressor;
		private ByteBuffer gzipHeaderBuffer;
		private ByteBuffer decodedBuffer;
		private byte[] chunkBuffer;
		private string contentEncoding;
		private FileSystem.ByteStream outputStream;
		private bool endOfStream;
		private ByteBuffer deflateHeaderBuffer;
		/// <summary>
		/// Clears per-body state. chunkBuffer, the useRawDeflate choice and the endOfStream flag
		/// survive, and decodedBuffer is emptied rather than dropped so it can be reused.
		/// </summary>
		public void Reset()
		{
			inflater = null;
			deflateDecompressor = null;
			gzipHeaderBuffer = null;
			if (decodedBuffer != null)
				decodedBuffer.Reset();
			contentEncoding = null;
			outputStream = null;
			deflateHeaderBuffer = null;
		}
		public bool IsEndOfStream()
		{
			return endOfStream;
		}
		public void SetEndOfStream(bool value)
		{
			endOfStream = value;
		}
		public bool GetUseRawDeflate()
		{
			return useRawDeflate;
		}
		public void SetUseRawDeflate(bool value)
		{
			useRawDeflate = value;
		}
		public string GetContentEncoding()
		{
			return contentEncoding;
		}
		/// <summary>
		/// Only the exact lowercase strings gzip and deflate are accepted; any other value leaves
		/// every field unchanged. Passing null throws, because Equals is called on it.
		/// </summary>
		public void SetContentEncoding(string encoding)
		{
			if (encoding.Equals("gzip") || encoding.Equals("deflate"))
			{
				// Exactly one header buffer is created, which tells DecodeChunk which container
				// header to expect.
				gzipHeaderBuffer = encoding.Equals("gzip") ? new ByteBuffer() : null;
				deflateHeaderBuffer = encoding.Equals("deflate") ? new ByteBuffer() : null;
				if (chunkBuffer == null)
				{
					chunkBuffer = new byte[65536];
				}

				if (decodedBuffer == null)
				{
					decodedBuffer = new ByteBuffer(65536);
				}
				else
				{
					decodedBuffer.Reset();
				}

				if (useRawDeflate)
				{
					deflateDecompressor = new DeflateDecompressor();
				}
				else
				{
					inflater = new Inflater();
				}

				contentEncoding = encoding;
			}

		}
		/// <summary>
		/// Returns false while the gzip or zlib header is still incomplete, keeping the bytes seen
		/// so far. Returns true once data has gone to the decompressor, with that call's output
		/// readable through GetDecodedBytes and GetDecodedLength. A malformed gzip header throws
		/// QuicException with code 102.
		/// </summary>
		public bool DecodeChunk(byte[] data, int offset, int length)
		{
			int read;
			if (gzipHeaderBuffer != null)
			{
				// Bytes accumulate across calls, and the whole buffer is parsed again from offset
				// 0 each time. A header split over several chunks is therefore handled by
				// returning false until enough has arrived.
				gzipHeaderBuffer.AppendRange(data, offset, length);
				int position = 0;
				byte[] header = gzipHeaderBuffer.ToArray();
				if (position + 3 > header.Length)
				{
					return false;
				}

				// Checks for the gzip ID bytes followed by compression method 8, which is deflate.
				if (header[position++] != 31 || (header[position++] != 139 || header[position++] != 8))
				{
					throw new QuicException(102, "The GZIP header is invalid.");
				}

				// Seven more bytes complete the ten-byte fixed header: flags, a four-byte
				// modification time, extra flags and OS.
				if (position + 7 > header.Length)
				{
					return false;
				}

				int flags = header[position++];
				// The top three flag bits are reserved and must be zero.
				if ((flags & 224) != 0)
				{
					throw new QuicException(102, "The GZIP header is invalid.");
				}

				position += 4;
				position++;
				position++;
				// FEXTRA: a two-byte little-endian length followed by that many bytes to skip. For
				// example, bytes 5 and 1 give 5 + (1 << 8) = 261.
				if ((flags & 4) != 0)
				{
					if (position + 2 > header.Length)
					{
						return false;
					}

					byte lowByte = header[position++];
					if (lowByte == -1)
					{
						throw new QuicException(102, "The GZIP header is invalid.");
					}

					byte low = (byte)(lowByte & 255);
					byte highByte = header[position++];
					if (highByte == -1)
					{
						throw new QuicException(102, "The GZIP header is invalid.");
					}

					int high = (byte)(highByte & 255);
					int extraLength = low + (high << 8);
					if (position + extraLength > header.Length)
					{
						return false;
					}

					for (int i = 0; i < extraLength; i++)
					{
						position++;
					}

				}

				// FNAME: skips a zero-terminated string. If the buffer ends before the terminator,
				// or right after it, the method returns false and waits for more input.
				if ((flags & 8) != 0)
				{
					do
					{
						if (position >= header.Length)
						{
							break;
						}

					}

					while (header[position++] != 0);
					if (position >= header.Length)
					{
						return false;
					}

				}

				// FCOMMENT: another zero-terminated string, skipped by the same rule as the file
				// name.
				if ((flags & 16) != 0)
				{
					do
					{
						if (position >= header.Length)
						{
							break;
						}

					}

					while (header[position++] != 0);
					if (position >= header.Length)
					{
						return false;
					}

				}

				// FHCRC: a two-byte header CRC that is skipped without being checked.
				if ((flags & 2) != 0)
				{
					if (position + 2 > header.Length)
					{
						return false;
					}

					position++;
					position++;
				}

				// Whatever follows the header in the accumulated buffer becomes this call's
				// compressed input; it may be empty.
				data = StringUtil.CopyOfRange(header, position, header.Length - position);
				length = data.Length;
				offset = 0;
				// Clearing both header buffers sends later calls straight to decompression.
				gzipHeaderBuffer = null;
				deflateHeaderBuffer = null;
			}

			// For deflate, at least two bytes are needed to decide whether a zlib wrapper is
			// present.
			if (deflateHeaderBuffer != null)
			{
				deflateHeaderBuffer.AppendRange(data, offset, length);
				if (deflateHeaderBuffer.GetLength() < 2)
				{
					return false;
				}

				int cmf = deflateHeaderBuffer.ByteAt(0) & 255;
				int flg = deflateHeaderBuffer.ByteAt(1) & 255;
				// A first byte of 120 followed by one of the four listed second bytes is treated
				// as a zlib header and removed, so the decompressor sees only the deflate data.
				// Any other start is passed on unchanged as raw deflate.
				if (cmf == 120)
				{
					switch (flg)
					{
						case 1:
						case 94:
						case 156:
						case 218:
							data = deflateHeaderBuffer.SliceFrom(2);

							break;
						default:
							data = deflateHeaderBuffer.ToArray();

							break;
					}

				}
				else
				{
					data = deflateHeaderBuffer.ToArray();
				}

				length = data.Length;
				offset = 0;
				deflateHeaderBuffer = null;
			}

			read = 0;
			// The output buffer holds only what this call decodes, so callers must consume it
			// before the next DecodeChunk.
			decodedBuffer.Clear();
			if (useRawDeflate)
			{
				// Output is drained in chunkBuffer-sized pieces until the decompressor reports
				// nothing pending, so one call can produce more than 65536 bytes.
				deflateDecompressor.WriteInput(data, offset, length);
				do
				{
					read = deflateDecompressor.ReadOutput(chunkBuffer, 0, chunkBuffer.Length);
					decodedBuffer.AppendRange(chunkBuffer, 0, read);
				}

				while (deflateDecompressor.GetPendingCount() > 0);
			}
			else
			{
				inflater.SetInput(data, offset, length);
				do
				{
					read = inflater.Inflate(chunkBuffer, 0, chunkBuffer.Length);
					decodedBuffer.AppendRange(chunkBuffer, 0, read);
				}

				while (inflater.GetRemaining() > 0);
			}

			return true;
		}
		public byte[] GetDecodedBytes()
		{
			return decodedBuffer.GetBuffer();
		}
		public int GetDecodedLength()
		{
			return decodedBuffer.GetLength();
		}
		public byte[] GetRawBytes()
		{
			return decodedBuffer.ToArray();
		}
		public FileSystem.ByteStream GetOutputStream()
		{
			return outputStream;
		}
		/// <summary>
		/// With streaming set, returns a GzipCompressStream that compresses source lazily as it is
		/// read. Otherwise, compresses body followed by all of source into memory and returns the
		/// result as a byte array stream. Either way, the returned stream is also kept as
		/// outputStream.
		/// </summary>
		public FileSystem.ByteStream CompressBody(byte[] body, FileSystem.ByteStream source, bool streaming)
		{
			outputStream = null;
			if (streaming)
			{
				outputStream = new GzipCompressStream(body, source);
				return outputStream;
			}

			FileSystem.BufferStream output = new FileSystem.BufferStream();
			GZipStream gzip = new GZipStream(FileSystem.ByteStream.AsStream(output), CompressionMode.Compress);
			if (body != null && body.Length != 0)
			{
				gzip.Write(body, 0, body.Length);
			}

			if (source != null)
			{
				int read = 0;
				byte[] buffer = new byte[4096];
				while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
				{
					gzip.Write(buffer, 0, read);
				}

			}

			// Closing the GZipStream writes its remaining compressed data and the gzip trailer, so
			// it must happen before the output bytes are taken.
			gzip.Close();
			outputStream = new FileSystem.ByteArrayStream(output.ToArray());
			return outputStream;
		}
	}
	/// <summary>
	/// A readable stream that yields the gzip compression of an optional leading byte array
	/// followed by everything read from source. Compressed bytes are produced only when a read
	/// finds the local buffer empty, so source is consumed on demand in 4096-byte steps.
	/// </summary>
	internal class GzipCompressStream : FileSystem.ByteStream
	{
		private FileSystem.ByteStream source;
		private bool finished;
		private int bufferLength;
		private int bufferPosition;
		private GZipStream gzipStream;
		private FileSystem.BufferStream compressedOutput = new FileSystem.BufferStream();
		private byte[] buffer = ConfigurableProvider.EmptyBytes;
		public GzipCompressStream(byte[] body, FileSystem.ByteStream source)
		{
			this.source = source;
			try
			{
				// The leading body goes into the compressor now. Its compressed bytes reach
				// compressedOutput only when the compressor emits them, and FillBuffer picks them
				// up later.
				gzipStream = new GZipStream(FileSystem.ByteStream.AsStream(compressedOutput), CompressionMode.Compress);
				if (body != null && body.Length != 0)
				{
					gzipStream.Write(body, 0, body.Length);
				}

			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Refills once when the buffer is empty; -1 signals that compression has finished and
		/// every byte has been returned. Buffered values are bytes (0 to 255), so real data never
		/// collides with -1.
		/// </summary>
		public override int ReadByte()
		{
			if (Remaining() == 0)
			{
				FillBuffer();
				if (Remaining() == 0)
				{
					return -1;
				}

			}

			return buffer[bufferPosition++];
		}
		public override int Read(byte[] target)
		{
			return Read(target, 0, target.Length);
		}
		/// <summary>
		/// Keeps refilling until count bytes are copied or the compressed output is exhausted, so a
		/// short count means end of stream. For example, with 10 buffered bytes and count 25, the
		/// 10 bytes are copied, FillBuffer runs, and up to 15 more follow.
		/// </summary>
		public override int Read(byte[] target, int offset, int count)
		{
			int total = 0;
			while (total < count)
			{
				if (Remaining() == 0)
				{
					FillBuffer();
				}

				if (Remaining() == 0)
				{
					break;
				}

				int chunk = Math.Min(count - total, Remaining());
				FileSystem.StreamUtil.CopyArray(buffer, bufferPosition, target, offset + total, chunk);
				total += chunk;
				bufferPosition += chunk;
			}

			return total;
		}
		/// <summary>
		/// Adds the compressed bytes still buffered to source's available count, which measures
		/// uncompressed input. The sum is clamped at zero.
		/// </summary>
		public override int Available()
		{
			int available = Remaining() + source.Available();
			if (available <= 0)
			{
				return 0;
			}

			return available;
		}
		/// <summary>
		/// Closes only the source; the compressor is closed by FillBuffer when input ends.
		/// </summary>
		public override void Close()
		{
			source.Close();
			source = null;
		}
		/// <summary>
		/// Reads and compresses source until some compressed output exists or the source is
		/// exhausted. The GZipStream can hold input internally, so several 4096-byte reads may
		/// yield nothing. At end of input the compressor is closed to flush the remaining data and
		/// trailer, and finished stops any further reads of source.
		/// </summary>
		private void FillBuffer()
		{
			while (!finished && Remaining() == 0)
			{
				byte[] input = new byte[4096];
				int read = source.Read(input, 0, input.Length);
				if (read > 0)
				{
					gzipStream.Write(input, 0, read);
					if (compressedOutput.GetLength() > 0L)
					{
						buffer = compressedOutput.ToArray();
						bufferPosition = 0;
						bufferLength = buffer.Length;
						compressedOutput.Reset();
					}

				}
				else
				{
					gzipStream.Close();
					buffer = compressedOutput.ToArray();
					bufferPosition = 0;
					bufferLength = buffer.Length;
					compressedOutput.Reset();
					finished = true;
					return;
				}

			}

		}
		private int Remaining()
		{
			return bufferLength - bufferPosition;
		}
	}
	/// <summary>
	/// Adapts DeflateStream to a push model: input is appended to a MemoryStream that the
	/// DeflateStream reads from, and output is pulled out with ReadOutput.
	/// </summary>
	internal class DeflateDecompressor
	{
		private DeflateStream deflateStream;
		private int lastCount;
		private MemoryStream inputStream = new MemoryStream();
		public DeflateDecompressor()
		{
			deflateStream = new DeflateStream(inputStream, CompressionMode.Decompress);
		}
		public void WriteInput(byte[] data, int offset, int length)
		{
			inputStream.Write(data, offset, length);
			// Moving back by the written length leaves the MemoryStream positioned at the new
			// bytes, so the DeflateStream's next read starts with them.
			inputStream.Seek(-length, SeekOrigin.Current);
			lastCount = length;
		}
		public int ReadOutput(byte[] target, int offset, int count)
		{
			lastCount = deflateStream.Read(target, offset, count);
			return lastCount;
		}
		/// <summary>
		/// Returns 0 after a read that produced nothing; otherwise returns the total length of the
		/// MemoryStream, which only grows. Once any input has been written, the drain loop in
		/// ResponseDecoder therefore runs until a read returns zero bytes.
		/// </summary>
		public int GetPendingCount()
		{
			if (lastCount == 0)
			{
				return 0;
			}

			return (int)inputStream.Length;
		}
	}
	internal class FlagBox
	{
		public bool IsSet;
	}
	/// <summary>
	/// Writes data as HTTP/1.1 chunked transfer encoding on a background thread. Write queues a
	/// copy of each block under syncRoot, and the first Write starts WriteLoop. WriteLoop emits
	/// each block as a hex size line, the data and a CRLF. After Close, once the queue is empty, it
	/// writes the terminating zero-length chunk.
	/// </summary>
	internal class ThreadedChunkStream : FileSystem.ByteStream
	{
		private long queuedBytes;
		private object syncRoot;
		private FileSystem.ObjectList chunks = new FileSystem.ObjectList();
		private bool closed;
		private IDataSink sink;
		private bool writerStarted;
		public ThreadedChunkStream(object syncRoot, IDataSink sink)
		{
			this.syncRoot = syncRoot;
			this.sink = sink;
		}
		/// <summary>
		/// Peeks at the first byte of the first queued chunk without removing it, and returns -1
		/// when nothing is queued.
		/// </summary>
		public override int ReadByte()
		{
			if (chunks.Size() <= 0)
			{
				return -1;
			}

			return ((byte[])chunks.Get(0))[0];
		}
		public long GetQueuedBytes()
		{
			return queuedBytes;
		}
		/// <summary>
		/// The data is copied, so the caller may reuse its array as soon as Write returns.
		/// queuedBytes counts bytes not yet sent.
		/// </summary>
		public override void Write(byte[] data, int offset, int count)
		{
			lock (syncRoot)
			{
				chunks.Add(StringUtil.CopyOfRange(data, offset, count));
				queuedBytes += count;
				PlatformUtil.PulseAll(syncRoot);
			}

			if (!writerStarted)
			{
				writerStarted = true;
				new Thread(WriteLoop).Start();
			}

		}
		public override void Close()
		{
			lock (syncRoot)
			{
				closed = true;
				PlatformUtil.PulseAll(syncRoot);
			}

		}
		/// <summary>
		/// Runs until Close has been called and every queued chunk is written, waiting up to 20 ms
		/// at a time while the queue is empty. For example, a 300-byte chunk goes out as the hex
		/// form of 300 and a CRLF, then the 300 bytes, then a CRLF.
		/// </summary>
		private void WriteLoop()
		{
			while (!closed || chunks.Size() > 0)
			{
				lock (syncRoot)
				{
					if (chunks.Size() > 0)
					{
						byte[] chunk = (byte[])chunks.Get(0);
						chunks.RemoveAt(0);
						queuedBytes -= chunk.Length;
						byte[] sizeLine = StringUtil.ToAsciiBytes(StringUtil.ToHex(chunk.Length) + "\r\n");
						sink.Write(sizeLine, 0, sizeLine.Length, 1);
						sink.Write(chunk, 0, chunk.Length, 2);
						sink.Write(ConfigurableProvider.CrLfBytes, 0, 2, 1);
					}
					else
					{
						PlatformUtil.WaitWithTimeout(syncRoot, 20);
					}

				}

			}

			// The zero-length chunk and the empty trailer line mark the end of the body. Only the
			// writer thread writes them, so a stream that never received a Write never sends them.
			lock (syncRoot)
			{
				byte[] lastChunk = StringUtil.ToAsciiBytes("0\r\n\r\n");
				sink.Write(lastChunk, 0, lastChunk.Length, 1);
			}

		}
	}
	/// <summary>
	/// Buffers data between a writer and a reader, with a cap on the bytes held. Write appends
	/// copies and Read drains them. On first use, Read starts FillLoop, which asks source for more
	/// data every 20 ms while the buffer is below the cap.
	/// </summary>
	internal class BufferedPipeStream : FileSystem.ByteStream
	{
		/// <summary>
		/// The cap is 8 MiB (8 × 1024 × 1024 bytes); Write and FillLoop compare against the same
		/// value written as a literal.
		/// </summary>
		private const int MaxBufferedBytes = 8388608;
		private long bufferedBytes;
		private FileSystem.ObjectList chunks = new FileSystem.ObjectList();
		private bool closed;
		private object syncRoot;
		private IDataSink source;
		private bool readerStarted;
		public BufferedPipeStream(object syncRoot, IDataSink source)
		{
			this.syncRoot = syncRoot;
			this.source = source;
		}
		public override void WriteByte(int value)
		{
			byte[] b= { (byte)(value & (int) byte.MaxValue)}
			;
			Write(b, 0, 1);
		}
		/// <summary>
		/// Blocks the writer in 20 ms waits while more than 8388608 bytes are buffered. It relies
		/// on Read lowering bufferedBytes.
		/// </summary>
		public override void Write(byte[] data, int offset, int count)
		{
			lock (syncRoot)
			{
				chunks.Add(StringUtil.CopyOfRange(data, offset, count));
				bufferedBytes += count;
				PlatformUtil.PulseAll(syncRoot);
				while (bufferedBytes > 8388608L)
				{
					PlatformUtil.WaitWithTimeout(syncRoot, 20);
				}

			}

		}
		public long GetBufferedBytes()
		{
			return bufferedBytes;
		}
		/// <summary>
		/// Blocks until count bytes are copied, or until Close has been called and the queue is
		/// empty. While the queue is empty, it waits 20 ms and asks source for data on each pass.
		/// </summary>
		public override int Read(byte[] target, int offset, int count)
		{
			int total = 0;
			if (!readerStarted)
			{
				readerStarted = true;
				new Thread(FillLoop).Start();
			}

			lock (syncRoot)
			{
				while ((!closed || chunks.Size() > 0) && total < count)
				{
					if (chunks.Size() > 0)
					{
						byte[] chunk = (byte[])chunks.Get(0);
						int wanted = count - total;
						// A chunk that fits is consumed whole; a larger one is split and its
						// unread tail goes back to the front. For example, queued chunks of 5 and
						// 10 bytes with count 8 copy all 5, then 3 of the 10, and reinsert the
						// remaining 7.
						if (chunk.Length <= wanted)
						{
							chunks.RemoveAt(0);
							FileSystem.StreamUtil.CopyArray(chunk, 0, target, offset, chunk.Length);
							total += chunk.Length;
							offset += chunk.Length;
						}
						else
						{
							FileSystem.StreamUtil.CopyArray(chunk, 0, target, offset, wanted);
							total += wanted;
							offset += wanted;
							chunks.Insert(StringUtil.CopyOfRange(chunk, wanted, chunk.Length - wanted), 0);
						}

					}
					else
					{
						PlatformUtil.WaitWithTimeout(syncRoot, 20);
						source.RequestData();
					}

				}

				// bufferedBytes drops once per call by everything copied, which lets a blocked
				// Write continue.
				bufferedBytes -= total;
			}

			return total;
		}
		public override void Close()
		{
			lock (syncRoot)
			{
				closed = true;
				PlatformUtil.PulseAll(syncRoot);
			}

		}
		/// <summary>
		/// Requests data only while the buffer is below the cap, and stops once Close has been
		/// called.
		/// </summary>
		private void FillLoop()
		{
			while (!closed)
			{
				lock (syncRoot)
				{
					if (bufferedBytes < 8388608L)
					{
						source.RequestData();
					}

					PlatformUtil.WaitWithTimeout(syncRoot, 20);
				}

			}

		}
	}
	/// <summary>
	/// Base HTTP/2 frame with the nine-byte header: a 24-bit payload length, two single bytes, then
	/// a 32-bit stream identifier. Subclasses pass their frame type code to SetFrameFlags (0 DATA,
	/// 1 HEADERS, 2 PRIORITY, 3 RST_STREAM), and that value is written in the byte after the
	/// length. Flag bits such as END_STREAM are kept in the frameType field and written in the byte
	/// that follows.
	/// </summary>
	internal class Http2Frame
	{
		public const int DataFrameType = 0;
		public const int HeadersFrameType = 1;
		public const int PriorityFrameType = 2;
		public const int RstStreamFrameType = 3;
		public const int SettingsFrameType = 4;
		public const int PushPromiseFrameType = 5;
		public const int PingFrameType = 6;
		public const int GoAwayFrameType = 7;
		public const int WindowUpdateFrameType = 8;
		public const int ContinuationFrameType = 9;
		public const int ContinuationFrameTypeAlias = 9;
		public const int ByteBits = 8;
		public const int LiteralIndexBits = 4;
		public const int NoError = 0;
		public const int ProtocolError = 1;
		public const int InternalError = 2;
		public const int FlowControlError = 3;
		public const int SettingsTimeout = 4;
		public const int StreamClosed = 5;
		public const int FrameSizeError = 6;
		public const int RefusedStream = 7;
		public const int Cancel = 8;
		public const int CompressionError = 9;
		public const int ConnectError = 10;
		public const int EnhanceYourCalm = 11;
		public const int InadequateSecurity = 12;
		public const int Http11Required = 13;
		public const string ConnectionPreface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";
		private int payloadLength;
		private int frameFlags;
		private int frameType;
		private int streamId;
		private byte[] payload;
		public int GetPayloadLength()
		{
			return payloadLength;
		}
		public int GetFrameFlags()
		{
			return frameFlags;
		}
		public int GetFrameType()
		{
			return frameType;
		}
		public int GetStreamId()
		{
			return streamId;
		}
		public byte[] GetPayload()
		{
			return payload;
		}
		public void SetFrameFlags(int value)
		{
			frameFlags = value;
		}
		public void SetFrameType(int value)
		{
			frameType = value;
		}
		public void SetStreamId(int value)
		{
			streamId = value;
		}
		public void SetPayload(byte[] value)
		{
			payload = value;
		}
		/// <summary>
		/// Writes a zero length first and patches it once the payload size is known. A
		/// RstStreamFrame with its four-byte payload encodes to 13 bytes whose length field holds
		/// 4; a null payload gives 9 bytes with length 0.
		/// </summary>
		public virtual byte[] Encode()
		{
			ByteBuffer3 buffer = new ByteBuffer3();
			buffer.WriteUInt24(0);
			buffer.WriteByte((byte)frameFlags);
			buffer.WriteByte((byte)frameType);
			buffer.WriteUInt32(streamId);
			if (payload != null)
			{
				buffer.AppendBytes(payload);
			}

			buffer.SetUInt24(0, payload == null ? 0 : payload.Length);
			return buffer.ToArray();
		}
		/// <summary>
		/// Reads the header in the same order Encode writes it, then takes exactly the declared
		/// payload length from what follows.
		/// </summary>
		public virtual void Decode(byte[] data)
		{
			ByteBuffer3 reader = new ByteBuffer3(data);
			payloadLength = reader.ReadUInt24();
			frameFlags = reader.ReadByte() & 255;
			frameType = reader.ReadByte() & 255;
			streamId = reader.ReadUInt32();
			payload = reader.ReadBytes(payloadLength);
		}
	}
	internal class DataFrame : Http2Frame
	{
		public const int DataEndStreamFlag = 1;
		public const int DataPaddedFlag = 8;
		private int padLength;
		private byte[] frameData;
		public void SetPadLength(int value)
		{
			padLength = value;
		}
		public void SetData(byte[] value)
		{
			frameData = value;
		}
		public void SetDataRange(byte[] data, int offset, int length)
		{
			frameData = new byte[length];
			if (length > 0)
			{
				FileSystem.StreamUtil.CopyArray(data, offset, frameData, 0, length);
			}

		}
		public int GetPadLength()
		{
			return padLength;
		}
		public byte[] GetData()
		{
			return frameData;
		}
		/// <summary>
		/// END_STREAM is bit 1 of the frameType field, which carries the flags byte.
		/// </summary>
		public bool IsEndStream()
		{
			return (GetFrameType() & 1) == 1;
		}
		public void SetEndStreamFlag()
		{
			SetFrameType(GetFrameType() | 1);
		}
		/// <summary>
		/// Builds the payload as an optional pad-length byte, the data, and then that many zero
		/// bytes, setting the PADDED bit when padding is used. Type code 0 goes in through
		/// SetFrameFlags.
		/// </summary>
		public override byte[] Encode()
		{
			ByteBuffer3 buffer = new ByteBuffer3();
			if (padLength > 0)
			{
				buffer.WriteByte((byte)padLength);
				SetFrameType(GetFrameType() | 8);
			}

			buffer.AppendBytes(frameData);
			if (padLength > 0)
			{
				buffer.AppendBytes(new byte[padLength]);
			}

			SetFrameFlags(0);
			SetPayload(buffer.ToArray());
			return base.Encode();
		}
		/// <summary>
		/// When PADDED is set, the first payload byte is the pad length, and the data is what
		/// remains after that byte and the padding. For example, a 20-byte payload with pad length
		/// 5 leaves 14 data bytes. A pad length not smaller than the payload length is a protocol
		/// error.
		/// </summary>
		public override void Decode(byte[] data)
		{
			base.Decode(data);
			ByteBuffer3 reader = new ByteBuffer3(GetPayload());
			int dataLength = GetPayloadLength();
			if ((GetFrameType() & 8) == 8)
			{
				padLength = reader.ReadByte() & 255;
				dataLength = dataLength - 1 - padLength;
				if (GetPadLength() >= GetPayloadLength())
				{
					throw new QuicException(1, "PROTOCOL_ERROR: Receive Data Frame with PadLength " + GetPadLength().ToString() + " more than dataLen " + dataLength.ToString() + ".");
				}

			}

			frameData = reader.ReadBytes(dataLength);
		}
	}
	/// <summary>
	/// HEADERS frame whose block is HPACK-encoded from the owning stream's Headers and decoded into
	/// headers. Encoding updates the session's inbound table and decoding updates the outbound
	/// table, so the two directions never share dynamic-table state.
	/// </summary>
	internal class HeadersFrame : Http2Frame
	{
		public const int EndStreamFlag = 1;
		public const int EndHeadersFlag = 4;
		public const int PaddedFlag = 8;
		public const int PriorityFlag = 32;
		public const int IndexedFlag = 128;
		public const int IndexedBitMask = 128;
		public const int LiteralIncrementalBit = 64;
		public const int DynamicSizeUpdateBit = 32;
		public const int LiteralNeverIndexBit = 16;
		public const int FourBitMask = 15;
		public const int NoFlags = 0;
		private bool useHuffman = true;
		private int padLength;
		private int weight;
		private int streamDependency;
		private FileSystem.ObjectList headers = new FileSystem.ObjectList();
		private Http2Stream stream;
		/// <summary>
		/// Sets useHuffman, which Encode uses to choose between Huffman and plain string literals;
		/// the parameterless overload is the one that sets END_STREAM.
		/// </summary>
		public void SetEndStreamFlag(bool value)
		{
			useHuffman = value;
		}
		public void SetPadLength(int value)
		{
			padLength = value;
		}
		public void SetWeight(int value)
		{
			weight = value;
		}
		public void SetStreamDependency(int value)
		{
			streamDependency = value;
		}
		public bool GetEndStreamFlag()
		{
			return useHuffman;
		}
		public int GetPadLength()
		{
			return padLength;
		}
		public int GetWeight()
		{
			return weight;
		}
		public int GetStreamDependency()
		{
			return streamDependency;
		}
		public FileSystem.ObjectList GetHeaders()
		{
			return headers;
		}
		public bool IsEndStream()
		{
			return (GetFrameType() & 1) == 1;
		}
		public bool HasEndHeaders()
		{
			return (GetFrameType() & 4) == 4;
		}
		public bool HasPriority()
		{
			return (GetFrameType() & 32) == 32;
		}
		public void SetEndStreamFlag()
		{
			SetFrameType(GetFrameType() | 1);
		}
		public void SetEndHeadersFlag()
		{
			SetFrameType(GetFrameType() | 4);
		}
		public void SetPriorityFlag()
		{
			SetFrameType(GetFrameType() | 32);
		}
		public HeadersFrame(Http2Stream stream)
		{
			this.stream = stream;
		}
		/// <summary>
		/// True for any name in ConnectionHeaders, compared without case, and for te with any value
		/// other than trailers. For example, (TE, trailers) gives false, (te, gzip) gives true and
		/// (Upgrade, h2c) gives true.
		/// </summary>
		public static bool IsConnectionHeader(string name, string value)
		{
			for (int i = 0; i < ConnectionHeaders.Length; i++)
			{
				if (StringUtil.EqualsIgnoreCase(name, ConnectionHeaders[i]))
				{
					return true;
				}

				if (StringUtil.EqualsIgnoreCase(name, "te") && !StringUtil.EqualsIgnoreCase(value, "trailers"))
				{
					return true;
				}

			}

			return false;
		}
		/// <summary>
		/// Payload order is: optional pad length, optional priority fields (a four-byte dependency
		/// then the weight), the header block, then zero padding. Type code 1 goes in through
		/// SetFrameFlags.
		/// </summary>
		public override byte[] Encode()
		{
			ByteBuffer3 buffer = new ByteBuffer3();
			if (padLength > 0)
			{
				buffer.WriteByteValue(padLength);
				SetFrameType(GetFrameType() | 8);
			}

			if (HasPriority())
			{
				buffer.WriteUInt32(streamDependency);
				buffer.WriteByteValue(weight);
			}

			buffer.AppendBytes(EncodeHeaders(useHuffman, stream.Headers, stream.GetSession().GetInboundHeaderTable(), stream.GetSession().GetNonIndexedHeaders()));
			if (padLength > 0)
			{
				buffer.AppendBytes(new byte[padLength]);
			}

			SetFrameFlags(1);
			SetPayload(buffer.ToArray());
			return base.Encode();
		}
		/// <summary>
		/// Parses the padding and priority fields in the same order Encode writes them, then
		/// decodes the rest, leaving the trailing padLength bytes out of the header block.
		/// </summary>
		public override void Decode(byte[] data)
		{
			base.Decode(data);
			ByteBuffer3 reader = new ByteBuffer3(GetPayload());
			if ((GetFrameType() & 8) == 8)
			{
				padLength = reader.ReadByte() & 255;
				if (padLength >= GetPayloadLength())
				{
					throw new QuicException(1, "PROTOCOL_ERROR: Received HeadersFrame has padLength greater than dataLength");
				}

			}

			if (HasPriority())
			{
				streamDependency = reader.ReadUInt32();
				weight = reader.ReadByte() & 255;
			}

			byte[] block = reader.ReadRemaining();
			headers = DecodeHeaders(block, 0, block.Length - padLength, stream);
		}
		/// <summary>
		/// HPACK integer with an N-bit prefix. Values below 2^N − 1 fit in one byte; larger ones
		/// fill the prefix and continue in 7-bit groups, low group first, with the high bit marking
		/// continuation. With prefix 5, 1337 becomes 31, then 1306 % 128 + 128 = 154, then 1306 /
		/// 128 = 10, giving 31, 154, 10. Callers OR their representation bits into the first byte,
		/// which works because the prefix occupies the low bits.
		/// </summary>
		public static byte[] EncodeInteger(int value, int prefixBits)
		{
			BitWriter writer = new BitWriter();
			int maxPrefix = (1 << prefixBits) - 1;
			if (value < maxPrefix)
			{
				writer.WriteByte((byte)(value & 255));
			}
			else
			{
				writer.WriteByte((byte)(maxPrefix & 255));
				value -= maxPrefix;
				for (; value >= 128; value /= 128)
				{
					writer.WriteByte((byte)((value % 128 + 128) & 255));
				}

				writer.WriteByte((byte)(value & 255));
			}

			return writer.ToArray();
		}
		/// <summary>
		/// Reverses EncodeInteger: 31, 154, 10 with prefix 5 gives 31, then 31 + 26 = 57, then 57 +
		/// (10 &lt;&lt; 7) = 1337. Decoding stops at 10 because its high bit is clear. Bits above
		/// the prefix in the first byte are masked off, so representation flags do not leak into
		/// the value.
		/// </summary>
		public static int DecodeInteger(ByteBuffer3 reader, int prefixBits)
		{
			int maxPrefix = (1 << prefixBits) - 1;
			int value = reader.ReadByte() & 255 & maxPrefix;
			if (value < maxPrefix)
			{
				return value;
			}

			int shift = 0;
			int next;
			do
			{
				next = reader.ReadByte() & 255;
				// Rejects, before adding, any value that would pass int.MaxValue or need more than
				// five continuation bytes, so malformed input raises COMPRESSION_ERROR instead of
				// overflowing.
				if (shift > 28 || (next & 127) > ((int.MaxValue - value) >> shift))
				{
					throw new QuicException(CompressionError, "COMPRESSION_ERROR: Received header block has an integer that is out of range.");
				}

				value += (next & 127) << shift;
				shift += 7;
			}

			while ((next & 128) == 128);
			return value;
		}
		/// <summary>
		/// Encodes each header in order, with names lowercased first. An exact table match becomes
		/// an indexed field, a name match becomes a literal with an indexed name, and anything else
		/// becomes a literal with a literal name. Names listed in nonIndexedHeaders are never added
		/// to the table.
		/// </summary>
		public static byte[] EncodeHeaders(bool huffman, FileSystem.ObjectList headers, HeaderTable table, string nonIndexedHeaders)
		{
			string[] nonIndexed = nonIndexedHeaders.Length > 0 ? StringUtil.Split(nonIndexedHeaders, ",", true) : new string[0];
			ByteBuffer3 output = new ByteBuffer3();
			for (int i = 0; i < headers.Count; i++)
			{
				bool neverIndex = false;
				string name = ((HeaderField)headers[i]).GetName().ToLower(System.Globalization.CultureInfo.InvariantCulture);
				string value = ((HeaderField)headers[i]).GetValue();
				int index;
				for (int j = 0; j < nonIndexed.Length; j++)
				{
					if (StringUtil.EqualsIgnoreCase(name, nonIndexed[j]))
					{
						neverIndex = true;
						break;
					}

				}

				index = table.FindExact(new HeaderField(name, value));
				if (index != -1)
				{
					// Indexed representation: a 7-bit prefix with the top bit set.
					byte[] indexed = EncodeInteger(index, 7);
					indexed[0] |= 128;
					output.AppendBytes(indexed);
				}
				else
				{
					index = table.FindName(name);
					if (index != -1)
					{
						byte[] nameIndex = null;
						// Names in the non-indexed list use a 4-bit prefix with the upper four
						// bits cleared. Other names use a 6-bit prefix with the
						// incremental-indexing bit, which marks the entry for addition to the
						// table.
						if (neverIndex)
						{
							nameIndex = EncodeInteger(index, 4);
							nameIndex[0] &= FourBitMask;
						}
						else
						{
							nameIndex = EncodeInteger(index, 6);
							nameIndex[0] |= LiteralIncrementalBit;
						}

						output.AppendBytes(nameIndex);
					}
					else
					{
						// Index 0 means the name follows as a string; the first byte carries only
						// the representation bits.
						if (neverIndex)
						{
							output.WriteByte(0);
						}
						else
						{
							output.WriteByte(LiteralIncrementalBit);
						}

						// Huffman strings set the top bit of the length byte, and the length
						// counts encoded bytes, not characters.
						if (huffman)
						{
							byte[] encodedName = HuffmanCodec.Encode(name);
							int encodedNameLength = encodedName.Length;
							byte[] nameLength = EncodeInteger(encodedNameLength, 7);
							nameLength[0] |= 128;
							output.AppendBytes(nameLength);
							output.AppendBytesRange(encodedName, 0, encodedNameLength);
						}
						else
						{
							byte[] nameLength = EncodeInteger(name.Length, 7);
							output.AppendBytes(nameLength);
							output.AppendBytes(StringUtil.GetBytes(name));
						}

					}

					if (huffman)
					{
						byte[] encodedValue = HuffmanCodec.Encode(value);
						int encodedValueLength = encodedValue.Length;
						byte[] valueLength = EncodeInteger(encodedValueLength, 7);
						valueLength[0] |= 128;
						output.AppendBytes(valueLength);
						output.AppendBytesRange(encodedValue, 0, encodedValueLength);
					}
					else
					{
						byte[] valueLength = EncodeInteger(value.Length, 7);
						output.AppendBytes(valueLength);
						output.AppendBytes(StringUtil.GetBytes(value));
					}

					// The new entry is added and the table trimmed to 4096, independent of the
					// session's headerTableSize, which DecodeHeaders uses for the other table.
					if (!neverIndex)
					{
						table.Add(name, value);
						table.Evict(4096);
					}

				}

			}

			return output.ToArray();
		}
		/// <summary>
		/// The Huffman flag is the top bit of the length's first byte, so it is read before
		/// DecodeInteger consumes that byte.
		/// </summary>
		private static string ReadHeaderString(ByteBuffer3 reader)
		{
			bool isHuffman = (reader.GetByte(reader.GetPosition()) & 128) == 128;
			int length = DecodeInteger(reader, 7);
			if (isHuffman)
			{
				return HuffmanCodec.Decode(reader.ReadBytes(length));
			}

			return StringUtil.GetString(reader.ReadBytes(length));
		}
		/// <summary>
		/// Dispatches on the first byte of each field representation, tested in this order:
		/// indexed, literal with incremental indexing, never-indexed literal, literal without
		/// indexing, and finally dynamic table size update. The never-indexed test masks both 32
		/// and 16, so first bytes from 32 to 63 fall through to the size update.
		/// </summary>
		public static FileSystem.ObjectList DecodeHeaders(byte[] data, int offset, int length, Http2Stream stream)
		{
			HeaderTable table = stream.GetSession().GetOutboundHeaderTable();
			FileSystem.ObjectList headers = new FileSystem.ObjectList();
			ByteBuffer3 reader = new ByteBuffer3(data);
			// offset is added to the reader position, so a nonzero offset makes fewer bytes be
			// read; HeadersFrame.Decode passes 0 and a length that excludes padding.
			while (reader.GetPosition() + offset < length)
			{
				int index = 0;
				string name = "";
				string value = "";
				int first = reader.GetByte(reader.GetPosition());
				if ((first & 128) == 128)
				{
					// Both the name and the value come from the table entry at the decoded index.
					index = DecodeInteger(reader, 7);
					name = table.GetEntry(index).GetName();
					value = table.GetEntry(index).GetValue();
				}
				else if ((first & LiteralIncrementalBit) == LiteralIncrementalBit)
				{
					// A first byte of exactly 64 means index 0, so the prefix byte is skipped and
					// the name is read as a string; otherwise the name comes from the table. The
					// decoded field is then added, and the table trimmed to the session's current
					// header table size.
					if (first != LiteralIncrementalBit)
					{
						index = DecodeInteger(reader, 6);
						name = table.GetEntry(index).GetName();
					}
					else
					{
						reader.ReadByte();
						name = ReadHeaderString(reader);
					}

					value = ReadHeaderString(reader);
					table.Add(name, value);
					table.Evict(stream.GetSession().GetHeaderTableSize());
				}
				else if ((first & (DynamicSizeUpdateBit | LiteralNeverIndexBit)) == LiteralNeverIndexBit)
				{
					// Never-indexed literal: uses the same name rule with a 4-bit prefix, and
					// leaves the table unchanged.
					if (first != LiteralNeverIndexBit)
					{
						index = DecodeInteger(reader, 4);
						name = table.GetEntry(index).GetName();
					}
					else
					{
						reader.ReadByte();
						name = ReadHeaderString(reader);
					}

					value = ReadHeaderString(reader);
				}
				else if ((first & FourBitMask) == first)
				{
					// Any first byte below 16 is a literal without indexing, and 0 means a literal
					// name follows.
					if (first != 0)
					{
						index = DecodeInteger(reader, 4);
						name = table.GetEntry(index).GetName();
					}
					else
					{
						reader.ReadByte();
						name = ReadHeaderString(reader);
					}

					value = ReadHeaderString(reader);
				}
				else if ((first & 32) == 32)
				{
					// Size updates above 4096 are rejected. An accepted update changes the
					// session's header table size, which later incremental entries are trimmed to,
					// and produces no header.
					int tableSize = DecodeInteger(reader, 5);
					if (tableSize > Http2Session.DefaultHeaderTableSize)
					{
						throw new QuicException(CompressionError, "COMPRESSION_ERROR: Received dynamic table size update " + tableSize.ToString() + " exceeds the allowed size.");
					}

					stream.GetSession().SetHeaderTableSize(tableSize);
					table.Evict(tableSize);
					stream.GetSession().LogInfo("HTTP/2 Headers frame received. SETTINGS_HEADER_TABLE_SIZE : " + tableSize.ToString() + ".", "Info");
					continue;
				}

				headers.Add(new HeaderField(name, value));
			}

			return headers;
		}
		/// <summary>
		/// Connection-specific header names, matched case-insensitively by IsConnectionHeader.
		/// </summary>
		private static string[] ConnectionHeaders =
		{
			"connection", "keep-alive", "proxy-connection", "transfer-encoding", "upgrade"
		}
		;
	}
	/// <summary>
	/// PRIORITY frame: the payload is a four-byte stream dependency followed by a one-byte weight,
	/// and the type code is 2.
	/// </summary>
	internal class PriorityFrame : Http2Frame
	{
		private int streamDependency;
		private int weight;
		public void SetStreamDependency(int value)
		{
			streamDependency = value;
		}
		public void SetWeight(int value)
		{
			weight = value;
		}
		public int GetStreamDependency()
		{
			return streamDependency;
		}
		public int GetWeight()
		{
			return weight;
		}
		public override byte[] Encode()
		{
			ByteBuffer3 buffer = new ByteBuffer3();
			buffer.WriteUInt32(streamDependency);
			buffer.WriteByte((byte)weight);
			SetFrameFlags(2);
			SetPayload(buffer.ToArray());
			return base.Encode();
		}
		public override void Decode(byte[] data)
		{
			base.Decode(data);
			ByteBuffer3 reader = new ByteBuffer3(GetPayload());
			streamDependency = reader.ReadUInt32();
			weight = reader.ReadByte() & 255;
		}
	}
	/// <summary>
	/// RST_STREAM frame carrying one four-byte error code, such as the constants in Http2Frame; the
	/// type code is 3.
	/// </summary>
	internal class RstStreamFrame : Http2Frame
	{
		private int errorCode;
		public void SetErrorCode(int value)
		{
			errorCode = value;
		}
		public int GetErrorCode()
		{
			return errorCode;
		}
		public override byte[] Encode()
		{
			ByteBuffer3 buffer = new ByteBuffer3();
			buffer.WriteUInt32(errorCode);
			SetFrameFlags(3);
			SetPayload(buffer.ToArray());
			return base.Encode();
		}
		public override void Decode(byte[] data)
		{
			base.Decode(data);
			ByteBuffer3 reader = new ByteBuffer3(GetPayload());
			errorCode = reader.ReadUInt32();
		}
	}
}
