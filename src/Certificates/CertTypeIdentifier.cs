/*
 * Declares an object identifier type used as a certificate bag's identifier.
 */
namespace Certificates
{
	internal class CertTypeIdentifier : Asn1ObjectIdentifier
	{
		public CertTypeIdentifier()
		{
		}
	}
}
