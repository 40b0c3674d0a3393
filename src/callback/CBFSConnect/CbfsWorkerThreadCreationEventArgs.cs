using System;
using System.Runtime.InteropServices;

namespace callback.CBFSConnect {
/// <summary>
///   This event is fired by the SFTPDrive assembly when driver-level I/O worker threads are started.
/// </summary>
///
/// <remarks>
///   This event, along with WorkerThreadTermination, allows you to add additional steps whenever this component creates background I/O worker threads.
///   For instance, in COM+ environments, it is commonly necessary to set up a security context to be able to access local system resources during file operations.
/// </remarks>
public class CbfsWorkerThreadCreationEventArgs : EventArgs {

  /// <summary>
  /// Not exposed to handlers; only ResultCode is available on this event.
  /// </summary>
  internal string threadName;

  // get_ResultCode & set_ResultCode

  internal int status;
  /// <summary>
  ///   The resultcode, defaults to 0 which indicates success. 
  /// </summary>
  /// <remarks>
  ///   In the CbfsWorkerThreadCreation event, return 0 (the default) to indicate success. If you return non-zero, then the driver will not be started, and the return code
  ///   from this event handler will be returned to the caller of Mount().
  /// </remarks>
  public int ResultCode {
    // Any non-zero value stops the driver from starting and becomes the error returned by Mount(),
    // so leave it at zero for a normal start.
    get { return status; }
    set { status = value; }
  }
}
}
