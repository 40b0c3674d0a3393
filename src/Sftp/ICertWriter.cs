/*
 * Extends ICertWriterBase with Write methods whose signatures match the certificate, flags, data,
 * key and store entries of ICertEvents, plus a name entry.
 */
namespace Sftp
{
    public interface ICertWriter : ICertWriterBase
    {
        void WriteCertificateEntry(string name, int index, string value);
        void WriteCertificateFlags(string name, int index, bool[] flags);
        void WriteCertificateData(string name, byte[] data, bool flag);
        void WriteKeyEntry(string name, int index, string value);
        void WriteStoreEntry(string name, int index, string value);
        void WriteNameEntry(string name);
    }
}
