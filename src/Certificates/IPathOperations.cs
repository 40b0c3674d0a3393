/*
 * Three path commands, each taking a leading int code, followed by a path, an owner, or a path
 * with permissions text.
 */
namespace Certificates
{
    public interface IPathOperations
    {
        void ChangeDirectory(int code, string path);
        void ChangeOwner(int code, string owner);
        void ChangePermissions(int code, string path, string permissions);
    }
}
