/*
 * Socket event data: host name, sequence, handle, byte count and offset are read-only publicly,
 * while size, context, owner and flags are settable.
 */
namespace App.Certificates {
using System;

public class SocketArgs : EventArgs {
	/// <summary>
	/// Separate from HostNameValue, which backs HostName; this text has no accessor.
	/// </summary>
	internal string HostNameText;
	internal IntPtr SocketHandleValue = IntPtr.Zero;
	public string HostName {
		get {
			return HostNameValue;
		}
	}
	internal string HostNameValue;
	public long Sequence {
		get {
			return SequenceValue;
		}
	}
	internal long SequenceValue;
	public IntPtr SocketHandle {
		get {
			return SocketHandleValue;
		}
	}
	/// <summary>
	/// ByteCount and Size use different fields, so setting Size leaves ByteCount unchanged.
	/// </summary>
	public long ByteCount {
		get {
			return ByteCountValue;
		}
	}
	internal long ByteCountValue;
	public long Size {
		get {
			return SizeValue;
		}
		set {
			SizeValue = value;
		}
	}
	internal long SizeValue;
	public long Offset {
		get {
			return OffsetValue;
		}
	}
	internal long OffsetValue;
	public IntPtr Context {
		get {
			return ContextValue;
		}
		set {
			ContextValue = value;
		}
	}
	internal IntPtr ContextValue = IntPtr.Zero;
	public IntPtr Owner {
		get {
			return OwnerValue;
		}
		set {
			OwnerValue = value;
		}
	}
	internal IntPtr OwnerValue = IntPtr.Zero;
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
