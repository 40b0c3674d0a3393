using System;
using System.IO;
using System.Text;

namespace FileSystem
{
	/// <summary>
	/// Byte stream with the runtime's conventions: reads return -1 at the end, Seek skips ahead
	/// and returns the count skipped. It works on an inner System.IO.Stream when it has one
	/// (files, memory), and subclasses override the calls otherwise. The Certificates folders name
	/// it ByteStream / Asn1Io.ByteSource, the Sftp folders Collections.IDataStream /
	/// TransferStream.
	/// </summary>
	internal class ByteStream
	{
		protected internal Stream m_FileStream;

		internal ByteStream() { }

		internal ByteStream(Stream stream) { m_FileStream = stream; }

		/// <summary>Opens a file, reporting any failure as IOException.</summary>
		internal static Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
		{
			try { return FileHandle.OpenFile(path, mode, access, share); }
			catch (IOException) { throw; }
			catch (Exception ex) { throw new IOException(ex.Message, ex); }
		}

		/// <summary>The ByteStream behind the inner stream when that is a view of one.</summary>
		private ByteStream Viewed { get { var view = m_FileStream as StreamView; return view == null ? null : view.Source; } }

		/// <summary>The inner stream, or this stream seen as a System.IO.Stream.</summary>
		public Stream BaseStream { get { return m_FileStream ?? new StreamView(this); } }

		public virtual int ReadByte()
		{
			if (m_FileStream != null) return m_FileStream.ReadByte();
			byte[] one = new byte[1];
			return Read(one, 0, 1) <= 0 ? -1 : one[0];
		}

		// The Certificates folders override Read(byte[], int, int) also as ReadSegment, Write(byte[])
		// as WriteBytes and Write(byte[], int, int) as WriteSegment: each pair is one call.

		public virtual int Read(byte[] buffer) { return Read(buffer, 0, buffer.Length); }

		public virtual int Read(byte[] buffer, int offset, int count) { return ReadSegment(buffer, offset, count); }

		public virtual int ReadSegment(byte[] buffer, int offset, int count)
		{
			if (count == 0) return 0;
			if (m_FileStream != null)
			{
				int read = m_FileStream.Read(buffer, offset, count);
				return read == 0 ? -1 : read;
			}
			int done = 0;
			for (int value; done < count && (value = ReadByte()) != -1; done++) buffer[offset + done] = (byte)value;
			return done == 0 ? -1 : done;
		}

		public virtual void WriteByte(int value)
		{
			if (m_FileStream != null) m_FileStream.WriteByte((byte)value);
			else Write(new byte[] { (byte)value }, 0, 1);
		}

		public virtual void Write(byte[] buffer) { WriteBytes(buffer); }

		public virtual void WriteBytes(byte[] buffer) { Write(buffer, 0, buffer.Length); }

		public void WriteBytes(byte[] buffer, int offset, int count) { Write(buffer, offset, count); }

		public virtual void Write(byte[] buffer, int offset, int count) { WriteSegment(buffer, offset, count); }

		public virtual void WriteSegment(byte[] buffer, int offset, int count)
		{
			if (m_FileStream != null) m_FileStream.Write(buffer, offset, count);
			else for (int i = 0; i < count; i++) WriteByte(buffer[offset + i]);
		}

		public virtual void WriteString(string value) { Write(Encoding.UTF8.GetBytes(value)); }

		public virtual void WriteLong(long value) { WriteByte((int)value); }

		public virtual void WriteChar(char value) { WriteByte(value); }

		public virtual void Flush() { if (m_FileStream != null) m_FileStream.Flush(); }

		public virtual void Close() { if (m_FileStream != null) m_FileStream.Close(); }

		/// <summary>Skips up to count bytes and returns how many were skipped.</summary>
		public virtual long Seek(long count)
		{
			if (Viewed != null) return Viewed.Seek(count);
			if (m_FileStream != null && m_FileStream.CanSeek)
			{
				long start = m_FileStream.Position;
				m_FileStream.Position = Math.Min(start + count, m_FileStream.Length);
				return m_FileStream.Position - start;
			}
			long skipped = 0;
			byte[] scratch = new byte[4096];
			for (int read; skipped < count && (read = Read(scratch, 0, (int)Math.Min(scratch.Length, count - skipped))) > 0; )
				skipped += read;
			return skipped;
		}

		/// <summary>Bytes that can be read without blocking: what is left of a file or memory.</summary>
		public virtual int Available()
		{
			if (Viewed != null) return Viewed.Available();
			if (m_FileStream == null || !m_FileStream.CanSeek) return 0;
			return (int)Math.Min(int.MaxValue, m_FileStream.Length - m_FileStream.Position);
		}

		public virtual bool CanRead() { return m_FileStream != null && m_FileStream.CanRead; }

		public long GetLength()
		{
			if (Viewed != null) return Viewed.GetLength();
			return m_FileStream != null ? m_FileStream.Length : Available();
		}

		public void _ldC() { Close(); }

		public int _63A() { return Available(); }

		public int _bnB() { return ReadByte(); }

		public int _fn(byte[] buffer, int offset, int count) { return Read(buffer, offset, count); }

		public void _Pnd(byte[] buffer) { Write(buffer); }

		public long _yUb(long count) { return Seek(count); }

		public static Stream AsStream(ByteStream stream) { return new StreamView(stream); }

		public static Stream ToStream(ByteStream stream) { return new StreamView(stream); }

		public static Stream Wrap(ByteStream stream) { return new StreamView(stream); }

		public static ByteStream Wrap(Stream stream) { return new ByteStream(stream); }

		public static ByteStream Buffered(Stream stream) { return new ByteStream(stream); }
	}

	/// <summary>A ByteStream seen as a System.IO.Stream; closing it closes the ByteStream.</summary>
	internal class StreamView : Stream
	{
		internal readonly ByteStream Source;

		internal StreamView(ByteStream source) { Source = source; }

		public override bool CanRead { get { return true; } }

		public override bool CanWrite { get { return true; } }

		public override bool CanSeek { get { return false; } }

		public override long Length { get { throw new IOException("The stream has no length."); } }

		public override long Position
		{
			get { throw new IOException("The stream has no position."); }
			set { throw new IOException("The stream has no position."); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = count == 0 ? 0 : Source.Read(buffer, offset, count);
			return read < 0 ? 0 : read;
		}

		public override void Write(byte[] buffer, int offset, int count) { Source.Write(buffer, offset, count); }

		public override void Flush() { Source.Flush(); }

		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }

		public override void SetLength(long value) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing)
		{
			if (disposing) Source.Close();
			base.Dispose(disposing);
		}
	}

	/// <summary>Reading side of a stream handed between the two kinds; also Collections.ReadStreamWrapper.</summary>
	internal class ByteStreamReader : StreamView
	{
		internal ByteStreamReader(Stream stream) : base(new ByteStream(stream)) { }
	}

	/// <summary>Writing side of a stream handed between the two kinds; also Collections.StreamWrapper.</summary>
	internal class WriteStreamAdapter : StreamView
	{
		internal WriteStreamAdapter(Stream stream) : base(new ByteStream(stream)) { }
	}

	internal class ByteSource : ByteStream { }

	internal class FileReader : ByteStream
	{
		internal FileReader(string path) : base(OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }

		internal FileReader(FileHandle file) : this(file.GetFullPath()) { }
	}

	internal class LocalFileWriter : Collections.LocalFileWriter
	{
		internal LocalFileWriter(string path) : base(path) { }

		internal LocalFileWriter(string path, bool append) : base(path, append) { }
	}

	/// <summary>Collects written bytes in memory (a ByteArrayOutputStream); also Collections.ByteBuffer.</summary>
	internal class BufferStream : ByteStream
	{
		internal BufferStream() : base(new MemoryStream()) { }

		public new int GetLength() { return (int)m_FileStream.Length; }

		public byte[] ToArray() { return ((MemoryStream)m_FileStream).ToArray(); }

		public void Reset() { m_FileStream = new MemoryStream(); }

		/// <summary>Appends one octet of a base-128 number; the caller has masked it already.</summary>
		public void WriteUnsigned(uint octet) { WriteByte((int)octet); }
	}
}

namespace Collections
{
	/// <summary>
	/// IDataStream and TransferStream are one stream type under two names; each converts to the
	/// other by wrapping, which keeps reads, writes and closing on the same stream.
	/// </summary>
	internal class IDataStream : FileSystem.ByteStream
	{
		internal IDataStream() { }

		internal IDataStream(System.IO.Stream stream) : base(stream) { }

		public long Skip(long count) { return Seek(count); }

		public static implicit operator IDataStream(TransferStream stream)
		{
			return stream == null ? null : new IDataStream(AsStream(stream));
		}
	}

	internal class TransferStream : FileSystem.ByteStream
	{
		internal TransferStream() { }

		internal TransferStream(System.IO.Stream stream) : base(stream) { }

		public static implicit operator TransferStream(IDataStream stream)
		{
			return stream == null ? null : new TransferStream(AsStream(stream));
		}

		public static TransferStream Wrap(System.IO.Stream stream) { return new TransferStream(stream); }

		public static TransferStream WrapStream(System.IO.Stream stream) { return new TransferStream(stream); }

		public static System.IO.Stream _lEA(FileSystem.ByteStream stream) { return AsStream(stream); }

		public static System.IO.Stream FromReader(FileSystem.ByteStream stream) { return AsStream(stream); }
	}

	/// <summary>Reads from a byte array.</summary>
	internal class MemoryByteSource : TransferStream
	{
		internal MemoryByteSource(byte[] data) : base(new System.IO.MemoryStream(data, false)) { }
	}

	internal class LocalFileReader : TransferStream
	{
		internal LocalFileReader(string path)
			: base(OpenFile(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) { }
	}

	internal class ReadStreamWrapper : FileSystem.ByteStreamReader
	{
		internal ReadStreamWrapper(System.IO.Stream stream) : base(stream) { }
	}

	internal class StreamWrapper : FileSystem.WriteStreamAdapter
	{
		internal StreamWrapper(System.IO.Stream stream) : base(stream) { }
	}

	/// <summary>The DER output buffer of the Sftp folders: FileSystem.BufferStream.</summary>
	internal class ByteBuffer : FileSystem.BufferStream
	{
		public int Size() { return GetLength(); }

		public void Clear() { Reset(); }

		public void WriteOctet(uint octet) { WriteUnsigned(octet); }
	}
}
