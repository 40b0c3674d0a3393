using System;

namespace callback.CBFSConnect {
/// <summary>
///   Callback that indicates a file system is being unmounted.
/// </summary>
///
/// <remarks>
///   Unmount is called when CallbackFileSystem.Unmount is called explicitly by the application, or CallbackFileSystem.Dispose is called, while a driver
///   is mounted.
///   <para>
///       Whether the driver is mounted to a directory (Direct Mount) or a drive letter (Indirect Mount), it is important to note that Windows may reject the request
///       if it believes the volume is still in use. To bypass that default behavior, and require Windows to stop any processes currently using the volume, 
///       you can use this sample code:
///   </para>
///   <code>
///       cbfsFileSystem1.Unmount(CallbackFileSystem.UM_REGULAR | CallbackFileSystem.UM_STOP_DRIVER | CallbackFileSystem.UM_STOP_USER);
///   </code>
///   <para>
///       We recommend this code unless you have a very specific reason to do otherwise (for example, when a driver needs to be unmounted automatically
///       when the system is shutting down, use CallbackFileSystem.UM_FORCE_ON_SHUTDOWN instead).
///   </para>
/// </remarks>
public class CbfsUnmountEventArgs : EventArgs {

  /// <summary>
  /// This string is not exposed or read by any member of this class; handlers only report a result
  /// through ResultCode.
  /// </summary>
  internal string volumeName;

  // get_ResultCode & set_ResultCode

  internal int status;
  /// <summary>
  ///   The Windows error code to return for this operation.
  /// </summary>
  public int ResultCode {
    // Zero (the default) lets the unmount proceed as successful; a non-zero value is passed back
    // as the Windows error for the request.
    get { return status; }
    set { status = value; }
  }
}
}
