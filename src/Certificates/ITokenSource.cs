/*
 * Single getter returning a BigNumber source token. ISessionContext and IExtendedContext inherit
 * it.
 */
namespace Certificates
{
    internal interface ITokenSource
    {
        BigNumber GetSourceToken();
    }
}
