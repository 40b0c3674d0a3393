/*
 * Pairs encoded bytes with the pending offset passed between AsnBuffer encoders.
 */
namespace Certificates
{
	internal class EncodedBlock
	{
		internal byte[] Content;

		internal int PrefixSize;
	}
}
