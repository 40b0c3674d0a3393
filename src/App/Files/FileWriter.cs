/*
 * Opens a file for writing through FileOpener.Open; every constructor chains to the three-argument
 * one, which sets the inherited Stream.
 */
namespace App.Files
{
    internal class FileWriter : StreamBase
    {
        /// <summary>
        /// Takes the full path and never appends.
        /// </summary>
        internal FileWriter(FileOpener file)
            : this(file.GetFullPath(), false)
        {
        }

        internal FileWriter(FileOpener file, bool append)
            : this(file.GetPath(), append)
        {
        }

        internal FileWriter(string path)
            : this(path, false)
        {
        }

        internal FileWriter(string path, bool append)
            : this(path, append, System.IO.FileShare.None)
        {
        }

        internal FileWriter(string path, bool append, System.IO.FileShare share)
        {
            try
            {
                // Append writes after existing content; Create truncates an existing file or makes
                // a new one.
                Stream = FileOpener.Open(path, append ? System.IO.FileMode.Append : System.IO.FileMode.Create, System.IO.FileAccess.Write, share);
            }
            catch (System.Exception ex)
            {
                // Any failure becomes an IOException that keeps the message and the original
                // exception.
                throw new System.IO.IOException(ex.Message, ex);
            }
        }
    }
}
