using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using App.Certificates;
using Microsoft.Win32;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // The service's path behind its licence check (DriveMountService.MountDrives, which OnStart
    // calls once the check passes): the listed enabled drives are mounted on the local
    // openssh-server (tests/sshd/start.sh) through the virtual-drive stand-in, and OnStop unmounts
    // them. The settings live in a key of their own under HKEY_CURRENT_USER, deleted at the end.
    [Collection("process-wide program state")]
    public class ServiceMountTests
    {
        private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private static void Run(string file, string arguments, StringBuilder output = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (output != null)
                    output.Append(text);
            }
        }

        private static string StartServer()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "tests", "sshd", "start.sh")))
                dir = dir.Parent;
            Run("bash", Path.Combine(dir.FullName, "tests", "sshd", "start.sh"));
            // the server's host keys as the settings list trusted keys (the client's hex SHA-256 form)
            List<string> prints = new List<string>();
            foreach (string key in Directory.GetFiles("/tmp/security-sshd/keys", "host_*.pub"))
            {
                StringBuilder line = new StringBuilder();
                Run("ssh-keygen", "-lf " + key, line);
                string sha256 = line.ToString().Split(' ')[1].Substring("SHA256:".Length);
                prints.Add(BitConverter.ToString(Convert.FromBase64String(sha256.PadRight((sha256.Length + 3) / 4 * 4, '='))).Replace('-', ':').ToLowerInvariant());
            }
            return string.Join(",", prints);
        }

        private static ConnectionProfile Drive(AppSettings settings, string name, bool enabled)
        {
            ConnectionProfile drive = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
            drive.Name = name;
            drive.Enabled = enabled;
            drive.Host = "127.0.0.1";
            drive.Port = 2222;
            drive.Username = "sftptest";
            drive.Password = settings.DecryptValue("Password", "sftptest-pass");
            drive.RemoteRoot = "/home/sftptest/share";
            drive.DriveType = AppSettings.DriveType_Folder;
            drive.MountPoint = Path.Combine(Path.GetTempPath(), "service-mount-" + Guid.NewGuid().ToString("N"));
            return drive;
        }

        [Fact]
        public void ServiceMountsTheListedEnabledDrivesAndUnmountsThemOnStop()
        {
            string hostKeys = StartServer();
            // the driver installed as /installdriver installs it
            string cab = Path.GetTempFileName();
            new VirtualDriveComponent("").CopyDriveData(cab, AppConstants.ProductIdentifier, "", 65538, 2);
            File.Delete(cab);
            string oldBase = RegistryHelper.GetBaseKey();
            RegistryHelper.RootKey = Registry.CurrentUser;
            RegistryHelper.SetBaseKey(@"SOFTWARE\SecurityTests\" + Guid.NewGuid().ToString("N"));
            List<string> log = new List<string>();
            StatusUpdateHandler handler = (sender, fromPeer, level, text) =>
            {
                lock (log)
                    log.Add(text);
            };
            LoggerHost.ControlClient.StatusUpdated += handler;
            try
            {
                AppSettings stored = new AppSettings();
                stored.SetTrustedSshHostKey("127.0.0.1:2222", hostKeys);
                stored.Drives.Add(Drive(stored, "work", true));
                stored.Drives.Add(Drive(stored, "spare", true));
                stored.Drives.Add(Drive(stored, "off", false));
                stored.WriteSettings(true);

                DriveMountService service = new DriveMountService();
                // OnStart loads the settings before its checks
                ((AppSettings)typeof(DriveMountService).GetField("_settings", Private).GetValue(service)).LoadSettings();
                service.MountDrives(new string[] { "work,off" });
                List<DriveSession> sessions = (List<DriveSession>)typeof(DriveMountService).GetField("_sessions", Private).GetValue(service);
                DriveSession session = Assert.Single(sessions);
                Assert.Equal("work", session.Label());
                Assert.True(session.IsMount());
                lock (log)
                    Assert.Contains(log, line => line.Contains("service started successfully"));

                typeof(DriveMountService).GetMethod("OnStop", Private).Invoke(service, null);
                Assert.Empty(sessions);
                Assert.False(session.IsMount());
            }
            finally
            {
                LoggerHost.ControlClient.StatusUpdated -= handler;
                RegistryHelper.DeleteKey(RegistryHelper.GetBaseKey());
                RegistryHelper.SetBaseKey(oldBase);
                RegistryHelper.RootKey = Registry.LocalMachine;
            }
        }
    }
}
