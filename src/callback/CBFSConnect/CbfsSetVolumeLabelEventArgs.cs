using System;

namespace callback.CBFSConnect {
/// <summary>
///   Callback asking the driver to set the volume label.
/// </summary>
///
/// <remarks>
///   Windows sends SetVolumeLabel when a user attempts to set the volume label through the UI, or if a program uses calls the 
///   SetVolumeLabel function. Support for this event is generally not needed in most drivers, and can be returned with 
///   NOT_SUPPORTED should you not need this functionality.
/// </remarks>
public class CbfsSetVolumeLabelEventArgs : EventArgs {

  /// <summary>
  /// Only VolumeLabel is exposed to handlers; this string is never read by any member shown here.
  /// </summary>
  internal string rawLabel;

  // get_VolumeLabel

  internal string labelText;
  /// <summary>
  ///   The volume label being set.
  /// </summary>
  public string VolumeLabel {
    // There is no setter, so a handler can read the requested label but cannot change what is
    // passed on.
    get { return labelText; }
  }


  // get_ResultCode & set_ResultCode

  internal int status;
  /// <summary>
  ///   The Windows error code to return for this operation.
  /// </summary>
  public int ResultCode {
    // Left at its default of zero, the request is reported as successful even if the handler
    // ignored it.
    get { return status; }
    set { status = value; }
  }
}
}
