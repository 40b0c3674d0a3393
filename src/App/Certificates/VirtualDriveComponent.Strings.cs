using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Certificates {

	public partial class VirtualDriveComponent {
		/// <summary>
		/// Copies an out string into the core's buffer (capacity in characters, or in bytes where
		/// strings are ANSI), zero-terminated and cut to fit, and returns the length written.
		/// </summary>
		private static int WriteStringResult(string value, IntPtr buffer, int capacity) {
			if (buffer == IntPtr.Zero || capacity <= 0) return 0;
			if (value == null) value = "";
			if (IsMonoOnUnix()) {
				byte[] bytes = Encoding.UTF8.GetBytes(value);
				int count = Math.Min(bytes.Length, capacity - 1);
				Marshal.Copy(bytes, 0, buffer, count);
				Marshal.WriteByte(buffer, count, 0);
				return count;
			}
			int chars = Math.Min(value.Length, capacity - 1);
			Marshal.Copy(value.ToCharArray(), 0, buffer, chars);
			Marshal.WriteInt16(buffer, chars * 2, 0);
			return chars;
		}
	}
}
