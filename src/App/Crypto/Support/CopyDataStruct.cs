using System;
using System.Runtime.InteropServices;

namespace App.Crypto.Support
{
	/// <summary>
	/// COPYDATASTRUCT, the WM_COPYDATA argument that SshClient sends to the key agent's window.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct CopyDataStruct
	{
		public IntPtr DataId;
		public int DataLength;
		public IntPtr DataPointer;
	}
}
