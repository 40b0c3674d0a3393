/*
 * Declares an attribute type that adds nothing to AttributeSequence.
 */
namespace Certificates
{
	internal class Pkcs12Attribute : AttributeSequence
	{
		public Pkcs12Attribute()
		{
		}
	}
}
