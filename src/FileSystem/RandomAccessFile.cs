using System;
using System.IO;


namespace FileSystem {


	/// <summary>
	/// Seekable I/O wrapper around file operations. Do not use any buffered I/O
	/// for better performance as it sometimes can lead to inconsistency.
	/// </summary>
	class RandomAccessFile {
		
		/// <summary>
		/// Null until a constructor opens or receives a stream; every member below dereferences it,
		/// so an instance from the parameterless constructor fails on first use.
		/// </summary>
		private Stream stream;
		private void Open(string path , string mode) {
			
			try {
				// Mode strings are matched exactly and case-sensitively; "r" shares read/write so
				// other writers are not blocked, "w" does not truncate, "rw" creates the file if
				// it is absent.
				if (mode.Equals("r"))
					stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				else if (mode.Equals("w"))
					stream = File.OpenWrite(path);
				else if (mode.Equals("rw"))
					stream = File.Open(path , FileMode.OpenOrCreate , FileAccess.ReadWrite );
				else
					throw new IOException("Invalid argument to RandomAccessFile constructor.");
			} catch (UnauthorizedAccessException oe) {
				// Access denials surface as IOException so callers handle one exception type; only
				// the message is kept.
				throw new IOException(oe.Message);
			}
		
		}
		/// <summary> constructor</summary>
		internal RandomAccessFile() {
		}
		
		/// <summary> constructor</summary>
		internal RandomAccessFile(FileHandle file, string mode) {
			Open(file.GetFullPath(), mode);
		}
		
		/// <summary> constructor</summary>
		internal RandomAccessFile(string path, string mode) {
			Open(path, mode);
		}

		internal RandomAccessFile(FileStream fileStream ) {
			stream = fileStream;
		}
		
		/// <summary> close file</summary>
		public virtual void Close() {
			stream.Close();
		}
		
		/// <summary> get file pointer position</summary>
		public long GetFilePointer() {
			return stream.Position;
		}
		

		/// <summary> get the file length</summary>
		internal virtual long Length {
			get {
				return stream.Length;
			}
			
		}
		
		/// <summary> read a byte</summary>
		public int ReadSingleByte() {
			return stream.ReadByte();
		}
		
		/// <summary> read bytes to a buffer array</summary>
		public virtual int ReadBytes(byte[] buffer) {
			return ReadBytesRange(buffer, 0, buffer.Length);
		}
		
		/// <summary> read bytes and put them to offset in the array</summary>
		public virtual int ReadBytesRange(byte[] buffer, int offset, int count) {
			if (count == 0) {
				return 0;
			}
			// A short read is possible; callers must loop if they need the full count.
			int read = stream.Read(buffer, offset, count);
			
			if (read != 0)
			{
				return read;
			}
			// Zero bytes from the stream means end of file, reported as -1; a zero-length request
			// still returns 0.
			return - 1;
		}
		
		/// <summary> read a line</summary>
		public virtual System.String ReadLine() {
			Certificates.ByteBuffer stringBuffer = new Certificates.ByteBuffer();
			int i = - 1;
			while ((i = stream.ReadByte()) != - 1)
			{
				// A lone '\r' ends the line too; the byte after it is pushed back unless it is
				// '\n' or end of file.
				if (i == '\r')
				{
					int next = stream.ReadByte();
					i = next;
					if (next == '\n' || i == - 1)
						break;
					// Stepping back requires a seekable stream.
					stream.Position--;
					break;
				}
				else if (i == '\n')
					break;
				else
					stringBuffer.AppendByte((byte) i);
			}
			// Bytes are collected raw and decoded once at the end, so multi-byte characters are
			// not split.
			return Certificates.ByteArrayHelper.GetString(stringBuffer.ToArray());
		}
		
		/// <summary> read a byte</summary>
		public byte ReadRequiredByte() {
			// Unlike ReadSingleByte, end of file is an error here, not -1.
			int ch = stream.ReadByte();
			if (ch == - 1) {
				throw new IOException("EOF");
			}
			return (byte) ch;
		}
		
		/// <summary> seek the file pointer</summary>
		public virtual void SeekTo(long position) {
			stream.Seek(position, SeekOrigin.Begin);
		}
		
		/// <summary> set the file length</summary>
		public virtual void SetLength(long length) {
			try {
				// If truncation throws but the length already matches, the call counts as success;
				// otherwise the original exception is rethrown.
				stream.SetLength(length);
			} catch (System.Exception oe) {
				/*
				* May not always work (e.g. for UNC paths on Windows),
				* so resort to old hack.
				*/
				
				if (stream.Length == length)
					return;
				else {
					throw oe;
				}
			}
			
		}
		
		/// <summary> write a byte to the file</summary>
		public void WriteSingleByte(int value) {
			stream.WriteByte((byte) value);
		}
		
		/// <summary> write the entire buffer to the file</summary>
		public virtual void WriteBytes(byte[] buffer) {
			WriteBytesRange(buffer, 0, buffer.Length);
		}
		
		/// <summary> write to file from an offset</summary>
		public void WriteBytesRange(byte[] buffer, int offset, int count) {
			stream.Write(buffer, offset, count);
		}
		
		/// <summary> skip a number of bytes</summary>
		public int SkipBytes(int count) {
			// Zero or negative counts skip nothing.
			if (count < 1) {
				return 0;
			}
			if (stream.CanSeek) {
				long position = stream.Position;
				// Seeking may pass end of file, so the returned count can exceed the bytes
				// actually present.
				return (int) (stream.Seek(count, SeekOrigin.Current) - position);
			}
			// For non-seekable streams, bytes are read and discarded; one read may return fewer
			// than requested.
			byte[] b = new byte[count];
			int read = ReadBytesRange(b, 0, count);
			if (read <= 0) {
				return 0;
			}
			return read;
		}
	}
}
