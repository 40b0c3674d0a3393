/*
 * Wraps one native object from a platform-specific shared library behind managed accessors, and
 * routes the object's callbacks back into managed code. The constructor picks the library binding
 * for the running platform and fills a static table of delegates with that platform's P/Invoke
 * imports. It then creates the native object, passing a GCHandle to this instance as the callback
 * context. Each property accessor calls through the delegate table with the native handle and
 * turns a nonzero native error code into a CngException. When native code calls back,
 * DispatchCallback recovers the instance from the context and forwards numbered events to the
 * event sink, or serves stream read, write, seek, flush, close and length requests from the
 * streams dictionary. It reports any failure as the native event error code.
 */
namespace Certificates {
    internal partial class FuseSession: System.IDisposable {
        /// <summary>
        /// Windows binding, declared by bare module name so the platform loader runs its usual DLL
        /// search. The Linux, macOS and iOS blocks below repeat the same exports under other module
        /// names. Create takes the callback delegate, a context pointer that the native side hands
        /// back on every callback, an ANSI string and an option flag. It returns the native object
        /// pointer, and zero means creation failed, which the constructor turns into an exception.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Create", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinCreate(SinkCallback p0, nint p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        /// <summary>
        /// Reached through DestroyFunc, which the constructor binds to this import on Windows.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Destroy", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinDestroy(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_CheckIndex", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinCheckIndex(nint p0, int p1, int p2);

        /// <summary>
        /// The single Get export is declared under several names that differ only in the managed
        /// return type (int, bool or pointer-sized) and, for GetPtrSize, in the third argument.
        /// Callers pick the declaration that fits the property. GetMode reads an int, and
        /// GetStringProperty reads a pointer to text. GetPosition ignores the return value and
        /// takes its 64-bit result from the long pointer in the last argument.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinGetInt(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinGetCount(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinGetSize(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinGetPtrLong(nint p0, int p1, int p2, int p3, long* p4);

        /// <summary>
        /// A bool return is marshalled by default as a four-byte Win32 BOOL, so any nonzero value
        /// the export returns reads as true.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern bool WinGetBool(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinGetPtr(nint p0, int p1, int p2, int p3, long* p4);

        /// <summary>
        /// Unicode-declared pointer getter bound to GetPtrFunc2; the returned pointer is not
        /// decoded here, so whoever calls it decides how to read it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinGetPtrW(nint p0, int p1, int p2, int p3, long* p4);

        /// <summary>
        /// An int pointer replaces the plain int of the other getters in the third position, giving
        /// the native side somewhere to write the length of the data behind the returned pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinGetPtrSize(nint p0, int p1, int p2, int* p3, long* p4);

        /// <summary>
        /// The Set export is likewise declared once per value shape. The three int forms have the
        /// same signature but are bound to separate delegate fields: SetMode goes through the first
        /// and SetCount through the second. Each shown caller passes 0 as the final argument and
        /// treats a nonzero return as an error code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetInt(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetInt2(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetInt3(nint p0, int p1, int p2, int p3, int p4);

        /// <summary>
        /// The boxed value is marshalled as a COM VARIANT_BOOL, a two-byte value in which true is
        /// -1 and false is 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetObject(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.VariantBool)] object p3, int p4);

        /// <summary>
        /// Passing the long by reference sends a pointer to the full 64-bit value, so its width
        /// does not depend on the size of a native int; SetPosition relies on this.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetLong(nint p0, int p1, int p2, ref long p3, int p4);

        /// <summary>
        /// A plain bool argument is marshalled by default as a four-byte Win32 BOOL, 1 for true and
        /// 0 for false, unlike the two-byte VARIANT_BOOL form above.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetBool(nint p0, int p1, int p2, bool p3, int p4);

        /// <summary>
        /// ANSI and UTF-16 string setters over the same export. SetStringFunc holds the ANSI form
        /// and carries the init string and SetStringProperty; SetStringFunc2 holds the UTF-16 form.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetString(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetStringW(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetPtr(nint p0, int p1, int p2, nint p3, int p4);

        /// <summary>
        /// Runs a native method by id. The arguments go in as parallel arrays of parameter pointers
        /// and byte sizes, plus a 64-bit out value. DispatchCallback receives the same
        /// pointer-and-size array layout when native code calls back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_Do", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinDo(nint p0, int p1, int p2, nint* p3, int* p4, long* p5);

        /// <summary>
        /// Bound to EventStringFunc and EventStringFunc2; DispatchEventString chooses between this
        /// ANSI form for option 1 and the UTF-16 form below for option 2.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinEventString(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinEventStringW(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p2, int p3);
        /// <summary>
        /// Linux binding to a library file named by a path under ./lib. The constructor chooses
        /// this block when PlatformDetector reports Linux and the probe in IsSystemLibraryAvailable
        /// cannot load the system-wide library, so the file at this path is used instead.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Create", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalCreate(SinkCallback p0, nint p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Destroy", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalDestroy(nint p0);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_CheckIndex", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalCheckIndex(nint p0, int p1, int p2);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalGetInt(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalGetCount(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalGetSize(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalGetPtrLong(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern bool LinuxLocalGetBool(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalGetPtr(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalGetPtrW(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalGetPtrSize(nint p0, int p1, int p2, int* p3, long* p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetInt(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetInt2(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetInt3(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetObject(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.VariantBool)] object p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetLong(nint p0, int p1, int p2, ref long p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetBool(nint p0, int p1, int p2, bool p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetString(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetStringW(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetPtr(nint p0, int p1, int p2, nint p3, int p4);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_Do", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalDo(nint p0, int p1, int p2, nint* p3, int* p4, long* p5);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalEventString(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalEventStringW(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p2, int p3);
        /// <summary>
        /// Linux binding by unversioned module name, which the runtime resolves through its library
        /// search. IsSystemLibraryAvailable calls LinuxSetString from this block as a load probe,
        /// so these declarations also decide whether the block gets used at all.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Create", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxCreate(SinkCallback p0, nint p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Destroy", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxDestroy(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_CheckIndex", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxCheckIndex(nint p0, int p1, int p2);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxGetInt(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxGetCount(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxGetSize(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxGetPtrLong(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern bool LinuxGetBool(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxGetPtr(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxGetPtrW(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxGetPtrSize(nint p0, int p1, int p2, int* p3, long* p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetInt(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetInt2(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetInt3(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetObject(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.VariantBool)] object p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetLong(nint p0, int p1, int p2, ref long p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetBool(nint p0, int p1, int p2, bool p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetString(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetStringW(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetPtr(nint p0, int p1, int p2, nint p3, int p4);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_Do", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxDo(nint p0, int p1, int p2, nint* p3, int* p4, long* p5);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxEventString(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxEventStringW(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p2, int p3);
        /// <summary>
        /// macOS binding to a versioned dylib name; chosen once both Linux checks have failed and
        /// PlatformDetector reports macOS.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Create", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacCreate(SinkCallback p0, nint p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Destroy", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacDestroy(nint p0);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_CheckIndex", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacCheckIndex(nint p0, int p1, int p2);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacGetInt(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacGetCount(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacGetSize(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacGetPtrLong(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern bool MacGetBool(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacGetPtr(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacGetPtrW(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacGetPtrSize(nint p0, int p1, int p2, int* p3, long* p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetInt(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetInt2(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetInt3(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetObject(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.VariantBool)] object p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetLong(nint p0, int p1, int p2, ref long p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetBool(nint p0, int p1, int p2, bool p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetString(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetStringW(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetPtr(nint p0, int p1, int p2, nint p3, int p4);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_Do", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacDo(nint p0, int p1, int p2, nint* p3, int* p4, long* p5);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacEventString(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacEventStringW(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p2, int p3);
        /// <summary>
        /// iOS binding. The module name __Internal tells the runtime to look the exports up in the
        /// application's own executable image, where the native code is linked statically.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Create", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosCreate(SinkCallback p0, nint p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Destroy", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosDestroy(nint p0);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_CheckIndex", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosCheckIndex(nint p0, int p1, int p2);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosGetInt(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosGetCount(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosGetSize(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosGetPtrLong(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern bool IosGetBool(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosGetPtr(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosGetPtrW(nint p0, int p1, int p2, int p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Get", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosGetPtrSize(nint p0, int p1, int p2, int* p3, long* p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetInt(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetInt2(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetInt3(nint p0, int p1, int p2, int p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetObject(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.VariantBool)] object p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetLong(nint p0, int p1, int p2, ref long p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetBool(nint p0, int p1, int p2, bool p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetString(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetStringW(nint p0, int p1, int p2, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Set", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetPtr(nint p0, int p1, int p2, nint p3, int p4);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_Do", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosDo(nint p0, int p1, int p2, nint* p3, int* p4, long* p5);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosEventString(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2, int p3);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_EvtStr", CharSet=System.Runtime.InteropServices.CharSet.Unicode, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosEventStringW(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p2, int p3);

        /// <summary>
        /// Error-state exports, again one block per platform. Each takes the object handle and
        /// works on one of two code-and-message pairs. The accessors read the last-error pair after
        /// a native get. DispatchCallback clears the event-error pair before dispatching, lets
        /// handlers set it, and returns its code to the native caller.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_GetLastErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinGetLastErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_GetLastError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinGetLastError(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_SetLastErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetLastErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_GetEventErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinGetEventErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_GetEventError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint WinGetEventError(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect22", EntryPoint="CBFSConnect_FUSE_SetEventErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int WinSetEventErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);
        /// <summary>
        /// The same error exports from the ./lib path, bound only together with the rest of the
        /// local Linux block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_GetLastErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalGetLastErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_GetLastError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalGetLastError(nint p0);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_SetLastErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetLastErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_GetEventErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalGetEventErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_GetEventError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxLocalGetEventError(nint p0);

        [System.Runtime.InteropServices.DllImport("./lib/libcbfsconnect.so.22.0", EntryPoint="CBFSConnect_FUSE_SetEventErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxLocalSetEventErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);
        /// <summary>
        /// The same error exports under the system Linux module name.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_GetLastErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxGetLastErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_GetLastError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxGetLastError(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_SetLastErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetLastErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_GetEventErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxGetEventErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_GetEventError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint LinuxGetEventError(nint p0);

        [System.Runtime.InteropServices.DllImport("cbfsconnect", EntryPoint="CBFSConnect_FUSE_SetEventErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int LinuxSetEventErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);
        /// <summary>
        /// The same error exports from the macOS dylib.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_GetLastErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacGetLastErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_GetLastError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacGetLastError(nint p0);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_SetLastErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetLastErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_GetEventErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacGetEventErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_GetEventError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint MacGetEventError(nint p0);

        [System.Runtime.InteropServices.DllImport("libcbfsconnect.22.0.dylib", EntryPoint="CBFSConnect_FUSE_SetEventErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int MacSetEventErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);
        /// <summary>
        /// The same error exports resolved inside the iOS executable image.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_GetLastErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosGetLastErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_GetLastError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosGetLastError(nint p0);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_SetLastErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetLastErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_GetEventErrorCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosGetEventErrorCode(nint p0);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_GetEventError", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern nint IosGetEventError(nint p0);

        [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint="CBFSConnect_FUSE_SetEventErrorAndCode", CharSet=System.Runtime.InteropServices.CharSet.Ansi, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
        private unsafe static extern int IosSetEventErrorAndCode(nint p0, int p1, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string p2);

        /// <summary>
        /// OpenSSL and zlib functions called from PreloadMonoNativeLibraries. The first call to a
        /// P/Invoke import makes the runtime load its module. Calling these therefore loads the
        /// crypto, ssl and zlib libraries into the process before any instance binds the main
        /// library's imports.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("crypto", EntryPoint="X509_TRUST_cleanup")]
        protected unsafe static extern void X509TrustCleanup();

        [System.Runtime.InteropServices.DllImport("ssl", EntryPoint="SSL_load_error_strings")]
        protected unsafe static extern void SslLoadErrorStrings();

        /// <summary>
        /// Called with a null stream pointer, for which zlib reports a stream error instead of
        /// touching memory; PreloadMonoNativeLibraries ignores the result.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libz", EntryPoint="inflateEnd")]
        protected unsafe static extern int InflateEnd(nint p0);

        /// <summary>
        /// Delegate types, one per import shape. The constructor stores one platform's imports in
        /// static fields of these types, so every accessor calls through the same fields whichever
        /// library was chosen. The parameters follow a common order: object handle, property or
        /// method id, array index, then the value or an out pointer. Arguments named Ignore receive
        /// 0 or null from the shown callers.
        /// </summary>
        public unsafe delegate nint CreateHandler(SinkCallback pSink, nint pContext, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string lpOemKey, int opts);

        public unsafe delegate int DestroyHandler(nint pObj);

        public unsafe delegate int CheckIndexHandler(nint pObj, int propid, int arridx);

        /// <summary>
        /// The int, count and size getter shapes share one signature and differ only in name, so
        /// GetIntFunc, GetCountFunc and GetSizeFunc can each hold their own import while every call
        /// site looks the same.
        /// </summary>
        public unsafe delegate int GetIntHandler(nint pObj, int propid, int arridx, int iIgnore, long* pllIgnore);

        public unsafe delegate int GetCountHandler(nint pObj, int propid, int arridx, int iIgnore, long* pllIgnore);

        public unsafe delegate int GetSizeHandler(nint pObj, int propid, int arridx, int iIgnore, long* pllIgnore);

        /// <summary>
        /// Unlike the other getter shapes, the last argument here is written by the callee.
        /// GetPosition passes the address of a local long and reads the position from it after the
        /// call.
        /// </summary>
        public unsafe delegate nint GetPtrLongHandler(nint pObj, int propid, int arridx, int iIgnore, long* pllVal);

        public unsafe delegate bool GetBoolHandler(nint pObj, int propid, int arridx, int iIgnore, long* pllIgnore);

        public unsafe delegate nint GetPtrHandler(nint pObj, int propid, int arridx, int iIgnore, long* pllIgnore);

        /// <summary>
        /// Types GetPtrFunc2, which the constructor binds to the Unicode-declared pointer getter.
        /// </summary>
        public unsafe delegate nint GetPtrHandler2(nint pObj, int propid, int arridx, int iIgnore, long* pllIgnore);

        public unsafe delegate nint GetPtrSizeHandler(nint pObj, int propid, int arridx, int* pcbVal, long* pllIgnore);

        public unsafe delegate int SetIntHandler(nint pObj, int propid, int arridx, int val, int cbVal);

        public unsafe delegate int SetIntHandler2(nint pObj, int propid, int arridx, int val, int cbVal);

        public unsafe delegate int SetIntHandler3(nint pObj, int propid, int arridx, int val, int cbVal);

        /// <summary>
        /// No MarshalAs here; the import bound to this type declares the VARIANT_BOOL marshalling
        /// itself.
        /// </summary>
        public unsafe delegate int SetObjectHandler(nint pObj, int propid, int arridx, object val, int cbVal);

        public unsafe delegate int SetLongHandler(nint pObj, int propid, int arridx, ref long val, int cbVal);

        public unsafe delegate int SetBoolHandler(nint pObj, int propid, int arridx, bool val, int cbVal);

        /// <summary>
        /// The string shapes cross over in naming. SetStringHandler2 is the ANSI shape and types
        /// SetStringFunc, while SetStringHandler is the UTF-16 shape and types SetStringFunc2.
        /// EventStringHandler2 and EventStringHandler follow the same pattern.
        /// </summary>
        public unsafe delegate int SetStringHandler2(nint pObj, int propid, int arridx, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string val, int cbVal);

        public unsafe delegate int SetStringHandler(nint pObj, int propid, int arridx, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string val, int cbVal);

        public unsafe delegate int SetPtrHandler(nint pObj, int propid, int arridx, nint val, int cbVal);

        public unsafe delegate int DoHandler(nint pObj, int methid, int cparam, nint* param, int* cbparam, long* pllVal);

        public unsafe delegate nint EventStringHandler2(nint pEvtStr, int id, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string pVal, int opt);

        public unsafe delegate nint EventStringHandler(nint pEvtStr, int id, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pVal, int opt);

        /// <summary>
        /// The error shapes cross as well. GetEventCodeHandler and GetErrorStringHandler type the
        /// fields bound to the last-error exports. GetErrorCodeHandler and GetErrorHandler type the
        /// fields bound to the event-error exports.
        /// </summary>
        public unsafe delegate int GetEventCodeHandler(nint pObj);

        public unsafe delegate nint GetErrorStringHandler(nint pObj);

        public unsafe delegate int SetEventErrorHandler(nint pObj, int code, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string message);

        public unsafe delegate int GetErrorCodeHandler(nint pObj);

        public unsafe delegate nint GetErrorHandler(nint pObj);

        public unsafe delegate int SetLastErrorHandler(nint pObj, int code, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] string message);
        /// <summary>
        /// Dispatch table filled by the constructor. The fields are static, so every FuseSession
        /// shares them, and each construction overwrites them with the binding it selects; the
        /// native handle is the only per-instance argument. The fields stay null until the first
        /// instance is constructed, so static callers such as DispatchEventString depend on an
        /// instance having been created first.
        /// </summary>
        public static FuseSession.CreateHandler CreateFunc;
        public static FuseSession.DestroyHandler DestroyFunc;
        public static FuseSession.CheckIndexHandler CheckIndexFunc;
        public static FuseSession.GetIntHandler GetIntFunc;
        public static FuseSession.GetCountHandler GetCountFunc;
        public static FuseSession.GetSizeHandler GetSizeFunc;
        public static FuseSession.GetPtrLongHandler GetPtrLongFunc;
        public static FuseSession.GetBoolHandler GetBoolFunc;
        public static FuseSession.GetPtrHandler GetPtrFunc;
        public static FuseSession.GetPtrHandler2 GetPtrFunc2;
        public static FuseSession.GetPtrSizeHandler GetPtrSizeFunc;
        public static FuseSession.SetIntHandler SetIntFunc;
        public static FuseSession.SetIntHandler2 SetIntFunc2;
        public static FuseSession.SetIntHandler3 SetIntFunc3;
        public static FuseSession.SetObjectHandler SetObjectFunc;
        public static FuseSession.SetLongHandler SetLongFunc;
        public static FuseSession.SetBoolHandler SetBoolFunc;
        public static FuseSession.SetStringHandler2 SetStringFunc;
        public static FuseSession.SetStringHandler SetStringFunc2;
        public static FuseSession.SetPtrHandler SetPtrFunc;
        public static FuseSession.DoHandler DoFunc;
        public static FuseSession.EventStringHandler2 EventStringFunc;
        public static FuseSession.EventStringHandler EventStringFunc2;
        /// <summary>
        /// From here on the field names match their exports only in part. GetErrorCodeFunc,
        /// GetErrorStringFunc and SetErrorFunc reach the last-error pair, while GetEventCodeFunc,
        /// GetEventStringFunc and SetEventErrorFunc reach the event-error pair, as the
        /// constructor's assignments show.
        /// </summary>
        public static FuseSession.GetEventCodeHandler GetErrorCodeFunc;
        public static FuseSession.GetErrorStringHandler GetErrorStringFunc;
        public static FuseSession.SetEventErrorHandler SetErrorFunc;
        public static FuseSession.GetErrorCodeHandler GetEventCodeFunc;
        public static FuseSession.GetErrorHandler GetEventStringFunc;
        public static FuseSession.SetLastErrorHandler SetEventErrorFunc;

        /// <summary>
        /// Given a default by the constructor and replaced by SetModuleName; LicenseKey below works
        /// the same way with SetLicenseKey.
        /// </summary>
        public string ModuleName;

        public string LicenseKey;

        /// <summary>
        /// Pointer to the native object returned by CreateFunc. Every property accessor checks it
        /// for zero first and then returns a default value or does nothing, so without an object no
        /// native property call is made.
        /// </summary>
        private nint handle;

        /// <summary>
        /// Kept in a field because the native side holds a function pointer to this delegate. If
        /// the delegate were collected while the native object still lives, the next callback would
        /// jump into freed code.
        /// </summary>
        private SinkCallback sinkCallback;

        /// <summary>
        /// Handle to this instance; its integer value is the context passed to CreateFunc.
        /// DispatchCallback turns that value back into the handle to find the instance a callback
        /// belongs to.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle selfHandle;

        /// <summary>
        /// Receiver of numbered events. While it is null, DispatchCallback returns 0 without
        /// dispatching anything.
        /// </summary>
        private EventSink eventSink;

        /// <summary>
        /// Set to true by the constructor and exposed through SetThrowOnError and GetThrowOnError.
        /// </summary>
        private bool throwOnError;

        /// <summary>
        /// Maps the stream ids carried by native stream requests 500 to 506 to the managed streams
        /// serving them; an id with no entry resolves to null.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.IO.Stream> streams;

        public void SetModuleName(string name) {
            ModuleName = name;
        }

        public void SetLicenseKey(string key) {
            LicenseKey = key;
        }

        /// <summary>
        /// Static router for event-string requests. The option selects the text form: 1 goes
        /// through the ANSI import and 2 through the UTF-16 import, and the native pointer result
        /// is returned unchanged. Any other option throws CngException with code -1 without calling
        /// native code.
        /// </summary>
        internal static nint DispatchEventString(nint eventString, int id, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string value, int option) {
            switch (option) {
                case 1: {
                        return EventStringFunc(eventString, id, value, option);
                    }
                case 2: {
                        return EventStringFunc2(eventString, id, value, option);
                    }
                default: {
                        throw new CngException(-1, "Fatal error: invalid EvtStr option.");
                    }
            }
        }

        /// <summary>
        /// Converts a DateTime to a Windows file time in UTC, or to 0 when the instant falls before
        /// year 1601. The test uses the UTC year for Local values and the stored year otherwise,
        /// because ToFileTimeUtc treats non-Local values as UTC and throws
        /// ArgumentOutOfRangeException before 1601. Example: a Utc value in year 1500 returns 0,
        /// and a Utc value one day after the start of 1601 returns 864000000000, one day of
        /// 100-nanosecond ticks. A Local value early in 1601 whose UTC conversion lands in 1600
        /// also returns 0.
        /// </summary>
        private static long ToFileTime(System.DateTime time) {
            if ((((time.Kind == System.DateTimeKind.Local) || (time.Year < 1601)) && ((time.Kind != System.DateTimeKind.Local) || (time.ToUniversalTime().Year < 1601)))) {
                return 0;
            }
            return time.ToFileTimeUtc();
        }

        /// <summary>
        /// Reads the message paired with the last-error code. The native pointer is decoded into a
        /// managed string, and string.Copy then makes a separate instance. The accessors call this
        /// after seeing a nonzero code.
        /// </summary>
        private string GetLastErrorText(nint obj) {
            return string.Copy(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(GetErrorStringFunc(obj)));
        }

        /// <summary>
        /// Reads the last-error code; the accessors treat 0 as success.
        /// </summary>
        private int GetLastErrorCode(nint obj) {
            return GetErrorCodeFunc(obj);
        }

        /// <summary>
        /// Event-error counterpart of GetLastErrorText, used by GetError to build the exception
        /// message.
        /// </summary>
        private string GetEventErrorText(nint obj) {
            return string.Copy(System.Runtime.InteropServices.Marshal.PtrToStringAnsi(GetEventStringFunc(obj)));
        }

        /// <summary>
        /// Reads the event-error code. DispatchCallback returns this value to the native side, and
        /// GetError treats 0 as no pending error.
        /// </summary>
        private int GetEventErrorCode(nint obj) {
            return GetEventCodeFunc(obj);
        }

        /// <summary>
        /// Writes the event-error pair on the native object, not the last-error pair the accessors
        /// check. A null argument stores code 0 with no message, which is how DispatchCallback and
        /// ThrowPendingEventError clear it. Otherwise the exception's code and message are stored,
        /// and DispatchCallback later returns that code to the native caller.
        /// </summary>
        public void SetLastError(CngException error) {
            if ((error == null)) {
                SetEventErrorFunc(handle, 0, null);
                return;
            }
            SetEventErrorFunc(handle, error.GetCode(), error.GetErrorMessage());
        }

        /// <summary>
        /// Turns a pending event error into a thrown exception. The error is cleared before the
        /// throw, so a later call to GetError or to this method does not raise the same error
        /// again. With no pending error it returns normally.
        /// </summary>
        private void ThrowPendingEventError() {
            CngException error = GetError();
            if ((error != null)) {
                SetLastError(null);
                throw error;
            }
        }

        /// <summary>
        /// Builds a CngException from the event-error pair, or returns null when there is no native
        /// object or the code is 0. It only reads; clearing is left to SetLastError(null).
        /// </summary>
        protected CngException GetError() {
            if ((handle == System.IntPtr.Zero)) {
                return null;
            }
            int code = GetEventErrorCode(handle);
            if ((code != 0)) {
                return new CngException(code, GetEventErrorText(handle));
            }
            return null;
        }

        public void SetThrowOnError(bool value) {
            throwOnError = value;
        }

        public bool GetThrowOnError() {
            return throwOnError;
        }

        public unsafe FuseSession(object sink, object owner, [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPStr)] string initString) {
            // Defaults are set first. Because handle starts at zero, the accessors, and the
            // finalizer if a later step throws, see no native object.
            ModuleName = "CBFSConnect";
            LicenseKey = "0";
            handle = System.IntPtr.Zero;
            sinkCallback = new SinkCallback(DispatchCallback);
            throwOnError = true;
            streams = new System.Collections.Generic.Dictionary<int, System.IO.Stream>();
            // On Linux the library is chosen here at run time. IsSystemLibraryAvailable tries to
            // call into the system-wide library, and PlatformDetector is told to use the ./lib
            // copy when that fails, or the system library otherwise. The checks below read this
            // choice back through UsesLocalLinuxLibrary and UsesSystemLinuxLibrary.
            if (FileSystem.PlatformDetector.IsLinux()) {
                FileSystem.PlatformDetector.SetNativeLibrary(((IsSystemLibraryAvailable() 
                                == false) 
                                ? FileSystem.PlatformDetector.NativeLibrary.LinuxLocal : FileSystem.PlatformDetector.NativeLibrary.LinuxSystem));
            }
            // Binds every dispatch-table field to one platform block. The checks run in a fixed
            // order: local Linux, system Linux, macOS, iOS. Anything else falls through to the
            // Windows block, so a platform PlatformDetector does not recognise gets the Windows
            // imports. Each of the five blocks assigns the same fields, so a field added to the
            // table has to be assigned in all five.
            if (FileSystem.PlatformDetector.UsesLocalLinuxLibrary()) {
                CreateFunc = new CreateHandler(LinuxLocalCreate);
                DestroyFunc = new DestroyHandler(LinuxLocalDestroy);
                CheckIndexFunc = new CheckIndexHandler(LinuxLocalCheckIndex);
                GetIntFunc = new GetIntHandler(LinuxLocalGetInt);
                GetCountFunc = new GetCountHandler(LinuxLocalGetCount);
                GetSizeFunc = new GetSizeHandler(LinuxLocalGetSize);
                GetPtrLongFunc = new GetPtrLongHandler(LinuxLocalGetPtrLong);
                GetBoolFunc = new GetBoolHandler(LinuxLocalGetBool);
                GetPtrFunc = new GetPtrHandler(LinuxLocalGetPtr);
                GetPtrFunc2 = new GetPtrHandler2(LinuxLocalGetPtrW);
                GetPtrSizeFunc = new GetPtrSizeHandler(LinuxLocalGetPtrSize);
                SetIntFunc = new SetIntHandler(LinuxLocalSetInt);
                SetIntFunc2 = new SetIntHandler2(LinuxLocalSetInt2);
                SetIntFunc3 = new SetIntHandler3(LinuxLocalSetInt3);
                SetObjectFunc = new SetObjectHandler(LinuxLocalSetObject);
                SetLongFunc = new SetLongHandler(LinuxLocalSetLong);
                SetBoolFunc = new SetBoolHandler(LinuxLocalSetBool);
                SetStringFunc = new SetStringHandler2(LinuxLocalSetString);
                SetStringFunc2 = new SetStringHandler(LinuxLocalSetStringW);
                SetPtrFunc = new SetPtrHandler(LinuxLocalSetPtr);
                DoFunc = new DoHandler(LinuxLocalDo);
                EventStringFunc = new EventStringHandler2(LinuxLocalEventString);
                EventStringFunc2 = new EventStringHandler(LinuxLocalEventStringW);
                GetErrorCodeFunc = new GetEventCodeHandler(LinuxLocalGetLastErrorCode);
                GetErrorStringFunc = new GetErrorStringHandler(LinuxLocalGetLastError);
                SetErrorFunc = new SetEventErrorHandler(LinuxLocalSetLastErrorAndCode);
                GetEventCodeFunc = new GetErrorCodeHandler(LinuxLocalGetEventErrorCode);
                GetEventStringFunc = new GetErrorHandler(LinuxLocalGetEventError);
                SetEventErrorFunc = new SetLastErrorHandler(LinuxLocalSetEventErrorAndCode);
            }
            else {
                // Chosen when PlatformDetector reports the system Linux library, as set after a
                // successful probe above.
                if (FileSystem.PlatformDetector.UsesSystemLinuxLibrary()) {
                    CreateFunc = new CreateHandler(LinuxCreate);
                    DestroyFunc = new DestroyHandler(LinuxDestroy);
                    CheckIndexFunc = new CheckIndexHandler(LinuxCheckIndex);
                    GetIntFunc = new GetIntHandler(LinuxGetInt);
                    GetCountFunc = new GetCountHandler(LinuxGetCount);
                    GetSizeFunc = new GetSizeHandler(LinuxGetSize);
                    GetPtrLongFunc = new GetPtrLongHandler(LinuxGetPtrLong);
                    GetBoolFunc = new GetBoolHandler(LinuxGetBool);
                    GetPtrFunc = new GetPtrHandler(LinuxGetPtr);
                    GetPtrFunc2 = new GetPtrHandler2(LinuxGetPtrW);
                    GetPtrSizeFunc = new GetPtrSizeHandler(LinuxGetPtrSize);
                    SetIntFunc = new SetIntHandler(LinuxSetInt);
                    SetIntFunc2 = new SetIntHandler2(LinuxSetInt2);
                    SetIntFunc3 = new SetIntHandler3(LinuxSetInt3);
                    SetObjectFunc = new SetObjectHandler(LinuxSetObject);
                    SetLongFunc = new SetLongHandler(LinuxSetLong);
                    SetBoolFunc = new SetBoolHandler(LinuxSetBool);
                    SetStringFunc = new SetStringHandler2(LinuxSetString);
                    SetStringFunc2 = new SetStringHandler(LinuxSetStringW);
                    SetPtrFunc = new SetPtrHandler(LinuxSetPtr);
                    DoFunc = new DoHandler(LinuxDo);
                    EventStringFunc = new EventStringHandler2(LinuxEventString);
                    EventStringFunc2 = new EventStringHandler(LinuxEventStringW);
                    GetErrorCodeFunc = new GetEventCodeHandler(LinuxGetLastErrorCode);
                    GetErrorStringFunc = new GetErrorStringHandler(LinuxGetLastError);
                    SetErrorFunc = new SetEventErrorHandler(LinuxSetLastErrorAndCode);
                    GetEventCodeFunc = new GetErrorCodeHandler(LinuxGetEventErrorCode);
                    GetEventStringFunc = new GetErrorHandler(LinuxGetEventError);
                    SetEventErrorFunc = new SetLastErrorHandler(LinuxSetEventErrorAndCode);
                }
                else {
                    // Past the Linux checks, macOS is tested before iOS.
                    if (FileSystem.PlatformDetector.IsMacOS()) {
                        CreateFunc = new CreateHandler(MacCreate);
                        DestroyFunc = new DestroyHandler(MacDestroy);
                        CheckIndexFunc = new CheckIndexHandler(MacCheckIndex);
                        GetIntFunc = new GetIntHandler(MacGetInt);
                        GetCountFunc = new GetCountHandler(MacGetCount);
                        GetSizeFunc = new GetSizeHandler(MacGetSize);
                        GetPtrLongFunc = new GetPtrLongHandler(MacGetPtrLong);
                        GetBoolFunc = new GetBoolHandler(MacGetBool);
                        GetPtrFunc = new GetPtrHandler(MacGetPtr);
                        GetPtrFunc2 = new GetPtrHandler2(MacGetPtrW);
                        GetPtrSizeFunc = new GetPtrSizeHandler(MacGetPtrSize);
                        SetIntFunc = new SetIntHandler(MacSetInt);
                        SetIntFunc2 = new SetIntHandler2(MacSetInt2);
                        SetIntFunc3 = new SetIntHandler3(MacSetInt3);
                        SetObjectFunc = new SetObjectHandler(MacSetObject);
                        SetLongFunc = new SetLongHandler(MacSetLong);
                        SetBoolFunc = new SetBoolHandler(MacSetBool);
                        SetStringFunc = new SetStringHandler2(MacSetString);
                        SetStringFunc2 = new SetStringHandler(MacSetStringW);
                        SetPtrFunc = new SetPtrHandler(MacSetPtr);
                        DoFunc = new DoHandler(MacDo);
                        EventStringFunc = new EventStringHandler2(MacEventString);
                        EventStringFunc2 = new EventStringHandler(MacEventStringW);
                        GetErrorCodeFunc = new GetEventCodeHandler(MacGetLastErrorCode);
                        GetErrorStringFunc = new GetErrorStringHandler(MacGetLastError);
                        SetErrorFunc = new SetEventErrorHandler(MacSetLastErrorAndCode);
                        GetEventCodeFunc = new GetErrorCodeHandler(MacGetEventErrorCode);
                        GetEventStringFunc = new GetErrorHandler(MacGetEventError);
                        SetEventErrorFunc = new SetLastErrorHandler(MacSetEventErrorAndCode);
                    }
                    else {
                        if (FileSystem.PlatformDetector.IsIOS()) {
                            CreateFunc = new CreateHandler(IosCreate);
                            DestroyFunc = new DestroyHandler(IosDestroy);
                            CheckIndexFunc = new CheckIndexHandler(IosCheckIndex);
                            GetIntFunc = new GetIntHandler(IosGetInt);
                            GetCountFunc = new GetCountHandler(IosGetCount);
                            GetSizeFunc = new GetSizeHandler(IosGetSize);
                            GetPtrLongFunc = new GetPtrLongHandler(IosGetPtrLong);
                            GetBoolFunc = new GetBoolHandler(IosGetBool);
                            GetPtrFunc = new GetPtrHandler(IosGetPtr);
                            GetPtrFunc2 = new GetPtrHandler2(IosGetPtrW);
                            GetPtrSizeFunc = new GetPtrSizeHandler(IosGetPtrSize);
                            SetIntFunc = new SetIntHandler(IosSetInt);
                            SetIntFunc2 = new SetIntHandler2(IosSetInt2);
                            SetIntFunc3 = new SetIntHandler3(IosSetInt3);
                            SetObjectFunc = new SetObjectHandler(IosSetObject);
                            SetLongFunc = new SetLongHandler(IosSetLong);
                            SetBoolFunc = new SetBoolHandler(IosSetBool);
                            SetStringFunc = new SetStringHandler2(IosSetString);
                            SetStringFunc2 = new SetStringHandler(IosSetStringW);
                            SetPtrFunc = new SetPtrHandler(IosSetPtr);
                            DoFunc = new DoHandler(IosDo);
                            EventStringFunc = new EventStringHandler2(IosEventString);
                            EventStringFunc2 = new EventStringHandler(IosEventStringW);
                            GetErrorCodeFunc = new GetEventCodeHandler(IosGetLastErrorCode);
                            GetErrorStringFunc = new GetErrorStringHandler(IosGetLastError);
                            SetErrorFunc = new SetEventErrorHandler(IosSetLastErrorAndCode);
                            GetEventCodeFunc = new GetErrorCodeHandler(IosGetEventErrorCode);
                            GetEventStringFunc = new GetErrorHandler(IosGetEventError);
                            SetEventErrorFunc = new SetLastErrorHandler(IosSetEventErrorAndCode);
                        }
                        else {
                            // Fallback for every platform not matched above, using the Windows
                            // imports.
                            CreateFunc = new CreateHandler(WinCreate);
                            DestroyFunc = new DestroyHandler(WinDestroy);
                            CheckIndexFunc = new CheckIndexHandler(WinCheckIndex);
                            GetIntFunc = new GetIntHandler(WinGetInt);
                            GetCountFunc = new GetCountHandler(WinGetCount);
                            GetSizeFunc = new GetSizeHandler(WinGetSize);
                            GetPtrLongFunc = new GetPtrLongHandler(WinGetPtrLong);
                            GetBoolFunc = new GetBoolHandler(WinGetBool);
                            GetPtrFunc = new GetPtrHandler(WinGetPtr);
                            GetPtrFunc2 = new GetPtrHandler2(WinGetPtrW);
                            GetPtrSizeFunc = new GetPtrSizeHandler(WinGetPtrSize);
                            SetIntFunc = new SetIntHandler(WinSetInt);
                            SetIntFunc2 = new SetIntHandler2(WinSetInt2);
                            SetIntFunc3 = new SetIntHandler3(WinSetInt3);
                            SetObjectFunc = new SetObjectHandler(WinSetObject);
                            SetLongFunc = new SetLongHandler(WinSetLong);
                            SetBoolFunc = new SetBoolHandler(WinSetBool);
                            SetStringFunc = new SetStringHandler2(WinSetString);
                            SetStringFunc2 = new SetStringHandler(WinSetStringW);
                            SetPtrFunc = new SetPtrHandler(WinSetPtr);
                            DoFunc = new DoHandler(WinDo);
                            EventStringFunc = new EventStringHandler2(WinEventString);
                            EventStringFunc2 = new EventStringHandler(WinEventStringW);
                            GetErrorCodeFunc = new GetEventCodeHandler(WinGetLastErrorCode);
                            GetErrorStringFunc = new GetErrorStringHandler(WinGetLastError);
                            SetErrorFunc = new SetEventErrorHandler(WinSetLastErrorAndCode);
                            GetEventCodeFunc = new GetErrorCodeHandler(WinGetEventErrorCode);
                            GetEventStringFunc = new GetErrorHandler(WinGetEventError);
                            SetEventErrorFunc = new SetLastErrorHandler(WinSetEventErrorAndCode);
                        }
                    }
                }
            }
            // The sink is cast before any native object exists, so a sink of the wrong type makes
            // the constructor throw InvalidCastException without creating anything native. A null
            // sink is accepted, and events then go nowhere because DispatchCallback checks for it.
            eventSink = ((EventSink)(sink));
            // A normal GCHandle keeps this instance alive while it is allocated. Its integer value
            // is what the native object hands back to DispatchCallback, so it has to exist before
            // CreateFunc is called.
            selfHandle = System.Runtime.InteropServices.GCHandle.Alloc(this);
            // The option flag is 1 on Windows and 0 elsewhere, taken from the cached IsNonWindows
            // result, and the string argument is passed as null. On success, handle holds the
            // pointer that every later native call takes as its first argument.
            handle = CreateFunc(sinkCallback, ((nint)(selfHandle)), null, (((IsNonWindows() == false) 
                            ? 1 : 0)));
            // Zero from CreateFunc means no native object exists, and construction stops with code
            // -1 instead of returning an instance whose accessors would silently do nothing.
            if ((handle == System.IntPtr.Zero)) {
                throw new CngException(-1, "Fatal error: cannot create internal object.");
            }
            // Sends the init string to the new object as native property 8007 before any other
            // use. The return code of this call is not checked, so a rejected init string does not
            // stop construction.
            SetStringFunc(handle, 8007, 0, initString, 0);
        }

        /// <summary>
        /// Runs when the instance is collected without Dispose having been called, since Dispose
        /// suppresses finalization. It passes false so Dispose(bool) knows it is running on the
        /// finalizer thread.
        /// </summary>
        ~FuseSession() {
            Dispose(false);
        }

        /// <summary>
        /// Runs once before the type is first used. Any exception from the preload is swallowed,
        /// because an exception escaping a static constructor would surface as
        /// TypeInitializationException and leave the type unusable for the rest of the process.
        /// </summary>
        static FuseSession() {
            try {
                PreloadMonoNativeLibraries();
            }
            catch {
            }
        }

        /// <summary>
        /// Acts only under the Mono runtime on Unix or macOS, detecting Mono by the presence of its
        /// Mono.Runtime type. It then calls one function each from zlib, the OpenSSL crypto library
        /// and the OpenSSL ssl library. Those libraries are therefore loaded before any instance
        /// binds the main library. On other runtimes or platforms it does nothing.
        /// </summary>
        private static void PreloadMonoNativeLibraries() {
            if ((((System.Type.GetType("Mono.Runtime") != null) 
                        && ((System.Environment.OSVersion.Platform == System.PlatformID.Unix) 
                        || (System.Environment.OSVersion.Platform == System.PlatformID.MacOSX)))))
            {
                InflateEnd(System.IntPtr.Zero);
                X509TrustCleanup();
                SslLoadErrorStrings();
            }
        }

        /// <summary>
        /// Answers once and caches the result. The first call asks RuntimeInformation whether the
        /// OS is Windows and stores the negation in the static nullable. Two threads racing on the
        /// first call both compute and store the same value.
        /// </summary>
        private static bool IsNonWindows() {
            if ((isNonWindows.HasValue == false)) {
                isNonWindows = ((bool?)(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) 
                            == false));
            }
            return isNonWindows.Value;
        }

        private static bool? isNonWindows;

        /// <summary>
        /// Public disposal path: runs Dispose(true), then removes the instance from the
        /// finalization queue so the finalizer does not run Dispose a second time.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The native side refers to a stream by a pointer to a 32-bit id rather than by the id
        /// itself; this reads the id at that address and looks it up.
        /// </summary>
        internal unsafe System.IO.Stream GetStreamByHandle(nint streamHandle) {
            return GetStream(System.Runtime.InteropServices.Marshal.ReadInt32(streamHandle));
        }

        /// <summary>
        /// Returns null for an unknown id, because TryGetValue sets the out value to null when the
        /// key is missing.
        /// </summary>
        internal System.IO.Stream GetStream(int streamId) {
            System.IO.Stream stream = null;
            streams.TryGetValue(streamId, out stream);
            return stream;
        }

        /// <summary>
        /// Entry point the native object calls for every event. The context is the selfHandle value
        /// from construction and maps back to this instance. The parameters and sizes arrays are
        /// read in parallel by index, one pointer and one byte size per argument, and are passed
        /// unchanged to the event sink for numbered events.
        /// </summary>
        internal static unsafe int DispatchCallback(nint context, int eventId, int paramCount, nint* parameters, int* sizes) {
            FuseSession session;
            System.Runtime.InteropServices.GCHandle gcHandle = ((System.Runtime.InteropServices.GCHandle)(context));
            session = ((FuseSession)(gcHandle.Target));
            // Without an instance or a sink nobody can handle the event. Returning 0 reports no
            // event error, so the native call proceeds as if the event had no handler.
            if ((((session == null) 
                        || (session.eventSink == null)))) {
                return 0;
            }
            // Marks the start of code that depends on staying on this physical OS thread, which
            // matters to hosts that could otherwise move managed work between threads. The finally
            // block ends the region on every exit path, including a thrown exception.
            System.Threading.Thread.BeginThreadAffinity();
            try {
            session.SetLastError(null);
            // Event ids are 1-based: subtracting 1 maps id 1 to FireEvent1 and id 25 to
            // FireEvent25. Ids outside 1 to 25 fall to the default branch, which tries the
            // stream-request range next. An id matching neither, such as 0 or 100, does nothing,
            // and the callback returns the just-cleared event code.
            switch ((eventId - 1)) {
                case 0: {
                        session.eventSink.FireEvent1(paramCount, parameters, sizes);
                        break;
                    }
                case 1: {
                        session.eventSink.FireEvent2(paramCount, parameters, sizes);
                        break;
                    }
                case 2: {
                        session.eventSink.FireEvent3(paramCount, parameters, sizes);
                        break;
                    }
                case 3: {
                        session.eventSink.FireEvent4(paramCount, parameters, sizes);
                        break;
                    }
                case 4: {
                        session.eventSink.FireEvent5(paramCount, parameters, sizes);
                        break;
                    }
                case 5: {
                        session.eventSink.FireEvent6(paramCount, parameters, sizes);
                        break;
                    }
                case 6: {
                        session.eventSink.FireEvent7(paramCount, parameters, sizes);
                        break;
                    }
                case 7: {
                        session.eventSink.FireEvent8(paramCount, parameters, sizes);
                        break;
                    }
                case 8: {
                        session.eventSink.FireEvent9(paramCount, parameters, sizes);
                        break;
                    }
                case 9: {
                        session.eventSink.FireEvent10(paramCount, parameters, sizes);
                        break;
                    }
                case 10: {
                        session.eventSink.FireEvent11(paramCount, parameters, sizes);
                        break;
                    }
                case 11: {
                        session.eventSink.FireEvent12(paramCount, parameters, sizes);
                        break;
                    }
                case 12: {
                        session.eventSink.FireEvent13(paramCount, parameters, sizes);
                        break;
                    }
                case 13: {
                        session.eventSink.FireEvent14(paramCount, parameters, sizes);
                        break;
                    }
                case 14: {
                        session.eventSink.FireEvent15(paramCount, parameters, sizes);
                        break;
                    }
                case 15: {
                        session.eventSink.FireEvent16(paramCount, parameters, sizes);
                        break;
                    }
                case 16: {
                        session.eventSink.FireEvent17(paramCount, parameters, sizes);
                        break;
                    }
                case 17: {
                        session.eventSink.FireEvent18(paramCount, parameters, sizes);
                        break;
                    }
                case 18: {
                        session.eventSink.FireEvent19(paramCount, parameters, sizes);
                        break;
                    }
                case 19: {
                        session.eventSink.FireEvent20(paramCount, parameters, sizes);
                        break;
                    }
                case 20: {
                        session.eventSink.FireEvent21(paramCount, parameters, sizes);
                        break;
                    }
                case 21: {
                        session.eventSink.FireEvent22(paramCount, parameters, sizes);
                        break;
                    }
                case 22: {
                        session.eventSink.FireEvent23(paramCount, parameters, sizes);
                        break;
                    }
                case 23: {
                        session.eventSink.FireEvent24(paramCount, parameters, sizes);
                        break;
                    }
                case 24: {
                        session.eventSink.FireEvent25(paramCount, parameters, sizes);
                        break;
                    }
                default: {
                        // Stream requests, numbered from 500. Requests 500 to 504 and 506 take a
                        // pointer to the stream id in parameters[0] and resolve it through the
                        // streams dictionary. For an unknown id the lookup yields null. Close
                        // checks for that; the others then throw NullReferenceException, which the
                        // catch below reports as code -1 with the exception's message.
                        switch ((eventId - 500)) {
                            case 0: {
                                    // Read request 500: sizes[1] arrives as the capacity of the
                                    // native buffer at parameters[1] and leaves as the number of
                                    // bytes read. Example: with a 4096-byte buffer and 100 bytes
                                    // left in the stream, Read returns 100 and sizes[1] becomes
                                    // 100, telling the native side that only the first 100 bytes
                                    // are data. At end of stream sizes[1] becomes 0, and Read may
                                    // return fewer bytes than requested even before the end.
                                    System.IO.Stream readStream = session.GetStreamByHandle(parameters[0]);
                                    // The managed buffer is sized from sizes[1], so each read
                                    // allocates a new array as large as the native buffer; a
                                    // capacity of 0 reads nothing and reports 0.
                                    byte[] readBuffer = new byte[sizes[1]];
                                    sizes[1] = readStream.Read(readBuffer, 0, readBuffer.Length);
                                    System.Runtime.InteropServices.Marshal.Copy(readBuffer, 0, parameters[1], readBuffer.Length);
                                    break;
                                }
                            case 1: {
                                    // Write request 501 copies sizes[1] bytes out of the native
                                    // buffer into a managed array, writes them to the stream in
                                    // one call and reports the full count back in sizes[1]. A size
                                    // of 0 writes nothing.
                                    System.IO.Stream writeStream = session.GetStreamByHandle(parameters[0]);
                                    byte[] writeBuffer = new byte[sizes[1]];
                                    System.Runtime.InteropServices.Marshal.Copy(parameters[1], writeBuffer, 0, sizes[1]);
                                    writeStream.Write(writeBuffer, 0, writeBuffer.Length);
                                    sizes[1] = writeBuffer.Length;
                                    break;
                                }
                            case 2: {
                                    // Seek request 502: parameters[1] points at a 64-bit offset,
                                    // and parameters[2] points at a 32-bit origin read as
                                    // SeekOrigin, where 0 is Begin, 1 Current and 2 End. The new
                                    // position is written back over the offset slot as a
                                    // native-sized integer. Example: on a 100-byte stream, offset
                                    // -10 with origin 2 moves to 90, and 90 is written to
                                    // parameters[1].
                                    System.IO.Stream seekStream = session.GetStreamByHandle(parameters[0]);
                                    long offset = System.Runtime.InteropServices.Marshal.ReadInt64(parameters[1]);
                                    System.IO.SeekOrigin origin = ((System.IO.SeekOrigin)(System.Runtime.InteropServices.Marshal.ReadInt32(parameters[2])));
                                    System.Runtime.InteropServices.Marshal.WriteIntPtr(parameters[1], ((nint)(seekStream.Seek(offset, origin))));
                                    break;
                                }
                            case 3: {
                                    // Flush request 503 makes the stream push any buffered data to
                                    // its backing store.
                                    session.GetStreamByHandle(parameters[0]).Flush();
                                    break;
                                }
                            case 4: {
                                    // Close request 504 is the one stream request that tolerates
                                    // an unknown id: a missing stream is skipped and the request
                                    // reports success.
                                    System.IO.Stream closeStream = session.GetStreamByHandle(parameters[0]);
                                    if ((closeStream != null)) {
                                        closeStream.Close();
                                    }
                                    break;
                                }
                            // Request 505 is accepted and does nothing, so it reports success
                            // without touching any stream.
                            case 5: {
                                    break;
                                }
                            case 6: {
                                    // Length request 506 writes the stream's total length into the
                                    // slot at parameters[1] as a native-sized integer. A stream
                                    // that cannot report its length throws NotSupportedException,
                                    // which is reported as code -1.
                                    System.IO.Stream lengthStream = session.GetStreamByHandle(parameters[0]);
                                    System.Runtime.InteropServices.Marshal.WriteIntPtr(parameters[1], ((nint)(lengthStream.Length)));
                                    break;
                                }
                        }
                        // Ends the default branch; an id from 507 upward, or below 500, lands here
                        // with no action.
                        break;
                    }
            }
            }
            catch (System.Exception ex) {
                // The error is reported to the native side as the event error code instead of
                // letting the exception cross into native frames.
                session.SetLastError(((ex as CngException) ?? new CngException(-1, ex.Message)));
            }
            finally {
                System.Threading.Thread.EndThreadAffinity();
            }
            // The callback's result is whatever event error code a handler set on the native
            // object during this call, for example through SetLastError; the code is cleared
            // before dispatch, so one left from an earlier call is not returned.
            return session.GetEventErrorCode(session.handle);
        }

        /// <summary>
        /// Turns the code page the native object reports in property 8000 into an encoding name. It
        /// returns null when there is no native object or when any step throws, so callers must
        /// handle a missing name.
        /// </summary>
        internal unsafe string GetEncodingName() {
            if ((handle == System.IntPtr.Zero)) {
                return null;
            }
            try {
                int codePage = GetIntFunc(handle, 8000, 0, 0, null);
                if ((((codePage == 0) 
                            && IsNonWindows()))) {
                    // On platforms other than Windows, a code page of 0 is replaced with 28591,
                    // which Encoding.GetEncoding maps to ISO-8859-1, so the returned body name is
                    // iso-8859-1.
                    codePage = 28591;
                }
                // GetEncoding throws for a code page this runtime does not provide; the catch
                // turns that into a null result instead of an exception for the caller.
                return System.Text.Encoding.GetEncoding(codePage).BodyName;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Reads native property 8001 as a pointer to text. The pointer is held until the error
        /// check passes: a nonzero last-error code throws with the native message, and otherwise
        /// the text is converted. A zero pointer yields null.
        /// </summary>
        internal unsafe string GetStringProperty() {
            if ((handle == System.IntPtr.Zero)) {
                return null;
            }
            nint value = GetPtrFunc(handle, 8001, 0, 0, null);
            // Getters learn of failure from the last-error code read right after the call, not
            // from the returned value; GetCount, GetMode and GetPosition repeat this pattern.
            int code = GetErrorCodeFunc(handle);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
            // PtrToStringAnsi copies the text into a managed string, so the result does not depend
            // on the native pointer staying valid afterwards.
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(value);
        }

        /// <summary>
        /// Setters learn of failure from the Set export's return code instead, and a nonzero code
        /// is paired with the last-error message. With no native object the call does nothing, so
        /// the value is dropped rather than kept for later.
        /// </summary>
        internal void SetStringProperty(string value) {
            if ((handle == System.IntPtr.Zero)) {
                return;
            }
            int code = SetStringFunc(handle, 8001, 0, value, 0);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
        }

        /// <summary>
        /// Property 1 read as a count. It returns 0 without a native object, which cannot be told
        /// apart from a real count of 0.
        /// </summary>
        internal unsafe int GetCount() {
            if ((handle == System.IntPtr.Zero)) {
                return 0;
            }
            int value = GetCountFunc(handle, 1, 0, 0, null);
            int code = GetErrorCodeFunc(handle);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
            return value;
        }

        /// <summary>
        /// Writes property 1 through the second int setter, SetIntFunc2, while SetMode uses the
        /// first; both reach the same Set export.
        /// </summary>
        internal void SetCount(int value) {
            if ((handle == System.IntPtr.Zero)) {
                return;
            }
            int code = SetIntFunc2(handle, 1, 0, value, 0);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
        }

        /// <summary>
        /// Property 2 read as a plain int, or 0 without a native object.
        /// </summary>
        internal unsafe int GetMode() {
            if ((handle == System.IntPtr.Zero)) {
                return 0;
            }
            int value = GetIntFunc(handle, 2, 0, 0, null);
            int code = GetErrorCodeFunc(handle);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
            return value;
        }

        /// <summary>
        /// Writes property 2 through SetIntFunc; a nonzero return becomes a CngException.
        /// </summary>
        internal void SetMode(int value) {
            if ((handle == System.IntPtr.Zero)) {
                return;
            }
            int code = SetIntFunc(handle, 2, 0, value, 0);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
        }

        /// <summary>
        /// Property 3 is 64-bit, so it comes back through the long pointer rather than the return
        /// value. value starts at 0, so a call that writes nothing still yields 0 when no error
        /// code is set.
        /// </summary>
        internal unsafe long GetPosition() {
            if ((handle == System.IntPtr.Zero)) {
                return 0;
            }
            long value = 0;
            GetPtrLongFunc(handle, 3, 0, 0, &value);
            int code = GetErrorCodeFunc(handle);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
            return value;
        }

        /// <summary>
        /// Passes the position by reference so the native side receives a pointer to all 64 bits.
        /// Because value is this method's own copy, anything the callee writes there does not reach
        /// the caller.
        /// </summary>
        internal void SetPosition(long value) {
            if ((handle == System.IntPtr.Zero)) {
                return;
            }
            int code = SetLongFunc(handle, 3, 0, ref value, 0);
            if ((code != 0)) {
                throw new CngException(code, GetLastErrorText(handle));
            }
        }

        /// <summary>
        /// Probe for the system-wide Linux library. Calling an import makes the runtime try to load
        /// its module, so one call with a zero handle and property id 8007 is enough.
        /// DllNotFoundException means the module could not be found or loaded, and the result is
        /// false.
        /// </summary>
        private bool IsSystemLibraryAvailable() {
            try {
                // The arguments only serve to make a call; the return value is ignored, and all
                // that matters is whether the runtime could load the module.
                LinuxSetString(System.IntPtr.Zero, 8007, 0, "", 0);
            }
            catch (System.DllNotFoundException ) {
                return false;
            }
            catch (System.Exception ) {
            }
            // Reached when the call returned or threw anything other than DllNotFoundException,
            // such as a missing entry point, which still shows the module loaded.
            return true;
        }
    }
}
