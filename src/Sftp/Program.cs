/*
 * Entry point that routes a command-line switch either to a one-shot task or to the Windows Forms
 * UI. One-shot tasks include console help, driver install or uninstall, registry and settings
 * writes, and service control, and each returns an exit code without starting the UI. Any other
 * input goes through the final branch. That branch collects drive names, may switch to isolated
 * mode, and works out start, stop and minimized flags. It then tries to take the single-instance
 * guard. If it gets the guard, MainForm runs with those flags. If not, messages go to the running
 * copy instead.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Sftp
{
    /// <summary>
    /// Each branch in Main matches both the switch and an exact argument count, so a known switch
    /// with the wrong number of arguments falls through to the UI launch branch.
    /// </summary>
    internal static class CommandLineHandler
    {
        private const string UsageText = "usage: SFTPDrive.exe <command> [/<option> <value>]\r\n" +
                                    "Supported commands are:\r\n" +
                                    "  /help               display detailed help\r\n" +
                                    "  /start              Starts the application and connects all enabled drives\r\n" +
                                    "  /start uimin\r\n                      Starts the application minimized and connects all enabled drives.\r\n" +
                                    "  /start [/drive DRIVE_NAME] [/drive DRIVE_NAME] ...\r\n                      Mounts the drive(s) with the specified name(s)\r\n" +
                                    "  /stop               Disconnects all drives and then exits the application\r\n" +
                                    "  /stop  [/drive DRIVE_NAME] [/drive DRIVE_NAME] ...\r\n                      Disconnects the drive(s) with the specified name(s)\r\n" +
                                    "  /servicestart       Starts the Drive service\r\n" +
                                    "  /servicestop        Stops the Drive service\r\n" +
                                    "  /registerservice    Registers the Drive service with Windows\r\n" +
                                    "  /unregisterservice  Unregisters the Drive service with Windows\r\n" +
                                    "  /isolated           Launches Drive in Isolated Mode";

        /// <summary>
        /// Windows Forms needs the main thread to be single-threaded apartment; Main returns the
        /// process exit code, which is 0 on most paths.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The logger is set before any branch runs so that every command path, service and UI
            // alike, logs through RegistryHelper.WriteLog.
            SystemUtilities.Logger = new SystemUtilities.LogCallback(RegistryHelper.WriteLog);
            // The command is lowercased so later matches ignore case; with no arguments it is
            // empty and no switch matches, so control reaches the UI launch branch.
            string command = args.Length >= 1 ? args[0].ToLower() : "";
            int argCount = args.Length;
            if (argCount == 1 && command.EndsWith("/help"))
            {
                // AttachConsole(-1) attaches to the parent process's console, which lets this
                // windowed program print to the shell it was started from; the console is freed
                // again before returning.
                nsoftware.core.Win32.AttachConsole(-1);
                Console.WriteLine(UsageText);
                SendEnterToConsole();
                nsoftware.core.Win32.FreeConsole();
                return 0;
            }
            else
            if (argCount == 1 && command.Equals("/installdriver"))
            {
                // The result from CopyDriveData becomes the exit code, and a value above zero also
                // triggers the restart notice.
                int result = 0;
                try
                {
                    nsoftware.core.Win32.AttachConsole(-1);
                    // The cab path is resolved against the current working directory, not the
                    // executable's folder, so the command must be run from the install directory.
                    string cabPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "drivers", "cbfs.cab");
                    if (!System.IO.File.Exists(cabPath))
                    {
                        Console.WriteLine("Cannot find the file: " + cabPath);
                        return 0;
                    }
                    // The component is built from the runtime key held by RegistryHelper,
                    // converted to text with ByteUtil.ToText.
                    App.Certificates.VirtualDriveComponent component = new App.Certificates.VirtualDriveComponent(ByteUtil.ToText(RegistryHelper.RuntimeKey));
                    result = component.CopyDriveData(cabPath, AppConstants.ProductIdentifier, String.Empty, 65538, 2);
                    Console.WriteLine("Driver successfully installed.");
                    if (result > 0)
                    {
                        Console.WriteLine("A system restart is needed in order to finish installing the drivers.\r\nPlease reboot your computer before using the application.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to install driver: " + ex.Message);
                }
                SendEnterToConsole();
                nsoftware.core.Win32.FreeConsole();
                return result;
            }
            else
            if (argCount == 1 && command.Equals("/uninstalldriver"))
            {
                int result = 0;
                try
                {
                    nsoftware.core.Win32.AttachConsole(-1);
                    string cabPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "drivers", "cbfs.cab");
                    if (!System.IO.File.Exists(cabPath))
                    {
                        Console.WriteLine("Cannot find the file: " + cabPath);
                        return 0;
                    }
                    App.Certificates.VirtualDriveComponent component = new App.Certificates.VirtualDriveComponent(ByteUtil.ToText(RegistryHelper.RuntimeKey));
                    // Uninstall mirrors install, but calls GetFileStatus with the system
                    // directory, and its result is likewise returned and checked for a needed
                    // restart.
                    result = component.GetFileStatus(cabPath, AppConstants.ProductIdentifier, Environment.SystemDirectory, 2);
                    Console.WriteLine("Driver successfully uninstalled");
                    if (result > 0)
                    {
                        Console.WriteLine("A system restart is needed in order to finish uninstalling the drivers.\r\nPlease reboot your computer before using the application.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to uninstall driver: " + ex.Message);
                }
                SendEnterToConsole();
                nsoftware.core.Win32.FreeConsole();
                return result;
            }
            else
            if (argCount == 1 && (command.Equals("/closewindow") || command.Equals("/stop")))
            {
                nsoftware.core.Win32.AttachConsole(-1);
                // The inner argCount test repeats the outer one; when CheckFeatureLicense returns
                // true for this feature, /stop exits with 0 before anything is posted.
                if (argCount == 1 && command.Equals("/stop") && SystemUtilities.CheckFeatureLicense("Command line management", true))
                {
                    return 0;
                }

                // Both the shared instance name and its per-user variant are checked, because
                // isolated mode (see the final branch) inserts the user name after "Global\\"; a
                // running copy of either kind receives the close message.
                if (InstanceGuard.Exists(AppConstants.SingleInstanceName) || InstanceGuard.Exists(AppConstants.SingleInstanceName.Replace("Global\\", "Global\\" + Environment.UserName)))
                {
                    nsoftware.core.Win32.PostMessage(((IntPtr)65535), AppConstants.CloseWindowMessageId, IntPtr.Zero, IntPtr.Zero);
                    Console.WriteLine("Stopping SFTP Drive");
                }
                else
                {
                    Console.WriteLine("SFTP Drive is not running.");
                }
                SendEnterToConsole();
                nsoftware.core.Win32.FreeConsole();
                return 0;
            }
            else
            if (argCount == 2 && command.Equals("/modifyregelevated"))
            {
                // Any exception from ModifyRegistry becomes exit code 1, and success is 0, so a
                // caller can read the outcome from the exit code alone.
                try
                {
                    RegistryHelper.ModifyRegistry(args[1]);
                }
                catch
                {
                    return 1;
                }
                return 0;
            }
            else
            if ((argCount == 2 || argCount == 3) && command.Equals("/saveuisettings"))
            {
                // The settings arrive serialized in args[1]; the optional third argument must
                // parse as a Boolean (Boolean.Parse accepts "true" or "false" in any case) or a
                // FormatException is thrown.
                AppSettings settings = RegistryHelper.Deserialize<AppSettings>(args[1]); //settings
                Boolean notify = (argCount == 3 ? Boolean.Parse(args[2]) : false); //notify
                settings.WriteSettings(notify);
                return 0;
            }
            else
            if (argCount == 3 && command.Equals("/savedrivesettings"))
            {
                // args[2] holds the name the drive was saved under before editing; if it differs
                // from the deserialized name, the drive was renamed. For example, "Work" renamed
                // to "Office" deletes Drives\Work before SaveDrive writes the new entry.
                string serializedName = args[2]; //serialized name
                ConnectionProfile drive = RegistryHelper.Deserialize<ConnectionProfile>(args[1]); //drive
                if (!serializedName.Equals(drive.Name))
                {
                    RegistryHelper.DeleteKey(RegistryHelper.GetRegistryPath() + "\\Drives\\" + serializedName);
                }
                AppSettings.SaveDrive(drive);
                return 0;
            }
            else
            if (argCount == 2 && command.Equals("/deletedrivesettings"))
            {
                ConnectionProfile drive = RegistryHelper.Deserialize<ConnectionProfile>(args[1]); //drive
                // The key to delete is built from the drive's deserialized Name under the Drives
                // subkey of the app's registry path.
                RegistryHelper.DeleteKey(RegistryHelper.GetRegistryPath() + "\\Drives\\" + drive.Name);
                return 0;
            }
            else
            if (argCount == 3 && command.Equals("/savesshhostkey"))
            {
                string keyName = args[1];
                string keyValue = args[2];
                // Host keys and certificates are stored as name/value pairs under their own
                // subkeys; these branches fall through to the final return 0.
                RegistryHelper.SetValue(RegistryHelper.GetRegistryPath() + "\\TrustedSSHHostKeys", keyName, keyValue);
            }
            else
            if (argCount == 3 && command.Equals("/savetrustedcertificate"))
            {
                string keyName = args[1];
                string keyValue = args[2];
                RegistryHelper.SetValue(RegistryHelper.GetRegistryPath() + "\\TrustedCertificates", keyName, keyValue);
            }
            else
            if (argCount == 1 && command.Equals("/servicestart"))
            {
                // The one-argument form installs and starts the service; the two-argument form
                // passes args[1] on as a service start argument.
                ServiceManager.InstallAndStart(typeof(DriveMountService).Assembly.FullName);
            }
            else
            if (argCount == 2 && command.Equals("/servicestart"))
            {
                ServiceManager.InstallAndStartWithArgs(typeof(DriveMountService).Assembly.FullName, new string[] { args[1] });
            }
            else
            if (argCount == 1 && command.Equals("/servicestop"))
            {
                ServiceManager.StopService();
            }
            else
            if (argCount == 1 && command.Equals("/servicestatus"))
            {
                // The exit code reports the service state: 1 when it is Running, 0 for any other
                // status.
                System.ServiceProcess.ServiceControllerStatus status = ServiceManager.GetStatus();
                if (status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            if (argCount == 1 && command.Equals("/registerservice"))
            {
                // Uninstalling first makes registration repeatable, so an existing registration is
                // replaced rather than duplicated.
                ServiceManager.UninstallService(typeof(DriveMountService).Assembly.FullName);
                ServiceManager.InstallService(typeof(DriveMountService).Assembly.FullName);
            }
            else
            if (argCount == 1 && command.Equals("/unregisterservice"))
            {
                ServiceManager.UninstallService(typeof(DriveMountService).Assembly.FullName);
            }
            else
            if (argCount == 1 && command.Equals("/changeserviceconfig"))
            {
                AppSettings settings = new AppSettings();
                settings.LoadSettings();
                // The stored RunAsService setting decides the start mode: Automatic when true,
                // otherwise Manual.
                if (settings.RunAsService)
                {
                    ServiceManager.SetStartMode(System.ServiceProcess.ServiceStartMode.Automatic);
                }
                else
                {
                    ServiceManager.SetStartMode(System.ServiceProcess.ServiceStartMode.Manual);
                }
            }
            else
            if (argCount == 1 && command.Equals("/service"))
            {
                System.ServiceProcess.ServiceBase[] services = new System.ServiceProcess.ServiceBase[]
                {
                    new DriveMountService()
                };
                // ServiceBase.Run blocks for the lifetime of the DriveMountService instance; this
                // switch is what the service host launches the executable with.
                System.ServiceProcess.ServiceBase.Run(services);
            }
            else
            {
                Dictionary<String, Object> options = new Dictionary<String, Object>();
                // IndexOf matches "/drive" exactly, while the loop compares lowercased arguments;
                // the loop stops one short of the end so args[i + 1] always exists.
                if (Array.IndexOf(args, "/drive") >= 0)
                {
                    Dictionary<String, String> drives = new Dictionary<String, String>();//Contains the drives and their passwords
                    for (int i = 1; i < argCount - 1; i++)
                    {
                        if (args[i].ToLower() == "/drive")
                        {
                            // Dictionary.Add throws on a repeated name, so the same drive given
                            // twice stops the launch; each password starts empty.
                            drives.Add(args[i + 1], "");
                        }
                    }
                    options["clpasswords"] = drives;
                }
                if (Array.IndexOf(args, "/isolated") >= 0)
                {
                    if (SystemUtilities.CheckFeatureLicense("Running in isolated mode", true))
                    {
                        return 0;
                    }
                    
                    // After "/isolated" is removed, the count and command are recomputed from the
                    // shortened array. For example, "/start /isolated" leaves args = ["/start"],
                    // argCount 1, command "/start". The command is not lowercased again.
                    args = RegistryHelper.RemoveArgument(args, "/isolated");
                    argCount--;
                    command = (args.Length > 0 ? args[0] : "");
                    RegistryHelper.IsolatedMode = true;
                    // Both names gain the user name after "Global\\", giving each user in isolated
                    // mode a separate instance guard and shutdown event.
                    AppConstants.SingleInstanceName = AppConstants.SingleInstanceName.Replace("Global\\", "Global\\" + Environment.UserName);
                    AppConstants.ShutdownEventName = AppConstants.ShutdownEventName.Replace("Global\\", "Global\\" + Environment.UserName);
                }
                Boolean autoStart = argCount >= 1 && command.Equals("/start");
                // A bare /stop was handled earlier, so autoStop is only set when /stop has further
                // arguments, such as /drive entries.
                Boolean autoStop = argCount > 1 && command.Equals("/stop");
                Boolean uiMin = autoStart && argCount > 1 && args[1].ToLower().Equals("uimin");
                // "silently" as the second argument applies whatever the command is; it turns
                // auto-start off and still asks for a minimized UI.
                if (argCount > 1 && args[1].ToLower().Equals("silently"))
                {
                    autoStart = false;
                    uiMin = true;
                }

                if (autoStart && SystemUtilities.CheckFeatureLicense("Command line management", true))
                {
                    return 0;
                }
                
                // Failing to take the guard means another instance holds it; this process then
                // only forwards requests and exits with 0.
                if (!InstanceGuard.TryAcquire(AppConstants.SingleInstanceName))
                {
                    if (RegistryHelper.IsRunningForCurrentUser())
                    {
                        IntPtr startMode = IntPtr.Zero;
                        // startMode tells the running instance how to restore: 1 for /start, 2 for
                        // /start uimin, and 0 for every other case.
                        if (autoStart && !uiMin)
                        {
                            startMode = ((IntPtr)1);
                        }
                        else if (autoStart)
                        {
                            if (uiMin)
                            {
                                startMode = ((IntPtr)2);
                            }
                        }
                        nsoftware.core.Win32.PostMessage(((IntPtr)65535), AppConstants.RestoreWindowMessageId, startMode, IntPtr.Zero);
                        if (autoStop && options.ContainsKey("clpasswords"))
                        {
                            Dictionary<String, String> drives = (Dictionary<String, String>)options["clpasswords"];
                            String driveList = "";
                            // Drive names are joined with commas, so drives "a" and "b" give "a,b"
                            // and the command sent is "STOP_DRIVE a,b".
                            foreach (String driveName in drives.Keys)
                            {
                                if (driveList.Length > 0)
                                {
                                    driveList += ",";
                                }
                                driveList += driveName;

                            }
                            // The control client takes its port from the registry value LogPort,
                            // falling back to AppConstants.DefaultPort, and connects only for the
                            // single STOP_DRIVE send.
                            RegistryHelper.SetSysLogAddress((String)(RegistryHelper.GetValue(RegistryHelper.GetRegistryPath(), "SysLogAddress", "")));
                            LoggerHost.ControlClient.Protocol = 3;
                            LoggerHost.ControlClient.Port = (int)RegistryHelper.GetValue(RegistryHelper.GetRegistryPath(), "LogPort", AppConstants.DefaultPort);
                            LoggerHost.ControlClient.Connect();
                            RegistryHelper.SendCommand("STOP_DRIVE " + driveList);
                            LoggerHost.ControlClient.Disconnect();
                        }
                    }
                    else
                    {
                        // When the guard is held but IsRunningForCurrentUser returns false, the
                        // owner is taken to be another user, and only an error box is shown.
                        MessageBox.Show("SFTP Drive can only be used by one user at a time. Please stop any other instances before starting SFTP Drive.", RegistryHelper.ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); ;
                    }
                    return 0;
                }
                try
                {
                    // Both message ids are added to the window message filter so requests posted
                    // by later launches can reach this instance; any exception is ignored and
                    // startup continues.
                    nsoftware.core.Win32.ChangeWindowMessageFilter(((UInt32)AppConstants.RestoreWindowMessageId), 1);
                    nsoftware.core.Win32.ChangeWindowMessageFilter(((UInt32)AppConstants.CloseWindowMessageId), 1);
                }
                catch (Exception)
                {

                }
                try
                {

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The flags are stored in the options dictionary that MainForm receives, next
                    // to any "clpasswords" drive list built above.
                    options["uimin"] = uiMin;
                    options["autostart"] = autoStart;
                    options["autostop"] = autoStop;
                    Application.Run(new MainForm(options));                    
                }
                catch (Exception ex)
                {
                    // Any exception escaping the UI loop is shown in full, titled with the
                    // localized TI_Error string.
                    MessageBox.Show(ex.ToString(), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // The guard is released in finally, so a later launch can start even after the
                    // UI failed.
                    InstanceGuard.Release(AppConstants.SingleInstanceName);
                }
            }
            return 0;
        }
        /// <summary>
        /// Sends the Enter key code to the attached console window so the shell shows a new prompt
        /// after this program's output. When no console is attached, GetConsoleWindow returns zero
        /// and nothing is sent.
        /// </summary>
        private static void SendEnterToConsole()
        {
            UInt32 message = 0x0102;
            int enterKey = 13;
            IntPtr consoleWindow = nsoftware.core.Win32.GetConsoleWindow();
            if (consoleWindow != IntPtr.Zero)
            {
                nsoftware.core.Win32.SendMessage(consoleWindow, message, ((IntPtr)enterKey), IntPtr.Zero);
            }
        }
    }
}
