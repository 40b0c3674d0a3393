/*
 * Carries a buffer's state to event handlers. The counts and sizes are filled inside the assembly
 * and are read-only to handlers, while IsClosed, Cookie and Flags can be written back.
 */
using System;

namespace Telemetry.Events {
	public class BufferEventArgs :EventArgs {
		/// <summary>
		/// Owner has no public property, so only code in this assembly can see it; it stays null
		/// until set.
		/// </summary>
		internal string Owner;
		public IntPtr Handle {
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public int Count {
			get {return CountValue;}
		}
		internal int CountValue;
		public bool IsFull {
			get {return IsFullValue;}
		}
		/// <summary>
		/// IsFull is its own field and is not derived from Used reaching Capacity.
		/// </summary>
		internal bool IsFullValue;
		public bool IsClosed {
			set {IsClosedValue = value;}
			get {return IsClosedValue;}
		}
		internal bool IsClosedValue;
		public long Capacity {
			get {return CapacityValue;}
		}
		internal long CapacityValue;
		public long Used {
			get {return UsedValue;}
		}
		internal long UsedValue;
		public long Remaining {
			get {return RemainingValue;}
		}
		/// <summary>
		/// Remaining is not computed from Capacity and Used. With Capacity 100 and Used 40 it reads
		/// 60 only if the filling code wrote 60.
		/// </summary>
		internal long RemainingValue;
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
