namespace Sftp
{
    /// <summary>
    /// Declares a disposable handle provider that also exposes a provider BigNumber.
    /// </summary>
    internal interface IShellProvider : IHandleBase, IDisposeBase, IHandleProvider
    {
        BigNumber GetProvider();
    }
}
