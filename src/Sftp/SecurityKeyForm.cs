/*
 * Lets the user choose a PKCS#11 library, a token slot, a PIN and a private key for a drive. The
 * choices go through a Pkcs11Session that is given this form as its view. ListSlots clears _slots,
 * calls the session's ListSlots and then reads _slots, so the only slots listed are those passed
 * to AddSlot between those two steps. Validating the PIN runs ListKeys, which logs in and shows
 * only keys that have a private key. OK needs a logged-in session and a real KeyItem, and
 * EditDrive copies the results onto the drive. Slot insert and remove events reach the form
 * through RaiseSlotEvent and rebuild the token list on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Web;

namespace Sftp {
public class SecurityKeyForm : Form, ISecurityKeyView {
    /// <summary>
    /// Created in the constructor with this form as its view, disposed in OnFormClosing, and its
    /// library is closed in Dispose.
    /// </summary>
    private Pkcs11Session _session;

    /// <summary>
    /// Set only in OnOkClick, so it stays null unless the dialog was accepted with a key selected.
    /// </summary>
    private string _selectedKeyUri;

    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.Label labelToken;

    private System.Windows.Forms.Label labelPIN;

    private System.Windows.Forms.Label labelKey;

    private System.Windows.Forms.ComboBox comboBoxToken;

    private System.Windows.Forms.ComboBox comboBoxKey;

    private System.Windows.Forms.TextBox textBoxPIN;

    private System.Windows.Forms.CheckBox checkBoxPIN;

    private System.Windows.Forms.GroupBox groupBoxSecurityKey;

    private System.Windows.Forms.Button buttonOK;

    private System.Windows.Forms.Button buttonCancel;

    private System.Windows.Forms.Button buttonLibrary;

    private System.Windows.Forms.TextBox textBoxLibrary;

    private System.Windows.Forms.Label labelLibrary;

    /// <summary>
    /// Cleared at the start of every ListSlots and filled by AddSlot; the token combo box is
    /// rebuilt from it.
    /// </summary>
    private List<SlotInfo> _slots = new List<SlotInfo>();

    public SecurityKeyForm() {
        InitializeComponent();
        Icon = nsoftware.core.Properties.Resources.app_active;
        ApplyLanguage();
        _session = new Pkcs11Session(this, new object()); 
    }

    /// <summary>
    /// Signature that RaiseSlotEvent uses to hand OnSlotEvent to BeginInvoke.
    /// </summary>
    public delegate void SlotEventHandler(int slotId, int eventType); 

    /// <summary>
    /// Restores saved state: it loads the library, lists slots and, when a saved PIN and a key URI
    /// are both present, selects that key in the session and matches both combo boxes to it. A
    /// library load failure is swallowed here, which leaves the controls as LoadLibrary's catch
    /// disabled them. libraryPath must not be null; pin and keyUri are measured only when savePin
    /// is true.
    /// </summary>
    public void LoadSettings(string libraryPath, bool savePin, string keyUri, string pin) {
        if (libraryPath.Length > 0) {
            try {
                LoadLibrary(libraryPath);
            } catch (Exception) {
                
            }
        } else {
            this.comboBoxToken.Enabled = this.textBoxPIN.Enabled = this.checkBoxPIN.Enabled = this.comboBoxKey.Enabled = false;
        }

        // Slot listing depends on the path the session reports, not on the argument.
        if (_session.GetLibraryPath().Length > 0) {
             ListSlots();
             
             if(savePin) {
                 try {
                     this.textBoxPIN.Text = pin;
                 } catch (Exception error) {
                     RegistryHelper.Log(1, error.Message);
                     this.textBoxPIN.Text = "";
                 }
             }
                 
             this.checkBoxPIN.Checked = savePin;
             
             // Restoring a key needs a ticked save box, a non-empty PIN and a key URI; otherwise
             // keys appear only after the user validates a PIN.
             if(savePin && pin.Length > 0 && keyUri.Length > 0) {
                 try {
                    this._session.SelectKey(new CertificateHandle2(20, keyUri, this.textBoxPIN.Text, "*"));
                    var keyIndex = this._session.GetSelectedKeyIndex();

                    // Setting SelectedIndex raises OnTokenSelectedIndexChanged, which clears the
                    // PIN only when slot ids differ, so the matched slot keeps the restored PIN.
                    for(int j = 0; j < this.comboBoxToken.Items.Count; j++) {
                        SlotInfo info = this.comboBoxToken.Items[j] as SlotInfo;
                        if(info != null && info.slotId == this._session.GetSlotId()) {
                            this.comboBoxToken.SelectedIndex = j;
                            break;
                        }
                    }
                    this.ListKeys();
                    

                    // Combo entries are matched to the session's key at keyIndex by key id, and
                    // that session key is fetched again on each pass.
                    for(int k = 0; k < this.comboBoxKey.Items.Count; k++) {
                        KeyItem keystruct = this.comboBoxKey.Items[k] as KeyItem;
                        var keystore = (CertificateHandle2)_session.GetKeys().ElementAt(keyIndex);
                        if (keystruct != null && keystruct.GetKeyId().Equals(keystore.GetKeyId())) {
                            this.comboBoxKey.SelectedIndex = k;
                            break;
                        }
                    }
                } catch(Exception error) {
                    // Any failure drops the restored PIN and unticks the box, so IsPinSaved
                    // returns false and GetPin returns an empty string unless the user enters them
                    // again.
                    this.textBoxPIN.Text = "";
                    this.checkBoxPIN.Checked = false;

                    RegistryHelper.Log(1, "Error loading key: " + error.Message);
             }                 
         }
     }

     // Placeholders keep each list non-empty; they are plain strings, not SlotInfo or KeyItem, so
     // OnOkClick refuses them.
     if(this.comboBoxToken.Items.Count == 0) {
         this.comboBoxToken.Items.Add("(" + LanguageLoader.Languages["TXT_NoSecurityKey"] + ")");
         this.comboBoxToken.SelectedIndex = 0;
     }

     if(this.comboBoxKey.Items.Count == 0) {
         this.comboBoxKey.Items.Add("(" + LanguageLoader.Languages["TXT_EnterPinHint"] + ")");
         this.comboBoxKey.SelectedIndex = 0;
     }
    }

    public void LogPkcs11Error(
        int errorCode,
        string errorMessage) {
        
        RegistryHelper.Log(1, "PKCS11 ErrorCode: " + errorCode + ", ErrorMessage: " + errorMessage);
    }

    /// <summary>
    /// Slots with a null or empty serial number are dropped here, so they never appear in the token
    /// list.
    /// </summary>
    public void AddSlot(
        int slotId,
        string slotDescription,
        string manufacturer,
        bool hasToken,
        string tokenLabel,
        string model,
        string serialNumber) {
        
        if (ByteUtil.IsNullOrEmpty(serialNumber)) {
            return;
        }

        SlotInfo slotInfo = new SlotInfo(slotId, slotDescription, manufacturer, hasToken, tokenLabel, model, serialNumber);

        _slots.Add(slotInfo);
    }

    public void RaiseSlotEvent(
        int slotId,
        int eventType) {
        
        // BeginInvoke queues OnSlotEvent on the form's thread and returns without waiting, so this
        // can be called from another thread.
        this.BeginInvoke(new SlotEventHandler(OnSlotEvent), new object[]{ slotId, eventType }); 
    }
    
    /// <summary>
    /// Event type 0 is treated as an insertion and any other value as a removal. Removing the
    /// selected slot marks the session as logged out, so OK is refused until a PIN is validated
    /// again. Both cases rebuild the token list.
    /// </summary>
    private void OnSlotEvent(int slotId, int eventType) {
        SlotInfo selectedSlot = this.comboBoxToken.SelectedItem as SlotInfo;

        if (eventType == 0) {
            RegistryHelper.Log(3, "Slot " + slotId + " is inserted.");
        }
        else {
            if (selectedSlot != null && slotId == selectedSlot.slotId) {
                if (_session.IsLoggedIn()) {
                    _session.SetLoggedIn(false);
                }
            }

            RegistryHelper.Log(3, "Slot " + slotId + " is removed.");
        }

        ListSlots();
    }

    /// <summary>
    /// On success it enables the token, PIN, save-PIN and key controls. On failure it logs the
    /// error, disables those controls and rethrows as a CryptoException naming the path and the
    /// cause. An empty path is still passed to OpenLibrary but is not logged as loaded.
    /// </summary>
    public void LoadLibrary(string libraryPath) {
        try {
            _session.OpenLibrary(libraryPath);

            if(libraryPath.Length > 0) {
                RegistryHelper.Log(3, "Loaded PKCS11 Library \"" + libraryPath + "\".");
            }

            this.textBoxLibrary.Text = libraryPath;
            this.comboBoxToken.Enabled = this.textBoxPIN.Enabled = this.checkBoxPIN.Enabled = this.comboBoxKey.Enabled = true;

        } catch (Exception error) {
            var errorString = "Failed to load PKCS11 Library \"" + libraryPath + "\": " + error.Message + ".";
            RegistryHelper.Log(3, errorString);
            this.comboBoxToken.Enabled = this.textBoxPIN.Enabled = this.checkBoxPIN.Enabled = this.comboBoxKey.Enabled = false;
            throw new CryptoException(errorString);
        }
    }

    public string GetSelectedKeyUri() {
        return _selectedKeyUri;
    }

    public bool IsPinSaved() {
        return this.checkBoxPIN.Checked;
    }

    public string GetPin() {
        return this.textBoxPIN.Text;
    }

    /// <summary>
    /// The selected entry may be a placeholder string rather than a key.
    /// </summary>
    public string GetSelectedKeyText() {
        if (this.comboBoxKey.SelectedItem != null) {
            return this.comboBoxKey.SelectedItem.ToString();
        } else {
            return "";
        }
    }

    public string GetLibraryPath() {
        return _session.GetLibraryPath();
    }

    /// <summary>
    /// Opens the dialog on a drive's security key (library, key, PIN and whether it is saved), and
    /// the drive takes what is chosen; false when the dialog is cancelled.
    /// </summary>
    public static bool EditDrive(IWin32Window owner, AppSettings settings, ConnectionProfile drive) {
        using (SecurityKeyForm form = new SecurityKeyForm()) {
            form.LoadSettings(drive.SecurityKeyPkcs11LibPath, drive.SecurityKeySavePin, drive.SecurityKeyName, settings.EncryptValue("SecurityKeyPIN", drive.SecurityKeyPin));
            // Any result other than OK leaves the drive unchanged.
            if (form.ShowDialog(owner) != DialogResult.OK) {
                return false;
            }
            // The stored path comes from the session, not from the library text box.
            drive.SecurityKeyPkcs11LibPath = form.GetLibraryPath();
            drive.SecurityKeyName = form.GetSelectedKeyUri();
            drive.SecurityKeySavePin = form.IsPinSaved();
            drive.SecurityKeyPin = settings.DecryptValue("SecurityKeyPIN", form.GetPin());
            return true;
        }
    }

    private void OnOkClick(
        object sender,
        EventArgs e) {

        // Both checks are needed: a successful login through ListKeys, and a selected KeyItem
        // rather than a placeholder string.
        if(this._session.IsLoggedIn() && this.comboBoxKey.SelectedItem is KeyItem) {
            _selectedKeyUri = ((KeyItem)this.comboBoxKey.SelectedItem).GetKeyUri();
            RegistryHelper.Log(3, "Selected key: " + this.comboBoxKey.SelectedItem.ToString());
            this.DialogResult = DialogResult.OK;
            this.Close();
        } else {
            MessageBox.Show(LanguageLoader.Languages["TXT_SelectSecurityKey"], RegistryHelper.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);            
        }
    }

    private void OnCancelClick(
        object sender,
        EventArgs e) {

        this.comboBoxToken.Items.Clear();
        this.comboBoxKey.Items.Clear();

        this.DialogResult = DialogResult.Cancel;
        this.Close();
    }

    private void OnPinValidating(
        object sender,
        CancelEventArgs e) {

        // This runs every time the PIN box validates, which also logs in, so a wrong PIN shows up
        // as an error box from ListKeys.
        ListKeys();
    }

    private void OnFormLoad(
        object sender,
        EventArgs e) {
            
        // Slot watching starts here only if a library is already open; OnBrowseLibraryClick starts
        // it for a library picked later.
        if(this._session.GetLibraryPath().Length > 0) {
            _session.SetSlotWatch(true);
        }
    }

    private void OnFormClosing(
        object sender, FormClosingEventArgs e) {
        
        // OK and Cancel both end in Close, so this runs for either result.
        _session.SetSlotWatch(false);
        _session.Dispose();
    }

    private void OnTokenSelectedIndexChanged(
        object sender,
        EventArgs e) {
            
            // Switching to a slot other than the session's current one clears the PIN, so a PIN
            // typed for one token is not used for another. Placeholder strings are ignored.
            if(this.comboBoxToken.SelectedItem is SlotInfo && this._session.GetSlotId() != ((SlotInfo)this.comboBoxToken.SelectedItem).slotId) {
                this.textBoxPIN.Text = "";
            }
    }

    /// <summary>
    /// Rebuilds the token list and selects the first entry, which fires
    /// OnTokenSelectedIndexChanged. If no slot was added, setting SelectedIndex to 0 on the empty
    /// list throws. The catch then puts the no-key and enter-PIN placeholders in both boxes.
    /// </summary>
    private void ListSlots() {
        _slots.Clear();

        try {
            string slots = "";
            _session.ListSlots();

            comboBoxToken.Items.Clear();
            for (int i = 0; i < _slots.Count; i++) {
                slots += "\n" + _slots[i].ToString();
                comboBoxToken.Items.Add(_slots[i]);
            }
            RegistryHelper.Log(3, "Found " + _slots.Count + " slot(s). Available tokens:" + slots);
            comboBoxToken.SelectedIndex = 0;
        } catch (Exception e) {
            RegistryHelper.Log(3, "ListSlots error :" + e.Message);
            comboBoxToken.Items.Clear();
            comboBoxToken.Items.Add("(" + LanguageLoader.Languages["TXT_NoSecurityKey"] + ")");
            comboBoxToken.SelectedIndex = 0;

            comboBoxKey.Items.Clear();
            comboBoxKey.Items.Add("(" + LanguageLoader.Languages["TXT_EnterPinHint"] + ")");
            comboBoxKey.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Selects the chosen slot, ends any earlier login, logs in with the current PIN and lists
    /// keys. selectedKeyIndex turns the session's key index into a combo position. For example,
    /// with keys [certificate only, A, B] and session index 2, B ends up at combo index 1, because
    /// the first key was skipped.
    /// </summary>
    private void ListKeys() {
        this.comboBoxKey.Items.Clear();

        try {
            // If a placeholder string is selected, the SlotInfo cast throws and control goes to
            // the catch, which shows an error.
            RegistryHelper.Log(3, "Selected token: " + this.comboBoxToken.SelectedItem.ToString());
            _session.SelectSlot(((SlotInfo)this.comboBoxToken.SelectedItem).slotId);
            
            if (this._session.IsLoggedIn()) {
                this._session.Logout();            
            } 

            this._session.Login(this.textBoxPIN.Text);            
            this._session.ListKeys();
             
            var keys = this._session.GetKeys();
            var sessionKeyIndex = this._session.GetSelectedKeyIndex();
            var selectedKeyIndex = 0;
            for(int i = 0; i < keys.Size(); i++) {
                var keyInfo = (CertificateHandle2)keys.ElementAt(i);
                if (keyInfo.HasPrivateKey() != false) {
                    if (i == sessionKeyIndex) {
                        selectedKeyIndex = this.comboBoxKey.Items.Count;
                    }
                    this.comboBoxKey.Items.Add(new KeyItem(keyInfo));
                }
            }
 
            RegistryHelper.Log(3, "Found " + this.comboBoxKey.Items.Count + " keys:");

            for (int i = 0; i < this.comboBoxKey.Items.Count; i++) {
                RegistryHelper.Log(3, this.comboBoxKey.Items[i].ToString());
            }
             
            if(this.comboBoxKey.Items.Count == 0) {
                this.comboBoxKey.Items.Add("(" + LanguageLoader.Languages["TXT_NoSecurityKey"] + ")");
            }

            // A negative or filtered-out index from the session means nothing was preselected, so
            // the first entry is chosen. The combo box always holds at least one entry here, either
            // a key or the placeholder, so index 0 is valid.
            this.comboBoxKey.SelectedIndex = selectedKeyIndex;

        } catch (Exception error) {
            // A failure at any step leaves a placeholder selected, so OK stays refused.
            this.comboBoxKey.Items.Add("(" + LanguageLoader.Languages["TXT_NoSecurityKey"] + ")");
            this.comboBoxKey.SelectedIndex = 0;

            var msg = error.Message;
            // Known PKCS#11 return-code names in the message get a readable prefix. The original
            // text stays after the prefix.
            if (msg.Contains("CKR_PIN_INCORRECT")) {
                msg = "The specified PIN is incorrect: " + msg;
            }
            // This error can occur when entering the specified PIN
            if (msg.Contains("CKR_PIN_INVALID")) {
                msg = "The specified PIN contains invalid characters: " + msg;
            }
            // This error can occur when entering the specified PIN
            if (msg.Contains("CKR_PIN_LEN_RANGE")) {
                msg = "The specified PIN is either too long or too short: " + msg;
            }
            // This error can occur when entering the specified PIN
            if (msg.Contains("CKR_PIN_EXPIRED")) {
                msg = "The specified PIN is expired: " + msg;
            }
            // This error can occur when entering the specified PIN
            if (msg.Contains("CKR_PIN_LOCKED")) {
                msg = "An incorrect PIN has been entered too many times. The key is locked: " + msg;
            }
             
            RegistryHelper.ShowError(msg);
        }
    }

    private void OnBrowseLibraryClick(
        object sender,
        EventArgs e) {
        
        OpenFileDialog openFileDialog = new OpenFileDialog();

        openFileDialog.AddExtension = false;
        openFileDialog.Filter = "Library (*.dll)|*.dll|All Files (*.*)|*.*";
        openFileDialog.Title = LanguageLoader.Languages["TXT_OpenPKCS11Lib"];

        if (openFileDialog.ShowDialog() == DialogResult.OK) {
            try {
                // A successful load also starts slot watching. On failure the CryptoException text
                // is shown and the chosen file name is cleared.
                LoadLibrary(openFileDialog.FileName);
                _session.SetSlotWatch(true);
            } catch (Exception error) {
                MessageBox.Show(error.Message, LanguageLoader.Languages["TI_Error"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                openFileDialog.FileName = "";
            }
        }
    }
	
	/// <summary>
    /// Sets language strings
    /// </summary>
    private void ApplyLanguage() {
        // Every caption set in InitializeComponent is replaced here from the language table.
        this.Text = LanguageLoader.Languages["TI_PKCS11"];
        this.groupBoxSecurityKey.Text = LanguageLoader.Languages["TI_SecurityKeyInfo"];
        this.labelLibrary.Text = LanguageLoader.Languages["TI_PKCS11Library"];
        this.buttonLibrary.Text = LanguageLoader.Languages["BT_Browse"];
        this.labelToken.Text = LanguageLoader.Languages["TI_SecurityKey"];
        this.labelPIN.Text = LanguageLoader.Languages["TI_PIN"];
        this.checkBoxPIN.Text = LanguageLoader.Languages["CK_SavePIN"];
        this.labelKey.Text = LanguageLoader.Languages["TI_Key"];
        this.buttonOK.Text = LanguageLoader.Languages["BT_OK"];
        this.buttonCancel.Text = LanguageLoader.Languages["BT_Cancel"];
    }
    
    public void OnDeviceCallback(byte[] public_key_blob, string public_key_algorithm, byte[] signature_blob, string signature_algorithm, int options, int extended_info) {
    }

    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }

        _session.CloseLibrary();

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates and lays out the controls. The PIN box masks input and allows at most 255
    /// characters. PIN validation, token selection change, both buttons, Load and FormClosing are
    /// wired to the handlers above, and OK and Cancel are also the form's accept and cancel
    /// buttons.
    /// </summary>
    private void InitializeComponent() {
        this.labelToken = new System.Windows.Forms.Label();
        this.labelPIN = new System.Windows.Forms.Label();
        this.labelKey = new System.Windows.Forms.Label();
        this.comboBoxToken = new System.Windows.Forms.ComboBox();
        this.comboBoxKey = new System.Windows.Forms.ComboBox();
        this.textBoxPIN = new System.Windows.Forms.TextBox();
        this.checkBoxPIN = new System.Windows.Forms.CheckBox();
        this.groupBoxSecurityKey = new System.Windows.Forms.GroupBox();
        this.buttonLibrary = new System.Windows.Forms.Button();
        this.textBoxLibrary = new System.Windows.Forms.TextBox();
        this.labelLibrary = new System.Windows.Forms.Label();
        this.buttonOK = new System.Windows.Forms.Button();
        this.buttonCancel = new System.Windows.Forms.Button();
        this.groupBoxSecurityKey.SuspendLayout();
        this.SuspendLayout();
        // 
        // labelToken
        // 
        this.labelToken.AutoSize = true;
        this.labelToken.Location = new System.Drawing.Point(6, 55);
        this.labelToken.Name = "labelToken";
        this.labelToken.Size = new System.Drawing.Size(69, 13);
        this.labelToken.TabIndex = 0;
        this.labelToken.Text = "&Security Key:";
        // 
        // labelPIN
        // 
        this.labelPIN.AutoSize = true;
        this.labelPIN.Location = new System.Drawing.Point(6, 81);
        this.labelPIN.Name = "labelPIN";
        this.labelPIN.Size = new System.Drawing.Size(28, 13);
        this.labelPIN.TabIndex = 0;
        this.labelPIN.Text = "&PIN:";
        // 
        // labelKey
        // 
        this.labelKey.AutoSize = true;
        this.labelKey.Location = new System.Drawing.Point(6, 108);
        this.labelKey.Name = "labelKey";
        this.labelKey.Size = new System.Drawing.Size(28, 13);
        this.labelKey.TabIndex = 0;
        this.labelKey.Text = "&Key:";
        // 
        // comboBoxToken
        // 
        this.comboBoxToken.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.comboBoxToken.BackColor = System.Drawing.SystemColors.Window;
        this.comboBoxToken.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBoxToken.FormattingEnabled = true;
        this.comboBoxToken.Location = new System.Drawing.Point(133, 52);
        this.comboBoxToken.Name = "cbxToken";
        this.comboBoxToken.Size = new System.Drawing.Size(329, 21);
        this.comboBoxToken.TabIndex = 3;
        this.comboBoxToken.SelectedIndexChanged += new System.EventHandler(this.OnTokenSelectedIndexChanged);
        // 
        // comboBoxKey
        // 
        this.comboBoxKey.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.comboBoxKey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBoxKey.FormattingEnabled = true;
        this.comboBoxKey.Location = new System.Drawing.Point(133, 105);
        this.comboBoxKey.Name = "cbxKey";
        this.comboBoxKey.Size = new System.Drawing.Size(329, 21);
        this.comboBoxKey.TabIndex = 6;
        // 
        // textBoxPIN
        // 
        this.textBoxPIN.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.textBoxPIN.Location = new System.Drawing.Point(133, 78);
        this.textBoxPIN.MaxLength = 255;
        this.textBoxPIN.Name = "txtPIN";
        this.textBoxPIN.PasswordChar = '*';
        this.textBoxPIN.Size = new System.Drawing.Size(237, 20);
        this.textBoxPIN.TabIndex = 4;
        this.textBoxPIN.Validating += new System.ComponentModel.CancelEventHandler(this.OnPinValidating);
        // 
        // checkBoxPIN
        // 
        this.checkBoxPIN.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        this.checkBoxPIN.AutoSize = true;
        this.checkBoxPIN.Location = new System.Drawing.Point(390, 80);
        this.checkBoxPIN.Name = "cbxPIN";
        this.checkBoxPIN.Size = new System.Drawing.Size(72, 17);
        this.checkBoxPIN.TabIndex = 5;
        this.checkBoxPIN.Text = "Save P&IN";
        this.checkBoxPIN.UseVisualStyleBackColor = true;
        // 
        // groupBoxSecurityKey
        // 
        this.groupBoxSecurityKey.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.groupBoxSecurityKey.Controls.Add(this.buttonLibrary);
        this.groupBoxSecurityKey.Controls.Add(this.textBoxLibrary);
        this.groupBoxSecurityKey.Controls.Add(this.labelLibrary);
        this.groupBoxSecurityKey.Controls.Add(this.comboBoxToken);
        this.groupBoxSecurityKey.Controls.Add(this.checkBoxPIN);
        this.groupBoxSecurityKey.Controls.Add(this.labelToken);
        this.groupBoxSecurityKey.Controls.Add(this.textBoxPIN);
        this.groupBoxSecurityKey.Controls.Add(this.labelPIN);
        this.groupBoxSecurityKey.Controls.Add(this.comboBoxKey);
        this.groupBoxSecurityKey.Controls.Add(this.labelKey);
        this.groupBoxSecurityKey.Location = new System.Drawing.Point(12, 12);
        this.groupBoxSecurityKey.Name = "groupSecurityToken";
        this.groupBoxSecurityKey.Size = new System.Drawing.Size(472, 139);
        this.groupBoxSecurityKey.TabIndex = 1;
        this.groupBoxSecurityKey.TabStop = false;
        this.groupBoxSecurityKey.Text = "Security Key Information";
        // 
        // buttonLibrary
        // 
        this.buttonLibrary.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        this.buttonLibrary.Location = new System.Drawing.Point(387, 23);
        this.buttonLibrary.Name = "btnLibrary";
        this.buttonLibrary.Size = new System.Drawing.Size(75, 23);
        this.buttonLibrary.TabIndex = 2;
        this.buttonLibrary.Text = "&Browse ...";
        this.buttonLibrary.UseVisualStyleBackColor = true;
        this.buttonLibrary.Click += new System.EventHandler(this.OnBrowseLibraryClick);
        // 
        // textBoxLibrary
        // 
        this.textBoxLibrary.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.textBoxLibrary.Location = new System.Drawing.Point(133, 25);
        this.textBoxLibrary.MaxLength = 255;
        this.textBoxLibrary.Name = "txtLibrary";
        this.textBoxLibrary.Size = new System.Drawing.Size(237, 20);
        this.textBoxLibrary.TabIndex = 1;
        // 
        // labelLibrary
        // 
        this.labelLibrary.AutoSize = true;
        this.labelLibrary.Location = new System.Drawing.Point(6, 28);
        this.labelLibrary.Name = "labelLibrary";
        this.labelLibrary.Size = new System.Drawing.Size(91, 13);
        this.labelLibrary.TabIndex = 5;
        this.labelLibrary.Text = "PKCS#11 &Library:";
        // 
        // buttonOK
        // 
        this.buttonOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.buttonOK.Location = new System.Drawing.Point(328, 157);
        this.buttonOK.Name = "btnOK";
        this.buttonOK.Size = new System.Drawing.Size(75, 23);
        this.buttonOK.TabIndex = 2;
        this.buttonOK.Text = "&OK";
        this.buttonOK.UseVisualStyleBackColor = true;
        this.buttonOK.Click += new System.EventHandler(this.OnOkClick);
        // 
        // buttonCancel
        // 
        this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.buttonCancel.Location = new System.Drawing.Point(409, 157);
        this.buttonCancel.Name = "btnCancel";
        this.buttonCancel.Size = new System.Drawing.Size(75, 23);
        this.buttonCancel.TabIndex = 3;
        this.buttonCancel.Text = "&Cancel";
        this.buttonCancel.UseVisualStyleBackColor = true;
        this.buttonCancel.Click += new System.EventHandler(this.OnCancelClick);
        // 
        // SecurityKeyForm
        // 
        this.AcceptButton = this.buttonOK;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.buttonCancel;
        this.ClientSize = new System.Drawing.Size(496, 192);
        this.Controls.Add(this.buttonCancel);
        this.Controls.Add(this.buttonOK);
        this.Controls.Add(this.groupBoxSecurityKey);
        this.MinimumSize = new System.Drawing.Size(512, 231);
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Name = "PKCS11Form";
        this.ShowIcon = true;
        this.Text = "Select a Security Key";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
        this.Load += new System.EventHandler(this.OnFormLoad);
        this.groupBoxSecurityKey.ResumeLayout(false);
        this.groupBoxSecurityKey.PerformLayout();
        this.ResumeLayout(false);
    }
}

/// <summary>
/// Holds one slot as passed to AddSlot. ToString is the text shown in the token list and the log;
/// slot 1 with label T gives "1: T(model, s/n: serial, manufacturer)". Equals compares all seven
/// fields. GetHashCode XORs the hashes of all seven, so equal slots hash equally, but it expects
/// none of the string fields to be null.
/// </summary>
internal class SlotInfo {
    public int slotId;

    public string slotDescription;

    public string manufacturer;

    public bool hasToken;

    public string tokenLabel;

    public string model;

    public string serialNumber;

    public SlotInfo(int slotId, string slotDescription, string manufacturer, bool hasToken, string tokenLabel, string model, string serialNumber) {
        this.slotId = slotId;
        this.slotDescription = slotDescription;
        this.manufacturer = manufacturer;
        this.hasToken = hasToken;
        this.tokenLabel = tokenLabel;
        this.model = model;
        this.serialNumber = serialNumber;
    }

    public override string ToString() {
       return slotId + ": " + tokenLabel + "(" + model + ", s/n: " + serialNumber + ", " + manufacturer + ")";
    }

    public override bool Equals(object obj) {
        
        SlotInfo slot = obj as SlotInfo;
        if (slot == null) {
            return false;
        }

        return (this.slotId == slot.slotId) &&
                (this.slotDescription == slot.slotDescription) &&
                (this.manufacturer == slot.manufacturer) &&
                (this.hasToken == slot.hasToken) &&
                (this.tokenLabel == slot.tokenLabel) && 
                (this.model == slot.model) && 
                (this.serialNumber == slot.serialNumber);
    }

    public override int GetHashCode() {
        return slotId.GetHashCode() ^ slotDescription.GetHashCode() ^ manufacturer.GetHashCode() ^
        hasToken.GetHashCode() ^ tokenLabel.GetHashCode() ^ model.GetHashCode() ^ serialNumber.GetHashCode();
    }
}

/// <summary>
/// Wraps one session key for the key combo box. Equality and hashing use only the key id, and the
/// URI is the key's store name turned into a string.
/// </summary>
internal class KeyItem {
    private CertificateHandle2 _keyInfo;

    public KeyItem(CertificateHandle2 keyInfo) { 
        _keyInfo = keyInfo;
    }

    public override string ToString() {
        // The certificate name attribute is read as a string. When it is empty, the text falls
        // back to algorithm, key size and one further value from the handle.
        var name = (string)DictionaryHelper.SyncedGet(_keyInfo.GetAttributes(), "PKCS11_CERT_NAME");
        if (name.Length > 0) {
            return name;
        }
        return string.Concat(_keyInfo.GetKeyAlgorithm(), " ", _keyInfo.GetKeySize(), "bits (", _keyInfo._HiB(), ")");
    }

    public override bool Equals(object obj) { 
        KeyItem keyInfo = obj as KeyItem;
        if (keyInfo == null) {
            return false;
        }

        return this._keyInfo.GetKeyId().Equals(keyInfo._keyInfo.GetKeyId());
    }

    public override int GetHashCode() {
        return _keyInfo.GetKeyId().GetHashCode();
    }

    public string GetKeyId() {
        return _keyInfo.GetKeyId();
    }

    public string GetKeyUri() {
        return ByteUtil.GetString(_keyInfo.GetStoreName());
    }
}

} // namespace
