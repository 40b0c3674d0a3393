/*
 * Describes a named segment with a fixed start and end, plus a handle, context and index that
 * handlers can change.
 */
using System;

namespace Telemetry.Events {
	public class SegmentEventArgs :EventArgs {
		internal string Owner;
		public string Name {
			get {return NameValue;}
		}
		internal string NameValue;
		/// <summary>
		/// Start and End are stored separately, and no check orders them.
		/// </summary>
		public long Start {
			get {return StartValue;}
		}
		internal long StartValue;
		public long End {
			get {return EndValue;}
		}
		internal long EndValue;
		public IntPtr Handle {
			set {HandleValue = value;}
			get {return HandleValue;}
		}
		internal IntPtr HandleValue = IntPtr.Zero;
		public IntPtr Context {
			set {ContextValue = value;}
			get {return ContextValue;}
		}
		internal IntPtr ContextValue = IntPtr.Zero;
		public int Index {
			set {IndexValue = value;}
			get {return IndexValue;}
		}
		internal int IndexValue;
	}
}
