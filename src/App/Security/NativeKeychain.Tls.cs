using System;
using System.Runtime.InteropServices;

/// <summary>The Windows version and Schannel cipher-suite queries of the platform TLS engine.</summary>
internal static partial class NativeKeychain
{
	internal static bool IsServer() { return Authentication.NativeMethods.IsServerOperatingSystem(); }

	/// <summary>Major version, minor version and build number.</summary>
	internal static int[] GetOsVersion() { return Authentication.NativeMethods.GetWindowsVersionParts(); }

	[DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
	private static extern int SslOpenProvider(out IntPtr provider, string providerName, uint flags);

	[DllImport("ncrypt.dll")]
	private static extern int SslEnumCipherSuites(IntPtr provider, IntPtr privateKey, out IntPtr cipherSuite, ref IntPtr enumState, uint flags);

	[DllImport("ncrypt.dll")]
	private static extern int SslFreeBuffer(IntPtr buffer);

	[DllImport("ncrypt.dll")]
	private static extern int SslFreeObject(IntPtr handle, uint flags);

	/// <summary>
	/// Looks a cipher suite name up among the suites of the Schannel provider and gives its id
	/// (NCRYPT_SSL_CIPHER_SUITE: dwCipherSuite at offset 4, szCipherSuite at offset 12).
	/// </summary>
	internal static bool GetCipherId(string name, ref uint id)
	{
		IntPtr provider;
		if (SslOpenProvider(out provider, "Microsoft SSL Protocol Provider", 0) != 0)
		{
			return false;
		}
		IntPtr state = IntPtr.Zero;
		try
		{
			IntPtr suite;
			while (SslEnumCipherSuites(provider, IntPtr.Zero, out suite, ref state, 0) == 0)
			{
				string suiteName = Marshal.PtrToStringUni(new IntPtr(suite.ToInt64() + 12));
				uint suiteId = (uint)Marshal.ReadInt32(suite, 4);
				SslFreeBuffer(suite);
				if (string.Equals(suiteName, name, StringComparison.OrdinalIgnoreCase))
				{
					id = suiteId;
					return true;
				}
			}
			return false;
		}
		finally
		{
			if (state != IntPtr.Zero)
			{
				SslFreeBuffer(state);
			}
			SslFreeObject(provider, 0);
		}
	}
}
