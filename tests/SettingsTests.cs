using System;
using System.IO;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // Settings kept in the registry through RegistryHelper, and the licence checks in front of the
    // licensed features.
    [Collection("process-wide program state")]
    public class SettingsTests
    {
        [Fact]
        public void SettingsSaveAndLoadDrivesTunnelsAndHostKeys()
        {
            using (new ScratchSettings())
            {
                AppSettings settings = new AppSettings();
                ConnectionProfile drive = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
                drive.Name = "work";
                drive.Host = "127.0.0.1";
                drive.Port = 2222;
                drive.Username = "tester";
                drive.MountPoint = "/mnt/work";
                drive.KeyRenegotiationThreshold = 5000000000L;
                // DecryptValue protects (AppSettings names the pair the other way round)
                drive.Password = settings.DecryptValue("Password", "s3cret pass");
                settings.Drives.Add(drive);
                TunnelProfile tunnel = new TunnelProfile();
                tunnel.Name = "jump";
                tunnel.SshHost = "127.0.0.1";
                tunnel.SshPort = 22;
                tunnel.ListenPort = 8022;
                tunnel.ForwardHost = "intranet";
                tunnel.ForwardPort = 22;
                settings.Tunnels.Add(tunnel);
                settings.SetTrustedSshHostKey("127.0.0.1:2222", "SHA256:abcdef");
                settings.WriteSettings(true);

                AppSettings loaded = new AppSettings();
                loaded.LoadSettings();
                Assert.Single(loaded.Drives);
                ConnectionProfile back = loaded.Drives[0];
                Assert.Equal("work", back.Name);
                Assert.Equal("127.0.0.1", back.Host);
                Assert.Equal(2222, back.Port);
                Assert.Equal("/mnt/work", back.MountPoint);
                Assert.Equal(5000000000L, back.KeyRenegotiationThreshold);
                Assert.NotEqual("s3cret pass", back.Password);
                Assert.Equal("s3cret pass", loaded.EncryptValue("Password", back.Password));
                Assert.Single(loaded.Tunnels);
                Assert.Equal("intranet", loaded.Tunnels[0].ForwardHost);
                Assert.Equal(8022, loaded.Tunnels[0].ListenPort);
                Assert.Equal("SHA256:abcdef", loaded.GetTrustedSshHostKey("127.0.0.1:2222"));

                // a drive no longer in the settings is removed from the registry on save
                loaded.Drives.Clear();
                loaded.SaveSettings();
                AppSettings empty = new AppSettings();
                empty.LoadSettings();
                Assert.Empty(empty.Drives);
            }
        }

        [Fact]
        public void SettingsTurnedAwayFromTheirDefaultsStaySoAfterSaveAndLoad()
        {
            using (new ScratchSettings())
            {
                AppSettings settings = new AppSettings();
                settings.MaskSensitive = false;
                ConnectionProfile drive = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
                drive.Name = "strict";
                drive.Host = "127.0.0.1";
                drive.UseStrictKeyExchange = 2;
                settings.Drives.Add(drive);
                settings.WriteSettings(true);

                AppSettings loaded = new AppSettings();
                loaded.LoadSettings();
                Assert.False(loaded.MaskSensitive);
                Assert.Equal(2, loaded.Drives[0].UseStrictKeyExchange);

                loaded.MaskSensitive = true;
                loaded.Drives[0].UseStrictKeyExchange = 1;
                loaded.WriteSettings(true);
                AppSettings reloaded = new AppSettings();
                reloaded.LoadSettings();
                Assert.True(reloaded.MaskSensitive);
                Assert.Equal(1, reloaded.Drives[0].UseStrictKeyExchange);
            }
        }

        // A log file named without a folder is in the current folder; old logs are deleted there.
        [Fact]
        public void LogFileWithoutAFolderIsWritten()
        {
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            string name = Guid.NewGuid().ToString("N") + ".log";
            AppSettings settings = new AppSettings();
            try
            {
                settings.LogToFile = true;
                settings.LogFile = name;
                settings.DeleteLogDays = 7;
                RegistryHelper.ApplyLogSettings(settings);
                System.Diagnostics.Trace.Write("logged");
                System.Diagnostics.Trace.Flush();
            }
            finally
            {
                settings.LogToFile = false;
                RegistryHelper.ApplyLogSettings(settings);
                Environment.CurrentDirectory = folder;
            }
            string path = Path.Combine(Path.GetTempPath(), name);
            Assert.Equal("logged", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void UnlicensedFeaturesAreBlocked()
        {
            SystemUtilities.BaseLicenseState = -1;
            SystemUtilities.MidLicenseState = -1;
            SystemUtilities.TopLicenseState = -1;
            foreach (string feature in SystemUtilities.AllFeatureNames)
                Assert.True(SystemUtilities.CheckFeatureLicense(feature, false), feature);
            Assert.False(SystemUtilities.CheckFeatureLicense("Mapping a drive", false));
            Assert.False(RegistryHelper.HasLicense(false));
        }
    }
}
