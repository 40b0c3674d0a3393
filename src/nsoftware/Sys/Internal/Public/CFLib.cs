namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The CoreFoundation calls of the macOS proxy lookup, Authentication.AppleNativeMethods under
	/// the names SecureTcpClient uses.
	/// </summary>
	internal static class CFLib
	{
		public static bool IsCFAvailable() { return Authentication.AppleNativeMethods.IsLoaded(); }

		public static void GetMacProxy(string url, ref string proxyHost, ref int proxyPort) { Authentication.AppleNativeMethods.GetSystemProxy(url, ref proxyHost, ref proxyPort); }
	}
}
