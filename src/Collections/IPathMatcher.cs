/*
 * Declares a test of whether one local file matches.
 */
namespace Collections
{
    internal interface IPathMatcher
    {
        bool Matches(LocalFileInfo file);
    }
}
