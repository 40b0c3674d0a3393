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
    // A new drive with key login, from the main window: the drive editor's "Browse" for the key opens
    // the key selector on its key file tab, a key file (ssh-keygen's, tests/sshd/start.sh) is typed
    // in and OK pressed, and the drive is saved with that file, its password and the store type the
    // selector found.
    [Collection("process-wide program state")]
    public class KeySelectorTests : ScratchSettings
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private bool exiting;
        [Fact]
        public void KeyFileChosenInTheSelectorIsSavedAsTheDrivesKey()
        {
            string key = "/tmp/security-sshd/keys/id_ecdsa_pem";
            if (!File.Exists(key))
                TestServer.Start();

            // the UI's control channel on a free port rather than the fixed default
            AppSettings start = new AppSettings();
            start.LogPort = 0;
            start.WriteSettings(true);

            using (Timer timer = new Timer())
            using (MainForm form = new MainForm(new Dictionary<string, object>()))
            {
                form.Show();
                Application.DoEvents();
                // Answers the modal dialog on top from the message queue: the editor and the
                // selector once each, message boxes ("connect now?", "exit?") with No and Yes.
                string tab = null;
                bool edited = false;
                Form pending = null;
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    Form top = null;
                    foreach (Form open in new ArrayList(Application.OpenForms))
                        if (open.Modal && open.Visible)
                            top = open;
                    if (top == null || top == pending)
                        return;
                    pending = top;
                    top.BeginInvoke((MethodInvoker)(() =>
                    {
                        pending = null;
                        if (top is App.Crypto.Support.CertificateSelectorForm && tab == null)
                        {
                            tab = Field<TabControl>(top, "MainTabControl").SelectedTab == Field<TabPage>(top, "KeyFileTab") ? "key file" : "other";
                            Field<TextBox>(top, "KeyFileTextBox").Text = key;
                            Field<TextBox>(top, "KeyFilePasswordTextBox").Text = "secret";
                            Field<Button>(top, "OkButton").PerformClick();
                        }
                        else if (top is DriveEditorForm && !edited)
                        {
                            edited = true;
                            Find(top, "txtName").Text = "keyed";
                            Find(top, "txtHost").Text = "127.0.0.1";
                            Find(top, "txtUser").Text = "sftptest";
                            ((ComboBox)Find(top, "comboLogin")).SelectedIndex = 1;
                            ((Button)Find(top, "btnKey")).PerformClick();
                            ((Button)Find(top, "btnOK")).PerformClick();
                        }
                        else
                            top.DialogResult = exiting ? DialogResult.Yes : DialogResult.No;
                    }));
                };
                timer.Start();
                Field<Button>(form, "btnNewDrive").PerformClick();
                Application.DoEvents();

                Assert.Equal("key file", tab);
                AppSettings saved = new AppSettings();
                saved.LoadSettings();
                ConnectionProfile drive = Assert.Single(saved.Drives);
                Assert.Equal(AppSettings.AuthType_PublicKey, drive.AuthType);
                Assert.Equal(key, drive.CertStore);
                Assert.Equal(6, drive.CertStoreType); // the PEM key file the selector recognised
                Assert.Equal("secret", saved.EncryptValue("CertStorePassword", drive.CertStorePassword));

                exiting = true;
                Field<ToolStripItem>(form, "btnExit").PerformClick();
                Field<Timer>(form, "refreshTimer").Dispose();
            }
        }

        private static Control Find(Form form, string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        private static T Field<T>(object target, string name)
        {
            Type type = target.GetType();
            FieldInfo field = null;
            for (; field == null && type != null; type = type.BaseType)
                field = type.GetField(name, Private);
            return (T)field.GetValue(target);
        }
    }
}
