/*
 * Describes a record by its title, size, depth, position and start/end values, all read-only to
 * handlers. Handle, Context and Flags can be rewritten.
 */
using System;

namespace Telemetry.Events {
	public class RecordEventArgs :EventArgs {
		internal string Owner;
		public string Title {
			get {return TitleValue;}
		}
		internal string TitleValue;
		public int Width {
			get {return WidthValue;}
		}
		internal int WidthValue;
		public int Height {
			get {return HeightValue;}
		}
		internal int HeightValue;
		public int Depth {
			get {return DepthValue;}
		}
		internal int DepthValue;
		/// <summary>
		/// Left and Top are ints while Start and End are longs; each value is stored on its own.
		/// </summary>
		public int Left {
			get {return LeftValue;}
		}
		internal int LeftValue;
		public int Top {
			get {return TopValue;}
		}
		internal int TopValue;
		/// <summary>
		/// Start and End are not checked against each other, so End may be below Start.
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
		public int Flags {
			set {FlagsValue = value;}
			get {return FlagsValue;}
		}
		internal int FlagsValue;
	}
}
