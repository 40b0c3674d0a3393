/*
 * File and directory commands that all return void. They create, delete, list and inspect paths,
 * upload or download between a local and a remote path with a mode string and an overwrite flag,
 * set permissions, rename, copy, and move several sources into one destination. ListDirectory,
 * GetFileInfo and OpenFile hand no result back to the caller.
 */
namespace Certificates
{
    public interface IFileOperations
    {
        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        void UploadFile(string localPath, string remotePath, string mode, bool overwrite);
        void DeleteFile(string path);
        void SetPermissions(int permissions, string path);
        void MoveEntries(string destination, string[] sources);
        void ListDirectory(string path);
        void GetFileInfo(string path);
        void OpenFile(string path);
        void RenameFile(string oldPath, string newPath);
        void DownloadFile(string remotePath, string localPath, string mode, bool overwrite);
        void CopyFile(string source, string destination);
    }
}
