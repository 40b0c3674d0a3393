using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // The built Security.exe run from its command line under Mono, and the service under
    // mono-service. Each test gives the program its own registry: HOME (HKEY_CURRENT_USER, kept in
    // ~/.mono/registry) and MONO_REGISTRY_PATH (HKEY_LOCAL_MACHINE, else /etc/mono/registry) point
    // into a temporary folder that Dispose deletes, so no state is left behind. In the collection
    // because other tests change RegistryHelper's base key, which these read.
    [Collection("process-wide program state")]
    public class CommandLineTests : IDisposable
    {
        private readonly string sandbox = Path.Combine(Path.GetTempPath(), "cmdline-" + Guid.NewGuid().ToString("N"));

        public CommandLineTests()
        {
            Directory.CreateDirectory(Path.Combine(sandbox, "home"));
        }

        public void Dispose()
        {
            Directory.Delete(sandbox, true);
        }

        private static string Exe
        {
            get { return typeof(AppSettings).Assembly.Location; }
        }

        private ProcessStartInfo StartInfo(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = sandbox;
            info.EnvironmentVariables["HOME"] = Path.Combine(sandbox, "home");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(sandbox, "machine");
            return info;
        }

        private int Run(out string output, params string[] args)
        {
            string arguments = "\"" + Exe + "\"" + string.Concat(args.Select(a => " \"" + a + "\""));
            using (Process process = Process.Start(StartInfo("mono", arguments)))
            {
                StringBuilder text = Capture(process);
                Assert.True(process.WaitForExit(60000), "the program did not end");
                process.WaitForExit();
                output = text.ToString();
                return process.ExitCode;
            }
        }

        private static StringBuilder Capture(Process process)
        {
            StringBuilder text = new StringBuilder();
            DataReceivedEventHandler append = (sender, e) =>
            {
                lock (text)
                    text.AppendLine(e.Data);
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return text;
        }

        // A value of the program's settings key (or a key below it) in the sandbox's machine hive;
        // null when the key or the value is not there. Mono keeps a key as a folder (its name
        // lower-cased) with the values in values.xml.
        private string ReadValue(string subKey, string name)
        {
            string file = Path.Combine(KeyFolder(subKey), "values.xml");
            if (!File.Exists(file))
                return null;
            return XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private string KeyFolder(string subKey)
        {
            string key = (RegistryHelper.GetBaseKey() + subKey).Replace('\\', '/').ToLowerInvariant();
            return Path.Combine(sandbox, "machine", "LocalMachine", key);
        }

        private static ConnectionProfile Drive(string name)
        {
            ConnectionProfile drive = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
            drive.Name = name;
            drive.Host = "127.0.0.1";
            drive.Port = 2222;
            return drive;
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            string output;
            Assert.Equal(0, Run(out output, "/HELP"));
            Assert.Contains("Supported commands are:", output);
            Assert.Contains("/servicestart       Starts the Drive service", output);
        }

        [Fact]
        public void InstallDriverReportsAMissingPackageAndInstallsThroughTheStandIn()
        {
            string package = Path.Combine(sandbox, "drivers", "cbfs.cab");
            string output;
            Assert.Equal(0, Run(out output, "/installdriver"));
            Assert.Contains("Cannot find the file: " + package, output);

            Directory.CreateDirectory(Path.GetDirectoryName(package));
            File.WriteAllText(package, "");
            Assert.Equal(0, Run(out output, "/installdriver"));
            Assert.Contains("Driver successfully installed.", output);
            Assert.NotEqual(0, new App.Certificates.VirtualDriveComponent("").GetFileCount(AppConstants.ProductIdentifier, 2));
        }

        [Fact]
        public void SaveDriveSettingsWritesTheDriveAndRenamesIt()
        {
            string output;
            Assert.Equal(0, Run(out output, "/savedrivesettings", RegistryHelper.Serialize(Drive("work")), "work"));
            Assert.Equal("127.0.0.1", ReadValue(@"\Drives\work", "Host"));
            Assert.Equal("2222", ReadValue(@"\Drives\work", "Port"));

            // the old name in the third argument: the key under it goes
            Assert.Equal(0, Run(out output, "/savedrivesettings", RegistryHelper.Serialize(Drive("office")), "work"));
            Assert.Equal("127.0.0.1", ReadValue(@"\Drives\office", "Host"));
            Assert.False(Directory.Exists(KeyFolder(@"\Drives\work")));
        }

        [Fact]
        public void DeleteDriveSettingsRemovesTheDrive()
        {
            string output;
            string drive = RegistryHelper.Serialize(Drive("work"));
            Assert.Equal(0, Run(out output, "/savedrivesettings", drive, "work"));
            Assert.True(Directory.Exists(KeyFolder(@"\Drives\work")));
            Assert.Equal(0, Run(out output, "/deletedrivesettings", drive));
            Assert.False(Directory.Exists(KeyFolder(@"\Drives\work")));
        }

        [Fact]
        public void SaveSshHostKeyStoresTheTrustedKey()
        {
            string output;
            Assert.Equal(0, Run(out output, "/savesshhostkey", "127.0.0.1:2222", "SHA256:q4Xw+abc"));
            Assert.Equal("SHA256:q4Xw+abc", ReadValue(@"\TrustedSSHHostKeys", "127.0.0.1:2222"));
        }

        [Fact]
        public void SaveUiSettingsWritesTheSettingsAndTheirDrives()
        {
            AppSettings settings = new AppSettings();
            settings.LogPort = 9123;
            settings.SysLogAddress = "127.0.0.1:5514";
            settings.Drives.Add(Drive("work"));
            string output;
            Assert.Equal(0, Run(out output, "/saveuisettings", RegistryHelper.Serialize(settings), "true"));
            Assert.Equal("9123", ReadValue("", "LogPort"));
            Assert.Equal("127.0.0.1:5514", ReadValue("", "SysLogAddress"));
            Assert.Equal("127.0.0.1", ReadValue(@"\Drives\work", "Host"));
        }

        [Fact]
        public void MalformedArgumentsFailAndWriteNothing()
        {
            // not Base64: the deserialization throws, the process ends with an error
            string output;
            Assert.NotEqual(0, Run(out output, "/savedrivesettings", "not a serialized drive", "work"));
            Assert.Contains("FormatException", output);
            // Base64, but not a serialized object
            Assert.NotEqual(0, Run(out output, "/deletedrivesettings", Convert.ToBase64String(Encoding.UTF8.GetBytes("work"))));
            Assert.Contains("SerializationException", output);
            // the notify flag is not a Boolean: nothing is written
            Assert.NotEqual(0, Run(out output, "/saveuisettings", RegistryHelper.Serialize(new AppSettings()), "yes"));
            Assert.Contains("FormatException", output);
            Assert.False(Directory.Exists(Path.Combine(sandbox, "machine")));
        }

        [Fact]
        public void ServiceUnderMonoServiceStopsAtTheLicenceCheck()
        {
            using (UdpClient sysLog = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // the service sends its log to the settings' syslog address
                AppSettings settings = new AppSettings();
                settings.SysLogAddress = "127.0.0.1:" + ((IPEndPoint)sysLog.Client.LocalEndPoint).Port;
                settings.LogMode = AppSettings.LogInfo;
                settings.Drives.Add(Drive("work"));
                string output;
                Assert.Equal(0, Run(out output, "/saveuisettings", RegistryHelper.Serialize(settings), "true"));

                string arguments = "--no-daemon -l:\"" + Path.Combine(sandbox, "service.lock") + "\" \"" + Exe + "\" /service";
                using (Process service = Process.Start(StartInfo("mono-service", arguments)))
                {
                    StringBuilder serviceOutput = Capture(service);
                    StringBuilder log = new StringBuilder();
                    try
                    {
                        sysLog.Client.ReceiveTimeout = 60000;
                        IPEndPoint from = null;
                        while (!log.ToString().Contains("service was stopped successfully"))
                            log.AppendLine(Encoding.UTF8.GetString(sysLog.Receive(ref from)));
                    }
                    catch (SocketException)
                    {
                    }
                    finally
                    {
                        // mono-service ends a service only on a signal, also after it stopped itself
                        service.Kill();
                        service.WaitForExit(10000);
                    }
                    Assert.True(log.Length > 0, "no log line from the service: " + serviceOutput);
                    string text = log.ToString();
                    Assert.Contains("No valid license was found", text);
                    Assert.Contains("service was stopped successfully", text);
                    // the banner and the mounting come after the check
                    Assert.DoesNotContain("Starting", text);
                }
            }
        }
    }
}
