/*
 * Extends IConnectionSink with remote file commands. SendFileLines, SendRemoteFile and ReceiveFile
 * share one path, code and value signature, WriteBlob adds an append flag, and DeleteRemote takes
 * only a path.
 */
namespace Certificates
{
    public interface IRemoteFileSession : IConnectionSink
    {
        void SendFileLines(string path, int code, string value);
        void SetFlags(string path, int code, bool[] flags);
        void WriteBlob(string path, byte[] data, bool append);
        void SendRemoteFile(string path, int code, string value);
        void ReceiveFile(string path, int code, string value);
        void DeleteRemote(string path);
    }
}
