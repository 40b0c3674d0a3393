namespace App.Crypto.Support
{
	/// <summary>
	/// Wildcard patterns ('*', '?', "[..]"): global::Certificates.WildcardMatcher under this folder's
	/// names.
	/// </summary>
	internal class PathMatcher : global::Certificates.WildcardMatcher
	{
		public static bool _07A(string text, string pattern) { return IsMatch(text, pattern); }
	}
}
