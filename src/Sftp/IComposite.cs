namespace Sftp
{
    /// <summary>
    /// Declares an object that exposes a composite BigNumber.
    /// </summary>
    internal interface IComposite : IQueryBase, IHandleBase, IDisposeBase
    {
        BigNumber GetComposite();
    }
}
