using System;
using System.Runtime.InteropServices;


namespace FileSystem {
	/// <summary> Helper to set the windows time.</summary>
	class SystemClock {

		/// <summary> Calling the native Windows SetSystemTime.</summary>
		/// <param name="systemTime">native SystemTime value
		/// </param>
		/// <returns> <code>true</code> if the call was successful
		/// 
		/// </returns>
		// ########### is not implemented in linux compatible .NET implementations.....
		// Last sts error is 1314 (ERROR_PRIVILEGE_NOT_HELD)
		[DllImport("kernel32.dll", EntryPoint = "SetSystemTime")]
		internal static extern bool SetSystemTime(ref NativeSystemTime systemTime);

		/// <summary> Setting the windows time.</summary>
		/// <param name="time">the time to set; converted to UTC if needed
		/// </param>
		/// <exception cref="System.Exception">if the native call failed
		/// </exception>
		public static void ApplySystemTime(DateTime time) {
            // The native call takes UTC, so local or unspecified values are converted first;
            // Unspecified is treated as local.
            if (time.Kind != DateTimeKind.Utc)
            { 
                time=time.ToUniversalTime();
            }
			NativeSystemTime systemTime;
			systemTime = new NativeSystemTime();
			systemTime.Year = (short) time.Year;
			systemTime.Month = (short) time.Month;
			systemTime.Day = (short) time.Day;
			systemTime.Hour = (short) time.Hour;
			systemTime.Minute = (short) time.Minute;
			systemTime.Second = (short) time.Second;
			systemTime.Milliseconds = (short) time.Millisecond;
			// Fails without the system-time privilege; the native error code is not captured here.
			if (!SetSystemTime(ref systemTime))
                throw new System.Exception("SetSystemTime failed");
		}

        /// <summary>
        /// Field order and sizes must match the native SYSTEMTIME layout; DayOfWeek is left 0 and
        /// ignored by the setter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeSystemTime
        {
            public short Year;
            public short Month;
            public short DayOfWeek;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short Milliseconds;
        }
    }
}
