/*
 * Combines IDsaEncodable, IPrivateKey and IEncodableKey and adds a getter that returns a BigNumber
 * stream context.
 */
namespace Certificates
{
    internal interface IStreamContext : IDsaEncodable, IPrivateKey, IEncodableKey
    {
        BigNumber GetStreamContext();
    }
}
