/*
 * Reports a timer tick. Ticks, interval and next value are fixed for handlers, and Count can be
 * changed by them.
 */
using System;

namespace Telemetry.Events {
	public class TimerEventArgs :EventArgs {
		internal string Owner;
		public long Ticks {
			get {return TicksValue;}
		}
		internal long TicksValue;
		public long Interval {
			get {return IntervalValue;}
		}
		internal long IntervalValue;
		/// <summary>
		/// Next is stored directly, not computed from Ticks plus Interval.
		/// </summary>
		public long Next {
			get {return NextValue;}
		}
		internal long NextValue;
		public int Count {
			set {CountValue = value;}
			get {return CountValue;}
		}
		internal int CountValue;
	}
}
