using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // The main window's jobs, run under Xvfb by clicking its own controls; the modal dialogs they
    // open (message boxes, the drive editor, file dialogs) are answered by DialogDriver.
    [Collection("process-wide program state")]
    public class MainWindowTests : ScratchSettings
    {
        [Fact]
        public void NewDriveIsSavedAndDeleteRemovesIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (DialogDriver dialogs = new DialogDriver())
            using (MainForm form = OpenMainWindow())
            {
                dialogs.Editors.Enqueue(editor =>
                {
                    Set(editor, "txtName", "work");
                    Set(editor, "txtHost", "127.0.0.1");
                    ((NumericUpDown)Find(editor, "upDownPort")).Value = 2222;
                    Set(editor, "txtUser", "tester");
                    Set(editor, "txtPassword", "s3cret pass");
                    Set(editor, "txtRemoteFolder", "/srv/data");
                    ((RadioButton)Find(editor, "radioFolder")).Checked = true;
                    Set(editor, "txtFolder", folder);
                    ((Button)Find(editor, "btnOK")).PerformClick();
                });
                dialogs.Answer = text => DialogResult.No; // not "connect now"
                Click(form, "btnNewDrive");
                Assert.Equal(new[] { Text("TXT_ConnectNowConfirm") }, dialogs.Messages.ToArray());

                AppSettings saved = LoadSettings();
                ConnectionProfile drive = Assert.Single(saved.Drives);
                Assert.Equal("work", drive.Name);
                Assert.Equal("127.0.0.1", drive.Host);
                Assert.Equal(2222, drive.Port);
                Assert.Equal("tester", drive.Username);
                Assert.Equal("s3cret pass", saved.EncryptValue("Password", drive.Password));
                Assert.Equal("/srv/data", drive.RemoteRoot);
                Assert.Equal(AppSettings.DriveType_Folder, drive.DriveType);
                Assert.Equal(folder, drive.MountPoint);
                Assert.True(drive.Enabled);
                Assert.Single(Field<ListView>(form, "listViewDrives").Items);

                dialogs.Messages.Clear();
                dialogs.Answer = text => DialogResult.Yes;
                Field<ListView>(form, "listViewDrives").Items[0].Selected = true;
                Click(form, "btnDeleteDrive");
                Assert.Equal(new[] { string.Format(Text("TXT_DeleteDriveConfirm"), "work") }, dialogs.Messages.ToArray());
                Assert.Empty(LoadSettings().Drives);
                Assert.Empty(Field<ListView>(form, "listViewDrives").Items);
                Exit(form, dialogs);
            }
        }

        [Fact]
        public void EditorRefusesTheNameOfAnotherDriveButKeepsItsOwn()
        {
            SaveDrives("work", "home");
            using (DialogDriver dialogs = new DialogDriver())
            using (MainForm form = OpenMainWindow())
            {
                // a new drive named like an existing one, in other case
                dialogs.Editors.Enqueue(editor =>
                {
                    Set(editor, "txtName", "WORK");
                    Set(editor, "txtHost", "127.0.0.1");
                    ((Button)Find(editor, "btnOK")).PerformClick();
                });
                dialogs.Editors.Enqueue(editor => ((Button)Find(editor, "btnCancel")).PerformClick());
                Click(form, "btnNewDrive");
                Assert.Equal(new[] { string.Format(Text("TXT_DriveNameExists"), "WORK") }, dialogs.Messages.ToArray());
                Assert.Equal(2, LoadSettings().Drives.Count);

                // renaming "home" to "work" is refused; keeping "home" is accepted
                ListView list = Field<ListView>(form, "listViewDrives");
                ListViewItem home = list.Items[0].Text == "home" ? list.Items[0] : list.Items[1];
                list.SelectedIndices.Clear();
                home.Selected = true;
                dialogs.Messages.Clear();
                dialogs.Editors.Enqueue(editor =>
                {
                    Set(editor, "txtName", "work");
                    ((Button)Find(editor, "btnOK")).PerformClick();
                });
                dialogs.Editors.Enqueue(editor =>
                {
                    Set(editor, "txtName", "home");
                    Set(editor, "txtHost", "example.test");
                    ((Button)Find(editor, "btnOK")).PerformClick();
                });
                Click(form, "btnEditDrive");
                Assert.Equal(new[] { string.Format(Text("TXT_DriveNameExists"), "work") }, dialogs.Messages.ToArray());
                Assert.Equal("example.test", ((ConnectionProfile)home.Tag).Host);
                Assert.True(Field<ToolStripButton>(form, "btnSaveChanges").Enabled);
                Exit(form, dialogs, DialogResult.No);
            }
        }

        [Fact]
        public void SaveWithLogToFileAndNoFileNameShowsLogFileEmpty()
        {
            using (DialogDriver dialogs = new DialogDriver())
            using (MainForm form = OpenMainWindow())
            {
                Field<CheckBox>(form, "chkLogToFile").Checked = true;
                Field<TextBox>(form, "txtLogFile").Text = "";
                dialogs.Answer = text => DialogResult.OK;
                Click(form, "btnSaveChanges");
                Assert.Equal(new[] { Text("TXT_LogFileEmpty") }, dialogs.Messages.ToArray());
                Assert.False(LoadSettings().LogToFile);
                Exit(form, dialogs, DialogResult.No);
            }
        }

        [Fact]
        public void ChineseRelabelsTheWindow()
        {
            using (DialogDriver dialogs = new DialogDriver())
            using (MainForm form = OpenMainWindow())
            {
                Assert.Equal("&Start", Field<ToolStripButton>(form, "btnStart").Text);
                Field<ToolStripMenuItem>(form, "menuItemChinese").PerformClick();
                Assert.Equal("启动(&S)", Field<ToolStripButton>(form, "btnStart").Text);
                Assert.Equal("驱动器", Field<TabPage>(form, "tabDrives").Text);
                Assert.Equal("名称", Field<ListView>(form, "listViewDrives").Columns[0].Text);
                Assert.Equal("驱动器映射", RegistryHelper.AppTitle);
                Field<ToolStripMenuItem>(form, "menuItemEnglish").PerformClick();
                Assert.Equal("&Start", Field<ToolStripButton>(form, "btnStart").Text);
                Exit(form, dialogs, DialogResult.No);
            }
        }

        [Fact]
        public void ExportWritesTheIniFileAndImportReadsItBack()
        {
            SaveDrives("work");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                using (DialogDriver dialogs = new DialogDriver())
                using (MainForm form = OpenMainWindow())
                {
                    dialogs.FilePath = file;
                    dialogs.Answer = text => text == Text("TXT_ExportSettingsPrompt") ? DialogResult.Yes : DialogResult.OK;
                    ClickLink(form, "linkLabelExportSettings");
                    Assert.Equal(new[] { Text("TXT_ExportSettingsPrompt"), Text("TXT_ExportSettingsSuccess") }, dialogs.Messages.ToArray());
                    Assert.Contains("work", File.ReadAllText(file));

                    RegistryHelper.DeleteKey(RegistryHelper.GetBaseKey());
                    Assert.Empty(LoadSettings().Drives);
                    dialogs.Messages.Clear();
                    dialogs.Answer = text => DialogResult.OK;
                    ClickLink(form, "linkLabelImportSettings");
                    Assert.Equal(new[] { Text("TXT_ImportSettingsAskForConfirm"), Text("TXT_ImportSettingsSuccess") }, dialogs.Messages.ToArray());
                    ConnectionProfile drive = Assert.Single(LoadSettings().Drives);
                    Assert.Equal("work", drive.Name);
                    Assert.Equal("127.0.0.1", drive.Host);
                    Exit(form, dialogs, DialogResult.No);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void StartStopsAtTheMissingLicence()
        {
            SaveDrives("work");
            // the driver installed as /installdriver does it, so that Start gets past the driver check
            string cab = Path.GetTempFileName();
            new App.Certificates.VirtualDriveComponent(ByteUtil.ToText(RegistryHelper.RuntimeKey)).CopyDriveData(cab, AppConstants.ProductIdentifier, "", 65538, 2);
            File.Delete(cab);
            using (DialogDriver dialogs = new DialogDriver())
            using (MainForm form = OpenMainWindow())
            {
                dialogs.Answer = text => DialogResult.OK;
                Click(form, "btnStart");
                string message = Assert.Single(dialogs.Messages);
                Assert.StartsWith("No valid license was found", message);
                Assert.Empty(Field<IList>(form, "sessions"));
                Assert.True(Field<ToolStripButton>(form, "btnStart").Enabled);
                Exit(form, dialogs);
            }
        }

        private static string Text(string key)
        {
            return LanguageLoader.Languages[key].Replace("\r\n", "\n");
        }

        private static AppSettings LoadSettings()
        {
            AppSettings settings = new AppSettings();
            settings.LoadSettings();
            return settings;
        }

        private static void SaveDrives(params string[] names)
        {
            AppSettings settings = new AppSettings();
            foreach (string name in names)
            {
                ConnectionProfile drive = new ConnectionProfile(Certificates.ProtocolType2.SFTP);
                drive.Name = name;
                drive.Host = "127.0.0.1";
                settings.Drives.Add(drive);
            }
            settings.WriteSettings(true);
        }

        private static MainForm OpenMainWindow()
        {
            MainForm form = new MainForm(new Dictionary<string, object>());
            // its timer is no component of the form; stopped with it, also when a test fails
            form.Disposed += (sender, e) => Field<Timer>(form, "refreshTimer").Dispose();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Exit, as the toolbar's Exit does it: confirmed, then closed.
        /// </summary>
        private static void Exit(MainForm form, DialogDriver dialogs, DialogResult unsaved = DialogResult.Yes)
        {
            dialogs.Answer = text => text == Text("TXT_UnsavedChangesConfirm") ? unsaved : DialogResult.Yes;
            Click(form, "btnExit");
            Assert.True(form.IsDisposed);
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static void Click(MainForm form, string button)
        {
            object control = form.GetType().GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            if (control is ToolStripItem)
                ((ToolStripItem)control).PerformClick();
            else
                ((Button)control).PerformClick();
            Application.DoEvents();
        }

        private static void ClickLink(MainForm form, string name)
        {
            LinkLabel link = Field<LinkLabel>(form, name);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            Application.DoEvents();
        }

        private static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        private static void Set(Form form, string name, string text)
        {
            Find(form, name).Text = text;
        }
    }

    /// <summary>
    /// Answers the modal dialog on top, from a timer on the UI thread: message boxes (their text is
    /// recorded) with Answer, each drive editor shown with the next queued action, and a file
    /// dialog with FilePath. After a minute it cancels whatever is open so that a test fails rather
    /// than hangs.
    /// </summary>
    internal sealed class DialogDriver : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly Timer timer = new Timer();
        private readonly DateTime deadline = DateTime.Now.AddMinutes(1);
        private Form pending;
        private DateTime fileDialogSeen;

        public readonly List<string> Messages = new List<string>();
        public readonly Queue<Action<DriveEditorForm>> Editors = new Queue<Action<DriveEditorForm>>();
        public Func<string, DialogResult> Answer = text => DialogResult.Cancel;
        public string FilePath;

        public DialogDriver()
        {
            timer.Interval = 100;
            timer.Tick += OnTick;
            timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            Form top = null;
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                if (form.Modal)
                    top = form;
            }
            if (top == null || top == pending)
                return;
            if (DateTime.Now > deadline)
            {
                top.DialogResult = DialogResult.Cancel;
                return;
            }
            // The action runs from the form's message queue rather than inside this tick, so that a
            // dialog it opens is answered by the next tick.
            Action action = null;
            if (top.GetType().Name == "MessageBoxForm")
            {
                string text = ((string)top.GetType().GetField("msgbox_text", Private).GetValue(top)).Replace("\r\n", "\n");
                Messages.Add(text);
                DialogResult answer = Answer(text);
                action = () => top.DialogResult = answer;
            }
            else if (top is DriveEditorForm && Editors.Count > 0)
            {
                Action<DriveEditorForm> edit = Editors.Dequeue();
                action = () => edit((DriveEditorForm)top);
            }
            else if (top.GetType().Name == "DialogForm" && FilePath != null)
            {
                // Mono's file dialog lists the folder on another thread first.
                if (fileDialogSeen == default(DateTime))
                    fileDialogSeen = DateTime.Now;
                if ((DateTime.Now - fileDialogSeen).TotalSeconds < 1)
                    return;
                fileDialogSeen = default(DateTime);
                FileDialog dialog = (FileDialog)top.GetType().GetField("owner", Private).GetValue(top);
                action = () =>
                {
                    // The dialog opens in the folder Mono remembers in ~/.mono/mwf_config (the
                    // program's C:/ is no folder here), maybe a Desktop that does not exist, where
                    // it refuses every name; so it goes to the file's folder first, as a user would.
                    object view = typeof(FileDialog).GetField("mwfFileView", Private).GetValue(dialog);
                    view.GetType().GetMethod("ChangeDirectory", new[] { typeof(object), typeof(string) }).Invoke(view, new object[] { null, Path.GetDirectoryName(FilePath) });
                    ((Control)typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(dialog)).Text = FilePath;
                    ((Button)typeof(FileDialog).GetField("openSaveButton", Private).GetValue(dialog)).PerformClick();
                };
            }
            if (action == null)
                return;
            pending = top;
            top.BeginInvoke((MethodInvoker)(() =>
            {
                pending = null;
                action();
            }));
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
