/*
 * Single-method contract for a target that accepts part of a byte buffer, given by an offset and a
 * count.
 */
namespace Certificates
{
    public interface IBlockSink
    {
        void WriteBlockBuffer(byte[] buffer, int offset, int count);
    }
}
