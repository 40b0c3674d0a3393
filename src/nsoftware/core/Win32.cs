using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace nsoftware.core
{
    /// <summary>
    /// Native helpers for enumerating object-manager directories, reading the OS build, and calling
    /// logon-session, console and window-message functions.
    /// </summary>
    internal class Win32 {
        /// <summary>
        /// Access rights requested when opening an object directory so that it can be both listed
        /// and traversed.
        /// </summary>
        const uint DirectoryQueryAccess = 0x0001;
        const uint DirectoryTraverseAccess = 0x0002;
        /// <summary>
        /// Status codes returned by NtQueryDirectoryObject.
        /// </summary>
        const uint StatusMoreEntries = 0x105;
        const uint StatusNoMoreEntries = 0x8000001A;

        #region DllImports

        [DllImport("ntdll.dll")]
        public static extern int NtOpenDirectoryObject(out Microsoft.Win32.SafeHandles.SafeFileHandle DirectoryHandle, uint DesiredAccess, 
              ref Win32.OBJECT_ATTRIBUTES ObjectAttributes);

        [DllImport("ntdll.dll")]
        public static extern int NtQueryDirectoryObject(Microsoft.Win32.SafeHandles.SafeFileHandle DirectoryHandle, IntPtr Buffer, int Length, 
              [MarshalAs(UnmanagedType.U1)] bool ReturnSingleEntry, [MarshalAs(UnmanagedType.U1)] bool RestartScan, ref uint Context, out uint ReturnLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, BestFitMapping = false)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr FindWindow(string name1, string name2);

        [DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern Int32 SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string msg);

        [DllImport("user32.dll", SetLastError=true)]
        public static extern bool ChangeWindowMessageFilter(uint msg, uint flag);

        [DllImport("kernel32", SetLastError=true)]
        public static extern bool AttachConsole(Int32 dwProcessId);

        [DllImport("kernel32", SetLastError=true)]
        public static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32", SetLastError=true)]
        public static extern bool FreeConsole();

        [DllImport("Secur32.dll")]
        public static extern uint LsaEnumerateLogonSessions(out UInt64 LogonSessionCount, out IntPtr LogonSessionList);

        [DllImport("Secur32.dll")]
        public static extern uint LsaGetLogonSessionData(IntPtr luid, out IntPtr ppLogonSessionData);

        [DllImport("secur32.dll", SetLastError=false)]
        public static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport("kernel32.dll")]
        public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
        #endregion

        #region Structs
        
        public struct LsaString
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        public struct Luid
        {
            public UInt32 LowPart;
            public UInt32 HighPart;
        }

        public struct SecurityLogonSessionData
        {
            public UInt32 Size;
            public Luid LogonId;
            public LsaString UserName;
            public LsaString LogonDomain;
            public LsaString AuthenticationPackage;
            public UInt32 LogonType;
            public UInt32 Session;
            public IntPtr Sid;
            public UInt64 LogonTime;
            public LsaString LogonServer;
            public LsaString DnsDomainName;
            public LsaString Upn;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// The UNICODE_STRING structure is used to pass strings to kernel mode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        public struct UNICODE_STRING : IDisposable
        {
            public ushort Length;               //Length of the string buffer in bytes -- not including any terminating null
            public ushort MaximumLength;        //MaximumLength = Length + sizeof(char)
            private IntPtr buffer;              // The null-terminated string.

            public UNICODE_STRING(string s)
            {
                // Lengths are in bytes, at two bytes per UTF-16 character. For "abc", Length is 6
                // and MaximumLength is 8, counting the terminator. Both are ushort, so very long
                // names wrap.
                Length = (ushort)(s.Length * 2);
                MaximumLength = (ushort)(Length + 2);
                buffer = Marshal.StringToHGlobalUni(s);
            }

            public void Dispose()
            {
                Marshal.FreeHGlobal(buffer);
                // Zeroing the pointer makes a second Dispose free a null pointer.
                buffer = IntPtr.Zero;
            }

            public override string ToString()
            {
                return Marshal.PtrToStringUni(buffer);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OBJECT_ATTRIBUTES : IDisposable
        {
            /// <summary>
            /// Length of the structure in bytes.
            /// </summary>
            public Int32 Length;

            /// <summary>
            /// A handle to the root object directory for the path name specified by ObjectName.
            /// If RootDirectory is NULL, ObjectName must point to a fully qualified object name that includes the full path to the target object.
            /// If RootDirectory is non-NULL, ObjectName points to a file name or path name relative to the RootDirectory directory.
            /// RootDirectory must specify a directory object handle returned by NtOpenDirectoryObject
            /// or NtCreateDirectoryObject, or by an object manager type-specific object creation routine.
            /// </summary>
            public IntPtr RootDirectory;

            /// <summary>
            /// internal pointer to a unicode string containing object name
            /// </summary>
            private IntPtr objectName;

            public UInt32 Attributes;
            /// <summary>
            /// A pointer to a SECURITY_DESCRIPTOR structure representing the security descriptor of the new object.
            /// If NULL, the object will be assigned the default security descriptor of the access token of the caller.
            /// </summary>
            public IntPtr SecurityDescriptor;

            /// <summary>
            /// A pointer to an SECURITY_QUALITY_OF_SERVICE structure that specifies the 
            /// client's impersonation level and context tracking mode.
            /// These values are used to indicate the security impersonation level and context 
            /// tracking mode (static or dynamic) that are to be used when opening handles to 
            /// the object for clients.
            /// If NULL, the object inherits the client's security impersonation level and context tracking mode.
            /// </summary>
            public IntPtr SecurityQualityOfService;

            public OBJECT_ATTRIBUTES(string name, UInt32 attrs)
            {
                Length = 0;
                RootDirectory = IntPtr.Zero;
                objectName = IntPtr.Zero;
                Attributes = attrs;
                SecurityDescriptor = IntPtr.Zero;
                SecurityQualityOfService = IntPtr.Zero;

                // Length is taken only after every field has been assigned, since the struct must
                // be fully set before it is marshalled. It is the marshalled size of the struct,
                // not the length of the name.
                Length = Marshal.SizeOf(this);
                // The setter copies the UNICODE_STRING into unmanaged memory owned by this struct,
                // and Dispose releases that copy.
                ObjectName = new UNICODE_STRING(name);
            }

            /// <summary>
            /// Rather than  using a Unicode string ptr, use Unicode string structure.
            /// </summary>
            public UNICODE_STRING ObjectName
            {
                get
                {
                    return (UNICODE_STRING)Marshal.PtrToStructure(objectName, typeof(UNICODE_STRING));
                }
                set
                {
                    // On the first set, memory is allocated. On later sets the old contents are
                    // destroyed before the new value is written into the same block.
                    bool fDeleteOld = objectName != IntPtr.Zero;
                    if (!fDeleteOld)
                        objectName = Marshal.AllocHGlobal(Marshal.SizeOf(value));
                    Marshal.StructureToPtr(value, objectName, fDeleteOld);
                }
            }

            public void Dispose()
            {
                if (objectName != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(objectName, typeof(UNICODE_STRING));
                    Marshal.FreeHGlobal(objectName);
                    objectName = IntPtr.Zero;
                }
            }
        }


        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int Delegate_RtlGetVersion(ref Rtl_OSVersionInfo osv);


        /// <summary>
        /// One record of a directory query, holding the object's name and the name of its type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct OBJECT_DIRECTORY_INFORMATION
        {
            public UNICODE_STRING Name;
            public UNICODE_STRING TypeName;
        }
        #endregion

        /// <summary>
        /// Returns the names of the objects in an object-manager directory whose type name equals
        /// filterTypeName exactly. Any open or query failure yields the entries gathered so far, or
        /// an empty list.
        /// </summary>
        public static List<string> EnumerateDirectoryObjects(string dir, string filterTypeName)
        {
            List<string> result = new List<string>();
            var attr = new OBJECT_ATTRIBUTES(dir, 0);
            Microsoft.Win32.SafeHandles.SafeFileHandle directoryHandle;
            IntPtr buffer = IntPtr.Zero;
            int status = NtOpenDirectoryObject(out directoryHandle, DirectoryQueryAccess | DirectoryTraverseAccess, ref attr);
            try
            {
                // If the directory cannot be opened, an empty list is returned. The finally block
                // still runs and closes the handle.
                if(status!=0)
                    return result;

                // The buffer is 64 KiB. The fixed-size entry records come first, and the strings
                // they point to follow in the same block.
                buffer = Marshal.AllocHGlobal(65536);
                bool restart = true;
                uint context = 0;
                uint curContext = 0;
                while (true)
                {
                    uint qdirResultLen;
                    int queryStatus = NtQueryDirectoryObject(directoryHandle, buffer, 65536, false, restart, ref context, out qdirResultLen);

                    //we have some stuff in buffer
                    if (queryStatus == 0 || queryStatus == StatusMoreEntries)
                    {
                        // The entries are laid out as an array of equal-size records, so entry i
                        // starts at buffer + i * nSize.
                        int nSize = Marshal.SizeOf(default(OBJECT_DIRECTORY_INFORMATION));
                        // The context value is a running count of entries handed out so far, so
                        // context minus curContext is the number of entries in this batch. For
                        // example, if the first call leaves context at 40 and the next at 65, the
                        // second batch holds 25 entries.
                        for (int i = 0; i < context - curContext; i++)
                        {
                            // Each entry's Name and TypeName point into the query buffer. Read
                            // them with ToString while the buffer is still allocated, and never
                            // Dispose these copies, because their pointers were not allocated by
                            // UNICODE_STRING.
                            OBJECT_DIRECTORY_INFORMATION currEntry = (OBJECT_DIRECTORY_INFORMATION)Marshal.PtrToStructure((IntPtr)(buffer.ToInt64() + (nSize * i)), typeof(OBJECT_DIRECTORY_INFORMATION));
                            if (currEntry.TypeName.ToString() == filterTypeName)
                            {
                                result.Add(currEntry.Name.ToString());
                            }
                        }

                    }
                    //hit the end
                    if (queryStatus != 0x105)
                        break;
                    //move to next
                    curContext = context;
                    // After the first call the scan resumes from the context value rather than
                    // starting again from the first entry.
                    restart = false;
                }
            } finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                directoryHandle.Close();
            }
            return result;
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct Rtl_OSVersionInfo
        {
            public Int32 dwOSVersionInfoSize;
            public Int32 dwMajorVersion;
            public Int32 dwMinorVersion;
            public Int32 dwBuildNumber;
            public Int32 dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=128)]
            public string szCSDVersion;
        }

        /// <summary>
        /// Merges drive letters from every session's DosDevices directories, from the global
        /// directory and from the managed API. The result has no duplicates and uses the "C:" form.
        /// </summary>
        public static string[] GetUsedDriveLetters() {
            var results = new List<string>();
            try
            {
                // GLOBAL?? always get merged with Sessions\*?\ view by current session
                var linksGlobal = EnumerateDirectoryObjects(@"\GLOBAL??", "SymbolicLink");

                // Get list of defined sessions
                var sessions = EnumerateDirectoryObjects(@"\Sessions", "Directory");
                for (int i=0;i<sessions.Count;i++)
                {
                    // Each session directory holds its own DosDevices directory, whose
                    // subdirectories hold that session's links.
                    string dosdevspath = @"\Sessions\" + sessions[i] + @"\DosDevices";
                    var dosDevices = EnumerateDirectoryObjects(dosdevspath, "Directory");
                    for (int n = 0; n < dosDevices.Count; n++)
                    {
                        // Inbuilt devices in session are offset by a weird prefix of 00000000-00000000-<luid of the session>
                        // We still need to take these when listing the drives in that session
                        var sessionSpecific = EnumerateDirectoryObjects(dosdevspath + @"\" + dosDevices[n], "SymbolicLink");
                        // Session links are appended to the global list so that one letter filter
                        // below applies to all of them.
                        linksGlobal.AddRange(sessionSpecific);
                    }
                }

                for (int i = 0; i < linksGlobal.Count; i++)
                {
                    // Only names of the exact form uppercase letter plus colon, such as "E:",
                    // count as drive letters.
                    if (linksGlobal[i].Length == 2 && linksGlobal[i][1]==':' && linksGlobal[i][0]>='A' && linksGlobal[i][0]<='Z')
                    {
                        results.Add(linksGlobal[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure of the native enumeration is logged and not rethrown. The managed list
                // below is still merged in.
                Sftp.RegistryHelper.LogMessage(5, @"Failed to get used drives with unmanaged API: " + ex.Message);
            }
            Sftp.RegistryHelper.LogMessage(5, "Used drive letters (unmanaged API): " + string.Join(",", results.ToArray()));
            var drives = Directory.GetLogicalDrives();
            Sftp.RegistryHelper.LogMessage(5, "Used drive letters (managed API): " + String.Join(",", drives));
            //also add the drives reported by the managed API
            for (int i=0;i<drives.Length;i++)
            {
                // GetLogicalDrives returns "C:\". Trimming gives "C:" so that Contains matches
                // entries from the native list.
                string currDrive = drives[i].TrimEnd('\\');
                if (!results.Contains(currDrive))
                    results.Add(currDrive);
            }
            Sftp.RegistryHelper.LogMessage(5, "Used drive letters: " + string.Join(",", results.ToArray()));
            return results.ToArray();
        }
        /// <summary>
        /// Win32 helper to retrieve OS build number
        /// </summary>
        /// <returns>0 if unsuccessful, otherwise current OS build number</returns>
        public static int GetWindowsBuildNumber()
        {
            IntPtr ntdll = IntPtr.Zero;
            try
            {
                // Load ntdll.dll into memory
                ntdll = LoadLibrary("ntdll.dll");

                // If ntdll loaded
                if (ntdll != IntPtr.Zero)
                {
                    // Get a reference to the RtlGetVersion function
                    IntPtr functionPointer = GetProcAddress(ntdll, "RtlGetVersion");
                    if (functionPointer != IntPtr.Zero)
                    {
                        // RtlGetVersion is bound at run time through GetProcAddress, and a missing
                        // export leaves the pointer zero and the method returns 0.
                        var fn = (Delegate_RtlGetVersion)
                            Marshal.GetDelegateForFunctionPointer(
                            functionPointer,
                            typeof(Delegate_RtlGetVersion));
                            
                        Rtl_OSVersionInfo vInfo = new Rtl_OSVersionInfo();
                        vInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(Rtl_OSVersionInfo));
                        // RtlGetVersion returns 0 on success. Any other result falls through to
                        // the return of 0.
                        if (fn!=null && fn(ref vInfo) == 0)
                            return vInfo.dwBuildNumber;
                    }
                    FreeLibrary(ntdll);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                FreeLibrary(ntdll);
            }
            return 0;
        }
        /// <summary>
        /// The message name is built with string.Format. The same formatted name yields the same
        /// message id in every process.
        /// </summary>
        public static int RegisterFormattedWindowMessage(string format, params object[] args)
        {
            return RegisterWindowMessage(string.Format(format, args));
        }
    }
}
