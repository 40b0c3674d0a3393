/*
 * Wraps a Stream in a file-like API: a mode string picks how the file is opened, and the reads,
 * writes, seeks and length changes all forward to that one stream. Reads signal end of stream with
 * -1, ReadLine splits lines on CR, LF or CRLF, and SkipBytes seeks when the stream allows it and
 * reads otherwise.
 */
using System;
using System.IO;
using Sftp;

namespace Collections {
	internal class RandomAccessStream {
		private Stream stream;
		
		/// <summary>
		/// Mode matching is exact and case-sensitive. "w" opens or creates the file without
		/// truncating it, and only "r" lets other handles keep reading and writing. Access-denied
		/// errors are rethrown as IOException, so callers catch a single type.
		/// </summary>
		private void Open(string name, string mode) {
			try {
				if (mode.Equals("r")) {
					stream = File.Open(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				}
				else if (mode.Equals("w")) {
					stream = File.OpenWrite(name);
				}
				else if (mode.Equals("rw")) {
					stream = File.Open(name, FileMode.OpenOrCreate, FileAccess.ReadWrite);
				}
				else {
					throw new IOException("Invalid argument to RandomAccessFile constructor.");
				}
			}
			catch (UnauthorizedAccessException e) {
				throw new IOException(e.Message);
			}
		}

		internal RandomAccessStream() {
		}

		internal RandomAccessStream(LocalFileInfo file, string mode) {
			Open(file.GetPath(), mode);
		}

		internal RandomAccessStream(String name, String mode) {
			Open(name, mode);
		}

		internal RandomAccessStream(FileStream fstream) {
			stream = fstream;
		}

		public virtual void Close() {
			stream.Close();
		}

		public long GetPosition() {
			return stream.Position;
		}

		internal virtual long Length {
			get {
				return stream.Length;
			}
		}

		public int ReadOneByte() {
			return stream.ReadByte();
		}

		public virtual int Read(byte[] b) {
			return ReadBytes(b, 0, b.Length);
		}

        /// <summary>
        /// Returns -1 on EOF.
        /// </summary>
		public virtual int ReadBytes(byte[] b, int off, int len)
		{
			// A zero-length request returns 0 before reading, so 0 is never confused with the -1
			// end-of-stream result.
			if (len == 0)
			{
				return 0;
			}
			int ret = stream.Read(b, off, len);
			if (ret == 0)
			{
				return -1;
			}
			return ret;
		}

		public virtual String ReadLine() {
			global::ByteBuffer sb = new global::ByteBuffer();
			int c = -1;
			while ((c = stream.ReadByte()) != -1) {
				// After a CR, a following LF is consumed with it. Any other byte is pushed back by
				// stepping Position back one, which needs a seekable stream.
				if (c == '\r') {
					int c2 = stream.ReadByte();
					c = c2;
					if (c2 == '\n' || c == -1) {
						break;
					}
					stream.Position -= 1;
					break;
				}
				if (c == '\n') {
					break;
				}
				sb.Append((byte) c);
			}
            return ByteUtil.DecodeText(sb.ToArray());
		}

		public byte ReadRequiredByte() {
			var v = stream.ReadByte();
			if (v == -1)
				throw new IOException("EOF");
			return (byte)v;
		}

		public virtual void Seek(long pos) {
			stream.Seek(pos, SeekOrigin.Begin);
		}

		public virtual void SetLength(long newLength) {
			try {
				stream.SetLength(newLength);
			}
			catch (Exception e) {
				// SetLength may fail although the length was applied; ignore the error then.
				if (stream.Length == newLength) {
					return;
				}
				throw e;
			}
		}

		
		public void WriteByte(int b) {
			stream.WriteByte((byte)b);
		}

		

		public virtual void Write(byte[] b) {
			WriteBytes(b, 0, b.Length);
		}

		public void WriteBytes(byte[] b, int off, int len)
		{
			stream.Write(b, off, len);
		}

		/// <summary>
		/// A seekable stream moves forward and reports the distance moved, for example 10 when
		/// asked for 10 from position 5. Other streams read into a scratch buffer, where a single
		/// read may skip fewer bytes than asked.
		/// </summary>
		public int SkipBytes(int pos) {
			if (pos < 1) {
				return 0;
			}
			long curPos;
			if (stream.CanSeek) {
				curPos = stream.Position;
				return (int)(stream.Seek(pos, SeekOrigin.Current) - curPos);
			}
			byte[] tmp = new byte[pos];
			int read = ReadBytes(tmp, 0, pos);
			if (read <= 0) {
				return 0;
			}
			return read;
		}
	}
}
