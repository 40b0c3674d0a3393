using System;
using System.IO;

namespace Collections
{
    // https://learn.microsoft.com/en-us/dotnet/api/system.io.filestream
    internal class LocalFileWriter : TransferStream
    {
        // Disable XML comment warning since we are obfuscating these classes anyway
        #pragma warning disable 1591


		// Open a file for writing
        internal LocalFileWriter(String path) : this(path, false)
        { }

		// Open or create a file for writing
        internal LocalFileWriter(String path, Boolean append) : this(path, append, FileShare.None) { }

		// Open or create a file for writing
        internal LocalFileWriter(String path, Boolean append, FileShare shared)
        {
            // Without append, FileMode.Create replaces an existing file's contents, while
            // FileMode.Append keeps them and writes after them. Any failure is rethrown as
            // IOException with the original as InnerException, so callers catch one type.
            try { m_FileStream = LocalFileInfo.OpenFile(  path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, shared ); }
            catch (Exception ex) { throw new IOException( ex.Message, ex ); }
        }


		// Open a file for writing using info in "LocalFileInfo" object
        internal LocalFileWriter(LocalFileInfo fileInfo) : this(fileInfo.GetFullPath()) { }

		// Open or create a file for writing using info in "LocalFileInfo" object
        internal LocalFileWriter(LocalFileInfo fileInfo, Boolean append ) : this(fileInfo.GetPath(), append) { }

    } // Class
}    // Namespace
