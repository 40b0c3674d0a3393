using System;


namespace FileSystem {
	
	
	/// <summary> Conversion between java timestamp used in SSH and the .NET DateTime.</summary>
	class UnixTime {
		
		/// <summary> java timestamp offset for shift between DateTime.Ticks </summary>
		private static long epochOffsetMillis;
		
		/// <summary> Computes the offset between the .NET epoch and the java epoch in milliseconds.</summary>
		static UnixTime() {
			// Both dates are Unspecified kind, so the difference is pure calendar distance:
			// 621355968000000000 ticks / 10000 = 62135596800000 ms.
			System.DateTime jBase = new System.DateTime(1970, 1, 1);
			System.DateTime jBaseBase = new System.DateTime(1, 1, 1);
			epochOffsetMillis = (jBase - jBaseBase).Ticks / 10000;
		}
		
		/// <summary> Convers .NET DateTime Ticks to java millisec timestamp.</summary>
		/// <param name="time">.NET DateTime timestamp (LocalTime expeced).
		/// </param>
		/// <returns> the java millisec timestamp
		/// </returns>
		public static long ToUnixTime(long time) {
			System.DateTime dt = new System.DateTime(time);
			// Input ticks are treated as local time and shifted to UTC before subtracting the
			// epoch.
			dt = dt.ToUniversalTime();
			return dt.Ticks / 10000 - epochOffsetMillis;
		}
		
		/// <summary> Convers java long millisec timestamp in LocalTime .NET DateTime Ticks.</summary>
		/// <param name="time">java millisec timestamp.
		/// </param>
		/// <returns> .NET DateTime ticks
		/// </returns>
		public static long FromUnixTime(long time) {
			// Example: time 0 gives the 1970-01-01 UTC instant, returned as local-time ticks.
			System.DateTime dt = new System.DateTime((time + epochOffsetMillis) * 10000);
			dt = dt.ToLocalTime();
			return dt.Ticks;
		}
	}
}
