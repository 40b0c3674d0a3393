using System.Collections;

namespace Sftp
{
    /// <summary>
    /// The second kind of host of a SessionChannel2 (SftpSession.Attach): one SSH connection that
    /// carries several channels, keeps them in a table keyed by channel data, and traces the
    /// packets of its SFTP channels. Nothing in the program makes one; SftpFileSession hosts its
    /// SftpSession itself.
    /// </summary>
    internal abstract class ISshSessionChannel : ISshChannel, ISftpOperationListener
    {
        protected ISshSessionChannel(object owner, object context) : base(owner, context)
        {
        }

        public abstract object SessionId { get; }

        public abstract Hashtable GetChannels();

        public abstract void RegisterChannel(SessionChannel2 channel, object data);

        public abstract void TracePacket(DataBuffer packet, bool outgoing);

        public abstract void HandleError(string source, int code, string message, string localName, string remoteName);

        public abstract void NotifyStart(string source, int direction, string localName, string remoteName, string detail, string[] extra);

        public abstract void NotifyProgress(string source, int direction, string localName, string remoteName, string detail, long position, int percent, byte[] data, bool[] cancel);

        public abstract void NotifyComplete(string source, int direction, string localName, string remoteName, string detail);

        public abstract void AddEntry(string source, DirectoryEntryInfo entry);

        public abstract string GetEmptyText();

        public abstract bool ShouldCloseStream();

        public abstract void OnUnhandledDirectoryEvent(string source, int code, string first, string second, string third, string fourth);

        public abstract void OnUnhandledFileEvent(string source, int code, string first, string second, string third, string fourth);

        public abstract void OnUnhandledAttributeEvent(string source, int code, string first, string second, string third, string fourth);

        public abstract void OnUnhandledHashEvent(string source, int code, string first, string second, string third);

        public abstract void OnUnhandledSpaceEvent(string source, int code, string first, string second, string third);

        public abstract void OnUnhandledMessageEvent(string source, int code, string first, string second);

        public abstract void OnUnhandledPromptEvent(string source, int code, string first, string second);

        public abstract void OnUnhandledProgressEvent(string source, int code, string first, string second, string third);

        public abstract void OnUnhandledCompletionEvent(string source, int code, string first, string second, string third, string fourth);

        public abstract void OnUnhandledTransferEvent(string source, int code, string first, string second, string third);
    }
}
