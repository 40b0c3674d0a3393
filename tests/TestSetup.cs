using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Sftp;

namespace Security.Tests
{
    // What several test classes set up: the program's settings in a fresh key under
    // HKEY_CURRENT_USER (deleted on Dispose), and the local openssh-server of tests/sshd/start.sh.
    public class ScratchSettings : IDisposable
    {
        private readonly string oldBase = RegistryHelper.GetBaseKey();

        public ScratchSettings()
        {
            RegistryHelper.RootKey = Registry.CurrentUser;
            RegistryHelper.SetBaseKey(@"SOFTWARE\SecurityTests\" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            RegistryHelper.DeleteKey(RegistryHelper.GetBaseKey());
            RegistryHelper.SetBaseKey(oldBase);
            RegistryHelper.RootKey = Registry.LocalMachine;
        }
    }

    static class TestServer
    {
        // The checkout's root: the first folder above the test assembly with tests/sshd/start.sh.
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "tests", "sshd", "start.sh")))
                dir = dir.Parent;
            return dir.FullName;
        }

        // Runs a program to its end and returns what it wrote.
        public static string Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Starts the server (start.sh does nothing when it runs already).
        public static void Start()
        {
            Run("bash", Path.Combine(Root, "tests", "sshd", "start.sh"));
        }

        // The server's host-key fingerprints (ssh-keygen's SHA-256, in the client's hex form),
        // comma-separated as the settings list accepted keys.
        public static string HostKeyFingerprints()
        {
            var prints = new StringBuilder();
            foreach (string key in Directory.GetFiles("/tmp/security-sshd/keys", "host_*.pub"))
            {
                string sha256 = Run("ssh-keygen", "-lf " + key).Split(' ')[1].Substring("SHA256:".Length);
                prints.Append(prints.Length > 0 ? "," : "").Append(BitConverter.ToString(Convert.FromBase64String(sha256.PadRight((sha256.Length + 3) / 4 * 4, '='))).Replace('-', ':').ToLowerInvariant());
            }
            return prints.ToString();
        }
    }
}
