/*
 * Describes a request. The URL, handle and size are read-only to handlers, while the status code,
 * context, cookie and attempt count can be written back.
 */
using System;

namespace Telemetry.Events {
	public class RequestEventArgs :EventArgs {
		internal string Owner;
		public string Url {
			get {return UrlValue;}
		}
		internal string UrlValue;
		/// <summary>
		/// Handle is backed by the field SocketValue, so code in the assembly sets the handle by
		/// assigning SocketValue.
		/// </summary>
		public IntPtr Handle {
			get {return SocketValue;}
		}
		internal IntPtr SocketValue = IntPtr.Zero;
		public int StatusCode {
			set {StatusCodeValue = value;}
			get {return StatusCodeValue;}
		}
		internal int StatusCodeValue;
		public long Size {
			get {return SizeValue;}
		}
		internal long SizeValue;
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
		/// <summary>
		/// Attempts is a plain settable int with no lower bound here.
		/// </summary>
		public int Attempts {
			set {AttemptsValue = value;}
			get {return AttemptsValue;}
		}
		internal int AttemptsValue;
	}
}
