namespace Sftp
{
	/// <summary>
	/// App.Crypto.Support.RegistryReader under the names that the Sftp folder uses: a value under
	/// the current user's key, and whether daylight-saving adjustment is switched off.
	/// </summary>
	internal class RegistryReader : App.Crypto.Support.RegistryReader
	{
		public static string ReadValue(string keyPath, string valueName) { return ReadCurrentUserValue(keyPath, valueName); }

		public static bool _qe() { return IsDaylightTimeDisabled(); }
	}
}
