/*
 * Credential-field flags, one bit each. UserName OR Password gives 3, and all three fields
 * together give 7.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum CredentialMask
    {
        RASCM_UserName = 1,
        RASCM_Password = 2,
        RASCM_Domain = 4,
    }
}
