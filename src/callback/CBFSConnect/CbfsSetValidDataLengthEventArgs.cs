using System;
using System.Runtime.InteropServices;

namespace callback.CBFSConnect {
/// <summary>
///   The DataLength event responds to calls from the operating system to
///   specify how much of the file is written to the underlying medium.
/// </summary>
///
/// <remarks>
///   In normal operation, when a file is extended, Windows will issue a DataLength event to notify our driver
///   that the file has been extended with further data to be written. The driver must then raise a SetEndOfFile event
///   to complete the file extension operation.
///   <para>
///       The SetValidDataLength event is sometimes triggered when Windows caches portions of files. For example, in the Linux
///       Subsystem for Windows, writing past the end of a file leaves a gap between the End-Of-File and the new content generated
///       by the operating system. To fill this gap, Windows will cache one or more blocks of zero bytes, and then write them to the 
///       file system in order to "drain" the system file caches. If your application encounters caching issues with Windows, it is
///       probably likely that these SetValidDataLength events are related.
///   </para>
///   The standard response to this event is to record the indicated End Of File for the file, and store this information in an in-memory
///   data structure; in most file systems one also needs to mark newly allocated space with zeroes for certain reasons. Subsequent Open and 
///   Get File Information operations will be passed the correct reflected End Of File, to ensure that the file looks the same to the user 
///   before and after it was written to the file system. 
/// </remarks>
public class CbfsSetValidDataLengthEventArgs : EventArgs {

  /// <summary>
  /// Holds a path that no member of this class reads or exposes; handlers see only FileName, so
  /// this field is reached only from inside the assembly.
  /// </summary>
  internal string filePath;

  // get_FileName

  internal string targetFileName;
  /// <summary>
  ///   The name of the file or directory to be affected. 
  /// </summary>
  /// <remarks>
  ///   This is the path to the file, starting after the root (mount) directory.
  /// </remarks>
  public string FileName {
    // Read-only to handlers: the path is relative to the mount root, so a handler must join it
    // with its own backing-store root before touching storage.
    get { return targetFileName; }
  }

  // get_ValidDataLength

  internal long validLength;
  /// <summary>
  ///   The number of bytes that were actually written to the underlying medium.
  /// </summary>
  public long ValidDataLength {
    // A long, so lengths past 2 GB are represented; a handler storing it in an int would truncate
    // large files.
    get { return validLength; }
  }

  // get_HandleInfo

  internal long handleDetails;
  /// <summary>
  ///   An opaque value identifying the event handle (or more specifically, an instance of the process that caused the handle to be opened).  
  /// </summary>
  public long HandleInfo {
    // Identifies the opening process rather than the file, so two handles on the same file can
    // carry different values here.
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
    // Starts as zero; a handler that never assigns it passes zero back, and only non-zero values
    // need to be unique per file or directory.
    get { return fileCtx; } 
    // The value set here is whatever the handler chooses, and this class never dereferences or
    // frees it; any unmanaged memory behind it stays the handler's to release.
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
    // Starts as zero like FileContext, but identifies one open instance, so several handle
    // contexts may refer to the same file context.
    get { return handleCtx; }
    set { handleCtx = value; }
  }

  // get_ResultCode & set_ResultCode

  internal int status;
  /// <summary>
  ///   The Windows error code to return for this operation.
  /// </summary>
  public int ResultCode {
    // Defaults to zero when the handler leaves it untouched, so an unset result reads as success.
    get { return status; }
    set { status = value; }
  }
}
}
