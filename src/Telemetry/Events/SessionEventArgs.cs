/*
 * Carries a session message. Level, handle, sequence, context and retry count are read-only to
 * handlers; Offset, Cookie and Flags are writable.
 */
using System;

namespace Telemetry.Events {
	public class SessionEventArgs :EventArgs {
		internal string Source;
		public string Message {
			get {return MessageValue;}
		}
		internal string MessageValue;
		public int Level {
			get {return LevelValue;}
		}
		internal int LevelValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		/// <summary>
		/// Sequence is an int here, narrower than the long Sequence in the log and packet events.
		/// </summary>
		public int Sequence {
			get {return SequenceValue;}
		}
		internal int SequenceValue;
		public IntPtr Context {
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public int Retries {
			get {return RetriesValue;}
		}
		internal int RetriesValue;
		/// <summary>
		/// Offset is an int, unlike the long Offset used elsewhere.
		/// </summary>
		public int Offset {
			set {OffsetValue = value;}
			get {return OffsetValue;}
		}
		internal int OffsetValue;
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
