/*
 * Internal contract returning BigNumber handles for a connection, a session and a channel.
 */
namespace Certificates
{
    internal interface IHandleResolver
    {
        BigNumber ResolveConnection();
        BigNumber ResolveSession();
        BigNumber ResolveChannel();
    }
}
