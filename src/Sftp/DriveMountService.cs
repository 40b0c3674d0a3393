/*
 * Mounts the configured remote drives as a Windows service, keeps them connected, and reports
 * their state to a separate UI process over a message channel. OnStart sets up logging and the
 * control client, checks whether the UI is running, checks the licence and the UI channel, then
 * MountDrives creates a DriveSession for each enabled drive (optionally filtered by label) and
 * starts a one-shot 500 ms timer. Each timer tick tracks the UI opening and closing, reloads
 * settings every tenth tick and may restart through OnStop and OnStart, and sends speed,
 * keep-alives and reconnects. Commands from the UI arrive in messageFromUI. The _sessions list is
 * shared by the service, timer and command threads, and code locks on the list itself before
 * touching it.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration;
using System.ComponentModel;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Timers;
using Microsoft.Win32;

namespace Sftp
{
    public class DriveMountService : ServiceBase
    {
        /// <summary>
        /// Ticks since the last settings check; at 10 ticks of 500 ms, settings are compared
        /// roughly every five seconds plus tick processing time.
        /// </summary>
        private int _timerTickCount = 0;
        /// <summary>
        /// Written by the PONG handler and polled by WaitForPong, which resets it to false before
        /// each wait.
        /// </summary>
        private Boolean _pongReceived = false;
        /// <summary>
        /// Holds the sessions created by this service and also serves as the lock object for all
        /// access to them.
        /// </summary>
        private List<DriveSession> _sessions = new List<DriveSession>();
        /// <summary>
        /// Runs as a one-shot timer that timer_Elapsed re-arms at the end of each tick, so ticks do
        /// not overlap.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Reloaded in place by LoadSettings rather than reassigned when changes are detected.
        /// </summary>
        private AppSettings _settings = new AppSettings();
        private String _statusText = "";

        public DriveMountService()
        {
            this.ServiceName = ServiceManager.ServiceName;
            // Without this flag the service control manager does not deliver session events, so
            // OnSessionChange would never run.
            this.CanHandleSessionChangeEvent = true;
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log(3, "OnSessionChange reason: " + changeDescription.Reason);
            // Only a logon acts; other reasons are just logged. Any session that is not mounted is
            // retried, and the result of Mount is ignored here.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                lock (_sessions)
                {
                    for (int i = _sessions.Count - 1; i >= 0; i--)
                    {
                        if (!_sessions[i].IsMount())
                        {
                            _sessions[i].Mount();
                        }
                    }
                }
            }
            Log(3, "OnSessionChange finish");
        }

        protected override void OnStart(String[] args)
        {
            // Update variables and set new function for logging
            RegistryHelper.IsRunningAsService = true;
            // Must come before settings load so that every later log line goes through
            // RegistryHelper.Log, the same sink used by Log below.
            SystemUtilities.Logger = new SystemUtilities.LogCallback(RegistryHelper.Log);

            // Load settings
            _settings.LoadSettings();
            RegistryHelper.SetupLogReading(_settings.SysLogAddress);
            RegistryHelper.ApplyLogSettings(_settings);
            LoggerHost.ControlClient.LogMode = _settings.LogMode;
            LoggerHost.ControlClient.LogPort = _settings.LogPort;
            // The handlers are attached before Start so no status or command from the UI is
            // missed; OnStop detaches the same pair.
            LoggerHost.ControlClient.StatusUpdated += new StatusUpdateHandler(proxyLogMessageForDebug);
            LoggerHost.ControlClient.CommandReceived += new CommandReceivedHandler(messageFromUI);
            LoggerHost.ControlClient.Start();
            // The FIPS choice is applied to both connection defaults and the crypto provider
            // before any DriveSession is created in MountDrives.
            ConnectionDefaults.UseFips = _settings.UseFipsCompliantApi;
            Certificates.CryptoProvider.SetFipsMode(_settings.UseFipsCompliantApi);

            // Check whether the UI is running
            if (InstanceGuard.IsRunning(AppConstants.SingleInstanceName))
            {
                // The control client is already started, so ProcessUIStateOpened can send its
                // listen port to the UI.
                ProcessUIStateOpened();
            }
            else
            {
                ProcessUIStateClosed();
            }

            // Check if we have the license we need
            if (!RegistryHelper.HasLicense(false))
            {
                // Stop asks the service control manager to stop; the return keeps MountDrives from
                // running.
                Stop();
                return;
            }

            if (!RegistryHelper.CheckUIs())
            {
                Stop();
                return;
            }

            MountDrives(args);
        }

        /// <summary>
        /// The part of OnStart behind the licence and channel checks.
        /// </summary>
        internal void MountDrives(String[] args)
        {
            // Find out if a list of drive labels was specified
            List<String> driveLabelsToMount = new List<String>();
            // Only a single argument counts as a label list, split on commas: "Drive 1,Drive 3"
            // gives two labels. Null, no argument, or several arguments leave the list empty,
            // which means every enabled drive is mounted.
            if (args != null && args.Length == 1)
            {
                driveLabelsToMount.AddRange(ByteUtil.Split(args[0], ",", true));
            }

            // Start and mount all the drives
            String t_product_name = "SFTP Drive";
            try
            {
                // If loading the language or looking up the key throws, the fallback name above is
                // kept.
                LanguageLoader.LoadLanguage(_settings.Language);
                t_product_name = LanguageLoader.Languages["TI_Prod"];
            }
            catch (Exception) { }

            // Keeps the index into LOG_MODE_NAMES within 0..6; a value such as 9 or -1 is logged
            // under the name at index 0.
            int logMode = _settings.LogMode >= 0 && _settings.LogMode <= 6 ? _settings.LogMode : 0;

            Log(0, t_product_name + " 24.0.8825" + (ConnectionDefaults.UseFips ? " (FIPS)" : ""));
            Log(0, RegistryHelper.GetLicenseStateText());
            Log(0, "Driver installed: " + RegistryHelper.DriverInstalled);
            Log(0, "License: " + RegistryHelper.LicenseInfo);
            Log(0, "LogMode: " + AppSettings.LOG_MODE_NAMES[logMode]);
            if (ConnectionDefaults.UseFips)
            {
                Log(0, "UseFIPSCompliantAPI: True");
            }

            Log(0, "Starting " + AppConstants.DriveTypeName + " service.");

            // Log configuration
            Log(4, _settings.ToJson());

            // Becomes true as soon as one drive mounts, so the service keeps running if at least
            // one drive succeeds.
            Boolean everythingOk = false;

            lock (_sessions)
            {
                for (int i = 0; i < _settings.Drives.Count; i++)
                {
                    if (!_settings.Drives[i].Enabled)
                    {
                        continue;
                    }
                    if (driveLabelsToMount.Count > 0 && !driveLabelsToMount.Contains(_settings.Drives[i].Name))
                    {
                        // It is only this service instance's responsibility to mount a particular list of drives e.g Drive 1, Drive 3 and Drive 5
                        continue;
                    }
                    // The session is added before Mount, and a failed mount leaves it in the list,
                    // where a later logon in OnSessionChange can retry it.
                    _sessions.Add(new DriveSession(_settings, _settings.Drives[i]));
                    int t_da_index = _sessions.Count - 1;
                    if (!_sessions[t_da_index].Mount())
                    {
                        continue;
                    }
                    // Tells the UI this drive is up, as "STATUS <label> 1".
                    RegistryHelper.SendMessage("STATUS " + _sessions[t_da_index].Label() + " 1");
                    if (_sessions[t_da_index].GetSmartDrive().OpenRemoteFolder)
                    {
                        // It is not a problem if this fails in any way since the user can always set the home dir manually if this fails
                        String t_home_dir = _sessions[t_da_index].GetHomeDir();
                        // When the home directory is not reachable as a local path, the drive root
                        // is sent instead.
                        if (!Directory.Exists(t_home_dir))
                        {
                            Log(1, "Directory path '" + t_home_dir + "' does not exists. Open Root '" + _sessions[t_da_index].RootDir() + "' instead");
                            t_home_dir = _sessions[t_da_index].RootDir();
                        }
                        RegistryHelper.SendMessage("HOME_DIR " + t_home_dir);
                    }

                    everythingOk = true;
                }
            }

            // Stop if nothing was mounted             
            if (!everythingOk)
            {
                Log(2, "No drives were successfully mounted.");
                Log(0, "The " + AppConstants.DriveTypeName + " service failed to start.");
                Stop();
                return;
            }

            // Starts the count from zero so the first settings comparison happens ten ticks after
            // mounting.
            _timerTickCount = 0;

            // Start internal service timer
            _timer.Elapsed += timer_Elapsed;
            _timer.Interval = (500);
            // With AutoReset off, the timer fires once; the finally block in timer_Elapsed turns
            // it back on after each tick.
            _timer.AutoReset = false;
            _timer.Enabled = true;

            Log(0, "The " + AppConstants.DriveTypeName + " service started successfully.");

            // Sent after the timer starts, so the UI receives the root directories of the drives
            // that mounted.
            sendAllMountedDriveLabels();
        }

        protected override void OnStop()
        {
            Log(0, "Stopping " + AppConstants.DriveTypeName + " service.");

            // Unmount all the drives and free up the drive letters
            lock (_sessions)
            {
                // Each drive is unmounted, reported to the UI as "STATUS <label> 0", and removed.
                // Going backwards keeps RemoveAt from shifting entries that are not yet visited.
                for (int i = _sessions.Count - 1; i >= 0; i--)
                {
                    _sessions[i].Unmount(true);
                    RegistryHelper.SendMessage("STATUS " + _sessions[i].Label() + " 0");
                    _sessions.RemoveAt(i);
                }
            }

            // Stop the timer
            _timer.Enabled = false;
            // Detaching here matters because MountDrives attaches the handler on every start.
            // Without it, a restart through OnStop and OnStart would run timer_Elapsed twice per
            // tick.
            _timer.Elapsed -= timer_Elapsed;
            Log(3, "All drives unmounted. The service was stopped.");
            Log(0, "The " + AppConstants.DriveTypeName + " service was stopped successfully.");

            // SERVICE_STOP is sent while the channel is still open; CloseChannel follows.
            RegistryHelper.SendMessage("SERVICE_STOP");
            RegistryHelper.CloseChannel();

            // A new delegate with the same target and method compares equal, so this removes the
            // handler attached in OnStart.
            LoggerHost.ControlClient.StatusUpdated -= new StatusUpdateHandler(proxyLogMessageForDebug);
            LoggerHost.ControlClient.CommandReceived -= new CommandReceivedHandler(messageFromUI);
            LoggerHost.ControlClient.Stop();
            RegistryHelper.SetupLogReading("");
        }


        public void Log(int messageType, string message)
        {
            RegistryHelper.Log(messageType, message);
        }

        private void proxyLogMessageForDebug(Object sender, Boolean isWrite, int loglevel, String sMessage)
        {
            // Status text from the control client is copied to Trace only when file logging is on
            // and a log file is set. Trace errors are swallowed, so a failing listener cannot
            // break the caller.
            if (_settings.LogToFile && !String.IsNullOrEmpty(_settings.LogFile))
            {
                try
                {
                    Trace.Write(sMessage);
                    Trace.Flush();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Dispatches on the command text; the first match handles the message and returns. An
        /// argument follows the first space, so "STOP_SINGLE Drive 1" yields the label "Drive 1",
        /// keeping any later spaces. FORCE_SYNC and CLEAN_CACHE run on the calling thread; the
        /// other commands with arguments start a new thread.
        /// </summary>
        private void messageFromUI(Object sender, String message)
        {
            if (message.Equals("UI_CLOSE"))
            {
                ProcessUIStateClosed();
                return;
            }
            if (message.StartsWith("QUERY_HOME_DIR "))
            {
                // Mount, unmount and home-dir queries run on their own threads so the command
                // callback returns at once. These threads read and change _sessions alongside the
                // timer thread, so every use of the list holds its lock.
                new Thread(delegate()
                {
                    String driveLabel = message.Substring(message.IndexOf(" ") + 1);
                    lock (_sessions)
                    {
                        for (int i = _sessions.Count - 1; i >= 0; i--)
                        {
                            // Only a mounted session with a matching label answers, and the return
                            // sends a single HOME_DIR reply. If nothing matches, no reply is sent.
                            if (_sessions[i].IsMount() && _sessions[i].Label().Equals(driveLabel))
                            {
                                String t_home_dir = _sessions[i].GetHomeDir();
                                if (!Directory.Exists(t_home_dir))
                                {
                                    Log(1, "Directory path '" + t_home_dir + "' does not exists. Open Root '" + _sessions[i].RootDir() + "' instead");
                                    t_home_dir = _sessions[i].RootDir();
                                }
                                RegistryHelper.SendMessage("HOME_DIR " + t_home_dir);

                                return;
                            }
                        }
                    }
                }).Start();
                return;
            }
            if (message.StartsWith("START_SINGLE "))
            {
                new Thread(delegate()
                {
                    String driveLabel = message.Substring(message.IndexOf(" ") + 1);
                    lock (_sessions)
                    {
                        for (int i = 0; i < _settings.Drives.Count; i++)
                        {
                            // Each settings entry whose name matches gets a new session. Unlike
                            // MountDrives, a failed mount removes the entry that was just added,
                            // which is the last one, and exits the thread.
                            if (_settings.Drives[i].Name.Equals(driveLabel))
                            {
                                _sessions.Add(new DriveSession(_settings, _settings.Drives[i]));
                                int t_da_index = _sessions.Count - 1;

                                if (!_sessions[t_da_index].Mount())
                                {
                                    _sessions.RemoveAt(_sessions.Count - 1);
                                    return;
                                }
                                RegistryHelper.SendMessage("STATUS " + driveLabel + " 1");
                                // Uses the same home-directory fallback as MountDrives, sending
                                // the root when the home path does not exist.
                                if (_sessions[t_da_index].GetSmartDrive().OpenRemoteFolder)
                                {
                                    String t_home_dir = _sessions[t_da_index].GetHomeDir();
                                    if (!Directory.Exists(t_home_dir))
                                    {
                                        Log(1, "Directory path '" + t_home_dir + "' does not exists. Open Root '" + _sessions[t_da_index].RootDir() +
                                            "' instead");
                                        t_home_dir = _sessions[t_da_index].RootDir();
                                    }
                                    RegistryHelper.SendMessage("HOME_DIR " + t_home_dir);
                                }
                            }
                        }
                    }
                }).Start();
                return;
            }
            if (message.StartsWith("STOP_SINGLE "))
            {
                new Thread(delegate()
                {
                    String driveLabel = message.Substring(message.IndexOf(" ") + 1);
                    lock (_sessions)
                    {
                        // Every session with the label is unmounted and removed. Going backwards
                        // keeps RemoveAt(i) from skipping entries.
                        for (int i = _sessions.Count - 1; i >= 0; i--)
                        {
                            if (_sessions[i].Label().Equals(driveLabel))
                            {
                                _sessions[i].Unmount(true);
                                RegistryHelper.SendMessage("STATUS " + driveLabel + " 0");
                                _sessions.RemoveAt(i);
                            }
                        }
                    }
                }).Start();
                return;
            }
            if (message.Equals("PONG"))
            {
                // Ends the WaitForPong loop, which runs on another thread, at its next check.
                _pongReceived = true;
                return;
            }
            if (message.Equals("FORCE_SYNC"))
            {
                lock (_sessions)
                {
                    for (int i = _sessions.Count - 1; i >= 0; i--)
                    {
                        _sessions[i].SendInternalMessage("FORCE_SYNC");
                    }
                }
                return;
            }
            if (message.StartsWith("CLEAN_CACHE "))
            {
                // The argument is "label|params": field 0 selects the sessions and field 1 is
                // forwarded. For example, "CLEAN_CACHE Drive 1|x" sends "CLEAN_CACHE x" to every
                // session labelled "Drive 1".
                String[] driveLabelAndParams = ByteUtil.SplitFields(message.Substring(message.IndexOf(" ") + 1), "|", true, false);
                lock (_sessions)
                {
                    for (int i = 0; i < _sessions.Count; i++)
                    {
                        if (_sessions[i].Label() == driveLabelAndParams[0])
                        {
                            _sessions[i].SendInternalMessage("CLEAN_CACHE " + driveLabelAndParams[1]);
                        }
                    }
                }
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Whatever this tick does or throws, the finally block re-arms the one-shot timer.
            try
            {
                // The handlers run only on a change of state, compared against
                // RegistryHelper.isUIOpen, so an open UI is not re-initialised every tick.
                if (InstanceGuard.IsRunning(AppConstants.SingleInstanceName))
                {
                    if (!RegistryHelper.isUIOpen)
                    {
                        ProcessUIStateOpened();
                    }
                }
                else
                {
                    if (RegistryHelper.isUIOpen)
                    {
                        ProcessUIStateClosed();
                    }
                }

                _timerTickCount++;
                if (_timerTickCount >= 10)
                {
                    // Load all settings into a new instance
                    AppSettings gs = new AppSettings();
                    gs.LoadSettings();

                    // Check if the configuration has changed
                    if (!gs.IsSameSettings(_settings))
                    {
                        // IsSameSettings decides whether to reload, and SettingsEqual with true
                        // decides whether a restart is needed. A difference that SettingsEqual
                        // accepts is applied by LoadSettings alone, without remounting.
                        Boolean mustRestart = !_settings.SettingsEqual(gs, true);

                        Log(3, "Registry setting changes detected. Updated settings will be applied" + (mustRestart ? " and the service will be restarted." : "."));
                        Log(5, "Old Configuration: \n" + _settings.ToJson());
                        Log(5, "New Configuration: \n" + gs.ToJson());

                        // Reload the current settings
                        _settings.LoadSettings();

                        // Finally, restart the service
                        if (mustRestart)
                        {
                            OnStop();
                            // A null args means no label filter, so after a settings restart every
                            // enabled drive is mounted, even if the service was first
                            // started for a subset.
                            OnStart(null);
                        }
                    }

                    // Resets the count after each check, whether or not anything changed.
                    _timerTickCount = 0;
                }

                // Held because the helpers below receive the shared list while command threads may
                // be changing it.
                lock (_sessions)
                {
                    // Send the transfer speed to the UI
                    if (RegistryHelper.isUIOpen)
                    {
                        long bytesReceivedPerSec = 0;
                        long bytesSentPerSec = 0;
                        // Both totals are filled in through ref and sent as "SPEED <received>
                        // <sent>" in bytes per second.
                        RegistryHelper.GetAdapterInfo(_sessions, ref bytesReceivedPerSec, ref bytesSentPerSec);
                        RegistryHelper.SendMessage("SPEED " + bytesReceivedPerSec + " " + bytesSentPerSec);
                    }

                    RegistryHelper.SendKeepAliveIfNecessary(_settings.KeepAliveInterval, _sessions);

                    RegistryHelper.ReconnectIfNecessary(_settings.ReconnectAttempts, _sessions);
                }

                // If no more drives are mounted, stop the service
                if (_sessions.Count == 0)
                {
                    Stop();
                }
            }
            finally
            {
                _timer.Enabled = true;
            }
        }

        /// <summary>
        /// Closes any existing channel before marking the UI open, waits for a PONG, then sends the
        /// control client's port. It then resends the drive list and statuses so a newly opened UI
        /// shows the current state.
        /// </summary>
        private void ProcessUIStateOpened()
        {
            Log(5, "The service detected the UI is open.");
            RegistryHelper.CloseChannel();
            RegistryHelper.isUIOpen = true;

            // Wait for the app to start listening on the communication channel.
            WaitForPong();
            RegistryHelper.SendMessage("PORT " + LoggerHost.ControlClient.ListenPort);

            // Make sure that the UI is updated with the current status
            sendAllMountedDriveLabels();
            sendAllMountedDriveStatus();
        }

        private void WaitForPong()
        {
            _pongReceived = false;
            // Sends PING up to 20 times, 100 ms apart, for about two seconds, and stops early once
            // PONG sets the flag. If no PONG arrives, it returns silently and the caller sends
            // PORT anyway.
            for (int i = 0; i < 20 && !_pongReceived; i++)
            {
                RegistryHelper.SendMessage("PING " + LoggerHost.ControlClient.ListenPort);
                Thread.Sleep(100);
            }
        }

        private void ProcessUIStateClosed()
        {
            // The channel is released with the current settings before the flag is cleared.
            RegistryHelper.ReleaseChannel(_settings);
            RegistryHelper.isUIOpen = false;
            Log(5, "The service detected the UI has closed.");
        }

        private void sendAllMountedDriveLabels()
        {
            String t_label = "";
            lock (_sessions)
            {
                for (int i = 0; i < _sessions.Count; i++)
                {
                    if (!_sessions[i].IsMount())
                    {
                        continue;
                    }
                    // Builds "DRIVE_LETTER" followed by one newline-prefixed root directory per
                    // mounted session. With none mounted, the bare "DRIVE_LETTER" is still sent.
                    t_label += "\n" + _sessions[i].RootDir();
                }
            }
            RegistryHelper.SendMessage("DRIVE_LETTER" + t_label);
        }

        private void sendAllMountedDriveStatus()
        {
            String t_drive_states = "";
            lock (_sessions)
            {
                for (int i = 0; i < _sessions.Count; i++)
                {
                    if (!_sessions[i].IsMount())
                    {
                        continue;
                    }
                    // For two mounted drives A and B this builds "\nA 1\nB 1", sent as one STATUS
                    // message.
                    t_drive_states += "\n" + _sessions[i].Label() + " 1";
                }
            }
            // Unlike the drive-label message, nothing is sent when no session is mounted.
            if (t_drive_states.Length > 0)
            {
                RegistryHelper.SendMessage("STATUS " + t_drive_states);
            }
        }
    }
}
