/*
 * Runs the main window that manages configured remote drives, either mounting them in this process
 * through DriveSession objects or handing them to a Windows service over the LoggerHost control
 * client. An AppSettings object is shown in the controls, every edit calls MarkChanged to enable
 * Save, and btnSaveChanges_Click writes it back, directly for administrators or through
 * RegistryHelper.RunElevated otherwise. Starting and stopping funnel through btnStart_Click and
 * btnStop_Click, which other paths reach via PerformClick, while restartDrives, commandLineDrives
 * and the sender narrow which drives they touch. A 500 ms timer polls speeds, cache status and
 * service state, drains the locked log buffer into the status box, and keeps each row's status
 * text in step with ConnectionProfile.Status. Service messages arrive as text commands in
 * OnCommandReceived, which posts control updates to the UI thread.
 */
using ProtocolType = Certificates.ProtocolType2;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Resources;
using System.ServiceProcess;
using Microsoft.Win32;
using ConflictDialog = App.Crypto.Support.ConflictedFilesForm;

namespace Sftp
{
    /// <summary>
    /// Holds both UI state and runtime drive state. Rows in listViewDrives are rebuilt from
    /// settings.Drives, and each row's Tag is that very ConnectionProfile object, so a Status set
    /// on a profile by a session or by a service STATUS command is what the timer later shows in
    /// the row.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only when quitting is really intended; MainForm_FormClosing cancels the close and
        /// hides the window while it is false, and the value is passed to DriveSession.Unmount when
        /// drives stop.
        /// </summary>
        private bool exitRequested = false;
        /// <summary>
        /// Names of drives that were mounted before a save or restart. When non-empty,
        /// btnStart_Click starts only drives in this list, and its finally block clears it, so the
        /// filter applies to a single start.
        /// </summary>
        private List<string> restartDrives = new List<string>();
        /// <summary>
        /// Drives mounted in this process. The list keeps creation order, and btnStart_Click
        /// remembers the count before a start so that rollback and mounting touch only the sessions
        /// it added.
        /// </summary>
        private List<DriveSession> sessions = new List<DriveSession>();
        /// <summary>
        /// Tunnels kept by StartTunnels; while this list is non-empty StartTunnels does nothing,
        /// and StopTunnels empties it.
        /// </summary>
        private List<ConfiguredSshTunnel> tunnels = new List<ConfiguredSshTunnel>();
        /// <summary>
        /// The working settings; controls are copied into it on save, and it may be replaced
        /// wholesale by an import or refreshed from the store at each start.
        /// </summary>
        private AppSettings settings = new AppSettings();
        private System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// True only while StartDrivesFromService runs, so drives started at the service's request
        /// do not open their folders.
        /// </summary>
        private bool suppressOpenFolder = false;
        /// <summary>
        /// Set by the launch-option constructor; MainForm_Shown clicks Stop once the window is
        /// shown and then clears it.
        /// </summary>
        private bool autoStopPending = false;
        /// <summary>
        /// Log text appended by OnStatusUpdated and drained by FlushLog; both appending and
        /// draining take lock(logBuffer) so text is not lost between the copy and the clear.
        /// </summary>
        private StringBuilder logBuffer = new StringBuilder();
        /// <summary>
        /// When non-null, btnStart_Click and btnStop_Click only act on drives whose names are keys.
        /// It comes from the "clpasswords" launch option or a STOP_DRIVE command, and both methods
        /// reset it to null after a completed run.
        /// </summary>
        private Dictionary<string, string> commandLineDrives;
        private int retryCount = 0;
        /// <summary>
        /// Records the first user action that led to a mount; btnMount_Click and btnOpen_Click set
        /// it only while it is still empty.
        /// </summary>
        private string lastAction = "";

        /// <summary>
        /// Tray icons loaded once at small-icon size. UpdateServiceState and UpdateCacheStatus read
        /// the current state by comparing notifyIcon.Icon with these exact instances, so the tray
        /// icon must only be set to one of these four objects.
        /// </summary>
        private static Icon iconInactive = new Icon(nsoftware.core.Properties.Resources.app_inactive, SystemInformation.SmallIconSize);
        private static Icon iconActive = new Icon(nsoftware.core.Properties.Resources.app_active, SystemInformation.SmallIconSize);
        private static Icon iconModified = new Icon(nsoftware.core.Properties.Resources.app_modified, SystemInformation.SmallIconSize);
        private static Icon iconUploading = new Icon(nsoftware.core.Properties.Resources.app_uploading, SystemInformation.SmallIconSize);

        /// <summary>
        /// Lets FlushLog post AppendLog with its text argument through BeginInvoke when it is
        /// called off the UI thread.
        /// </summary>
        private delegate void AppendLogDelegate(string log);

        /// <summary>
        /// Posted by OnCommandReceived when the service sends START_DRIVES. It clicks Start with
        /// folder opening suppressed, and the finally block restores the flag even if starting
        /// throws.
        /// </summary>
        private void StartDrivesFromService(object sender, System.EventArgs e)
        {
            try
            {
                suppressOpenFolder = true;
                btnStart.PerformClick();
            }
            finally
            {
                suppressOpenFolder = false;
            }
        }

        /// <summary>
        /// Builds the controls, loads and shows settings, then starts the control client and the
        /// refresh timer. The combo boxes must be filled before ShowSettings selects indexes in
        /// them, and the client's level and port must be set before Start.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            // Combo indexes 0 to 5 stand for LogMode values 0 to 5; ShowSettings selects by
            // LogMode and btnSaveChanges_Click stores the selected index back as LogMode.
            foreach (string modeName in logModeNames)
            {
                comboBoxLogMode.Items.Add(modeName);
            }

            comboBoxLogMode.SelectedIndex = 0;

            foreach (string item in AppSettings.PROXY_TYPE_NAMES)
            {
                comboBoxProxyType.Items.Add(item);
            }

            comboBoxProxyType.SelectedIndex = 0;

            // Isolated mode reads settings from the current user's hive, forces service mode and
            // the log port off before anything uses them, and locks the service checkbox so it
            // cannot be turned back on.
            if (RegistryHelper.IsIsolated) // Isolated mode
            {
                RegistryHelper.RootKey = Registry.CurrentUser;
                RegistryHelper.AppTitle = RegistryHelper.AppTitle + " (Isolated)";
                settings.LoadSettings();
                settings.RunAsService = false;
                settings.LogPort = 0;
                chkRunAsService.Checked = chkRunAsService.Enabled = false;
            }
            else
                settings.LoadSettings();

            // ShowSettings calls ApplyLanguage, which rebuilds RegistryHelper.AppTitle when the
            // language loads, so the title assigned further down already carries the localized
            // text and suffixes.
            ShowSettings(settings);

            // Compression is hidden here, while the cache status label is shown;
            // UpdateServiceState and UpdateCacheStatus fill in its text.
            chkCompression.Visible = false;
            lblCacheStatus.Visible = true;

            // The force-sync entry is shown only when some drive has a cache folder, and it stays
            // disabled until a start succeeds or cache status reports pending files.
            bool hasCache = false;

            foreach (ConnectionProfile drive in settings.Drives)
            {
                if (drive.CacheFolder.Length > 0)
                {
                    hasCache = true;
                    break;
                }
            }

            forceSyncToolStripSeparator.Visible = hasCache;
            forceSyncToolStripMenuItem.Visible = hasCache;
            forceSyncToolStripMenuItem.Enabled = false;

            // With the service already running and logging to a file, the file's tail is preloaded
            // so the status box starts with recent service output; it goes through the locked
            // buffer and appears on the first timer tick.
            if (settings.RunAsService && ServiceManager.IsRunning() && settings.LogToFile && settings.LogFile.Length > 0)
            {
                string nowLog = SystemUtilities.ReadLogTail(settings.LogFile);
                lock (logBuffer)
                    logBuffer.Append(nowLog);
            }

            // Syslog target and log settings come from the loaded settings; MainForm_FormClosing
            // clears the syslog target again with an empty address.
            RegistryHelper.ConfigureSysLog(settings.SysLogAddress);
            RegistryHelper.ApplyLogSettings(settings);

            // The control client carries log text and commands between this window and the
            // service. OnStatusUpdated buffers incoming log text and OnCommandReceived dispatches
            // commands; MainForm_FormClosing detaches both handlers before stopping the client.
            LoggerHost.ControlClient.LogLevel = settings.LogMode;
            LoggerHost.ControlClient.Port = settings.LogPort;
            LoggerHost.ControlClient.StatusUpdated += new StatusUpdateHandler(OnStatusUpdated);
            LoggerHost.ControlClient.CommandReceived += new CommandReceivedHandler(OnCommandReceived);

            LoggerHost.ControlClient.Start();

            // The window starts in the inactive state; later icon changes come from
            // UpdateServiceState, btnStart_Click, btnStop_Click and UpdateCacheStatus.
            this.Text = notifyIcon.Text = RegistryHelper.AppTitle;
            this.Icon = nsoftware.core.Properties.Resources.app_inactive;
            notifyIcon.Icon = iconInactive;
            refreshTimer.Tick += new System.EventHandler(RefreshTimer_Tick);
            refreshTimer.Interval = 500;

            refreshTimer.Enabled = true;
        }

        /// <summary>
        /// Applies launch options after the normal setup. Each key is optional and a null
        /// dictionary leaves every default; present values are cast directly, so a value of the
        /// wrong type throws InvalidCastException.
        /// </summary>
        public MainForm(Dictionary<string, object> param) : this()
        {
            bool uimin = false, autostart = false, autostop = false;

            if (param != null && param.ContainsKey("uimin"))
                uimin = (bool)param["uimin"];

            if (param != null && param.ContainsKey("autostart"))
                autostart = (bool)param["autostart"];

            if (param != null && param.ContainsKey("autostop"))
                autostop = (bool)param["autostop"];

            // The drive names from the command line restrict the first start and stop to those
            // drives.
            if (param != null && param.ContainsKey("clpasswords"))
                commandLineDrives = (Dictionary<string, string>)param["clpasswords"];

            if (uimin)
                WindowState = System.Windows.Forms.FormWindowState.Minimized;

            // autostart clicks Start before the window is shown; autostop only sets a flag that
            // MainForm_Shown acts on after a one-second pause.
            if (autostart)
                btnStart.PerformClick();

            if (autostop)
                autoStopPending = true;
        }

        /// <summary>
        /// Every log line written by this form goes through RegistryHelper.Log with the caller's
        /// level; failures in this file use level 1.
        /// </summary>
        public void WriteLog(int level, string message)
        {
            RegistryHelper.Log(level, message);
        }

        /// <summary>
        /// Handles two custom window messages used to steer a running instance. For the restore
        /// message, WParam 0 only shows the window, 1 shows it and starts drives, 2 minimizes and
        /// starts, and other values do nothing. The close message marks exit as requested before
        /// Close, so FormClosing does not just hide. Every message still reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == AppConstants.RestoreWindowMessageId)
            {
                if (m.WParam == IntPtr.Zero)
                {
                    ShowWindow();
                }

                if (m.WParam == (IntPtr)1)
                {
                    ShowWindow();
                    btnStart.PerformClick();
                }
                else if (m.WParam == (IntPtr)2)
                {
                    WindowState = System.Windows.Forms.FormWindowState.Minimized;
                    btnStart.PerformClick();
                }
            }
            else if (m.Msg == AppConstants.CloseWindowMessageId)
            {
                exitRequested = true;
                btnStop.PerformClick();
                Close();
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Copies an AppSettings into the controls. Setting control values fires their change
        /// handlers, which call MarkChanged, so Save is disabled again at the end to show nothing
        /// is pending.
        /// </summary>
        private void ShowSettings(AppSettings source)
        {
            // ApplyLanguage reads settings.Language rather than source.Language; every call in
            // this class passes settings, so the two agree.
            ApplyLanguage(settings.Language);

            chkRunAsService.Checked = source.RunAsService;

            labelFile.Enabled = txtLogFile.Enabled = logFileButton.Enabled = chkLogToFile.Checked = source.LogToFile;
            txtLogFile.Text = source.LogFile;

            //for compatibility for upgrades
            if (source.LogMode > 5)
            {
                // LogMode values above 5 have no combo entry. The selection is cleared and the raw
                // value kept in Tag, so btnSaveChanges_Click writes it back unchanged; for example
                // LogMode 6 shows an empty combo and saves as 6 unless the user picks a mode.
                comboBoxLogMode.SelectedIndex = -1;
                comboBoxLogMode.Tag = source.LogMode;
            }
            else
                comboBoxLogMode.SelectedIndex = source.LogMode;

            // Any non-zero attempt count checks the box, including the -1 that
            // btnSaveChanges_Click stores for a checked box.
            chkReconnect.Checked = !(source.ReconnectAttempts == 0);
            chkUseFips.Checked = source.UseFipsCompliantApi;
            upDownReconnect.Text = source.ReconnectAttempts + "";
            upDownReconnectInterval.Text = source.ReconnectInterval + "";
            // An interval of 0 means keep-alive is off; chkKeepAlive_CheckedChanged then disables
            // the number box.
            chkKeepAlive.Checked = source.KeepAliveInterval > 0;
            upDownKeepAlive.Text = (source.KeepAliveInterval) + "";
            upDownTimeout.Text = source.Timeout + "";
            // Selecting the proxy type fires comboBoxProxyType_SelectedIndexChanged, which enables
            // or disables the proxy fields according to the type.
            comboBoxProxyType.SelectedIndex = source.ProxyType;
            txtProxyAddress.Text = source.ProxyHost;
            upDownProxyPort.Value = source.ProxyPort;
            txtProxyUser.Text = source.ProxyUsername;
            txtProxyPassword.Text = source.ProxyPassword;

            // Rotation shows as checked only when logging to a file, and deletion only when
            // rotation is checked. Checking these boxes runs their handlers, which put settings'
            // day counts, or defaults of 30 and 90, into the number boxes.
            if (source.LogToFile)
            {
                rotateLog.Checked = !(source.RotateLogDays == 0);
                if (rotateLog.Checked)
                {
                    deleteLog.Checked = !(source.DeleteLogDays == 0);
                }
            }

            // These come after the checkboxes so the source's own day counts replace whatever the
            // CheckedChanged handlers wrote.
            rotateLogDays.Value = source.RotateLogDays;
            deleteLogDays.Value = source.DeleteLogDays;

            chkCompression.Checked = source.UseCompression;

            // Rows are rebuilt in settings order; SetDriveItem selects each new row, and with
            // MultiSelect off the last drive ends up selected.
            listViewDrives.Items.Clear();

            for (int i = 0; i < source.Drives.Count; i++)
            {
                SetDriveItem(i, source.Drives[i]);
            }

            btnSaveChanges.Enabled = false;
        }

        /// <summary>
        /// Runs every 500 ms on the UI thread. Service state and log text are refreshed in every
        /// mode; speeds, keep-alive, reconnect and cache polling only happen when drives run in
        /// this process; finally every row's status text is synced with its profile's Status.
        /// </summary>
        private void RefreshTimer_Tick(object sender, System.EventArgs e)
        {
            UpdateServiceState();
            FlushLog();

            if (!settings.RunAsService)
            {
                long downloadSpeed = 0;
                long uploadSpeed = 0;

                RegistryHelper.GetTransferSpeeds(sessions, ref downloadSpeed, ref uploadSpeed);

                UpdateSpeed(downloadSpeed, uploadSpeed);
                RegistryHelper.SendKeepAlive(settings.KeepAliveInterval, sessions);
                RegistryHelper.CheckReconnect(settings.ReconnectAttempts, sessions);

                // With no session left Stop is clicked, which returns the toolbar and tray to the
                // stopped state, for example after every mount was dropped.
                if (sessions.Count == 0)
                {
                    btnStop.PerformClick();
                }

                if (sessions.Count > 0)
                {
                    // Each session is asked for its cache status by name; blank answers are
                    // skipped so drives without a cache do not count toward pending files.
                    Dictionary<string, string> s = new Dictionary<string, string>();

                    for (int i = 0; i < sessions.Count; i++)
                    {
                        string cs = sessions[i].SendCommand("CACHE_STATUS");
                        if (!ByteUtil.IsNullOrBlank(cs))
                            s.Add(sessions[i].GetName(), cs);
                    }
                    UpdateCacheStatus(s);
                }
                else
                {
                    // No local sessions: the tray tooltip goes back to the plain title and cache
                    // status is cleared by passing null.
                    notifyIcon.Text = RegistryHelper.AppTitle;
                    UpdateCacheStatus(null);
                }
            }

            // The status column is the last column. Text is written only when it changes, so
            // unchanged rows are not redrawn every tick; a disabled drive already showing stopped
            // is left alone.
            for (int i = 0; i < listViewDrives.Items.Count; i++)
            {
                ConnectionProfile dr = (ConnectionProfile)listViewDrives.Items[i].Tag;
                bool u = false;
                ListViewItem lvi = listViewDrives.Items[i];
                int wi = lvi.ListView.Columns.Count - 1;
                string oldStatus = lvi.SubItems[wi].Text;

                if (dr.Enabled || !oldStatus.Equals(LanguageLoader.Languages["TI_DriveStopped"]))
                {
                    if (dr.Status == 1 && !oldStatus.Equals(LanguageLoader.Languages["TI_DriveRunning"]))
                    {
                        lvi.SubItems[wi].Text = LanguageLoader.Languages["TI_DriveRunning"];
                        u = true;
                    }
                    else if (dr.Status == 0 && !oldStatus.Equals(LanguageLoader.Languages["TI_DriveStopped"]))
                    {
                        lvi.SubItems[wi].Text = LanguageLoader.Languages["TI_DriveStopped"];
                        u = true;
                    }

                    // Mount and Unmount are refreshed only when the changed row is the selected
                    // one, so the buttons follow status changes reported by sessions or the
                    // service.
                    if (u && listViewDrives.SelectedItems.Count > 0 && ((ConnectionProfile)listViewDrives.SelectedItems[0].Tag).Name.Equals(dr.Name))
                    {
                        btnMount.Enabled =
                        mountToolStripMenuItem.Enabled = !(dr.Status == 1);

                        btnUnmount.Enabled =
                        unmountToolStripMenuItem.Enabled = dr.Status == 1;
                    }
                }
            }
        }

        /// <summary>
        /// Acts only in service mode, where the service's running state, not local sessions, drives
        /// the toolbar, status text and icons.
        /// </summary>
        private void UpdateServiceState()
        {
            if (settings.RunAsService)
            {
                bool running = ServiceManager.IsRunning();

                startToolStripMenuItem.Enabled = btnStart.Enabled = !running;
                stopToolStripMenuItem.Enabled = btnStop.Enabled = running;

                lblStatus.Text = running ? LanguageLoader.Languages["LB_StatusStart"] : LanguageLoader.Languages["LB_StatusStop"];

                if (!running)
                {
                    this.Icon = nsoftware.core.Properties.Resources.app_inactive;
                    notifyIcon.Icon = iconInactive;

                    if (lblCacheStatus.Text != LanguageLoader.Languages["LB_CacheStatusStopped"])
                    {
                        lblCacheStatus.Text = LanguageLoader.Languages["LB_CacheStatusStopped"];
                    }
                }
                else
                {
                    // Switches to the active icon only from the inactive one, so the uploading or
                    // modified icons set by UpdateCacheStatus are not overwritten on every tick.
                    if (notifyIcon.Icon == iconInactive)
                    {
                        this.Icon = nsoftware.core.Properties.Resources.app_active;
                        notifyIcon.Icon = iconActive;

                        if (lblCacheStatus.Text != LanguageLoader.Languages["LB_CacheStatusSynced"])
                        {
                            lblCacheStatus.Text = LanguageLoader.Languages["LB_CacheStatusSynced"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The single place that enables Save; change handlers call it, and ShowSettings and a
        /// successful save disable Save again.
        /// </summary>
        private void MarkChanged()
        {
            btnSaveChanges.Enabled = true;
        }

        /// <summary>
        /// Writes one drive as a list row at itemIndex: an index equal to the current count
        /// appends, a smaller one replaces that row. The Tag is the profile itself, which the rest
        /// of the form casts back. An empty mount point, host or remote root shows the localized
        /// not-set text.
        /// </summary>
        private void SetDriveItem(int itemIndex, ConnectionProfile drive)
        {
            string[] s1 = new string[] {
				drive.Name,
				string.IsNullOrEmpty(drive.MountPoint) ? LanguageLoader.Languages["TI_NotSet"] : DriveEditorForm.FormatMountPoint(drive.MountPoint),
				string.IsNullOrEmpty(drive.GetHost()) ? LanguageLoader.Languages["TI_NotSet"] : drive.GetHost(),
				string.IsNullOrEmpty(drive.RemoteRoot) ? LanguageLoader.Languages["TI_NotSet"] : drive.RemoteRoot,
				drive.Enabled ? LanguageLoader.Languages["TI_Enable"] : LanguageLoader.Languages["TI_Disable"],
				drive.Status == 1 ? LanguageLoader.Languages["TI_DriveRunning"] : LanguageLoader.Languages["TI_DriveStopped"]
			};

            // With the AES transport, forward slashes in the host column are shown as backslashes,
            // so "a/b" appears as "a\b".
            if (AppConstants.Transport == ProtocolType.AES)
                s1[2] = s1[2].Replace("/", "\\");

            ListViewItem item = new ListViewItem(s1);

            item.Tag = drive;
            if (listViewDrives.Items.Count == itemIndex)
                listViewDrives.Items.Add(item);
            else
                listViewDrives.Items[itemIndex] = item;

            // Selecting the row fires listViewDrives_SelectedIndexChanged, which refreshes the
            // drive buttons for it.
            listViewDrives.Items[itemIndex].Selected = true;
        }

        //Let Tab move between the toolbar buttons before leaving the toolbar
        protected override bool ProcessTabKey(bool forward)
        {
            // Finds the selected toolbar item and steps in the Tab direction to the next item that
            // is both selectable and enabled. With items 0 to 3 where item 1 is disabled, a
            // forward Tab from 0 selects 2. If nothing is selected or the end is passed, base
            // handling moves focus out of the toolbar.
            if (toolStripMain.Focused)
            {
                int index = 0;

                for (; index < toolStripMain.Items.Count; index++)
                {
                    if (toolStripMain.Items[index].Selected)
                        break;
                }

                if (index < toolStripMain.Items.Count)
                {
                    int step = 1;
                    int end = toolStripMain.Items.Count;

                    if (!forward)
                    {
                        step = -1;
                        // Backward stepping stops at -1, so the loop never indexes before the
                        // first item.
                        end = -1;
                    }

                    index += step;

                    while (index != end)
                    {
                        if (toolStripMain.Items[index].CanSelect && toolStripMain.Items[index].Enabled)
                        {
                            toolStripMain.Items[index].Select();
                            return true;
                        }

                        index += step;
                    }
                }
            }

            return base.ProcessTabKey(forward);
        }

        #region Settings

        /// <summary>
        /// btnSaveChanges_Click derives reconnect attempts from this checkbox alone: -1 when
        /// checked, 0 when not.
        /// </summary>
        private void chkReconnect_CheckedChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void chkKeepAlive_CheckedChanged(object sender, System.EventArgs e)
        {
            upDownKeepAlive.Enabled = chkKeepAlive.Checked;

            MarkChanged();
        }

        /// <summary>
        /// Turning FIPS on needs a licensed feature. When CheckFeatureLicense returns true the box
        /// is cleared; that assignment re-enters this handler with the box unchecked, which marks
        /// the form changed.
        /// </summary>
        private void chkUseFips_CheckedChanged(object sender, System.EventArgs e)
        {
            if (chkUseFips.Checked)
            {
                if (SystemUtilities.CheckFeatureLicense("Running in FIPS mode", true))
                {
                    chkUseFips.Checked = false;
                    return;
                }
            }

            MarkChanged();
        }

        #endregion Settings

        #region Drives

        private void btnNewDrive_Click(object sender, System.EventArgs e)
        {
            // A new drive uses the application's transport; the editor gets no existing profile.
            AddDrive(AppConstants.Transport, null);
        }

        /// <summary>
        /// Returns a DriveEditorForm bound to the shared settings, passing the drive to edit or
        /// null for a new one.
        /// </summary>
        private DriveEditor CreateDriveEditor(ConnectionProfile drive, ProtocolType protocol)
        {
            if (drive != null)
                protocol = drive.Protocol;

            return new DriveEditorForm(settings, drive);
        }

        /// <summary>
        /// Opens the editor for a new drive, or for a prefilled copy from btnDuplicateDrive_Click,
        /// and on OK appends the result to settings and to the list.
        /// </summary>
        private void AddDrive(ProtocolType protocol, ConnectionProfile drive)
        {
            using (DriveEditor dlg = CreateDriveEditor(drive, protocol))
            {
                dlg.StartPosition = FormStartPosition.CenterParent;

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    ConnectionProfile newdrive = dlg.GetDrive();
                    settings.Drives.Add(newdrive);

                    // A host key accepted in the editor is trusted under "host:port", for example
                    // "<host>:22"; a tunnel's key for the same endpoint is copied first by
                    // CopyTunnelHostKey.
                    if (!string.IsNullOrEmpty(dlg.GetHostKey()))
                    {
                        CopyTunnelHostKey(newdrive.Host, newdrive.Port);
                        settings.SetTrustedSshHostKey(newdrive.Host + ":" + newdrive.Port, dlg.GetHostKey());
                    }

                    // The new row index is settings.Drives.Count - 1 because rows and settings
                    // entries are kept in the same order.
                    SetDriveItem(settings.Drives.Count - 1, newdrive);
                    listViewDrives.SelectedIndices.Clear();
                    listViewDrives.SelectedIndices.Add(settings.Drives.Count - 1);

                    if (!btnSaveChanges.Enabled)//no other changed settings -- safe to save right away so drive can be mounted if they wish
                    {
                        // SaveDrive gets an old name that differs from newdrive.Name, so on the
                        // administrator path its rename branch deletes the registry key under that
                        // old name before saving the drive.
                        SaveDrive(newdrive, "__D_U_M_M_Y__");
                    }

                    // Mount acts on the selected row, which was just set to the new drive.
                    DialogResult ok = MessageBox.Show(LanguageLoader.Languages["TXT_ConnectNowConfirm"], RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (ok == DialogResult.Yes)
                    {
                        btnMount.PerformClick();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the drive buttons and context menu in step with the selection and the selected
        /// drive's Enabled and Status values.
        /// </summary>
        private void listViewDrives_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (listViewDrives.Items.Count == 0)
            {
                listViewDrives.SelectedIndices.Clear();    //kick off selection changed event!
            }

            // MultiSelect is off, so the count here is 0 or 1.
            if (listViewDrives.SelectedIndices.Count == 1)
            {
                btnEditDrive.Enabled = true;
                btnDeleteDrive.Enabled = true;
                btnDuplicateDrive.Enabled = true;
                ConnectionProfile drive = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;

                // A disabled drive can only be enabled; open, mount and unmount are all turned off
                // for it.
                if (!drive.Enabled)
                {
                    enableToolStripMenuItem.Enabled = true;
                    disableToolStripMenuItem.Enabled = false;
                    btnOpen.Enabled = false;
                    openToolStripMenuItem1.Enabled = false;

                    btnMount.Enabled = mountToolStripMenuItem.Enabled = false;
                    btnUnmount.Enabled = unmountToolStripMenuItem.Enabled = false;
                }
                else
                {
                    enableToolStripMenuItem.Enabled = false;
                    disableToolStripMenuItem.Enabled = true;

                    // Open is offered when drives run locally, when the service is not running, or
                    // when the control client holds a non-zero remote port from a PORT or PING
                    // command.
                    if (!settings.RunAsService || LoggerHost.ControlClient.RemotePort != 0 || !ServiceManager.IsRunning())
                    {
                        btnOpen.Enabled = true;
                        openToolStripMenuItem1.Enabled = true;
                    }

                    btnMount.Enabled =
                    mountToolStripMenuItem.Enabled = !(drive.Status == 1);

                    btnUnmount.Enabled =
                    unmountToolStripMenuItem.Enabled = drive.Status == 1;
                }
            }
            else if (listViewDrives.SelectedIndices.Count == 0)
            {
                btnEditDrive.Enabled = false;
                btnDeleteDrive.Enabled = false;
                btnDuplicateDrive.Enabled = false;

                btnMount.Enabled = false;
                btnUnmount.Enabled = false;

                // In service mode Open keeps its previous state when nothing is selected.
                if (!settings.RunAsService)
                    btnOpen.Enabled = false;
            }
        }

        private void btnDeleteDrive_Click(object sender, System.EventArgs e)
        {
            // Acts only on exactly one selected drive and asks for confirmation first.
            if (listViewDrives.SelectedIndices.Count != 1)
                return;

            ConnectionProfile dr = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;

            if (MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_DeleteDriveConfirm"], dr.Name), RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                return;

            // A mounted drive is unmounted first; if its Status is still 1 afterwards, nothing is
            // deleted.
            if (dr.Status == 1)
            {
                btnUnmount.PerformClick();
            }

            if (dr.Status == 0)
            {
                // Removal order is settings, then the stored key and cache through DeleteDrive,
                // then the row; the selection handler is then called directly so the drive buttons
                // are disabled.
                settings.Drives.Remove(dr);
                DeleteDrive(dr);
                listViewDrives.Items.Remove(listViewDrives.SelectedItems[0]);
                listViewDrives_SelectedIndexChanged(sender, e);
            }
        }

        /// <summary>
        /// Validates the form, stops running drives, copies every control into settings, saves
        /// them, applies log and service-mode changes and restarts the drives that were running.
        /// Each early return leaves Save enabled so the user can retry.
        /// </summary>
        private void btnSaveChanges_Click(object sender, System.EventArgs e)
        {
            // Also called from btnStart_Click and btnExit_Click; this guard makes it a no-op when
            // nothing is pending.
            if (!btnSaveChanges.Enabled)
                return;

            if (chkLogToFile.Checked)
            {
                // With log-to-file on, a blank path is rejected and any other path must pass
                // RegistryHelper.ValidateLogFile.
                if (!ByteUtil.IsNullOrBlank(txtLogFile.Text))
                {
                    string error = RegistryHelper.ValidateLogFile(txtLogFile.Text);

                    // A validation error is ignored when the path is unchanged and
                    // RegistryHelper.IsCurrentLogFile reports it as the current log file.
                    if (error != null && txtLogFile.Text.Equals(settings.LogFile) && RegistryHelper.IsCurrentLogFile(settings.LogFile))
                    {
                        error = null;
                    }

                    if (error != null)
                    {
                        RegistryHelper.ShowError(error);
                        return;
                    }
                }
                else
                {
                    RegistryHelper.ShowError(LanguageLoader.Languages["TXT_LogFileEmpty"]);
                    return;
                }
            }

            // btnStop.Enabled serves as the running flag here.
            bool wasRunning = btnStop.Enabled;

            // Mounted drive names are remembered so the restart at the end brings back only them;
            // if the service is still running after the stop attempt, the save is abandoned.
            if (wasRunning)
            {
                restartDrives.Clear();

                for (int i = 0; i < listViewDrives.Items.Count; i++)
                {
                    ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;

                    if (drive.Status == 1)
                    {
                        restartDrives.Add(drive.Name);
                    }
                }

                btnStop_Click(sender, e);

                if (ServiceManager.IsRunning())
                    return;
            }

            RegistryHelper.EnsureWritable(settings);

            // When the service checkbox differs from the saved mode, passwords are re-encrypted
            // for the checked mode, and the service configuration is changed after saving.
            bool serviceModeChanged = !(settings.RunAsService == chkRunAsService.Checked);
            if (serviceModeChanged)
            {
                settings.ReEncryptPasswords(chkRunAsService.Checked);
            }

            settings.LogToFile = chkLogToFile.Checked;
            settings.LogFile = txtLogFile.Text;

            // An index of -1 means a LogMode above 5 is held in Tag, as ShowSettings left it; with
            // neither, LogMode keeps its previous value.
            if (comboBoxLogMode.SelectedIndex < 0)
            {
                if (comboBoxLogMode.Tag != null)
                    settings.LogMode = (int)comboBoxLogMode.Tag;
            }
            else
            {
                settings.LogMode = comboBoxLogMode.SelectedIndex;
            }

            settings.RotateLogDays = (int)rotateLogDays.Value;
            settings.DeleteLogDays = (int)deleteLogDays.Value;

            // Only the checkbox is stored: -1 when checked, 0 when not, and ShowSettings treats
            // any non-zero value as checked.
            if (chkReconnect.Checked)
                settings.ReconnectAttempts = -1;
            else
                settings.ReconnectAttempts = 0;

            // An unchecked keep-alive is stored as 0, which ShowSettings reads back as unchecked.
            if (chkKeepAlive.Checked)
                settings.KeepAliveInterval = (int)upDownKeepAlive.Value;
            else
                settings.KeepAliveInterval = 0;

            settings.Timeout = (int)upDownTimeout.Value;
            settings.UseCompression = chkCompression.Checked;
            settings.UseFipsCompliantApi = chkUseFips.Checked;
            settings.ProxyType = comboBoxProxyType.SelectedIndex;
            settings.ProxyHost = txtProxyAddress.Text;
            settings.ProxyPort = (int)upDownProxyPort.Value;
            settings.ProxyUsername = txtProxyUser.Text;
            settings.ProxyPassword = txtProxyPassword.Text;

            // An unchecked session expiration is stored as 0.
            if (chkSesExpTime.Checked)
                settings.SessionExpirationTime = (int)upDownSesExpTime.Value;
            else
                settings.SessionExpirationTime = 0;

            //this makes sure that driver doesn't contain any user environment information
            if (!chkRunAsService.Checked)
            {
                // Outside service mode the AES master key is cleared on every drive before saving.
                for (int i = 0; i < settings.Drives.Count; i++)
                {
                    settings.Drives[i].AesMasterKey = "";
                }
            }

            try
            {
                // Each profile's Index is set to its row position, so the saved order follows the
                // list even after a column click re-sorted it.
                for (int i = 0; i < listViewDrives.Items.Count; i++)
                {
                    ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;
                    drive.Index = i;
                }

                // Administrators write settings directly; other users pass the serialized settings
                // to RegistryHelper.RunElevated with /SaveUISettings.
                if (RegistryHelper.IsAdministrator())
                {
                    settings.SaveSettings();
                }
                else
                {
                    RegistryHelper.RunElevated("/SaveUISettings", RegistryHelper.Serialize<AppSettings>(settings));
                }
            }
            catch (Exception ex)
            {
                // A failed save is shown and logged, and the method stops with Save still enabled
                // and drives still stopped.
                MessageBox.Show(this, string.Format(LanguageLoader.Languages["TXT_SaveChangesFailed"], ex.Message), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                WriteLog(1, "Failed to save changes: " + ex.Message);
                return;
            }

            // The level is applied on every save, but the client is restarted only when the port
            // differs, since Port is changed between Stop and Start.
            LoggerHost.ControlClient.LogLevel = settings.LogMode;

            if (LoggerHost.ControlClient.Port != settings.LogPort)
            {
                LoggerHost.ControlClient.Stop();
                LoggerHost.ControlClient.Port = settings.LogPort;
                LoggerHost.ControlClient.Start();
            }

            if (serviceModeChanged)
            {
                try
                {
                    // /ChangeServiceConfig runs after settings are saved; on failure Save stays
                    // enabled and drives are not restarted.
                    RegistryHelper.RunElevated("/ChangeServiceConfig");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_ChangeSrvConfigFailed"], ex.Message), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    WriteLog(1, "Failed to change service config: " + ex.Message);
                    return;
                }
            }

            btnSaveChanges.Enabled = false;

            // Only a save that stopped running drives restarts them, and only when some drive is
            // enabled; restartDrives limits that start to the drives that were running.
            if (AnyDriveEnabled())
            {
                if (wasRunning)
                {
                    btnStart_Click(btnStart, e);
                }
            }
        }

        /// <summary>
        /// Number and text boxes on the settings tab only mark the form dirty; their values are
        /// read in btnSaveChanges_Click.
        /// </summary>
        private void upDownReconnect_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void upDownKeepAlive_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void upDownTimeout_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void chkLogToFile_CheckedChanged(object sender, System.EventArgs e)
        {
            // Rotation follows the log-to-file box; turning logging off also unchecks rotation,
            // whose handler zeroes the day count and unchecks deletion.
            labelFile.Enabled = txtLogFile.Enabled = logFileButton.Enabled = rotateLog.Enabled = chkLogToFile.Checked;
            if (!chkLogToFile.Checked)
                rotateLog.Checked = false;

            MarkChanged();
        }

        private void txtLogFile_TextChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void comboBoxLogMode_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        /// <summary>
        /// Enables the selected drive, redraws its row and keeps it selected and focused.
        /// </summary>
        private void EnableDrive(object sender, System.EventArgs e)
        {
            if (listViewDrives.SelectedIndices.Count != 1)
                return;

            int itemIndex = listViewDrives.SelectedIndices[0];
            ConnectionProfile dr = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;
            // The profile is changed in place, so the settings entry and the row Tag change
            // together.
            dr.Enabled = true;

            SetDriveItem(itemIndex, dr);
            listViewDrives.SelectedIndices.Add(itemIndex);

            listViewDrives.Select();

            if (!btnSaveChanges.Enabled)//no other changed settings -- safe to save right away, so that the state is shared between uis.
            {
                SaveDrive(dr, dr.Name);
            }
        }

        /// <summary>
        /// Disables the selected drive; a mounted drive is unmounted first, and the flag is cleared
        /// even if the drive stays mounted.
        /// </summary>
        private void DisableDrive(object sender, System.EventArgs e)
        {
            if (listViewDrives.SelectedIndices.Count != 1)
                return;

            int itemIndex = listViewDrives.SelectedIndices[0];
            ConnectionProfile dr = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;

            if (dr.Status == 1)
            {
                btnUnmount.PerformClick();
            }

            dr.Enabled = false;

            SetDriveItem(itemIndex, dr);
            listViewDrives.SelectedIndices.Add(itemIndex);

            listViewDrives.Select();

            if (!btnSaveChanges.Enabled)//no other changed settings -- safe to save right away, so that the state is shared between uis.
            {
                SaveDrive(dr, dr.Name);
            }
        }

        /// <summary>
        /// Also wired to double-clicking the list. Edits the selected drive in place, so its row
        /// Tag and settings entry remain the same object.
        /// </summary>
        private void btnEditDrive_Click(object sender, System.EventArgs e)
        {
            if (listViewDrives.SelectedIndices.Count != 1)
                return;

            int itemIndex = listViewDrives.SelectedIndices[0];
            ConnectionProfile dr = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;

            bool running = !btnStart.Enabled;             //true, if drives are started
            bool mounted = running && dr.Status == 1; //true if this drive is mounted

            string oldName = dr.Name;

            using (DriveEditor dlg = CreateDriveEditor(dr, AppConstants.Transport))
            {
                dlg.StartPosition = FormStartPosition.CenterParent;

                // While the drive is mounted the editor gets ConfirmStopBeforeEdit, which offers
                // to unmount it and returns false if it stays mounted.
                if (mounted)
                {
                    dlg.ConfirmEdit = ConfirmStopBeforeEdit;
                }

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // CopyFrom writes the edited values into the existing profile instead of
                    // replacing it.
                    dr.CopyFrom(dlg.GetDrive());

                    // As in AddDrive, a newly accepted host key is trusted under "host:port" after
                    // any matching tunnel key is copied.
                    if (!string.IsNullOrEmpty(dlg.GetHostKey()))
                    {
                        CopyTunnelHostKey(dr.Host, dr.Port);
                        settings.SetTrustedSshHostKey(dr.Host + ":" + dr.Port, dlg.GetHostKey());
                    }

                    SetDriveItem(itemIndex, dr);
                    listViewDrives.SelectedIndices.Clear();
                    listViewDrives.SelectedIndices.Add(itemIndex);

                    // With drives stopped the change waits for Save; with drives running it is
                    // saved at once under the old name, so a renamed drive's old key is deleted.
                    if (!running)
                    {
                        btnSaveChanges.Enabled = true;
                    }
                    else
                    {
                        SaveDrive(dr, oldName);
                    }

                    if (mounted) 
                    {
                        // A drive that was mounted before the edit is mounted again with the new
                        // values.
                        btnMount.PerformClick();
                    }
                }
            }
        }

        //copy and open settings
        private void btnDuplicateDrive_Click(object sender, System.EventArgs e)
        {
            // The copy keeps the source's protocol and values but gets a unique name and cache
            // folder before the editor opens through AddDrive.
            if (listViewDrives.SelectedIndices.Count != 1)
                return;

            ConnectionProfile dr = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;

            ConnectionProfile newdr = new ConnectionProfile(dr.Protocol);
            newdr.CopyFrom(dr);

            newdr.MountPoint = "Last available"; //just a place holder for a valid non empty path
            newdr.Name = MakeCopyName(newdr.Name);
            newdr.CacheFolder = MakeCopyCacheFolder(newdr.CacheFolder);

            AddDrive(AppConstants.Transport, newdr);
        }

        //this will save in separate key
        private void SaveDrive(ConnectionProfile drive, string oldDriveName)
        {
            // Persists one drive without saving all settings. When oldDriveName differs from
            // drive.Name, the administrator path deletes the key under the old name first; other
            // users hand the serialized drive and old name to RunElevated. Failures are shown and
            // logged, not thrown.
            RegistryHelper.EnsureWritable(settings);

            try
            {
                if (RegistryHelper.IsAdministrator())
                {
                    if (!oldDriveName.Equals(drive.Name)) //drive name changed, so modify folder name
                    {
                        RegistryHelper.DeleteRegistryKey(RegistryHelper.GetRegistryPath() + "\\Drives\\" + oldDriveName);
                    }

                    AppSettings.SaveDrive(drive);
                }
                else
                {
                    RegistryHelper.RunElevated("/savedrivesettings", RegistryHelper.Serialize<ConnectionProfile>(drive), oldDriveName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(LanguageLoader.Languages["TXT_SaveChangesFailed"], ex.Message), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                WriteLog(1, "Failed to save drive changes: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Removes one drive's stored settings, directly for administrators or through RunElevated,
        /// and then its local cache folder for ProtocolType.S3 drives. Errors from the removal are
        /// shown and logged, not thrown.
        /// </summary>
        private void DeleteDrive(ConnectionProfile drive)
        {
            RegistryHelper.EnsureWritable(settings);

            try
            {
                if (RegistryHelper.IsAdministrator())
                {
                    RegistryHelper.DeleteRegistryKey(RegistryHelper.GetRegistryPath() + "\\Drives\\" + drive.Name);
                }
                else
                {
                    RegistryHelper.RunElevated("/deletedrivesettings", RegistryHelper.Serialize<ConnectionProfile>(drive));
                }

                if (drive.Protocol == ProtocolType.S3 && Directory.Exists(drive.CacheFolder))
                {
                    var files = Directory.GetFiles(drive.CacheFolder);
                    
                    // Only files directly in the folder are counted: an empty folder, or one
                    // holding only subfolders, is deleted without asking, and answering No keeps
                    // the folder.
                    if (files.Length > 0 && DialogResult.No == MessageBox.Show(LanguageLoader.Languages["TXT_DeleteCacheDirConfirm"], RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                    {
                        return;
                    }
                    else
                    {
                        try
                        {
                            Directory.Delete(drive.CacheFolder, true);
                        }
                        catch (Exception ex)
                        {
                            // A cache folder that cannot be deleted is only logged at level 2; the
                            // drive's settings are already gone.
                            WriteLog(2, "Failed to delete the drive cache directory \"" + drive.CacheFolder + "\". Error: " + ex.Message);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(LanguageLoader.Languages["TXT_SaveChangesFailed"], ex.Message), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                WriteLog(1, "Failed to save drive changes: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// Finds the first tunnel listening on the drive's host and port, reads the trusted key
        /// stored for that tunnel's SSH endpoint, and puts it into settings so the next save keeps
        /// it. Without a matching tunnel nothing changes.
        /// </summary>
        private void CopyTunnelHostKey(string host, int port)
        {
            for (int i = 0; i < settings.Tunnels.Count; i++)
            {
                TunnelProfile hk = settings.Tunnels[i];

                if (hk.ListenHost.Equals(host) && hk.ListenPort == port)
                {
                    string hostEntry = hk.SshHost + ":" + hk.SshPort;
                    string pwd = (string)RegistryHelper.GetValue(RegistryHelper.GetRegistryPath() + "\\TrustedSSHHostKeys", hostEntry, "");
                    settings.SetTrustedSshHostKey(hostEntry, pwd);

                    return;
                }
            }
        }

        #endregion Drives

        #region Service

        /// <summary>
        /// Same pattern as FIPS: when CheckFeatureLicense returns true the box is cleared, and the
        /// re-entered handler plus this call mark the form changed.
        /// </summary>
        private void chkRunAsService_CheckedChanged(object sender, System.EventArgs e)
        {
            if (chkRunAsService.Checked)
            {
                if (SystemUtilities.CheckFeatureLicense("Running as a Windows service", true))
                {
                    chkRunAsService.Checked = false;
                }
            }

            MarkChanged();
        }

        #endregion

        #region LogSetting
        private void txtProxyUser_TextChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void txtProxyAddress_TextChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void txtProxyPassword_TextChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void upDownProxyPort_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void comboBoxProxyType_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Index 0 turns every proxy field off; any other type enables address, port, user and
            // password.
            if (comboBoxProxyType.SelectedIndex > 0)
            {
                txtProxyAddress.Enabled = true;
                txtProxyUser.Enabled = true;
                txtProxyPassword.Enabled = true;
                upDownProxyPort.Enabled = true;
            }
            else
            {
                txtProxyAddress.Enabled = false;
                txtProxyUser.Enabled = false;
                txtProxyPassword.Enabled = false;
                upDownProxyPort.Enabled = false;
            }

            MarkChanged();
        }

        #endregion

        /// <summary>
        /// Creates, configures and runs each configured tunnel; only tunnels for which
        /// IsKeyRejected returns true are kept in the list that StopTunnels later stops.
        /// </summary>
        private void StartTunnels()
        {
            // Makes repeated calls, from both the host-key check and the mount step of
            // btnStart_Click, do nothing once tunnels are kept.
            if (tunnels.Count > 0)
                return;

            for (int i = 0; i < settings.Tunnels.Count; i++)
            {
                ConfiguredSshTunnel tunnel = new ConfiguredSshTunnel(settings, settings.Tunnels[i]);

                tunnel.ApplyConfiguration();
                tunnel.RunUntilDone();

                if (tunnel.IsKeyRejected())
                {
                    tunnels.Add(tunnel);
                }
            }
        }

        private void StopTunnels()
        {
            // Walked backwards so RemoveAt does not shift entries still to be visited.
            for (int i = tunnels.Count - 1; i >= 0; i--)
            {
                ConfiguredSshTunnel tunnel = tunnels[i];

                tunnel.StopTunnel();

                tunnels.RemoveAt(i);
            }
        }

        /// <summary>
        /// Saves pending changes, reloads settings, checks driver and license, builds a session per
        /// selected drive with its validations and host-key check, then either hands the drives to
        /// the service by name or mounts them here. Mount, Restart, the tray Start item and service
        /// commands all run through here.
        /// </summary>
        private void btnStart_Click(object sender, System.EventArgs e)
        {
            // The wait cursor doubles as a busy flag, so a click while a start or stop is in
            // progress is ignored.
            if (this.Cursor == Cursors.WaitCursor)
                return;

            // Only the Mount button starts just the selected drive; every other sender, including
            // the tray Start item, starts all eligible drives.
            bool onlySelected = (sender == btnMount);

            // A plain start is refused while any session exists; Mount may add one drive alongside
            // running ones.
            if (!onlySelected && sessions.Count > 0)
                return;

            // Sessions from this index on are the ones this call adds.
            int oldCount = sessions.Count;

            btnSaveChanges_Click(sender, e); //save settings first

            // Settings are reloaded from the store so this start uses what was actually saved,
            // including values written through RunElevated.
            AppSettings setting = new AppSettings();
            setting.LoadSettings();

            // Isolated mode overrides are applied to both copies so the comparison below does not
            // flag them as differences.
            if (RegistryHelper.IsIsolated) // Isolated mode
            {
                settings.RunAsService = false;
                setting.RunAsService = false;

                settings.LogPort = 0;
                setting.LogPort = 0;
            }

            if (!settings.IsSameSettings(setting)) //solves "Unsaved Changes" issue
            {
                settings.CopyFrom(setting);
                ShowSettings(settings);
            }

            // Log settings are applied again because the reload may have changed them.
            RegistryHelper.ApplyLogSettings(settings);

            if (!RegistryHelper.CheckDriver(true)) //true => start
                return;

            if (!RegistryHelper.CheckLicense())
                return;

            // The log header is written only on the first start in this process, not in service
            // mode and not when Mount adds a drive.
            if (!settings.RunAsService && sessions.Count == 0)
            {
                // Log modes outside 0 to 6 are logged under index 0's name.
                int n = settings.LogMode >= 0 && settings.LogMode <= 6 ? settings.LogMode : 0;

                WriteLog(0, LanguageLoader.Languages["TI_Prod"] + " 24.0.8825" + (settings.UseFipsCompliantApi ? " (FIPS)" : ""));
                WriteLog(0, RegistryHelper.GetSystemInfo());
                WriteLog(0, "Driver installed: " + RegistryHelper.DriverVersion);
                WriteLog(0, "License: " + RegistryHelper.LicenseInfo);
                WriteLog(0, "LogMode: " + AppSettings.LOG_MODE_NAMES[n]);

                if (settings.UseFipsCompliantApi)
                {
                    WriteLog(0, "UseFIPSCompliantAPI: True");
                }

                WriteLog(4, settings.ToJson());
            }

            // With no enabled drive the start stops with an error before the wait cursor is set.
            if (!AnyDriveEnabled())
            {
                WriteLog(2, "No drives are enabled.");

                MessageBox.Show(LanguageLoader.Languages["TXT_NoDriveEnabled"], RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            this.Cursor = Cursors.WaitCursor;

            try
            {
                bool needsDriver = false;

                for (int i = 0; i < listViewDrives.Items.Count; i++)
                {
                    ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;
                    if (drive.Enabled)
                    {
                        // Three filters apply in turn: drives not in a non-empty restartDrives,
                        // rows other than the selected one for Mount, and names missing from
                        // commandLineDrives are skipped.
                        if (restartDrives.Count > 0 && !restartDrives.Contains(drive.Name))
                            continue;

                        if (onlySelected && i != listViewDrives.SelectedIndices[0])
                            continue;

                        if (commandLineDrives != null && !commandLineDrives.ContainsKey(drive.Name))
                            continue;

                        DriveSession session = new DriveSession(settings, drive);
                        sessions.Add(session);

                        // Any second session, counting ones already running, needs a licensed
                        // feature; when CheckFeatureLicense returns true the extra session is
                        // dropped and no further drives are considered.
                        if (sessions.Count > 1)
                        {
                            if (SystemUtilities.CheckFeatureLicense("More than one drive is enabled. Please enable only one drive and retry.\r\n\r\nStarting multiple drives", true))
                            {
                                sessions.Remove(session);
                                break;
                            }
                        }

                        //validate the work folder
                        if (drive.DriveType == 3)
                        {
                            // DriveType 3 uses MountPoint as a folder that must already exist and
                            // hold no files; a failing drive is removed and the rest continue. An
                            // exception while checking skips the check and the drive proceeds.
                            try
                            {
                                if (!Directory.Exists(drive.MountPoint))
                                {
                                    WriteLog(3, "The folder \"" + drive.MountPoint + "\" does not exist and cannot be used");

                                    MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_FolderNotEmpty"], drive.MountPoint), RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                                    sessions.Remove(session);
                                    continue;
                                }

                                if (Directory.GetFiles(drive.MountPoint).Length > 0)
                                {
                                    WriteLog(3, "The folder \"" + drive.MountPoint + "\" is not empty and cannot be used");

                                    MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_FolderNotEmpty"], drive.MountPoint), RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                                    sessions.Remove(session);
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (drive.AuthType == 4)
                        {
                            // Any drive with AuthType 4 requires
                            // RegistryHelper.EnsureDriverInstalled to succeed after the loop.
                            needsDriver = true;
                        }

                        if (drive.Protocol == ProtocolType.SFTP)
                        {
                            string k = settings.GetTrustedSshHostKey(drive.Host + ":" + drive.Port);

                            // A host-key round trip is needed when no key is trusted for
                            // host:port, or when AuthType 5, or AuthType 3 with a security key
                            // account, has no saved PIN.
                            if ((drive.AuthType == 5 && !drive.SecurityKeySavePin) || (drive.AuthType == 3 && drive.SecurityKeyAccount.Length > 0 && !drive.SecurityKeySavePin) || k.Length == 0)
                            {
                                // If a configured tunnel listens on the drive's host and port,
                                // tunnels are started so the host-key request can reach the server
                                // through it.
                                for (int j = 0; j < settings.Tunnels.Count; j++)
                                {
                                    TunnelProfile hk = settings.Tunnels[j];
                                    if (hk.ListenHost.Equals(drive.Host) && hk.ListenPort == drive.Port)
                                    {
                                        StartTunnels();
                                        break;
                                    }
                                }

                                // A clone taken before RequestHostKey lets the code tell
                                // afterwards whether the request changed the profile or the
                                // trusted key.
                                ConnectionProfile original = (ConnectionProfile)drive.Clone();

                                bool requesterror = !session.RequestHostKey();

                                // A failed host-key request drops only this drive.
                                if (requesterror)
                                {
                                    sessions.Remove(session);
                                    continue;
                                }

                                bool changed = true;

                                // Any change to the profile or the trusted key marks the form
                                // dirty, so the second save after the loop writes it.
                                if (original.IsSameAs(drive) && k.Equals(settings.GetTrustedSshHostKey(drive.Host + ":" + drive.Port)))
                                    changed = false;

                                if (changed)
                                    MarkChanged();
                            }
                        }
                    }
                }

                if (needsDriver && !RegistryHelper.EnsureDriverInstalled())
                {
                    // Only sessions added by this call, from oldCount upward, are released;
                    // walking from the end keeps earlier indexes valid.
                    for (int i = sessions.Count - 1; i >= oldCount; i--)
                    {
                        sessions[i].Release();
                        sessions.RemoveAt(i);
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception while preparing sessions is shown and logged, and nothing is
                // mounted or sent to the service.
                MessageBox.Show(this, ex.Message, LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                WriteLog(1, ex.Message);
                return;
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
                // restartDrives is cleared on every exit path here, so the restart filter never
                // leaks into a later start.
                restartDrives.Clear();
            }

            btnSaveChanges_Click(sender, e); //save settings again

            // In service mode the local sessions were only used for the checks above; they are
            // released and the service is told which drives to start by name.
            if (settings.RunAsService)
            {
                string names = "";

                for (int i = sessions.Count - 1; i >= 0; i--)
                {
                    sessions[i].Release();

                    if (names.Length > 0)
                        names += ",";

                    // Names are collected from the end, so sessions A then B give "B,A".
                    names += sessions[i].GetName();

                    sessions.RemoveAt(i);
                }

                try
                {
                    // A running service gets START_SINGLE with the list; otherwise the service is
                    // started through RunElevated with the names as one quoted argument.
                    if (ServiceManager.IsRunning())
                    {
                        RegistryHelper.SendServiceCommand("START_SINGLE " + names);
                    }
                    else
                    {
                        RegistryHelper.RunElevated("/ServiceStart \"" + names + "\"");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_StartSrvFailed"], ex.Message), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    WriteLog(1, "Failed to start service: " + ex.Message);
                }
            }
            else //UI app
            {
                this.Cursor = Cursors.WaitCursor;

                try
                {
                    StartTunnels();
                    bool anyMounted = false;

                    // Only the sessions from oldCount on are mounted, so drives already running
                    // when Mount was clicked are untouched; a successful mount sets Status 1,
                    // which the next timer tick shows.
                    for (int i = oldCount; i < sessions.Count; i++)
                    {
                        if (sessions[i].Mount())
                        {
                            sessions[i].GetProfile().Status = 1;

                            // Opening the folder is skipped when the service asked for the start;
                            // a home directory that does not exist falls back to the mount path.
                            if (sessions[i].GetProfile().OpenRemoteFolder && !suppressOpenFolder)
                            {
                                string home = sessions[i].GetHomeDirectory();
                                if (!Directory.Exists(home))
                                {
                                    WriteLog(1, "Directory path '" + home + "' does not exists. Open Root '" + sessions[i].GetMountPath() + "' instead");
                                    home = sessions[i].GetMountPath();
                                }
                                RegistryHelper.OpenFolder(home);
                            }

                            anyMounted = true;
                        }
                    }

                    List<string> mountedPaths = new List<string>();

                    // Every session, old or new, that is not mounted is dropped, and the mount
                    // paths of the rest are published to RegistryHelper.MountedPaths.
                    for (int i = sessions.Count - 1; i >= 0; i--)
                    {
                        if (sessions[i].IsMounted())
                            mountedPaths.Add(sessions[i].GetMountPath());
                        else
                            sessions.RemoveAt(i);
                    }

                    RegistryHelper.MountedPaths = mountedPaths.ToArray();

                    // Only a successful new mount switches the toolbar, icons, status text and
                    // force-sync entry to the running state.
                    if (anyMounted)
                    {
                        startToolStripMenuItem.Enabled = btnStart.Enabled = false;
                        stopToolStripMenuItem.Enabled = btnStop.Enabled = true;

                        this.Icon = nsoftware.core.Properties.Resources.app_active;

                        notifyIcon.Icon = iconActive;
                        lblStatus.Text = LanguageLoader.Languages["LB_StatusStart"];

                        forceSyncToolStripMenuItem.Enabled = true;
                    }
                    else
                    {
                        // No new drive mounted: tunnels are stopped and the failure is logged at
                        // level 2.
                        StopTunnels();
                        WriteLog(2, "No drives were successfully mounted.");
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }

            // Both one-shot filters are cleared after a completed start; the early returns above
            // leave commandLineDrives set.
            commandLineDrives = null;
            retryCount = 0;
        }

        /// <summary>
        /// Stops drives either in the service or in this process. The Unmount button narrows it to
        /// the selected drive, commandLineDrives narrows it to listed names, and otherwise
        /// everything stops.
        /// </summary>
        private void btnStop_Click(object sender, System.EventArgs e)
        {
            if (this.Cursor == Cursors.WaitCursor)
                return;

            bool onlySelected = (sender == this.btnUnmount);

            if (settings.RunAsService)
            {
                try
                {
                    // With more than one drive running, Unmount stops just the selected drive in
                    // the service; with only one running it falls through to stopping the whole
                    // service.
                    if (onlySelected && CountRunningDrives() > 1)
                    {
                        ConnectionProfile drive = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;
                        RegistryHelper.SendServiceCommand("STOP_SINGLE " + drive.Name);

                        // Waits up to two seconds; DoEvents lets STATUS updates posted by
                        // OnCommandReceived run and set Status to 0, which ends the loop early.
                        DateTime end = DateTime.Now.AddSeconds(2);
                        while (drive.Status == 1 && end > DateTime.Now)
                        {
                            Application.DoEvents();
                        }

                        if (drive.Status == 1)
                        {
                            WriteLog(5, "The drive '" + drive.Name + "' isn't stopped in 2 seconds");
                        }
                    }
                    else if (commandLineDrives != null)
                    {
                        // Each listed drive that is running gets its own STOP_SINGLE and its own
                        // two-second wait.
                        for (int i = 0; i < listViewDrives.Items.Count; i++)
                        {
                            ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;
                            if (drive.Status == 1 && commandLineDrives.ContainsKey(drive.Name))
                            {
                                RegistryHelper.SendServiceCommand("STOP_SINGLE " + drive.Name);

                                DateTime end = DateTime.Now.AddSeconds(2);
                                while (drive.Status == 1 && end > DateTime.Now)
                                {
                                    Application.DoEvents();
                                }

                                if (drive.Status == 1)
                                {
                                    WriteLog(5, "The drive '" + drive.Name + "' isn't stopped in 2 seconds");
                                }
                            }
                        }
                    }
                    else
                    {
                        // The whole service is stopped through RunElevated, then the loop waits up
                        // to two seconds; only a confirmed stop marks every drive stopped.
                        RegistryHelper.RunElevated("/ServiceStop");
                        DateTime end = DateTime.Now.AddSeconds(2);
                        while (!ServiceManager.IsStopped() && end > DateTime.Now)
                        {
                            Application.DoEvents();
                        }

                        if (ServiceManager.IsStopped())
                        {
                            MarkAllDrivesStopped();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_StopSrvFailed"], ex.Message), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    WriteLog(1, "Failed to stop service: " + ex.Message);
                }
            }
            else //UI app
            {
                this.Cursor = Cursors.WaitCursor;

                try
                {
                    // Walked backwards because successful unmounts are removed in place.
                    for (int i = sessions.Count - 1; i >= 0; i--)
                    {
                        if (onlySelected && !sessions[i].GetName().Equals(((ConnectionProfile)listViewDrives.SelectedItems[0].Tag).Name))
                            continue;

                        if (commandLineDrives != null && !commandLineDrives.ContainsKey(sessions[i].GetName()))
                            continue;

                        // Unmount receives exitRequested; a failed unmount keeps the session and
                        // its running status.
                        if (sessions[i].Unmount(exitRequested))
                        {
                            sessions[i].GetProfile().Status = 0;
                            sessions.RemoveAt(i);
                        }
                    }

                    if (sessions.Count == 0)
                    {
                        // Once no session remains, tunnels stop and the toolbar, icons, status
                        // text and force-sync entry return to the stopped state.
                        StopTunnels();

                        startToolStripMenuItem.Enabled = btnStart.Enabled = true;
                        stopToolStripMenuItem.Enabled = btnStop.Enabled = false;

                        this.Icon = nsoftware.core.Properties.Resources.app_inactive;
                        notifyIcon.Icon = iconInactive;
                        lblStatus.Text = LanguageLoader.Languages["LB_StatusStop"];

                        forceSyncToolStripMenuItem.Enabled = false;
                    }
                    else
                    {
                        // Some sessions still run, for example after a single Unmount: the filter
                        // is cleared and the method returns before the final flush and state
                        // reset, which are only for a full stop.
                        commandLineDrives = null;
                        return;
                    }
                }
                finally
                {
                    this.Cursor = Cursors.Arrow;
                }
            }

            commandLineDrives = null;

            // After a full local stop, buffered log text is flushed and RegistryHelper state is
            // reset.
            if (!settings.RunAsService)
            {
                FlushLog();
                RegistryHelper.ResetState();
            }
        }

        /// <summary>
        /// Remembers which drives are mounted, stops, then starts again; btnStart_Click consumes
        /// restartDrives so only those come back, or every enabled drive if none was mounted. The
        /// button is re-enabled in the finally block even if an exception escapes.
        /// </summary>
        private void btnRestart_Click(object sender, System.EventArgs e)
        {
            btnRestart.Enabled = false;

            try
            {
                restartDrives.Clear();

                for (int i = 0; i < listViewDrives.Items.Count; i++)
                {
                    ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;
                    if (drive.Status == 1)
                    {
                        restartDrives.Add(drive.Name);
                    }
                }

                btnStop_Click(sender, e);
                btnStart_Click(sender, e);
            }
            finally
            {
                btnRestart.Enabled = true;
            }
        }

        private void btnExit_Click(object sender, System.EventArgs e)
        {
            // Pending changes are offered for saving before the exit prompt.
            if (btnSaveChanges.Enabled && DialogResult.Yes == MessageBox.Show(LanguageLoader.Languages["TXT_UnsavedChangesConfirm"], RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                btnSaveChanges_Click(sender, e); //save settings first
            }

            // With drives running in this process the user must confirm disconnecting; if any
            // session survives the stop, the exit is abandoned and the window stays open.
            if (!settings.RunAsService && btnStop.Enabled)
            {
                if (DialogResult.No == MessageBox.Show(this, LanguageLoader.Languages["TXT_ConnectionExitConfirm"], RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                {
                    return;
                }

                btnStop_Click(sender, e);

                if (sessions.Count > 0)
                    return;
            }
            else
            {
                if (DialogResult.No == MessageBox.Show(this, LanguageLoader.Languages["TXT_ExitConfirm"], RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                {
                    return;
                }
            }

            // Only now is closing allowed through MainForm_FormClosing.
            exitRequested = true;

            Close();
        }

        private void helpButton_Click(object sender, System.EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            // Errors from launching the help link are swallowed; the cursor is restored in the
            // finally block either way.
            try
            {
                try
                {
                    Process.Start(AppSettings.HELP_URL);
                }
                catch
                {
                }
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Certificates.AboutLauncher.OpenAboutPage();
        }

        private void menuItemChinese_Click(object sender, System.EventArgs e)
        {
            // Switching language relabels the UI at once, but it is stored only when Save is
            // clicked.
            if (settings.Language == "zh_CN")
                return;

            settings.Language = "zh_CN";

            btnSaveChanges.Enabled = true;

            ApplyLanguage(settings.Language);
        }

        private void menuItemEnglish_Click(object sender, System.EventArgs e)
        {
            if (settings.Language == "en_US")
                return;

            settings.Language = "en_US";

            btnSaveChanges.Enabled = true;

            ApplyLanguage(settings.Language);
        }

        private void menuLangs_DropDownOpening(object sender, System.EventArgs e)
        {
            // The check marks follow settings.Language; any value other than "zh_CN" checks
            // English.
            if (settings.Language == "zh_CN")
            {
                menuItemChinese.Checked = true;
                menuItemEnglish.Checked = false;
            }
            else
            {
                menuItemChinese.Checked = false;
                menuItemEnglish.Checked = true;
            }
        }

        private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
        {
            ShowWindow();
        }

        //Show the context menu on any click of the tray icon.
        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Calls NotifyIcon's non-public ShowContextMenu through reflection, since the public
            // NotifyIcon shows its menu only on a right click; GetMethod returns null if that
            // member is absent.
            MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            mi.Invoke(notifyIcon, null);
        }

        /// <summary>
        /// Unless exit was requested, closing the window only hides it to the tray and the close is
        /// cancelled.
        /// </summary>
        private void MainForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (!exitRequested)
            {
                e.Cancel = true;

                HideWindow();
                return;
            }

            // Shutdown order: reset state, detach the client handlers so no further commands or
            // log text reach this form, tell the service with UI_CLOSE, stop the client, then
            // clear the syslog target.
            RegistryHelper.ResetState();

            LoggerHost.ControlClient.StatusUpdated -= new StatusUpdateHandler(OnStatusUpdated);
            LoggerHost.ControlClient.CommandReceived -= new CommandReceivedHandler(OnCommandReceived);

            RegistryHelper.SendServiceCommand("UI_CLOSE");
            LoggerHost.ControlClient.Stop();
            RegistryHelper.ConfigureSysLog("");
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            // Minimizing hides the window, leaving only the tray icon.
            if (this.WindowState == FormWindowState.Minimized)
            {
                HideWindow();
            }

            tcMain.Refresh();
        }

        private void logFileButton_Click(object sender, System.EventArgs e)
        {
            // The dialog starts in the current log file's folder; the chosen file need not exist,
            // only its folder, and picking one enables Save.
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                if (!string.IsNullOrEmpty(txtLogFile.Text))
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(txtLogFile.Text);
                }

                dlg.CreatePrompt = true;
                dlg.OverwritePrompt = false;
                dlg.CheckFileExists = false;
                dlg.CheckPathExists = true;
                dlg.DefaultExt = "*.txt";
                dlg.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                dlg.FilterIndex = 0;

                DialogResult res = dlg.ShowDialog(this);
                if (res == DialogResult.OK)
                {
                    txtLogFile.Text = dlg.FileName;
                    btnSaveChanges.Enabled = true;
                }
            }
        }

        private void HideWindow()
        {
            this.Visible = false;
        }

        private void ShowWindow()
        {
            // A hidden or minimized window is made visible and restored to normal size before
            // being brought to the front and activated.
            if (!this.Visible || this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = true;
                this.WindowState = FormWindowState.Normal;
            }

            this.BringToFront();
            this.Activate();
        }

        private void openToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // The tray Open entry always lands on the Drives tab.
            tcMain.SelectedTab = tabDrives;
            ShowWindow();
        }

        private void OnStatusUpdated(object sender, bool isError, int level, string message)
        {
            // Only the message text is kept; isError and level are not used here. The lock matches
            // FlushLog's, and the next timer tick displays the text.
            lock (logBuffer)
            {
                logBuffer.Append(message);
            }
        }

        /// <summary>
        /// Dispatches text commands from the service by prefix; the first matching branch handles a
        /// command, and unknown tags are only logged. Branches that touch controls or drive state
        /// post their work with BeginInvoke, while PORT, PING, HOME_DIR and DRIVE_LETTER run within
        /// this call.
        /// </summary>
        private void OnCommandReceived(object sender, string tag)
        {
            WriteLog(6, "The UI received service command \"" + tag + "\".");

            if (tag.StartsWith("PORT "))
            {
                try
                {
                    // The number after "PORT " becomes the client's RemotePort and log settings
                    // are reapplied; a value that fails to parse is ignored.
                    LoggerHost.ControlClient.RemotePort = int.Parse(tag.Substring(5));
                    RegistryHelper.ApplyLogSettings(settings);
                    WriteLog(6, "The UI Logger set remote port " + LoggerHost.ControlClient.RemotePort + ".");
                }
                catch (Exception)
                {
                }

                return;
            }
            else if (tag.StartsWith("PING "))
            {
                // PING carries the same kind of port number and is answered with PONG.
                LoggerHost.ControlClient.RemotePort = int.Parse(tag.Substring(5));
                RegistryHelper.SendServiceCommand("PONG");

                return;
            }
            else if (tag.StartsWith("HOME_DIR "))
            {
                // The rest of the tag is a folder to open; this pairs with the QUERY_HOME_DIR
                // request that btnOpen_Click sends in service mode.
                string home = tag.Substring(9);
                RegistryHelper.OpenFolder(home);

                return;
            }
            else if (tag.StartsWith("SPEED "))
            {
                EventHandler sod = new EventHandler(delegate {
                    try
                    {
                        // After "SPEED " come two numbers separated by a space, passed to
                        // UpdateSpeed in the order they arrive; malformed text is ignored.
                        string[] speeds = ByteUtil.SplitWords(tag.Substring(6), " ");
                        UpdateSpeed(long.Parse(speeds[0]), long.Parse(speeds[1]));
                    }
                    catch (Exception)
                    {
                    }
                });

                this.BeginInvoke(sod);

                return;
            }
            else if (tag.Equals("SERVICE_STOP"))
            {
                // On SERVICE_STOP the log is flushed, speeds are zeroed on the UI thread and
                // RegistryHelper state is reset.
                FlushLog();
                this.BeginInvoke(new EventHandler(delegate { UpdateSpeed(0, 0); }));
                RegistryHelper.ResetState();
                return;
            }
            else if (tag.StartsWith("DRIVE_LETTER"))
            {
                // Everything after the first newline is the list of mounted paths, one per line;
                // with no newline, IndexOf returns -1 and the whole tag is used.
                string driveLetter = tag.Substring(tag.IndexOf("\n") + 1);
                RegistryHelper.MountedPaths = ByteUtil.SplitWords(driveLetter, "\n");
                return;
            }
            else if (tag.StartsWith("START_DRIVES"))
            {
                EventHandler sod = new EventHandler(StartDrivesFromService);
                this.BeginInvoke(sod, null);
                return;
            }
            else if (tag.StartsWith("STATUS "))
            {
                EventHandler sod = new EventHandler(delegate {
                    // A trailing newline is added so the last "name status" entry also ends in
                    // "\n". For "STATUS A 1\nB 0", drive A gets Status 1 and B gets 0; drives not
                    // listed keep their status.
                    tag += "\n";

                    for (int i = 0; i < listViewDrives.Items.Count; i++)
                    {
                        ConnectionProfile dr = (ConnectionProfile)listViewDrives.Items[i].Tag;

                        if (tag.Contains(dr.Name + " 1\n"))
                        {
                            dr.Status = 1;
                        }
                        else if (tag.Contains(dr.Name + " 0\n"))
                        {
                            dr.Status = 0;
                        }
                    }
                });

                this.BeginInvoke(sod, null);

                return;
            }
            else if (tag.StartsWith("CACHE_STATUS "))
            {
                EventHandler sod = new EventHandler(delegate {
                    // After the 13-character prefix the text alternates drive name and status
                    // separated by "|", so "A|s1|B|s2" becomes {A: s1, B: s2}.
                    string[] s = ByteUtil.Split(tag.Substring(13), "|", true);
                    Dictionary<string, string> sts = new Dictionary<string, string>();

                    for (int i = 0; i < s.Length; i += 2)
                    {
                        sts.Add(s[i], s[i + 1]);
                    }

                    UpdateCacheStatus(sts);
                });

                this.BeginInvoke(sod, null);

                return;
            }
            else if (tag.StartsWith("STOP_DRIVE "))
            {
                EventHandler sod = new EventHandler(delegate {
                    // The comma-separated names become commandLineDrives, so the Stop click that
                    // follows affects only those drives.
                    string[] toks = ByteUtil.Split(tag.Substring(11), ",", true);
                    commandLineDrives = new Dictionary<string, string>();

                    for (int i = 0; i < toks.Length; i++)
                    {
                        commandLineDrives.Add(toks[i], "");
                    }

                    btnStop.PerformClick();
                });

                this.BeginInvoke(sod, null);
            }
        }

        /// <summary>
        /// The length check outside the lock only skips empty flushes; the copy and clear happen
        /// under the lock, so text appended meanwhile is not lost. With log-to-file on, the text is
        /// also written through Trace.
        /// </summary>
        private void FlushLog()
        {
            if (logBuffer.Length == 0)
                return;

            string log = "";

            lock (logBuffer)
            {
                log = logBuffer.ToString();

                if (settings.LogToFile && !string.IsNullOrEmpty(settings.LogFile))
                {
                    try
                    {
                        Trace.Write(log);
                        Trace.Flush();
                    }
                    catch
                    {
                    }
                }

                logBuffer.Length = 0;
            }

            // When called off the UI thread, for example from the SERVICE_STOP branch, the display
            // update is posted to the form's thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new AppendLogDelegate(AppendLog), log);
                return;
            }

            AppendLog(log);
        }

        /// <summary>
        /// Shows new log text while capping the box at MaxLogLines + 1 lines. A chunk that alone
        /// exceeds the cap replaces the box with its own last lines; otherwise it is appended and
        /// the oldest lines are cut. The caret then moves to the end so the newest text is visible.
        /// </summary>
        private void AppendLog(string log)
        {
            // A posted call can arrive after the form has closed, so a disposed box is skipped.
            if (rtxEvents.IsDisposed)
                return;

            string[] toks = log.Split('\n');

            if (toks.Length > settings.MaxLogLines + 1)
            {
                int start = 0;
                // With MaxLogLines 2 and log "a\nb\nc\nd", toks_start is 1 and start sums (1+1)*3
                // = 6, so Substring(7 - 6 + 1) keeps "b\nc\nd", the last three lines.
                int toks_start = toks.Length - settings.MaxLogLines - 1;

                for (int i = 0; i < settings.MaxLogLines + 1; i++)
                {
                    start += toks[toks_start + i].Length + 1;
                }

                rtxEvents.Text = log.Substring(log.Length - start + 1);
            }
            else
            {
                rtxEvents.AppendText(log);

                if (rtxEvents.Lines.Length > settings.MaxLogLines + 1)
                {
                    int end = rtxEvents.Lines.Length - (settings.MaxLogLines + 1);
                    int tt = rtxEvents.GetFirstCharIndexFromLine(end);
                    rtxEvents.Text = rtxEvents.Text.Remove(0, tt);
                }
            }

            rtxEvents.SelectionStart = rtxEvents.TextLength;
            rtxEvents.ScrollToCaret();
        }

        private void rotateLogDays_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void rotateLog_CheckedChanged(object sender, System.EventArgs e)
        {
            // Unchecking zeroes the interval and unchecks deletion; checking restores the saved
            // interval, or 30 days when none is saved.
            if (!rotateLog.Checked)
            {
                rotateLogDays.Value = 0;
                deleteLog.Checked = false;
            }
            else
            {
                int days = settings.RotateLogDays;

                if (days <= 0)
                    days = 30;

                rotateLogDays.Value = days;
            }

            // The number box is usable only when rotation is both enabled and checked, and
            // deletion is allowed only with rotation checked.
            rotateLogDays.Enabled = rotateLog.Enabled && rotateLog.Checked;
            deleteLog.Enabled = rotateLog.Checked;

            MarkChanged();
        }

        private void deleteLog_CheckedChanged(object sender, System.EventArgs e)
        {
            // Unchecking zeroes the threshold; checking restores the saved threshold, or 90 days
            // when none is saved.
            if (!deleteLog.Checked)
            {
                deleteLogDays.Value = 0;
            }
            else
            {
                int days = settings.DeleteLogDays;

                if (days <= 0)
                    days = 90;

                deleteLogDays.Value = days;
            }

            deleteLogDays.Enabled = deleteLog.Enabled && deleteLog.Checked;

            MarkChanged();
        }

        private void deleteLogDays_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void copyStatusMenuItem_Click(object sender, System.EventArgs e)
        {
            rtxEvents.Copy();
        }

        private void clearStatusMenuItem_Click(object sender, System.EventArgs e)
        {
            rtxEvents.Clear();
        }

        private void rotateLog_EnabledChanged(object sender, EventArgs e)
        {
            // Keeps the dependent controls usable only while rotation is both enabled and checked,
            // for instance when turning off log-to-file disables rotation.
            rotateLogDays.Enabled = rotateLog.Enabled && rotateLog.Checked;
            deleteLog.Enabled = rotateLog.Enabled && rotateLog.Checked;
        }

        private void deleteLog_EnabledChanged(object sender, EventArgs e)
        {
            deleteLogDays.Enabled = deleteLog.Enabled && deleteLog.Checked;
        }

        private void chkCompression_CheckedChanged(object sender, EventArgs e)
        {
            MarkChanged();
        }

        private void linkLabelAdditionalSettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // Errors while opening the help page are swallowed; the cursor is restored either
                // way.
                try
                {
                    Help.ShowHelp(this, AppSettings.HELP_URL + "#pg_advancedsettings");
                }
                catch
                {
                }
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        private void listViewDrives_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            // Sorting reorders rows only; btnSaveChanges_Click later sets each drive's Index from
            // the row order.
            ListViewColumnSorter.SortByColumn(this.listViewDrives, e.Column);
        }

        /// <summary>
        /// Opens the selected drive's folder, mounting it first if needed.
        /// </summary>
        private void btnOpen_Click(object sender, System.EventArgs e)
        {
            if (listViewDrives.SelectedIndices.Count != 1)
                return;

            ConnectionProfile drive = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;

            if (drive.Status == 0 && lastAction.Length == 0)
                lastAction = "Open";

            // An unmounted drive is mounted first; if it has OpenRemoteFolder set, btnStart_Click
            // already opens the folder, so this returns.
            if (drive.Status == 0)
            {
                btnMount.PerformClick();

                if (drive.OpenRemoteFolder)
                    return;
            }

            if (settings.RunAsService)
            {
                // In service mode the folder is opened when the service answers the QUERY_HOME_DIR
                // request, after RegistryHelper.WaitForDrive is called with 5.
                RegistryHelper.WaitForDrive(drive, 5);
                RegistryHelper.SendServiceCommand("QUERY_HOME_DIR " + drive.Name);
                return;
            }

            // Locally, the first mounted session with the drive's name supplies the folder,
            // falling back to its mount path when the home directory does not exist.
            for (int i = sessions.Count - 1; i >= 0; i--)
            {
                if (sessions[i].IsMounted() && sessions[i].GetName().Equals(drive.Name))
                {
                    string home = sessions[i].GetHomeDirectory();
                    if (!Directory.Exists(home))
                    {
                        WriteLog(1, "Directory path '" + home + "' does not exists. Open Root '" + sessions[i].GetMountPath() + "' instead");
                        home = sessions[i].GetMountPath();
                    }
                    RegistryHelper.OpenFolder(home);
                    return;
                }
            }

            // Reached when no mounted session matches, for example after a failed mount.
            MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_DriveMountFailed"], drive.Name), LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void listViewDrives_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Right-clicking the list shows the drive menu at the cursor; its items forward to
                // the same handlers as the buttons.
                driveListMenu.Show(Cursor.Position);
            }
        }

        private void editToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            btnEditDrive_Click(sender, e);
        }

        private void deleteToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            btnDeleteDrive_Click(sender, e);
        }

        private void enableToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            EnableDrive(sender, e);
        }

        private void disableToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            DisableDrive(sender, e);
        }

        private void openToolStripMenuItem1_Click(object sender, System.EventArgs e)
        {
            btnOpen_Click(sender, e);
        }

        private void mountToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            btnMount.PerformClick();
        }

        private void unmountToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            btnUnmount.PerformClick();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // A window started minimized is hidden at load, so it lives only in the tray.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Visible = false;
            }

            rtxEvents.LanguageOption = RichTextBoxLanguageOptions.UIFonts;
        }

        /// <summary>
        /// Formats each speed with a unit suffix from RegistryHelper.FormatSpeed and shows the
        /// active arrow image for any value above 0.
        /// </summary>
        private void UpdateSpeed(long uploadSpeed, long downloadSpeed)
        {
            string suffix = "";

            lblUpload.Text = RegistryHelper.FormatSpeed(uploadSpeed, ref suffix);
            lblUploadSuffix.Text = suffix;

            lblDownload.Text = RegistryHelper.FormatSpeed(downloadSpeed, ref suffix);
            lblDownloadSuffix.Text = suffix;

            if (uploadSpeed > 0)
            {
                lblUpload.Image = nsoftware.core.Properties.Resources.UL_active;
            }
            else
            {
                lblUpload.Image = nsoftware.core.Properties.Resources.UL_inactive;
            }

            if (downloadSpeed > 0)
            {
                lblDownload.Image = nsoftware.core.Properties.Resources.DL_active;
            }
            else
            {
                lblDownload.Image = nsoftware.core.Properties.Resources.DL_inactive;
            }
        }

        private void upDownReconnectInterval_ValueChanged(object sender, System.EventArgs e)
        {
            MarkChanged();
        }

        private void chkSesExpTime_CheckedChanged(object sender, System.EventArgs e)
        {
            // The number box follows the checkbox and is given 2 minutes when it holds no positive
            // value.
            upDownSesExpTime.Enabled = chkSesExpTime.Checked;

            if (upDownSesExpTime.Value <= 0)
                upDownSesExpTime.Value = 2;

            // The form is marked changed only when the new checked state differs from the saved
            // setting.
            if ((settings.SessionExpirationTime > 0 && !upDownSesExpTime.Enabled) || (settings.SessionExpirationTime <= 0 && upDownSesExpTime.Enabled))
            {
                MarkChanged();
            }
        }

        private void upDownSesExpTime_TextChanged(object sender, System.EventArgs e)
        {
            // Edits that leave the saved value unchanged do not mark the form dirty.
            if (settings.SessionExpirationTime != (int)upDownSesExpTime.Value)
            {
                MarkChanged();
            }
        }

        /// <summary>
        /// Six names for log modes 0 to 5, in the same order ShowSettings and btnSaveChanges_Click
        /// use as combo indexes.
        /// </summary>
        private static readonly string[] logModeNames = new string[] { "Off", "Error", "Warning", "Info", "Verbose", "Debug" };

        /// <summary>
        /// Relabels the controls from LanguageLoader.Languages when the language loads; if
        /// LoadLanguage fails nothing changes, including the title. Tray and context-menu items
        /// copy the toolbar texts, so those are set first.
        /// </summary>
        private void ApplyLanguage(string language)
        {
            if (LanguageLoader.LoadLanguage(language))
            {
                this.Text = LanguageLoader.Languages["TI_Prod"];
                btnStart.Text = LanguageLoader.Languages["BT_Start"];
                btnStop.Text = LanguageLoader.Languages["BT_Stop"];
                btnRestart.Text = LanguageLoader.Languages["BT_Restart"];
                btnSaveChanges.Text = LanguageLoader.Languages["BT_Save"];
                btnExit.Text = LanguageLoader.Languages["BT_Exit"];
                btnNewDrive.Text = LanguageLoader.Languages["BT_New"];
                btnEditDrive.Text = LanguageLoader.Languages["BT_Edit"];
                btnDeleteDrive.Text = LanguageLoader.Languages["BT_Delete"];
                btnMount.Text = LanguageLoader.Languages["BT_Connect"];
                btnUnmount.Text = LanguageLoader.Languages["BT_Disconnect"];
                btnOpen.Text = LanguageLoader.Languages["BT_Open"];
                btnDuplicateDrive.Text = LanguageLoader.Languages["BT_Duplicate"];
                helpButton.Text = LanguageLoader.Languages["BT_Help"];
                lblVersion.Text = LanguageLoader.Languages["MI_Version"];
                tabDrives.Text = LanguageLoader.Languages["TI_Drives"];
                tabService.Text = LanguageLoader.Languages["TI_Service"];
                tabSettings.Text = LanguageLoader.Languages["TI_Settings"];
                // The status text is chosen from Start's enabled state, since the language can
                // change while drives are running.
                lblStatus.Text = btnStart.Enabled ? LanguageLoader.Languages["LB_StatusStop"] : LanguageLoader.Languages["LB_StatusStart"];
                labelDriveManagement.Text = LanguageLoader.Languages["TI_DrivesDesc"];
                groupBoxDriveManagement.Text = LanguageLoader.Languages["TI_DriveManagement"];
                columnName.Text = LanguageLoader.Languages["CH_Name"];
                columnDriveLetter.Text = LanguageLoader.Languages["CH_DriveLetter"];
                columnRemoteHost.Text = LanguageLoader.Languages["CH_RemoteHost"];
                columnRemoteDir.Text = LanguageLoader.Languages["CH_RemoteDir"];
                columnEnabled.Text = LanguageLoader.Languages["CH_Enabled"];
                columnStatus.Text = LanguageLoader.Languages["CH_Status"];
                groupBoxService.Text = LanguageLoader.Languages["TI_ServiceEnvironment"];
                chkRunAsService.Text = LanguageLoader.Languages["CB_RunAsService"];
                groupBoxStatus.Text = LanguageLoader.Languages["TI_Status"];
                copyStatusMenuItem.Text = LanguageLoader.Languages["CM_Copy"];
                clearStatusMenuItem.Text = LanguageLoader.Languages["CM_Clear"];
                groupBoxLogging.Text = LanguageLoader.Languages["TI_LoggintOptions"];
                chkLogToFile.Text = LanguageLoader.Languages["CK_LogToFile"];
                labelFile.Text = LanguageLoader.Languages["TI_File"];
                logFileButton.Text = LanguageLoader.Languages["BT_Browse"];
                labelLogMode.Text = LanguageLoader.Languages["TI_LogMode"];
                rotateLog.Text = LanguageLoader.Languages["CK_RotateLog"];
                deleteLog.Text = LanguageLoader.Languages["CK_DeleteLog"];
                groupBoxAdditionalSettings.Text = LanguageLoader.Languages["TI_AdditionalSettings"];
                chkReconnect.Text = LanguageLoader.Languages["CK_Reconnect"];
                labelReconnectInterval.Text = LanguageLoader.Languages["TI_ReconnectInterval"];
                chkKeepAlive.Text = LanguageLoader.Languages["CK_KeepAlive"];
                labelTimeout.Text = LanguageLoader.Languages["TI_Timeout"];
                chkCompression.Text = LanguageLoader.Languages["CK_Compression"];
                chkUseFips.Text = LanguageLoader.Languages["CK_UseFIPS"];
                groupBoxProxy.Text = LanguageLoader.Languages["TI_ProxySettings"];
                labelProxyType.Text = LanguageLoader.Languages["TI_ProxyType"];
                labelProxyAddress.Text = LanguageLoader.Languages["TI_Address"];
                labelProxyPort.Text = LanguageLoader.Languages["TI_Port"];
                labelProxyUser.Text = LanguageLoader.Languages["TI_ProxyUsername"];
                labelProxyPassword.Text = LanguageLoader.Languages["TI_ProxyPassword"];
                linkLabelImportSettings.Text = LanguageLoader.Languages["TXT_Import"];
                linkLabelExportSettings.Text = LanguageLoader.Languages["TXT_Export"];
                linkLabelAdditionalSettings.Text = LanguageLoader.Languages["TI_AdditionalSettings"];
                labelAdditionalSettings.Text = LanguageLoader.Languages["TI_Info"];
                labelFooterIntro.Text = LanguageLoader.Languages["TI_Also"];
                labelFooterOr.Text = LanguageLoader.Languages["TI_Or"];
                labelFooterFinal.Text = LanguageLoader.Languages["TI_AllSettings"];
                menuLangs.Text = LanguageLoader.Languages["MI_Languages"];
                menuItemEnglish.Text = LanguageLoader.Languages["MI_English"];
                menuItemChinese.Text = LanguageLoader.Languages["MI_Chinese"];
                openToolStripMenuItem.Text = btnOpen.Text;
                startToolStripMenuItem.Text = btnStart.Text;
                stopToolStripMenuItem.Text = btnStop.Text;
                helpToolStripMenuItem.Text = helpButton.Text;
                aboutToolStripMenuItem1.Text = LanguageLoader.Languages["MI_About"];
                exitToolStripMenuItem.Text = btnExit.Text;
                editToolStripMenuItem.Text = btnEditDrive.Text;
                deleteToolStripMenuItem.Text = btnDeleteDrive.Text;
                enableToolStripMenuItem.Text = LanguageLoader.Languages["BT_Enable"];
                disableToolStripMenuItem.Text = LanguageLoader.Languages["BT_Disable"];
                openToolStripMenuItem1.Text = btnOpen.Text;
                mountToolStripMenuItem.Text = btnMount.Text;
                unmountToolStripMenuItem.Text = btnUnmount.Text;

                // The footer sentence is built from separate labels and links, so each language
                // gets its own x positions on the same baseline at y 332.
                if (settings.Language == "en_US")
                {
                    linkLabelAdditionalSettings.Location = new Point(3, 332);
                    labelAdditionalSettings.Location = new Point(93, 332);
                    labelFooterIntro.Location = new Point(249, 332);
                    linkLabelImportSettings.Location = new Point(315, 332);
                    labelFooterOr.Location = new Point(346, 332);
                    linkLabelExportSettings.Location = new Point(359, 332);
                    labelFooterFinal.Location = new Point(393, 332);
                }
                else
                {
                    linkLabelAdditionalSettings.Location = new Point(3, 332);
                    labelAdditionalSettings.Location = new Point(53, 332);
                    labelFooterIntro.Location = new Point(155, 332);
                    linkLabelImportSettings.Location = new Point(206, 332);
                    labelFooterOr.Location = new Point(237, 332);
                    linkLabelExportSettings.Location = new Point(252, 332);
                    labelFooterFinal.Location = new Point(285, 332);
                }

                // Existing rows get their localized texts again; the sub-item indexes used depend
                // on AppConstants.Transport.
                for (int i = 0; i < listViewDrives.Items.Count; i++)
                {
                    ListViewItem lvi = listViewDrives.Items[i];
                    ConnectionProfile drive = (ConnectionProfile)lvi.Tag;

                    lvi.SubItems[1].Text = string.IsNullOrEmpty(drive.MountPoint) ? LanguageLoader.Languages["TI_NotSet"] : DriveEditorForm.FormatMountPoint(drive.MountPoint);
                    lvi.SubItems[AppConstants.Transport == ProtocolType.AES ? 2 : 3].Text = string.IsNullOrEmpty(drive.RemoteRoot) ? LanguageLoader.Languages["TI_NotSet"] : drive.RemoteRoot;
                    lvi.SubItems[AppConstants.Transport == ProtocolType.AES ? 3 : 4].Text = drive.Enabled ? LanguageLoader.Languages["TI_Enable"] : LanguageLoader.Languages["TI_Disable"];

                    if (AppConstants.Transport == ProtocolType.AES)
                        lvi.SubItems[2].Text = lvi.SubItems[2].Text.Replace("/", "\\");
                }

                forceSyncToolStripMenuItem.Text = LanguageLoader.Languages["TI_SyncNow"];

                // The title is rebuilt from the product name plus isolated and read-only suffixes;
                // the constructor and the tray tooltip read it afterwards.
                RegistryHelper.AppTitle = LanguageLoader.Languages["TI_Prod"];

                if (RegistryHelper.IsIsolated)
                    RegistryHelper.AppTitle += " " + LanguageLoader.Languages["TI_Prod_ISOLATED"];

                if (RegistryHelper.IsReadOnly)
                    RegistryHelper.AppTitle += " " + LanguageLoader.Languages["TI_Prod_READONLY"];
            }
        }

        private void btnMount_Click(object sender, System.EventArgs e)
        {
            // Passing btnMount as sender makes btnStart_Click start only the selected drive.
            if (lastAction.Length == 0)
                lastAction = "Mount";

            btnStart_Click(sender, e);
        }

        private void btnUnmount_Click(object sender, System.EventArgs e)
        {
            // Passing btnUnmount as sender makes btnStop_Click stop only the selected drive.
            btnStop_Click(sender, e); //unmount
        }

        /// <summary>
        /// Returns true when the drive is not mounted, or was unmounted after the user agreed;
        /// returns false while it is still mounted, whether the user declined or the unmount
        /// failed.
        /// </summary>
        private bool ConfirmStopBeforeEdit()
        {
            ConnectionProfile drive = (ConnectionProfile)listViewDrives.SelectedItems[0].Tag;
            bool running = !btnStart.Enabled;
 
            //Prompt to confirm that connection should be terminated before editing
            if (running && drive.Status == 1)
            {
                DialogResult ok = MessageBox.Show(string.Format(LanguageLoader.Languages["TXT_EditDriveAskForStop"], drive.Name), LanguageLoader.Languages["TI_EditDriveTitle"], MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

                if (ok == DialogResult.Yes)
                {
                    btnUnmount.PerformClick();
                }

                if (drive.Status == 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Counts list rows whose profile has Status 1.
        /// </summary>
        private int CountRunningDrives()
        {
            int count = 0;

            for (int i = 0; i < listViewDrives.Items.Count; i++)
            {
                ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;
                if (drive.Status == 1)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Sets Status 0 on every row's profile; the next timer tick shows them all as stopped.
        /// </summary>
        private void MarkAllDrivesStopped()
        {
            for (int i = 0; i < listViewDrives.Items.Count; i++)
            {
                ConnectionProfile drive = (ConnectionProfile)listViewDrives.Items[i].Tag;
                drive.Status = 0;
            }
        }

        /// <summary>
        /// Returns the first session with that name, or null when none matches, which OnCleanCache
        /// checks.
        /// </summary>
        private DriveSession FindSession(string id)
        {
            for (int i = 0; i < sessions.Count; i++)
            {
                if (sessions[i].GetName().Equals(id))
                {
                    return sessions[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Looks at list rows, which hold the same profiles as settings.Drives.
        /// </summary>
        private bool AnyDriveEnabled()
        {
            for (int i = 0; i < listViewDrives.Items.Count; i++)
            {
                if (((ConnectionProfile)listViewDrives.Items[i].Tag).Enabled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive name match over settings.Drives; MakeCopyName uses it to find a
        /// free name.
        /// </summary>
        private bool DriveNameExists(string name)
        {
            for (int i = 0; i < settings.Drives.Count; i++)
            {
                if (settings.Drives[i].Name == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match over settings.Drives; MakeCopyCacheFolder uses it to find a
        /// free folder name.
        /// </summary>
        private bool CacheFolderExists(string folder)
        {
            for (int i = 0; i < settings.Drives.Count; i++)
            {
                if (settings.Drives[i].CacheFolder == folder)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a free name for a copy. "Work" becomes "Work - Copy", or "Work - Copy (2)" and
        /// upward if that exists. "Work - Copy (3)" is cut to "Work - Copy" with counter 3, then
        /// gives "Work - Copy (3)" or the next free number. A non-numeric part in the parentheses
        /// leaves the name whole.
        /// </summary>
        private string MakeCopyName(string name)
        {
            int counter = 2;
            int pos = name.IndexOf(" - Copy");

            if (pos < 0)
            {
                name += " - Copy";
            }
            else
            {
                pos = name.IndexOf("(", pos);

                if (pos >= 0)
                {
                    int endPos = name.IndexOf(")", pos);

                    if (endPos >= 0)
                    {
                        try
                        {
                            counter = int.Parse(name.Substring(pos + 1, endPos - pos - 1));
                            name = name.Substring(0, pos - 1);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (DriveNameExists(name))
            {
                while (DriveNameExists(name + " (" + counter + ")"))
                {
                    counter++;
                }

                return name + " (" + counter + ")";
            }

            return name;
        }

        /// <summary>
        /// Builds a free cache folder for a copy; an empty folder stays empty. "D:\cache" gives
        /// "D:\cache (1)" or the next free number. "D:\cache (1)" is cut to "D:\cache" with counter
        /// 1, so it gives "D:\cache (2)" when "(1)" exists. A "(" at index 0 is not treated as a
        /// counter.
        /// </summary>
        private string MakeCopyCacheFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                return "";

            int counter = 1;
            int pos = folder.LastIndexOf("(");

            if (pos > 0)
            {
                int endPos = folder.IndexOf(")", pos);

                if (endPos > 0)
                {
                    try
                    {
                        counter = int.Parse(folder.Substring(pos + 1, endPos - pos - 1));
                        folder = folder.Substring(0, pos - 1);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            while (CacheFolderExists(folder + " (" + counter + ")"))
            {
                counter++;
            }

            return folder + " (" + counter + ")";
        }

        private void forceSyncToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // In service mode one FORCE_SYNC goes to the service; otherwise each local session
            // gets its own.
            if (settings.RunAsService)
            {
                RegistryHelper.SendServiceCommand("FORCE_SYNC");
            }
            else
            {
                for (int i = 0; i < sessions.Count; i++)
                {
                    sessions[i].SendCommand("FORCE_SYNC");
                }
            }
        }

        /// <summary>
        /// Sums cache status over all drives and updates the conflict link, force-sync entry, tray
        /// tooltip, icons and cache label. A null dictionary counts as nothing pending and no
        /// conflicts.
        /// </summary>
        private void UpdateCacheStatus(Dictionary<string, string> statuses)
        {
            int pendingFiles = 0;
            int conflicts = 0;
            bool uploading = false;
            long pendingBytes = 0;

            if (statuses != null)
            {
                string[] qs;

                foreach (var status in statuses)
                {
                    if (!uploading && status.Value.Contains("UPDATING"))
                    {
                        uploading = true;
                    }

                    // The first line holds the pending byte count and each further line is one
                    // pending file, so "2048\r\nfileA\r\nfileB" adds 2048 bytes and 2 files.
                    qs = ByteUtil.SplitLines(status.Value, "\r\n", true, false);
                    pendingBytes += ByteUtil.ParseLong(qs[0]);
                    pendingFiles += (qs.Length - 1);

                    // Each "CONFLICTED " or "RETRYEXCEEDDED " occurrence counts as one upload
                    // error.
                    conflicts += RegistryHelper.CountOccurrences(status.Value, "CONFLICTED ");
                    conflicts += RegistryHelper.CountOccurrences(status.Value, "RETRYEXCEEDDED ");
                }
            }

            // The conflict link appears only with errors, and its Tag keeps the full status
            // dictionary for lblConflict_Click.
            lblConflict.Visible = (conflicts > 0);

            if (lblConflict.Visible)
            {
                lblConflict.Text = string.Format(LanguageLoader.Languages["TXT_UploadErrorsCount"], conflicts);
                lblConflict.Tag = statuses;
            }

            if (pendingFiles > 0)
            {
                forceSyncToolStripMenuItem.Enabled = true;
                forceSyncToolStripMenuItem.Text = LanguageLoader.Languages["TI_SyncNow"];
                notifyIcon.Text = RegistryHelper.AppTitle + "\n" + string.Format(LanguageLoader.Languages["TXT_SyncStatusPending"], pendingFiles);
            }
            else
            {
                forceSyncToolStripMenuItem.Enabled = false;
                forceSyncToolStripMenuItem.Text = LanguageLoader.Languages["TI_Synced"];
                notifyIcon.Text = RegistryHelper.AppTitle + "\n" + LanguageLoader.Languages["TXT_SyncStatusComp"];
            }

            // Icons change only while drives run: uploading wins over pending files, pending files
            // show the modified icon, and nothing pending returns to active. While stopped only
            // the label is set to stopped.
            if (notifyIcon.Icon != iconInactive)
            {
                if (uploading)
                {
                    if (notifyIcon.Icon != iconUploading)
                    {
                        this.Icon = nsoftware.core.Properties.Resources.app_uploading;
                        notifyIcon.Icon = iconUploading;
                    }

                    lblCacheStatus.Text = LanguageLoader.Languages["LB_CacheStatusSyncing"] + " (" + RegistryHelper.FormatSize(pendingBytes) + ")";
                }

                if (!uploading && pendingFiles > 0 && notifyIcon.Icon != iconModified)
                {
                    this.Icon = nsoftware.core.Properties.Resources.app_modified;

                    notifyIcon.Icon = iconModified;
                    lblCacheStatus.Text = LanguageLoader.Languages["LB_CacheStatusPending"];
                }

                if (pendingFiles == 0)
                {
                    if (notifyIcon.Icon != iconActive)
                    {
                        this.Icon = nsoftware.core.Properties.Resources.app_active;
                        notifyIcon.Icon = iconActive;
                    }

                    if (lblCacheStatus.Text != LanguageLoader.Languages["LB_CacheStatusSynced"])
                    {
                        lblCacheStatus.Text = LanguageLoader.Languages["LB_CacheStatusSynced"];
                    }
                }
            }
            else
            {
                if (lblCacheStatus.Text != LanguageLoader.Languages["LB_CacheStatusStopped"])
                {
                    lblCacheStatus.Text = LanguageLoader.Languages["LB_CacheStatusStopped"];
                }
            }
        }

        /// <summary>
        /// Callback for the conflict dialog; the sender is a two-element string array of drive name
        /// and payload. In service mode it becomes "CLEAN_CACHE name|payload" for the service,
        /// otherwise "CLEAN_CACHE payload" for the matching session. Any other sender, or no
        /// matching session, does nothing.
        /// </summary>
        private void OnCleanCache(object sender, EventArgs e)
        {
            string[] s = sender as string[];

            if (s == null || s.Length != 2)
                return;

            if (settings.RunAsService)
            {
                RegistryHelper.SendServiceCommand("CLEAN_CACHE " + s[0] + "|" + s[1]);
            }
            else
            {
                DriveSession session = FindSession(s[0]);
                if (session != null)
                {
                    session.SendCommand("CLEAN_CACHE " + s[1]);
                }
            }
        }

        private void lblConflict_Click(object sender, EventArgs e)
        {
            // The dialog gets the status dictionary saved by UpdateCacheStatus, or null if the Tag
            // holds none, and OnCleanCache as its callback.
            using (ConflictDialog dlg = new ConflictDialog(lblConflict.Tag as Dictionary<string, string>, new EventHandler(OnCleanCache)))
            {
                dlg.ShowDialog(this);
            }
        }

        private void linkLabelExportSettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // After confirmation the settings are written as settings.ExportJson(true) to the
            // chosen file; the dialog starts at C:/ with a default file name and asks before
            // overwriting.
            if (MessageBox.Show(LanguageLoader.Languages["TXT_ExportSettingsPrompt"], RegistryHelper.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.InitialDirectory = "C:/";
                    dlg.CreatePrompt = false;
                    dlg.OverwritePrompt = true;
                    dlg.CheckFileExists = false;
                    dlg.CheckPathExists = true;
                    dlg.DefaultExt = "*.ini";
                    dlg.Filter = "INI files(*.ini)|*.ini|All Files (*.*)|*.*";
                    dlg.FilterIndex = 0;
                    dlg.FileName = "SFTPDrive_Settings";

                    DialogResult res = dlg.ShowDialog(this);
                    if (res == DialogResult.OK)
                    {
                        try
                        {
                            File.WriteAllText(dlg.FileName, settings.ExportJson(true));

                            MessageBox.Show(this, LanguageLoader.Languages["TXT_ExportSettingsSuccess"], RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(1, "Failed to export setting: " + ex.Message);
                            RegistryHelper.ShowError(string.Format(LanguageLoader.Languages["TXT_ExportSettingsFailed"], ex.Message));
                        }
                    }
                }
            }
        }

        private void linkLabelImportSettings_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Importing needs drives stopped: the user must agree, Stop is clicked, and if Start
            // is still disabled afterwards the import is abandoned.
            if (!btnStart.Enabled)
            {
                DialogResult ok = MessageBox.Show(LanguageLoader.Languages["TXT_ImportSettingsAskForStop"], RegistryHelper.AppTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

                if (ok == DialogResult.OK)
                {
                    btnStop.PerformClick();

                    if (!btnStart.Enabled)
                        return;
                }
                else
                {
                    return;
                }
            }

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.InitialDirectory = "C:/";
                dlg.CheckFileExists = false;
                dlg.CheckPathExists = true;
                dlg.DefaultExt = "*.ini";
                dlg.Filter = "INI files (*.ini)|*.ini|All Files (*.*)|*.*";
                dlg.FilterIndex = 0;

                DialogResult res = dlg.ShowDialog(this);

                if (res == DialogResult.OK)
                {
                    if (MessageBox.Show(LanguageLoader.Languages["TXT_ImportSettingsAskForConfirm"], RegistryHelper.AppTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    {
                        return;
                    }

                    try
                    {
                        // The file's content replaces the settings object, is shown, and is then
                        // written directly for administrators or through RunElevated with an extra
                        // "true"; parse and write errors both end in the failure message.
                        settings = AppSettings.FromJson(File.ReadAllText(dlg.FileName));
                        ShowSettings(settings);
                        if (RegistryHelper.IsAdministrator())
                        {
                            settings.WriteSettings(true);
                        }
                        else
                        {
                            RegistryHelper.RunElevated("/SaveUISettings", RegistryHelper.Serialize<AppSettings>(settings), "true");
                        }

                        MessageBox.Show(this, LanguageLoader.Languages["TXT_ImportSettingsSuccess"], RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(1, "Failed to import setting: " + ex.Message);
                        RegistryHelper.ShowError(string.Format(LanguageLoader.Languages["TXT_ImportSettingsFailed"], ex.Message));
                    }
                }
            }
        }

        private void MainForm_Shown(object sender, System.EventArgs e)
        {
            // Pumps messages for one second before clicking Stop, then clears the flag.
            if (autoStopPending)
            {
                DateTime end = DateTime.Now.AddSeconds(1);
                while (DateTime.Now < end)
                {
                    Application.DoEvents();
                }

                btnStop.PerformClick();
                autoStopPending = false;
            }

            bool imported = false;
            // When older settings are imported, the UI, the cache menu, the log client and the
            // timer are set up again from them; otherwise nothing more happens.
            if (settings.ImportOldVersionSettings())
            {
                imported = true;
            }

            if (!imported)
                return;

            ShowSettings(settings);

            bool hasCache = false;

            for (int i = 0; i < settings.Drives.Count; i++)
            {
                if (settings.Drives[i].CacheFolder.Length > 0)
                {
                    hasCache = true;
                    break;
                }
            }

            forceSyncToolStripSeparator.Visible = hasCache;
            forceSyncToolStripMenuItem.Visible = hasCache;

            // The client is stopped before its level and port change and started again afterwards,
            // as in btnSaveChanges_Click.
            LoggerHost.ControlClient.Stop();
            RegistryHelper.ConfigureSysLog(settings.SysLogAddress);
            RegistryHelper.ApplyLogSettings(settings);

            LoggerHost.ControlClient.LogLevel = settings.LogMode;
            LoggerHost.ControlClient.Port = settings.LogPort;

            LoggerHost.ControlClient.Start();

            refreshTimer.Enabled = false;
            refreshTimer.Tick += new System.EventHandler(RefreshTimer_Tick);
            refreshTimer.Interval = 500;

            refreshTimer.Enabled = true;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, which owns the context menus and the tray icon.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Designer

        /// <summary>
        /// Container created in InitializeComponent; the context menus and tray icon are registered
        /// with it and freed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStrip toolStripMain;
        private System.Windows.Forms.ToolStripButton btnStart;
        private System.Windows.Forms.ToolStripButton btnRestart;
        private System.Windows.Forms.ToolStripButton btnStop;
        private System.Windows.Forms.ToolStripButton btnSaveChanges;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton btnExit;
        private System.Windows.Forms.ToolStripButton helpButton;
        private System.Windows.Forms.TabPage tabSettings;
        private System.Windows.Forms.GroupBox groupBoxProxy;
        private System.Windows.Forms.TextBox txtProxyPassword;
        private System.Windows.Forms.Label labelProxyPassword;
        private System.Windows.Forms.TextBox txtProxyUser;
        private System.Windows.Forms.Label labelProxyUser;
        private System.Windows.Forms.NumericUpDown upDownProxyPort;
        private System.Windows.Forms.Label labelProxyPort;
        private System.Windows.Forms.TextBox txtProxyAddress;
        private System.Windows.Forms.Label labelProxyAddress;
        private System.Windows.Forms.Label labelProxyType;
        private System.Windows.Forms.ComboBox comboBoxProxyType;
        private System.Windows.Forms.Label labelAdditionalSettings;
        private System.Windows.Forms.LinkLabel linkLabelAdditionalSettings;
        private System.Windows.Forms.Label labelFooterIntro;
        private System.Windows.Forms.Label labelFooterOr;
        private System.Windows.Forms.Label labelFooterFinal;
        private System.Windows.Forms.LinkLabel linkLabelImportSettings;
        private System.Windows.Forms.LinkLabel linkLabelExportSettings;
        private System.Windows.Forms.GroupBox groupBoxAdditionalSettings;
        private System.Windows.Forms.NumericUpDown upDownKeepAlive;
        private System.Windows.Forms.CheckBox chkKeepAlive;
        private System.Windows.Forms.NumericUpDown upDownReconnect;
        private System.Windows.Forms.CheckBox chkReconnect;
        private System.Windows.Forms.CheckBox chkCompression;
        private System.Windows.Forms.CheckBox chkUseFips;
        private System.Windows.Forms.Label labelTimeout;
        private System.Windows.Forms.NumericUpDown upDownTimeout;
        private System.Windows.Forms.GroupBox groupBoxLogging;
        private System.Windows.Forms.NumericUpDown deleteLogDays;
        private System.Windows.Forms.NumericUpDown rotateLogDays;
        private System.Windows.Forms.CheckBox deleteLog;
        private System.Windows.Forms.CheckBox rotateLog;
        private System.Windows.Forms.TextBox txtLogFile;
        private System.Windows.Forms.CheckBox chkLogToFile;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.Label labelLogMode;
        private System.Windows.Forms.Button logFileButton;
        private System.Windows.Forms.ComboBox comboBoxLogMode;
        private System.Windows.Forms.TabPage tabDrives;
        private System.Windows.Forms.GroupBox groupBoxDriveManagement;
        private System.Windows.Forms.Button btnDeleteDrive;
        private System.Windows.Forms.Button btnNewDrive;
        private System.Windows.Forms.ListView listViewDrives;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnDriveLetter;
        private System.Windows.Forms.ColumnHeader columnRemoteHost;
        private System.Windows.Forms.ColumnHeader columnRemoteDir;
        private System.Windows.Forms.ColumnHeader columnEnabled;
        private System.Windows.Forms.ColumnHeader columnStatus;
        private System.Windows.Forms.Label labelDriveManagement;
        private System.Windows.Forms.TabPage tabService;
        private System.Windows.Forms.GroupBox groupBoxStatus;
        private System.Windows.Forms.RichTextBox rtxEvents;
        private System.Windows.Forms.GroupBox groupBoxService;
        private System.Windows.Forms.CheckBox chkRunAsService;
        private System.Windows.Forms.TabControl tcMain;
        private System.Windows.Forms.Button btnEditDrive;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip notifyIconMenu;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ContextMenuStrip statusWindowCtxtMenu;
        private System.Windows.Forms.ToolStripMenuItem clearStatusMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyStatusMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel lblStatus;
        private System.Windows.Forms.ToolStripStatusLabel lblUpload;
        private System.Windows.Forms.ToolStripStatusLabel lblDownload;
        private System.Windows.Forms.ToolStripStatusLabel lblUploadSuffix;
        private System.Windows.Forms.ToolStripStatusLabel lblDownloadSuffix;
        private System.Windows.Forms.Button btnOpen;
        private System.Windows.Forms.Button btnDuplicateDrive;
        private System.Windows.Forms.ContextMenuStrip driveListMenu;
        private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem enableToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem mountToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem unmountToolStripMenuItem;
        private System.Windows.Forms.NumericUpDown upDownReconnectInterval;
        private System.Windows.Forms.Label labelReconnectInterval;
        private System.Windows.Forms.NumericUpDown upDownSesExpTime;
        private System.Windows.Forms.CheckBox chkSesExpTime;
        private System.Windows.Forms.ToolStripDropDownButton menuLangs;
        private System.Windows.Forms.ToolStripMenuItem menuItemChinese;
        private System.Windows.Forms.ToolStripMenuItem menuItemEnglish;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.Button btnMount;
        private System.Windows.Forms.Button btnUnmount;
        private System.Windows.Forms.ToolStripSeparator forceSyncToolStripSeparator;
        private System.Windows.Forms.ToolStripMenuItem forceSyncToolStripMenuItem;
        private System.Windows.Forms.ToolStripStatusLabel lblConflict;
        private System.Windows.Forms.ToolStripStatusLabel lblVersion;
        private System.Windows.Forms.ToolStripStatusLabel lblSpring;
        private System.Windows.Forms.ToolStripStatusLabel lblCacheStatus;

        /// <summary>
        /// Designer layout. Stop, Save, the drive action buttons and the tray Stop entry start
        /// disabled, while the language menu and session-expiration controls start hidden. The
        /// drive list has MultiSelect off, which the handlers rely on, and a double-click runs
        /// btnEditDrive_Click. The tray Start, Stop, Help and Exit entries share the toolbar
        /// handlers, passing the menu item as sender, so tray Start never counts as Mount.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.toolStripMain = new System.Windows.Forms.ToolStrip();
            this.btnStart = new System.Windows.Forms.ToolStripButton();
            this.btnRestart = new System.Windows.Forms.ToolStripButton();
            this.btnStop = new System.Windows.Forms.ToolStripButton();
            this.btnSaveChanges = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnExit = new System.Windows.Forms.ToolStripButton();
            this.helpButton = new System.Windows.Forms.ToolStripButton();
            this.menuLangs = new System.Windows.Forms.ToolStripDropDownButton();
            this.menuItemChinese = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemEnglish = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tabSettings = new System.Windows.Forms.TabPage();
            this.groupBoxProxy = new System.Windows.Forms.GroupBox();
            this.txtProxyPassword = new System.Windows.Forms.TextBox();
            this.labelProxyPassword = new System.Windows.Forms.Label();
            this.txtProxyUser = new System.Windows.Forms.TextBox();
            this.labelProxyUser = new System.Windows.Forms.Label();
            this.upDownProxyPort = new System.Windows.Forms.NumericUpDown();
            this.labelProxyPort = new System.Windows.Forms.Label();
            this.txtProxyAddress = new System.Windows.Forms.TextBox();
            this.labelProxyAddress = new System.Windows.Forms.Label();
            this.labelProxyType = new System.Windows.Forms.Label();
            this.comboBoxProxyType = new System.Windows.Forms.ComboBox();
            this.labelAdditionalSettings = new System.Windows.Forms.Label();
            this.labelFooterIntro = new System.Windows.Forms.Label();
            this.labelFooterOr = new System.Windows.Forms.Label();
            this.labelFooterFinal = new System.Windows.Forms.Label();
            this.linkLabelAdditionalSettings = new System.Windows.Forms.LinkLabel();
            this.linkLabelImportSettings = new System.Windows.Forms.LinkLabel();
            this.linkLabelExportSettings = new System.Windows.Forms.LinkLabel();
            this.groupBoxAdditionalSettings = new System.Windows.Forms.GroupBox();
            this.upDownSesExpTime = new System.Windows.Forms.NumericUpDown();
            this.chkSesExpTime = new System.Windows.Forms.CheckBox();
            this.upDownReconnectInterval = new System.Windows.Forms.NumericUpDown();
            this.labelReconnectInterval = new System.Windows.Forms.Label();
            this.upDownKeepAlive = new System.Windows.Forms.NumericUpDown();
            this.chkKeepAlive = new System.Windows.Forms.CheckBox();
            this.upDownReconnect = new System.Windows.Forms.NumericUpDown();
            this.chkReconnect = new System.Windows.Forms.CheckBox();
            this.chkCompression = new System.Windows.Forms.CheckBox();
            this.chkUseFips = new System.Windows.Forms.CheckBox();
            this.labelTimeout = new System.Windows.Forms.Label();
            this.upDownTimeout = new System.Windows.Forms.NumericUpDown();
            this.groupBoxLogging = new System.Windows.Forms.GroupBox();
            this.deleteLogDays = new System.Windows.Forms.NumericUpDown();
            this.rotateLogDays = new System.Windows.Forms.NumericUpDown();
            this.deleteLog = new System.Windows.Forms.CheckBox();
            this.rotateLog = new System.Windows.Forms.CheckBox();
            this.txtLogFile = new System.Windows.Forms.TextBox();
            this.chkLogToFile = new System.Windows.Forms.CheckBox();
            this.labelFile = new System.Windows.Forms.Label();
            this.labelLogMode = new System.Windows.Forms.Label();
            this.logFileButton = new System.Windows.Forms.Button();
            this.comboBoxLogMode = new System.Windows.Forms.ComboBox();
            this.tabDrives = new System.Windows.Forms.TabPage();
            this.groupBoxDriveManagement = new System.Windows.Forms.GroupBox();
            this.btnDuplicateDrive = new System.Windows.Forms.Button();
            this.btnUnmount = new System.Windows.Forms.Button();
            this.btnMount = new System.Windows.Forms.Button();
            this.btnEditDrive = new System.Windows.Forms.Button();
            this.btnDeleteDrive = new System.Windows.Forms.Button();
            this.btnNewDrive = new System.Windows.Forms.Button();
            this.btnOpen = new System.Windows.Forms.Button();
            this.listViewDrives = new System.Windows.Forms.ListView();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnDriveLetter = new System.Windows.Forms.ColumnHeader();
            this.columnRemoteHost = new System.Windows.Forms.ColumnHeader();
            this.columnRemoteDir = new System.Windows.Forms.ColumnHeader();
            this.columnEnabled = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.labelDriveManagement = new System.Windows.Forms.Label();
            this.tabService = new System.Windows.Forms.TabPage();
            this.groupBoxStatus = new System.Windows.Forms.GroupBox();
            this.rtxEvents = new System.Windows.Forms.RichTextBox();
            this.statusWindowCtxtMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyStatusMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearStatusMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBoxService = new System.Windows.Forms.GroupBox();
            this.chkRunAsService = new System.Windows.Forms.CheckBox();
            this.tcMain = new System.Windows.Forms.TabControl();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyIconMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.forceSyncToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.forceSyncToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblCacheStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblUpload = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblUploadSuffix = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblDownload = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblDownloadSuffix = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblConflict = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblSpring = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblVersion = new System.Windows.Forms.ToolStripStatusLabel();
            this.driveListMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.enableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.mountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.unmountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMain.SuspendLayout();
            this.tabSettings.SuspendLayout();
            this.groupBoxProxy.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.upDownProxyPort)).BeginInit();
            this.groupBoxAdditionalSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.upDownSesExpTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownReconnectInterval)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownKeepAlive)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownReconnect)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownTimeout)).BeginInit();
            this.groupBoxLogging.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.deleteLogDays)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotateLogDays)).BeginInit();
            this.tabDrives.SuspendLayout();
            this.groupBoxDriveManagement.SuspendLayout();
            this.tabService.SuspendLayout();
            this.groupBoxStatus.SuspendLayout();
            this.statusWindowCtxtMenu.SuspendLayout();
            this.groupBoxService.SuspendLayout();
            this.tcMain.SuspendLayout();
            this.notifyIconMenu.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.driveListMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripMain
            // 
            this.toolStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnStart,
            this.btnRestart,
            this.btnStop,
            this.btnSaveChanges,
            this.toolStripSeparator3,
            this.btnExit,
            this.toolStripSeparator2,
            this.menuLangs,
            this.helpButton});
            this.toolStripMain.Location = new System.Drawing.Point(0, 0);
            this.toolStripMain.Name = "toolStripMain";
            this.toolStripMain.Size = new System.Drawing.Size(728, 25);
            this.toolStripMain.TabIndex = 0;
            this.toolStripMain.TabStop = true;
            // 
            // btnStart
            // 
            this.btnStart.Image = nsoftware.core.Properties.Resources.PlayHS;
            this.btnStart.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(51, 22);
            this.btnStart.Tag = "Start";
            this.btnStart.Text = "&Start";
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnRestart
            // 
            this.btnRestart.Image = nsoftware.core.Properties.Resources.RepeatHS;
            this.btnRestart.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(63, 22);
            this.btnRestart.Text = "&Restart";
            this.btnRestart.Click += new System.EventHandler(this.btnRestart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Enabled = false;
            this.btnStop.Image = nsoftware.core.Properties.Resources.StopHS;
            this.btnStop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(51, 22);
            this.btnStop.Tag = "Stop";
            this.btnStop.Text = "Sto&p";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // btnSaveChanges
            // 
            this.btnSaveChanges.Enabled = false;
            this.btnSaveChanges.Image = nsoftware.core.Properties.Resources.SaveHS;
            this.btnSaveChanges.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnSaveChanges.Name = "btnSaveChanges";
            this.btnSaveChanges.Size = new System.Drawing.Size(100, 22);
            this.btnSaveChanges.Tag = "Save Changes";
            this.btnSaveChanges.Text = "Sa&ve Changes";
            this.btnSaveChanges.Click += new System.EventHandler(this.btnSaveChanges_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // btnExit
            // 
            this.btnExit.Image = ((System.Drawing.Image)(resources.GetObject("btnExit.Image")));
            this.btnExit.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(46, 22);
            this.btnExit.Text = "E&xit";
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // helpButton
            // 
            this.helpButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.helpButton.Image = nsoftware.core.Properties.Resources.Help;
            this.helpButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.helpButton.Name = "helpButton";
            this.helpButton.Size = new System.Drawing.Size(61, 22);
            this.helpButton.Text = "&Help";
            this.helpButton.Click += new System.EventHandler(this.helpButton_Click);
            // 
            // menuLangs
            // 
            this.menuLangs.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemChinese,
            this.menuItemEnglish});
            this.menuLangs.Enabled = false;
            this.menuLangs.Name = "menuLangs";
            this.menuLangs.Size = new System.Drawing.Size(194, 22);
            this.menuLangs.Text = "Languages";
            this.menuLangs.Visible = false;
            this.menuLangs.DropDownOpening += new System.EventHandler(this.menuLangs_DropDownOpening);
            // 
            // menuItemChinese
            // 
            this.menuItemChinese.Name = "menuItemChinese";
            this.menuItemChinese.Size = new System.Drawing.Size(116, 22);
            this.menuItemChinese.Text = "Chinese";
            this.menuItemChinese.Click += new System.EventHandler(this.menuItemChinese_Click);
            // 
            // menuItemEnglish
            // 
            this.menuItemEnglish.Name = "menuItemEnglish";
            this.menuItemEnglish.Size = new System.Drawing.Size(116, 22);
            this.menuItemEnglish.Text = "English";
            this.menuItemEnglish.Click += new System.EventHandler(this.menuItemEnglish_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            this.toolStripSeparator2.Visible = false;
            // 
            // tabSettings
            // 
            this.tabSettings.Controls.Add(this.groupBoxProxy);
            this.tabSettings.Controls.Add(this.labelAdditionalSettings);
            this.tabSettings.Controls.Add(this.labelFooterIntro);
            this.tabSettings.Controls.Add(this.labelFooterOr);
            this.tabSettings.Controls.Add(this.labelFooterFinal);
            this.tabSettings.Controls.Add(this.linkLabelAdditionalSettings);
            this.tabSettings.Controls.Add(this.linkLabelImportSettings);
            this.tabSettings.Controls.Add(this.linkLabelExportSettings);
            this.tabSettings.Controls.Add(this.groupBoxAdditionalSettings);
            this.tabSettings.Controls.Add(this.groupBoxLogging);
            this.tabSettings.Location = new System.Drawing.Point(4, 22);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.Size = new System.Drawing.Size(722, 357);
            this.tabSettings.TabIndex = 2;
            this.tabSettings.Text = "Settings";
            this.tabSettings.UseVisualStyleBackColor = true;
            // 
            // groupBoxProxy
            // 
            this.groupBoxProxy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxProxy.Controls.Add(this.txtProxyPassword);
            this.groupBoxProxy.Controls.Add(this.labelProxyPassword);
            this.groupBoxProxy.Controls.Add(this.txtProxyUser);
            this.groupBoxProxy.Controls.Add(this.labelProxyUser);
            this.groupBoxProxy.Controls.Add(this.upDownProxyPort);
            this.groupBoxProxy.Controls.Add(this.labelProxyPort);
            this.groupBoxProxy.Controls.Add(this.txtProxyAddress);
            this.groupBoxProxy.Controls.Add(this.labelProxyAddress);
            this.groupBoxProxy.Controls.Add(this.labelProxyType);
            this.groupBoxProxy.Controls.Add(this.comboBoxProxyType);
            this.groupBoxProxy.Location = new System.Drawing.Point(3, 150);
            this.groupBoxProxy.Name = "groupBoxProxy";
            this.groupBoxProxy.Size = new System.Drawing.Size(712, 80);
            this.groupBoxProxy.TabIndex = 1;
            this.groupBoxProxy.TabStop = false;
            this.groupBoxProxy.Text = "Proxy Settings";
            // 
            // txtProxyPassword
            // 
            this.txtProxyPassword.Enabled = false;
            this.txtProxyPassword.Location = new System.Drawing.Point(382, 46);
            this.txtProxyPassword.MaxLength = 255;
            this.txtProxyPassword.Name = "txtProxyPassword";
            this.txtProxyPassword.Size = new System.Drawing.Size(217, 20);
            this.txtProxyPassword.TabIndex = 10;
            this.txtProxyPassword.UseSystemPasswordChar = true;
            this.txtProxyPassword.TextChanged += new System.EventHandler(this.txtProxyPassword_TextChanged);
            // 
            // labelProxyPassword
            // 
            this.labelProxyPassword.AutoSize = true;
            this.labelProxyPassword.Location = new System.Drawing.Point(320, 49);
            this.labelProxyPassword.Name = "labelProxyPassword";
            this.labelProxyPassword.Size = new System.Drawing.Size(56, 13);
            this.labelProxyPassword.TabIndex = 9;
            this.labelProxyPassword.Text = "Pass&word:";
            // 
            // txtProxyUser
            // 
            this.txtProxyUser.Enabled = false;
            this.txtProxyUser.Location = new System.Drawing.Point(81, 46);
            this.txtProxyUser.MaxLength = 255;
            this.txtProxyUser.Name = "txtProxyUser";
            this.txtProxyUser.Size = new System.Drawing.Size(228, 20);
            this.txtProxyUser.TabIndex = 8;
            this.txtProxyUser.TextChanged += new System.EventHandler(this.txtProxyUser_TextChanged);
            // 
            // labelProxyUser
            // 
            this.labelProxyUser.AutoSize = true;
            this.labelProxyUser.Location = new System.Drawing.Point(6, 49);
            this.labelProxyUser.Name = "labelProxyUser";
            this.labelProxyUser.Size = new System.Drawing.Size(58, 13);
            this.labelProxyUser.TabIndex = 7;
            this.labelProxyUser.Text = "&Username:";
            // 
            // upDownProxyPort
            // 
            this.upDownProxyPort.Enabled = false;
            this.upDownProxyPort.Location = new System.Drawing.Point(650, 20);
            this.upDownProxyPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.upDownProxyPort.Name = "upDownProxyPort";
            this.upDownProxyPort.Size = new System.Drawing.Size(50, 20);
            this.upDownProxyPort.TabIndex = 6;
            this.upDownProxyPort.ValueChanged += new System.EventHandler(this.upDownProxyPort_ValueChanged);
            // 
            // labelProxyPort
            // 
            this.labelProxyPort.AutoSize = true;
            this.labelProxyPort.Location = new System.Drawing.Point(605, 23);
            this.labelProxyPort.Name = "labelProxyPort";
            this.labelProxyPort.Size = new System.Drawing.Size(29, 13);
            this.labelProxyPort.TabIndex = 5;
            this.labelProxyPort.Text = "Port:";
            // 
            // txtProxyAddress
            // 
            this.txtProxyAddress.Enabled = false;
            this.txtProxyAddress.Location = new System.Drawing.Point(382, 20);
            this.txtProxyAddress.MaxLength = 255;
            this.txtProxyAddress.Name = "txtProxyAddress";
            this.txtProxyAddress.Size = new System.Drawing.Size(217, 20);
            this.txtProxyAddress.TabIndex = 4;
            this.txtProxyAddress.TextChanged += new System.EventHandler(this.txtProxyAddress_TextChanged);
            // 
            // labelProxyAddress
            // 
            this.labelProxyAddress.AutoSize = true;
            this.labelProxyAddress.Location = new System.Drawing.Point(320, 23);
            this.labelProxyAddress.Name = "labelProxyAddress";
            this.labelProxyAddress.Size = new System.Drawing.Size(48, 13);
            this.labelProxyAddress.TabIndex = 3;
            this.labelProxyAddress.Text = "&Address:";
            // 
            // labelProxyType
            // 
            this.labelProxyType.AutoSize = true;
            this.labelProxyType.Location = new System.Drawing.Point(6, 23);
            this.labelProxyType.Name = "labelProxyType";
            this.labelProxyType.Size = new System.Drawing.Size(66, 13);
            this.labelProxyType.TabIndex = 1;
            this.labelProxyType.Text = "Proxy T&ype: ";
            // 
            // comboBoxProxyType
            // 
            this.comboBoxProxyType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxProxyType.FormattingEnabled = true;
            this.comboBoxProxyType.Location = new System.Drawing.Point(81, 19);
            this.comboBoxProxyType.Name = "comboBoxProxyType";
            this.comboBoxProxyType.Size = new System.Drawing.Size(228, 21);
            this.comboBoxProxyType.TabIndex = 2;
            this.comboBoxProxyType.SelectedIndexChanged += new System.EventHandler(this.comboBoxProxyType_SelectedIndexChanged);
            // 
            // labelAdditionalSettings
            // 
            this.labelAdditionalSettings.AutoSize = true;
            this.labelAdditionalSettings.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelAdditionalSettings.Location = new System.Drawing.Point(99, 332);
            this.labelAdditionalSettings.Margin = new System.Windows.Forms.Padding(3, 0, 1, 0);
            this.labelAdditionalSettings.Name = "labelAdditionalSettings";
            this.labelAdditionalSettings.Size = new System.Drawing.Size(159, 13);
            this.labelAdditionalSettings.TabIndex = 5;
            this.labelAdditionalSettings.Text = "may be specified in the Registry.";
            this.labelAdditionalSettings.UseMnemonic = false;
            // 
            // linkLabelAdditionalSettings
            // 
            this.linkLabelAdditionalSettings.AccessibleName = "";
            this.linkLabelAdditionalSettings.AccessibleRole = System.Windows.Forms.AccessibleRole.Link;
            this.linkLabelAdditionalSettings.AutoSize = true;
            this.linkLabelAdditionalSettings.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.linkLabelAdditionalSettings.Location = new System.Drawing.Point(9, 332);
            this.linkLabelAdditionalSettings.Name = "linkLabelAdditionalSettings";
            this.linkLabelAdditionalSettings.Size = new System.Drawing.Size(94, 13);
            this.linkLabelAdditionalSettings.TabIndex = 4;
            this.linkLabelAdditionalSettings.TabStop = true;
            this.linkLabelAdditionalSettings.Text = "&Additional Settings";
            this.linkLabelAdditionalSettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelAdditionalSettings_LinkClicked);
            // 
            // labelFooterIntro
            // 
            this.labelFooterIntro.AutoSize = true;
            this.labelFooterIntro.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelFooterIntro.Location = new System.Drawing.Point(180, 332);
            this.labelFooterIntro.Margin = new System.Windows.Forms.Padding(3, 0, 1, 0);
            this.labelFooterIntro.Name = "labelFooterIntro";
            this.labelFooterIntro.Size = new System.Drawing.Size(94, 13);
            this.labelFooterIntro.TabIndex = 6;
            this.labelFooterIntro.Text = "You may also";
            this.labelFooterIntro.UseMnemonic = false;
            // 
            // labelFooterOr
            // 
            this.labelFooterOr.AutoSize = true;
            this.labelFooterOr.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelFooterOr.Location = new System.Drawing.Point(153, 332);
            this.labelFooterOr.Margin = new System.Windows.Forms.Padding(3, 0, 1, 0);
            this.labelFooterOr.Name = "labelFooterOr";
            this.labelFooterOr.Size = new System.Drawing.Size(100, 13);
            this.labelFooterOr.TabIndex = 7;
            this.labelFooterOr.Text = "or";
            this.labelFooterOr.UseMnemonic = false;
            // 
            // labelFooterFinal
            // 
            this.labelFooterFinal.AutoSize = true;
            this.labelFooterFinal.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelFooterFinal.Location = new System.Drawing.Point(600, 332);
            this.labelFooterFinal.Margin = new System.Windows.Forms.Padding(3, 0, 1, 0);
            this.labelFooterFinal.Name = "labelFooterFinal";
            this.labelFooterFinal.Size = new System.Drawing.Size(94, 13);
            this.labelFooterFinal.TabIndex = 9;
            this.labelFooterFinal.Text = "settings.";
            this.labelFooterFinal.UseMnemonic = false;
            // 
            // linkLabelImportSettings
            // 
            this.linkLabelImportSettings.AccessibleName = "";
            this.linkLabelImportSettings.AccessibleRole = System.Windows.Forms.AccessibleRole.Link;
            this.linkLabelImportSettings.AutoSize = true;
            this.linkLabelImportSettings.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.linkLabelImportSettings.Location = new System.Drawing.Point(70, 332);
            this.linkLabelImportSettings.Name = "linkLabelImportSettings";
            this.linkLabelImportSettings.Size = new System.Drawing.Size(36, 13);
            this.linkLabelImportSettings.TabIndex = 6;
            this.linkLabelImportSettings.TabStop = true;
            this.linkLabelImportSettings.Text = "&Import";
            this.linkLabelImportSettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelImportSettings_LinkClicked);
            // 
            // linkLabelExportSettings
            // 
            this.linkLabelExportSettings.AccessibleName = "";
            this.linkLabelExportSettings.AccessibleRole = System.Windows.Forms.AccessibleRole.Link;
            this.linkLabelExportSettings.AutoSize = true;
            this.linkLabelExportSettings.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.linkLabelExportSettings.Location = new System.Drawing.Point(165, 332);
            this.linkLabelExportSettings.Name = "linkLabelExportSettings";
            this.linkLabelExportSettings.Size = new System.Drawing.Size(37, 13);
            this.linkLabelExportSettings.TabIndex = 8;
            this.linkLabelExportSettings.TabStop = true;
            this.linkLabelExportSettings.Text = "&Export";
            this.linkLabelExportSettings.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelExportSettings_LinkClicked);
            // 
            // groupBoxAdditionalSettings
            // 
            this.groupBoxAdditionalSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxAdditionalSettings.Controls.Add(this.upDownSesExpTime);
            this.groupBoxAdditionalSettings.Controls.Add(this.chkSesExpTime);
            this.groupBoxAdditionalSettings.Controls.Add(this.upDownKeepAlive);
            this.groupBoxAdditionalSettings.Controls.Add(this.chkKeepAlive);
            this.groupBoxAdditionalSettings.Controls.Add(this.chkReconnect);
            this.groupBoxAdditionalSettings.Controls.Add(this.chkCompression);
            this.groupBoxAdditionalSettings.Controls.Add(this.chkUseFips);
            this.groupBoxAdditionalSettings.Controls.Add(this.labelTimeout);
            this.groupBoxAdditionalSettings.Controls.Add(this.upDownTimeout);
            this.groupBoxAdditionalSettings.Location = new System.Drawing.Point(3, 232);
            this.groupBoxAdditionalSettings.Name = "groupBoxAdditionalSettings";
            this.groupBoxAdditionalSettings.Size = new System.Drawing.Size(712, 80);
            this.groupBoxAdditionalSettings.TabIndex = 2;
            this.groupBoxAdditionalSettings.TabStop = false;
            this.groupBoxAdditionalSettings.Text = "Additional Settings";
            // 
            // upDownSesExpTime
            // 
            this.upDownSesExpTime.Enabled = false;
            this.upDownSesExpTime.Location = new System.Drawing.Point(213, 19);
            this.upDownSesExpTime.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
            this.upDownSesExpTime.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.upDownSesExpTime.Name = "upDownSesExpTime";
            this.upDownSesExpTime.Size = new System.Drawing.Size(47, 20);
            this.upDownSesExpTime.TabIndex = 11;
            this.upDownSesExpTime.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.upDownSesExpTime.Visible = false;
            this.upDownSesExpTime.TextChanged += new System.EventHandler(this.upDownSesExpTime_TextChanged);
            // 
            // chkSesExpTime
            // 
            this.chkSesExpTime.AutoSize = true;
            this.chkSesExpTime.Location = new System.Drawing.Point(9, 20);
            this.chkSesExpTime.Name = "chkSesExpTime";
            this.chkSesExpTime.Size = new System.Drawing.Size(186, 17);
            this.chkSesExpTime.TabIndex = 10;
            this.chkSesExpTime.Text = "Session Expiration Time (minutes):";
            this.chkSesExpTime.UseVisualStyleBackColor = true;
            this.chkSesExpTime.Visible = false;
            this.chkSesExpTime.CheckedChanged += new System.EventHandler(this.chkSesExpTime_CheckedChanged);
            // 
            // upDownReconnectInterval
            // 
            this.upDownReconnectInterval.Location = new System.Drawing.Point(480, 18);
            this.upDownReconnectInterval.Maximum = new decimal(new int[] {
            7200,
            0,
            0,
            0});
            this.upDownReconnectInterval.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.upDownReconnectInterval.Name = "upDownReconnectInterval";
            this.upDownReconnectInterval.Size = new System.Drawing.Size(47, 20);
            this.upDownReconnectInterval.TabIndex = 4;
            this.upDownReconnectInterval.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.upDownReconnectInterval.ValueChanged += new System.EventHandler(this.upDownReconnectInterval_ValueChanged);
            // 
            // labelReconnectInterval
            // 
            this.labelReconnectInterval.AutoSize = true;
            this.labelReconnectInterval.Location = new System.Drawing.Point(320, 20);
            this.labelReconnectInterval.Name = "labelReconnectInterval";
            this.labelReconnectInterval.Size = new System.Drawing.Size(150, 13);
            this.labelReconnectInterval.TabIndex = 3;
            this.labelReconnectInterval.Text = "Reconnect &Interval (seconds):";
            // 
            // upDownKeepAlive
            // 
            this.upDownKeepAlive.Location = new System.Drawing.Point(213, 47);
            this.upDownKeepAlive.Maximum = new decimal(new int[] {
            7200,
            0,
            0,
            0});
            this.upDownKeepAlive.Name = "upDownKeepAlive";
            this.upDownKeepAlive.Size = new System.Drawing.Size(47, 20);
            this.upDownKeepAlive.TabIndex = 6;
            this.upDownKeepAlive.Value = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.upDownKeepAlive.ValueChanged += new System.EventHandler(this.upDownKeepAlive_ValueChanged);
            // 
            // chkKeepAlive
            // 
            this.chkKeepAlive.AutoSize = true;
            this.chkKeepAlive.Checked = true;
            this.chkKeepAlive.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkKeepAlive.Location = new System.Drawing.Point(9, 48);
            this.chkKeepAlive.Name = "chkKeepAlive";
            this.chkKeepAlive.Size = new System.Drawing.Size(166, 17);
            this.chkKeepAlive.TabIndex = 5;
            this.chkKeepAlive.Text = "&Keep-alive Interval (seconds):";
            this.chkKeepAlive.UseVisualStyleBackColor = true;
            this.chkKeepAlive.CheckedChanged += new System.EventHandler(this.chkKeepAlive_CheckedChanged);
            // 
            // upDownReconnect
            // 
            this.upDownReconnect.Location = new System.Drawing.Point(213, 18);
            this.upDownReconnect.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            -2147483648});
            this.upDownReconnect.Name = "upDownReconnect";
            this.upDownReconnect.Size = new System.Drawing.Size(47, 20);
            this.upDownReconnect.TabIndex = 2;
            this.upDownReconnect.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.upDownReconnect.ValueChanged += new System.EventHandler(this.upDownReconnect_ValueChanged);
            // 
            // chkReconnect
            // 
            this.chkReconnect.AutoSize = true;
            this.chkReconnect.Checked = true;
            this.chkReconnect.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkReconnect.Location = new System.Drawing.Point(9, 19);
            this.chkReconnect.Name = "chkReconnect";
            this.chkReconnect.Size = new System.Drawing.Size(159, 17);
            this.chkReconnect.TabIndex = 1;
            this.chkReconnect.Text = "Re&connect Attempts (times):";
            this.chkReconnect.UseVisualStyleBackColor = true;
            this.chkReconnect.CheckedChanged += new System.EventHandler(this.chkReconnect_CheckedChanged);
            // 
            // chkCompression
            // 
            this.chkCompression.AutoSize = true;
            this.chkCompression.Location = new System.Drawing.Point(561, 48);
            this.chkCompression.Name = "chkCompression";
            this.chkCompression.Size = new System.Drawing.Size(108, 17);
            this.chkCompression.TabIndex = 9;
            this.chkCompression.Text = "Use Compression";
            this.chkCompression.UseVisualStyleBackColor = true;
            this.chkCompression.CheckedChanged += new System.EventHandler(this.chkCompression_CheckedChanged);
            // 
            // chkUseFips
            // 
            this.chkUseFips.AutoSize = true;
            this.chkUseFips.Location = new System.Drawing.Point(323, 19);
            this.chkUseFips.Name = "chkReconnect";
            this.chkUseFips.Size = new System.Drawing.Size(159, 17);
            this.chkUseFips.TabIndex = 1;
            this.chkUseFips.Text = "Use FIPS Compliant Algorithms";
            this.chkUseFips.UseVisualStyleBackColor = true;
            this.chkUseFips.CheckedChanged += new System.EventHandler(this.chkUseFips_CheckedChanged);
            // 
            // labelTimeout
            // 
            this.labelTimeout.AutoSize = true;
            this.labelTimeout.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelTimeout.Location = new System.Drawing.Point(320, 49);
            this.labelTimeout.Name = "labelTimeout";
            this.labelTimeout.Size = new System.Drawing.Size(97, 13);
            this.labelTimeout.TabIndex = 7;
            this.labelTimeout.Text = "&Timeout (seconds):";
            // 
            // upDownTimeout
            // 
            this.upDownTimeout.Location = new System.Drawing.Point(455, 47);
            this.upDownTimeout.Maximum = new decimal(new int[] {
            999,
            0,
            0,
            0});
            this.upDownTimeout.Name = "upDownTimeout";
            this.upDownTimeout.Size = new System.Drawing.Size(47, 20);
            this.upDownTimeout.TabIndex = 8;
            this.upDownTimeout.Value = new decimal(new int[] {
            60,
            0,
            0,
            0});
            this.upDownTimeout.ValueChanged += new System.EventHandler(this.upDownTimeout_ValueChanged);
            // 
            // groupBoxLogging
            // 
            this.groupBoxLogging.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxLogging.Controls.Add(this.deleteLogDays);
            this.groupBoxLogging.Controls.Add(this.rotateLogDays);
            this.groupBoxLogging.Controls.Add(this.deleteLog);
            this.groupBoxLogging.Controls.Add(this.rotateLog);
            this.groupBoxLogging.Controls.Add(this.txtLogFile);
            this.groupBoxLogging.Controls.Add(this.chkLogToFile);
            this.groupBoxLogging.Controls.Add(this.labelFile);
            this.groupBoxLogging.Controls.Add(this.labelLogMode);
            this.groupBoxLogging.Controls.Add(this.logFileButton);
            this.groupBoxLogging.Controls.Add(this.comboBoxLogMode);
            this.groupBoxLogging.Location = new System.Drawing.Point(3, 7);
            this.groupBoxLogging.Name = "groupBoxLogging";
            this.groupBoxLogging.Size = new System.Drawing.Size(712, 140);
            this.groupBoxLogging.TabIndex = 0;
            this.groupBoxLogging.TabStop = false;
            this.groupBoxLogging.Text = "Logging Options";
            // 
            // deleteLogDays
            // 
            this.deleteLogDays.Enabled = false;
            this.deleteLogDays.Location = new System.Drawing.Point(517, 108);
            this.deleteLogDays.Maximum = new decimal(new int[] {
            365,
            0,
            0,
            0});
            this.deleteLogDays.Name = "deleteLogDays";
            this.deleteLogDays.Size = new System.Drawing.Size(47, 20);
            this.deleteLogDays.TabIndex = 8;
            this.deleteLogDays.ValueChanged += new System.EventHandler(this.deleteLogDays_ValueChanged);
            // 
            // rotateLogDays
            // 
            this.rotateLogDays.Enabled = false;
            this.rotateLogDays.Location = new System.Drawing.Point(213, 108);
            this.rotateLogDays.Maximum = new decimal(new int[] {
            365,
            0,
            0,
            0});
            this.rotateLogDays.Name = "rotateLogDays";
            this.rotateLogDays.Size = new System.Drawing.Size(47, 20);
            this.rotateLogDays.TabIndex = 6;
            this.rotateLogDays.ValueChanged += new System.EventHandler(this.rotateLogDays_ValueChanged);
            // 
            // deleteLog
            // 
            this.deleteLog.AutoSize = true;
            this.deleteLog.Enabled = false;
            this.deleteLog.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.deleteLog.Location = new System.Drawing.Point(323, 109);
            this.deleteLog.Name = "deleteLog";
            this.deleteLog.Size = new System.Drawing.Size(189, 17);
            this.deleteLog.TabIndex = 7;
            this.deleteLog.Text = "Log File Deletion Threshold (days):";
            this.deleteLog.UseVisualStyleBackColor = true;
            this.deleteLog.CheckedChanged += new System.EventHandler(this.deleteLog_CheckedChanged);
            this.deleteLog.EnabledChanged += new System.EventHandler(this.deleteLog_EnabledChanged);
            // 
            // rotateLog
            // 
            this.rotateLog.AutoSize = true;
            this.rotateLog.Enabled = false;
            this.rotateLog.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.rotateLog.Location = new System.Drawing.Point(9, 109);
            this.rotateLog.Name = "rotateLog";
            this.rotateLog.Size = new System.Drawing.Size(178, 17);
            this.rotateLog.TabIndex = 5;
            this.rotateLog.Text = "Log File Rotation Interval (days):";
            this.rotateLog.UseVisualStyleBackColor = true;
            this.rotateLog.CheckedChanged += new System.EventHandler(this.rotateLog_CheckedChanged);
            this.rotateLog.EnabledChanged += new System.EventHandler(this.rotateLog_EnabledChanged);
            // 
            // txtLogFile
            // 
            this.txtLogFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLogFile.BackColor = System.Drawing.SystemColors.Window;
            this.txtLogFile.Location = new System.Drawing.Point(81, 42);
            this.txtLogFile.MaxLength = 255;
            this.txtLogFile.Name = "txtLogFile";
            this.txtLogFile.Size = new System.Drawing.Size(549, 20);
            this.txtLogFile.TabIndex = 2;
            this.txtLogFile.TextChanged += new System.EventHandler(this.txtLogFile_TextChanged);
            // 
            // chkLogToFile
            // 
            this.chkLogToFile.AutoSize = true;
            this.chkLogToFile.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.chkLogToFile.Location = new System.Drawing.Point(9, 19);
            this.chkLogToFile.Name = "chkLogToFile";
            this.chkLogToFile.Size = new System.Drawing.Size(112, 17);
            this.chkLogToFile.TabIndex = 1;
            this.chkLogToFile.Text = "Write Lo&g to a File";
            this.chkLogToFile.UseVisualStyleBackColor = true;
            this.chkLogToFile.CheckedChanged += new System.EventHandler(this.chkLogToFile_CheckedChanged);
            // 
            // labelFile
            // 
            this.labelFile.AutoSize = true;
            this.labelFile.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelFile.Location = new System.Drawing.Point(6, 45);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(26, 13);
            this.labelFile.TabIndex = 1;
            this.labelFile.Text = "&File:";
            // 
            // labelLogMode
            // 
            this.labelLogMode.AutoSize = true;
            this.labelLogMode.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelLogMode.Location = new System.Drawing.Point(6, 75);
            this.labelLogMode.Name = "labelLogMode";
            this.labelLogMode.Size = new System.Drawing.Size(58, 13);
            this.labelLogMode.TabIndex = 4;
            this.labelLogMode.Text = "Log &Mode:";
            // 
            // logFileButton
            // 
            this.logFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.logFileButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.logFileButton.Location = new System.Drawing.Point(636, 40);
            this.logFileButton.Name = "logFileButton";
            this.logFileButton.Size = new System.Drawing.Size(70, 23);
            this.logFileButton.TabIndex = 3;
            this.logFileButton.Text = "&Browse...";
            this.logFileButton.UseVisualStyleBackColor = true;
            this.logFileButton.Click += new System.EventHandler(this.logFileButton_Click);
            // 
            // comboBoxLogMode
            // 
            this.comboBoxLogMode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxLogMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxLogMode.FormattingEnabled = true;
            this.comboBoxLogMode.Location = new System.Drawing.Point(81, 72);
            this.comboBoxLogMode.Name = "comboBoxLogMode";
            this.comboBoxLogMode.Size = new System.Drawing.Size(625, 21);
            this.comboBoxLogMode.TabIndex = 4;
            this.comboBoxLogMode.SelectedIndexChanged += new System.EventHandler(this.comboBoxLogMode_SelectedIndexChanged);
            // 
            // tabDrives
            // 
            this.tabDrives.Controls.Add(this.groupBoxDriveManagement);
            this.tabDrives.Controls.Add(this.labelDriveManagement);
            this.tabDrives.Location = new System.Drawing.Point(4, 22);
            this.tabDrives.Name = "tabDrives";
            this.tabDrives.Padding = new System.Windows.Forms.Padding(3);
            this.tabDrives.Size = new System.Drawing.Size(722, 357);
            this.tabDrives.TabIndex = 0;
            this.tabDrives.Text = "Drives";
            this.tabDrives.UseVisualStyleBackColor = true;
            // 
            // groupBoxDriveManagement
            // 
            this.groupBoxDriveManagement.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxDriveManagement.Controls.Add(this.btnDuplicateDrive);
            this.groupBoxDriveManagement.Controls.Add(this.btnUnmount);
            this.groupBoxDriveManagement.Controls.Add(this.btnMount);
            this.groupBoxDriveManagement.Controls.Add(this.btnEditDrive);
            this.groupBoxDriveManagement.Controls.Add(this.btnDeleteDrive);
            this.groupBoxDriveManagement.Controls.Add(this.btnNewDrive);
            this.groupBoxDriveManagement.Controls.Add(this.btnOpen);
            this.groupBoxDriveManagement.Controls.Add(this.listViewDrives);
            this.groupBoxDriveManagement.Location = new System.Drawing.Point(3, 27);
            this.groupBoxDriveManagement.Name = "groupBoxDriveManagement";
            this.groupBoxDriveManagement.Size = new System.Drawing.Size(710, 328);
            this.groupBoxDriveManagement.TabIndex = 0;
            this.groupBoxDriveManagement.TabStop = false;
            this.groupBoxDriveManagement.Text = "Drive Management";
            // 
            // btnDuplicateDrive
            // 
            this.btnDuplicateDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDuplicateDrive.Enabled = false;
            this.btnDuplicateDrive.Location = new System.Drawing.Point(627, 79);
            this.btnDuplicateDrive.Name = "btnDuplicateDrive";
            this.btnDuplicateDrive.Size = new System.Drawing.Size(76, 24);
            this.btnDuplicateDrive.TabIndex = 3;
            this.btnDuplicateDrive.Text = "Dupli&cate...";
            this.btnDuplicateDrive.UseVisualStyleBackColor = true;
            this.btnDuplicateDrive.Click += new System.EventHandler(this.btnDuplicateDrive_Click);
            // 
            // btnUnmount
            // 
            this.btnUnmount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUnmount.Enabled = false;
            this.btnUnmount.Location = new System.Drawing.Point(627, 168);
            this.btnUnmount.Name = "btnUnmount";
            this.btnUnmount.Size = new System.Drawing.Size(76, 23);
            this.btnUnmount.TabIndex = 8;
            this.btnUnmount.Text = "Unmount";
            this.btnUnmount.UseVisualStyleBackColor = true;
            this.btnUnmount.Click += new System.EventHandler(this.btnUnmount_Click);
            // 
            // btnMount
            // 
            this.btnMount.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnMount.Enabled = false;
            this.btnMount.Location = new System.Drawing.Point(627, 139);
            this.btnMount.Name = "btnMount";
            this.btnMount.Size = new System.Drawing.Size(76, 23);
            this.btnMount.TabIndex = 7;
            this.btnMount.Text = "Mount";
            this.btnMount.UseVisualStyleBackColor = true;
            this.btnMount.Click += new System.EventHandler(this.btnMount_Click);
            // 
            // btnEditDrive
            // 
            this.btnEditDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEditDrive.Enabled = false;
            this.btnEditDrive.Location = new System.Drawing.Point(627, 49);
            this.btnEditDrive.Name = "btnEditDrive";
            this.btnEditDrive.Size = new System.Drawing.Size(76, 24);
            this.btnEditDrive.TabIndex = 2;
            this.btnEditDrive.Text = "&Edit...\r\n";
            this.btnEditDrive.UseVisualStyleBackColor = true;
            this.btnEditDrive.Click += new System.EventHandler(this.btnEditDrive_Click);
            // 
            // btnDeleteDrive
            // 
            this.btnDeleteDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDeleteDrive.Enabled = false;
            this.btnDeleteDrive.Location = new System.Drawing.Point(627, 109);
            this.btnDeleteDrive.Name = "btnDeleteDrive";
            this.btnDeleteDrive.Size = new System.Drawing.Size(76, 24);
            this.btnDeleteDrive.TabIndex = 4;
            this.btnDeleteDrive.Text = "&Delete";
            this.btnDeleteDrive.UseVisualStyleBackColor = true;
            this.btnDeleteDrive.Click += new System.EventHandler(this.btnDeleteDrive_Click);
            // 
            // btnNewDrive
            // 
            this.btnNewDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNewDrive.Location = new System.Drawing.Point(627, 19);
            this.btnNewDrive.Name = "btnNewDrive";
            this.btnNewDrive.Size = new System.Drawing.Size(76, 24);
            this.btnNewDrive.TabIndex = 1;
            this.btnNewDrive.Text = "&New...\r\n";
            this.btnNewDrive.UseVisualStyleBackColor = true;
            this.btnNewDrive.Click += new System.EventHandler(this.btnNewDrive_Click);
            // 
            // btnOpen
            // 
            this.btnOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOpen.Enabled = false;
            this.btnOpen.Location = new System.Drawing.Point(627, 197);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(76, 24);
            this.btnOpen.TabIndex = 9;
            this.btnOpen.Text = "&Open";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
            // 
            // listViewDrives
            // 
            this.listViewDrives.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listViewDrives.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnDriveLetter,
            this.columnRemoteHost,
            this.columnRemoteDir,
            this.columnEnabled,
            this.columnStatus});
            this.listViewDrives.FullRowSelect = true;
            this.listViewDrives.HideSelection = false;
            this.listViewDrives.Location = new System.Drawing.Point(8, 19);
            this.listViewDrives.MultiSelect = false;
            this.listViewDrives.Name = "listViewDrives";
            this.listViewDrives.Size = new System.Drawing.Size(613, 301);
            this.listViewDrives.TabIndex = 0;
            this.listViewDrives.UseCompatibleStateImageBehavior = false;
            this.listViewDrives.View = System.Windows.Forms.View.Details;
            this.listViewDrives.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewDrives_ColumnClick);
            this.listViewDrives.SelectedIndexChanged += new System.EventHandler(this.listViewDrives_SelectedIndexChanged);
            this.listViewDrives.DoubleClick += new System.EventHandler(this.btnEditDrive_Click);
            this.listViewDrives.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listViewDrives_MouseClick);
            // 
            // columnName
            // 
            this.columnName.Text = "Name";
            this.columnName.Width = 90;
            // 
            // columnDriveLetter
            // 
            this.columnDriveLetter.Text = "Drive Letter";
            this.columnDriveLetter.Width = 90;
            // 
            // columnRemoteHost
            // 
            this.columnRemoteHost.Text = "Remote Host";
            this.columnRemoteHost.Width = 110;
            // 
            // columnRemoteDir
            // 
            this.columnRemoteDir.Text = "Remote Directory";
            this.columnRemoteDir.Width = 150;
            // 
            // columnEnabled
            // 
            this.columnEnabled.Text = "Enabled";
            this.columnEnabled.Width = 90;
            // 
            // columnStatus
            // 
            this.columnStatus.Text = "Status";
            this.columnStatus.Width = 75;
            // 
            // labelDriveManagement
            // 
            this.labelDriveManagement.AutoSize = true;
            this.labelDriveManagement.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.labelDriveManagement.Location = new System.Drawing.Point(3, 7);
            this.labelDriveManagement.Name = "labelDriveManagement";
            this.labelDriveManagement.Size = new System.Drawing.Size(559, 13);
            this.labelDriveManagement.TabIndex = 0;
            this.labelDriveManagement.Text = "All configured drives are displayed below. Drives can be added, deleted, edited, enabled, and disabled from this view.";
            // 
            // tabService
            // 
            this.tabService.Controls.Add(this.groupBoxStatus);
            this.tabService.Controls.Add(this.groupBoxService);
            this.tabService.Location = new System.Drawing.Point(4, 22);
            this.tabService.Name = "tabService";
            this.tabService.Padding = new System.Windows.Forms.Padding(3);
            this.tabService.Size = new System.Drawing.Size(722, 357);
            this.tabService.TabIndex = 1;
            this.tabService.Text = "Service";
            this.tabService.UseVisualStyleBackColor = true;
            // 
            // groupBoxStatus
            // 
            this.groupBoxStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxStatus.Controls.Add(this.rtxEvents);
            this.groupBoxStatus.Location = new System.Drawing.Point(3, 64);
            this.groupBoxStatus.Name = "groupBoxStatus";
            this.groupBoxStatus.Size = new System.Drawing.Size(712, 290);
            this.groupBoxStatus.TabIndex = 2;
            this.groupBoxStatus.TabStop = false;
            this.groupBoxStatus.Text = "Status";
            // 
            // rtxEvents
            // 
            this.rtxEvents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtxEvents.BackColor = System.Drawing.SystemColors.Window;
            this.rtxEvents.ContextMenuStrip = this.statusWindowCtxtMenu;
            this.rtxEvents.Location = new System.Drawing.Point(8, 19);
            this.rtxEvents.Name = "rtxEvents";
            this.rtxEvents.ReadOnly = true;
            this.rtxEvents.Size = new System.Drawing.Size(697, 264);
            this.rtxEvents.TabIndex = 0;
            this.rtxEvents.Text = "";
            // 
            // statusWindowCtxtMenu
            // 
            this.statusWindowCtxtMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyStatusMenuItem,
            this.clearStatusMenuItem});
            this.statusWindowCtxtMenu.Name = "statusWindowCtxtMenu";
            this.statusWindowCtxtMenu.Size = new System.Drawing.Size(103, 48);
            // 
            // copyStatusMenuItem
            // 
            this.copyStatusMenuItem.Name = "copyStatusMenuItem";
            this.copyStatusMenuItem.Size = new System.Drawing.Size(102, 22);
            this.copyStatusMenuItem.Text = "&Copy";
            this.copyStatusMenuItem.Click += new System.EventHandler(this.copyStatusMenuItem_Click);
            // 
            // clearStatusMenuItem
            // 
            this.clearStatusMenuItem.Name = "clearStatusMenuItem";
            this.clearStatusMenuItem.Size = new System.Drawing.Size(102, 22);
            this.clearStatusMenuItem.Text = "C&lear";
            this.clearStatusMenuItem.Click += new System.EventHandler(this.clearStatusMenuItem_Click);
            // 
            // groupBoxService
            // 
            this.groupBoxService.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxService.Controls.Add(this.chkRunAsService);
            this.groupBoxService.Location = new System.Drawing.Point(3, 7);
            this.groupBoxService.Name = "groupBoxService";
            this.groupBoxService.Size = new System.Drawing.Size(712, 50);
            this.groupBoxService.TabIndex = 1;
            this.groupBoxService.TabStop = false;
            this.groupBoxService.Text = "Service Environment";
            // 
            // chkRunAsService
            // 
            this.chkRunAsService.AutoSize = true;
            this.chkRunAsService.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.chkRunAsService.Location = new System.Drawing.Point(9, 19);
            this.chkRunAsService.Name = "chkRunAsService";
            this.chkRunAsService.Size = new System.Drawing.Size(155, 17);
            this.chkRunAsService.TabIndex = 1;
            this.chkRunAsService.Text = "R&un as a Windows Service";
            this.chkRunAsService.UseVisualStyleBackColor = true;
            this.chkRunAsService.CheckedChanged += new System.EventHandler(this.chkRunAsService_CheckedChanged);
            // 
            // tcMain
            // 
            this.tcMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tcMain.Controls.Add(this.tabDrives);
            this.tcMain.Controls.Add(this.tabService);
            this.tcMain.Controls.Add(this.tabSettings);
            this.tcMain.Location = new System.Drawing.Point(0, 28);
            this.tcMain.Margin = new System.Windows.Forms.Padding(0);
            this.tcMain.Name = "tcMain";
            this.tcMain.SelectedIndex = 0;
            this.tcMain.Size = new System.Drawing.Size(730, 383);
            this.tcMain.TabIndex = 1;
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.notifyIconMenu;
            this.notifyIcon.Text = "notifyIcon1";
            this.notifyIcon.Visible = true;
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseClick);
            // 
            // notifyIconMenu
            // 
            this.notifyIconMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.toolStripMenuItem1,
            this.helpToolStripMenuItem,
            this.aboutToolStripMenuItem1,
            this.forceSyncToolStripSeparator,
            this.forceSyncToolStripMenuItem,
            this.toolStripMenuItem2,
            this.exitToolStripMenuItem});
            this.notifyIconMenu.Name = "notifyIconMenu";
            this.notifyIconMenu.Size = new System.Drawing.Size(132, 176);
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(131, 22);
            this.openToolStripMenuItem.Text = "&Open";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(131, 22);
            this.startToolStripMenuItem.Text = "&Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Enabled = false;
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(131, 22);
            this.stopToolStripMenuItem.Text = "Sto&p";
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(128, 6);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(131, 22);
            this.helpToolStripMenuItem.Text = "&Help";
            this.helpToolStripMenuItem.Click += new System.EventHandler(this.helpButton_Click);
            // 
            // aboutToolStripMenuItem1
            // 
            this.aboutToolStripMenuItem1.Name = "aboutToolStripMenuItem1";
            this.aboutToolStripMenuItem1.Size = new System.Drawing.Size(131, 22);
            this.aboutToolStripMenuItem1.Text = "&About";
            this.aboutToolStripMenuItem1.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // forceSyncToolStripSeparator
            // 
            this.forceSyncToolStripSeparator.Name = "forceSyncToolStripSeparator";
            this.forceSyncToolStripSeparator.Size = new System.Drawing.Size(128, 6);
            this.forceSyncToolStripSeparator.Visible = false;
            // 
            // forceSyncToolStripMenuItem
            // 
            this.forceSyncToolStripMenuItem.Name = "forceSyncToolStripMenuItem";
            this.forceSyncToolStripMenuItem.Size = new System.Drawing.Size(131, 22);
            this.forceSyncToolStripMenuItem.Text = "Force Sync";
            this.forceSyncToolStripMenuItem.Visible = false;
            this.forceSyncToolStripMenuItem.Click += new System.EventHandler(this.forceSyncToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(128, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(131, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblStatus,
            this.lblCacheStatus,
            this.lblUpload,
            this.lblUploadSuffix,
            this.lblDownload,
            this.lblDownloadSuffix,
            this.lblConflict,
            this.lblSpring,
            this.lblVersion});
            this.statusStrip.Location = new System.Drawing.Point(0, 410);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(728, 22);
            this.statusStrip.TabIndex = 4;
            this.statusStrip.Text = "statusStrip";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = false;
            this.lblStatus.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.lblStatus.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(100, 17);
            this.lblStatus.Text = "Status: Stopped";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblCacheStatus
            // 
            this.lblCacheStatus.AutoSize = true;
            this.lblCacheStatus.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.lblCacheStatus.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.lblCacheStatus.Name = "lblCacheStatus";
            this.lblCacheStatus.Size = new System.Drawing.Size(100, 17);
            this.lblCacheStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblCacheStatus.Visible = false;
            // 
            // lblUpload
            // 
            this.lblUpload.AutoSize = false;
            this.lblUpload.Image = nsoftware.core.Properties.Resources.UL_inactive;
            this.lblUpload.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblUpload.Name = "lblUpload";
            this.lblUpload.Size = new System.Drawing.Size(45, 17);
            this.lblUpload.Text = "0";
            this.lblUpload.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblUpload.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // lblUploadSuffix
            // 
            this.lblUploadSuffix.AutoSize = false;
            this.lblUploadSuffix.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.lblUploadSuffix.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.lblUploadSuffix.Name = "lblUploadSuffix";
            this.lblUploadSuffix.Size = new System.Drawing.Size(35, 17);
            this.lblUploadSuffix.Text = "B/s";
            this.lblUploadSuffix.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblDownload
            // 
            this.lblDownload.AutoSize = false;
            this.lblDownload.Image = nsoftware.core.Properties.Resources.DL_inactive;
            this.lblDownload.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblDownload.Name = "lblDownload";
            this.lblDownload.Size = new System.Drawing.Size(45, 17);
            this.lblDownload.Text = "0";
            this.lblDownload.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblDownload.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // lblDownloadSuffix
            // 
            this.lblDownloadSuffix.AutoSize = false;
            this.lblDownloadSuffix.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.lblDownloadSuffix.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            this.lblDownloadSuffix.Name = "lblDownloadSuffix";
            this.lblDownloadSuffix.Size = new System.Drawing.Size(35, 17);
            this.lblDownloadSuffix.Text = "B/s";
            this.lblDownloadSuffix.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblConflict
            // 
            this.lblConflict.IsLink = true;
            this.lblConflict.Name = "lblConflict";
            this.lblConflict.Size = new System.Drawing.Size(0, 17);
            this.lblConflict.Visible = false;
            this.lblConflict.Click += new System.EventHandler(this.lblConflict_Click);
            // 
            // lblSpring
            // 
            this.lblSpring.Spring = true;
            this.lblSpring.Text = string.Empty;
            this.lblSpring.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.lblSpring.BorderStyle = System.Windows.Forms.Border3DStyle.Etched;
            // 
            // lblVersion
            // 
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(100, 17);
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // driveListMenu
            // 
            this.driveListMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.editToolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.enableToolStripMenuItem,
            this.disableToolStripMenuItem,
            this.openToolStripMenuItem1,
            this.mountToolStripMenuItem,
            this.unmountToolStripMenuItem});
            this.driveListMenu.Name = "driveListMenu";
            this.driveListMenu.Size = new System.Drawing.Size(126, 158);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new System.Drawing.Size(125, 22);
            this.editToolStripMenuItem.Text = "Edit ...";
            this.editToolStripMenuItem.Click += new System.EventHandler(this.editToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(125, 22);
            this.deleteToolStripMenuItem.Text = "Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // enableToolStripMenuItem
            // 
            this.enableToolStripMenuItem.Name = "enableToolStripMenuItem";
            this.enableToolStripMenuItem.Size = new System.Drawing.Size(125, 22);
            this.enableToolStripMenuItem.Text = "Enable";
            this.enableToolStripMenuItem.Click += new System.EventHandler(this.enableToolStripMenuItem_Click);
            // 
            // disableToolStripMenuItem
            // 
            this.disableToolStripMenuItem.Name = "disableToolStripMenuItem";
            this.disableToolStripMenuItem.Size = new System.Drawing.Size(125, 22);
            this.disableToolStripMenuItem.Text = "Disable";
            this.disableToolStripMenuItem.Click += new System.EventHandler(this.disableToolStripMenuItem_Click);
            // 
            // openToolStripMenuItem1
            // 
            this.openToolStripMenuItem1.Enabled = false;
            this.openToolStripMenuItem1.Name = "openToolStripMenuItem1";
            this.openToolStripMenuItem1.Size = new System.Drawing.Size(125, 22);
            this.openToolStripMenuItem1.Text = "Open";
            this.openToolStripMenuItem1.Click += new System.EventHandler(this.openToolStripMenuItem1_Click);
            // 
            // mountToolStripMenuItem
            // 
            this.mountToolStripMenuItem.Enabled = false;
            this.mountToolStripMenuItem.Name = "mountToolStripMenuItem";
            this.mountToolStripMenuItem.Size = new System.Drawing.Size(125, 22);
            this.mountToolStripMenuItem.Text = "Mount";
            this.mountToolStripMenuItem.Click += new System.EventHandler(this.mountToolStripMenuItem_Click);
            // 
            // unmountToolStripMenuItem
            // 
            this.unmountToolStripMenuItem.Enabled = false;
            this.unmountToolStripMenuItem.Name = "unmountToolStripMenuItem";
            this.unmountToolStripMenuItem.Size = new System.Drawing.Size(125, 22);
            this.unmountToolStripMenuItem.Text = "Unmount";
            this.unmountToolStripMenuItem.Click += new System.EventHandler(this.unmountToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(728, 432);
            this.Controls.Add(this.tcMain);
            this.Controls.Add(this.toolStripMain);
            this.Controls.Add(this.statusStrip);
            this.MinimumSize = new System.Drawing.Size(744, 471);
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.toolStripMain.ResumeLayout(false);
            this.toolStripMain.PerformLayout();
            this.tabSettings.ResumeLayout(false);
            this.tabSettings.PerformLayout();
            this.groupBoxProxy.ResumeLayout(false);
            this.groupBoxProxy.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.upDownProxyPort)).EndInit();
            this.groupBoxAdditionalSettings.ResumeLayout(false);
            this.groupBoxAdditionalSettings.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.upDownSesExpTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownReconnectInterval)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownKeepAlive)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownReconnect)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.upDownTimeout)).EndInit();
            this.groupBoxLogging.ResumeLayout(false);
            this.groupBoxLogging.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.deleteLogDays)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rotateLogDays)).EndInit();
            this.tabDrives.ResumeLayout(false);
            this.tabDrives.PerformLayout();
            this.groupBoxDriveManagement.ResumeLayout(false);
            this.tabService.ResumeLayout(false);
            this.groupBoxStatus.ResumeLayout(false);
            this.statusWindowCtxtMenu.ResumeLayout(false);
            this.groupBoxService.ResumeLayout(false);
            this.groupBoxService.PerformLayout();
            this.tcMain.ResumeLayout(false);
            this.notifyIconMenu.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.driveListMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer
    }
}
