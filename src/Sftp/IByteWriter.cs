/*
 * Declares a sink that accepts a slice of a byte buffer.
 */
namespace Sftp
{
    public interface IByteWriter
    {
        void WriteBytes(byte[] buffer, int offset, int count);
    }
}
