using System.ComponentModel;

namespace Native
{
    /// <summary>
    /// Eight consecutive shorts, which take sixteen bytes: the Win32 SYSTEMTIME.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct ShortBlock
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }
}
