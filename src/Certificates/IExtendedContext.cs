/*
 * Extends ISessionContext with six getters, each returning a BigNumber handle. It also lists
 * IPrivateKey, IEncodableKey and ITokenSource, which ISessionContext already inherits.
 */
namespace Certificates
{
    internal interface IExtendedContext : ISessionContext, IPrivateKey, IEncodableKey, ITokenSource
    {
        BigNumber GetSourceHandle();
        BigNumber GetTargetHandle();
        BigNumber GetRoutingHandle();
        BigNumber GetAuthHandle();
        BigNumber GetTokenHandle();
        BigNumber GetFallbackHandle();
    }
}
