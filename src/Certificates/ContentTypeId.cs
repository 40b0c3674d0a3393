/*
 * Declares an object identifier type used for content and attribute types.
 */
namespace Certificates
{
	internal class ContentTypeId : Asn1ObjectIdentifier
	{
		public ContentTypeId()
		{
		}
	}
}
