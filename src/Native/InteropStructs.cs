#pragma warning disable 0414, 0219
namespace Native {
	/// <summary>
	/// Pack=1 removes padding, so the marshaled form is 2 + 4 + 16 + 4 = 26 bytes with Length at
	/// offset 2. Under default packing Length would move to offset 4 and the size would become 28,
	/// so native code would read the wrong offsets.
	/// </summary>
	[global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct PackedHeader {
		
		public short Flags;
		
		public int Length;
		
		/// <summary>
		/// ByValArray inlines exactly 16 bytes in the native copy, while the managed Payload is a
		/// separate heap array referenced from the struct.
		/// </summary>
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=16)]
		public byte[] Payload;
		
		public uint Checksum;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct ResourceHandles {
		
		public uint FirstId;
		
		public uint SecondId;
		
		/// <summary>
		/// HandleValue is pointer-sized and starts at offset 8, so the struct is 12 bytes in a
		/// 32-bit process and 16 bytes in a 64-bit one.
		/// </summary>
		public global::System.IntPtr HandleValue;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct CertStoreSource {
		
		public int Size;
		
		/// <summary>
		/// On 64-bit the pointer aligns to 8, so 4 padding bytes follow Size and the struct is 16
		/// bytes; on 32-bit it is 8 bytes.
		/// </summary>
		public global::System.IntPtr Pointer;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct CounterSet {
		
		public int FirstCount;
		
		public int SecondCount;
		
		public int ThirdCount;
		
		public int FourthCount;
		
		public int FifthCount;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct BufferDescriptor {
		
		public int Offset;
		
		public uint Capacity;
		
		/// <summary>
		/// Data can only be read or written inside an unsafe context, and nothing in the struct
		/// ties Offset or Capacity to the memory Data points at.
		/// </summary>
		public unsafe byte* Data;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct EightByteBlock {
		
		public byte Octet1;
		
		public byte Octet2;
		
		public byte Octet3;
		
		public byte Octet4;
		
		public byte Octet5;
		
		public byte Octet6;
		
		public byte Octet7;
		
		public byte Octet8;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct UIntPair {
		
		public uint Low;
		
		public uint High;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct ByteArrayBundle {
		
		public uint Count;
		
		public byte[] Header;
		
		public byte[] Body;
		
		public byte[] Footer;
		
		public byte[] Signature;
		
		public byte[] Nonce;
		
		public byte[] Trailer;
		
		public byte[] Extra;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum RasDialOptions {
		
		RDEOPT_UsePrefixSuffix = 1,
		
		RDEOPT_PausedStates = 2,
		
		RDEOPT_IgnoreModemSpeaker = 4,
		
		RDEOPT_SetModemSpeaker = 8,
		
		RDEOPT_IgnoreSoftwareCompression = 16,
		
		RDEOPT_SetSoftwareCompression = 32,
		
		RDEOPT_DisableConnectedUI = 64,
		
		RDEOPT_DisableReconnectUI = 128,
		
		RDEOPT_DisableReconnect = 256,
		
		RDEOPT_NoUser = 512,
		
		RDEOPT_PauseOnScript = 1024,
		
		RDEOPT_Router = 2048,
		
		RDEOPT_CustomDial = 4096,
		
		RDEOPT_UseCustomScripting = 8192,
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum RasNetworkProtocols {
		
		RASNP_NetBEUI = 1,
		
		RASNP_Ipx = 2,
		
		RASNP_Ip = 4,
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal struct InterfaceReference {
		
		/// <summary>
		/// A delegate field is marshaled as a native function pointer. The delegate must stay
		/// reachable from managed code for as long as native code may call it, or the garbage
		/// collector can reclaim it.
		/// </summary>
		public global::Native.CryptoNative.EncryptCallback Target;
		
		public global::System.IntPtr Cookie;
	}
}
namespace App.Security {
	internal struct LengthPrefixedList {
		
		public uint Length;
		
		/// <summary>
		/// Length precedes the pointer, so on 64-bit 4 padding bytes put Items at offset 8 and the
		/// struct is 16 bytes; on 32-bit it is 8 bytes.
		/// </summary>
		public unsafe sbyte** Items;
	}
	
	internal struct AdapterEntry {
		
		public int Index;
		
		public unsafe global::Native.Entry* Descriptor;
		
		public global::Native.Pair Address;
		
		public global::System.IntPtr Context;
		
		public unsafe global::App.Security.LengthPrefixedList* FirstList;
		
		public unsafe global::App.Security.LengthPrefixedList* SecondList;
		
		/// <summary>
		/// Name is a char*, meaning two-byte UTF-16 units, unlike the sbyte* items reached through
		/// LengthPrefixedList.
		/// </summary>
		public unsafe char* Name;
	}
	
	/// <summary>
	/// Size=512 fixes the struct at 512 bytes. The declared fields use under 50 of them on 64-bit,
	/// and the rest is trailing padding.
	/// </summary>
	[global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size=512)]
	internal struct FixedRecord512 {
		
		public unsafe char* Title;
		
		public unsafe char* Description;
		
		public uint Flags;
		
		public uint Mask;
		
		public uint Reserved;
		
		public unsafe void* Buffer;
		
		public uint Size;
	}
	
	internal struct AdapterTable {
		
		public uint Count;
		
		public uint Capacity;
		
		public unsafe global::Native.Entry** Entries;
		
		public unsafe void* Handle;
		
		public uint Version;
		
		public unsafe void** Slots;
		
		public uint Generation;
		
		public unsafe uint* Indexes;
		
		/// <summary>
		/// Head and Tail are signed here but unsigned in NeighborTable, so copying between the two
		/// needs a cast. An unchecked cast turns -1 into 4294967295.
		/// </summary>
		public int Head;
		
		public int Tail;
		
		public int State;
		
		public uint Mark;
		
		public uint Stamp;
		
		public uint Limit;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum DuplicateAddressState {
		
		IpDadStateInvalid = 0,
		
		IpDadStateTentative = 1,
		
		IpDadStateDuplicate = 2,
		
		IpDadStateDeprecated = 3,
		
		IpDadStatePreferred = 4,
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum ErrorCode {
		
		ERROR_SUCCESS = 0,
		
		ERROR_NOT_ENOUGH_MEMORY = 8,
		
		ERROR_GEN_FAILURE = 31,
		
		ERROR_BUFFER_OVERFLOW = 111,
		
		ERROR_INSUFFICIENT_BUFFER = 122,
		
		ERROR_MOD_NOT_FOUND = 126,
	}
	
	internal struct TableRow {
		
		public int Id;
		
		public global::Native.Pair Key;
		
		public int Rank;
		
		public unsafe global::App.Security.AdapterTableRow** Rows;
	}
	
	internal struct PointerRecord {
		
		internal unsafe byte* Bytes;
		
		internal int ByteCount;
		
		internal unsafe global::Native.CertStoreSource* Sized;
	}
	
	internal struct OffsetPair {
		
		internal int Offset;
		
		internal int Length;
	}
	
	internal struct NetworkRecord {
		
		public int Kind;
		
		public unsafe sbyte* Name;
		
		public unsafe char* Label;
		
		public int Priority;
		
		public int Weight;
		
		public global::Native.CertStoreSource Pointer;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum SuffixOrigin {
		
		IpSuffixOriginOther = 0,
		
		IpSuffixOriginManual = 1,
		
		IpSuffixOriginWellKnown = 2,
		
		IpSuffixOriginDhcp = 3,
		
		IpSuffixOriginLinkLayerAddress = 4,
		
		IpSuffixOriginRandom = 5,
		
		IpSuffixOriginUnchanged = 16,
	}
	
	internal struct ContextHandle {
		
		public int Major;
		
		public int Minor;
		
		public unsafe void* Context;
	}
	
	internal struct PrefixEntry {
		
		public uint Lifetime;
		
		public global::App.Security.LengthPrefixedList Prefix;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum PrefixOrigin {
		
		IpPrefixOriginOther = 0,
		
		IpPrefixOriginManual = 1,
		
		IpPrefixOriginWellKnown = 2,
		
		IpPrefixOriginDhcp = 3,
		
		IpPrefixOriginRouterAdvertisement = 4,
		
		IpPrefixOriginUnchanged = 16,
	}
	
	internal struct InterfaceRow {
		
		internal int Index;
		
		internal int Type;
		
		internal global::System.IntPtr Luid;
		
		internal global::Native.ByteRange Info;
		
		internal unsafe void* Extra;
		
		internal int Mtu;
		
		internal int Metric;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum TunnelType {
		
		TUNNEL_TYPE_NONE = 0,
		
		TUNNEL_TYPE_OTHER = 1,
		
		TUNNEL_TYPE_DIRECT = 2,
		
		TUNNEL_TYPE_6TO4 = 11,
		
		TUNNEL_TYPE_ISATAP = 13,
		
		TUNNEL_TYPE_TEREDO = 14,
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum InterfaceType {
		
		MIB_IF_TYPE_OTHER = 1,
		
		MIB_IF_TYPE_ETHERNET = 6,
		
		MIB_IF_TYPE_TOKENRING = 9,
		
		MIB_IF_TYPE_FDDI = 15,
		
		MIB_IF_TYPE_PPP = 23,
		
		MIB_IF_TYPE_LOOPBACK = 24,
		
		MIB_IF_TYPE_SLIP = 28,
	}
	
	/// <summary>
	/// Each LPWStr string is marshaled as a pointer to a null-terminated UTF-16 copy, so the struct
	/// is not blittable. Identifier is an inline 16-byte Guid placed between pointer fields.
	/// </summary>
	internal struct AdapterInfo {
		
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string Name;
		
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string Description;
		
		public uint AddressLength;
		
		public global::System.Guid Identifier;
		
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string Address;
		
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string Gateway;
		
		public uint DhcpIndex;
		
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string PrimaryWins;
		
		[global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string SecondaryWins;
	}
	
	internal struct PointerPair {
		
		public global::System.IntPtr First;
		
		public global::System.IntPtr Second;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum ConnectionType {
		
		NET_IF_CONNECTION_DEDICATED = 1,
		
		NET_IF_CONNECTION_PASSIVE = 2,
		
		NET_IF_CONNECTION_DEMAND = 3,
		
		NET_IF_CONNECTION_MAXIMUM = 4,
	}
	
	internal struct HandleTable {
		
		internal int Count;
		
		internal int Capacity;
		
		internal int Flags;
		
		internal unsafe void** Handles;
	}
	
	internal struct PrefixTableRow {
		
		public int Order;
		
		public global::App.Security.PrefixEntry Entry;
	}
	
	internal struct StringFieldSet {
		
		public unsafe char* First;
		
		public int FirstLength;
		
		public unsafe char* Second;
		
		public int SecondLength;
		
		public unsafe char* Third;
		
		public int ThirdLength;
		
		public int Reserved;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum AdapterLimits {
		
		MAX_ADAPTER_DESCRIPTION_LENGTH = 128,
		
		MAX_ADAPTER_NAME_LENGTH = 256,
		
		MAX_ADAPTER_ADDRESS_LENGTH = 8,
		
		DEFAULT_MINIMUM_ENTITIES = 32,
		
		MAX_HOSTNAME_LEN = 128,
		
		MAX_DOMAIN_NAME_LEN = 128,
		
		MAX_SCOPE_ID_LEN = 256,
		
		MAX_ADAPTER_NAME = 128,
	}
	
	internal struct HandleHolder {
		
		public global::System.IntPtr Handle;
	}
	
	internal struct AdapterTableRow {
		
		public int Index;
		
		public global::Native.Pair Address;
		
		public int Count;
		
		public unsafe global::App.Security.AdapterEntry** Adapters;
		
		public unsafe void* Context;
	}
	
	internal struct RouteRecord {
		
		public uint Metric;
		
		public unsafe global::App.Security.HopRecord* Hop;
		
		public uint Destination;
		
		public uint Mask;
		
		public global::System.IntPtr Gateway;
		
		public uint Age;
	}
	
	internal struct NeighborTable {
		
		public uint Count;
		
		public uint Capacity;
		
		public uint Flags;
		
		public unsafe global::Native.Entry** Entries;
		
		public unsafe void* Handle;
		
		public uint Version;
		
		public unsafe void** Slots;
		
		public uint Generation;
		
		public uint Head;
		
		public uint Tail;
		
		public unsafe global::App.Security.RouteRecord* Route;
	}
	
	internal struct LabelRecord {
		
		public int Kind;
		
		public uint Length;
		
		public uint Scope;
		
		public unsafe char* Text;
	}
	
	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
	internal enum IfType {
		
		IF_TYPE_OTHER = 1,
		
		IF_TYPE_ETHERNET_CSMACD = 6,
		
		IF_TYPE_ISO88025_TOKENRING = 9,
		
		IF_TYPE_PPP = 23,
		
		IF_TYPE_SOFTWARE_LOOPBACK = 24,
		
		IF_TYPE_ATM = 37,
		
		IF_TYPE_IEEE80211 = 71,
		
		IF_TYPE_TUNNEL = 131,
		
		IF_TYPE_IEEE1394 = 144,
	}
	
	/// <summary>
	/// On 64-bit, Handle aligns to 8 after the 4-byte Size, giving 16 bytes. This is the same shape
	/// as CertStoreSource but with an unsigned size.
	/// </summary>
	internal struct SizedHandle {
		
		public uint Size;
		
		public global::System.IntPtr Handle;
	}
}
