// The names under which the native-interop code throws and catches a failed system call.
global using NSSystemException = Sftp.NativeSystemException;
global using CSystemException = Sftp.NativeSystemException;
global using CryptoApiException = Sftp.NativeSystemException;

namespace Sftp
{
	using System;

	/// <summary>A failed operating-system call: its error code (0 when none is known) and text.</summary>
	internal class NativeSystemException : Exception
	{
		private readonly int code;

		public NativeSystemException() : this(System.Runtime.InteropServices.Marshal.GetLastWin32Error(), new System.ComponentModel.Win32Exception().Message)
		{
		}

		public NativeSystemException(string message) : base(message)
		{
		}

		public NativeSystemException(int code, string message) : base(message)
		{
			this.code = code;
		}

		public int GetCode()
		{
			return code;
		}
	}
}
