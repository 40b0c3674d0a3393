/*
 * Declares a key bag type that adds nothing to CertificationRequest.
 */
namespace Certificates
{
	internal class KeyBag : CertificationRequest
	{
		public KeyBag()
		{
		}
	}
}
