/*
 * Contract for a sink that stores archives, files, records, status codes, names and metadata.
 * Every member returns void, so failures can reach the caller only as exceptions.
 */
namespace Certificates
{
    public interface IArchiveWriter
    {
        void StoreArchive(byte[] data, string name, string path, string value, int offset, int count);
        void StoreFile(byte[] data, string name, string path, string value, bool overwrite);
        void StoreRecord(string name, int code, string value, int index);
        void StoreStatus(int code, string message);
        void StoreName(string name);
        void StoreMetadata(int code, string name, string value);
    }
}
