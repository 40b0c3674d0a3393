/*
 * Combines the IPrivateKey, IEncodableKey and IKeyHolder contracts and adds one getter that
 * returns a BigNumber connection handle.
 */
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
    internal interface IConnectionResolver : IPrivateKey, IEncodableKey, IKeyHolder
    {
        BigNumber GetConnectionHandle();
    }
}
