/*
 * Network event data: connection id, protocol number, IPv6 flag, source and destination addresses
 * and size are read-only publicly, while direction, context and flags have public setters.
 * NetworkArgsPool2 hands out reused instances without clearing them.
 */
namespace App.Certificates {
using System;

public class NetworkArgs : EventArgs {
	/// <summary>
	/// No property exposes this text.
	/// </summary>
	internal string HostNameText;
	internal IntPtr ConnectionIdValue = IntPtr.Zero;
	public IntPtr ConnectionId {
		get {
			return ConnectionIdValue;
		}
	}
	public int ProtocolNumber {
		get {
			return ProtocolNumberValue;
		}
	}
	internal int ProtocolNumberValue;
	public bool IsIpv6 {
		get {
			return IsIpv6Value;
		}
	}
	internal bool IsIpv6Value;
	public bool IsSent {
		get {
			return IsSentValue;
		}
		set {
			IsSentValue = value;
		}
	}
	internal bool IsSentValue;
	/// <summary>
	/// IsIpv6 is stored separately; nothing here decodes the address longs.
	/// </summary>
	public long SourceAddress {
		get {
			return SourceAddressValue;
		}
	}
	internal long SourceAddressValue;
	public long DestAddress {
		get {
			return DestAddressValue;
		}
	}
	internal long DestAddressValue;
	public long Size {
		get {
			return SizeValue;
		}
	}
	internal long SizeValue;
	public IntPtr Context {
		get {
			return ContextValue;
		}
		set {
			ContextValue = value;
		}
	}
	internal IntPtr ContextValue = IntPtr.Zero;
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
