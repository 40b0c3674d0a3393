/*
 * TCP event data: server name, sequence, socket handle, port and acknowledgement number are
 * read-only publicly, while connection handle, owner and flags are settable. TcpArgsPool reuses
 * instances without clearing their fields.
 */
namespace App.Certificates {
using System;

public class TcpArgs : EventArgs {
	internal IntPtr SocketHandleValue = IntPtr.Zero;
	/// <summary>
	/// No property exposes the local name.
	/// </summary>
	internal string LocalNameText;
	public string ServerName {
		get {
			return ServerNameValue;
		}
	}
	internal string ServerNameValue;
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
	/// Port is a plain int with no range check here.
	/// </summary>
	public int Port {
		get {
			return PortValue;
		}
	}
	internal int PortValue;
	public long AckNumber {
		get {
			return AckNumberValue;
		}
	}
	internal long AckNumberValue;
	public IntPtr ConnectionHandle {
		get {
			return ConnectionHandleValue;
		}
		set {
			ConnectionHandleValue = value;
		}
	}
	internal IntPtr ConnectionHandleValue = IntPtr.Zero;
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
