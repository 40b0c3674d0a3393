using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sftp
{
    /// <summary>
    /// A dialog that edits one drive. MainForm opens one for a new drive, an edit or a duplicate,
    /// and takes the edited copy from GetDrive on OK.
    /// </summary>
    public abstract class DriveEditor : Form
    {
        /// <summary>
        /// Asked on OK before the edit is accepted; false keeps the dialog open. MainForm sets it
        /// for a mounted drive, to unmount it first.
        /// </summary>
        public Func<bool> ConfirmEdit { get; set; }

        public abstract ConnectionProfile GetDrive();

        /// <summary>
        /// The host key accepted while editing, or empty when none was.
        /// </summary>
        public abstract string GetHostKey();
    }

    /// <summary>
    /// The editor of an SFTP drive: name, host, port, user, login type (AppSettings.AuthType_*, in
    /// their order) with the password and the private key or certificate it needs, remote folder,
    /// mount point (a drive letter or a folder) and enabled.
    /// </summary>
    public class DriveEditorForm : DriveEditor
    {
        private const string LastAvailable = "Last available";

        private AppSettings settings;
        private ConnectionProfile drive;
        private string originalName;
        private int certStoreType;
        private string certSubject;
        private string certStorePassword;

        private TextBox txtName = new TextBox();
        private TextBox txtHost = new TextBox();
        private NumericUpDown upDownPort = new NumericUpDown();
        private TextBox txtUser = new TextBox();
        private ComboBox comboLogin = new ComboBox();
        private TextBox txtPassword = new TextBox();
        private TextBox txtKey = new TextBox();
        private Button btnKey = new Button();
        private TextBox txtRemoteFolder = new TextBox();
        private GroupBox groupMount = new GroupBox();
        private RadioButton radioLetter = new RadioButton();
        private ComboBox comboLetter = new ComboBox();
        private RadioButton radioFolder = new RadioButton();
        private TextBox txtFolder = new TextBox();
        private Button btnFolder = new Button();
        private CheckBox chkEnabled = new CheckBox();
        private Button btnOK = new Button();
        private Button btnCancel = new Button();

        /// <summary>
        /// Edits a copy of drive, or a new SFTP drive when drive is null.
        /// </summary>
        public DriveEditorForm(AppSettings settings, ConnectionProfile drive)
        {
            this.settings = settings;
            this.drive = drive != null ? (ConnectionProfile)drive.Clone() : new ConnectionProfile(AppConstants.Transport);
            // A drive that is already in the settings may keep its own name; a duplicate may not.
            originalName = drive != null && settings.Drives.Contains(drive) ? drive.Name : null;

            InitializeComponent();
            ShowDrive();
        }

        public override ConnectionProfile GetDrive()
        {
            return drive;
        }

        public override string GetHostKey()
        {
            // The editor does not connect, so it accepts no key; Start asks for it.
            return "";
        }

        /// <summary>
        /// The text of the mount point in the drive list: "Z:" for a drive letter given in any of
        /// its forms, anything else as it is.
        /// </summary>
        public static string FormatMountPoint(string mountPoint)
        {
            string s = mountPoint.TrimEnd('\\');
            if (s.Length == 1 || (s.Length == 2 && s[1] == ':'))
                return char.ToUpperInvariant(s[0]) + ":";
            return mountPoint;
        }

        private void ShowDrive()
        {
            txtName.Text = drive.Name;
            txtHost.Text = drive.Host;
            upDownPort.Value = Math.Max(upDownPort.Minimum, Math.Min(upDownPort.Maximum, drive.Port));
            txtUser.Text = drive.Username;
            comboLogin.SelectedIndex = drive.AuthType;
            // The password box holds the key's password for a public-key login, else the login password.
            certStorePassword = settings.EncryptValue("CertStorePassword", drive.CertStorePassword);
            txtPassword.Text = drive.AuthType == AppSettings.AuthType_PublicKey ? certStorePassword : settings.EncryptValue("Password", drive.Password);
            certStoreType = drive.CertStoreType;
            certSubject = drive.CertSubject;
            txtKey.Text = drive.CertStore;
            txtRemoteFolder.Text = drive.RemoteRootType == AppSettings.ROOT_TYPE_USERS_HOME ? "~" : drive.RemoteRoot;

            foreach (string used in nsoftware.core.Win32.GetUsedDriveLetters())
                comboLetter.Items.Remove(FormatMountPoint(used));
            bool folder = drive.DriveType == AppSettings.DriveType_Folder;
            radioFolder.Checked = folder;
            radioLetter.Checked = !folder;
            // a duplicate's placeholder "Last available" is no folder: the copy needs a folder of its own
            if (folder)
                txtFolder.Text = drive.MountPoint == LastAvailable ? "" : drive.MountPoint;
            else if (!string.IsNullOrEmpty(drive.MountPoint) && drive.MountPoint != LastAvailable)
            {
                string letter = FormatMountPoint(drive.MountPoint);
                if (!comboLetter.Items.Contains(letter))
                    comboLetter.Items.Add(letter);
                comboLetter.SelectedItem = letter;
            }
            if (comboLetter.SelectedIndex < 0)
                comboLetter.SelectedIndex = 0;
            chkEnabled.Checked = drive.Enabled;
            UpdateControls(null, EventArgs.Empty);
            txtKey.TextChanged += txtKey_TextChanged;
        }

        private void UpdateControls(object sender, EventArgs e)
        {
            int login = comboLogin.SelectedIndex;
            txtKey.Enabled = login == AppSettings.AuthType_PublicKey || login == AppSettings.AuthType_Multifactor;
            // A security-key login's key is chosen in the security-key dialog, through the same button.
            btnKey.Enabled = txtKey.Enabled || login == AppSettings.AuthType_SecurityToken;
            txtPassword.Enabled = login != AppSettings.AuthType_Pageant && login != AppSettings.AuthType_SecurityToken;
            comboLetter.Enabled = radioLetter.Checked;
            txtFolder.Enabled = btnFolder.Enabled = radioFolder.Checked;
        }

        private bool Refuse(Control control, string text)
        {
            MessageBox.Show(this, text, RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            control.Focus();
            return false;
        }

        private bool CheckFields()
        {
            string name = txtName.Text.Trim();
            if (name.Length == 0)
                return Refuse(txtName, LanguageLoader.Languages["TXT_DriveNameEmpty"]);
            if (settings.HasDriveNamed(name, originalName))
                return Refuse(txtName, string.Format(LanguageLoader.Languages["TXT_DriveNameExists"], name));
            if (txtHost.Text.Trim().Length == 0)
                return Refuse(txtHost, LanguageLoader.Languages["TXT_HostEmpty"]);
            if (txtKey.Enabled && txtKey.Text.Trim().Length == 0)
                return Refuse(txtKey, LanguageLoader.Languages["TXT_PrivateKeyEmpty"]);
            if (radioFolder.Checked && txtFolder.Text.Trim().Length == 0)
                return Refuse(txtFolder, LanguageLoader.Languages["TXT_MountFolderEmpty"]);
            return true;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (!CheckFields())
                return;
            if (ConfirmEdit != null && !ConfirmEdit())
                return;

            drive.Name = txtName.Text.Trim();
            if (originalName == null)    // a new or duplicated drive caches in a folder of its own
                drive.CacheDirectory = System.IO.Path.Combine(ConnectionProfile.GetDefaultCacheRoot(), drive.Name);
            drive.Host = txtHost.Text.Trim();
            drive.Port = (int)upDownPort.Value;
            drive.Username = txtUser.Text;
            drive.AuthType = comboLogin.SelectedIndex;
            bool publicKey = drive.AuthType == AppSettings.AuthType_PublicKey;
            if (txtKey.Enabled)
            {
                drive.CertStoreType = certStoreType;
                drive.CertStore = txtKey.Text.Trim();
                drive.CertSubject = certSubject;
                drive.CertStorePassword = settings.DecryptValue("CertStorePassword", publicKey ? txtPassword.Text : certStorePassword);
            }
            if (txtPassword.Enabled && !publicKey)
                drive.Password = settings.DecryptValue("Password", txtPassword.Text);

            // The same reading of the remote folder as the settings import: "~" is the user's
            // home, "~/..." a folder under it, anything else a path from the server's root.
            string root = txtRemoteFolder.Text.Trim();
            drive.RemoteRoot = root;
            drive.RemoteRootType = root == "~" ? AppSettings.ROOT_TYPE_USERS_HOME : root.StartsWith("~") ? AppSettings.ROOT_TYPE_SPECIFIED_FOLDER : AppSettings.ROOT_TYPE_SERVER_ROOT;

            if (radioFolder.Checked)
            {
                drive.DriveType = AppSettings.DriveType_Folder;
                drive.MountPoint = txtFolder.Text.Trim();
            }
            else
            {
                if (drive.DriveType == AppSettings.DriveType_Folder)
                    drive.DriveType = AppSettings.DriveType_Network;
                drive.MountPoint = comboLetter.SelectedIndex <= 0 ? LastAvailable : (string)comboLetter.SelectedItem;
            }
            drive.Enabled = chkEnabled.Checked;

            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// A key typed in by hand is a key file of any format (store type 99, any subject).
        /// </summary>
        private void txtKey_TextChanged(object sender, EventArgs e)
        {
            certStoreType = 99;
            certSubject = "*";
        }

        /// <summary>
        /// The selector shows the chosen key to subclasses only.
        /// </summary>
        private class KeySelector : App.Crypto.Support.CertificateSelectorForm
        {
            public KeySelector() : base(true)
            {
            }

            public CertificateHandle2 Key
            {
                get { return CurrentKey; }
            }
        }

        /// <summary>
        /// Opens the private key selector, or for a security-key login the security-key dialog.
        /// </summary>
        private void btnKey_Click(object sender, EventArgs e)
        {
            if (comboLogin.SelectedIndex == AppSettings.AuthType_SecurityToken)
            {
                SecurityKeyForm.EditDrive(this, settings, drive);
                return;
            }
            using (KeySelector dialog = new KeySelector())
            {
                dialog.SelectKeyFileTab();
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Key != null)
                {
                    CertificateHandle2 key = dialog.Key;
                    txtKey.Text = App.Crypto.Support.CertificateSelectorForm.BytesToString(key.GetStoreName());
                    certStorePassword = key.GetStorePassword();
                    if (comboLogin.SelectedIndex == AppSettings.AuthType_PublicKey)
                        txtPassword.Text = certStorePassword;
                    certStoreType = key.GetStoreType();
                    certSubject = key.GetSubject();
                }
            }
        }

        private void btnFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowser dialog = new FolderBrowser())
            {
                dialog.Description = LanguageLoader.Languages["TXT_MountFolderEmpty"];
                dialog.SelectedPath = txtFolder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    txtFolder.Text = dialog.SelectedPath;
            }
        }

        private Label AddLabel(string key, int y)
        {
            Label label = new Label();
            label.Text = LanguageLoader.Languages[key];
            label.Location = new Point(12, y + 3);
            label.Size = new Size(115, 20);
            Controls.Add(label);
            return label;
        }

        private void Place(Control control, string name, int x, int y, int width)
        {
            control.Name = name;
            control.Location = new Point(x, y);
            control.Width = width;
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Text = LanguageLoader.Languages["TI_DriveSettings"];
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(440, 420);
            Icon = nsoftware.core.Properties.Resources.app_active;

            AddLabel("TI_DriveName", 15);
            Place(txtName, "txtName", 130, 15, 295);
            AddLabel("TI_RemoteHost", 45);
            Place(txtHost, "txtHost", 130, 45, 295);
            AddLabel("TI_Port", 75);
            Place(upDownPort, "upDownPort", 130, 75, 80);
            upDownPort.Minimum = 1;
            upDownPort.Maximum = 65535;
            AddLabel("TI_Username", 105);
            Place(txtUser, "txtUser", 130, 105, 295);
            AddLabel("TI_LoginType", 135);
            Place(comboLogin, "comboLogin", 130, 135, 295);
            comboLogin.DropDownStyle = ComboBoxStyle.DropDownList;
            comboLogin.Items.AddRange(new object[] { LanguageLoader.Languages["TI_LoginPassword"], LanguageLoader.Languages["TI_LoginPublicKey"],
                LanguageLoader.Languages["TI_LoginKeyboardInteractive"], LanguageLoader.Languages["TI_LoginMultifactor"], LanguageLoader.Languages["TI_LoginPageant"],
                LanguageLoader.Languages["TI_LoginSecurityKey"], LanguageLoader.Languages["TI_LoginPasswordAndOTP"] });
            comboLogin.SelectedIndexChanged += UpdateControls;
            AddLabel("TI_Password", 165);
            Place(txtPassword, "txtPassword", 130, 165, 295);
            txtPassword.UseSystemPasswordChar = true;
            AddLabel("TI_PrivateKey", 195);
            Place(txtKey, "txtKey", 130, 195, 205);
            Place(btnKey, "btnKey", 340, 194, 85);
            btnKey.Text = LanguageLoader.Languages["BT_Browse"];
            btnKey.Click += btnKey_Click;
            AddLabel("TI_RemoteFolder", 225);
            Place(txtRemoteFolder, "txtRemoteFolder", 130, 225, 295);

            Place(groupMount, "groupMount", 12, 258, 413);
            groupMount.Height = 85;
            groupMount.Text = LanguageLoader.Languages["TI_MountPoint"];
            Place(radioLetter, "radioLetter", 10, 22, 108);
            radioLetter.Text = LanguageLoader.Languages["TI_MountDriveLetter"];
            radioLetter.CheckedChanged += UpdateControls;
            Place(comboLetter, "comboLetter", 118, 21, 120);
            comboLetter.DropDownStyle = ComboBoxStyle.DropDownList;
            comboLetter.Items.Add(LanguageLoader.Languages["TI_LastAvailable"]);
            for (char c = 'D'; c <= 'Z'; c++)
                comboLetter.Items.Add(c + ":");
            Place(radioFolder, "radioFolder", 10, 52, 108);
            radioFolder.Text = LanguageLoader.Languages["TI_MountFolder"];
            radioFolder.CheckedChanged += UpdateControls;
            Place(txtFolder, "txtFolder", 118, 51, 195);
            Place(btnFolder, "btnFolder", 318, 50, 85);
            btnFolder.Text = LanguageLoader.Languages["BT_Browse"];
            btnFolder.Click += btnFolder_Click;
            groupMount.Controls.AddRange(new Control[] { radioLetter, comboLetter, radioFolder, txtFolder, btnFolder });

            Place(chkEnabled, "chkEnabled", 130, 352, 295);
            chkEnabled.Text = LanguageLoader.Languages["CK_DriveEnabled"];

            Place(btnOK, "btnOK", 269, 385, 75);
            btnOK.Text = LanguageLoader.Languages["BT_OK"];
            btnOK.Click += btnOK_Click;
            Place(btnCancel, "btnCancel", 350, 385, 75);
            btnCancel.Text = LanguageLoader.Languages["BT_Cancel"];
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { txtName, txtHost, upDownPort, txtUser, comboLogin, txtPassword, txtKey, btnKey, txtRemoteFolder, groupMount, chkEnabled, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ResumeLayout(false);
        }
    }
}
