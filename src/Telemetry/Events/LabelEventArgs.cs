/*
 * Carries a label and an index that handlers can both read and replace; Owner stays internal.
 */
using System;

namespace Telemetry.Events {
	public class LabelEventArgs :EventArgs {
		internal string Owner;
		public string Label {
			set {LabelValue = value;}
			get {return LabelValue;}
		}
		internal string LabelValue;
		public int Index {
			set {IndexValue = value;}
			get {return IndexValue;}
		}
		internal int IndexValue;
	}
}
