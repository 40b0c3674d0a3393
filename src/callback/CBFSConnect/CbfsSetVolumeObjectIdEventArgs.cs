using System;

namespace callback.CBFSConnect {
/// <summary>
///   Callback asking the driver to create a file system ID.
/// </summary>
///
/// <remarks>
///   Windows sends SetVolumeObjectId when an application or the Windows Shell requests a file system ID for a file.
/// </remarks>
public class CbfsSetVolumeObjectIdEventArgs : EventArgs {

  /// <summary>
  /// Not exposed through any property; the object ID itself arrives through the buffer pointers
  /// below.
  /// </summary>
  internal string volumePath;

  // Gets ObjectId
  internal IntPtr objectIdBuffer = IntPtr.Zero;
  /// <summary>
  ///   A pointer representing the object ID of the file.
  /// </summary>
  public IntPtr ObjectId {
    // Raw unmanaged memory: read exactly ObjectIdLength bytes from it, for example with
    // Marshal.Copy, and never past that length.
    get { return objectIdBuffer; }
  }

  // Gets ObjectIdLength
  internal int objectIdSize;
  /// <summary>
  ///   Size in bytes of the object ID (GUID).
  /// </summary>
  public int ObjectIdLength {
    // Pairs with ObjectId; a zero length means there are no bytes to read, whatever the pointer
    // holds.
    get { return objectIdSize; }
  }

  // Gets ExtendedInformation
  internal IntPtr extendedInfoBuffer = IntPtr.Zero;
  /// <summary>
  ///   Extended information buffer for the object ID.
  /// </summary>
  public IntPtr ExtendedInformation {
    // Starts as IntPtr.Zero, so a handler should check for zero before copying
    // ExtendedInformationLength bytes from it.
    get { return extendedInfoBuffer; }
  }

  // Gets ExtendedInformationLength
  internal int extendedInfoSize;
  /// <summary>
  ///   Size in bytes of the extended information buffer.
  /// </summary>
  public int ExtendedInformationLength {
    get { return extendedInfoSize; }
  }


  // get_ResultCode & set_ResultCode

  internal int resultStatus;
  /// <summary>
  ///   The Windows error code to return for this operation.
  /// </summary>
  public int ResultCode {
    // Zero unless the handler sets it, so an unhandled request is reported as successful.
    get { return resultStatus; }
    set { resultStatus = value; }
  }
}
}
