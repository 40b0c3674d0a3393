/*
 * Declares an octet-string type that CertBag uses to decode X.509 certificate values.
 */
namespace Certificates
{
	internal class X509CertValue : Asn1OctetString
	{
		public X509CertValue()
		{
		}
	}
}
