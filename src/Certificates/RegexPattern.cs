using System.Text.RegularExpressions;

namespace Certificates
{
    /// <summary>
    /// A portable Regex class. Delegates to System.Text.RegularExpressions.Regex.
    /// </summary>
    internal class RegexPattern
    {
        /// <summary>
        /// No options.
        /// </summary>
        public const int NoFlags = 0;
        /// <summary>
        /// Option to turn on single-line mode.
        /// </summary>
        public const int SingleLineFlag = 1;
        /// <summary>
        /// Option to turn on multi-line mode.
        /// </summary>
        public const int MultilineFlag = 2;
        /// <summary>
        /// Option to make the expression case-insensitive.
        /// </summary>
        public const int IgnoreCaseFlag = 4;

        private RegexOptions options;

        /// <summary>
        /// Creates Expression object.
        /// </summary>
        public RegexPattern(string cExpression) : this(cExpression, 0) { }
        private string pattern;

        /// <summary>
        /// Creates Expression object.
        /// </summary>
        public RegexPattern(string cExpression, int nFlags)
        {
            pattern = "";

            options = RegexOptions.None;

            // Singleline takes precedence: when both SingleLineFlag and MultilineFlag are set,
            // only Singleline is applied.
            if ((nFlags & SingleLineFlag) == SingleLineFlag)
                options |= RegexOptions.Singleline;
            else if ((nFlags & MultilineFlag) == MultilineFlag)
                options |= RegexOptions.Multiline;

            if ((nFlags & IgnoreCaseFlag) == IgnoreCaseFlag)
                options |= RegexOptions.IgnoreCase;

            // CultureInvariant is always added, so case-insensitive matching does not depend on
            // the current culture.
            options |= RegexOptions.CultureInvariant;

            pattern = cExpression;
        }

        /// <summary>
        /// Returns the raw expression.
        /// </summary>
        /// <returns>The expression.</returns>
        public string GetPattern() { return pattern; }

        /// <summary>
        /// Tests if the input string matches this expression.
        /// </summary>
        /// <param name="input">String to test.</param>
        /// <returns>True if the specified string matches pattern.</returns>
        public bool IsMatch(string input)
        {
            // The pattern is handed to the static Regex methods on every call, relying on their
            // internal cache instead of a stored Regex instance.
            return Regex.IsMatch(input, pattern, options);
        }

        /// <summary>
        /// Returns a Match object.
        /// </summary>
        /// <param name="input">String to check.</param>
        /// <returns>A Match object.</returns>
        public MatchCursor Match(string input)
        {
            return new MatchCursor(input, Regex.Matches(input, pattern, options));
        }

        /// <summary>
        /// Replaces instances of string with new string matching this expression.
        /// </summary>
        /// <param name="input">String to modify.</param>
        /// <param name="cFrom">Pattern to search for and modify.</param>
        /// <param name="cTo">Pattern to replace the match with.</param>
        /// <returns>Modified string.</returns>
        public static string ReplaceAll(string input, string cFrom, string cTo)
        {
            RegexPattern exp = new RegexPattern(cFrom);
            MatchCursor m = exp.Match(input);

            // With no match the input is returned as it is, without expansion of the template.
            if (!m.IsMatched())
                return input;

            return m.ReplaceAllMatches(cTo);
        }
    }
}
