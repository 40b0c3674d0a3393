/*
 * Stream-like contract that writes strings and byte ranges, with an optional flush on each write,
 * reads bytes back as one array, and can clone itself.
 */
using Microsoft.Win32;

namespace Certificates
{
    public interface IChunkStream
    {
        void WriteString(string value);
        void WriteBytes(byte[] buffer, int offset, int count, bool flush);
        void Flush();
        byte[] ReadBytes();
        IChunkStream Clone();
    }
}
