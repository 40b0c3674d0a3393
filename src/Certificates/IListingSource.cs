/*
 * Pairs an array of entry names with a HasMore boolean, which callers can check after each batch
 * of names.
 */
namespace Certificates
{
    public interface IListingSource
    {
        string[] GetEntryNames();
        bool HasMore();
    }
}
