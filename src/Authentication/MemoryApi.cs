using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Authentication
{
	/// <summary>Unmanaged memory for the native structures, and the text of Windows error codes.</summary>
	internal static class MemoryApi
	{
		/// <summary>A zero-filled block of size bytes; released with FreeBlock.</summary>
		internal static IntPtr AllocZeroed(int size)
		{
			IntPtr block = Marshal.AllocHGlobal(size);
			for (int i = 0; i < size; i++)
			{
				Marshal.WriteByte(block, i, 0);
			}
			return block;
		}

		/// <summary>Releases a block from AllocZeroed and clears the pointer; a zero pointer is left alone.</summary>
		internal static void FreeBlock(ref IntPtr block)
		{
			if (block != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(block);
				block = IntPtr.Zero;
			}
		}

		/// <summary>The text of a status code with the code in hexadecimal.</summary>
		internal static string CodeToString(int code)
		{
			return GetErrorMessage(code) + " (0x" + code.ToString("X8") + ")";
		}

		internal static string GetErrorMessage(int code)
		{
			return new Win32Exception(code).Message;
		}

		internal static string GetLastErrorMessage()
		{
			return GetErrorMessage(Marshal.GetLastWin32Error());
		}
	}
}
