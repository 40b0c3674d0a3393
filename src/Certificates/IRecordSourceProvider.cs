/*
 * Combines the IPublicKey, IEncodableKey and IKeyHolder contracts and adds a getter that returns
 * an EcPoint.
 */
using Microsoft.Win32;

namespace Certificates
{
    internal interface IRecordSourceProvider : IPublicKey, IEncodableKey, IKeyHolder
    {
        EcPoint GetRecordSet();
    }
}
