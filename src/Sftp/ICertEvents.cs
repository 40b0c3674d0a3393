/*
 * Declares callbacks that receive certificate, key, store, chain, error, log, name-list and status
 * entries. Most take a name plus an index and a value. AddCertificateData delivers a byte array
 * with an isEof flag, and AddStatusEntry carries seven integers and a flag array.
 */
namespace Sftp
{
    public interface ICertEvents
    {
        void AddCertificateEntry(string name, int index, string value);
        void AddCertificateFlags(string name, int index, bool[] flags);
        void AddCertificateData(string name, byte[] data, bool isEof);
        void AddKeyEntry(string name, int index, string value);
        void AddStoreEntry(string name, int index, string value);
        void AddChainEntry(string subject, string issuer, string serialNumber, string[] values, bool echo);
        void AddErrorEntry(string message);
        void AddErrorDetail(int code, string description, string details);
        void AddLogEntry(byte[] data, string subject, string issuer, string serialNumber, string store, string info, bool[] flags);
        void AddNameList(string[] names);
        void AddStatusEntry(string name, int value1, int value2, int value3, int value4, int value5, int value6, int value7, bool[] flags);
    }
}
