using System;
using System.IO;
using System.Security.Cryptography;
using Certificates;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // A drive profile's login type through RemoteDrive as DriveSession joins it (a DriveContext whose
    // AnswerPrompt DriveSession sets), against the servers of tests/sshd/start.sh.
    [Collection("process-wide program state")]
    public class LoginTypeTests
    {
        // RFC 6238: HMAC-SHA1 of the 30-second step count, 6 digits, of the base32 secret that
        // start.sh wrote on the first line of the one-time-code user's ~/.google_authenticator.
        static string OneTimeCode()
        {
            string base32 = File.ReadAllLines("/home/sftpotp/.google_authenticator")[0];
            byte[] key = new byte[base32.Length * 5 / 8];
            for (int i = 0; i < base32.Length * 5 / 8 * 8; i++)
                if (("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(base32[i / 5]) >> (4 - i % 5) & 1) != 0)
                    key[i / 8] |= (byte)(0x80 >> i % 8);
            byte[] step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            Array.Reverse(step);
            byte[] hash = new HMACSHA1(key).ComputeHash(step);
            int offset = hash[19] & 15;
            int code = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            return (code % 1000000).ToString("D6");
        }

        static RemoteDrive Drive(int authType, int port, string user, string password, Func<string, string> answer)
        {
            TestServer.Start();
            AppSettings settings = new AppSettings();
            settings.SetTrustedSshHostKey("127.0.0.1:" + port, TestServer.HostKeyFingerprints());
            ConnectionProfile profile = new ConnectionProfile(ProtocolType2.SFTP);
            profile.Host = "127.0.0.1";
            profile.Port = port;
            profile.Username = user;
            profile.Password = settings.DecryptValue("Password", password);
            profile.AuthType = authType;
            DriveContext context = new DriveContext(settings, profile);
            context.AnswerPrompt = answer;
            return new RemoteDrive(context, profile);
        }

        [Fact]
        public void PasswordAndOneTimeCodeLogsInWithTheAnswerAndPageantIsRefusedOffWindows()
        {
            string asked = null;
            RemoteDrive drive = Drive(AppSettings.AuthType_PasswordAndOTP, 2223, "sftpotp", "sftpotp-pass", prompt => { asked = prompt; return OneTimeCode(); });
            drive.Start();
            Assert.True(drive.IsConnected());
            Assert.Equal("Verification code: ", asked);
            drive.Stop();

            RemoteDrive pageant = Drive(AppSettings.AuthType_Pageant, 2222, "sftptest", "sftptest-pass", null);
            Assert.Equal("EnablePageantAuth is not supported on this operating system.", Assert.ThrowsAny<CryptoException>(() => pageant.Start()).Message);
            Assert.False(pageant.IsConnected());
        }
    }
}
