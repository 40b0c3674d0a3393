/*
 * Sets a 224-bit output and a 144-byte rate for SpongeHashBase; CloneHash keeps this type.
 */
namespace Cryptography.Internal
{
	internal class Sha3224Hasher : SpongeHashBase
	{
		public Sha3224Hasher()
		{
			HashSizeValue = 224;
			RateBytes = 144;
			Initialize();
		}
		public override object CloneHash()
		{
			Sha3224Hasher copy = new Sha3224Hasher();
			CopyStateTo(copy);
			return copy;
		}
	}
}
