using System;
using System.Runtime.InteropServices;

namespace Sftp
{
    /// <summary>
    /// The Windows shell's file dialog (Vista and later), which FolderBrowser uses to pick a
    /// folder. Elsewhere IsSupported is false and FolderBrowser falls back to FolderBrowserDialog.
    /// </summary>
    internal static class NativeDialogs
    {
        [Flags]
        internal enum FileDialogOptions : uint
        {
            FOS_PICKFOLDERS = 0x20,
            FOS_FORCEFILESYSTEM = 0x40,
            FOS_FILEMUSTEXIST = 0x1000
        }

        internal enum ShellItemDisplayName : uint
        {
            SIGDN_FILESYSPATH = 0x80058000
        }

        public static bool IsSupported()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }

        public static IShellItem CreateItemFromPath(string path)
        {
            Guid iid = typeof(IShellItem).GUID;
            IShellItem item;
            int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item);
            if (hr < 0)
                throw Marshal.GetExceptionForHR(hr);
            return item;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    }

    // COM declarations of the shell interfaces, in vtable order; _VtblGap entries stand for the
    // slots that nothing here calls.

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        void _VtblGap1_2();
        void GetDisplayName(NativeDialogs.ShellItemDisplayName sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }

    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileDialog
    {
        [PreserveSig]
        int Show(IntPtr parent);
        void _VtblGap1_5();
        void SetOptions(NativeDialogs.FileDialogOptions options);
        void _VtblGap2_2();
        void SetFolder([MarshalAs(UnmanagedType.Interface)] IShellItem folder);
        void _VtblGap3_2();
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void _VtblGap4_1();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void _VtblGap5_2();
        void GetResult([MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    }

    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileOpenDialog : IFileDialog
    {
    }

    [ComImport, Guid("E6FDD21A-163F-4975-9C8C-A69F1BA37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileDialogCustomize
    {
        void _VtblGap1_8();
        void AddText(uint controlId, [MarshalAs(UnmanagedType.LPWStr)] string text);
    }

    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    internal class FileOpenDialogCom
    {
    }
}
