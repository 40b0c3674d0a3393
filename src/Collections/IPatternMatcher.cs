namespace Collections
{
    /// <summary>
    /// Declares a test of one local file against a given pattern.
    /// </summary>
    internal interface IPatternMatcher
    {
        bool TryMatch(LocalFileInfo file, string pattern);
    }
}
