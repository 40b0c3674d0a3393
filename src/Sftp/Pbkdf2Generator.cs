namespace Sftp
{
	/// <summary>
	/// The PKCS#12 key, IV and MAC derivation (RFC 7292, appendix B), which is
	/// Certificates.Pkcs12Generator, under the names the PKCS#12 readers here call.
	/// </summary>
	internal class Pbkdf2Generator : Certificates.Pkcs12Generator
	{
		public void SetHashAlgorithm(string name) { SetHashName(name); }
		public byte[] DeriveKey(int iterations, int length) { return GenerateKey(iterations, length); }
		public byte[] DeriveIv(int iterations, int length) { return GenerateIV(iterations, length); }

		public void _Ood(byte[] salt) { SetSalt(salt); }
		public void _ZFc(string name) { SetHashName(name); }
		public void _NiC(string password) { SetPassword(password); }
		public byte[] _VDA(int iterations, int length) { return GenerateKey(iterations, length); }
		public byte[] _hAC(int iterations, int length) { return GenerateIV(iterations, length); }
	}
}
