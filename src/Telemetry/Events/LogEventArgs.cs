/*
 * Carries one log entry with its message, level, sequence number and four timestamps, all
 * read-only to handlers. Only Handle, Context and Flags can be written back.
 */
using System;

namespace Telemetry.Events {
	public class LogEventArgs :EventArgs {
		internal string Owner;
		public string Message {
			get {return MessageValue;}
		}
		internal string MessageValue;
		public DateTime Timestamp {
			get {return TimestampValue;}
		}
		/// <summary>
		/// Each timestamp starts at DateTime.FromFileTimeUtc(0), the file-time epoch, so an unset
		/// time reads as that epoch, not as DateTime.MinValue.
		/// </summary>
		internal DateTime TimestampValue = DateTime.FromFileTimeUtc(0);
		public DateTime StartUtc {
			get {return StartUtcValue;}
		}
		internal DateTime StartUtcValue = DateTime.FromFileTimeUtc(0);
		/// <summary>
		/// StartUtc and EndUtc are stored separately, and nothing here requires EndUtc to follow
		/// StartUtc.
		/// </summary>
		public DateTime EndUtc {
			get {return EndUtcValue;}
		}
		internal DateTime EndUtcValue = DateTime.FromFileTimeUtc(0);
		public DateTime ReceivedUtc {
			get {return ReceivedUtcValue;}
		}
		internal DateTime ReceivedUtcValue = DateTime.FromFileTimeUtc(0);
		public int Level {
			get {return LevelValue;}
		}
		internal int LevelValue;
		public long Sequence {
			get {return SequenceValue;}
		}
		internal long SequenceValue;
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
