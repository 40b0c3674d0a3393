using System;

namespace Certificates
{
	/// <summary>
	/// The component exception under this folder's names. It is the same class as
	/// Sftp.CryptoException and App.Crypto.Support.CacheFormatException, so it derives from them:
	/// an error thrown by the shared base classes is caught under each folder's name.
	/// QuicException is this class under another name.
	/// </summary>
	internal class CngException : App.Crypto.Support.CacheFormatException
	{
		public CngException(Exception e, int code, string descr) : base(e, code, descr) {}

		public CngException(int code, string descr) : base(code, descr) {}

		public CngException(string descr) : base(descr) {}

		public CngException(Exception e) : base(e) {}

		public int _iTB() { return GetCode(); }

		public string _Lpb() { return GetMessageText(); }

		public string GetDescription() { return GetMessageText(); }

		public static string GetFullMessage(Exception e) { return GetMessage(e); }
	}
}
