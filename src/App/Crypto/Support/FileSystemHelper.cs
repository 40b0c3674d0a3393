namespace App.Crypto.Support
{
    /// <summary>
    /// The title and the cache-name decoding that the upload-error dialog shows: the program's
    /// title, and the cache drive's mapping of a cache file name back to the remote name.
    /// </summary>
    internal static class FileSystemHelper
    {
        public static string ApplicationTitle
        {
            get { return Sftp.RegistryHelper.AppTitle; }
        }

        public static string DecodeFileName(string cacheName)
        {
            return global::Certificates.FolderUtil.ToRemotePath(cacheName);
        }
    }
}
