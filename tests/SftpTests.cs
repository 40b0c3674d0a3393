using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Crypto.Support;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // SFTP through SftpFileSession, SCP through ScpTransfer and tunnels through ConfiguredSshTunnel,
    // against the local openssh-server that tests/sshd/start.sh runs on 127.0.0.1:2222. Results are
    // read back from the server's files (this process runs on the same machine).
    [Collection("process-wide program state")]
    public class SftpTests
    {
        const string Host = "127.0.0.1";
        const int Port = 2222;
        const string User = "sftptest";
        const string Password = "sftptest-pass";
        const string Share = "/home/sftptest/share";

        // The owner of a session: accepts the host key, records directory entries and errors.
        internal class Owner : ISshPromptHandler, IFileTransferEvents
        {
            public string Fingerprint;
            public List<string> Names = new List<string>();

            public void OnCustomAuthentication(string[] data) { }
            public void OnHostKeyVerify(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept)
            {
                Fingerprint = fingerprint;
                accept[0] = true;
            }
            public void OnLogMessage(string message) { }
            public void OnMessageReceived(int code, string description, string detail) { }
            public void OnInteractivePrompt(string name, string instructions, string prompt, string[] response, bool echo) { }

            public void OnDirectoryEntry(string longName, string fileName, bool isDirectory, long size, string fileTime, bool isLink) { Names.Add(fileName); }
            public void OnError(int code, string message, string localName, string remoteName) { }
            public void OnFileStart(int direction, string localName, string remoteName) { }
            public void OnFileComplete(int direction, string localName, string remoteName) { }
            public void OnProgress(int direction, string localName, string remoteName, long position, int percent, byte[] data, bool[] cancel) { }
            public void OnStatus(int code, string message) { }
            public void OnWarning(int code, string message) { }
            public void OnPrompt(string source, int code, string message) { }
        }

        // A fresh directory in the share, owned by the test user, with the session in it.
        static SftpFileSession Connect(Owner owner, out string dir)
        {
            dir = Share + "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(dir);
            Run("chown", User + ": " + dir);
            var sftp = new SftpFileSession(owner, new object());
            sftp.SetTimeoutCount(20);
            sftp.SetRemoteHost(Host);
            sftp.SetRemotePort(Port);
            sftp.SetUserName(User);
            sftp.SetPassword(Password);
            sftp.Connect();
            sftp.ChangeDirectory(dir);
            return sftp;
        }

        [Fact]
        public void ListsADirectory()
        {
            var owner = new Owner();
            var sftp = Connect(owner, out string dir);
            File.WriteAllText(dir + "/a.txt", "a");
            Directory.CreateDirectory(dir + "/sub");
            sftp.ListDirectory();
            Assert.Contains("a.txt", owner.Names);
            Assert.Contains("sub", owner.Names);
            sftp.Disconnect();
        }

        [Fact]
        public void ReadsAndWritesAtAnOffset()
        {
            var sftp = Connect(new Owner(), out string dir);
            Put(dir + "/data.bin", "0123456789");
            var buffer = new byte[4];
            Assert.Equal(4, sftp.ExecuteCommand(dir + "/", "data.bin", 3, 4, buffer));
            Assert.Equal("3456", Encoding.ASCII.GetString(buffer));

            sftp.SendFileData(dir + "/", "data.bin", 8, 3, Encoding.ASCII.GetBytes("XYZ"));
            Assert.Equal("01234567XYZ", File.ReadAllText(dir + "/data.bin"));
            sftp.Disconnect();
        }

        [Fact]
        public void CreatesRenamesAndDeletesAFile()
        {
            var sftp = Connect(new Owner(), out string dir);
            sftp.DownloadFile("new.txt");
            Assert.True(File.Exists(dir + "/new.txt"));
            Assert.Equal(0, new FileInfo(dir + "/new.txt").Length);

            sftp.SetRemoteFile("new.txt");
            sftp.RenameFile("renamed.txt");
            Assert.False(File.Exists(dir + "/new.txt"));
            Assert.True(File.Exists(dir + "/renamed.txt"));

            sftp.DeleteFile("renamed.txt");
            Assert.False(File.Exists(dir + "/renamed.txt"));
            sftp.Disconnect();
        }

        [Fact]
        public void MakesAndRemovesADirectory()
        {
            var sftp = Connect(new Owner(), out string dir);
            sftp.MakeDirectory("made");
            Assert.True(Directory.Exists(dir + "/made"));
            sftp.RemoveDirectory("made");
            Assert.False(Directory.Exists(dir + "/made"));
            sftp.Disconnect();
        }

        // Attributes come back as the server reports them (size, the mode with its file-type
        // bits), and a changed mode is set on the server.
        [Fact]
        public void ReadsAndSetsAttributes()
        {
            var sftp = Connect(new Owner(), out string dir);
            Put(dir + "/attr.txt", "12345");
            Run("chmod", "644 " + dir + "/attr.txt");
            sftp.SetRemoteFile("attr.txt");
            IStringSink attributes = sftp.GetFileProperties();
            Assert.Equal(5L, attributes.Size);
            Assert.False(attributes.IsDirectory);
            Assert.Equal(Convert.ToInt32("100644", 8), attributes.Permissions);

            attributes.SetPermissions(Convert.ToInt32("600", 8));
            sftp.SetFileProperties(attributes);
            sftp.SetRemoteFileProperties();
            Assert.Equal("600", Run("stat", "-c %a " + dir + "/attr.txt"));
            sftp.Disconnect();
        }

        // The free-space query gives the free and total bytes of the file system the share is on.
        [Fact]
        public void QueriesFreeSpace()
        {
            var sftp = Connect(new Owner(), out string dir);
            sftp.Config("GetSpaceInfo");
            long free = long.Parse(sftp.Config("FreeSpace"));
            long total = long.Parse(sftp.Config("TotalSpace"));
            string[] df = Run("df", "-B1 --output=size,avail " + dir).Split('\n').Last().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(long.Parse(df[0]), total);
            Assert.True(free > 0 && free <= total);
            sftp.Disconnect();
        }

        [Fact]
        public void AnOperationOnAMissingPathFailsWithTheServersStatus()
        {
            var sftp = Connect(new Owner(), out string dir);
            var error = Assert.Throws<CryptoException>(() => sftp.DeleteFile("missing.txt"));
            Assert.Equal(1103, error.GetCode());
            Assert.Contains("[2]", error.GetMessageText());
            Assert.Throws<CryptoException>(() => sftp.ExecuteCommand(dir + "/", "missing.txt", 0, 4, new byte[4]));
            sftp.Disconnect();
        }

        [Fact]
        public void ScpUploadsAndDownloadsAFile()
        {
            string dir = Share + "/s" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(dir);
            Run("chown", User + ": " + dir);
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "scp payload");
            var scp = new ScpTransfer(new Owner(), new object());
            scp.SetTimeoutCount(20);
            scp.SetRemoteHost(Host);
            scp.SetRemotePort(Port);
            scp.SetUserName(User);
            scp.SetPassword(Password);
            scp.SetRemotePath(dir);
            scp.SetRemoteFile("up.txt");
            scp.SetLocalFile(local);
            scp.BeginUpload();
            Assert.Equal("scp payload", File.ReadAllText(dir + "/up.txt"));

            File.WriteAllText(dir + "/down.txt", "from the server");
            string back = local + ".down";
            scp.SetRemoteFile("down.txt");
            scp.SetLocalFile(back);
            scp.BeginDownload();
            Assert.Equal("from the server", File.ReadAllText(back));

            // The names of a folder upload go in the scp headers as they are: a name with a space
            // arrives with that name.
            string folder = local + ".dir";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a b.txt"), "spaced");
            scp.SetRemoteFile("");
            scp.SetLocalFile(Path.Combine(folder, "*.txt"));
            scp.BeginUpload();
            Assert.Equal("spaced", File.ReadAllText(dir + "/a b.txt"));

            // A download whose local file cannot be written (a full device) fails with the write
            // error.
            File.WriteAllText(dir + "/big.txt", new string('x', 100000));
            scp.SetRemoteFile("big.txt");
            scp.SetLocalFile("/dev/full");
            scp.SetOverwrite(true);
            Assert.Equal(305, Assert.ThrowsAny<CryptoException>(() => scp.BeginDownload()).GetCode());
        }

        // ---- tunnels

        // A loopback echo server: each connection gets back what it sends.
        sealed class EchoServer : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            public EchoServer()
            {
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient client = listener.AcceptTcpClient();
                            new Thread(() =>
                            {
                                using (client)
                                {
                                    var stream = client.GetStream();
                                    var buffer = new byte[4096];
                                    int n;
                                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                                        stream.Write(buffer, 0, n);
                                }
                            }) { IsBackground = true }.Start();
                        }
                    }
                    catch (SocketException) { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { listener.Stop(); }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static TunnelProfile Profile(string forwardHost, int forwardPort)
        {
            var profile = new TunnelProfile();
            profile.Name = "test";
            profile.SshHost = Host;
            profile.SshPort = Port;
            profile.SshUser = User;
            profile.SshPassword = Password;
            profile.ListenHost = Host;
            profile.ListenPort = FreePort();
            profile.ForwardHost = forwardHost;
            profile.ForwardPort = forwardPort;
            return profile;
        }

        static ConfiguredSshTunnel Start(AppSettings settings, TunnelProfile profile, bool acceptKey)
        {
            var tunnel = new ConfiguredSshTunnel(settings, profile);
            if (acceptKey)
                tunnel.HostKeyRequested += (sender, args) => args.Accept = true;
            tunnel.ApplyConfiguration();
            tunnel.RunUntilDone();
            Assert.True(tunnel.IsKeyRejected());
            return tunnel;
        }

        static string Echo(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
            var back = new byte[data.Length];
            int got = 0;
            while (got < back.Length)
            {
                int n = stream.Read(back, got, back.Length - got);
                if (n <= 0)
                    break;
                got += n;
            }
            return Encoding.ASCII.GetString(back, 0, got);
        }

        [Fact]
        public void TunnelForwardsALocalPortToTheTarget()
        {
            using (var echo = new EchoServer())
            {
                TunnelProfile profile = Profile(Host, echo.Port);
                var tunnel = Start(new AppSettings(), profile, true);
                try
                {
                    using (var client = new TcpClient(Host, profile.ListenPort))
                    {
                        client.ReceiveTimeout = 10000;
                        Assert.Equal("through the tunnel", Echo(client.GetStream(), "through the tunnel"));
                    }
                }
                finally
                {
                    tunnel.StopTunnel();
                }
            }
        }

        // With no forward target the tunnel is a SOCKS proxy; a SOCKS5 CONNECT names the target.
        [Fact]
        public void DynamicTunnelForwardsASocks5Connection()
        {
            using (var echo = new EchoServer())
            {
                TunnelProfile profile = Profile("", 0);
                var tunnel = Start(new AppSettings(), profile, true);
                try
                {
                    using (var client = new TcpClient(Host, profile.ListenPort))
                    {
                        client.ReceiveTimeout = 10000;
                        var stream = client.GetStream();
                        stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
                        var reply = new byte[2];
                        Assert.Equal(2, stream.Read(reply, 0, 2));
                        Assert.Equal(new byte[] { 5, 0 }, reply);
                        stream.Write(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(echo.Port >> 8), (byte)echo.Port }, 0, 10);
                        var granted = new byte[10];
                        int got = 0;
                        while (got < 10)
                            got += stream.Read(granted, got, 10 - got);
                        Assert.Equal(0, granted[1]);
                        Assert.Equal("via socks", Echo(stream, "via socks"));
                    }
                }
                finally
                {
                    tunnel.StopTunnel();
                }
            }
        }

        // With no trusted key and no handler the tunnel asks in a message box; answering Yes
        // stores the fingerprint for host:port in the settings. The box's texts come from the
        // language table, which the main window loads before it starts tunnels.
        [Fact]
        public void AcceptedHostKeyIsStoredInTheSettings()
        {
            using (new ScratchSettings())
            {
                LanguageLoader.LoadLanguage("en_US");
                var settings = new AppSettings();
                var answer = new Thread(() => AnswerMessageBox(DialogResult.Yes)) { IsBackground = true };
                answer.Start();
                var tunnel = Start(settings, Profile(Host, 9), false);
                tunnel.StopTunnel();
                string key = settings.GetTrustedSshHostKey(Host + ":" + Port);
                Assert.False(string.IsNullOrEmpty(key));

                // a key accepted after a change is kept after the old one, and is not asked again
                settings.SetTrustedSshHostKey(Host + ":" + Port, "SHA256:old," + key);
                bool asked = false;
                tunnel = new ConfiguredSshTunnel(settings, Profile(Host, 9));
                tunnel.HostKeyRequested += (sender, args) => asked = true;
                tunnel.ApplyConfiguration();
                tunnel.RunUntilDone();
                tunnel.StopTunnel();
                Assert.False(asked);
            }
        }

        // Waits for the program's message box and closes it with the given answer.
        static void AnswerMessageBox(DialogResult result)
        {
            for (int i = 0; i < 200; i++)
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box != null)
                {
                    box.Invoke(new Action(() => box.DialogResult = result));
                    return;
                }
                Thread.Sleep(100);
            }
        }

        // A file on the server owned by the test user.
        static void Put(string path, string text)
        {
            File.WriteAllText(path, text);
            Run("chown", User + ": " + path);
        }

        static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        // Text mode converts only the bytes given: an upload's last chunk ending in "\r" keeps it
        // (the read buffer still holds "\n" after it), and a write converts the bytes at its offset.
        [Fact]
        public void TextModeConvertsOnlyTheBytesGiven()
        {
            var sftp = Connect(new Owner(), out string dir);
            sftp.SetTransferMode(1);
            sftp.SetMaxDataSize(4096);
            sftp.Config("ServerEOL=\"\n\"");
            string text = "aa\n" + new string('a', 4093) + "b\r";
            string local = Path.GetTempFileName();
            File.WriteAllText(local, text);
            sftp.SetLocalFile(local);
            sftp.SetRemoteFile("up.txt");
            sftp.RunUploadQueue();
            File.Delete(local);
            Assert.Equal(text, File.ReadAllText(dir + "/up.txt"));

            sftp.Config("LocalEOL=\"\n\"");
            Put(dir + "/w.txt", "");
            sftp.SendFileData(dir + "/", "w.txt", 0, 4099, Encoding.ASCII.GetBytes(new string('a', 4096) + "b\nc"));
            Assert.Equal(new string('a', 4096) + "b\r\nc", File.ReadAllText(dir + "/w.txt"));
            sftp.Disconnect();
        }

        // A download that the server refuses deletes the local file it began, but one resumed
        // past byte zero keeps what the local file already held.
        [Fact]
        public void AFailedDownloadKeepsTheDataOfAResumedFile()
        {
            var sftp = Connect(new Owner(), out string dir);
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "012");
            sftp.SetLocalFile(local);
            sftp.SetRemoteFile("missing.txt");
            sftp.SetStartOffset(3);
            Assert.Equal(1103, Assert.Throws<CryptoException>(() => sftp.RunTransferQueue()).GetCode());
            Assert.Equal("012", File.ReadAllText(local));

            File.Delete(local);
            Assert.Equal(1103, Assert.Throws<CryptoException>(() => sftp.RunTransferQueue()).GetCode());
            Assert.False(File.Exists(local));
            sftp.Disconnect();
        }
    }
}
