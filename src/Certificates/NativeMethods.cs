/*
 * Declares native Windows entry points and matching structure layouts for object-directory
 * listing, module loading, window messaging, console attachment and logon-session queries, plus
 * two helpers built on them. GetUsedDriveLetters walks the object namespace for drive-letter
 * symbolic links and merges the result with the managed logical-drive list.
 * RegisterFormattedMessage formats a name before registering it as a window message. The
 * structures mirror native layouts field by field, so their field order matters.
 */
using System;
using System.Runtime.InteropServices;

namespace Certificates
{
    partial class NativeMethods
    {
        [DllImport("ntdll.dll")]
        public static extern int NtOpenDirectoryObject(out Microsoft.Win32.SafeHandles.SafeFileHandle directoryHandle, uint desiredAccess, ref ObjectAttributes objectAttributes);

        [DllImport("ntdll.dll")]
        public static extern int NtQueryDirectoryObject(
          Microsoft.Win32.SafeHandles.SafeFileHandle directoryHandle,
          nint buffer,
          int length,
          bool returnSingleEntry,
          bool restartScan,
          ref uint context,
          out uint returnLength);

        /// <summary>
        /// Access rights and status codes used when opening and listing object directories.
        /// </summary>
        const uint DirectoryQuery = 1;
        const uint DirectoryTraverse = 2;
        const uint StatusMoreEntries = 0x105;
        const uint StatusNoMoreEntries = 0x8000001A;

        /// <summary>
        /// Mirrors the native counted string: a byte length, a capacity and a pointer to an
        /// unmanaged UTF-16 copy that this struct owns.
        /// </summary>
        public struct UnicodeString : IDisposable
        {
            public ushort Length;
            public ushort MaximumLength;
            nint _buffer;

            public UnicodeString(string text)
            {
                // Length is in bytes, two per UTF-16 unit, and MaximumLength adds room for the
                // terminator that StringToHGlobalUni writes; the ushort casts only hold strings
                // shorter than 32767 characters.
                Length = (ushort)(text.Length * 2);
                MaximumLength = (ushort)(Length + 2);
                _buffer = Marshal.StringToHGlobalUni(text);
            }

            /// <summary>
            /// Frees the unmanaged copy and zeroes the pointer; copies of the struct share that
            /// pointer, so only one of them should be disposed.
            /// </summary>
            public void Dispose()
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = nint.Zero;
            }

            public override string ToString()
            {
                return Marshal.PtrToStringUni(_buffer);
            }
        }

        public partial struct ObjectAttributes : IDisposable
        {
            public int Length;
            public nint RootDirectory;
            nint _objectName;
            public uint Attributes;
            public nint SecurityDescriptor;
            public nint SecurityQualityOfService;

            /// <summary>
            /// Length must hold the struct's own size. It is computed only after every field has a
            /// value, because a struct constructor cannot use this before then.
            /// </summary>
            public ObjectAttributes(string name, uint attributes)
            {
                Length = 0;
                RootDirectory = nint.Zero;
                _objectName = nint.Zero;
                Attributes = attributes;
                SecurityDescriptor = nint.Zero;
                SecurityQualityOfService = nint.Zero;
                Length = Marshal.SizeOf(this);
                ObjectName = new UnicodeString(name);
            }
        }

        /// <summary>
        /// A module handle from LoadLibrary stays usable for GetProcAddress until FreeLibrary
        /// releases it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern nint LoadLibrary(string fileName);
        [DllImport("kernel32.dll")]
        public static extern nint GetProcAddress(nint module, string procName);
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(nint module);

        [DllImport("user32")]
        public static extern nint FindWindow(string className, string windowName);
        [DllImport("user32")]
        public static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);
        [DllImport("user32.dll")]
        public static extern int SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

        /// <summary>
        /// Signature for invoking a native function pointer that fills an OsVersionInfo in place.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate int OsVersionCallback(ref OsVersionInfo osv);

        /// <summary>
        /// SizeOfInfo is the structure's size field, and CsdVersion is a fixed inline buffer of 128
        /// characters, so marshaling copies it by value.
        /// </summary>
        internal struct OsVersionInfo
        {
            public int SizeOfInfo;
            public int MajorVersion;
            public int MinorVersion;
            public int BuildNumber;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
        }

        public static string[] GetUsedDriveLetters()
        {
            System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();

            try
            {
                // Global symbolic links come first, then links from each session's DosDevices
                // subdirectories, so drive mappings visible in only one logon session are
                // included.
                var symlinks = GetDirectoryObjects("\\GLOBAL??", "SymbolicLink");
                var sessions = GetDirectoryObjects("\\Sessions", "Directory");
                for (int i = 0; i < sessions.Count; i++)
                {
                    string path = "\\Sessions\\" + sessions[i] + "\\DosDevices";
                    var devices = GetDirectoryObjects(path, "Directory");
                    for (int k = 0; k < devices.Count; k++)
                    {
                        var localsymlinks = GetDirectoryObjects(path + "\\" + devices[k], "SymbolicLink");
                        symlinks.AddRange(localsymlinks);
                    }
                }

                for (int k = 0; k < symlinks.Count; k++)
                {
                    // Only two-character names ending in a colon are kept as drive letters.
                    if (symlinks[k].Length == 2 && symlinks[k][1] == ':' && symlinks[k][0] >= 'A' && symlinks[k][1] <= 'Z')
                    {
                        ret.Add(symlinks[k]);
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and the managed list below still supplies drives; because
                // filtering runs after enumeration, a failure part-way leaves the native list
                // empty.
                Logger.Log(5, "Failed to get used drives with unmanaged API: " + exc.Message);
            }

            Logger.Log(5, "Used drive letters (unmanaged API): " + string.Join(",", ret.ToArray()));

            // Names such as C:\ lose their trailing backslash so they match the native form, and
            // duplicates are skipped. Native entries stay ahead of managed-only ones.
            string[] lds = System.IO.Directory.GetLogicalDrives();

            Logger.Log(5, "Used drive letters (managed API): " + string.Join(",", lds));

            for (int k = 0; k < lds.Length; k++)
            {
                string d = lds[k].TrimEnd('\\');
                if (!ret.Contains(d))
                {
                    ret.Add(d);
                }
            }

            Logger.Log(5, "Used drive letters: " + string.Join(",", ret.ToArray()));

            return ret.ToArray();
        }

        /// <summary>
        /// Use this method to register your window message identifier for sending a command to another process.
        /// You can then use this identifier in any SendMessage call to instruct another process to perform this command.
        /// </summary>
        /// <param name="message">Specify here the message string of the command which you will send from your process to another process to instruct it to perform this command.</param>
        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        /// <summary>
        /// Adds or removes a message from the process's message filter, deciding whether
        /// lower-integrity processes can deliver it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ChangeWindowMessageFilter(uint message, uint flag);

        /// <summary>
        /// Registers a window message whose text is built with string.Format.
        /// </summary>
        /// <param name="format">Message with format keys.</param>
        /// <param name="args">Substitution values.</param>
        public static int RegisterFormattedMessage(string format, params object[] args)
        {
            // The same formatted text gives the same identifier in every process that registers
            // it, so sender and receiver must format identically.
            return RegisterWindowMessage(string.Format(format, args));
        }

        /// <summary>
        /// Console attach, lookup and release for the calling process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern nint GetConsoleWindow();
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeConsole();

        /// <summary>
        /// The session list is an unmanaged array of LUIDs. Both it and each buffer from
        /// LsaGetLogonSessionData must be released with LsaFreeReturnBuffer, and these calls return
        /// status codes rather than setting the last Win32 error.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = false)]
        public static extern uint LsaEnumerateLogonSessions(out ulong logonSessionCount, out nint logonSessionList);

        /// <summary>
        /// logonId is a pointer to one LUID in the enumerated array, not the LUID value itself.
        /// </summary>
        [DllImport("Secur32.dll", SetLastError = false)]
        public static extern uint LsaGetLogonSessionData(nint logonId, out nint sessionData);

        [DllImport("secur32.dll", SetLastError = false)]
        public static extern uint LsaFreeReturnBuffer(nint buffer);

        /// <summary>
        /// Maps a process to its session number, comparable with LogonSessionData.Session.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

        /// <summary>
        /// Each member owns its own unmanaged buffer and needs its own Dispose.
        /// </summary>
        public struct UnicodeStringPair
        {
            public UnicodeString Primary;
            public UnicodeString Secondary;
        }

        /// <summary>
        /// Mirrors the native logon-session record; its strings are LsaString values whose buffers
        /// point into memory returned by LsaGetLogonSessionData.
        /// </summary>
        public struct LogonSessionData
        {
            public uint Size;
            public Luid LogonId;
            public LsaString UserName;
            public LsaString LogonDomain;
            public LsaString AuthenticationPackage;
            public uint LogonType;
            public uint Session;
            public nint Sid;
            public ulong LogonTime;
            public LsaString LogonServer;
            public LsaString DnsDomainName;
            public LsaString Upn;
        }

        /// <summary>
        /// A 64-bit identifier split into two 32-bit halves in native order.
        /// </summary>
        public struct Luid
        {
            public uint LowPart;
            public uint HighPart;
        }

        /// <summary>
        /// Same layout as UnicodeString but with a raw pointer, for strings not allocated by this
        /// code; Length is in bytes.
        /// </summary>
        public struct LsaString
        {
            public ushort Length;
            public ushort MaximumLength;
            public nint Buffer;
        }
    }
}
