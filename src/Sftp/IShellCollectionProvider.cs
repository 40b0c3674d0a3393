namespace Sftp
{
	/// <summary>
	/// Declares a key-based provider that also exposes a collection BigNumber.
	/// </summary>
	internal interface IShellCollectionProvider : AsymmetricKey, IDisposeBase, IHandleProvider
	{
		BigNumber GetCollection();
	}
}
