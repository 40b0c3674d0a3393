/*
 * Adds a BigNumber session-handle getter to the IPrivateKey, IEncodableKey and ITokenSource
 * contracts.
 */
namespace Certificates
{
    internal interface ISessionContext : IPrivateKey, IEncodableKey, ITokenSource
    {
        BigNumber GetSessionHandle();
    }
}
