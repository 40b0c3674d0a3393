namespace App.Crypto.Support
{
	/// <summary>
	/// The Diffie-Hellman agreement of the native provider (Sftp.DiffieHellmanHelper) under this
	/// folder's name: the shared secret from the server's value f, our value e, our exponent x,
	/// the prime p and the generator g.
	/// </summary>
	internal class DiffieHellmanAgreement : Sftp.DiffieHellmanHelper
	{
		public static byte[] _m1B(BigIntegerValue f, BigIntegerValue e, BigIntegerValue x, BigIntegerValue p, BigIntegerValue g)
		{
			return DeriveSecretFromParties(f, e, x, p, g);
		}
	}
}
