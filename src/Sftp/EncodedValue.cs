/*
 * Holds an encoding and the number of indefinite-length padding bytes it carries.
 */
namespace Sftp {
    internal class EncodedValue {
        internal byte[] Bytes;
        internal int PaddingLength=0;
    }
}
