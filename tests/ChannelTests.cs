using System.Collections.Generic;
using System.Threading;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // The log and command channel between the service and the UI (LoggerHost.ControlClient), and
    // the window-message ids the program registers at start through the Windows-API stand-in.
    [Collection("process-wide program state")]
    public class ChannelTests
    {
        [Fact]
        public void ServiceLogLineReachesTheUiListenerOnLoopback()
        {
            CommanderClient client = LoggerHost.ControlClient;
            var lines = new List<string>();
            var probeArrived = new ManualResetEvent(false);
            StatusUpdateHandler handler = (sender, fromPeer, level, text) =>
            {
                if (!fromPeer)
                    return;
                lock (lines)
                    lines.Add(text);
                if (text.Contains("probe line"))
                    probeArrived.Set();
            };
            client.Port = 0;
            client.LogLevel = 3; // Info
            client.StatusUpdated += handler;
            client.Start();
            try
            {
                // the service sends to the UI's port; here the UI is this process's own listener
                client.LogPort = client.ListenPort;
                RegistryHelper.IsRunningAsService = true;
                RegistryHelper.isUIOpen = true;
                RegistryHelper.Log(5, "debug line above the log level");
                RegistryHelper.Log(3, "probe line");
                Assert.True(probeArrived.WaitOne(5000));
                lock (lines)
                {
                    Assert.Single(lines);
                    Assert.Contains("[INFO ] probe line", lines[0]);
                }
            }
            finally
            {
                RegistryHelper.IsRunningAsService = false;
                RegistryHelper.isUIOpen = false;
                client.StatusUpdated -= handler;
                client.Stop();
                client.LogPort = 0;
            }
        }

        [Fact]
        public void UiSendsServiceCommandsOnlyOnceTheServiceToldItsPort()
        {
            CommanderClient client = LoggerHost.ControlClient;
            var commands = new List<string>();
            var pongArrived = new ManualResetEvent(false);
            Certificates.CommandReceivedHandler handler = (sender, command) =>
            {
                lock (commands)
                    commands.Add(command);
                if (command == "PONG")
                    pongArrived.Set();
            };
            client.Port = 0;
            client.CommandReceived += handler;
            client.Start();
            try
            {
                client.RemotePort = 0;
                RegistryHelper.SendServiceCommand("UI_CLOSE");
                client.RemotePort = client.ListenPort;
                RegistryHelper.SendServiceCommand("PONG");
                Assert.True(pongArrived.WaitOne(5000));
                lock (commands)
                    Assert.Equal(new[] { "PONG" }, commands);
            }
            finally
            {
                client.CommandReceived -= handler;
                client.Stop();
                client.RemotePort = 0;
            }
        }
    }
}
