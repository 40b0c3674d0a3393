/*
 * Passes a token to handlers as read-only, along with a validity flag, handle and code that
 * handlers can set.
 */
using System;

namespace Telemetry.Events {
	public class SecurityEventArgs :EventArgs {
		internal string Owner;
		public string Token {
			get {return TokenValue;}
		}
		internal string TokenValue;
		/// <summary>
		/// IsValid starts false, so it reads as invalid until a handler or the raising code sets
		/// it.
		/// </summary>
		public bool IsValid {
			set {IsValidValue = value;}
			get {return IsValidValue;}
		}
		internal bool IsValidValue;
		public IntPtr Handle {
			set {HandleValue = value;}
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Code {
			set {CodeValue = value;}
			get {return CodeValue;}
		}
		internal int CodeValue;
	}
}
