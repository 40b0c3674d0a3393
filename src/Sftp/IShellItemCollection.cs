/*
 * Declares, for COM interop, an unmanaged item collection interface. Its members bind handlers,
 * read property stores, descriptions and attributes, count the items, and fetch an item either by
 * index or through an enumerator.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Sftp
{
    /// <summary>
    /// Because the interface is IUnknown-based, the runtime maps its members to vtable slots in
    /// declaration order after the IUnknown methods, so reordering them would call the wrong native
    /// function.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
    internal interface IShellItemCollection
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void BindToHandler([In] [MarshalAs(UnmanagedType.Interface)] IntPtr pbc, [In] ref Guid rbhid, [In] ref Guid riid, out IntPtr ppvOut);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetPropertyStore([In] Int32 Flags, [In] ref Guid riid, out IntPtr ppv);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetPropertyDescriptionList([In] ref Interop.PropertyKey keyType, [In] ref Guid riid, out IntPtr ppv);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetAttributes([In] Interop.PropertyStoreFlags dwAttribFlags, [In] UInt32 sfgaoMask, out UInt32 psfgaoAttribs);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetCount(out UInt32 pdwNumItems);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetItemAt([In] UInt32 dwIndex, [MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void EnumItems([MarshalAs(UnmanagedType.Interface)] out IntPtr ppenumShellItems);
    }
}
