/*
 * Provides small extension helpers and ConcatenatedStream, a forward-only read stream that
 * presents several streams one after another. Reads pull single bytes from a lazily created
 * iterator that walks the sources in order and advances Position as it goes. Seeking, writing and
 * length changes do nothing, and disposing the stream disposes every non-null source.
 */
namespace Certificates {

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;

	public static class CommonExtensions {

		public static void CloseSocket(this System.Net.Sockets.Socket socket) {
			socket.Dispose();
		}

		public static void CloseReader(this System.IO.TextReader reader) {
			reader.Dispose();
		}

		/// <summary>
		/// A null culture throws rather than falling back to a default culture.
		/// </summary>
		public static string ToLowerWith(this string value, System.Globalization.CultureInfo culture) {
			if (culture == null) {
				throw new System.ArgumentNullException("culture");
			}
			return culture.TextInfo.ToLower(value);
		}
	}

	internal class ConcatenatedStream : Stream {

		private List<Stream> streams;

		private long position;

		private IEnumerator<int> byteEnumerator; 

		public ConcatenatedStream(params Stream[] sources) {
			streams = new List<Stream>(sources);
		}

		public ConcatenatedStream() {
			streams = new List<Stream>();
		}

		public void AddStream(Stream stream) {
			if (streams == null) {
				streams = new List<Stream>();
			}
			streams.Add(stream);
		}

		public override bool CanRead {
			get { return true; }
		}

		public override bool CanSeek {
			get { return false; }
		}

		public override bool CanWrite {
			get { return false; }
		}

		public override void Flush() {
		}

		/// <summary>
		/// Sums the sources' lengths regardless of how much has been read, so every source must
		/// support Length.
		/// </summary>
		public override long Length {
			get {
				long length = 0;
				if (this.streams != null) {
					for (int i = 0; i < streams.Count; i++) {
						Stream s = streams[i];
						length += s.Length;
					}
				}
				return length;
			}
		}

		public override long Position {
			get {
				return position;
			}
			set {
				// Not seekable, so no Position change.
			}
		}

		/// <summary>
		/// Null sources are skipped; Position counts bytes handed out to readers.
		/// </summary>
		private IEnumerator<int> EnumerateBytes() {
			for (int i = 0; i < streams.Count; i++) {
				Stream s = streams[i];
				if (s != null) {
					int data = s.ReadByte();
					while (data != -1) {
						position++;
						yield return data;
						data = s.ReadByte();
					}
				}
				s = null;
			}
		}

		public override int Read(byte[] buffer, int offset, int count) {
			// Created on first Read; because it indexes the list at each step, streams added
			// before it finishes are still read.
			if (byteEnumerator == null) {
				byteEnumerator = EnumerateBytes();
			}
			int n = 0;
			if (buffer != null) {
				// Buffer positions outside the array are skipped without consuming a byte; the
				// result counts bytes copied, so 0 means the sources are exhausted, count was 0 or
				// the buffer was null.
				for (int i = 0; i < count; i++) {
					int p = offset + i;
					if ((p >= 0) && (p < buffer.Length)) {
						if (byteEnumerator.MoveNext()) {
							n++;
							buffer[p] = (byte)byteEnumerator.Current;
						}
					}
				}
			}
			return n;
		}

		public override long Seek(long offset, SeekOrigin origin) {
			return 0;
		}

		public override void SetLength(long value) {
			// Read-only, so no SetLength.
		}

		public override void Write(byte[] buffer, int offset, int count) {
			// Read-only, so no Write.
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (this.streams != null) {
				for (int i = 0; i < streams.Count; i++) {
					Stream s = streams[i];
					if (s != null) {
						s.Dispose();
					}
				}
			}
		}
	}
}
