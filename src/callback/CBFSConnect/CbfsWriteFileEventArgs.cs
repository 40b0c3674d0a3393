using System;
using System.Runtime.InteropServices;

namespace callback.CBFSConnect {
/// <summary>
///   Fires when the driver receives a request to write to a file.
/// </summary>
///
/// <remarks>
///   <para>
///     The driver should store the contents of the buffer to some device, and set BytesWritten
///     parameter to the number of bytes written.
///   </para>
///   <para>
///   It is completely legal to attempt writes past the current length of the file. If you use
///   the SparseStreamMap class (as one can see in the SecFS or RamDisk sample drivers), this should
///   handle the file for you. If you are storing your own block maps, it will be necessary to allocate
///   new buffers or new device space in order to accommodate such requests. After a write operation has 
///   extended the end of a file, then it is necessary to raise the CbfsSetEndOfFile event to register the
///   new End Of File value with the operating system.
///   </para>
/// </remarks>
public class CbfsWriteFileEventArgs : EventArgs {

  /// <summary>
  /// No property exposes this path; handlers read FileName.
  /// </summary>
  internal string filePath;

  // get_FileName

  internal string targetFileName;
  /// <summary>
  ///   The name of the file that is to be written.
  /// </summary>
  public string FileName {
    // Relative to the mount root; a handler must map it onto its backing store itself.
    get { return targetFileName; }
  }

  // get_Position

  internal long positionValue;
  /// <summary>
  ///   The location in the file to write the data.
  /// </summary>
  public long Position {
    // May lie past the current end of file, so the handler must grow its storage before writing at
    // this offset.
    get { return positionValue; }
  }

  // get_Buffer

  internal IntPtr bufferPtr = IntPtr.Zero;
  /// <summary>
  ///   The buffer containing the file data to write.
  /// </summary>
  public IntPtr Buffer {
    // Unmanaged memory holding exactly BytesToWrite bytes; copy out with Marshal.Copy and never
    // read beyond that count.
    get { return bufferPtr; }
  }

  // get_BytesToWrite

  internal long bytesToWriteCount;
  /// <summary>
  ///   The number of bytes to write from the buffer to the file.
  /// </summary>
  public long BytesToWrite {
    // A long, but Marshal.Copy takes an int length, so very large requests would have to be copied
    // in pieces.
    get { return bytesToWriteCount; }
  }

  // get_BytesWritten & set_BytesWritten

  internal long bytesWrittenCount;
  /// <summary>
  ///   Return the number of bytes actually written.
  /// </summary>
  public long BytesWritten {
    // Starts at zero; if the handler never sets it, the request is reported as writing no bytes at
    // all.
    get { return bytesWrittenCount; }
    // Should not exceed BytesToWrite; for example, a 4096-byte request that stores only 1024 bytes
    // sets 1024 here.
    set { bytesWrittenCount = value; }
  }

  // get_HandleInfo

  internal long handleDetails;
  /// <summary>
  ///   An opaque value identifying the event handle (or more specifically, an instance of the process that caused the handle to be opened).  
  /// </summary>
  public long HandleInfo {
    // Identifies the writing process's handle instance, not the file.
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
    // The value that OpenFile or CreateFile stored for this file; zero if none was set.
    get { return fileCtx; }
    // Stored as given and never dereferenced here; whatever it points to is owned and freed by the
    // handler.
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
  ///   One simple way to set FileContext and HandleContext is to pass the string form of the full absolute file name as FileContext and HandleInfo.
  ///   The file name can then be referenced from subsequent function calls to fully identify the file.
  /// </para>
  /// </remarks>
  public IntPtr HandleContext {
    // Identifies the specific open instance that issued the write, which can differ between
    // writers of the same file.
    get { return handleCtx; }
    set { handleCtx = value; }
  }

  // get_ResultCode & set_ResultCode

  internal int status;
  /// <summary>
  ///   The Windows error code to return for this operation.
  /// </summary>
  public int ResultCode {
    // Zero means success; set a Windows error code here when the write cannot be stored.
    get { return status; }
    set { status = value; }
  }
}
}
