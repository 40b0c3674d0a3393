namespace Sftp
{
	using System;

	internal class TimeOffset
	{
		// Local member that simply holds the value this object represents
		private TimeSpan _offset = TimeSpan.Zero;

		public TimeOffset() : this(TimeSpan.Zero) {}

		// Initialize the object using a TimeSpan
		public TimeOffset(TimeSpan span) {
			_offset = span;
		}

		/// <summary> Returns the offset from GMT.  </summary>
		public TimeSpan Offset {
			get {
				return _offset;
			}
		}

		/// <summary>
		/// Only the span is used. The three string arguments are ignored.
		/// </summary>
		public static TimeOffset Create(string p, TimeSpan n, string p_2, string p_3) {
			return new TimeOffset(n);
		}
		/// <summary>
		/// Local is captured once at type load, so a later daylight-saving change is not reflected.
		/// </summary>
		public static readonly TimeOffset Utc = new TimeOffset();
		public static readonly TimeOffset Local = new TimeOffset(DateTime.Now - DateTime.UtcNow);
	}
} // namespace
