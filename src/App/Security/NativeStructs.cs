/*
 * Provides typed views over native memory blocks filled by the adapter-enumeration calls on
 * NativeTraceLibrary. Each class maps a native record layout through static byte offsets and reads
 * fields from its buffer with helpers inherited from its base class. NativeAdapterInfo,
 * NativeDeviceRecord and NativeNetworkInfo have constructors that call the native function, grow
 * the buffer once when told the size, and throw on any other failure. Records reached through
 * pointer fields, or embedded at an offset, are wrapped by the Read and Wrap helpers in
 * NativeStructBase as non-owning views. Only the outermost object frees the memory, so nested
 * views must not outlive it. IP addresses are stored as a pointer plus a length, leading to a
 * block that holds a 32-bit family followed by the address bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace App.Security
{
    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeStructBase : Native.NativeHandleBase
    {
        /// <summary>
        /// True when Dispose on this wrapper should release the underlying memory; false for views
        /// that point into memory owned by another object.
        /// </summary>
        protected bool ownsHandle;

        /// <summary>
        /// Fixed buffer widths for the layouts below; NativeDeviceRecord sizes its Name,
        /// Description and Address slots from LongPathBufferSize, ServiceNameSize and
        /// SmallBufferSize, so changing one shifts every later offset in that record.
        /// </summary>
        internal const int InterfaceNameSize = 128;
        internal const int HostNameSize = 128; 
        internal const int PathBufferSize = 256; 
        internal const int LongPathBufferSize = 256; 
        internal const int SmallBufferSize = 8;
        internal const int ServiceNameSize = 128;
        internal const int DigestSize = 32;

        /// <summary>
        /// The parameterless form owns its memory; the derived constructors that call the native
        /// enumeration functions use it, so the buffer they fill is released on Dispose.
        /// </summary>
        internal NativeStructBase()
            : this(true)
        {
        }

        /// <summary>
        /// base(false, true) is passed the same way on owning and non-owning paths; ownership is
        /// tracked only through ownsHandle.
        /// </summary>
        internal NativeStructBase(bool owns)
            : base(false, true)
        {
            ownsHandle = owns;
        }

        /// <summary>
        /// Wrapping an existing handle defaults to non-owning.
        /// </summary>
        internal NativeStructBase(IntPtr handle)
            : this(false, handle)
        {
        }

        internal NativeStructBase(bool owns, IntPtr handle)
            : base(false, true, handle)
        {
            ownsHandle = owns;
        }

        /// <summary>
        /// Skips base disposal for non-owning views, so disposing a nested record or list entry
        /// leaves the parent buffer intact.
        /// </summary>
        public override void Dispose()
        {
            if (ownsHandle)
            {
                base.Dispose();
            }
        }

        /// <summary>
        /// Read helpers describe a record embedded inline at offset in this buffer and pass the
        /// embedded record's size to GetFieldPointer; Wrap helpers take a pointer value already
        /// read from a field, such as a linked-list next pointer.
        /// </summary>
        protected NativeDeviceRecord ReadDeviceRecord(int offset)
        {
            return WrapDeviceRecord(GetFieldPointer(offset, NativeDeviceRecord.RecordSize));
        }
        protected NativeDeviceRecord WrapDeviceRecord(IntPtr handle)
        {
            // A zero pointer marks the end of a chain or an absent record, so callers walk a list
            // until they get null.
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            // Every wrapper made here is constructed with ownership false, because the memory
            // belongs to the object that was enumerated.
            return new NativeDeviceRecord(false, handle);
        }
        protected NativeCertificateRecord ReadCertificateRecord(int offset)
        {
            return WrapCertificateRecord(GetFieldPointer(offset, NativeCertificateRecord.RecordSize));
        }
        protected NativeCertificateRecord WrapCertificateRecord(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeCertificateRecord(false, handle);
        }
        /// <summary>
        /// NameEndOffset doubles as the size of a name record because its text starts at offset
        /// zero.
        /// </summary>
        protected NativeNameRecord ReadNameRecord(int offset)
        {
            return WrapNameRecord(GetFieldPointer(offset, NativeNameRecord.NameEndOffset));
        }
        protected NativeNameRecord WrapNameRecord(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeNameRecord(false, handle);
        }
        protected NativeNetworkInfo ReadNetworkInfo(int offset)
        {
            return WrapNetworkInfo(GetFieldPointer(offset, NativeNetworkInfo.RecordSize));
        }
        protected NativeNetworkInfo WrapNetworkInfo(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeNetworkInfo(false, handle);
        }
        protected NativeInterfaceStats ReadInterfaceStats(int offset)
        {
            return WrapInterfaceStats(GetFieldPointer(offset, NativeInterfaceStats.RecordSize));
        }
        protected NativeInterfaceStats WrapInterfaceStats(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeInterfaceStats(false, handle);
        }
        protected NativeNeighborEntry ReadNeighborEntry(int offset)
        {
            return WrapNeighborEntry(GetFieldPointer(offset, NativeNeighborEntry.RecordSize));
        }
        protected NativeNeighborEntry WrapNeighborEntry(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeNeighborEntry(false, handle);
        }
        protected NativeGatewayEntry ReadGatewayEntry(int offset)
        {
            return WrapGatewayEntry(GetFieldPointer(offset, NativeGatewayEntry.RecordSize));
        }
        protected NativeGatewayEntry WrapGatewayEntry(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeGatewayEntry(false, handle);
        }
        protected NativeUnicastEntry ReadUnicastEntry(int offset)
        {
            return WrapUnicastEntry(GetFieldPointer(offset, NativeUnicastEntry.RecordSize));
        }
        protected NativeUnicastEntry WrapUnicastEntry(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeUnicastEntry(false, handle);
        }
        protected NativePrefixEntry ReadPrefixEntry(int offset)
        {
            return WrapPrefixEntry(GetFieldPointer(offset, NativePrefixEntry.RecordSize));
        }
        protected NativePrefixEntry WrapPrefixEntry(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativePrefixEntry(false, handle);
        }
        protected NativeDomainEntry ReadDomainEntry(int offset)
        {
            return WrapDomainEntry(GetFieldPointer(offset, NativeDomainEntry.RecordSize));
        }
        protected NativeDomainEntry WrapDomainEntry(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            return new NativeDomainEntry(false, handle);
        }
        /// <summary>
        /// Reads the pointer-and-length pair stored at offset: the pointer leads to a block whose
        /// first 32-bit word is the address family, and the length covers the whole block. In both
        /// known families the copy is length minus 12 bytes, the inverse of MarshalIPAddress; a
        /// zero pointer or any other family gives null.
        /// </summary>
        protected IPAddress ReadIPAddress(int offset)
        {
            IntPtr address = ReadIntPtr(offset);
            if (address == IntPtr.Zero)
            {
                return null;
            }
            // The length sits one pointer width after the pointer, which is why every layout that
            // holds an address reserves two pointer widths for it.
            int length = ReadInt32(offset + PointerSize);
            int family = Marshal.ReadInt32(address);
            // Family 2 is AddressFamily.InterNetwork. Example: an IPv4 block written by
            // MarshalIPAddress has length 4 + 12 = 16, so 16 - 12 = 4 bytes are copied from offset
            // 4.
            if (family == 2)
            {
                return new IPAddress(CopyBytes(new IntPtr(address.ToInt64() + 4), length - 12));
            }
            // Family 23 is AddressFamily.InterNetworkV6. Example: length 16 + 12 = 28, so 16 bytes
            // are copied from offset 8, skipping the 4 bytes after the family word.
            if (family == 23)
            {
                return new IPAddress(CopyBytes(new IntPtr(address.ToInt64() + 8), length - 12));
            }
            return null;
        }
        /// <summary>
        /// Stores the pointer at offset and the length one pointer width later, the same pair
        /// ReadIPAddress expects; this class never frees the block allocated here.
        /// </summary>
        protected void WriteIPAddress(int offset, IPAddress address)
        {
            int length;
            WriteIntPtr(offset, MarshalIPAddress(address, out length));
            WriteInt32(offset + IntPtr.Size, length);
        }

        /// <summary>
        /// Returns only the pointer; the caller takes ownership of an AllocHGlobal block and has to
        /// free it with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr MarshalIPAddressPointer(IPAddress address)
        {
            int length;
            return MarshalIPAddress(address, out length);
        }
        /// <summary>
        /// Throws NullReferenceException for a null address, since GetAddressBytes is called on it
        /// directly. length is the address byte count plus 12: 16 for IPv4 and 28 for IPv6.
        /// </summary>
        public static IntPtr MarshalIPAddress(IPAddress address, out int length)
        {
            byte[] bytes = address.GetAddressBytes();
            length = bytes.Length + 12;
            IntPtr memory = Marshal.AllocHGlobal(length);
            // The family is written as the numeric AddressFamily value, 2 for IPv4 and 23 for
            // IPv6, which are exactly the values ReadIPAddress tests.
            WriteInt32At(memory, 0, (int)address.AddressFamily);
            int bytesOffset = 4;
            // IPv6 bytes start at 8 rather than 4. The gap and trailing bytes keep whatever
            // AllocHGlobal returned, because that memory is not zeroed.
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                bytesOffset += 4;
            }
            CopyBytesTo(new IntPtr(memory.ToInt64() + bytesOffset), bytes);
            return memory;
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeNameRecord : NativeStructBase
    {
        /// <summary>
        /// Static offset fields in every layout below are initialized in declaration order, so each
        /// may refer only to fields declared above it; moving a declaration later would make its
        /// dependents read 0.
        /// </summary>
        internal static int NameStartOffset = 0;
        internal static int NameEndOffset = NameStartOffset + 16;

        /// <summary>
        /// StructSize reports the layout size to the base class; each subclass returns its own
        /// computed total.
        /// </summary>
        protected override int StructSize
        {
            get
            {
                return NameEndOffset;
            }
        }

        internal NativeNameRecord(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        internal string Name
        {
            get
            {
                // Reads at most 16 bytes of inline text; how the bytes are decoded and terminated
                // is left to ReadString.
                return ReadString(NameStartOffset, NameEndOffset - NameStartOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeCertificateRecord : NativeStructBase
    {
        /// <summary>
        /// Reading NativeNameRecord.NameEndOffset runs that class's static initializers first, so
        /// both 16-byte names are sized correctly. Example with an 8-byte PointerSize: next 0,
        /// PrimaryName 8, SecondaryName 24, RawValue 40, RecordSize 48.
        /// </summary>
        internal static int NextOffset = 0;
        internal static int PrimaryNameOffset = NextOffset + PointerSize;
        internal static int SecondaryNameOffset = PrimaryNameOffset + NativeNameRecord.NameEndOffset;
        internal static int RawValueOffset = SecondaryNameOffset + NativeNameRecord.NameEndOffset;
        internal static int RecordSize = RawValueOffset + PointerSize;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativeCertificateRecord(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        /// <summary>
        /// Returns null at the end of the chain.
        /// </summary>
        internal NativeCertificateRecord NextRecord
        {
            get
            {
                return WrapCertificateRecord(ReadIntPtr(NextOffset));
            }
        }
        internal NativeNameRecord PrimaryName
        {
            get
            {
                return ReadNameRecord(PrimaryNameOffset);
            }
        }
        internal NativeNameRecord SecondaryName
        {
            get
            {
                return ReadNameRecord(SecondaryNameOffset);
            }
        }
        internal long RawValue
        {
            get
            {
                // Reads a pointer-width integer, so the value's width follows PointerSize.
                return ReadInteger(RawValueOffset, PointerSize);
            }
        }
    }

    /// <exclude/>
    internal class NativeAdapterInfo : NativeStructBase
    {
        /// <summary>
        /// Two 32-bit flags, a next pointer, then a whole NativeCertificateRecord embedded inline,
        /// whose RecordSize sets TotalSize.
        /// </summary>
        internal static int UpFlagOffset = 0;
        internal static int LoopbackFlagOffset = UpFlagOffset + 4;
        internal static int NextOffset = LoopbackFlagOffset + 4;
        internal static int AddressOffset = NextOffset + PointerSize;
        internal static int TotalSize = AddressOffset + NativeCertificateRecord.RecordSize;

        protected override int StructSize
        {
            get
            {
                return TotalSize;
            }
        }

        /// <summary>
        /// Asks for the record of adapter index using a buffer of TotalSize bytes. A result of 111
        /// makes the code allocate the size the call wrote back and retry once. Any non-zero result
        /// after that, including a second 111, throws NativeException carrying the code. This
        /// object owns the resulting buffer.
        /// </summary>
        internal NativeAdapterInfo(int index)
        {
            int size = TotalSize;
            Int32 hr; hr = hr = NativeTraceLibrary.GetPerAdapterInfo(index, BufferPointer, ref size);
            if (hr == 111)
            {
                Allocate(size);
                hr = NativeTraceLibrary.GetPerAdapterInfo(index, BufferPointer, ref size);
            }
            if (hr != 0)
            {
                throw new Native.NativeException(hr);
            }
        }

        internal bool IsUp
        {
            get
            {
                return ReadInt32(UpFlagOffset) != 0;
            }
        }
        internal bool IsLoopback
        {
            get
            {
                return ReadInt32(LoopbackFlagOffset) != 0;
            }
        }
        internal NativeCertificateRecord NextAdapter
        {
            get
            {
                // The linked entry is exposed through the NativeCertificateRecord wrapper; null
                // ends the chain.
                return WrapCertificateRecord(ReadIntPtr(NextOffset));
            }
        }
        internal NativeCertificateRecord PrimaryAddress
        {
            get
            {
                return ReadCertificateRecord(AddressOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeDeviceRecord : NativeStructBase
    {
        //number of ticks between DateTime.MinValue and 1/1/1970
        internal const long UnixEpochTicks = 621355968000000000L;

        /// <summary>
        /// Example of the inline text slots: Name spans LongPathBufferSize + 4 = 260 bytes and
        /// Description spans ServiceNameSize + 4 = 132 bytes, which is why those properties read up
        /// to the next field's offset.
        /// </summary>
        internal static int NextOffset = 0;
        internal static int TypeOffset = NextOffset + PointerSize;
        internal static int NameOffset = TypeOffset + 4;
        internal static int DescriptionOffset = NameOffset + LongPathBufferSize + 4;
        internal static int AddressLengthOffset = DescriptionOffset + ServiceNameSize + 4;
        internal static int AddressOffset = AddressLengthOffset + 4;
        internal static int FlagsOffset = AddressOffset + SmallBufferSize;
        internal static int IndexOffset = FlagsOffset + 4;
        internal static int EnabledOffset = IndexOffset + 4;
        /// <summary>
        /// Each embedded NativeCertificateRecord takes its RecordSize bytes inline, so every offset
        /// from here on depends on that class's layout and on PointerSize.
        /// </summary>
        internal static int NextAddressOffset = EnabledOffset + PointerSize;
        internal static int Ipv4AddressOffset = NextAddressOffset + PointerSize;
        internal static int SecondAddressOffset = Ipv4AddressOffset + NativeCertificateRecord.RecordSize;
        internal static int ThirdAddressOffset = SecondAddressOffset + NativeCertificateRecord.RecordSize;
        internal static int RunningOffset = ThirdAddressOffset + NativeCertificateRecord.RecordSize;
        internal static int GatewayOffset = RunningOffset + PointerSize;
        internal static int DnsOffset = GatewayOffset + NativeCertificateRecord.RecordSize;
        internal static int CreatedOffset = DnsOffset + NativeCertificateRecord.RecordSize;
        internal static int ModifiedOffset = CreatedOffset + PointerSize;
        internal static int RecordSize = ModifiedOffset + PointerSize;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        /// <summary>
        /// Fills one owned buffer with the whole device list. The first record is this object and
        /// later ones are reached through NextDevice as views into the same memory. It uses the
        /// same grow-once retry on 111 as NativeAdapterInfo.
        /// </summary>
        internal NativeDeviceRecord()
        {
            int size = RecordSize;
            Int32 hr; hr = hr = NativeTraceLibrary.GetAdaptersInfo(BufferPointer, ref size);
            if (hr == 111)
            {
                Allocate(size);
                hr = NativeTraceLibrary.GetAdaptersInfo(BufferPointer, ref size);
            }
            if (hr != 0)
            {
                throw new Native.NativeException(hr);
            }
        }

        /// <summary>
        /// The owns argument is not forwarded; false is always passed, so a view made here never
        /// frees memory on Dispose.
        /// </summary>
        internal NativeDeviceRecord(bool owns, IntPtr handle)
            : base(false, handle)
        {
        }

        internal NativeDeviceRecord NextDevice
        {
            get
            {
                return WrapDeviceRecord(ReadIntPtr(NextOffset));
            }
        }
        internal int DeviceType
        {
            get
            {
                return ReadInt32(TypeOffset);
            }
        }
        internal string Name
        {
            get
            {
                return ReadString(NameOffset, DescriptionOffset - NameOffset);
            }
        }
        internal string Description
        {
            get
            {
                return ReadString(DescriptionOffset, AddressLengthOffset - DescriptionOffset);
            }
        }
        internal int AddressLength
        {
            get
            {
                // Clamped to SmallBufferSize so Address never reads past the 8-byte address slot:
                // a stored length of 6 yields 6 bytes, while 20 yields 8.
                return Math.Min(SmallBufferSize, ReadInt32(AddressLengthOffset));
            }
        }
        internal byte[] Address
        {
            get
            {
                return ReadBytes(AddressOffset, AddressLength);
            }
        }
        internal int Flags
        {
            get
            {
                return ReadInt32(FlagsOffset);
            }
        }
        internal int Index
        {
            get
            {
                return ReadInt32(IndexOffset);
            }
        }
        internal bool IsEnabled
        {
            get
            {
                return ReadInt32(EnabledOffset) != 0;
            }
        }
        internal NativeCertificateRecord NextAddress
        {
            get
            {
                return WrapCertificateRecord(ReadIntPtr(NextAddressOffset));
            }
        }
        internal NativeCertificateRecord FirstAddress
        {
            get
            {
                return ReadCertificateRecord(Ipv4AddressOffset);
            }
        }
        internal NativeCertificateRecord SecondAddress
        {
            get
            {
                return ReadCertificateRecord(SecondAddressOffset);
            }
        }
        internal NativeCertificateRecord ThirdAddress
        {
            get
            {
                return ReadCertificateRecord(ThirdAddressOffset);
            }
        }
        internal bool IsRunning
        {
            get
            {
                return ReadInt32(RunningOffset) != 0;
            }
        }
        internal NativeCertificateRecord GatewayAddress
        {
            get
            {
                return ReadCertificateRecord(GatewayOffset);
            }
        }
        internal NativeCertificateRecord DnsAddress
        {
            get
            {
                return ReadCertificateRecord(DnsOffset);
            }
        }
        internal DateTime CreatedAt
        {
            get
            {
                // The stored value is taken as seconds since the Unix epoch: 10,000,000 ticks per
                // second are added to the epoch tick count, and ToLocalTime treats the resulting
                // Unspecified value as UTC. Example: 86,400 adds 864,000,000,000 ticks, one day
                // after the epoch. Only 32 bits of the pointer-width slot are read.
                return new DateTime(UnixEpochTicks + (long)ReadInt32(CreatedOffset) * 10000000L).ToLocalTime();
            }
        }
        internal DateTime ModifiedAt
        {
            get
            {
                return new DateTime(UnixEpochTicks + (long)ReadInt32(ModifiedOffset) * 10000000L).ToLocalTime();
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeNetworkInfo : NativeStructBase
    {
        /// <summary>
        /// Pointer-width fields make every offset after NextInfoOffset differ between 32-bit and
        /// 64-bit processes; these values are computed at type initialization, not fixed.
        /// </summary>
        internal static int IndexOffset = 0;
        internal static int MtuOffset = IndexOffset + 4;
        internal static int NextInfoOffset = MtuOffset + 4;
        internal static int DescriptionOffset = NextInfoOffset + PointerSize;
        internal static int StatisticsOffset = DescriptionOffset + PointerSize;
        internal static int NeighborOffset = StatisticsOffset + PointerSize;
        internal static int GatewayOffset = NeighborOffset + PointerSize;
        internal static int UnicastOffset = GatewayOffset + PointerSize;
        internal static int HostNameOffset = UnicastOffset + PointerSize;
        internal static int DomainNameOffset = HostNameOffset + PointerSize;
        internal static int ServiceNameOffset = DomainNameOffset + PointerSize;
        internal static int MacAddressOffset = ServiceNameOffset + PointerSize;
        internal static int SpeedOffset = MacAddressOffset + 8;
        internal static int StatusOffset = SpeedOffset + 4;
        internal static int HopsOffset = StatusOffset + 4;
        internal static int ProtocolOffset = HopsOffset + 4;
        internal static int FamilyOffset = ProtocolOffset + 4;
        internal static int WordsOffset = FamilyOffset + 4;
        /// <summary>
        /// A 64-byte block follows the EntryCount word before the next pointer.
        /// </summary>
        internal static int ReservedBlockOffset = WordsOffset + 4;
        internal static int NextPrefixOffset = ReservedBlockOffset + 64;
        internal static int ReceiveBytesOffset = NextPrefixOffset + PointerSize;
        internal static int TransmitBytesOffset = ReceiveBytesOffset + 8;
        internal static int LastUnicastOffset = TransmitBytesOffset + 8;
        internal static int LastMulticastOffset = LastUnicastOffset + PointerSize;
        internal static int GatewayCountOffset = LastMulticastOffset + PointerSize;
        internal static int ErrorCountOffset = GatewayCountOffset + 4;
        internal static int DropCountOffset = ErrorCountOffset + 4;
        internal static int LocalAddressOffset = DropCountOffset + 8;
        /// <summary>
        /// Skips two pointer widths because LocalAddressOffset holds the pointer-and-length pair
        /// read by ReadIPAddress.
        /// </summary>
        internal static int ModeOffset = LocalAddressOffset + PointerSize + PointerSize;
        internal static int PriorityOffset = ModeOffset + PointerSize;
        internal static int ScopeOffset = PriorityOffset + PointerSize;
        internal static int LifetimeOffset = ScopeOffset + 4;
        internal static int FlagsOffset = LifetimeOffset + PointerSize;
        internal static int TrailerOffset = FlagsOffset + 4;
        internal static int ExtendedNameOffset = TrailerOffset + PointerSize + 4;
        /// <summary>
        /// Adds the literal 130 while ExtendedNameSize states the same width separately, so the two
        /// must change together.
        /// </summary>
        internal static int ExtendedFieldOffset = ExtendedNameOffset + 130;
        internal static int ReservedTailOffset = ExtendedFieldOffset + 4;
        internal static int ReservedTwoOffset = ReservedTailOffset + 4;
        internal static int RecordSize = ReservedTwoOffset + PointerSize;

        internal const int ExtendedNameSize = 130;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        /// <summary>
        /// Evaluated per instance from the running OS: true only when the major version is above 5
        /// and the platform is not WinCE. When false, every getter from ReceiveBytes onward returns
        /// 0 or null without reading the buffer.
        /// </summary>
        private bool hasExtendedFields = (Environment.OSVersion.Version.Major > 5 && !(Environment.OSVersion.Platform == PlatformID.WinCE));

        internal NativeNetworkInfo()
        {
            // Fills an owned buffer with the adapter address list; the arguments 0 and 208 are
            // passed unchanged on both attempts. size is unsigned here and cast to int for
            // Allocate, with the same grow-once retry on 111.
            uint size = (uint)RecordSize;
            Int32 hr; hr = hr = (int)NativeTraceLibrary.GetAdaptersAddresses(0u, 208u, IntPtr.Zero, BufferPointer, ref size);
            if (hr == 111)
            {
                Allocate((int)size);
                hr = (int)NativeTraceLibrary.GetAdaptersAddresses(0u, 208u, IntPtr.Zero, BufferPointer, ref size);
            }
            if (hr != 0)
            {
                throw new Native.NativeException(hr);
            }
        }

        /// <summary>
        /// The owns argument is not forwarded; false is always passed, so a view made here never
        /// frees memory on Dispose.
        /// </summary>
        internal NativeNetworkInfo(bool owns, IntPtr handle)
            : base(false, handle)
        {
        }

        internal int Index
        {
            get
            {
                return ReadInt32(IndexOffset);
            }
        }
        internal int Mtu
        {
            get
            {
                return ReadInt32(MtuOffset);
            }
        }
        internal NativeNetworkInfo NextInfo
        {
            get
            {
                return WrapNetworkInfo(ReadIntPtr(NextInfoOffset));
            }
        }
        internal string Description
        {
            get
            {
                // These string fields hold pointers rather than inline text. Description goes
                // through ReadStringPointer, while HostName, DomainName and ServiceName go through
                // ReadUnicodeStringPointer, so the two groups are decoded differently.
                return ReadStringPointer(DescriptionOffset);
            }
        }
        internal NativeInterfaceStats Statistics
        {
            get
            {
                return WrapInterfaceStats(ReadIntPtr(StatisticsOffset));
            }
        }
        internal NativeNeighborEntry FirstNeighbor
        {
            get
            {
                return WrapNeighborEntry(ReadIntPtr(NeighborOffset));
            }
        }
        internal NativeGatewayEntry FirstGateway
        {
            get
            {
                return WrapGatewayEntry(ReadIntPtr(GatewayOffset));
            }
        }
        internal NativeUnicastEntry FirstUnicast
        {
            get
            {
                return WrapUnicastEntry(ReadIntPtr(UnicastOffset));
            }
        }
        internal string HostName
        {
            get
            {
                return ReadUnicodeStringPointer(HostNameOffset);
            }
        }
        internal string DomainName
        {
            get
            {
                return ReadUnicodeStringPointer(DomainNameOffset);
            }
        }
        internal string ServiceName
        {
            get
            {
                return ReadUnicodeStringPointer(ServiceNameOffset);
            }
        }
        internal byte[] MacAddress
        {
            get
            {
                // Always returns the full 8-byte slot before SpeedOffset, however many of those
                // bytes are meaningful.
                return ReadBytes(MacAddressOffset, 8);
            }
        }
        internal int LinkSpeed
        {
            get
            {
                return ReadInt32(SpeedOffset);
            }
        }
        internal int OperState
        {
            get
            {
                return ReadInt32(StatusOffset);
            }
        }
        internal int Hops
        {
            get
            {
                return ReadInt32(HopsOffset);
            }
        }
        internal int Protocol
        {
            get
            {
                return ReadInt32(ProtocolOffset);
            }
        }
        internal NativeRecordKind Family
        {
            get
            {
                // The raw value is cast to the enum with no check that it names a defined member.
                return (NativeRecordKind)ReadInt32(FamilyOffset);
            }
        }
        internal int EntryCount
        {
            get
            {
                return ReadInt32(WordsOffset);
            }
        }
        internal int[] RawWords
        {
            get
            {
                // Sixteen 32-bit reads covering 64 bytes from WordsOffset: words[0] equals
                // EntryCount and the rest cover the first 60 bytes of the reserved block.
                int[] words = new int[16];
                for (int i = 0; i < 16; i++)
                {
                    words[i] = ReadInt32(WordsOffset + i * 4);
                }
                return words;
            }
        }
        internal NativePrefixEntry NextPrefix
        {
            get
            {
                return WrapPrefixEntry(ReadIntPtr(NextPrefixOffset));
            }
        }
        internal long ReceiveBytes
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInteger(ReceiveBytesOffset, 8);
                }
                return 0L;
            }
        }
        internal long TransmitBytes
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInteger(TransmitBytesOffset, 8);
                }
                return 0L;
            }
        }
        internal NativeUnicastEntry LastUnicast
        {
            get
            {
                if (hasExtendedFields)
                {
                    return WrapUnicastEntry(ReadIntPtr(LastUnicastOffset));
                }
                return null;
            }
        }
        internal NativeUnicastEntry LastMulticast
        {
            get
            {
                if (hasExtendedFields)
                {
                    return WrapUnicastEntry(ReadIntPtr(LastMulticastOffset));
                }
                return null;
            }
        }
        internal int GatewayCount
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInt32(GatewayCountOffset);
                }
                return 0;
            }
        }
        internal int ErrorCount
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInt32(ErrorCountOffset);
                }
                return 0;
            }
        }
        internal int DropCount
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInt32(DropCountOffset);
                }
                return 0;
            }
        }
        /// <summary>
        /// Returns null both when extended fields are off and when ReadIPAddress finds a zero
        /// pointer or an unrecognised family.
        /// </summary>
        internal IPAddress LocalAddress
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadIPAddress(LocalAddressOffset);
                }
                return null;
            }
        }
        internal int Mode
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInt32(ModeOffset);
                }
                return 0;
            }
        }
        internal int Priority
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInt32(PriorityOffset);
                }
                return 0;
            }
        }
        internal NativeEventScope Scope
        {
            get
            {
                if (hasExtendedFields)
                {
                    // When extended fields are off, the enum's zero value is returned.
                    return (NativeEventScope)ReadInt32(ScopeOffset);
                }
                return (NativeEventScope)0;
            }
        }
        internal int Lifetime
        {
            get
            {
                if (hasExtendedFields)
                {
                    return ReadInt32(LifetimeOffset);
                }
                return 0;
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeInterfaceStats : NativeStructBase
    {
        internal static int ErrorCountOffset = 0;
        internal static int DropCountOffset = ErrorCountOffset + 4;
        internal static int NextStatsOffset = DropCountOffset + 4;
        internal static int PeerAddressOffset = NextStatsOffset + PointerSize;
        /// <summary>
        /// Skips the pointer-and-length pair that PeerAddress reads through ReadIPAddress.
        /// </summary>
        internal static int LinkTypeOffset = PeerAddressOffset + PointerSize + PointerSize;
        internal static int AddressTypeOffset = LinkTypeOffset + 4;
        internal static int StateOffset = AddressTypeOffset + 4;
        internal static int PacketsInOffset = StateOffset + 4;
        internal static int PacketsOutOffset = PacketsInOffset + 4;
        internal static int BytesTotalOffset = PacketsOutOffset + 4;
        internal static int ChecksumOffset = BytesTotalOffset + 4;
        internal static int RecordSize = ChecksumOffset + 4;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativeInterfaceStats(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        internal int ErrorCount
        {
            get
            {
                return ReadInt32(ErrorCountOffset);
            }
        }
        internal int DropCount
        {
            get
            {
                return ReadInt32(DropCountOffset);
            }
        }
        internal NativeInterfaceStats NextStats
        {
            get
            {
                return WrapInterfaceStats(ReadIntPtr(NextStatsOffset));
            }
        }
        internal IPAddress PeerAddress
        {
            get
            {
                return ReadIPAddress(PeerAddressOffset);
            }
        }
        internal NativeAddressFamily LinkType
        {
            get
            {
                return (NativeAddressFamily)ReadInt32(LinkTypeOffset);
            }
        }
        internal NativeAddressType AddressType
        {
            get
            {
                return (NativeAddressType)ReadInt32(AddressTypeOffset);
            }
        }
        internal NativeConnectionState State
        {
            get
            {
                return (NativeConnectionState)ReadInt32(StateOffset);
            }
        }
        /// <summary>
        /// Each counter is read from a 4-byte slot and widened to ulong.
        /// </summary>
        internal ulong PacketsIn
        {
            get
            {
                return (ulong)ReadInteger(PacketsInOffset, 4);
            }
        }
        internal ulong PacketsOut
        {
            get
            {
                return (ulong)ReadInteger(PacketsOutOffset, 4);
            }
        }
        internal ulong BytesTotal
        {
            get
            {
                return (ulong)ReadInteger(BytesTotalOffset, 4);
            }
        }
        internal uint Checksum
        {
            get
            {
                return ReadUInt32(ChecksumOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeNeighborEntry : NativeStructBase
    {
        internal static int StateOffset = 0;
        internal static int FlagsOffset = StateOffset + 4;
        internal static int NextOffset = FlagsOffset + 4;
        internal static int AddressOffset = NextOffset + PointerSize;
        /// <summary>
        /// RecordSize reserves two pointer widths for the address pair read by ReadIPAddress.
        /// </summary>
        internal static int RecordSize = AddressOffset + PointerSize + PointerSize;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativeNeighborEntry(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        /// <summary>
        /// Reads 8 bytes from offset 0, spanning both the State word and the Flags word; State
        /// reads only the first 4.
        /// </summary>
        internal long LastSeen
        {
            get
            {
                return ReadInteger(StateOffset, 8);
            }
        }
        internal int State
        {
            get
            {
                return ReadInt32(StateOffset);
            }
        }
        internal NativeNeighborEntry NextNeighbor
        {
            get
            {
                return WrapNeighborEntry(ReadIntPtr(NextOffset));
            }
        }
        internal IPAddress Address
        {
            get
            {
                return ReadIPAddress(AddressOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeGatewayEntry : NativeStructBase
    {
        internal static int MetricOffset = 0;
        internal static int FlagsOffset = MetricOffset + 4;
        internal static int NextOffset = FlagsOffset + 4;
        internal static int GatewayAddressOffset = NextOffset + PointerSize;
        /// <summary>
        /// RecordSize reserves two pointer widths for the gateway's address pair.
        /// </summary>
        internal static int RecordSize = GatewayAddressOffset + PointerSize + PointerSize;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativeGatewayEntry(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        internal long Lifetime
        {
            get
            {
                // Reads 8 bytes from offset 0, spanning the Metric and Flags words; Metric reads
                // only the first 4.
                return ReadInteger(MetricOffset, 8);
            }
        }
        internal int Metric
        {
            get
            {
                return ReadInt32(MetricOffset);
            }
        }
        internal NativeGatewayEntry NextGateway
        {
            get
            {
                return WrapGatewayEntry(ReadIntPtr(NextOffset));
            }
        }
        internal IPAddress GatewayAddress
        {
            get
            {
                return ReadIPAddress(GatewayAddressOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeUnicastEntry : NativeStructBase
    {
        internal static int LifetimeOffset = 0;
        internal static int FlagsOffset = LifetimeOffset + 4;
        internal static int NextOffset = FlagsOffset + 4;
        internal static int AddressOffset = NextOffset + PointerSize;
        /// <summary>
        /// RecordSize reserves two pointer widths for the address pair read by ReadIPAddress.
        /// </summary>
        internal static int RecordSize = AddressOffset + PointerSize + PointerSize;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativeUnicastEntry(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        internal long ValidLifetime
        {
            get
            {
                // ValidLifetime and PrefixLength both start at offset 0: this reads 8 bytes
                // spanning the Flags slot, while PrefixLength reads only 4.
                return ReadInteger(LifetimeOffset, 8);
            }
        }
        internal int PrefixLength
        {
            get
            {
                return ReadInt32(LifetimeOffset);
            }
        }
        internal NativeUnicastEntry NextUnicast
        {
            get
            {
                return WrapUnicastEntry(ReadIntPtr(NextOffset));
            }
        }
        internal IPAddress Address
        {
            get
            {
                return ReadIPAddress(AddressOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativePrefixEntry : NativeStructBase
    {
        internal static int LifetimeOffset = 0;
        internal static int PrefixLengthOffset = LifetimeOffset + 4;
        internal static int NextOffset = PrefixLengthOffset + 4;
        internal static int PrefixOffset = NextOffset + PointerSize;
        /// <summary>
        /// FlagsOffset lies two pointer widths past PrefixOffset because the prefix is stored as
        /// the pointer-and-length pair that ReadIPAddress reads.
        /// </summary>
        internal static int FlagsOffset = PrefixOffset + PointerSize + PointerSize;
        internal static int RecordSize = FlagsOffset + 4;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativePrefixEntry(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        /// <summary>
        /// An 8-byte read at offset 0 that also spans PrefixLengthOffset. PrefixLength reads from
        /// PrefixLengthOffset.
        /// </summary>
        internal long Lifetime
        {
            get
            {
                return ReadInteger(LifetimeOffset, 8);
            }
        }
        internal int PrefixLength
        {
            get
            {
                return ReadInt32(PrefixLengthOffset);
            }
        }
        internal NativePrefixEntry NextPrefix
        {
            get
            {
                return WrapPrefixEntry(ReadIntPtr(NextOffset));
            }
        }
        internal IPAddress Prefix
        {
            get
            {
                return ReadIPAddress(PrefixOffset);
            }
        }
        internal int Flags
        {
            get
            {
                return ReadInt32(FlagsOffset);
            }
        }
    }

    /// <exclude/>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal class NativeDomainEntry : NativeStructBase
    {
        /// <summary>
        /// The domain name is a 256-byte inline buffer after the next pointer, so RecordSize is
        /// PointerSize + 256, for example 264 with 8-byte pointers.
        /// </summary>
        private const int DomainNameLength = 256;
        internal static int NextOffset = 0;
        internal static int DomainNameOffset = NextOffset + PointerSize;
        internal static int RecordSize = DomainNameOffset + DomainNameLength;

        protected override int StructSize
        {
            get
            {
                return RecordSize;
            }
        }

        internal NativeDomainEntry(bool owns, IntPtr handle)
            : base(owns, handle)
        {
        }

        internal NativeDomainEntry NextDomain
        {
            get
            {
                // Returns null at the end of the chain.
                return WrapDomainEntry(ReadIntPtr(NextOffset));
            }
        }
        internal string DomainName
        {
            get
            {
                return ReadString(DomainNameOffset, DomainNameLength);
            }
        }
    }
}
