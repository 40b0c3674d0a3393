/*
 * Extends IProtocolBase with writers for file-protocol messages. Most methods take a path first,
 * then a numeric code and text fields, and all of them return void. Several groups share exactly
 * the same signature. WriteRemoteEntry, WriteTransfer, WriteHeaderRecord, WriteHeaderEntry,
 * WriteCheckpoint and WriteSyncMarker form one group, the three audit writers another, WriteQuota
 * and WriteLimit a third, and WriteRawBlob and WriteRawData a fourth. A call to the wrong member
 * of a group therefore still compiles, and only the method name selects the message.
 */
namespace Certificates
{
    public interface IFileProtocol : IProtocolBase
    {
        void WriteSession(int code, string value);
        void WriteFileRecord(string path, int code, string value);
        void WriteRemoteStatus(int code, string message);
        void WriteRemoteEntry(string path, int code, string name, string value, string extra);
        void WriteRawBlob(string path, byte[] data);
        void WriteRawData(string path, byte[] data);
        /// <summary>
        /// The modified time is passed as text, not as a DateTime, so caller and implementer have
        /// to agree on its format. The size is a long, so it can exceed 2 GB.
        /// </summary>
        void WriteFileDetails(string path, string name, string owner, bool isDirectory, long size, string modified, bool hidden);
        void WriteTransfer(string path, int code, string name, string value, string extra);
        /// <summary>
        /// Same parameters as WriteTransfer, plus a trailing string array of entries.
        /// </summary>
        void WriteTransferList(string path, int code, string name, string value, string extra, string[] entries);
        /// <summary>
        /// The offset is a long but the length is an int, so a chunk can start past 2 GB while each
        /// chunk's length stays within int range. The data and flags arrays travel with it.
        /// </summary>
        void WriteTransferChunk(string path, int code, string name, string value, string extra, long offset, int length, byte[] data, bool[] flags);
        void WriteIndexed(string path, int code, string value, int index);
        void WriteAuditEntry(string path, int code, string user, string action, string target, string details);
        void WriteAuditRecord(string path, int code, string user, string action, string target, string details);
        void WriteAuditLog(string path, int code, string user, string action, string target, string details);
        void WriteHeaderRecord(string path, int code, string name, string value, string extra);
        void WriteHeaderEntry(string path, int code, string name, string value, string extra);
        void WriteQuota(string path, int code, string name, string value);
        void WriteLimit(string path, int code, string name, string value);
        void WriteCheckpoint(string path, int code, string name, string value, string extra);
        /// <summary>
        /// Same parameters as WriteSyncMarker, plus one more details string.
        /// </summary>
        void WriteSyncState(string path, int code, string name, string value, string extra, string details);
        void WriteSyncMarker(string path, int code, string name, string value, string extra);
    }
}
