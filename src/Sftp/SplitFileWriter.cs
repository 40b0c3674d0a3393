using System;
using System.IO;

using Collections;

namespace Sftp
{
	/// <summary>
	/// Without a cycle size or a "?" run in the name, every write goes to the single named file.
	/// </summary>
	internal class SplitFileWriter : TransferStream
	{
		// the encapsulated output stream
		internal TransferStream InnerStream;
		
		// if true, the file is overwritten if it exists
		// otherwise, a CryptoException is thrown if the file exists
		private bool _overwrite;

		// if non-zero, the file is cycled after this number of bytes is written
		private long _cycleSize;

		// number of bytes written to this file
		private long _bytesWritten;

		// the current cycle number
		private int _cycle;

		// the original filename
		private string _fileName="";
		
		public SplitFileWriter(string fileName, long cycleSize, bool overwrite) : base()
		{
			_cycleSize=cycleSize;
			_fileName=fileName;
			_overwrite=overwrite;

			OpenFile(fileName);
		}

		
		// open a new file for output
		// replace the cycle characters "?" by the cycle number and do error checking
		private void OpenFile(string fileName)
		{
			// close off current file
			try
			{
				if (InnerStream!=null) InnerStream.Close();
			}
			catch (System.IO.IOException)
			{
				throw new CryptoException(304, "Error closing file \"" + fileName + "\".");
			}


			_bytesWritten=0;
			int l;

			// The "?" run is only treated as a placeholder when it is not at index 0; a name
			// starting with "?" is opened literally and never cycled.
			if ((_cycleSize>0) && (fileName.IndexOf("?",System.StringComparison.Ordinal)>0))
			{
				l=fileName.IndexOf("?",System.StringComparison.Ordinal);

				int j=0;
				for(int i=l;i<fileName.Length;i++)
				{
					if(fileName[i]!='?') break;
					j+=1;
				}

				// The cycle number is left-padded with zeros to the width of the "?" run, e.g.
				// "log???.txt" at cycle 7 gives "log007.txt"; a number wider than the run is kept
				// whole.
				string t = ""+_cycle;
				while(j>t.Length)
				{
					t="0"+t;
				}

				fileName=ByteUtil.Substring(fileName,0,l) +t+ ByteUtil.Substring(fileName,l+j);

				// Numbering starts at 0, so the first file gets index 0 and each later cycle
				// increments it.
				_cycle++;
			}

			bool ex = (new Collections.LocalFileInfo(fileName)).Exists();

			if (!_overwrite)
			{
				if (ex)
				{
					throw new CryptoException(8, "File \"" + fileName + "\" exists and Overwrite is set to false.");
				}
			}

			try
			{					
				InnerStream=TransferStream.Wrap(new Collections.StreamWrapper(TransferStream.AsStream(new Collections.LocalFileWriter(fileName))));

			}
			catch (System.IO.IOException)
			{
				throw new CryptoException(3, "Cannot create file \"" + fileName + "\".");
			}
			
		}		
		
		////////////////// TransferStream class implementations
		// see TransferStream for more information about the implementations


		public override void WriteString(string value) 
		{
			Write(ByteUtil.GetDefaultEncoding().GetBytes(value));
		}

		public override void WriteLong(long value)
		{			
			// Only the low byte of the value is written.
			WriteByte((int)value);
		}
		public override void WriteChar(char value)
		{			
			WriteByte(value);
		}



		public override void Write(byte[] buffer) 
		{
			Write(buffer,0,buffer.Length);
		}

		public override void Write(byte[] buffer, int offset, int len)
		{
			if (buffer==null) 
				throw new NullReferenceException();
			else if ((offset<0) || (offset>buffer.Length) || (len<0) ||(offset+len>buffer.Length) || (offset + len < 0)) 
				throw new Exception();

			if (len==0) return;
			

			while (len>0) 
			{

				int sublen=len;
				if (_cycleSize>0)
				{					
					// Caps the chunk at the room left in the current file, e.g. cycle size 100
					// with 70 written lets at most 30 bytes through before cycling.
					sublen=(int)Math.Min(len,_cycleSize-_bytesWritten);
				}

				// write and skip if we need to cycle
				InnerStream.Write(buffer,offset,sublen);
				offset+=sublen;
				len-=sublen;
				_bytesWritten+=sublen;

				// Cycling right after a file fills means a write ending exactly on the limit opens
				// the next, possibly empty, file at once.
				if ((_cycleSize > 0)&&(_bytesWritten>=_cycleSize))
				{
					OpenFile(_fileName);
				}
				
				
			}

		}

		public override void Flush()
		{
			InnerStream.Flush();
		}


		public override void Close()
		{
			InnerStream.Close();
		}


		public override void WriteByte(int value) 
		{
			// Here the check comes before the write, so a full file is only cycled when another
			// byte actually arrives.
			if ((_cycleSize > 0)&&(_bytesWritten>=_cycleSize))
			{
				OpenFile(_fileName);
			}
			try
			{
				InnerStream.WriteByte(value);			
			}
			catch (System.IO.IOException)
			{
				throw new CryptoException(3, "Cannot create file \"" + _fileName + "\".");
			}

			_bytesWritten++;
		}


		
		// return the current cycle number
		public int FileIndex()
		{
			return _cycle;
		}

	}
}
