namespace Sftp
{
	/// <summary>
	/// A regular expression: Certificates.RegexPattern under the names that the Sftp folder uses.
	/// </summary>
	internal class PatternMatcher : Certificates.RegexPattern
	{
		public PatternMatcher(string expression) : base(expression)
		{
		}

		/// <summary>
		/// Every match of the expression in the input replaced by the template ("$1").
		/// </summary>
		public static string _dvB(string input, string expression, string template) { return ReplaceAll(input, expression, template); }
	}
}
