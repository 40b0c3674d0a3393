using System;

namespace callback.CBFSConnect {
  /// <summary>
  ///   This event is fired by the FileSystem Connector Package assembly when driver-level I/O worker threads are shut down.
  /// </summary>
  /// 
  /// <remarks>
  ///   This event, along with WorkerThreadCreation, allows you to add additional steps whenever this component creates background I/O worker threads.
  ///   For instance, in COM+ environments, it is commonly necessary to set up a security context to be able to access local system resources during file operations.
  /// </remarks>
  public class CbfsWorkerThreadTerminationEventArgs : EventArgs {
    /// <summary>
    /// This event carries no result code, so a handler cannot report failure or stop the shutdown;
    /// this string is also not exposed.
    /// </summary>
    internal string threadLabel;
  }
}
