using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using App.Certificates;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // A drive whose login is the security key: the SoftHSM token of tests/sshd/start.sh (found
    // through SOFTHSM2_CONF), its key chosen through Pkcs11Session as SecurityKeyForm chooses it, the
    // drive mounted by DriveSession as in DriveTests.
    [Collection("process-wide program state")]
    public class SecurityKeyTests
    {
        const string Library = "/usr/lib/softhsm/libsofthsm2.so";
        const string SshdLog = "/tmp/security-sshd/sshd.log";

        // The slots holding a token, as SecurityKeyForm.AddSlot keeps them.
        class TokenSlots : ISecurityKeyView
        {
            public readonly List<int> Ids = new List<int>();

            public void AddSlot(int slotId, string slotDescription, string manufacturer, bool hasToken, string tokenLabel, string model, string serialNumber)
            {
                if (serialNumber.Length > 0)
                    Ids.Add(slotId);
            }

            public void RaiseSlotEvent(int slotId, int eventType) { }

            public void LogPkcs11Error(int errorCode, string errorMessage) { }
        }

        // The text the profile keeps for the token's key of this name (SecurityKeyForm's ListSlots,
        // ListKeys after the PIN, and GetSelectedKeyUri).
        static string KeyText(string name)
        {
            TokenSlots slots = new TokenSlots();
            Pkcs11Session session = new Pkcs11Session(slots, new object());
            try
            {
                session.OpenLibrary(Library);
                session.ListSlots();
                session.SelectSlot(slots.Ids[0]);
                session.Login("1234");
                session.ListKeys();
                foreach (CertificateHandle2 key in session.GetKeys())
                    if ((string)key.GetAttributes()["PKCS11_CERT_NAME"] == name)
                        return ByteUtil.GetString(key.GetStoreName());
                return null;
            }
            finally
            {
                session.CloseLibrary();
            }
        }

        [Fact]
        public void SecurityKeyDriveLogsInByPublicKeyWithTheTokensKeyAndLists()
        {
            TestServer.Start();
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", "/tmp/security-sshd/softhsm/softhsm2.conf");
            string remote = Path.Combine("/home/sftptest/share", "key-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(remote);
            File.WriteAllText(Path.Combine(remote, "a.txt"), "hello");
            TestServer.Run("chown", "-R sftptest: " + remote);
            string cab = Path.GetTempFileName();
            new VirtualDriveComponent("").CopyDriveData(cab, AppConstants.ProductIdentifier, "", 65538, 2);
            File.Delete(cab);

            AppSettings settings = new AppSettings();
            settings.SetTrustedSshHostKey("127.0.0.1:2222", TestServer.HostKeyFingerprints());
            ConnectionProfile profile = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
            profile.Name = "security key test";
            profile.Host = "127.0.0.1";
            profile.Port = 2222;
            profile.Username = "sftptest";
            profile.Password = settings.DecryptValue("Password", "not the password");
            profile.AuthType = AppSettings.AuthType_SecurityToken;
            profile.SecurityKeyPkcs11LibPath = Library;
            profile.SecurityKeyName = KeyText("ssh-key");
            profile.SecurityKeySavePin = true;
            profile.SecurityKeyPin = settings.DecryptValue("SecurityKeyPIN", "1234");
            profile.RemoteRoot = remote;
            profile.DriveType = AppSettings.DriveType_Folder;
            profile.MountPoint = Path.Combine(Path.GetTempPath(), "mount-" + Guid.NewGuid().ToString("N"));
            long logStart = new FileInfo(SshdLog).Length;
            DriveSession session = new DriveSession(settings, profile);
            try
            {
                Assert.True(session.Mount());
                BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
                VirtualDriveComponent component = (VirtualDriveComponent)typeof(DriveSession).GetField("component", field).GetValue(session);
                VirtualDriveCore driver = (VirtualDriveCore)typeof(VirtualDriveComponent).GetField("core", field).GetValue(component);
                Assert.Contains(driver.List("\\", "*"), e => e.Name == "a.txt" && e.Size == 5);
                Assert.True(session.Unmount(false));
            }
            finally
            {
                Directory.Delete(remote, true);
            }

            // The server's log: a public-key login with the key ssh-keygen reads from the token.
            string fingerprint = Array.Find(TestServer.Run("ssh-keygen", "-lf /tmp/security-sshd/keys/id_softhsm.pub").Split('\n'), line => line.Contains(" ssh-key ")).Split(' ')[1];
            using (FileStream log = new FileStream(SshdLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(logStart, SeekOrigin.Begin);
                Assert.Matches("Accepted publickey for sftptest from 127.0.0.1 port \\d+ ssh2: ECDSA " + fingerprint.Replace("+", "\\+"), new StreamReader(log).ReadToEnd());
            }
        }
    }
}
