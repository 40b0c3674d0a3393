/*
 * Encryption levels numbered 0 to 3. The values are sequential, so exactly one is chosen rather
 * than several combined.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum EncryptionType
    {
        ET_None = 0,
        ET_Require = 1,
        ET_RequireMax = 2,
        ET_Optional = 3
    }
}
