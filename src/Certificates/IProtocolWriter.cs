/*
 * Extends IProtocolBase with writers for coded messages. WriteEntry, WriteEntryList, WriteChunk
 * and WriteHeader share leading code, name, path and value parameters. WriteEntry adds an extra
 * string, WriteEntryList a string array, and WriteChunk a long offset, an int length and a byte
 * array. WriteStatus and WriteCode have identical signatures.
 */
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
    public interface IProtocolWriter : IProtocolBase
    {
        void WriteStatus(int code, string message);
        void WriteRecord(string name, int code, string value);
        void WriteCode(int code, string message);
        void WriteEntry(int code, string name, string path, string value, string extra);
        void WriteEntryList(int code, string name, string path, string value, string[] entries);
        void WriteChunk(int code, string name, string path, string value, long offset, int length, byte[] data);
        void WriteHeader(int code, string name, string path, string value);
    }
}
