using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Sftp
{
    /// <summary>
    /// Settings storage in the registry, the program's modes and title, logging, the licence, and
    /// the UI/service command channel. Several members answer to more than one name: each name is
    /// one that a caller uses.
    /// </summary>
    internal static partial class RegistryHelper
    {
        #region Registry

        private static string baseKey = @"SOFTWARE\" + Certificates.ProductInfo.VendorKey + @"\" + Certificates.ProductInfo.ProductSlug + @"\24";

        /// <summary>
        /// The hive the settings live in: the machine's, or the current user's in isolated mode.
        /// </summary>
        public static RegistryKey RootKey = Registry.LocalMachine;

        public static string GetBaseKey()
        {
            return baseKey;
        }

        public static string GetRegistryPath()
        {
            return GetBaseKey();
        }

        public static void SetBaseKey(string key)
        {
            baseKey = key;
        }

        private static RegistryKey OpenKey(string key, bool writable)
        {
            key = key.TrimEnd('\\');
            return writable ? RootKey.CreateSubKey(key) : RootKey.OpenSubKey(key);
        }

        public static object GetValue(string key, string name, object defaultValue)
        {
            using (RegistryKey k = OpenKey(key, false))
            {
                return k == null ? defaultValue : k.GetValue(name, defaultValue);
            }
        }

        /// <summary>
        /// The value of the first of the names that the key holds.
        /// </summary>
        public static object GetFirstValue(string key, string[] names, object defaultValue)
        {
            using (RegistryKey k = OpenKey(key, false))
            {
                if (k != null)
                {
                    foreach (string name in names)
                    {
                        object value = k.GetValue(name);
                        if (value != null)
                            return value;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Writes an int as a DWORD, a long as a QWORD and a string as a string value.
        /// </summary>
        public static void SetValue(string key, string name, object value)
        {
            using (RegistryKey k = OpenKey(key, true))
            {
                if (value is long)
                    k.SetValue(name, value, RegistryValueKind.QWord);
                else
                    k.SetValue(name, value);
            }
        }

        public static void DeleteValue(string key, string name)
        {
            using (RegistryKey k = RootKey.OpenSubKey(key.TrimEnd('\\'), true))
            {
                if (k != null)
                    k.DeleteValue(name, false);
            }
        }

        public static void DeleteKey(string key)
        {
            RootKey.DeleteSubKeyTree(key.TrimEnd('\\'), false);
        }

        public static void DeleteRegistryKey(string key)
        {
            DeleteKey(key);
        }

        public static bool KeyExists(string key)
        {
            using (RegistryKey k = OpenKey(key, false))
            {
                return k != null;
            }
        }

        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        public static string[] GetSubKeyNames(string key)
        {
            using (RegistryKey k = OpenKey(key, false))
            {
                return k == null ? null : k.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Null when the key does not exist.
        /// </summary>
        public static string[] GetValueNames(string key)
        {
            using (RegistryKey k = OpenKey(key, false))
            {
                return k == null ? null : k.GetValueNames();
            }
        }

        /// <summary>
        /// Content types by file extension, used when no content types are stored.
        /// </summary>
        public static Dictionary<string, string> GetDefaultContentTypes()
        {
            Dictionary<string, string> types = new Dictionary<string, string>();
            types[".txt"] = "text/plain";
            types[".htm"] = "text/html";
            types[".html"] = "text/html";
            types[".css"] = "text/css";
            types[".csv"] = "text/csv";
            types[".xml"] = "application/xml";
            types[".json"] = "application/json";
            types[".js"] = "application/javascript";
            types[".pdf"] = "application/pdf";
            types[".zip"] = "application/zip";
            types[".gif"] = "image/gif";
            types[".jpg"] = "image/jpeg";
            types[".jpeg"] = "image/jpeg";
            types[".png"] = "image/png";
            types[".svg"] = "image/svg+xml";
            types[".mp3"] = "audio/mpeg";
            types[".mp4"] = "video/mp4";
            return types;
        }

        private static bool RegistryWritable()
        {
            try
            {
                using (RegistryKey k = OpenKey(GetBaseKey(), true))
                {
                    return k != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Gives the user full control of the settings key (run elevated by /modifyregelevated).
        /// </summary>
        public static void ModifyRegistry(string user)
        {
            using (RegistryKey k = RootKey.CreateSubKey(GetBaseKey()))
            {
                RegistrySecurity security = k.GetAccessControl();
                security.AddAccessRule(new RegistryAccessRule(user, RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                k.SetAccessControl(security);
            }
        }

        /// <summary>
        /// Runs this program again, elevated, with the command and its arguments, and waits for it.
        /// The command is passed as it is; each argument is quoted.
        /// </summary>
        public static void RunElevated(string command, params string[] args)
        {
            StringBuilder arguments = new StringBuilder(command);
            foreach (string arg in args)
                arguments.Append(" \"").Append(arg).Append('"');
            ProcessStartInfo info = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, arguments.ToString());
            info.UseShellExecute = true;
            info.Verb = "runas";
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The object as one command-line argument (Base64 of its binary serialization).
        /// </summary>
        public static string Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string text)
        {
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(text)))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// The arguments less the first one equal to arg.
        /// </summary>
        public static string[] RemoveArgument(string[] args, string arg)
        {
            List<string> list = new List<string>(args);
            list.Remove(arg);
            return list.ToArray();
        }

        #endregion

        #region Modes and titles

        public static bool IsolatedMode { get; set; }

        public static bool IsIsolated
        {
            get { return IsolatedMode; }
        }

        public static bool IsReadOnly { get; set; }

        public static bool IsRunningAsService { get; set; }

        public static string AppTitle { get; set; } = Certificates.ProductInfo.ProductTitle;

        public static string ProductTitle
        {
            get { return AppTitle; }
        }

        public static string _8jc
        {
            get { return AppTitle; }
        }

        /// <summary>
        /// Whether another process of this program runs in this user's session.
        /// </summary>
        public static bool IsRunningForCurrentUser()
        {
            Process current = Process.GetCurrentProcess();
            uint session;
            if (!nsoftware.core.Win32.ProcessIdToSessionId((uint)current.Id, out session))
                return false;
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                uint other;
                if (process.Id != current.Id && nsoftware.core.Win32.ProcessIdToSessionId((uint)process.Id, out other) && other == session)
                    return true;
            }
            return false;
        }

        #endregion

        #region Logging

        private static readonly object sysLogLock = new object();
        private static UdpClient sysLog;
        private static IPEndPoint sysLogTarget;
        private static RollingFileTraceListener traceListener;

        /// <summary>
        /// Raises the line to this process's log listeners; the service also sends it to the UI
        /// while the UI is open; and it goes to the syslog address when one is set.
        /// </summary>
        public static void Log(int level, string message)
        {
            CommanderClient client = LoggerHost.ControlClient;
            client.RaiseLogMessage(level, message);
            if (IsRunningAsService && isUIOpen)
            {
                try
                {
                    client.WriteLog(level, message);
                }
                catch (Exception)
                {
                }
            }
            WriteSysLog(level, message);
        }

        public static void WriteLog(int level, string message)
        {
            Log(level, message);
        }

        public static void LogMessage(int level, string message)
        {
            Log(level, message);
        }

        public static void _UYc(int level, string message)
        {
            Log(level, message);
        }

        /// <summary>
        /// Sends log lines to the syslog server at address ("host" or "host:port", UDP, port 514 by
        /// default); an empty address turns it off.
        /// </summary>
        public static void ConfigureSysLog(string address)
        {
            lock (sysLogLock)
            {
                if (sysLog != null)
                    sysLog.Close();
                sysLog = null;
                if (string.IsNullOrEmpty(address))
                    return;
                try
                {
                    string host = address;
                    int port = 514;
                    int colon = address.LastIndexOf(':');
                    if (colon > 0 && int.TryParse(address.Substring(colon + 1), out port))
                        host = address.Substring(0, colon);
                    else
                        port = 514;
                    IPAddress ip;
                    if (!IPAddress.TryParse(host, out ip))
                        ip = Dns.GetHostAddresses(host)[0];
                    sysLogTarget = new IPEndPoint(ip, port);
                    sysLog = new UdpClient(ip.AddressFamily);
                }
                catch (Exception e)
                {
                    LoggerHost.ControlClient.RaiseLogMessage(1, "Cannot use the syslog address " + address + ": " + e.Message);
                }
            }
        }

        public static void SetupLogReading(string address)
        {
            ConfigureSysLog(address);
        }

        public static void SetSysLogAddress(string address)
        {
            ConfigureSysLog(address);
        }

        private static void WriteSysLog(int level, string message)
        {
            lock (sysLogLock)
            {
                if (sysLog == null || level > LoggerHost.ControlClient.LogLevel)
                    return;
                // user facility (1); level 1 error, 2 warning, 3 info, higher debug, 0 notice
                int severity = level == 0 ? 5 : level == 1 ? 3 : level == 2 ? 4 : level == 3 ? 6 : 7;
                string line = "<" + (8 + severity) + ">" + DateTime.Now.ToString("MMM dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                    + " " + Environment.MachineName + " " + Process.GetCurrentProcess().ProcessName + ": " + message.Trim();
                byte[] data = Encoding.UTF8.GetBytes(line);
                try
                {
                    sysLog.Send(data, data.Length, sysLogTarget);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Null when the log file can be written, otherwise the reason it cannot.
        /// </summary>
        public static string ValidateLogFile(string path)
        {
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!Directory.Exists(folder))
                    return "The folder \"" + folder + "\" does not exist.";
                using (new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                }
                return null;
            }
            catch (Exception e)
            {
                return "The log file \"" + path + "\" cannot be written: " + e.Message;
            }
        }

        /// <summary>
        /// Whether the trace listener writes to this file now.
        /// </summary>
        public static bool IsCurrentLogFile(string path)
        {
            RollingFileTraceListener listener = traceListener;
            return listener != null && string.Equals(Path.GetFullPath(listener.GetFilePath()), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        }

        public static void ShowError(string message)
        {
            MessageBox.Show(message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void _Qtc(string message)
        {
            ShowError(message);
        }

        /// <summary>
        /// The system line of the start banner.
        /// </summary>
        public static string GetSystemInfo()
        {
            return "OS: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)")
                + ", CLR " + Environment.Version;
        }

        public static string GetLicenseStateText()
        {
            return GetSystemInfo();
        }

        #endregion

        #region Licence

        /// <summary>
        /// The runtime licence of the virtual-drive component. No key is held.
        /// </summary>
        public static readonly byte[] RuntimeKey = new byte[0];

        /// <summary>
        /// The installed licence, or null with the reason in error.
        /// </summary>
        private static string ReadLicense(out string error)
        {
            int code = 0;
            string license = null;
            error = null;
            try
            {
                LicenseNative.GetLicense(0, null, ref code, ref license, false);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (license != null && code == 0)
                return license;
            if (error == null)
                error = "code " + code;
            return null;
        }

        public static string LicenseInfo
        {
            get
            {
                string error;
                string license = ReadLicense(out error);
                return license ?? "none (" + error + ")";
            }
        }

        /// <summary>
        /// Whether a licence is installed; when not, logs why and, with showMessage, shows it.
        /// </summary>
        public static bool HasLicense(bool showMessage)
        {
            string error;
            if (ReadLicense(out error) != null)
                return true;
            string message = "No valid license was found (" + error + ") [nodeid: " + NodeIdentity.GetNodeId() + "].";
            Log(1, message);
            if (showMessage)
                ShowError(message);
            return false;
        }

        public static bool CheckLicense()
        {
            return HasLicense(true);
        }

        /// <summary>
        /// For drives that log in through Pageant (AuthType 4): whether its window is there;
        /// when not, says so.
        /// </summary>
        public static bool EnsureDriverInstalled()
        {
            if (nsoftware.core.Win32.FindWindow("Pageant", "Pageant") != IntPtr.Zero)
                return true;
            string message = "Pageant is not running. Start Pageant and add the key, then start the drive again.";
            Log(1, message);
            ShowError(message);
            return false;
        }

        #endregion

        #region UI and service channel

        /// <summary>
        /// Set by the service while the UI is open.
        /// </summary>
        public static bool isUIOpen;

        public static string[] MountedPaths { get; set; } = new string[0];

        private static long lastBytesReceived;
        private static long lastBytesSent;
        private static DateTime lastSpeedTime = DateTime.MinValue;

        private static void Send(string text)
        {
            try
            {
                LoggerHost.ControlClient.SendCommand(text);
            }
            catch (Exception e)
            {
                Log(5, "Cannot send \"" + text + "\": " + e.Message);
            }
        }

        /// <summary>
        /// UI to service; nothing is sent until the service has told its port.
        /// </summary>
        public static void SendServiceCommand(string command)
        {
            if (LoggerHost.ControlClient.RemotePort != 0)
                Send(command);
        }

        /// <summary>
        /// Another instance to the UI, after ControlClient.Connect.
        /// </summary>
        public static void SendCommand(string command)
        {
            Send(command);
        }

        /// <summary>
        /// Service to UI, while the UI is open.
        /// </summary>
        public static void SendMessage(string message)
        {
            if (isUIOpen)
                Send(message);
        }

        public static void CloseChannel()
        {
            LoggerHost.ControlClient.Disconnect();
        }

        /// <summary>
        /// Whether the service's channel listens for the UIs.
        /// </summary>
        public static bool CheckUIs()
        {
            if (LoggerHost.ControlClient.IsConnected)
                return true;
            Log(1, "The command channel is not listening.");
            return false;
        }

        /// <summary>
        /// Forgets the mounted paths and the transfer counts after the drives stopped.
        /// </summary>
        public static void ResetState()
        {
            MountedPaths = new string[0];
            lastBytesReceived = 0;
            lastBytesSent = 0;
            lastSpeedTime = DateTime.MinValue;
        }

        /// <summary>
        /// Opens the folder in the desktop's file manager.
        /// </summary>
        public static void OpenFolder(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log(1, "Cannot open the folder " + path + ": " + e.Message);
            }
        }

        #endregion

        #region Formatting

        private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// The speed's number; suffix gets its unit (B/s, KB/s, ...).
        /// </summary>
        public static string FormatSpeed(long bytesPerSecond, ref string suffix)
        {
            double value = bytesPerSecond;
            int unit = 0;
            while (value >= 1024 && unit < SizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            suffix = SizeUnits[unit] + "/s";
            return unit == 0 ? bytesPerSecond.ToString() : value.ToString("0.0");
        }

        public static string FormatSize(long bytes)
        {
            string unit = "";
            string number = FormatSpeed(bytes, ref unit);
            return number + " " + unit.Substring(0, unit.Length - 2);
        }

        public static int CountOccurrences(string text, string token)
        {
            int count = 0;
            for (int i = text.IndexOf(token, StringComparison.Ordinal); i >= 0; i = text.IndexOf(token, i + token.Length, StringComparison.Ordinal))
                count++;
            return count;
        }

        #endregion
    }
}
