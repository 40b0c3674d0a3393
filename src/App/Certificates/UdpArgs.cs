/*
 * UDP event data: remote name, sequence and length are read-only publicly, while socket handle,
 * context and port are settable, and the local name has no accessor. UdpArgsPool reuses instances
 * without clearing their fields.
 */
namespace App.Certificates {
using System;

public class UdpArgs : EventArgs {
	internal string LocalNameText;
	public string RemoteName {
		get {
			return RemoteNameValue;
		}
	}
	internal string RemoteNameValue;
	public long Sequence {
		get {
			return SequenceValue;
		}
	}
	internal long SequenceValue;
	public long Length {
		get {
			return LengthValue;
		}
	}
	internal long LengthValue;
	public IntPtr SocketHandle {
		get {
			return SocketHandleValue;
		}
		set {
			SocketHandleValue = value;
		}
	}
	internal IntPtr SocketHandleValue = IntPtr.Zero;
	public IntPtr Context {
		get {
			return ContextValue;
		}
		set {
			ContextValue = value;
		}
	}
	internal IntPtr ContextValue = IntPtr.Zero;
	public int Port {
		get {
			return PortValue;
		}
		set {
			PortValue = value;
		}
	}
	internal int PortValue;
}
}
