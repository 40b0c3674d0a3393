using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows.Forms;

namespace Sftp
{
    /// <summary>
    /// The members of RegistryHelper that work on the drive sessions and the virtual-drive driver,
    /// and the registry-permission dialog.
    /// </summary>
    internal static partial class RegistryHelper
    {
        /// <summary>
        /// When the settings key cannot be written, asks (unless the settings say not to ask again)
        /// whether an elevated run may give this user write access.
        /// </summary>
        public static void EnsureWritable(AppSettings settings)
        {
            if (RegistryWritable() || !settings.PromptForRegPermissions)
                return;
            string user = WindowsIdentity.GetCurrent().Name;
            using (ModifyRegistryDialog dialog = new ModifyRegistryDialog(user))
            {
                if (dialog.ShowDialog() == DialogResult.Yes)
                    RunElevated("/ModifyRegElevated", user);
                if (!dialog.AllowModify)
                    settings.PromptForRegPermissions = false;
            }
        }

        /// <summary>
        /// Bytes per second received and sent by the sessions since the last call.
        /// </summary>
        public static void GetTransferSpeeds(List<DriveSession> sessions, ref long received, ref long sent)
        {
            long totalReceived = 0, totalSent = 0;
            foreach (DriveSession session in sessions)
            {
                long r = 0, s = 0;
                session.GetTransferredBytes(ref r, ref s);
                totalReceived += r;
                totalSent += s;
            }
            DateTime now = DateTime.Now;
            double seconds = (now - lastSpeedTime).TotalSeconds;
            if (lastSpeedTime != DateTime.MinValue && seconds > 0)
            {
                received = (long)(Math.Max(0, totalReceived - lastBytesReceived) / seconds);
                sent = (long)(Math.Max(0, totalSent - lastBytesSent) / seconds);
            }
            else
            {
                received = 0;
                sent = 0;
            }
            lastBytesReceived = totalReceived;
            lastBytesSent = totalSent;
            lastSpeedTime = now;
        }

        public static void GetAdapterInfo(List<DriveSession> sessions, ref long received, ref long sent)
        {
            GetTransferSpeeds(sessions, ref received, ref sent);
        }

        private static DateTime lastKeepAlive = DateTime.Now;

        /// <summary>
        /// Every interval seconds (0 turns it off) each mounted session sends a keep-alive.
        /// </summary>
        public static void SendKeepAlive(int interval, List<DriveSession> sessions)
        {
            if (interval <= 0 || (DateTime.Now - lastKeepAlive).TotalSeconds < interval)
                return;
            lastKeepAlive = DateTime.Now;
            foreach (DriveSession session in sessions)
            {
                if (session.IsMounted())
                    session.SendKeepAlive();
            }
        }

        public static void SendKeepAliveIfNecessary(int interval, List<DriveSession> sessions)
        {
            SendKeepAlive(interval, sessions);
        }

        private static readonly Dictionary<DriveSession, int> reconnectFailures = new Dictionary<DriveSession, int>();

        /// <summary>
        /// Reconnects the sessions whose connection was lost. attempts is how many failed tries a
        /// session gets (-1: no limit, 0: none); a session out of tries is unmounted and removed.
        /// </summary>
        public static void CheckReconnect(int attempts, List<DriveSession> sessions)
        {
            for (int i = sessions.Count - 1; i >= 0; i--)
            {
                DriveSession session = sessions[i];
                if (session.IsConnected())
                {
                    reconnectFailures.Remove(session);
                    continue;
                }
                int failures;
                reconnectFailures.TryGetValue(session, out failures);
                if (attempts >= 0 && failures >= attempts)
                {
                    Log(1, "The connection of " + session.GetName() + " was lost and could not be restored.");
                    reconnectFailures.Remove(session);
                    session.Unmount(true);
                    sessions.RemoveAt(i);
                    continue;
                }
                Log(2, "The connection of " + session.GetName() + " was lost. Reconnecting.");
                if (session.Reconnect())
                    reconnectFailures.Remove(session);
                else
                    reconnectFailures[session] = failures + 1;
            }
        }

        public static void ReconnectIfNecessary(int attempts, List<DriveSession> sessions)
        {
            CheckReconnect(attempts, sessions);
        }

        /// <summary>
        /// Driver module of the virtual-drive component (its install call takes the same value).
        /// </summary>
        private const int DriverModule = 2;

        /// <summary>
        /// The driver's status as the virtual-drive component reports it; 0 when not installed.
        /// </summary>
        private static int GetDriverStatus()
        {
            App.Certificates.VirtualDriveComponent component = new App.Certificates.VirtualDriveComponent(ByteUtil.ToText(RuntimeKey));
            return component.GetFileCount(AppConstants.ProductIdentifier, DriverModule);
        }

        public static string DriverVersion
        {
            get
            {
                try
                {
                    App.Certificates.VirtualDriveComponent component = new App.Certificates.VirtualDriveComponent(ByteUtil.ToText(RuntimeKey));
                    if (component.GetFileCount(AppConstants.ProductIdentifier, DriverModule) == 0)
                        return "no";
                    long version = component.GetFileIdForName(AppConstants.ProductIdentifier, DriverModule);
                    return (version >> 48) + "." + ((version >> 32) & 0xFFFF) + "." + ((version >> 16) & 0xFFFF) + "." + (version & 0xFFFF);
                }
                catch (Exception e)
                {
                    return "unknown (" + e.Message + ")";
                }
            }
        }

        public static string DriverInstalled
        {
            get { return DriverVersion; }
        }

        /// <summary>
        /// Whether the virtual-drive driver is installed; when not, says so (when start is set, as
        /// the drives are about to start) and logs it.
        /// </summary>
        public static bool CheckDriver(bool start)
        {
            string error = null;
            try
            {
                if (GetDriverStatus() != 0)
                    return true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            string message = "The virtual drive driver is not installed" + (error != null ? " (" + error + ")" : "") + ". Run this program with /installdriver first.";
            Log(1, message);
            if (start)
                ShowError(message);
            return false;
        }
    }
}
