/*
 * Callback-style reader whose methods all return void and receive their data as parameters.
 * ReadSegment and ReadRange share one signature, as do ReadLine and ReadItem, and ReadEntries and
 * ReadEntryList, so only the method name tells each pair apart.
 */
namespace Certificates
{
    public interface IRemoteFileReader
    {
        void ReadStatus(int code, string message);
        /// <summary>
        /// Takes eleven parameters, among them a path, owner, group, permissions text, a directory
        /// flag, raw data and an index.
        /// </summary>
        void ReadExtendedRecord(int code, string name, int kind, string path, string owner, string group, string permissions, bool isDirectory, byte[] data, string value, int index);
        void ReadSegment(string path, int offset, int count, string value);
        void ReadRange(string path, int offset, int count, string value);
        void ReadLine(string path, int index, string value);
        void ReadEntries(string path, int code, byte[] data, string name, string owner, string value, bool[] flags);
        void ReadEntryList(string path, int code, byte[] data, string name, string owner, string value, bool[] flags);
        void ReadItem(string path, int index, string value);
    }
}
