using System;

namespace App.Crypto.Support
{
	/// <summary>
	/// The component exception under this folder's names: Sftp.CryptoException with the member
	/// names that the callers here use.
	/// </summary>
	internal class CacheFormatException : global::Sftp.CryptoException
	{
		public CacheFormatException(Exception e, int code, string descr) : base(e, code, descr) {}

		public CacheFormatException(int code, string descr) : base(code, descr) {}

		public CacheFormatException(string descr) : base(descr) {}

		public CacheFormatException(Exception e) : base(e) {}

		public int _Qo() { return GetCode(); }

		public int GetErrorCode() { return GetCode(); }

		public string GetMessage() { return GetMessageText(); }

		public string GetErrorMessage() { return GetMessageText(); }

		public static string GetErrorMessage(Exception e) { return GetMessage(e); }

		public static string _IiA(Exception e) { return GetMessage(e); }

		public static int _xsB(Exception e) { return GetErrorCode(e); }
	}
}
