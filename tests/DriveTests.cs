using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using App.Certificates;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // A drive profile mounted by DriveSession on the local openssh-server (tests/sshd/start.sh), with
    // the driver stand-in sending the requests a driver sends for each file operation.
    [Collection("process-wide program state")]
    public class DriveTests
    {
        const string Share = "/home/sftptest/share";
        static readonly DateTime WrittenAt = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        // A fresh folder of the test user on the server, the drive's RemoteRoot.
        static string RemoteFolder()
        {
            TestServer.Start();
            string folder = Path.Combine(Share, "drive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello world");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "a.txt"), WrittenAt);
            TestServer.Run("chown", "-R sftptest: " + folder);
            return folder;
        }

        static DriveSession Mount(string remote, bool cache, string trustedKeys, out VirtualDriveCore driver, out VirtualDriveComponent component, string keyFile = null)
        {
            string cab = Path.GetTempFileName();
            new VirtualDriveComponent("").CopyDriveData(cab, AppConstants.ProductIdentifier, "", 65538, 2);
            File.Delete(cab);
            AppSettings settings = new AppSettings();
            settings.SetTrustedSshHostKey("127.0.0.1:2222", trustedKeys);
            ConnectionProfile profile = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
            profile.Name = "drive test";
            profile.Host = "127.0.0.1";
            profile.Port = 2222;
            profile.Username = "sftptest";
            profile.Password = settings.DecryptValue("Password", keyFile == null ? "sftptest-pass" : "not the password");
            if (keyFile != null)
            {
                profile.AuthType = AppSettings.AuthType_PublicKey;
                profile.CertStoreType = 99;
                profile.CertStore = keyFile;
                profile.CertStorePassword = settings.DecryptValue("CertStorePassword", "secret");
            }
            profile.RemoteRoot = remote;
            profile.DriveType = AppSettings.DriveType_Folder;
            profile.MountPoint = Path.Combine(Path.GetTempPath(), "mount-" + Guid.NewGuid().ToString("N"));
            profile.CacheEnable = cache;
            profile.CacheDirectory = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            DriveSession session = new DriveSession(settings, profile);
            driver = null;
            component = null;
            if (!session.Mount())
                return session;
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            component = (VirtualDriveComponent)typeof(DriveSession).GetField("component", field).GetValue(session);
            driver = (VirtualDriveCore)typeof(VirtualDriveComponent).GetField("core", field).GetValue(component);
            Assert.Contains(profile.MountPoint, component.MountPoints);
            return session;
        }

        [Fact]
        public void MountedDriveListsReadsWritesRenamesAndDeletesOnTheServer()
        {
            string remote = RemoteFolder();
            try
            {
                VirtualDriveCore driver;
                VirtualDriveComponent component;
                DriveSession session = Mount(remote, false, TestServer.HostKeyFingerprints(), out driver, out component);
                Assert.True(session.IsMounted());

                var entries = driver.List("\\", "*");
                Assert.Equal(2, entries.Count);
                Assert.Contains(entries, e => e.Name == "a.txt" && e.Size == 11 && !e.IsDirectory && e.Written == WrittenAt);
                Assert.Contains(entries, e => e.Name == "sub" && e.IsDirectory);
                Assert.Equal("world", Encoding.ASCII.GetString(driver.Read("\\a.txt", 6, 100)));

                driver.Write("\\new.txt", 0, Encoding.ASCII.GetBytes("written through the drive"), true);
                Assert.Equal("written through the drive", File.ReadAllText(Path.Combine(remote, "new.txt")));
                Assert.Equal(25, driver.GetFileInfo("\\new.txt").Size);

                driver.Rename("\\new.txt", "\\sub\\moved.txt");
                Assert.True(File.Exists(Path.Combine(remote, "sub", "moved.txt")));
                Assert.Null(driver.GetFileInfo("\\new.txt"));

                driver.Delete("\\sub\\moved.txt");
                Assert.False(File.Exists(Path.Combine(remote, "sub", "moved.txt")));
                Assert.Null(driver.GetFileInfo("\\sub\\moved.txt"));

                Assert.True(session.Unmount(false));
                Assert.False(session.IsMounted());
                Assert.Empty(component.MountPoints);
            }
            finally
            {
                Directory.Delete(remote, true);
            }
        }

        [Fact]
        public void CacheDriveReportsThePendingUploadAndForceSyncUploadsIt()
        {
            string remote = RemoteFolder();
            VirtualDriveCore driver;
            VirtualDriveComponent component;
            DriveSession session = Mount(remote, true, TestServer.HostKeyFingerprints(), out driver, out component);
            try
            {
                driver.Write("\\cached.txt", 0, Encoding.ASCII.GetBytes("cached"), true);
                string status = session.SendCommand("CACHE_STATUS");
                Assert.StartsWith("6\r\nMODIFIED ", status);
                Assert.EndsWith("cached.txt", status);
                Assert.False(File.Exists(Path.Combine(remote, "cached.txt")));

                session.SendCommand("FORCE_SYNC");
                string uploaded = Path.Combine(remote, "cached.txt");
                for (int i = 0; i < 100 && !(File.Exists(uploaded) && File.ReadAllText(uploaded) == "cached"); i++)
                    Thread.Sleep(100);
                Assert.Equal("cached", File.ReadAllText(uploaded));
                Assert.Equal("", session.SendCommand("CACHE_STATUS"));
            }
            finally
            {
                session.Unmount(true);
                Directory.Delete(remote, true);
            }
        }

        [Fact]
        public void CacheDriveMarksAnEditOfAFileChangedOnTheServerConflictedAndUploadsNothing()
        {
            string remote = RemoteFolder();
            string onServer = Path.Combine(remote, "a.txt");
            VirtualDriveCore driver;
            VirtualDriveComponent component;
            DriveSession session = Mount(remote, true, TestServer.HostKeyFingerprints(), out driver, out component);
            try
            {
                driver.List("\\", "*");
                Assert.Equal("hello world", Encoding.ASCII.GetString(driver.Read("\\a.txt", 0, 100)));
                driver.Write("\\a.txt", 0, Encoding.ASCII.GetBytes("LOCAL"), false);
                File.WriteAllText(onServer, "changed on the server by someone else");

                session.SendCommand("FORCE_SYNC");
                string status = "";
                for (int i = 0; i < 100 && !status.Contains("CONFLICTED"); i++)
                {
                    Thread.Sleep(100);
                    status = session.SendCommand("CACHE_STATUS");
                }
                Assert.StartsWith("0\r\nCONFLICTED ", status);
                Assert.EndsWith("a.txt", status);
                Assert.Equal("changed on the server by someone else", File.ReadAllText(onServer));
            }
            finally
            {
                session.Unmount(true);
                Directory.Delete(remote, true);
            }
        }

        [Fact]
        public void CacheDriveRenamingAFolderLeavesTheCachedFilesOfASiblingWithTheSameStart()
        {
            string remote = RemoteFolder();
            Directory.CreateDirectory(Path.Combine(remote, "sub2"));
            TestServer.Run("chown", "-R sftptest: " + remote);
            VirtualDriveCore driver;
            VirtualDriveComponent component;
            DriveSession session = Mount(remote, true, TestServer.HostKeyFingerprints(), out driver, out component);
            try
            {
                // Above the upload delay threshold, so it is still waiting when the folder is renamed.
                byte[] large = new byte[2 << 20];
                for (int i = 0; i < large.Length; i++)
                    large[i] = (byte)'s';
                driver.Write("\\sub2\\large.txt", 0, large, true);
                driver.Write("\\sub\\in-sub.txt", 0, Encoding.ASCII.GetBytes("in sub"), true);
                driver.Rename("\\sub", "\\renamed");

                session.SendCommand("FORCE_SYNC");
                string uploaded = Path.Combine(remote, "sub2", "large.txt");
                for (int i = 0; i < 100 && !(File.Exists(uploaded) && session.SendCommand("CACHE_STATUS") == ""); i++)
                    Thread.Sleep(100);
                Assert.Equal(large.Length, new FileInfo(uploaded).Length);
                Assert.Equal("in sub", File.ReadAllText(Path.Combine(remote, "renamed", "in-sub.txt")));
                Assert.False(Directory.Exists(Path.Combine(remote, "renamed2")));
            }
            finally
            {
                session.Unmount(true);
                Directory.Delete(remote, true);
            }
        }

        [Fact]
        public void DriveUnderTheUsersHomeListsAndWritesThatFolder()
        {
            string remote = RemoteFolder();
            try
            {
                VirtualDriveCore driver;
                VirtualDriveComponent component;
                DriveSession session = Mount("~" + remote.Substring("/home/sftptest".Length), false, TestServer.HostKeyFingerprints(), out driver, out component);
                Assert.Equal(2, driver.List("\\", "*").Count);
                driver.Write("\\home.txt", 0, Encoding.ASCII.GetBytes("in the home"), true);
                Assert.Equal("in the home", File.ReadAllText(Path.Combine(remote, "home.txt")));
                session.Unmount(true);
            }
            finally
            {
                Directory.Delete(remote, true);
            }
        }

        [Fact]
        public void KeyFileProfileLogsInWithItsKey()
        {
            VirtualDriveCore driver;
            VirtualDriveComponent component;
            string remote = RemoteFolder();
            try
            {
                DriveSession session = Mount(remote, false, TestServer.HostKeyFingerprints(), out driver, out component, "/tmp/security-sshd/keys/id_ed25519_pass");
                Assert.True(session.IsMounted());
                Assert.Equal(2, driver.List("\\", "*").Count);
                session.Unmount(true);
            }
            finally
            {
                Directory.Delete(remote, true);
            }
        }

        [Fact]
        public void MountRefusesAServerWhoseHostKeyIsNotTrusted()
        {
            VirtualDriveCore driver;
            VirtualDriveComponent component;
            string remote = RemoteFolder();
            DriveSession session = Mount(remote, false, "SHA256:not-the-server-key", out driver, out component);
            Directory.Delete(remote, true);
            Assert.False(session.IsMounted());
            Assert.False(session.IsConnected());
        }

        [Fact]
        public void CreateNewFileCreatesAFileWhosePathIsOverTheLengthLimit()
        {
            string folder = Path.Combine(Path.GetTempPath(), "long-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, new string('f', 220) + ".txt");
                FileSystem.FileHandle file = new FileSystem.FileHandle(path);
                Assert.True(file.CreateNewFile());
                Assert.True(File.Exists(path));
                Assert.False(file.CreateNewFile());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnAbsolutePathOverTheLengthLimitIsRooted()
        {
            string path = Path.Combine(Path.GetTempPath(), new string('f', 250));
            Assert.True(new FileSystem.FileHandle(path).IsRooted());
            Assert.False(new FileSystem.FileHandle(new string('f', 250)).IsRooted());
        }

        [Fact]
        public void RemainingLengthOfAPipeFallsBackToWhatIsAvailable()
        {
            // A pipe or socket has no length; the seekable count gives way to Available, here 0.
            using (var pipe = new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.Out))
                Assert.Equal(0, Certificates.PlatformUtil.RemainingLength(new FileSystem.ByteStream(pipe)));
        }
    }
}
