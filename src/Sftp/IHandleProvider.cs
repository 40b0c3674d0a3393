namespace Sftp
{
    /// <summary>
    /// Declares a provider of a BigNumber handle.
    /// </summary>
    internal interface IHandleProvider
    {
        BigNumber GetHandle();
    }
}
