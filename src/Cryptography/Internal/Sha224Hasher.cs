/*
 * Reuses the Sha256Base compression and padding with different starting state words and a 224-bit
 * size, so HashFinal emits only the first 28 bytes (seven words).
 */
namespace Cryptography.Internal
{
	internal class Sha224Hasher : Sha256Base
	{
		public Sha224Hasher()
		{
			HashSizeValue = 224;
			Initialize();
		}
		public override object CloneHash()
		{
			Sha224Hasher copy = new Sha224Hasher();
			CopyStateTo(copy);
			return copy;
		}
		public override void Initialize()
		{
			base.Initialize();
			State[0] = 3238371032u;
			State[1] = 914150663u;
			State[2] = 812702999u;
			State[3] = 4144912697u;
			State[4] = 4290775857u;
			State[5] = 1750603025u;
			State[6] = 1694076839u;
			State[7] = 3204075428u;
		}
	}
}
