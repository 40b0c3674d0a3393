using Microsoft.VisualBasic;
using System;
using System.ComponentModel;

namespace nsoftware.Sys.Internal.Public
{
#pragma warning disable 1591

    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class CSystemTime
    {
        public static void SetSystemTime(DateTime local)
        {
            // The time of day is set before the date, both taken from the same local value.
            DateAndTime.TimeOfDay = local;
            DateAndTime.Today = local;
        }

        internal sealed class TimeContext
        {
            internal Ciphers.CipherContext Context;
            internal byte[] Buffer;

            internal TimeContext() { }
        }
    }
#pragma warning restore 1591
}
