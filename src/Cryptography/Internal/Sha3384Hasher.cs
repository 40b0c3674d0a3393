/*
 * Sets a 384-bit output and a 104-byte rate for SpongeHashBase; CloneHash keeps this type.
 */
namespace Cryptography.Internal
{
	internal class Sha3384Hasher : SpongeHashBase
	{
		public Sha3384Hasher()
		{
			HashSizeValue = 384;
			RateBytes = 104;
			Initialize();
		}
		public override object CloneHash()
		{
			Sha3384Hasher copy = new Sha3384Hasher();
			CopyStateTo(copy);
			return copy;
		}
	}
}
