namespace nsoftware.Sys.Internal.Public
{
    /// <summary>
    /// A Windows call failed; the message is that of the thread's last Windows error code.
    /// </summary>
    public class CSystemException : System.ComponentModel.Win32Exception
    {
    }
}
