using System.Text.RegularExpressions;
using FileSystem;

namespace Certificates
{
    using Match = System.Text.RegularExpressions.Match;
    using MatchCollection = System.Text.RegularExpressions.MatchCollection;

    /// <summary>
    /// Walks a MatchCollection in order while keeping the end of the previous match, so the text
    /// between consecutive matches can be copied.
    /// </summary>
    internal class MatchCursor
    {
        private MatchCollection matches;
        private int matchIndex;

        private Match currentMatch;
        private int matchStart;
        private int matchEnd;
        private int previousEnd;
        private bool hasMatch;
        private string fullText = "";


        public MatchCursor(string fullText, MatchCollection matches)
        {
            this.fullText = fullText;
            this.matches = matches;
            Reset();
        }


        /// <summary>
        /// Returns true if there is valid match.
        /// </summary>
        /// <returns></returns>
        public bool IsMatched()
        {
            return hasMatch;
        }

        /// <summary>
        /// invoke this function to get the first or next match
        /// </summary>
        /// <returns>true if a match is found; false if not</returns>
        public bool MoveNext()
        {
            bool rtn = false;
            if (matches != null)
            {
                rtn = matchIndex < matches.Count;
                if (rtn)
                {
                    currentMatch = matches[matchIndex++];
                    // previousEnd must be saved before matchEnd is overwritten, since GetPrefix
                    // reads from it.
                    previousEnd = matchEnd;
                    matchStart = currentMatch.Index;
                    matchEnd = matchStart + currentMatch.Length;
                }
                else
                    currentMatch = null;
            }
            return rtn;
        }

        /// <summary>
        /// Returns true if there are matches.
        /// </summary>
        /// <returns>true if there are matches</returns>
        public bool HasCurrent()
        {
            return hasMatch;
        }

        /// <summary>
        /// Indicates whether the specified group is an empty string or null.
        /// </summary>
        public bool IsGroupEmpty(int nGroup)
        {
            string rs = GetGroupValue(nGroup);
            return rs == null || rs.Length == 0;
        }

        /// <summary>
        /// Gets one regular expression group from the current match result.
        /// </summary>
        public string GetGroupValue(int nGroup)
        {
            // Needs a current match; group numbers beyond the pattern's groups give an empty
            // string, not an error.
            return currentMatch.Groups[nGroup].Value;
        }

        /// <summary>
        /// Resets start of matches (set to beginning)
        /// </summary>
        public void Reset()
        {
            matchIndex = 0;
            currentMatch = null;
            matchStart = 0;
            matchEnd = 0;
            previousEnd = 0;
            // Reset moves onto the first match immediately, so hasMatch records only whether any
            // match existed.
            hasMatch = MoveNext();
        }

        /// <summary>
        /// Returns substring before match
        /// </summary>
        /// <returns>substring before match</returns>
        public string GetPrefix()
        {
            return ByteArrayHelper.Substring(fullText, previousEnd, matchStart);
        }

        /// <summary>
        /// Applies replacement syntax to produce a string consisting of substitutions.
        /// </summary>
        /// <param name="result">StringBuilder to build in.</param>
        /// <param name="cTemplate">Replacement syntax you want to use.</param>
        public void AppendReplacement(CharAccumulator result, string cTemplate)
        {
            // Result expands $-substitutions in the template against the current match only.
            result.Append(currentMatch.Result(cTemplate));

            /* Char($) meanings:
            * ""	                Substitutes a copy of the whole input string.
            *	0	                Substitutes the last substring matched by group 0 (that is, $&).
            *	n	                Substitutes the last substring matched by group n content.
            *	group_name	        Substitutes the last substring matched by the group group_name.
            *	`	                Substitutes the portion of the input string that precedes the matched substring (that is, $`).
            *	'	                Substitutes the portion of the input string that follows the matched substring (that is, $').
            *	$	                Substitutes a single "$" literal (that is, $$).
            *	+	                Substitutes the last group captured.
            */
        }

        /// <summary>
        /// Applies replacement syntax to produce a string consisting of substitutions.
        /// </summary>
        /// <param name="cTemplate">Replacement syntax you want to use.</param>
        /// <returns>result of the substitutions.</returns>
        public string ExpandReplacement(string cTemplate)
        {
            CharAccumulator sb = new CharAccumulator();

            AppendReplacement(sb, cTemplate);

            return sb.GetString();
        }

        /// <summary>
        /// Gets returns the substring after match.
        /// </summary>
        /// <returns>the substring after match.</returns>
        public string GetSuffix()
        {
            return ByteArrayHelper.Substring(fullText, matchEnd);
        }

        /// <summary>
        /// Converts a set of matches into a string.
        /// </summary>
        /// <param name="result">StringBuilder to build in.</param>
        /// <param name="cTemplate">Replacement syntax you want to use.</param>
        public void ReplaceInto(CharAccumulator result, string cTemplate)
        {
            // Reset puts the cursor back on the first match so each match's prefix starts at
            // previousEnd 0; the do-loop assumes at least one match, which ReplaceAll checks.
            Reset();

            do
            {
                // add left substring
                result.Append(GetPrefix());

                // add matched substring
                AppendReplacement(result, cTemplate);
            }
            while (MoveNext());

            // add right substring
            result.Append(GetSuffix());

            // The cursor is reset again so later calls start from the first match.
            Reset();
        }

        /// <summary>
        /// Converts a set of matches into a string.
        /// </summary>
        public string ReplaceAllMatches(string cTemplate)
        {
            CharAccumulator sb = new CharAccumulator();

            ReplaceInto(sb, cTemplate);

            return sb.GetString();
        }
    }
}
