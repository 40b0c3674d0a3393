/*
 * Holds a counter reading for handlers. Total, Delta and Index are all settable, and nothing here
 * ties Delta to a change in Total.
 */
using System;

namespace Telemetry.Events {
	public class CounterEventArgs :EventArgs {
		internal string Owner;
		public long Total {
			set {TotalValue = value;}
			get {return TotalValue;}
		}
		internal long TotalValue;
		public long Delta {
			set {DeltaValue = value;}
			get {return DeltaValue;}
		}
		internal long DeltaValue;
		public int Index {
			set {IndexValue = value;}
			get {return IndexValue;}
		}
		internal int IndexValue;
	}
}
