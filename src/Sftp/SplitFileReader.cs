using System;
using System.IO;

using Collections;

namespace Sftp
{
	internal class SplitFileReader : TransferStream
	{
		// the input stream
		private TransferStream _reader;
		
		// flag is true if cycling is enabled, false otherwise
		private bool _cycling;
		
		// counter used for cycling files. 0 means no cycled file was opened
		private int _cycle;

		// original filename
		private string _fileName="";
		
		public SplitFileReader(string fileName) : base()
		{
			_fileName=fileName;
			OpenFile(fileName);
		}
		
		// open a new file for input
		// replace the cycle characters "?" by the cycle number and do error checking
		private void OpenFile(string fileName)
		{

			// close off current file
			try
			{
				if (_reader!=null) _reader.Close();
			}
			catch (System.IO.IOException)
			{
				throw new CryptoException(304, "Error closing file \"" + fileName + "\".");
			}

			
			// test for the cycle character "?"

			int l;
			bool first=(_cycle==0);

			// Any "?" past index 0 turns on cycling; files are then read in sequence from index 0.
			if (fileName.IndexOf("?",System.StringComparison.Ordinal)>0)
			{
				_cycling=true;
				l=fileName.IndexOf("?",System.StringComparison.Ordinal);

				int j=0;
				for(int i=l;i<fileName.Length;i++)
				{
					if(fileName[i]!='?') break;
					j+=1;
				}

				string t = ""+_cycle;
				while(j>t.Length)
				{
					t="0"+t;
				}

				fileName=ByteUtil.Substring(fileName,0,l) +t+ ByteUtil.Substring(fileName,l+j);

				_cycle++;
			}

			bool ex = (new Collections.LocalFileInfo(fileName)).Exists();

			// Only the first open must find its file; later missing parts are left to the open
			// below to detect.
			if (first&&(!ex))
			{
				throw new CryptoException(4, "File \"" + fileName + "\" does not exist.");
			}

			try
			{					
				_reader=TransferStream.Wrap(new Collections.ReadStreamWrapper(TransferStream.AsStream(new Collections.LocalFileReader(fileName))));
			}
			catch (System.IO.IOException)
			{
				// When a later part cannot be opened, the series is taken as finished: cycling
				// stops and the count steps back to the last opened file.
				if (!first)
				{
					_reader=null;
					_cycling=false;
					_cycle--;
				}
				else
				{
					throw new CryptoException(4, "Cannot open file \"" + fileName + "\" for reading.");
				}
			}

			return;
		}
		
		
		////////////// implement TransferStream interface
		///     see TransferStream for more information
		
		public override int ReadByte() 
		{		
			// Moves to the next part once the current one has nothing left, so the series reads as
			// one stream.
			if (_cycling && Available() == 0)
            {
				OpenFile(_fileName);
            }
			if (_reader != null)
            {
				return (_reader.ReadByte());
            }
			return (-1);
		}

		public override int Read(byte[] abDest) 
		{
			return (Read(abDest,0,abDest.Length));
		}

		public override int Read(byte[] abDest,int offset, int len) 
		{
			if (abDest==null) 
				throw new NullReferenceException();
			else if ((offset<0) || (offset>abDest.Length) || (len<0) ||(offset+len>abDest.Length) || (offset + len < 0)) 
				throw new Exception();

			if (len==0) 
				return 0;
			
			int c=ReadByte(); 
			// End of stream is reported as -1 only when no byte at all was read; otherwise the
			// count read so far is returned.
			if (c==-1) return -1;

			if (abDest != null)
            {
				abDest[offset] = (byte)c;
            }
			int i=1;

			try 
			{
				for (;i<len;i++) 
				{
					c=ReadByte();
					if (c==-1) 
						break;				
					if (abDest != null)
                    {
						abDest[offset+i] = (byte)c;
                    }
				}
			}
			catch(System.IO.IOException )
			{
			}

			return i;

		}

		public override long Seek(long aSkip)
		{
			return (_reader.Seek(aSkip));
		}

		public override int Available()
		{
			// Dereferences _reader before the null check, so it relies on a reader still being
			// open whenever cycling is on.
			if (_cycling && _reader.Available() == 0)
            {
				OpenFile(_fileName);
            }
			if (_reader != null)
            {
				return (_reader.Available());
            }
			return (0);
		}
		
		public override void Close()
		{
			if (_reader!=null) 
				_reader.Close();
		}

		public override bool CanRead()
		{
			return _reader.CanRead();
		}
		
		//return the number of times the current file has been cycled
		public int FileIndex()
		{
			return _cycle;
		}

	}
}
