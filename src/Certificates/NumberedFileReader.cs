/*
 * Presents a series of numbered files as one readable byte stream. When the name holds a run of
 * '?' characters after its first character, OpenNextFile replaces the run with the zero-padded
 * sequence counter and opens that file. ReadByte and Available call it again whenever the current
 * file has no bytes available, so reading moves on to the next number. The first file must exist
 * and open, or construction throws. A later file that fails to open ends the sequence, leaving no
 * inner stream, so reads return -1.
 */
using System;
namespace Certificates
{
	internal class NumberedFileReader: FileSystem.ByteStream
	{
		private FileSystem.ByteStream _inner;
		private bool _numbered;
		private int _sequenceIndex;
		private string _fileName = "";
		
		public NumberedFileReader(string fileName)
		{
			_fileName = fileName;
			OpenNextFile(fileName);
		}

		private void OpenNextFile(string fileName)
		{
			try
			{
				if (_inner != null)
				{
					_inner.Close();
				}
			}
			catch (System.IO.IOException)
			{
				throw new QuicException(304, "Error closing file \"" + fileName + "\".");
			}
			bool exists;
			// Taken before the counter is advanced below, so only the first open of the sequence
			// treats a missing or unreadable file as an error.
			bool first = _sequenceIndex == 0;
			if (fileName.IndexOf("?", StringComparison.Ordinal) > 0)
			{
				_numbered = true;
				int start = fileName.IndexOf("?", StringComparison.Ordinal);
				int count = 0;
				string number;
				for (int i = start; i < fileName.Length; i++)
				{
					if (fileName[i] != '?')
					{
						break;
					}
					count++;
				}
				number = _sequenceIndex.ToString() ?? "";
				// Left-pads with zeros to the width of the '?' run, e.g. index 7 in "part???.bin"
				// gives "part007.bin"; an index wider than the run is used unpadded.
				for (; count > number.Length; number = "0" + number)
				{ }
				fileName = StringUtil.Substring(fileName, 0, start) + number + StringUtil.SubstringFrom(fileName, start + count);
				_sequenceIndex++;
			}
			exists = new FileSystem.FileHandle(fileName).Exists();
			if (first && !exists)
			{
				throw new QuicException(4, "File \"" + fileName + "\" does not exist.");
			}
			try
			{
				_inner = FileSystem.ByteStream.Buffered(new FileSystem.ByteStreamReader(FileSystem.ByteStream.Wrap(new FileSystem.FileReader(fileName))));
			}
			catch (System.IO.IOException)
			{
				// A later file that cannot be opened marks the end: numbering stops, the counter
				// goes back to the number that failed, and the null stream makes reads report end
				// of data.
				if (!first)
				{
					_inner = null;
					_numbered = false;
					_sequenceIndex--;
				}
				else
				{
					throw new QuicException(4, "Cannot open file \"" + fileName + "\" for reading.");
				}
			}
		}

		public override int ReadByte()
		{
			if (_numbered && Available() == 0)
			{
				OpenNextFile(_fileName);
			}
			if (_inner != null)
			{
				return _inner.ReadByte();
			}
			return - 1;
		}

		public override int Read(byte[] buffer)
		{
			return ReadSegment(buffer, 0, buffer.Length);
		}

		public override int ReadSegment(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
			{
				throw new System.NullReferenceException();
			}
			if (offset < 0 || offset > buffer.Length || count < 0 || offset + count > buffer.Length || offset + count < 0)
			{
				throw new Exception();
			}
			if (count == 0)
			{
				return 0;
			}
			var value = ReadByte();
			if (value == -1)
			{
				// Returns -1 only when not a single byte could be read; otherwise it returns the
				// count read, which may be short if the data ends or an IOException stops the
				// loop.
				return - 1;
			}
			buffer[offset] = (byte) value;
			int read = 1;
			try
			{
				for (; read < count; read++)
				{
					value = ReadByte();
					if (value == -1)
					{
						break;
					}
					if (buffer != null)
					{
						buffer[offset + read] = (byte) value;
					}
				}
			}
			catch (System.IO.IOException)
			{ }
			return read;
		}

		/// <summary>
		/// Seek and CanRead act on the current file only, not on the sequence as a whole.
		/// </summary>
		public override long Seek(long offset)
		{
			return _inner.Seek(offset);
		}

		public override int Available()
		{
			// _numbered is false once the sequence has ended, so this check keeps the null stream
			// from being touched here.
			if (_numbered && _inner.Available() == 0)
			{
				OpenNextFile(_fileName);
			}
			if (_inner != null)
			{
				return _inner.Available();
			}
			return 0;
		}

		public override void Close()
		{
			if (_inner != null)
			{
				_inner.Close();
			}
		}

		public override bool CanRead()
		{
			return _inner.CanRead();
		}

		/// <summary>
		/// Returns the next number to try; after a failed open it again names the file that could
		/// not be opened.
		/// </summary>
		public int GetSequenceIndex()
		{
			return _sequenceIndex;
		}
	}
}
