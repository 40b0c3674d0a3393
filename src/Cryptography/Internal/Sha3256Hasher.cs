/*
 * Sets a 256-bit output and a 136-byte rate for SpongeHashBase; CloneHash keeps this type.
 */
namespace Cryptography.Internal
{
	internal class Sha3256Hasher : SpongeHashBase
	{
		public Sha3256Hasher()
		{
			HashSizeValue = 256;
			RateBytes = 136;
			Initialize();
		}
		public override object CloneHash()
		{
			Sha3256Hasher copy = new Sha3256Hasher();
			CopyStateTo(copy);
			return copy;
		}
	}
}
