using System;
using System.Runtime.InteropServices;

namespace callback.CBFSConnect {
/// <summary>
///   Callback asking the driver to remove a file lock.
/// </summary>
///
/// <remarks>
///   In response to this event, the driver must unlock the area of the file specified by the offset and the length passed.
///   <para>
///       Locks can be layered: multiple locks can be taken on the same or overlapping areas of the file by different files objects or
///       different file objects in the same process. To determine whether an UnLockFile event is valid, check the HandleInfo for the 
///       processes for which the lock is registered. In this case, it is not possible
///       to rely on the FileContext or HandleContext fields of the event args to be the same.
///   </para>
///   In all but the most unusual situations, a driver signals the process that a lock request has
///   completed before it actually services the request. The process then continues executing, while the
///   thread inside the driver performs the actual file I/O operation make the data available. Consequently, 
///   it is possible to have a write operation complete after the lock request has  been signaled to the 
///   suspended client process, and it is also possible to have a lock operation complete before the 
///   underlying I/O operation has finished. It is important in your callback implementation to ensure that you
///   are synchronizing your lock/unlock requests with your file operations. A good way to do this is to use a
///   critical section, or other locking device in order to ensure that no operations are modifying the file state
///   at the same time as lock/unlock operations.
/// </remarks>
public class CbfsUnlockFileEventArgs : EventArgs {

  /// <summary>
  /// No member of this class reads or exposes this string; handlers use FileName instead.
  /// </summary>
  internal string sourceLabel;

  // get_FileName

  internal string targetFileName;
  /// <summary>
  ///   The name of the file or directory to be affected. 
  /// </summary>
  /// <remarks>
  ///   This is the path to the file, starting after the root (mount) directory.
  /// </remarks>
  public string FileName {
    // Relative to the mount root, not an absolute path on the backing store.
    get { return targetFileName; }
  }

  // get_ByteOffset

  internal long offsetValue;
  /// <summary>
  ///   The starting byte offset within the file for which the lock is being requested.
  /// </summary>
  public long ByteOffset {
    // Together with Length this gives the range to release; for example offset 100 and length 50
    // cover bytes 100 through 149.
    get { return offsetValue; }
  }

  // get_Length

  internal long lengthValue;
  /// <summary>
  ///   The length of the byte range to be affected.
  /// </summary>
  public long Length {
    // A long, matching ByteOffset, so ranges beyond 2 GB fit; the end of the range is ByteOffset +
    // Length.
    get { return lengthValue; }
  }

  // get_HandleInfo

  internal long handleDetails;
  /// <summary>
  ///   An opaque value identifying the event handle (or more specifically, an instance of the process that caused the handle to be opened).  
  /// </summary>
  public long HandleInfo {
    // Lock ownership should be matched on this value, because overlapping locks from different
    // handles can share the same file and handle contexts.
    get { return handleDetails; }
  }

  // get_FileContext & set_FileContext

  internal IntPtr fileCtx = (IntPtr)0;
  /// <summary>
  ///   Used to identify a file or directory in the in-memory data structure in which such information is stored.
  /// </summary>
  /// <remarks>
  /// <para>
  ///   This field is set by OpenFile and related events, such as CreateFile, and should represent a file or directory record in an in-memory data
  ///   structure, and can be any arbitrary value, such as a pointer, represented as an IntPtr instance, that uniquely identifies this file.</para>
  /// <para>
  ///   Since the FileContext must uniquely represent a file or directory active in the file system, ensure that any FileContext that gets 
  ///   set to any non-zero value is unique to that file or directory; even in the case of a simple memory pointer, be certain to take steps to ensure
  ///   that no two file objects will share the same pointer. One way to do this is to use Marshal.GetHGlobal(sizeof(int)) which will allocate a small amount
  ///   of storage from the unmanaged heap (get it back with Marshal.FreeHGlobal()).
  /// </para>
  /// <para>
  ///   You may also store an index, or a fake pointer, in this field -- the memory represented here is that stored and managed by your
  ///   application, and it is never dereferenced by this library, but it must uniquely represent the file.
  /// </para>
  /// <para>
  ///   One simple way to set FileContext and HandleContext is to pass the string form of the full absolute file name as FileContext. The file name can then
  ///   be referenced from subsequent function calls to further identify the file.
  /// </para>
  /// </remarks>
  public IntPtr FileContext {
    // Returns whatever the handler stored earlier; it is not a reliable key for deciding which
    // lock an unlock refers to.
    get { return fileCtx; }
    // Stored as given and never dereferenced here, so any memory behind it is still the handler's
    // to free.
    set { fileCtx = value; }
  }

  // get_HandleContext & set_HandleContext

  internal IntPtr handleCtx = (IntPtr)0;
  /// <summary>
  ///   Used to declare a specific instance of a file handle.
  /// </summary>
  /// <remarks>
  /// <para>
  ///   This field is set by OpenFile and related events, such as CreateFile, and should represent a specific instance of a file or directory record
  ///   in the file system, and can be any arbitrary value, such as a pointer in an in-memory structure, represented as an IntPtr instance, which
  ///   uniquely identifies a particular instance of this file.</para>
  /// <para>
  ///   Since the HandleContext must uniquely represent an open file or directory in the file system, ensure that any HandleContext that gets set to any non-zero
  ///   value is unique to that file or directory. Even in the case of a simple memory pointer, it is important to take some steps to ensure that no two
  ///   file objects will share the same pointer. One way to do this is to use Marshal.GetHGlobal(sizeof(int)) which will allocate a small amount
  ///   of storage from the unmanaged heap (get it back with Marshal.FreeHGlobal()).
  /// </para>
  /// <para>
  ///   You may also store an index, or a fake pointer, in this field -- the memory represented here is that stored and managed by your
  ///   application, and it is never dereferenced by this library, but it must uniquely represent the file.
  /// </para>
  /// <para>
  ///   One simple way to set FileContext and HandleContext is to pass the string form of the full absolute file name as FileContext and HandleInfo. The
  ///   file name can then be referenced from subsequent function calls to fully identify the file.
  /// </para>
  /// </remarks>
  public IntPtr HandleContext {
    // Even when this differs between calls, the unlock may still be valid; compare HandleInfo to
    // decide.
    get { return handleCtx; }
    // Assignments only change what this event carries; no validation or uniqueness check happens
    // in this class.
    set { handleCtx = value; }
  }

  // get_ResultCode & set_ResultCode

  internal int status;
  /// <summary>
  ///   The Windows error code to return for this operation.
  /// </summary>
  public int ResultCode {
    // Defaults to zero, meaning success, if the handler never sets it.
    get { return status; }
    set { status = value; }
  }
}
}
