/*
 * Image-load event data with raw long load and unload times. FileName, BaseAddress and ImageSize
 * are read-only publicly, while checksum, image base, entry point and process id are settable.
 */
namespace App.Certificates {
using System;

public class ImageLoadArgs : EventArgs {
	internal IntPtr BaseAddressValue = IntPtr.Zero;
	internal string ImagePathText;
	/// <summary>
	/// Reads FileNameText directly; the separate ImagePathText field has no accessor.
	/// </summary>
	public string FileName {
		get {
			return FileNameText;
		}
	}
	internal string FileNameText;
	public long LoadTime {
		get {
			return LoadTimeValue;
		}
	}
	internal long LoadTimeValue;
	/// <summary>
	/// Backed by BaseAddressValue, a different field from ImageBaseValue, so setting ImageBase
	/// leaves this unchanged.
	/// </summary>
	public IntPtr BaseAddress {
		get {
			return BaseAddressValue;
		}
	}
	public long UnloadTime {
		get {
			return UnloadTimeValue;
		}
	}
	internal long UnloadTimeValue;
	public long Checksum {
		get {
			return ChecksumValue;
		}
		set {
			ChecksumValue = value;
		}
	}
	internal long ChecksumValue;
	public long ImageSize {
		get {
			return SizeValue;
		}
	}
	internal long SizeValue;
	public IntPtr ImageBase {
		get {
			return ImageBaseValue;
		}
		set {
			ImageBaseValue = value;
		}
	}
	internal IntPtr ImageBaseValue = IntPtr.Zero;
	public IntPtr EntryPoint {
		get {
			return EntryPointValue;
		}
		set {
			EntryPointValue = value;
		}
	}
	internal IntPtr EntryPointValue = IntPtr.Zero;
	public int ProcessId {
		get {
			return ProcessIdValue;
		}
		set {
			ProcessIdValue = value;
		}
	}
	internal int ProcessIdValue;
}
}
