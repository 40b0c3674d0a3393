using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Sftp
{
    /// <summary>
    /// The members of RegistryHelper that work on the settings and the drive profiles.
    /// </summary>
    internal static partial class RegistryHelper
    {
        private static AppSettings currentSettings;

        /// <summary>
        /// The settings whose values are written next; CanWriteRegistry offers to fix the registry
        /// permissions for them.
        /// </summary>
        public static void SetSettings(AppSettings settings)
        {
            currentSettings = settings;
        }

        /// <summary>
        /// Whether the settings key can be written; when not, the user is first offered the fix of
        /// the registry permissions for the settings given to SetSettings (EnsureWritable).
        /// </summary>
        public static bool CanWriteRegistry()
        {
            if (!RegistryWritable() && currentSettings != null)
                EnsureWritable(currentSettings);
            return RegistryWritable();
        }

        /// <summary>
        /// (Re)installs the trace listener that writes the log file.
        /// </summary>
        public static void ApplyLogSettings(AppSettings settings)
        {
            RollingFileTraceListener old = traceListener;
            traceListener = null;
            if (old != null)
            {
                Trace.Listeners.Remove(old);
                old.Close();
            }
            if (!settings.LogToFile || settings.LogFile.Length == 0)
                return;
            try
            {
                RollingFileTraceListener listener = new RollingFileTraceListener(settings.LogFile, settings.RotateLogDays, settings.DeleteLogDays);
                if (settings.RotateLogSize > 0)
                    listener.MaxSize = settings.RotateLogSize * 1024 * 1024;
                Trace.Listeners.Add(listener);
                traceListener = listener;
            }
            catch (Exception e)
            {
                Log(1, "Cannot write the log file " + settings.LogFile + ": " + e.Message);
            }
        }

        /// <summary>
        /// After the UI closed: the service's messages go to the settings' log port again.
        /// </summary>
        public static void ReleaseChannel(AppSettings settings)
        {
            CloseChannel();
            LoggerHost.ControlClient.RemotePort = settings.LogPort;
        }

        /// <summary>
        /// Waits, keeping the window responsive, until the drive is running or the seconds pass.
        /// </summary>
        public static void WaitForDrive(ConnectionProfile drive, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (drive.Status != 1 && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }
    }
}
