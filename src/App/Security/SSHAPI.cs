/*
 * Native records are read here as fixed-layout byte buffers. Each field's position is a static
 * offset built from the one before it. NativeHeaderRecord and EntryTable fill their own buffer
 * through a NativeTraceLibrary call. If that call reports one specific code, they pass the size it
 * wrote back to _5UA and call once more. Any other nonzero result throws NativeException.
 * EntryTable then wraps each entry in its filled buffer as a NameEntry that does not own the
 * memory. EndpointRecord is a view over a handle supplied by the caller.
 */
using System;
using System.Net.Sockets;
using Native;
namespace App.Security

{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeHeaderRecord : NativeStructBase
    {
        internal NativeHeaderRecord()
        {
            // bufferSize starts at the full record length and is passed by ref, so the call can
            // write back the size it needs.
            int bufferSize = RecordEndOffset;
            int result = NativeTraceLibrary._CLA(_bVA, ref bufferSize);
            // Only code 111 triggers the single retry. A second 111, or any other nonzero code,
            // falls through to the throw.
            if (result == 111)
            {
                _5UA(bufferSize);
                result = NativeTraceLibrary._CLA(_bVA, ref bufferSize);
            }
            if (result != 0)
                throw new NativeException(result);
        }
        internal static int NameOffset = 0;

        /// <summary>
        /// Static initializers run in textual order, so each offset must come after the one it
        /// builds on. Here Title starts at 0 + 128 + 4 = 132, so Name spans 132 bytes.
        /// </summary>
        internal static int TitleOffset = NameOffset + 128 + 4;
        internal static int TargetOffset = TitleOffset + 128 + 4;
        /// <summary>
        /// Owner follows Target by _eUC bytes rather than by a literal size.
        /// </summary>
        internal static int OwnerOffset = TargetOffset + NativeHandleBase._eUC;
        internal static int FlagsOffset = OwnerOffset + NativeCertificateRecord.RecordSize;
        internal static int PathOffset = FlagsOffset + 4;
        /// <summary>
        /// Path spans 256 + 4 = 260 bytes.
        /// </summary>
        internal static int EnabledOffset = PathOffset + 256 + 4;
        internal static int HiddenOffset = EnabledOffset + 4;
        internal static int ReadOnlyOffset = HiddenOffset + 4;
        internal static int RecordEndOffset = ReadOnlyOffset + 4;

        /// <summary>
        /// Each string's length is the gap to the next offset, so reordering the offsets changes
        /// the lengths too.
        /// </summary>
        internal string Name { get { return _Z2(NameOffset, (TitleOffset - NameOffset)); } }
        internal string Title { get { return _Z2(TitleOffset, (TargetOffset - TitleOffset)); } }
        internal NativeCertificateRecord Target { get { return WrapCertificateRecord(_8A(TargetOffset)); } }
        internal NativeCertificateRecord Owner { get { return ReadCertificateRecord(OwnerOffset); } }
        internal int Flags { get { return _OH(FlagsOffset); } }
        internal string Path { get { return _Z2(PathOffset, (EnabledOffset - PathOffset)); } }
        internal bool IsEnabled { get { return _OH(EnabledOffset) != 0; } }
        internal bool IsHidden { get { return _OH(HiddenOffset) != 0; } }
        internal bool IsReadOnly { get { return _OH(ReadOnlyOffset) != 0; } }

        protected override int RecordSize { get { return (RecordEndOffset); } }

    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NameEntry : NativeStructBase
    {
        internal NameEntry(
            bool ownsHandle,
            IntPtr handle
            ) : base(ownsHandle,
                handle)
        { }
        internal static int IdOffset = 0;
        /// <summary>
        /// Id takes 4 bytes, so Label spans 4 to 260, which is 256 bytes.
        /// </summary>
        internal static int LabelOffset = IdOffset + 4;
        internal static int RecordEndOffset = LabelOffset + 256;


        internal int Id { get { return _OH(IdOffset); } }
        internal string Label { get { return _2GB(LabelOffset, (RecordEndOffset - LabelOffset), false); } }
        protected override int RecordSize { get { return (RecordEndOffset); } }


    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class EntryTable : NativeStructBase
    {

        /// <summary>
        /// Starts empty, so Count is 0 until the constructor fills the array.
        /// </summary>
        private NameEntry[] entries = new NameEntry[0];

        internal EntryTable()
        {
            int bufferSize = TableEndOffset;

            // Here the retry code is 122 rather than 111.
            int result = NativeTraceLibrary._lUc(_bVA, ref bufferSize);
            if (result == 122)
            {
                _5UA(bufferSize);
                result = NativeTraceLibrary._lUc(_bVA, ref bufferSize);
            }
            if (result != 0)
                throw new NativeException(result);
            // The entry count is read from offset 0 of the filled buffer.
            entries = new NameEntry[_OH(CountOffset)];
            Int64 itemsStart = _bVA.ToInt64() + ItemsOffset;
            for (int index = 0; index < entries.Length; index++)
            {
                // Entries sit back to back at 260-byte strides. For example, index 2 starts at
                // itemsStart + 520.
                nint itemPointer = new nint(itemsStart + index * NameEntry.RecordEndOffset);
                // Passing false means each entry does not own its memory, which stays with this
                // table's buffer.
                entries[index] = new NameEntry(false, itemPointer);
                _ = entries[index].Label;
            }
        }

        internal static int CountOffset = 0;
        internal static int ItemsOffset = CountOffset + 4;
        /// <summary>
        /// The initial size, 4 + 260 = 264, holds the count plus exactly one entry.
        /// </summary>
        internal static int TableEndOffset = ItemsOffset + NameEntry.RecordEndOffset;

        protected override int RecordSize { get { return (TableEndOffset); } }

        internal int Count { get { return entries.Length; } }
        internal NameEntry[] Items { get { return entries; } }


    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class EndpointRecord : NativeStructBase
    {
        internal EndpointRecord(
            nint handle
            ) : base(false,
                handle)
        { }
        /// <summary>
        /// Family and Port take 2 bytes each, Address takes 4 and Reserved takes 8, for 16 bytes in
        /// total.
        /// </summary>
        internal static int FamilyOffset = 0;
        internal static int PortOffset = FamilyOffset + 2;
        internal static int AddressOffset = PortOffset + 2;
        internal static int ReservedOffset = AddressOffset + 4;
        internal static int RecordEndOffset = ReservedOffset + 8;

        internal AddressFamily Family { get { return (AddressFamily)_rqA(FamilyOffset); } }
        internal int Port { get { return _rqA(PortOffset); } }
        /// <summary>
        /// The cast to uint keeps the value non-negative when widened to Int64, so a high bit set
        /// becomes a large positive number instead of a negative one.
        /// </summary>
        internal Int64 AddressValue { get { return (uint)_OH(AddressOffset); } }
        internal System.Net.IPAddress Address
        {
            get { return new System.Net.IPAddress(AddressValue); }
            set
            {
                var bytes = value.GetAddressBytes();
                // At most the first four address bytes are copied.
                _QlB(AddressOffset, bytes, Math.Min(bytes.Length, 4));
            }
        }
        protected override int RecordSize { get { return (RecordEndOffset); } }
    }
}
