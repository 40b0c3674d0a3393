/*
 * Resolves network service entries by name or by port through Winsock, bracketing each lookup with
 * its own WSAStartup and WSACleanup so no Winsock state outlives a call. WsaData lays out the
 * startup structure by computed byte offsets in a native buffer handed to WSAStartup. Each lookup
 * copies the native record into a DeviceEntry and converts its Kind field from network to host
 * byte order. A failed lookup returns a default entry, while a failed startup throws
 * Win32Exception.
 */
namespace App.Security
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class WsaData : Native.NativeHandleBase
    {
        /// <summary>
        /// BufferSize reports the TotalSize computed from the offset chain below.
        /// </summary>
        protected override int BufferSize
        {
            get { return TotalSize; }
        }

        internal short Version
        {
            get { return ReadInt16(VersionOffset); }
            set { WriteInt16(VersionOffset, value); }
        }

        internal short HighVersion
        {
            get { return ReadInt16(HighVersionOffset); }
            set { WriteInt16(HighVersionOffset, value); }
        }

        internal string Description
        {
            get { return ReadString(DescriptionOffset, StringEncoding); }
            set { WriteString(DescriptionOffset, value, StringEncoding); }
        }

        internal string SystemStatus
        {
            get { return ReadString(SystemStatusOffset, StringEncoding); }
            set { WriteString(SystemStatusOffset, value, StringEncoding); }
        }

        internal short MaxSockets
        {
            get { return ReadInt16(MaxSocketsOffset); }
            set { WriteInt16(MaxSocketsOffset, value); }
        }

        internal short MaxUdpDatagram
        {
            get { return ReadInt16(MaxUdpDatagramOffset); }
            set { WriteInt16(MaxUdpDatagramOffset, value); }
        }

        internal IntPtr VendorInfo
        {
            get { return ReadIntPtr(VendorInfoOffset); }
            set { WriteIntPtr(VendorInfoOffset, value); }
        }

        public WsaData()
        {
        }

        /// <summary>
        /// Static fields initialize in textual order and each offset reads the one before it, so
        /// reordering these declarations would read zero. With a CharSize of 1, Description starts
        /// at 4, SystemStatus at 261, MaxSockets at 518, MaxUdpDatagram at 520 and VendorInfo at
        /// 522.
        /// </summary>
        private static int VersionOffset = 0;
        private static int HighVersionOffset = VersionOffset + 2;
        private static int DescriptionOffset = HighVersionOffset + 2;
        /// <summary>
        /// Each text field reserves 257 characters.
        /// </summary>
        private static int SystemStatusOffset = DescriptionOffset + Native.NativeHandleBase.CharSize * 257;
        private static int MaxSocketsOffset = SystemStatusOffset + Native.NativeHandleBase.CharSize * 257;
        private static int MaxUdpDatagramOffset = MaxSocketsOffset + 2;
        private static int VendorInfoOffset = MaxUdpDatagramOffset + 2;
        private static int TotalSize = VendorInfoOffset + Native.NativeHandleBase.PointerSize;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class ServiceLookup
    {
        // Constants
        private const string EmptyText = "";

        /// <summary>
        /// No CharSet is given, so string arguments on these imports marshal as ANSI.
        /// </summary>
        [DllImport("Ws2_32.dll", EntryPoint="WSAStartup")]
        private static extern int WSAStartup(
            ushort versionRequested,
            IntPtr data);

        [DllImport("Ws2_32.dll", EntryPoint="WSACleanup")]
        private static extern int WSACleanup();

        [DllImport("Ws2_32.dll", EntryPoint="getservbyname")]
        private static extern IntPtr GetServiceByName(
            string name,
            string protocol);

        /// <summary>
        /// The port must already be in network byte order.
        /// </summary>
        [DllImport("Ws2_32.dll", EntryPoint="getservbyport")]
        private static extern IntPtr GetServiceByPort(
            short port,
            string protocol);

        [DllImport("Ws2_32.dll", EntryPoint="WSAGetLastError")]
        private static extern int WSAGetLastError();

        // Helpers

        internal static Native.DeviceEntry LookupServiceByName([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string protocol)
        {
            // The 257 passed to WSAStartup is 0x0101, version 1.1 in its low-byte-major,
            // high-byte-minor encoding; a startup failure throws before the try, so no cleanup is
            // attempted for it.
            WsaData wsaData = new WsaData();

            #region Required initialization

            // winsock must be initialized before calling
            // getservbyname, so intialize it
            if (WSAStartup(257, Native.NativeHandleBase.GetPointer(wsaData)) != 0)
            {
                // throw an exception
                throw (new Win32Exception(WSAGetLastError()));
            }
            #endregion

            Native.DeviceEntry entry;
            entry = new Native.DeviceEntry();

            // The finally pairs WSACleanup with the successful startup, including the early return
            // when nothing is found.
            try
            {
                IntPtr pse;

                pse = GetServiceByName(name, protocol);

                if (pse == IntPtr.Zero)
                {
                    // Not found returns a default entry whose fields all hold default values.
                    return entry;
                }

                // Convert the pointed data into our struct
                entry = (Native.DeviceEntry)Marshal.PtrToStructure(pse, typeof(Native.DeviceEntry));

                // Net -> host order
                entry.Kind = IPAddress.NetworkToHostOrder(entry.Kind);
            }
            finally
            {
                WSACleanup();
            }

            return entry;
        }

        internal static Native.DeviceEntry LookupServiceByPort(int port, [MarshalAs(UnmanagedType.LPStr)] string protocol)
        {
            WsaData wsaData = new WsaData();

            #region Required initialization

            // winsock must be initialized before calling
            // getservbyport, so intialize it
            if (WSAStartup(257, Native.NativeHandleBase.GetPointer(wsaData)) != 0)
            {
                // throw an exception
                throw (new Win32Exception(WSAGetLastError()));
            }
            #endregion

            Native.DeviceEntry entry;
            entry = new Native.DeviceEntry();

            try
            {
                IntPtr pse;

                // The cast keeps the low 16 bits, so a port above 32767 still round-trips: 40000
                // becomes the short -25536 with bits 0x9C40. On a little-endian machine 443
                // (0x01BB) goes out as 0xBB01.
                pse = GetServiceByPort(IPAddress.HostToNetworkOrder((short)port), protocol);

                if (pse == IntPtr.Zero)
                {
                    return entry;
                }

                // Convert the pointed data into our struct
                entry = (Native.DeviceEntry)Marshal.PtrToStructure(pse, typeof(Native.DeviceEntry));

                // Net -> host order
                entry.Kind = IPAddress.NetworkToHostOrder(entry.Kind);
            }
            finally
            {
                WSACleanup();
            }

            return entry;

        }

        /// <summary>
        /// Requires a non-zero pointer to a zero-terminated buffer; a leading zero byte yields an
        /// empty string, and Encoding.ASCII turns bytes above 127 into '?'.
        /// </summary>
        protected static string ReadAnsiString(IntPtr ptr)
        {
            // Use an int to represent the length since
            // the size of the name may be longer than 255 chars
            int iLen = 0;
            byte[] data;

            // Calulate the length of the name. To do this we
            // have to march through the buffer until we encounter a 
            // byte containing 0x00.
            while (0 != Marshal.ReadByte(ptr, iLen)) iLen++;

            // Initialize our array
            data = new byte[iLen];

            // Copy iLen bytes from ptr to data
            Marshal.Copy(ptr, data, 0, iLen);

            // Use ASCII encoding to convert the byte into 
            // a string and return. We return data.Length instead
            // of iLen because this is more explicit.
            return System.Text.Encoding.ASCII.GetString(data, 0, data.Length);
        }
    }
}
