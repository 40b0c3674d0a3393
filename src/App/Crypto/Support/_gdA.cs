using System;
using System.Runtime.InteropServices;

namespace App.Crypto.Support
{
	/// <summary>
	/// COPYDATASTRUCT, the WM_COPYDATA argument that SshClient sends to the key agent's window.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct _gdA
	{
		public IntPtr _CJd;
		public int _cUC;
		public IntPtr _zEA;
	}
}
