/*
 * Describes one packet. Destination, sequence, handle, length and timestamp are fixed for
 * handlers; Context, Cookie and Flags are writable.
 */
using System;

namespace Telemetry.Events {
	public class PacketEventArgs :EventArgs {
		internal string Owner;
		public string Destination {
			get {return DestinationValue;}
		}
		internal string DestinationValue;
		public long Sequence {
			get {return SequenceValue;}
		}
		internal long SequenceValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Length {
			get {return LengthValue;}
		}
		internal int LengthValue;
		/// <summary>
		/// Timestamp is a raw long, not a DateTime, so this class assigns it no unit; its meaning
		/// comes from the code that fills it.
		/// </summary>
		public long Timestamp {
			get {return TimestampValue;}
		}
		internal long TimestampValue;
		public IntPtr Context {
			set {ContextValue = value;}
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public IntPtr Cookie {
			set {CookieValue = value;}
			get {return CookieValue;}
		}
		internal IntPtr CookieValue = IntPtr.Zero;
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
