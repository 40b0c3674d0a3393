using System.ComponentModel;

namespace Native
{
    /// <summary>
    /// Eight consecutive shorts, which take sixteen bytes.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct ShortBlock
    {
        public short First;
        public short Second;
        public short Third;
        public short Fourth;
        public short Fifth;
        public short Sixth;
        public short Seventh;
        public short Eighth;
    }
}
