/*
 * Writer over a positioned stream, built on IStreamReader. Besides writing code-and-text records,
 * it moves the position with Seek and Skip and changes the stream size with SetLength. WriteBlock
 * takes an explicit position as well as a buffer slice. Positions, lengths and skip counts are
 * long, so they can go beyond the int range of about 2 GB.
 */
using Microsoft.Win32;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
    public interface IDataStreamWriter : IStreamReader
    {
        void WriteOpcode(int code, string value);
        void WriteNamedEntry(string name, int code, string value);
        void WriteFlag(int code, string value);
        void WriteStatusCode(int code, string value);
        void WriteMessage(int code, string name, string value);
        void Seek(long position);
        void SetLength(long length);
        void WriteBlock(long position, byte[] buffer, int offset, int count);
        void Skip(long count);
    }
}
