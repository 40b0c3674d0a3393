/*
 * Reports a transfer. The address, handle and byte counts in, out and total are read-only to
 * handlers, while Pending, Context, Cookie and Status can be written.
 */
using System;

namespace Telemetry.Events {
	public class TransferEventArgs :EventArgs {
		internal string Owner;
		public string Address {
			get {return AddressValue;}
		}
		internal string AddressValue;
		public long BytesIn {
			get {return BytesInValue;}
		}
		internal long BytesInValue;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public long BytesOut {
			get {return BytesOutValue;}
		}
		internal long BytesOutValue;
		public long Pending {
			set {PendingValue = value;}
			get {return PendingValue;}
		}
		internal long PendingValue;
		/// <summary>
		/// Total is stored on its own. With BytesIn 300 and BytesOut 200 it reads 500 only if the
		/// filling code wrote 500.
		/// </summary>
		public long Total {
			get {return TotalValue;}
		}
		internal long TotalValue;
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
		/// Status is an int code that handlers can set.
		/// </summary>
		public int Status {
			set {StatusValue = value;}
			get {return StatusValue;}
		}
		internal int StatusValue;
	}
}
