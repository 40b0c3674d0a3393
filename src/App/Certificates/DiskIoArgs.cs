/*
 * Disk I/O event data: name, number, IRP address, transfer size and offset are read-only from
 * outside and are written through internal fields, while thread address, file object and flags
 * also have public setters.
 */
namespace App.Certificates {
using System;

public class DiskIoArgs : EventArgs {
	/// <summary>
	/// No property exposes this path text; it is reachable only from inside the assembly.
	/// </summary>
	internal string DiskPathText;
	public string DiskName {
		get {
			return DiskNameValue;
		}
	}
	internal string DiskNameValue;
	public int DiskNumber {
		get {
			return DiskNumberValue;
		}
	}
	internal int DiskNumberValue;
	public IntPtr IrpAddress {
		get {
			return IrpAddressValue;
		}
	}
	internal IntPtr IrpAddressValue = IntPtr.Zero;
	public int TransferSize {
		get {
			return TransferSizeValue;
		}
	}
	internal int TransferSizeValue;
	public long Offset {
		get {
			return OffsetValue;
		}
	}
	internal long OffsetValue;
	public IntPtr ThreadAddress {
		get {
			return ThreadAddressValue;
		}
		set {
			ThreadAddressValue = value;
		}
	}
	internal IntPtr ThreadAddressValue = IntPtr.Zero;
	public IntPtr FileObject {
		get {
			return FileObjectValue;
		}
		set {
			FileObjectValue = value;
		}
	}
	internal IntPtr FileObjectValue = IntPtr.Zero;
	public int Flags {
		get {
			return FlagsValue;
		}
		set {
			FlagsValue = value;
		}
	}
	internal int FlagsValue;
}
}
