using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Crypto.Support;
using Sftp;
using SshClient = App.Crypto.Support.SshClient;
using Xunit;

namespace Security.Tests
{
    // The program's SSH client (App.Crypto.Support.SshClient over the transport) against the
    // local openssh-server that tests/sshd/start.sh runs on 127.0.0.1:2222.
    public class SshTests
    {
        const string Host = "127.0.0.1";
        const int Port = 2222;
        const string User = "sftptest";
        const string Password = "sftptest-pass";
        static readonly string KeyDir = Path.Combine(Environment.GetEnvironmentVariable("SSHD_DIR") ?? "/tmp/security-sshd", "keys");

        // Answers the client's questions: the host key (accepted or not) and keyboard-interactive
        // prompts; records what the client reported.
        internal class Owner : ISshPromptHandler
        {
            public bool AcceptHostKey = true;
            public string KeyboardAnswer = "";
            public string Fingerprint;
            public int Prompts;

            public void OnCustomAuthentication(string[] data) { }

            public void OnHostKeyVerify(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept)
            {
                Fingerprint = fingerprint;
                accept[0] = AcceptHostKey;
            }

            public void OnLogMessage(string message) { }

            public void OnMessageReceived(int code, string description, string detail) { }

            public void OnInteractivePrompt(string name, string instructions, string prompt, string[] response, bool echo)
            {
                Prompts++;
                response[0] = KeyboardAnswer;
            }
        }

        static SshClient NewClient(Owner owner)
        {
            var client = new SshClient(owner, new object());
            client.SetTimeoutCount(20);
            client.SetUserName(User);
            return client;
        }

        static void AssertLoggedIn(SshClient client)
        {
            Assert.True(client.IsAuthenticated());
            // a session channel opens and runs a command on the logged-in connection
            string id = client.OpenChannelName("session");
            client.StartChannelService(id, "exec", "true");
            client.Disconnect();
        }

        [Fact]
        public void PasswordLogin()
        {
            var client = NewClient(new Owner());
            client.SetPassword(Password);
            client.ConnectToHost(Host, Port);
            AssertLoggedIn(client);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var client = NewClient(new Owner());
            client.SetPassword("not the password");
            client.Config("TryAllAvailableAuthMethods=false");
            var error = Assert.ThrowsAny<CryptoException>(() => client.ConnectToHost(Host, Port));
            Assert.Equal(SshClient.ErrorAuthFailed, error.GetCode());
            Assert.False(client.IsAuthenticated());
        }

        [Theory]
        [InlineData("id_rsa")]
        [InlineData("id_ecdsa")]
        [InlineData("id_ed25519")]
        public void KeyFileLogin(string keyFile)
        {
            var client = NewClient(new Owner());
            client.SetClientKey(new CertificateHandle2(99, File.ReadAllBytes(Path.Combine(KeyDir, keyFile)), "", "*"));
            client.ConnectToHost(Host, Port);
            AssertLoggedIn(client);
        }

        // With no signature algorithm preference, an Ed25519 key signs as ssh-ed25519.
        [Fact]
        public void Ed25519KeyLoginWithNoSignaturePreference()
        {
            var client = NewClient(new Owner());
            client.Config("SSHPubKeyAuthSigAlgorithms=");
            client.SetClientKey(new CertificateHandle2(99, File.ReadAllBytes(Path.Combine(KeyDir, "id_ed25519")), "", "*"));
            client.ConnectToHost(Host, Port);
            AssertLoggedIn(client);
        }

        [Fact]
        public void KeyboardInteractiveLogin()
        {
            var owner = new Owner { KeyboardAnswer = Password };
            var client = NewClient(owner);
            client.ConnectToHost(Host, Port);
            Assert.True(owner.Prompts > 0);
            AssertLoggedIn(client);
        }

        [Fact]
        public void UnknownHostKeyIsRefused()
        {
            var client = NewClient(new Owner { AcceptHostKey = false });
            client.SetPassword(Password);
            var error = Assert.ThrowsAny<CryptoException>(() => client.ConnectToHost(Host, Port));
            Assert.Equal(SshClient.ErrorHostKeyRejected, error.GetCode());
        }

        // ssh-keygen -lf prints "bits SHA256:base64 comment (type)"; the client reports the same
        // SHA-256 of the key blob.
        [Fact]
        public void HostKeyFingerprintMatchesSshKeygen()
        {
            var owner = new Owner();
            var client = NewClient(owner);
            client.SetPassword(Password);
            client.Config("SSHHostKeyAlgorithms=ssh-ed25519");
            client.ConnectToHost(Host, Port);
            client.Disconnect();
            string line = Run("ssh-keygen", "-lf " + Path.Combine(KeyDir, "host_ed25519.pub"));
            byte[] expected = Convert.FromBase64String(Pad(line.Split(' ')[1].Substring("SHA256:".Length)));
            Assert.Equal(expected, ParseFingerprint(owner.Fingerprint));
        }

        static string Pad(string base64)
        {
            return base64 + new string('=', (4 - base64.Length % 4) % 4);
        }

        // hex pairs joined by colons, or "SHA256:" and base64
        static byte[] ParseFingerprint(string fingerprint)
        {
            Assert.False(string.IsNullOrEmpty(fingerprint));
            if (fingerprint.StartsWith("SHA256:", StringComparison.Ordinal))
                return Convert.FromBase64String(Pad(fingerprint.Substring(7)));
            string[] parts = fingerprint.Split(':');
            var bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                bytes[i] = Convert.ToByte(parts[i], 16);
            return bytes;
        }

        // Each key-exchange and cipher family the client offers and the server accepts.
        [Theory]
        [InlineData("curve25519-sha256", "aes128-ctr", "hmac-sha2-256")]
        [InlineData("ecdh-sha2-nistp256", "aes256-gcm@openssh.com", "hmac-sha2-256")]
        [InlineData("diffie-hellman-group-exchange-sha256", "chacha20-poly1305@openssh.com", "hmac-sha2-256")]
        [InlineData("diffie-hellman-group14-sha256", "aes256-ctr", "hmac-sha2-512")]
        [InlineData("diffie-hellman-group16-sha512", "aes192-ctr", "hmac-sha1")]
        public void KeyExchangeAndCipherFamilies(string kex, string cipher, string mac)
        {
            var client = NewClient(new Owner());
            client.SetPassword(Password);
            client.Config("SSHKeyExchangeAlgorithms=" + kex);
            client.Config("SSHEncryptionAlgorithms=" + cipher);
            client.Config("SSHMacAlgorithms=" + mac);
            client.ConnectToHost(Host, Port);
            Assert.Equal(kex, client.Config("KeyExchangeAlgorithm"));
            Assert.Equal(cipher, client.Config("OutboundEncryptionAlgorithm"));
            AssertLoggedIn(client);
        }

        // ssh -D as the test user gives a SOCKS5 proxy on loopback; the client reaches sshd
        // through it.
        [Fact]
        public void LoginThroughSocks5Proxy()
        {
            int proxyPort = FreePort();
            var ssh = Process.Start(new ProcessStartInfo("ssh",
                "-N -D " + Host + ":" + proxyPort + " -p " + Port + " -i " + Path.Combine(KeyDir, "id_ed25519") +
                " -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -o BatchMode=yes " + User + "@" + Host)
            { UseShellExecute = false, RedirectStandardError = true });
            try
            {
                WaitForPort(proxyPort);
                var firewall = new SessionState();
                firewall.SetFirewallType(SecureTcpClient.FirewallSocks5);
                firewall.SetHost(Host);
                firewall.SetPort(proxyPort);
                var client = NewClient(new Owner());
                client.SetPassword(Password);
                client.SetFirewall(firewall);
                client.ConnectToHost(Host, Port);
                AssertLoggedIn(client);
            }
            finally
            {
                ssh.Kill();
                ssh.WaitForExit(5000);
            }
        }

        // An HTTP tunnel proxy that answers the CONNECT with 503 and keeps the connection open:
        // the connect ends with a firewall error, not a timeout.
        [Fact]
        public void TunnelProxyRefusalIsReported()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (var socket = listener.AcceptSocket())
                {
                    socket.Receive(new byte[4096]);
                    socket.Send(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\n\r\n"));
                    while (socket.Receive(new byte[4096]) > 0) { }
                }
            }) { IsBackground = true }.Start();
            var firewall = new SessionState();
            firewall.SetFirewallType(SecureTcpClient.FirewallTunnel);
            firewall.SetHost(Host);
            firewall.SetPort(((IPEndPoint)listener.LocalEndpoint).Port);
            var client = NewClient(new Owner());
            client.SetTimeoutCount(5);
            client.SetPassword(Password);
            client.SetFirewall(firewall);
            var error = Assert.ThrowsAny<CryptoException>(() => client.ConnectToHost(Host, Port));
            listener.Stop();
            Assert.Equal(SecureTcpClient.FirewallError, error.GetCode());
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient(Host, port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The SOCKS proxy did not start.");
        }

        static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
    }
}
