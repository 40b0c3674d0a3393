using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support
{
	/// <summary>
	/// Signs with a key that stays in the platform's key store (a system certificate store or a
	/// smart card), for public-key login with such a key. This platform has no such store, so
	/// taking a key fails and SshClient signs with the key itself instead (_rmc._5B).
	/// </summary>
	internal class _jAA
	{
		public _jAA(object owner, object syncRoot)
		{
		}

		public void _TMb(KeyMaterial value)
		{
			throw new CacheFormatException(_rmc._0QA, "Signing through the platform key store is not available on this platform.");
		}

		public void _1cd(int algorithm) { }

		public void _ioC(byte[] data) { }

		public void _w3B()
		{
			throw new CacheFormatException(_rmc._0QA, "Signing through the platform key store is not available on this platform.");
		}

		public byte[] _saC() { return new byte[0]; }

		public bool _wDC() { return false; }

		public void _yrb() { }

		public void _pzB() { }
	}
}
