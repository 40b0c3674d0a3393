namespace Sftp
{
    /// <summary>
    /// Declares a provider of an integer index.
    /// </summary>
    internal interface IIndexProvider
    {
        int GetIndex();
    }
}
