using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using App.Certificates;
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
            TestServer.Start();
            string hostKeys = TestServer.HostKeyFingerprints();
            // the driver installed as /installdriver installs it
            string cab = Path.GetTempFileName();
            new VirtualDriveComponent("").CopyDriveData(cab, AppConstants.ProductIdentifier, "", 65538, 2);
            File.Delete(cab);
            ScratchSettings scratch = new ScratchSettings();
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
                scratch.Dispose();
            }
        }
    }
}
