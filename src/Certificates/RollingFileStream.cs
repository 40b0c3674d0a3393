/*
 * Writes one logical byte stream across a series of files, each limited to _maxFileSize bytes.
 * When the limit is positive and the name holds a run of '?' characters after its first character,
 * OpenNextFile puts the zero-padded _fileIndex in place of the run, so successive files get
 * successive numbers. WriteSegment splits data at the size limit, and WriteByte rolls over before
 * writing into a full file; both reset _bytesWritten through OpenNextFile. A zero or negative
 * limit turns off rollover, so everything goes to one file.
 */
using System;
namespace Certificates
{
	internal class RollingFileStream: FileSystem.ByteStream
	{
		internal FileSystem.ByteStream Inner;
		private bool _overwrite;
		private long _maxFileSize;
		private long _bytesWritten;
		private int _fileIndex;
		private string _fileName = "";
		
		public RollingFileStream(string fileName, long maxFileSize, bool overwrite)
		{
			_maxFileSize = maxFileSize;
			_fileName = fileName;
			_overwrite = overwrite;
			OpenNextFile(fileName);
		}

		private void OpenNextFile(string fileName)
		{
			try
			{
				if (Inner != null)
				{
					Inner.Close();
				}
			}
			catch (System.IO.IOException)
			{
				throw new QuicException(304, "Error closing file \"" + fileName + "\".");
			}
			// Counts bytes in the new file only, because the limit applies per file.
			_bytesWritten = 0L;
			bool exists;
			// Numbering needs a positive limit; with a limit but no '?' run, rollover opens the
			// same name again.
			if (_maxFileSize > 0L && fileName.IndexOf("?", StringComparison.Ordinal) > 0)
			{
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
				number = _fileIndex.ToString() ?? "";
				for (; count > number.Length; number = "0" + number)
				{ }
				fileName = StringUtil.Substring(fileName, 0, start) + number + StringUtil.SubstringFrom(fileName, start + count);
				_fileIndex++;
			}
			exists = new FileSystem.FileHandle(fileName).Exists();
			// Without Overwrite, any existing target, whether first or later, stops the write with
			// an error.
			if (!_overwrite & exists)
			{
				throw new QuicException(8, "File \"" + fileName + "\" exists and Overwrite is set to false.");
			}
			try
			{
				Inner = FileSystem.ByteStream.Buffered(new FileSystem.WriteStreamAdapter(FileSystem.ByteStream.Wrap(new FileSystem.LocalFileWriter(fileName))));
			}
			catch (System.IO.IOException)
			{
				throw new QuicException(3, "Cannot create file \"" + fileName + "\".");
			}
		}

		public override void WriteString(string value)
		{
			WriteBytes(StringUtil.GetEncoding().GetBytes(value));
		}

		/// <summary>
		/// Passes the value, cast to int, to WriteByte, so it counts as a single byte against the
		/// limit, as WriteChar does.
		/// </summary>
		public override void WriteLong(long value)
		{
			WriteByte((int) value);
		}

		public override void WriteChar(char value)
		{
			WriteByte(value);
		}

		public override void WriteBytes(byte[] buffer)
		{
			WriteSegment(buffer, 0, buffer.Length);
		}

		public override void WriteSegment(byte[] buffer, int offset, int count)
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
				return;
			}
			while (count > 0)
			{
				// Example: a limit of 100 with 90 bytes written and 25 to write gives a chunk of
				// 10, a rollover, then a chunk of 15 into the next file.
				var chunk = count;
				if (_maxFileSize > 0L)
				{
					chunk = (int) Math.Min(count, _maxFileSize - _bytesWritten);
				}
				Inner.WriteSegment(buffer, offset, chunk);
				offset += chunk;
				count -= chunk;
				_bytesWritten += chunk;
				// Rolling over as soon as the file is full means a write that ends exactly at the
				// limit still opens the next file.
				if (_maxFileSize > 0L && _bytesWritten >= _maxFileSize)
				{
					OpenNextFile(_fileName);
				}
			}
		}

		public override void Flush()
		{
			Inner.Flush();
		}

		public override void Close()
		{
			Inner.Close();
		}

		public override void WriteByte(int value)
		{
			// Checks before writing, so a file filled by the previous call is replaced only when
			// another byte actually arrives.
			if (_maxFileSize > 0L && _bytesWritten >= _maxFileSize)
			{
				OpenNextFile(_fileName);
			}
			try
			{
				Inner.WriteByte(value);
			}
			catch (System.IO.IOException)
			{
				throw new QuicException(3, "Cannot create file \"" + _fileName + "\".");
			}
			_bytesWritten++;
		}

		/// <summary>
		/// Returns the next number to use, which equals the count of numbered files opened so far.
		/// </summary>
		public int GetFileIndex()
		{
			return _fileIndex;
		}
	}
}
