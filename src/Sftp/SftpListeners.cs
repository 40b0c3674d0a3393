namespace Sftp
{
    /// <summary>
    /// What SftpSession reports to the component that hosts it (SftpFileSession): errors, the
    /// start, progress and end of a transfer, and each directory entry of a listing.
    /// </summary>
    internal interface ISftpOperationListener
    {
        void HandleError(string source, int code, string message, string localName, string remoteName);

        void ReportError(int code, string message);

        void NotifyStart(string source, int direction, string localName, string remoteName, string detail, string[] extra);

        void NotifyProgress(string source, int direction, string localName, string remoteName, string detail, long position, int percent, byte[] data, bool[] cancel);

        void NotifyComplete(string source, int direction, string localName, string remoteName, string detail);

        void AddEntry(string source, DirectoryEntryInfo entry);

        string GetEmptyText();

        bool ShouldCloseStream();

        void OnUnhandledDirectoryEvent(string source, int code, string first, string second, string third, string fourth);

        void OnUnhandledFileEvent(string source, int code, string first, string second, string third, string fourth);

        void OnUnhandledAttributeEvent(string source, int code, string first, string second, string third, string fourth);

        void OnUnhandledHashEvent(string source, int code, string first, string second, string third);

        void OnUnhandledSpaceEvent(string source, int code, string first, string second, string third);

        void OnUnhandledMessageEvent(string source, int code, string first, string second);

        void OnUnhandledPromptEvent(string source, int code, string first, string second);

        void OnUnhandledProgressEvent(string source, int code, string first, string second, string third);

        void OnUnhandledCompletionEvent(string source, int code, string first, string second, string third, string fourth);

        void OnUnhandledTransferEvent(string source, int code, string first, string second, string third);
    }

    /// <summary>
    /// The events of SftpFileSession, delivered to its owner (the object given to its constructor
    /// or to SetEventTarget) when the owner implements this interface.
    /// </summary>
    internal interface IFileTransferEvents
    {
        /// <summary>A directory entry: long name, file name, is a directory, size, time, is a link.</summary>
        void OnDirectoryEntry(string longName, string fileName, bool isDirectory, long size, string fileTime, bool isLink);

        /// <summary>An error of a transfer or operation.</summary>
        void OnError(int code, string message, string localName, string remoteName);

        /// <summary>A transfer starts.</summary>
        void OnFileStart(int direction, string localName, string remoteName);

        /// <summary>A transfer ends.</summary>
        void OnFileComplete(int direction, string localName, string remoteName);

        /// <summary>Transfer progress; setting cancel[0] stops the transfer.</summary>
        void OnProgress(int direction, string localName, string remoteName, long position, int percent, byte[] data, bool[] cancel);

        /// <summary>A status message.</summary>
        void OnStatus(int code, string message);

        /// <summary>A warning.</summary>
        void OnWarning(int code, string message);

        /// <summary>A prompt from the server.</summary>
        void OnPrompt(string source, int code, string message);
    }

    /// <summary>
    /// The events of ScpTransfer, delivered to its owner when the owner implements this interface.
    /// </summary>
    internal interface ITransferListener
    {
        void OnLog(int level, string message);

        void OnStatus(string source, int code, string message);

        void OnWarning(int code, string message);

        void OnFileStart(int direction, string localPath, string fileName, string remotePath, string[] mode);

        void OnFileComplete(int direction, string localPath, string fileName, string remotePath);

        void OnFileError(int code, string message, string localPath, string fileName, string remotePath);

        void OnProgress(int direction, string localPath, string fileName, string remotePath, long bytesTransferred, int percent, byte[] data);
    }

    /// <summary>
    /// One entry of a remote directory listing. The getters are named as SftpFileSession calls
    /// them.
    /// </summary>
    internal class DirectoryEntryInfo
    {
        private string longName;
        private string fileName;
        private bool isDirectory;
        private bool isLink;
        private long size;
        private string fileTime;

        public DirectoryEntryInfo(string longName, string fileName, bool isDirectory, bool isLink, long size, string fileTime)
        {
            this.longName = longName;
            this.fileName = fileName;
            this.isDirectory = isDirectory;
            this.isLink = isLink;
            this.size = size;
            this.fileTime = fileTime;
        }

        public string GetLongName() { return longName; }

        public string GetFileName() { return fileName; }

        public bool IsDirectory() { return isDirectory; }

        public long GetSize() { return size; }

        public string GetFileTime() { return fileTime; }

        public bool IsLink() { return isLink; }
    }

    /// <summary>
    /// An open remote handle kept by SftpSession for reuse, with the time it expires.
    /// </summary>
    internal class CachedEntry
    {
        public byte[] Handle;
        public long Expiry;

        public CachedEntry(byte[] handle)
        {
            Handle = handle;
        }
    }

    /// <summary>
    /// Remote path separators of the SFTP code: remote paths always use "/".
    /// </summary>
    internal static class SftpPathConstants
    {
        public const string Separator = "/";
        public const string DirectorySeparator = "/";
        public const string _J0c = "/";
    }

    /// <summary>
    /// File mask matching ("*", "?", "[..]") of the SFTP and SCP code: Certificates.WildcardMatcher.
    /// </summary>
    internal class FileNameMatcher : Certificates.WildcardMatcher
    {
        public static bool Matches(string name, string mask, bool ignoreCase) { return IsMatchIgnoreCase(name, mask, ignoreCase); }

        public static bool _MvC(string name, string mask, bool ignoreCase) { return IsMatchIgnoreCase(name, mask, ignoreCase); }
    }

    /// <summary>
    /// The terminal-output filter of SessionChannel: Certificates.EscapeSequenceFilter, which drops
    /// terminal escape sequences.
    /// </summary>
    internal class ByteTransform : Certificates.EscapeSequenceFilter
    {
        public byte[] Transform(byte[] data) { return Filter(data); }
    }

    /// <summary>
    /// A hash chosen by name (sha1, sha256, md5, ...), fed in chunks: Certificates.HashComputer.
    /// </summary>
    internal class HashCalculator : Certificates.HashComputer
    {
        public HashCalculator(string algorithm) { WriteString(algorithm); }

        public void Update(byte[] data, int offset, int count) { WriteBytes(data, offset, count, false); }

        public byte[] Finish()
        {
            WriteBytes(new byte[0], 0, 0, true);
            return ReadBytes();
        }
    }
}
