/*
 * Presents a tabbed dialog for choosing a certificate or key from the user or system certificate
 * store, a PFX, PEM or PPK file, a public key or SSH public key, an auto-detected key file, or a
 * PKCS#11 security key, and exposes the choice through CurrentKey. Each tab remembers its chosen
 * KeyMaterial in its Tag, and UpdateButtons copies the selected tab's Tag into _currentKey,
 * enabling OK from it or from an existing file path. Listing first sets the TokenManager's store
 * type, store and password, then calls a List method; the lists that AddCertificateEntry and
 * AddSlotName fill are read and cleared afterwards. A 500 ms timer polls the PKCS#11 slots while
 * the security key tab is showing. Writing a path box fires a handler that resets the related
 * password, data and tags, so callers write the path before the rest.
 */
using System;
using KeyMaterial = Sftp.CertificateHandle2;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using KeyStoreSession = Sftp.WindowsImpersonator;
using PfxPasswordDialog = Sftp.PasswordPromptForm;
using WindowsUserDialog = Sftp.LogonCredentialsForm;

namespace App.Crypto.Support
{
	/// <summary>
	/// Passes itself to its TokenManager; AddCertificateEntry and AddSlotName fill the lists that
	/// are read back after ListCertificates, ListUserStores or ListSystemStores.
	/// </summary>
	internal class CertificateSelectorForm : Form, ICertificateHost
	{
		/// <summary>
		/// Format that expiration strings must have for FormatShortDate; parsing uses the invariant
		/// culture, so month abbreviations are English.
		/// </summary>
		private const string DateFormat = "dd-MMM-yyyy HH:mm:ss";

		/// <summary>
		/// Store-type codes compared with KeyMaterial.GetStoreType() and passed to the token
		/// manager; CurrentKey maps each to a tab, and StoreAutoDetect is used only by the Key File
		/// tab's Open.
		/// </summary>
		private const int StoreUser = 0;
		private const int StoreSystem = 1;
		private const int StorePfxFile = 2;
		private const int StorePemFile = 6;
		private const int StorePublicKeyFile = 8;
		private const int StorePublicKeyData = 9;
		private const int StoreSshPublicKeyData = 10;
		private const int StoreSshPublicKeyFile = 13;
		private const int StorePpkFile = 14;
		private const int StorePkcs11 = 20;
		private const int StoreAutoDetect = 99;

		private static IFormatProvider DateFormatProvider = CultureInfo.InvariantCulture;

		/// <summary>
		/// Converts a fixed-format expiration string to the current culture's short date; any other
		/// format throws FormatException, which FillCertificateList swallows per row but
		/// OnOpenSecurityKeyClick turns into one error box for the whole list.
		/// </summary>
		private static string FormatShortDate( string value )
		{
			return DateTime.ParseExact( value, DateFormat, DateFormatProvider ).ToShortDateString( );
		}

		#region Constructors

		/// <summary>
		/// Lists all certificates, with or without private keys.
		/// </summary>
		public CertificateSelectorForm( ) : this( false )
		{
		}

		/// <summary>
		/// Filled by AddCertificateEntry while the token manager lists certificates;
		/// FillCertificateList and OnOpenSecurityKeyClick clear it before listing, and
		/// FillCertificateList clears it again afterwards.
		/// </summary>
		private System.Collections.ArrayList _certificateEntries = new System.Collections.ArrayList( );

		/// <summary>
		/// Filled by AddSlotName during a store-name listing; FillStoreNames clears it before and
		/// after copying it into a combo box.
		/// </summary>
		private System.Collections.ArrayList _storeNames = new System.Collections.ArrayList( );

		/// <summary>
		/// privateKeyOnly removes the two public-key tabs and makes AddCertificateEntry drop
		/// certificates without a private key.
		/// </summary>
		public CertificateSelectorForm( bool privateKeyOnly )
		{
			// Created before InitializeComponent and OnTabChanged because selecting the user store
			// tab fills the store combo, whose change handler opens a store through the token
			// manager.
			InitializeTokenManager( );

			// Set before any listing so the AddCertificateEntry filter is in force for the first
			// user-store fill.
			_privateKeyOnly = privateKeyOnly;

			InitializeComponent( );

			_session = new KeyStoreSession( );

			if( _privateKeyOnly )
			{
				Name = "PrivateKeySelectorForm";
				Text = "Select a Private Key";
				MainTabControl.TabPages.Remove( PublicKeyTab );
				MainTabControl.TabPages.Remove( SshPublicKeyTab );
			}

			MainTabControl.SelectedTab = UserStoreTab;

			// Called directly so the user store is listed even when the assignment above raises no
			// SelectedIndexChanged.
			OnTabChanged( null, null );

			// Runs after the private-key renaming above, so the window title comes from
			// TXT_SelectPrivateKey in both modes.
			ApplyLocalization( );

			// Polls every 500 ms; OnRefreshTimerTick does work only while the security key tab is
			// showing with a library path.
			RefreshTimer = new Timer( );
			RefreshTimer.Interval = 500;
			RefreshTimer.Tick += new EventHandler( OnRefreshTimerTick );
			RefreshTimer.Start( );
			// The timer goes with the form: disposed, the form has no tabs left to look at.
			Disposed += delegate { RefreshTimer.Dispose( ); };
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Each Select…Tab method switches only if that tab is still present, since private-key
		/// mode or ShowSecurityKeyTab can remove tabs, and then calls OnTabChanged to load it.
		/// </summary>
		public void SelectKeyFileTab( )
		{
			if( MainTabControl.TabPages.Contains( KeyFileTab ) )
			{
				MainTabControl.SelectedTab = KeyFileTab;
				OnTabChanged( null, null );
			}
		}

		public void SelectPfxTab( )
		{
			if( MainTabControl.TabPages.Contains( PfxFileTab ) )
			{
				MainTabControl.SelectedTab = PfxFileTab;
				OnTabChanged( null, null );
			}

			// Set even when the tab is absent; it reverses names only in lists filled after this
			// call.
			_reverseDistinguishedNames = true;
			ClearButton.Visible = false;
		}

		public void SelectSecurityKeyTab( )
		{
			if( MainTabControl.TabPages.Contains( SecurityKeyTab ) )
			{
				MainTabControl.SelectedTab = SecurityKeyTab;
				OnTabChanged( null, null );
			}

			_reverseDistinguishedNames = true;
			// Makes FillCertificateList stop after the first PFX row, so a PFX opened later shows
			// a single certificate.
			_firstPfxCertificateOnly = true;
			ClearButton.Visible = false;
		}

		/// <summary>
		/// Tests and edits the TabControl's Controls collection; adding puts the tab last, and
		/// setting the current value does nothing.
		/// </summary>
		public bool ShowSecurityKeyTab
		{
			get
			{
				return MainTabControl.Controls.Contains( SecurityKeyTab );
			}

			set
			{
				if( value != ShowSecurityKeyTab )
				{
					if( value )
					{
						MainTabControl.Controls.Add( SecurityKeyTab );
					}
					else
					{
						MainTabControl.Controls.Remove( SecurityKeyTab );
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Impersonation session used by the Change User button; a failed change calls Revert.
		/// </summary>
		private KeyStoreSession _session;
		private bool _privateKeyOnly;
		/// <summary>
		/// When true, FillCertificateList keeps only the first row of the PFX list.
		/// </summary>
		private bool _firstPfxCertificateOnly;
		/// <summary>
		/// When true, subject and issuer are shown with their RDN order reversed by
		/// ReverseDistinguishedName.
		/// </summary>
		private bool _reverseDistinguishedNames;
		/// <summary>
		/// Mirror of the selected tab's Tag, written only by UpdateButtons; null disables OK unless
		/// a file path exists.
		/// </summary>
		private KeyMaterial _currentKey;
		private TokenManager _tokenManager;

		#region Member Variables

		protected CheckBox ShowPasswordCheckBox;
		protected Label KeyFileDescriptionLabel;
		protected Timer RefreshTimer;

		#endregion Member Variables

		/// <summary>
		/// Reads the slot list on each tick and compares it with the combo, first by count, then
		/// item by item against FormatSlot text; FillSlots runs only on a difference, so the user's
		/// slot choice is not reset every 500 ms. Any failure, such as a malformed slot line,
		/// empties the combo, and UpdateSecurityKeyControls puts back the placeholder and disables
		/// the PIN and Open controls.
		/// </summary>
		private void OnRefreshTimerTick( object sender, EventArgs e )
		{
			if( MainTabControl.SelectedTab == SecurityKeyTab && PkcsLibraryTextBox.Text.Length > 0 )
			{
				try
				{
					ArrayList slots = GetSlots( );

					bool changed = SecurityKeyComboBox.Items.Count != slots.Count;

					if( !changed )
					{
						int index = 0;

						foreach( string[] slot in slots )
						{
							string text = FormatSlot( slot );

							if( ( string ) SecurityKeyComboBox.Items[ index ] != text )
							{
								changed = true;

								break;
							}

							index++;
						}
					}

					if( changed )
					{
						FillSlots( slots );
					}
				}
				catch( Exception )
				{
					SecurityKeyComboBox.Items.Clear( );

					UpdateSecurityKeyControls( );
				}
			}
		}

		/// <summary>
		/// Hides Form.CancelButton with this field, so InitializeComponent assigns
		/// base.CancelButton explicitly to keep Escape mapped to the button.
		/// </summary>
		protected new Button CancelButton;
		protected Button OkButton;
		protected Button ClearButton;
		protected TabControl MainTabControl;
		protected TabPage SystemStoreTab;
		protected TabPage UserStoreTab;
		protected TabPage PfxFileTab;
		protected TabPage PemTab;
		protected TabPage PpkTab;
		protected TabPage PublicKeyTab;
		protected TabPage SshPublicKeyTab;
		protected TabPage KeyFileTab;
		protected GroupBox SystemStoreGroupBox;
		protected GroupBox SystemCertificatesGroupBox;
		protected ComboBox SystemStoreComboBox;
		protected ListView SystemCertificatesListView;
		protected ColumnHeader SystemIssuedToColumn;
		protected ColumnHeader SystemIssuedByColumn;
		protected ColumnHeader SystemExpirationColumn;
		protected ColumnHeader SystemThumbprintColumn;
		protected GroupBox UserCertificatesGroupBox;
		protected ListView UserCertificatesListView;
		protected ColumnHeader UserIssuedToColumn;
		protected ColumnHeader UserIssuedByColumn;
		protected ColumnHeader UserExpirationColumn;
		protected ColumnHeader UserThumbprintColumn;
		protected GroupBox UserStoreGroupBox;
		protected ComboBox UserStoreComboBox;
		protected GroupBox UserAccountGroupBox;
		protected GroupBox PfxCertificatesGroupBox;
		protected ListView PfxCertificatesListView;
		protected ColumnHeader PfxIssuedToColumn;
		protected ColumnHeader PfxIssuedByColumn;
		protected ColumnHeader PfxExpirationColumn;
		protected ColumnHeader PfxThumbprintColumn;
		protected GroupBox PfxFileGroupBox;
		protected Button BrowsePfxButton;
		protected GroupBox PemDataGroupBox;
		protected TextBox PemDataTextBox;
		protected GroupBox PpkDataGroupBox;
		protected TextBox PpkDataTextBox;
		protected TextBox PfxFileTextBox;
		protected GroupBox PublicKeyDataGroupBox;
		protected TextBox PublicKeyDataTextBox;
		protected GroupBox PublicKeyGroupBox;
		protected Button OpenPublicKeyButton;
		protected Button BrowsePublicKeyButton;
		protected TextBox PublicKeyFileTextBox;
		protected OpenFileDialog BrowseFileDialog;
		protected Label CurrentUserLabel;
		protected Button ChangeUserButton;
		protected Label PfxPasswordLabel;
		protected TextBox PfxPasswordTextBox;
		protected Label PfxFileLabel;
		protected GroupBox PemFileGroupBox;
		protected Label PemPasswordLabel;
		protected TextBox PemPasswordTextBox;
		protected Label PemFileLabel;
		protected Button OpenPemButton;
		protected TextBox PemFileTextBox;
		protected Button BrowsePemButton;
		protected GroupBox PpkFileGroupBox;
		protected Label PpkPasswordLabel;
		protected TextBox PpkPasswordTextBox;
		protected Label PpkFileLabel;
		protected Button OpenPpkButton;
		protected TextBox PpkFileTextBox;
		protected Button BrowsePpkButton;
		protected GroupBox SshPublicKeyDataGroupBox;
		protected TextBox SshPublicKeyDataTextBox;
		protected GroupBox SshPublicKeyGroupBox;
		protected Button OpenSshPublicKeyButton;
		protected Button BrowseSshPublicKeyButton;
		protected TextBox SshPublicKeyFileTextBox;
		protected GroupBox KeyFileGroupBox;
		protected Label KeyFilePasswordLabel;
		protected TextBox KeyFilePasswordTextBox;
		protected Label KeyFileLocationLabel;
		protected Button OpenKeyFileButton;
		protected TextBox KeyFileTextBox;
		protected Button BrowseKeyFileButton;
		protected GroupBox KeyDataGroupBox;
		protected Label KeyFormatLabel;
		protected TextBox KeyFormatTextBox;
		protected TextBox KeyFileDataTextBox;
		protected TabPage SecurityKeyTab;
		protected GroupBox SecurityKeyGroupBox;
		protected GroupBox SecurityKeyCertificatesGroupBox;
		protected Label PkcsLibraryLabel;
		protected TextBox PkcsLibraryTextBox;
		protected Button BrowsePkcsLibraryButton;
		protected Label SecurityKeyHardwareLabel;
		protected ComboBox SecurityKeyComboBox;
		protected Label SecurityKeyPinLabel;
		protected TextBox SecurityKeyPinTextBox;
		protected Button OpenSecurityKeyButton;
		protected ListView SecurityKeyCertificatesListView;
		protected ColumnHeader SecurityKeyIssuedToColumn;
		protected ColumnHeader SecurityKeyIssuedByColumn;
		protected ColumnHeader SecurityKeyExpirationColumn;
		protected ColumnHeader SecurityKeyThumbprintColumn;

		/// <summary>
		/// Passed to the change-user dialog's ApplyResources; stays null unless a caller sets
		/// Resources.
		/// </summary>
		private System.Resources.ResourceManager _resources;

		public System.Resources.ResourceManager Resources
		{
			get
			{
				return _resources;
			}
			set
			{
				_resources = value;
			}
		}

		/// <summary>
		/// Overwrites designer texts with LocalizedStrings.Table entries; controls not named here,
		/// such as those on the security key tab, keep their designer text.
		/// </summary>
		private void ApplyLocalization( )
		{
			this.Text = LocalizedStrings.Table[ "TXT_SelectPrivateKey" ];
			CancelButton.Text = LocalizedStrings.Table[ "BT_Cancel" ];
			OkButton.Text = LocalizedStrings.Table[ "BT_OK" ];
			ClearButton.Text = LocalizedStrings.Table[ "CM_Clear" ];
			PemFileGroupBox.Text = LocalizedStrings.Table[ "TI_PEMFile" ];
			PfxFileTab.Text = LocalizedStrings.Table[ "TI_PFXFile" ];
			PfxCertificatesGroupBox.Text = LocalizedStrings.Table[ "TI_Certificates" ];
			PfxIssuedToColumn.Text = LocalizedStrings.Table[ "TI_IssuedTo" ];
			PfxIssuedByColumn.Text = LocalizedStrings.Table[ "TI_IssuedBy" ];
			PfxExpirationColumn.Text = LocalizedStrings.Table[ "TI_ExpirationDate" ];
			PfxFileGroupBox.Text = LocalizedStrings.Table[ "TI_PFXFile" ];
			ShowPasswordCheckBox.Text = LocalizedStrings.Table[ "CHK_ShowPassword" ];
			UserCertificatesGroupBox.Text = LocalizedStrings.Table[ "TI_Certificates" ];
			UserIssuedToColumn.Text = LocalizedStrings.Table[ "TI_IssuedTo" ];
			UserIssuedByColumn.Text = LocalizedStrings.Table[ "TI_IssuedBy" ];
			UserExpirationColumn.Text = LocalizedStrings.Table[ "TI_ExpirationDate" ];
			SystemCertificatesGroupBox.Text = LocalizedStrings.Table[ "TI_Certificates" ];
			SystemIssuedToColumn.Text = LocalizedStrings.Table[ "TI_IssuedTo" ];
			SystemIssuedByColumn.Text = LocalizedStrings.Table[ "TI_IssuedBy" ];
			SystemExpirationColumn.Text = LocalizedStrings.Table[ "TI_ExpirationDate" ];
			KeyDataGroupBox.Text = LocalizedStrings.Table[ "TI_KeyData" ];
			KeyFormatLabel.Text = LocalizedStrings.Table[ "TI_KeyFormat" ];
			KeyFileDescriptionLabel.Text = LocalizedStrings.Table[ "TXT_KeyFileDesc" ];
			BrowsePfxButton.Text = LocalizedStrings.Table[ "BT_Browse" ];
			OpenPemButton.Text = LocalizedStrings.Table[ "BT_Open" ];
			OpenPpkButton.Text = LocalizedStrings.Table[ "BT_Open" ];
			OpenPublicKeyButton.Text = LocalizedStrings.Table[ "BT_Open" ];
			OpenSshPublicKeyButton.Text = LocalizedStrings.Table[ "BT_Open" ];
			OpenKeyFileButton.Text = LocalizedStrings.Table[ "BT_Open" ];
			BrowsePemButton.Text = LocalizedStrings.Table[ "BT_Browse" ];
			BrowsePpkButton.Text = LocalizedStrings.Table[ "BT_Browse" ];
			BrowsePublicKeyButton.Text = LocalizedStrings.Table[ "BT_Browse" ];
			BrowseSshPublicKeyButton.Text = LocalizedStrings.Table[ "BT_Browse" ];
			BrowseKeyFileButton.Text = LocalizedStrings.Table[ "BT_Browse" ];
			PemFileLabel.Text = LocalizedStrings.Table[ "TI_PEMFileLocation" ];
			PfxFileLabel.Text = LocalizedStrings.Table[ "TI_PFXFileLocation" ];
			PpkFileLabel.Text = LocalizedStrings.Table[ "TI_PPKFileLocation" ];
			KeyFileLocationLabel.Text = LocalizedStrings.Table[ "TI_FileLocation" ];
			PemDataGroupBox.Text = LocalizedStrings.Table[ "TI_PEMEncodedKey" ];
			PpkDataGroupBox.Text = LocalizedStrings.Table[ "TI_PEMEncodedKey" ];
			PemPasswordLabel.Text = LocalizedStrings.Table[ "TI_OptionalPassword" ];
			PfxPasswordLabel.Text = LocalizedStrings.Table[ "TI_OptionalPassword" ];
			PpkPasswordLabel.Text = LocalizedStrings.Table[ "TI_OptionalPassword" ];
			KeyFilePasswordLabel.Text = LocalizedStrings.Table[ "TI_OptionalPassword" ];
			SystemThumbprintColumn.Text = LocalizedStrings.Table[ "TI_Thumbprint" ];
			UserThumbprintColumn.Text = LocalizedStrings.Table[ "TI_Thumbprint" ];
			PfxThumbprintColumn.Text = LocalizedStrings.Table[ "TI_Thumbprint" ];
			KeyFileTab.Text = LocalizedStrings.Table[ "TI_KeyFile" ];
			KeyFileGroupBox.Text = LocalizedStrings.Table[ "TI_KeyFile" ];
			SystemStoreGroupBox.Text = LocalizedStrings.Table[ "TI_Store" ];
			UserStoreGroupBox.Text = LocalizedStrings.Table[ "TI_Store" ];
			UserAccountGroupBox.Text = LocalizedStrings.Table[ "TI_UserAccount" ];
			UserStoreTab.Text = LocalizedStrings.Table[ "TI_UserStore" ];
			SystemStoreTab.Text = LocalizedStrings.Table[ "TI_SystemStore" ];
			PpkFileGroupBox.Text = LocalizedStrings.Table[ "TI_PPKFile" ];
			ChangeUserButton.Text = LocalizedStrings.Table[ "TI_Change" ];
		}

		/// <summary>
		/// Builds and lays out the controls. Several controls share one handler that dispatches on
		/// sender: the four certificate lists use OnCertificateListClick, the Browse buttons
		/// OnBrowseClick and the Open buttons OnOpenClick. The OK button has both DialogResult.OK
		/// and OnOkClick, so OnOkClick runs on the click and the dialog then closes with OK.
		/// </summary>
		private void InitializeComponent( )
		{
			ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( CertificateSelectorForm ) );
			this.CancelButton = new System.Windows.Forms.Button( );
			this.OkButton = new System.Windows.Forms.Button( );
			this.ClearButton = new System.Windows.Forms.Button( );
			this.BrowseFileDialog = new System.Windows.Forms.OpenFileDialog( );
			this.MainTabControl = new System.Windows.Forms.TabControl( );
			this.SystemStoreTab = new System.Windows.Forms.TabPage( );
			this.SystemCertificatesGroupBox = new System.Windows.Forms.GroupBox( );
			this.SystemCertificatesListView = new System.Windows.Forms.ListView( );
			this.SystemIssuedToColumn = new System.Windows.Forms.ColumnHeader( );
			this.SystemIssuedByColumn = new System.Windows.Forms.ColumnHeader( );
			this.SystemExpirationColumn = new System.Windows.Forms.ColumnHeader( );
			this.SystemThumbprintColumn = new System.Windows.Forms.ColumnHeader( );
			this.SystemStoreGroupBox = new System.Windows.Forms.GroupBox( );
			this.SystemStoreComboBox = new System.Windows.Forms.ComboBox( );
			this.UserStoreTab = new System.Windows.Forms.TabPage( );
			this.UserAccountGroupBox = new System.Windows.Forms.GroupBox( );
			this.CurrentUserLabel = new System.Windows.Forms.Label( );
			this.ChangeUserButton = new System.Windows.Forms.Button( );
			this.UserCertificatesGroupBox = new System.Windows.Forms.GroupBox( );
			this.UserCertificatesListView = new System.Windows.Forms.ListView( );
			this.UserIssuedToColumn = new System.Windows.Forms.ColumnHeader( );
			this.UserIssuedByColumn = new System.Windows.Forms.ColumnHeader( );
			this.UserExpirationColumn = new System.Windows.Forms.ColumnHeader( );
			this.UserThumbprintColumn = new System.Windows.Forms.ColumnHeader( );
			this.UserStoreGroupBox = new System.Windows.Forms.GroupBox( );
			this.UserStoreComboBox = new System.Windows.Forms.ComboBox( );
			this.PfxFileTab = new System.Windows.Forms.TabPage( );
			this.PfxCertificatesGroupBox = new System.Windows.Forms.GroupBox( );
			this.PfxCertificatesListView = new System.Windows.Forms.ListView( );
			this.PfxIssuedToColumn = new System.Windows.Forms.ColumnHeader( );
			this.PfxIssuedByColumn = new System.Windows.Forms.ColumnHeader( );
			this.PfxExpirationColumn = new System.Windows.Forms.ColumnHeader( );
			this.PfxThumbprintColumn = new System.Windows.Forms.ColumnHeader( );
			this.PfxFileGroupBox = new System.Windows.Forms.GroupBox( );
			this.ShowPasswordCheckBox = new System.Windows.Forms.CheckBox( );
			this.PfxPasswordLabel = new System.Windows.Forms.Label( );
			this.PfxFileTextBox = new System.Windows.Forms.TextBox( );
			this.PfxPasswordTextBox = new System.Windows.Forms.TextBox( );
			this.BrowsePfxButton = new System.Windows.Forms.Button( );
			this.PfxFileLabel = new System.Windows.Forms.Label( );
			this.PemTab = new System.Windows.Forms.TabPage( );
			this.PemFileGroupBox = new System.Windows.Forms.GroupBox( );
			this.PemPasswordLabel = new System.Windows.Forms.Label( );
			this.PemPasswordTextBox = new System.Windows.Forms.TextBox( );
			this.PemFileLabel = new System.Windows.Forms.Label( );
			this.OpenPemButton = new System.Windows.Forms.Button( );
			this.PemFileTextBox = new System.Windows.Forms.TextBox( );
			this.BrowsePemButton = new System.Windows.Forms.Button( );
			this.PemDataGroupBox = new System.Windows.Forms.GroupBox( );
			this.PemDataTextBox = new System.Windows.Forms.TextBox( );
			this.PpkTab = new System.Windows.Forms.TabPage( );
			this.PpkFileGroupBox = new System.Windows.Forms.GroupBox( );
			this.PpkPasswordLabel = new System.Windows.Forms.Label( );
			this.PpkPasswordTextBox = new System.Windows.Forms.TextBox( );
			this.PpkFileLabel = new System.Windows.Forms.Label( );
			this.OpenPpkButton = new System.Windows.Forms.Button( );
			this.PpkFileTextBox = new System.Windows.Forms.TextBox( );
			this.BrowsePpkButton = new System.Windows.Forms.Button( );
			this.PpkDataGroupBox = new System.Windows.Forms.GroupBox( );
			this.PpkDataTextBox = new System.Windows.Forms.TextBox( );
			this.PublicKeyTab = new System.Windows.Forms.TabPage( );
			this.PublicKeyDataGroupBox = new System.Windows.Forms.GroupBox( );
			this.PublicKeyDataTextBox = new System.Windows.Forms.TextBox( );
			this.PublicKeyGroupBox = new System.Windows.Forms.GroupBox( );
			this.OpenPublicKeyButton = new System.Windows.Forms.Button( );
			this.PublicKeyFileTextBox = new System.Windows.Forms.TextBox( );
			this.BrowsePublicKeyButton = new System.Windows.Forms.Button( );
			this.SshPublicKeyTab = new System.Windows.Forms.TabPage( );
			this.SshPublicKeyGroupBox = new System.Windows.Forms.GroupBox( );
			this.OpenSshPublicKeyButton = new System.Windows.Forms.Button( );
			this.SshPublicKeyFileTextBox = new System.Windows.Forms.TextBox( );
			this.BrowseSshPublicKeyButton = new System.Windows.Forms.Button( );
			this.SshPublicKeyDataGroupBox = new System.Windows.Forms.GroupBox( );
			this.SshPublicKeyDataTextBox = new System.Windows.Forms.TextBox( );
			this.KeyFileTab = new System.Windows.Forms.TabPage( );
			this.KeyFileGroupBox = new System.Windows.Forms.GroupBox( );
			this.KeyFilePasswordLabel = new System.Windows.Forms.Label( );
			this.KeyFilePasswordTextBox = new System.Windows.Forms.TextBox( );
			this.KeyFileLocationLabel = new System.Windows.Forms.Label( );
			this.OpenKeyFileButton = new System.Windows.Forms.Button( );
			this.KeyFileTextBox = new System.Windows.Forms.TextBox( );
			this.BrowseKeyFileButton = new System.Windows.Forms.Button( );
			this.KeyDataGroupBox = new System.Windows.Forms.GroupBox( );
			this.KeyFormatLabel = new System.Windows.Forms.Label( );
			this.KeyFormatTextBox = new System.Windows.Forms.TextBox( );
			this.KeyFileDataTextBox = new System.Windows.Forms.TextBox( );
			this.KeyFileDescriptionLabel = new System.Windows.Forms.Label( );
			this.SecurityKeyTab = new System.Windows.Forms.TabPage( );
			this.SecurityKeyGroupBox = new System.Windows.Forms.GroupBox( );
			this.SecurityKeyCertificatesGroupBox = new System.Windows.Forms.GroupBox( );
			this.PkcsLibraryLabel = new System.Windows.Forms.Label( );
			this.PkcsLibraryTextBox = new System.Windows.Forms.TextBox( );
			this.BrowsePkcsLibraryButton = new System.Windows.Forms.Button( );
			this.SecurityKeyHardwareLabel = new System.Windows.Forms.Label( );
			this.SecurityKeyComboBox = new System.Windows.Forms.ComboBox( );
			this.SecurityKeyPinLabel = new System.Windows.Forms.Label( );
			this.SecurityKeyPinTextBox = new System.Windows.Forms.TextBox( );
			this.OpenSecurityKeyButton = new System.Windows.Forms.Button( );
			this.SecurityKeyCertificatesListView = new System.Windows.Forms.ListView( );
			this.SecurityKeyIssuedToColumn = new System.Windows.Forms.ColumnHeader( );
			this.SecurityKeyIssuedByColumn = new System.Windows.Forms.ColumnHeader( );
			this.SecurityKeyExpirationColumn = new System.Windows.Forms.ColumnHeader( );
			this.SecurityKeyThumbprintColumn = new System.Windows.Forms.ColumnHeader( );
			this.MainTabControl.SuspendLayout( );
			this.SystemStoreTab.SuspendLayout( );
			this.SystemCertificatesGroupBox.SuspendLayout( );
			this.SystemStoreGroupBox.SuspendLayout( );
			this.UserStoreTab.SuspendLayout( );
			this.UserAccountGroupBox.SuspendLayout( );
			this.UserCertificatesGroupBox.SuspendLayout( );
			this.UserStoreGroupBox.SuspendLayout( );
			this.PfxFileTab.SuspendLayout( );
			this.PfxCertificatesGroupBox.SuspendLayout( );
			this.PfxFileGroupBox.SuspendLayout( );
			this.PemTab.SuspendLayout( );
			this.PemFileGroupBox.SuspendLayout( );
			this.PemDataGroupBox.SuspendLayout( );
			this.PpkTab.SuspendLayout( );
			this.PpkFileGroupBox.SuspendLayout( );
			this.PpkDataGroupBox.SuspendLayout( );
			this.PublicKeyTab.SuspendLayout( );
			this.PublicKeyDataGroupBox.SuspendLayout( );
			this.PublicKeyGroupBox.SuspendLayout( );
			this.SshPublicKeyTab.SuspendLayout( );
			this.SshPublicKeyGroupBox.SuspendLayout( );
			this.SshPublicKeyDataGroupBox.SuspendLayout( );
			this.KeyFileTab.SuspendLayout( );
			this.KeyFileGroupBox.SuspendLayout( );
			this.KeyDataGroupBox.SuspendLayout( );
			this.SecurityKeyTab.SuspendLayout( );
			this.SecurityKeyGroupBox.SuspendLayout( );
			this.SecurityKeyCertificatesGroupBox.SuspendLayout( );
			this.SuspendLayout( );
			// 
			// bCancel
			// 
			this.CancelButton.Anchor = ( ( AnchorStyles ) ( ( AnchorStyles.Bottom | AnchorStyles.Right ) ) );
			this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButton.Location = new System.Drawing.Point( 525, 334 );
			this.CancelButton.Name = "bCancel";
			this.CancelButton.Size = new System.Drawing.Size( 75, 23 );
			this.CancelButton.TabIndex = 6;
			this.CancelButton.Text = "&Cancel";
			// 
			// bOK
			// 
			this.OkButton.Anchor = ( ( AnchorStyles )( ( AnchorStyles.Bottom | AnchorStyles.Right ) ) );
			this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OkButton.Enabled = false;
			this.OkButton.Location = new System.Drawing.Point( 444, 334 );
			this.OkButton.Name = "bOK";
			this.OkButton.Size = new System.Drawing.Size( 75, 23 );
			this.OkButton.TabIndex = 5;
			this.OkButton.Text = "&OK";
			this.OkButton.Click += new System.EventHandler( this.OnOkClick );
			// 
			// bClear
			// 
			this.ClearButton.Anchor = ( ( AnchorStyles )( ( AnchorStyles.Bottom | AnchorStyles.Right ) ) );
			this.ClearButton.Enabled = false;
			this.ClearButton.Location = new System.Drawing.Point( 12, 334 );
			this.ClearButton.Name = "bClear";
			this.ClearButton.Size = new System.Drawing.Size( 75, 23 );
			this.ClearButton.TabIndex = 6;
			this.ClearButton.Text = "Clea&r";
			this.ClearButton.Click += new System.EventHandler( this.OnClearClick );
			// 
			// tcTabs
			// 
			this.MainTabControl.Anchor = ( ( AnchorStyles )( ( ( ( AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left ) | AnchorStyles.Right ) ) ) );
			this.MainTabControl.Controls.Add( this.SystemStoreTab );
			this.MainTabControl.Controls.Add( this.UserStoreTab );
			this.MainTabControl.Controls.Add( this.PfxFileTab );
			this.MainTabControl.Controls.Add( this.PemTab );
			this.MainTabControl.Controls.Add( this.PpkTab );
			this.MainTabControl.Controls.Add( this.PublicKeyTab );
			this.MainTabControl.Controls.Add( this.SshPublicKeyTab );
			this.MainTabControl.Controls.Add( this.KeyFileTab );
			this.MainTabControl.Controls.Add( this.SecurityKeyTab );
			this.MainTabControl.Location = new System.Drawing.Point( 12, 12 );
			this.MainTabControl.Name = "tcTabs";
			this.MainTabControl.SelectedIndex = 0;
			this.MainTabControl.Size = new System.Drawing.Size( 588, 316 );
			this.MainTabControl.TabIndex = 7;
			this.MainTabControl.SelectedIndexChanged += new System.EventHandler( this.OnTabChanged );
			// 
			// tpSystemStore
			// 
			this.SystemStoreTab.Controls.Add( this.SystemCertificatesGroupBox );
			this.SystemStoreTab.Controls.Add( this.SystemStoreGroupBox );
			this.SystemStoreTab.Location = new System.Drawing.Point( 4, 22 );
			this.SystemStoreTab.Name = "tpSystemStore";
			this.SystemStoreTab.Size = new System.Drawing.Size( 580, 290 );
			this.SystemStoreTab.TabIndex = 0;
			this.SystemStoreTab.Text = "System Store";
			// 
			// gbSystemCerts
			// 
			this.SystemCertificatesGroupBox.Anchor = ( ( AnchorStyles )( ( ( ( AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left ) | AnchorStyles.Right ) ) ) );
			this.SystemCertificatesGroupBox.Controls.Add( this.SystemCertificatesListView );
			this.SystemCertificatesGroupBox.Location = new System.Drawing.Point( 3, 55 );
			this.SystemCertificatesGroupBox.Name = "gbSystemCerts";
			this.SystemCertificatesGroupBox.Size = new System.Drawing.Size( 574, 232 );
			this.SystemCertificatesGroupBox.TabIndex = 1;
			this.SystemCertificatesGroupBox.TabStop = false;
			this.SystemCertificatesGroupBox.Text = "Certificates";
			// 
			// lvwSystemCerts
			// 
			this.SystemCertificatesListView.AllowColumnReorder = true;
			this.SystemCertificatesListView.Anchor = ( ( AnchorStyles )( ( ( ( AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left ) | AnchorStyles.Right ) ) ) );
			this.SystemCertificatesListView.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.SystemIssuedToColumn,
            this.SystemIssuedByColumn,
            this.SystemExpirationColumn,
            this.SystemThumbprintColumn} );
			this.SystemCertificatesListView.FullRowSelect = true;
			this.SystemCertificatesListView.HideSelection = false;
			this.SystemCertificatesListView.Location = new System.Drawing.Point( 6, 19 );
			this.SystemCertificatesListView.MultiSelect = false;
			this.SystemCertificatesListView.Name = "lvwSystemCerts";
			this.SystemCertificatesListView.Size = new System.Drawing.Size( 562, 207 );
			this.SystemCertificatesListView.LabelEdit = false;
			this.SystemCertificatesListView.TabIndex = 0;
			this.SystemCertificatesListView.UseCompatibleStateImageBehavior = false;
			this.SystemCertificatesListView.View = System.Windows.Forms.View.Details;
			this.SystemCertificatesListView.Click += new System.EventHandler( this.OnCertificateListClick );
			// 
			// clmSystemCertsIssuedTo
			// 
			this.SystemIssuedToColumn.Text = "Issued To";
			this.SystemIssuedToColumn.Width = 178;
			// 
			// clmSystemCertsIssuedBy
			// 
			this.SystemIssuedByColumn.Text = "Issued By";
			this.SystemIssuedByColumn.Width = 178;
			// 
			// clmSystemCertsExpDate
			// 
			this.SystemExpirationColumn.Text = "Expiration Date";
			this.SystemExpirationColumn.Width = 85;
			// 
			// clmSystemCertThumb
			// 
			this.SystemThumbprintColumn.Text = "Thumbprint";
			this.SystemThumbprintColumn.Width = 120;
			// 
			// gbSystemStores
			// 
			this.SystemStoreGroupBox.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left ) 
            | AnchorStyles.Right ) ) );
			this.SystemStoreGroupBox.Controls.Add( this.SystemStoreComboBox );
			this.SystemStoreGroupBox.Location = new System.Drawing.Point( 3, 3 );
			this.SystemStoreGroupBox.Name = "gbSystemStores";
			this.SystemStoreGroupBox.Size = new System.Drawing.Size( 574, 46 );
			this.SystemStoreGroupBox.TabIndex = 0;
			this.SystemStoreGroupBox.TabStop = false;
			this.SystemStoreGroupBox.Text = "Store";
			// 
			// cbSystemStores
			// 
			this.SystemStoreComboBox.Anchor = ( ( AnchorStyles )( ( AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right ) ) );
			this.SystemStoreComboBox.Location = new System.Drawing.Point( 6, 19 );
			this.SystemStoreComboBox.Name = "cbSystemStores";
			this.SystemStoreComboBox.Size = new System.Drawing.Size( 562, 21 );
			this.SystemStoreComboBox.TabIndex = 0;
			this.SystemStoreComboBox.SelectedIndexChanged += new System.EventHandler( this.OnSystemStoreChanged );
			// 
			// tpUserStore
			// 
			this.UserStoreTab.Controls.Add( this.UserAccountGroupBox );
			this.UserStoreTab.Controls.Add( this.UserCertificatesGroupBox );
			this.UserStoreTab.Controls.Add( this.UserStoreGroupBox );
			this.UserStoreTab.Location = new System.Drawing.Point( 4, 22 );
			this.UserStoreTab.Name = "tpUserStore";
			this.UserStoreTab.Size = new System.Drawing.Size( 580, 290 );
			this.UserStoreTab.TabIndex = 1;
			this.UserStoreTab.Text = "User Store";
			// 
			// gbUser
			// 
			this.UserAccountGroupBox.Anchor = ( ( AnchorStyles )( ( AnchorStyles.Top | AnchorStyles.Right ) ) );
			this.UserAccountGroupBox.Controls.Add( this.CurrentUserLabel );
			this.UserAccountGroupBox.Controls.Add( this.ChangeUserButton );
			this.UserAccountGroupBox.Location = new System.Drawing.Point( 329, 3 );
			this.UserAccountGroupBox.Name = "gbUser";
			this.UserAccountGroupBox.Size = new System.Drawing.Size( 248, 46 );
			this.UserAccountGroupBox.TabIndex = 1;
			this.UserAccountGroupBox.TabStop = false;
			this.UserAccountGroupBox.Text = "User Account";
			// 
			// lblCurrentUser
			// 
			this.CurrentUserLabel.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left ) | AnchorStyles.Right ) ) );
			this.CurrentUserLabel.Location = new System.Drawing.Point( 6, 22 );
			this.CurrentUserLabel.Name = "lblCurrentUser";
			this.CurrentUserLabel.Size = new System.Drawing.Size( 155, 18 );
			this.CurrentUserLabel.TabIndex = 0;
			this.CurrentUserLabel.Text = "Current User";
			// 
			// bChangeUser
			// 
			this.ChangeUserButton.Location = new System.Drawing.Point( 167, 17 );
			this.ChangeUserButton.Name = "bChangeUser";
			this.ChangeUserButton.Size = new System.Drawing.Size( 75, 23 );
			this.ChangeUserButton.TabIndex = 1;
			this.ChangeUserButton.Text = "Change...";
			this.ChangeUserButton.Click += new System.EventHandler( this.OnChangeUserClick );
			// 
			// gbUserCerts
			// 
			this.UserCertificatesGroupBox.Anchor = ( ( AnchorStyles )( ( ( ( AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left ) | AnchorStyles.Right ) ) ) );
			this.UserCertificatesGroupBox.Controls.Add( this.UserCertificatesListView );
			this.UserCertificatesGroupBox.Location = new System.Drawing.Point( 3, 55 );
			this.UserCertificatesGroupBox.Name = "gbUserCerts";
			this.UserCertificatesGroupBox.Size = new System.Drawing.Size( 574, 232 );
			this.UserCertificatesGroupBox.TabIndex = 2;
			this.UserCertificatesGroupBox.TabStop = false;
			this.UserCertificatesGroupBox.Text = "Certificates";
			// 
			// lvwUserCerts
			// 
			this.UserCertificatesListView.Anchor = ( ( AnchorStyles )( ( ( ( AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left ) | AnchorStyles.Right ) ) ) );
			this.UserCertificatesListView.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.UserIssuedToColumn,
            this.UserIssuedByColumn,
            this.UserExpirationColumn,
            this.UserThumbprintColumn} );
			this.UserCertificatesListView.FullRowSelect = true;
			this.UserCertificatesListView.HideSelection = false;
			this.UserCertificatesListView.Location = new System.Drawing.Point( 6, 19 );
			this.UserCertificatesListView.MultiSelect = false;
			this.UserCertificatesListView.Name = "lvwUserCerts";
			this.UserCertificatesListView.Size = new System.Drawing.Size( 562, 207 );
			this.UserCertificatesListView.LabelEdit = false;
			this.UserCertificatesListView.TabIndex = 0;
			this.UserCertificatesListView.UseCompatibleStateImageBehavior = false;
			this.UserCertificatesListView.View = System.Windows.Forms.View.Details;
			this.UserCertificatesListView.Click += new System.EventHandler( this.OnCertificateListClick );
			// 
			// columnHeader1
			// 
			this.UserIssuedToColumn.Text = "Issued To";
			this.UserIssuedToColumn.Width = 178;
			// 
			// columnHeader2
			// 
			this.UserIssuedByColumn.Text = "Issued By";
			this.UserIssuedByColumn.Width = 178;
			// 
			// columnHeader3
			// 
			this.UserExpirationColumn.Text = "Expiration Date";
			this.UserExpirationColumn.Width = 85;
			// 
			// columnHeader4
			// 
			this.UserThumbprintColumn.Text = "Thumbprint";
			this.UserThumbprintColumn.Width = 120;
			// 
			// gbUserStores
			// 
			this.UserStoreGroupBox.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left ) 
            | AnchorStyles.Right ) ) );
			this.UserStoreGroupBox.Controls.Add( this.UserStoreComboBox );
			this.UserStoreGroupBox.Location = new System.Drawing.Point( 3, 3 );
			this.UserStoreGroupBox.Name = "gbUserStores";
			this.UserStoreGroupBox.Size = new System.Drawing.Size( 320, 46 );
			this.UserStoreGroupBox.TabIndex = 0;
			this.UserStoreGroupBox.TabStop = false;
			this.UserStoreGroupBox.Text = "Store";
			// 
			// cbUserStores
			// 
			this.UserStoreComboBox.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left ) 
            | AnchorStyles.Right ) ) );
			this.UserStoreComboBox.Location = new System.Drawing.Point( 6, 19 );
			this.UserStoreComboBox.Name = "cbUserStores";
			this.UserStoreComboBox.Size = new System.Drawing.Size( 308, 21 );
			this.UserStoreComboBox.TabIndex = 0;
			this.UserStoreComboBox.SelectedIndexChanged += new System.EventHandler( this.OnUserStoreChanged );
			// 
			// tpPFXStore
			// 
			this.PfxFileTab.Controls.Add( this.PfxCertificatesGroupBox );
			this.PfxFileTab.Controls.Add( this.PfxFileGroupBox );
			this.PfxFileTab.Location = new System.Drawing.Point( 4, 22 );
			this.PfxFileTab.Name = "tpPFXStore";
			this.PfxFileTab.Size = new System.Drawing.Size( 580, 290 );
			this.PfxFileTab.TabIndex = 2;
			this.PfxFileTab.Text = "PFX File";
			// 
			// gbPFXCertificates
			// 
			this.PfxCertificatesGroupBox.Anchor = ( ( AnchorStyles )( ( ( ( AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left ) | AnchorStyles.Right ) ) ) );
			this.PfxCertificatesGroupBox.Controls.Add( this.PfxCertificatesListView );
			this.PfxCertificatesGroupBox.Location = new System.Drawing.Point( 3, 83 );
			this.PfxCertificatesGroupBox.Name = "gbPFXCertificates";
			this.PfxCertificatesGroupBox.Size = new System.Drawing.Size( 574, 204 );
			this.PfxCertificatesGroupBox.TabIndex = 1; 
			this.PfxCertificatesGroupBox.TabStop = false;
			this.PfxCertificatesGroupBox.Text = "Certificates";
			// 
			// lvwPFXCerts
			// 
			this.PfxCertificatesListView.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PfxCertificatesListView.Columns.AddRange(new ColumnHeader[] {
            this.PfxIssuedToColumn,
            this.PfxIssuedByColumn,
            this.PfxExpirationColumn,
            this.PfxThumbprintColumn});
			this.PfxCertificatesListView.FullRowSelect = true;
			this.PfxCertificatesListView.HideSelection = false;
			this.PfxCertificatesListView.Location = new System.Drawing.Point(6, 19);
			this.PfxCertificatesListView.MultiSelect = false;
			this.PfxCertificatesListView.Name = "lvwPFXCerts";
			this.PfxCertificatesListView.Size = new System.Drawing.Size(562, 179);
			this.PfxCertificatesListView.LabelEdit = false;
			this.PfxCertificatesListView.TabIndex = 0;
			this.PfxCertificatesListView.UseCompatibleStateImageBehavior = false;
			this.PfxCertificatesListView.View = View.Details;
			this.PfxCertificatesListView.Click += new System.EventHandler(this.OnCertificateListClick);
			// 
			// clmPFXCertsIssuedTo
			// 
			this.PfxIssuedToColumn.Text = "Issued To";
			this.PfxIssuedToColumn.Width = 178;
			// 
			// clmPFXCertsIssuedBy
			// 
			this.PfxIssuedByColumn.Text = "Issued By";
			this.PfxIssuedByColumn.Width = 178;
			// 
			// clmPFXCertsExpDate
			// 
			this.PfxExpirationColumn.Text = "Expiration Date";
			this.PfxExpirationColumn.Width = 85;
			// 
			// clmPFXCertThumb
			// 
			this.PfxThumbprintColumn.Text = "Thumbprint";
			this.PfxThumbprintColumn.Width = 120;
			// 
			// gbPFXStore
			// 
			this.PfxFileGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PfxFileGroupBox.Controls.Add(this.ShowPasswordCheckBox);
			this.PfxFileGroupBox.Controls.Add(this.PfxPasswordLabel);
			this.PfxFileGroupBox.Controls.Add(this.PfxFileTextBox);
			this.PfxFileGroupBox.Controls.Add(this.PfxPasswordTextBox);
			this.PfxFileGroupBox.Controls.Add(this.BrowsePfxButton);
			this.PfxFileGroupBox.Controls.Add(this.PfxFileLabel);
			this.PfxFileGroupBox.Location = new System.Drawing.Point(3, 3);
			this.PfxFileGroupBox.Name = "gbPFXStore";
			this.PfxFileGroupBox.Size = new System.Drawing.Size(574, 74);
			this.PfxFileGroupBox.TabIndex = 0;
			this.PfxFileGroupBox.TabStop = false;
			this.PfxFileGroupBox.Text = "PFX File";
			// 
			// ckbPFXShowPSW
			// 
			this.ShowPasswordCheckBox.AutoSize = true;
			this.ShowPasswordCheckBox.Location = new System.Drawing.Point(466, 49);
			this.ShowPasswordCheckBox.Name = "ckbPFXShowPSW";
			this.ShowPasswordCheckBox.Size = new System.Drawing.Size(102, 17);
			this.ShowPasswordCheckBox.TabIndex = 5;
			this.ShowPasswordCheckBox.Text = "S&how Password";
			this.ShowPasswordCheckBox.UseVisualStyleBackColor = true;
			this.ShowPasswordCheckBox.CheckedChanged += new System.EventHandler(this.OnShowPasswordChanged);
			// 
			// lblPFXPassword
			// 
			this.PfxPasswordLabel.Location = new System.Drawing.Point(6, 50);
			this.PfxPasswordLabel.Name = "lblPFXPassword";
			this.PfxPasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.PfxPasswordLabel.TabIndex = 3;
			this.PfxPasswordLabel.Text = "&Password (Optional):";
			// 
			// tbPFXFile
			// 
			this.PfxFileTextBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PfxFileTextBox.Location = new System.Drawing.Point(132, 18);
			this.PfxFileTextBox.Name = "tbPFXFile";
			this.PfxFileTextBox.Size = new System.Drawing.Size(328, 20);
			this.PfxFileTextBox.TabIndex = 1;
			this.PfxFileTextBox.ReadOnly = true;
			this.PfxFileTextBox.TextChanged += new System.EventHandler(this.OnPfxFileChanged);
			// 
			// tbPFXPassword
			// 
			this.PfxPasswordTextBox.Location = new System.Drawing.Point(132, 47);
			this.PfxPasswordTextBox.Name = "tbPFXPassword";
			this.PfxPasswordTextBox.Size = new System.Drawing.Size(328, 20);
			this.PfxPasswordTextBox.TabIndex = 4;
			this.PfxPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// bBrowseOpenPFX
			// 
			this.BrowsePfxButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowsePfxButton.Location = new System.Drawing.Point(466, 16);
			this.BrowsePfxButton.Name = "bBrowseOpenPFX";
			this.BrowsePfxButton.Size = new System.Drawing.Size(75, 23);
			this.BrowsePfxButton.TabIndex = 2;
			this.BrowsePfxButton.Text = "&Browse...";
			this.BrowsePfxButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// lblPFXFile
			// 
			this.PfxFileLabel.Location = new System.Drawing.Point(6, 21);
			this.PfxFileLabel.Name = "lblPFXFile";
			this.PfxFileLabel.Size = new System.Drawing.Size(120, 13);
			this.PfxFileLabel.TabIndex = 0;
			this.PfxFileLabel.Text = "PFX &File Location:";
			// 
			// tpPEMStore
			// 
			this.PemTab.Controls.Add(this.PemFileGroupBox);
			this.PemTab.Controls.Add(this.PemDataGroupBox);
			this.PemTab.Location = new System.Drawing.Point(4, 22);
			this.PemTab.Name = "tpPEMStore";
			this.PemTab.Size = new System.Drawing.Size(580, 290);
			this.PemTab.TabIndex = 3;
			this.PemTab.Text = "PEM";
			// 
			// gbPEMFile
			// 
			this.PemFileGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PemFileGroupBox.Controls.Add(this.PemPasswordLabel);
			this.PemFileGroupBox.Controls.Add(this.PemPasswordTextBox);
			this.PemFileGroupBox.Controls.Add(this.PemFileLabel);
			this.PemFileGroupBox.Controls.Add(this.OpenPemButton);
			this.PemFileGroupBox.Controls.Add(this.PemFileTextBox);
			this.PemFileGroupBox.Controls.Add(this.BrowsePemButton);
			this.PemFileGroupBox.Location = new System.Drawing.Point(3, 3);
			this.PemFileGroupBox.Name = "gbPEMFile";
			this.PemFileGroupBox.Size = new System.Drawing.Size(574, 74);
			this.PemFileGroupBox.TabIndex = 0;
			this.PemFileGroupBox.TabStop = false;
			this.PemFileGroupBox.Text = "PEM File";
			// 
			// lblPEMPassword
			// 
			this.PemPasswordLabel.Location = new System.Drawing.Point(6, 50);
			this.PemPasswordLabel.Name = "lblPEMPassword";
			this.PemPasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.PemPasswordLabel.TabIndex = 3;
			this.PemPasswordLabel.Text = "&Password (Optional):";
			// 
			// tbPEMPassword
			// 
			this.PemPasswordTextBox.Location = new System.Drawing.Point(132, 47);
			this.PemPasswordTextBox.Name = "tbPEMPassword";
			this.PemPasswordTextBox.Size = new System.Drawing.Size(200, 20);
			this.PemPasswordTextBox.TabIndex = 4;
			this.PemPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// lblPEMFile
			// 
			this.PemFileLabel.Location = new System.Drawing.Point(6, 21);
			this.PemFileLabel.Name = "lblPEMFile";
			this.PemFileLabel.Size = new System.Drawing.Size(120, 13);
			this.PemFileLabel.TabIndex = 0;
			this.PemFileLabel.Text = "PEM &File Location:";
			// 
			// bOpenPEM
			// 
			this.OpenPemButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.OpenPemButton.Location = new System.Drawing.Point(493, 45);
			this.OpenPemButton.Name = "bOpenPEM";
			this.OpenPemButton.Size = new System.Drawing.Size(75, 23);
			this.OpenPemButton.TabIndex = 5;
			this.OpenPemButton.Text = "Op&en";
			this.OpenPemButton.Click += new System.EventHandler(this.OnOpenClick);
			// 
			// tbPEMFile
			// 
			this.PemFileTextBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PemFileTextBox.Location = new System.Drawing.Point(132, 18);
			this.PemFileTextBox.Name = "tbPEMFile";
			this.PemFileTextBox.Size = new System.Drawing.Size(355, 20);
			this.PemFileTextBox.TabIndex = 1;
			this.PemFileTextBox.TextChanged += new System.EventHandler(this.OnPemFileChanged);
			// 
			// bBrowsePEM
			// 
			this.BrowsePemButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowsePemButton.Location = new System.Drawing.Point(493, 16);
			this.BrowsePemButton.Name = "bBrowsePEM";
			this.BrowsePemButton.Size = new System.Drawing.Size(75, 23);
			this.BrowsePemButton.TabIndex = 2;
			this.BrowsePemButton.Text = "&Browse...";
			this.BrowsePemButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// gbPEMData
			// 
			this.PemDataGroupBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PemDataGroupBox.Controls.Add(this.PemDataTextBox);
			this.PemDataGroupBox.Location = new System.Drawing.Point(3, 83);
			this.PemDataGroupBox.Name = "gbPEMData";
			this.PemDataGroupBox.Size = new System.Drawing.Size(574, 204);
			this.PemDataGroupBox.TabIndex = 1;
			this.PemDataGroupBox.TabStop = false;
			this.PemDataGroupBox.Text = "PEM-Encoded Key";
			// 
			// tbPEMData
			// 
			this.PemDataTextBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PemDataTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
			this.PemDataTextBox.Location = new System.Drawing.Point(6, 19);
			this.PemDataTextBox.Multiline = true;
			this.PemDataTextBox.Name = "tbPEMData";
			this.PemDataTextBox.ScrollBars = ScrollBars.Both;
			this.PemDataTextBox.Size = new System.Drawing.Size(562, 179);
			this.PemDataTextBox.TabIndex = 0;
			// 
			// tpPPKStore
			// 
			this.PpkTab.Controls.Add(this.PpkFileGroupBox);
			this.PpkTab.Controls.Add(this.PpkDataGroupBox);
			this.PpkTab.Location = new System.Drawing.Point(4, 22);
			this.PpkTab.Name = "tpPPKStore";
			this.PpkTab.Size = new System.Drawing.Size(580, 290);
			this.PpkTab.TabIndex = 3;
			this.PpkTab.Text = "PPK";
			// 
			// gbPPKFile
			// 
			this.PpkFileGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PpkFileGroupBox.Controls.Add(this.PpkPasswordLabel);
			this.PpkFileGroupBox.Controls.Add(this.PpkPasswordTextBox);
			this.PpkFileGroupBox.Controls.Add(this.PpkFileLabel);
			this.PpkFileGroupBox.Controls.Add(this.OpenPpkButton);
			this.PpkFileGroupBox.Controls.Add(this.PpkFileTextBox);
			this.PpkFileGroupBox.Controls.Add(this.BrowsePpkButton);
			this.PpkFileGroupBox.Location = new System.Drawing.Point(3, 3);
			this.PpkFileGroupBox.Name = "gbPPKFile";
			this.PpkFileGroupBox.Size = new System.Drawing.Size(574, 74);
			this.PpkFileGroupBox.TabIndex = 0;
			this.PpkFileGroupBox.TabStop = false;
			this.PpkFileGroupBox.Text = "PPK File";
			// 
			// lblPPKPassword
			// 
			this.PpkPasswordLabel.Location = new System.Drawing.Point(6, 50);
			this.PpkPasswordLabel.Name = "lblPPKPassword";
			this.PpkPasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.PpkPasswordLabel.TabIndex = 3;
			this.PpkPasswordLabel.Text = "&Password (Optional):";
			// 
			// tbPPKPassword
			// 
			this.PpkPasswordTextBox.Location = new System.Drawing.Point(132, 47);
			this.PpkPasswordTextBox.Name = "tbPPKPassword";
			this.PpkPasswordTextBox.Size = new System.Drawing.Size(200, 20);
			this.PpkPasswordTextBox.TabIndex = 4;
			this.PpkPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// lblPPKFile
			// 
			this.PpkFileLabel.Location = new System.Drawing.Point(6, 21);
			this.PpkFileLabel.Name = "lblPPKFile";
			this.PpkFileLabel.Size = new System.Drawing.Size(120, 13);
			this.PpkFileLabel.TabIndex = 0;
			this.PpkFileLabel.Text = "PPK &File Location:";
			// 
			// bOpenPPK
			// 
			this.OpenPpkButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.OpenPpkButton.Location = new System.Drawing.Point(493, 45);
			this.OpenPpkButton.Name = "bOpenPPK";
			this.OpenPpkButton.Size = new System.Drawing.Size(75, 23);
			this.OpenPpkButton.TabIndex = 5;
			this.OpenPpkButton.Text = "Op&en";
			this.OpenPpkButton.Click += new System.EventHandler(this.OnOpenClick);
			// 
			// tbPPKFile
			// 
			this.PpkFileTextBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PpkFileTextBox.Location = new System.Drawing.Point(132, 18);
			this.PpkFileTextBox.Name = "tbPPKFile";
			this.PpkFileTextBox.Size = new System.Drawing.Size(355, 20);
			this.PpkFileTextBox.TabIndex = 1;
			this.PpkFileTextBox.TextChanged += new System.EventHandler(this.OnPpkFileChanged);
			// 
			// bBrowsePPK
			// 
			this.BrowsePpkButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowsePpkButton.Location = new System.Drawing.Point(493, 16);
			this.BrowsePpkButton.Name = "bBrowsePPK";
			this.BrowsePpkButton.Size = new System.Drawing.Size(75, 23);
			this.BrowsePpkButton.TabIndex = 2;
			this.BrowsePpkButton.Text = "&Browse...";
			this.BrowsePpkButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// gbPPKData
			// 
			this.PpkDataGroupBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PpkDataGroupBox.Controls.Add(this.PpkDataTextBox);
			this.PpkDataGroupBox.Location = new System.Drawing.Point(3, 83);
			this.PpkDataGroupBox.Name = "gbPPKData";
			this.PpkDataGroupBox.Size = new System.Drawing.Size(574, 204);
			this.PpkDataGroupBox.TabIndex = 1;
			this.PpkDataGroupBox.TabStop = false;
			this.PpkDataGroupBox.Text = "PEM-Encoded Key";
			// 
			// tbPPKData
			// 
			this.PpkDataTextBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PpkDataTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
			this.PpkDataTextBox.Location = new System.Drawing.Point(6, 19);
			this.PpkDataTextBox.Multiline = true;
			this.PpkDataTextBox.Name = "tbPPKData";
			this.PpkDataTextBox.ScrollBars = ScrollBars.Both;
			this.PpkDataTextBox.Size = new System.Drawing.Size(562, 179);
			this.PpkDataTextBox.TabIndex = 0;
			// 
			// tpPublicKey
			// 
			this.PublicKeyTab.Controls.Add(this.PublicKeyDataGroupBox);
			this.PublicKeyTab.Controls.Add(this.PublicKeyGroupBox);
			this.PublicKeyTab.Location = new System.Drawing.Point(4, 22);
			this.PublicKeyTab.Name = "tpPublicKey";
			this.PublicKeyTab.Size = new System.Drawing.Size(580, 290);
			this.PublicKeyTab.TabIndex = 4;
			this.PublicKeyTab.Text = "Public Key / Certificate";
			// 
			// gbPublicKeyData
			// 
			this.PublicKeyDataGroupBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PublicKeyDataGroupBox.Controls.Add(this.PublicKeyDataTextBox);
			this.PublicKeyDataGroupBox.Location = new System.Drawing.Point(3, 55);
			this.PublicKeyDataGroupBox.Name = "gbPublicKeyData";
			this.PublicKeyDataGroupBox.Size = new System.Drawing.Size(574, 232);
			this.PublicKeyDataGroupBox.TabIndex = 1;
			this.PublicKeyDataGroupBox.TabStop = false;
			this.PublicKeyDataGroupBox.Text = "Public Key Data";
			// 
			// tbPublicKeyData
			// 
			this.PublicKeyDataTextBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.PublicKeyDataTextBox.Font = new System.Drawing.Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.PublicKeyDataTextBox.Location = new System.Drawing.Point(6, 19);
			this.PublicKeyDataTextBox.Multiline = true;
			this.PublicKeyDataTextBox.Name = "tbPublicKeyData";
			this.PublicKeyDataTextBox.ScrollBars = ScrollBars.Both;
			this.PublicKeyDataTextBox.Size = new System.Drawing.Size(562, 207);
			this.PublicKeyDataTextBox.TabIndex = 0;
			this.PublicKeyDataTextBox.ModifiedChanged += new System.EventHandler(this.OnPublicKeyDataModified);
			// 
			// gbPublicKey
			// 
			this.PublicKeyGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PublicKeyGroupBox.Controls.Add(this.OpenPublicKeyButton);
			this.PublicKeyGroupBox.Controls.Add(this.PublicKeyFileTextBox);
			this.PublicKeyGroupBox.Controls.Add(this.BrowsePublicKeyButton);
			this.PublicKeyGroupBox.Location = new System.Drawing.Point(3, 3);
			this.PublicKeyGroupBox.Name = "gbPublicKey";
			this.PublicKeyGroupBox.Size = new System.Drawing.Size(574, 46);
			this.PublicKeyGroupBox.TabIndex = 0;
			this.PublicKeyGroupBox.TabStop = false;
			this.PublicKeyGroupBox.Text = "Public Key";
			// 
			// bOpenPublicKey
			// 
			this.OpenPublicKeyButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.OpenPublicKeyButton.Location = new System.Drawing.Point(493, 17);
			this.OpenPublicKeyButton.Name = "bOpenPublicKey";
			this.OpenPublicKeyButton.Size = new System.Drawing.Size(75, 23);
			this.OpenPublicKeyButton.TabIndex = 2;
			this.OpenPublicKeyButton.Text = "Op&en";
			this.OpenPublicKeyButton.Click += new System.EventHandler(this.OnOpenClick);
			// 
			// tbPublicKeyFile
			// 
			this.PublicKeyFileTextBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.PublicKeyFileTextBox.Location = new System.Drawing.Point(6, 19);
			this.PublicKeyFileTextBox.Name = "tbPublicKeyFile";
			this.PublicKeyFileTextBox.Size = new System.Drawing.Size(400, 20);
			this.PublicKeyFileTextBox.TabIndex = 0;
			// 
			// bBrowsePublicKey
			// 
			this.BrowsePublicKeyButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowsePublicKeyButton.Location = new System.Drawing.Point(412, 17);
			this.BrowsePublicKeyButton.Name = "bBrowsePublicKey";
			this.BrowsePublicKeyButton.Size = new System.Drawing.Size(75, 23);
			this.BrowsePublicKeyButton.TabIndex = 1;
			this.BrowsePublicKeyButton.Text = "&Browse...";
			this.BrowsePublicKeyButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// tpSSHPublicKey
			// 
			this.SshPublicKeyTab.Controls.Add(this.SshPublicKeyGroupBox);
			this.SshPublicKeyTab.Controls.Add(this.SshPublicKeyDataGroupBox);
			this.SshPublicKeyTab.Location = new System.Drawing.Point(4, 22);
			this.SshPublicKeyTab.Name = "tpSSHPublicKey";
			this.SshPublicKeyTab.Size = new System.Drawing.Size(580, 290);
			this.SshPublicKeyTab.TabIndex = 5;
			this.SshPublicKeyTab.Text = "SSH Public Key";
			// 
			// gbSSHPublicKey
			// 
			this.SshPublicKeyGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.SshPublicKeyGroupBox.Controls.Add(this.OpenSshPublicKeyButton);
			this.SshPublicKeyGroupBox.Controls.Add(this.SshPublicKeyFileTextBox);
			this.SshPublicKeyGroupBox.Controls.Add(this.BrowseSshPublicKeyButton);
			this.SshPublicKeyGroupBox.Location = new System.Drawing.Point(3, 3);
			this.SshPublicKeyGroupBox.Name = "gbSSHPublicKey";
			this.SshPublicKeyGroupBox.Size = new System.Drawing.Size(574, 46);
			this.SshPublicKeyGroupBox.TabIndex = 0;
			this.SshPublicKeyGroupBox.TabStop = false;
			this.SshPublicKeyGroupBox.Text = "SSH Public Key";
			// 
			// bOpenSSHPublicKey
			// 
			this.OpenSshPublicKeyButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.OpenSshPublicKeyButton.Location = new System.Drawing.Point(493, 17);
			this.OpenSshPublicKeyButton.Name = "bOpenSSHPublicKey";
			this.OpenSshPublicKeyButton.Size = new System.Drawing.Size(75, 23);
			this.OpenSshPublicKeyButton.TabIndex = 2;
			this.OpenSshPublicKeyButton.Text = "Op&en";
			this.OpenSshPublicKeyButton.Click += new System.EventHandler(this.OnOpenClick);
			// 
			// tbSSHPublicKeyFile
			// 
			this.SshPublicKeyFileTextBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.SshPublicKeyFileTextBox.Location = new System.Drawing.Point(6, 19);
			this.SshPublicKeyFileTextBox.Name = "tbSSHPublicKeyFile";
			this.SshPublicKeyFileTextBox.Size = new System.Drawing.Size(400, 20);
			this.SshPublicKeyFileTextBox.TabIndex = 0;
			// 
			// bBrowseSSHPublicKey
			// 
			this.BrowseSshPublicKeyButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowseSshPublicKeyButton.Location = new System.Drawing.Point(412, 17);
			this.BrowseSshPublicKeyButton.Name = "bBrowseSSHPublicKey";
			this.BrowseSshPublicKeyButton.Size = new System.Drawing.Size(75, 23);
			this.BrowseSshPublicKeyButton.TabIndex = 1;
			this.BrowseSshPublicKeyButton.Text = "&Browse...";
			this.BrowseSshPublicKeyButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// gbSSHPublicKeyData
			// 
			this.SshPublicKeyDataGroupBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.SshPublicKeyDataGroupBox.Controls.Add(this.SshPublicKeyDataTextBox);
			this.SshPublicKeyDataGroupBox.Location = new System.Drawing.Point(3, 55);
			this.SshPublicKeyDataGroupBox.Name = "gbSSHPublicKeyData";
			this.SshPublicKeyDataGroupBox.Size = new System.Drawing.Size(574, 232);
			this.SshPublicKeyDataGroupBox.TabIndex = 1;
			this.SshPublicKeyDataGroupBox.TabStop = false;
			this.SshPublicKeyDataGroupBox.Text = "SSH Public Key Data";
			// 
			// tbSSHPublicKeyData
			// 
			this.SshPublicKeyDataTextBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.SshPublicKeyDataTextBox.Font = new System.Drawing.Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.SshPublicKeyDataTextBox.Location = new System.Drawing.Point(6, 19);
			this.SshPublicKeyDataTextBox.Multiline = true;
			this.SshPublicKeyDataTextBox.Name = "tbSSHPublicKeyData";
			this.SshPublicKeyDataTextBox.ScrollBars = ScrollBars.Both;
			this.SshPublicKeyDataTextBox.Size = new System.Drawing.Size(562, 207);
			this.SshPublicKeyDataTextBox.TabIndex = 0;
			this.SshPublicKeyDataTextBox.ModifiedChanged += new System.EventHandler(this.OnSshPublicKeyDataModified);
			// 
			// tpFile
			// 
			this.KeyFileTab.Controls.Add(this.KeyFileGroupBox);
			this.KeyFileTab.Controls.Add(this.KeyDataGroupBox);
			this.KeyFileTab.Location = new System.Drawing.Point(4, 22);
			this.KeyFileTab.Name = "tpFile";
			this.KeyFileTab.Size = new System.Drawing.Size(580, 290);
			this.KeyFileTab.TabIndex = 6;
			this.KeyFileTab.Text = "Key File";
			// 
			// gbFile
			// 
			this.KeyFileGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.KeyFileGroupBox.Controls.Add(this.KeyFileDescriptionLabel);
			this.KeyFileGroupBox.Controls.Add(this.KeyFilePasswordLabel);
			this.KeyFileGroupBox.Controls.Add(this.KeyFilePasswordTextBox);
			this.KeyFileGroupBox.Controls.Add(this.KeyFileLocationLabel);
			this.KeyFileGroupBox.Controls.Add(this.OpenKeyFileButton);
			this.KeyFileGroupBox.Controls.Add(this.KeyFileTextBox);
			this.KeyFileGroupBox.Controls.Add(this.BrowseKeyFileButton);
			this.KeyFileGroupBox.Location = new System.Drawing.Point(3, 3);
			this.KeyFileGroupBox.Name = "gbFile";
			this.KeyFileGroupBox.Size = new System.Drawing.Size(574, 105);
			this.KeyFileGroupBox.TabIndex = 0;
			this.KeyFileGroupBox.TabStop = false;
			this.KeyFileGroupBox.Text = "Key File";
			// 
			// lblFile
			// 
			this.KeyFileDescriptionLabel.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
			this.KeyFileDescriptionLabel.ForeColor = SystemColors.ControlText;
			this.KeyFileDescriptionLabel.Location = new System.Drawing.Point(6, 16);
			this.KeyFileDescriptionLabel.Name = "lblFile";
			this.KeyFileDescriptionLabel.Size = new System.Drawing.Size(562, 26);
			this.KeyFileDescriptionLabel.TabIndex = 6;
			this.KeyFileDescriptionLabel.Text = "Use the Browse button below to select a private key file. Key files of all standa" +
    "rd formats are supported including: PFX, PPK, OpenSSH, PEM, etc. After selectin" +
    "g a file enter the password (if any) and press Open to load the key.";
			// 
			// lblFilePassword
			// 
			this.KeyFilePasswordLabel.Location = new System.Drawing.Point(6, 80);
			this.KeyFilePasswordLabel.Name = "lblFilePassword";
			this.KeyFilePasswordLabel.Size = new System.Drawing.Size(120, 13);
			this.KeyFilePasswordLabel.TabIndex = 3;
			this.KeyFilePasswordLabel.Text = "&Password (Optional):";
			// 
			// tbFilePassword
			// 
			this.KeyFilePasswordTextBox.Location = new System.Drawing.Point(132, 77);
			this.KeyFilePasswordTextBox.Name = "tbFilePassword";
			this.KeyFilePasswordTextBox.Size = new System.Drawing.Size(200, 20);
			this.KeyFilePasswordTextBox.TabIndex = 2;
			this.KeyFilePasswordTextBox.UseSystemPasswordChar = true;
			// 
			// lblFileLocation
			// 
			this.KeyFileLocationLabel.Location = new System.Drawing.Point(6, 51);
			this.KeyFileLocationLabel.Name = "lblFileLocation";
			this.KeyFileLocationLabel.Size = new System.Drawing.Size(120, 13);
			this.KeyFileLocationLabel.TabIndex = 0;
			this.KeyFileLocationLabel.Text = "&File Location:";
			// 
			// bOpenFile
			// 
			this.OpenKeyFileButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.OpenKeyFileButton.Location = new System.Drawing.Point(493, 75);
			this.OpenKeyFileButton.Name = "bOpenFile";
			this.OpenKeyFileButton.Size = new System.Drawing.Size(75, 23);
			this.OpenKeyFileButton.TabIndex = 3;
			this.OpenKeyFileButton.Text = "Op&en";
			this.OpenKeyFileButton.Click += new System.EventHandler(this.OnOpenClick);
			// 
			// tbFile
			// 
			this.KeyFileTextBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.KeyFileTextBox.Location = new System.Drawing.Point(132, 48);
			this.KeyFileTextBox.Name = "tbFile";
			this.KeyFileTextBox.Size = new System.Drawing.Size(355, 20);
			this.KeyFileTextBox.TabIndex = 0;
			this.KeyFileTextBox.TextChanged += new System.EventHandler(this.OnKeyFileChanged);
			// 
			// bBrowseFile
			// 
			this.BrowseKeyFileButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowseKeyFileButton.Location = new System.Drawing.Point(493, 46);
			this.BrowseKeyFileButton.Name = "bBrowseFile";
			this.BrowseKeyFileButton.Size = new System.Drawing.Size(75, 23);
			this.BrowseKeyFileButton.TabIndex = 1;
			this.BrowseKeyFileButton.Text = "&Browse...";
			this.BrowseKeyFileButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// gbFileData
			// 
			this.KeyDataGroupBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.KeyDataGroupBox.Controls.Add(this.KeyFormatLabel);
			this.KeyDataGroupBox.Controls.Add(this.KeyFormatTextBox);
			this.KeyDataGroupBox.Controls.Add(this.KeyFileDataTextBox);
			this.KeyDataGroupBox.Location = new System.Drawing.Point(3, 114);
			this.KeyDataGroupBox.Name = "gbFileData";
			this.KeyDataGroupBox.Size = new System.Drawing.Size(574, 173);
			this.KeyDataGroupBox.TabIndex = 1;
			this.KeyDataGroupBox.TabStop = false;
			this.KeyDataGroupBox.Text = "Key Data";
			// 
			// lblFileType
			// 
			this.KeyFormatLabel.Location = new System.Drawing.Point(6, 16);
			this.KeyFormatLabel.Name = "lblFileType";
			this.KeyFormatLabel.Size = new System.Drawing.Size(120, 13);
			this.KeyFormatLabel.TabIndex = 1;
			this.KeyFormatLabel.Text = "Key Format :";
			// 
			// tbFileType
			// 
			this.KeyFormatTextBox.Location = new System.Drawing.Point(132, 13);
			this.KeyFormatTextBox.Name = "tbFileType";
			this.KeyFormatTextBox.ReadOnly = true;
			this.KeyFormatTextBox.Size = new System.Drawing.Size(200, 20);
			this.KeyFormatTextBox.TabIndex = 2;
			// 
			// tbFileData
			// 
			this.KeyFileDataTextBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.KeyFileDataTextBox.Font = new System.Drawing.Font("Courier New", 8.25F);
			this.KeyFileDataTextBox.Location = new System.Drawing.Point(6, 39);
			this.KeyFileDataTextBox.Multiline = true;
			this.KeyFileDataTextBox.Name = "tbFileData";
			this.KeyFileDataTextBox.ScrollBars = ScrollBars.Both;
			this.KeyFileDataTextBox.Size = new System.Drawing.Size(562, 128);
			this.KeyFileDataTextBox.TabIndex = 4;
			// 
			// tpSecurityKey
			// 
			this.SecurityKeyTab.Controls.Add(this.SecurityKeyGroupBox);
			this.SecurityKeyTab.Controls.Add(this.SecurityKeyCertificatesGroupBox);
			this.SecurityKeyTab.Location = new System.Drawing.Point(4, 22);
			this.SecurityKeyTab.Name = "tpSecurityKey";
			this.SecurityKeyTab.Size = new System.Drawing.Size(580, 290);
			this.SecurityKeyTab.TabIndex = 6;
			this.SecurityKeyTab.Text = "Security Key (PKCS #11)";
			// 
			// gbSecurityKey
			// 
			this.SecurityKeyGroupBox.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
			this.SecurityKeyGroupBox.Controls.Add(this.PkcsLibraryLabel);
			this.SecurityKeyGroupBox.Controls.Add(this.PkcsLibraryTextBox);
			this.SecurityKeyGroupBox.Controls.Add(this.BrowsePkcsLibraryButton);
			this.SecurityKeyGroupBox.Controls.Add(this.SecurityKeyHardwareLabel);
			this.SecurityKeyGroupBox.Controls.Add(this.SecurityKeyComboBox);
			this.SecurityKeyGroupBox.Controls.Add(this.SecurityKeyPinLabel);
			this.SecurityKeyGroupBox.Controls.Add(this.SecurityKeyPinTextBox);
			this.SecurityKeyGroupBox.Controls.Add(this.OpenSecurityKeyButton);
			this.SecurityKeyGroupBox.Location = new System.Drawing.Point(3, 3);
			this.SecurityKeyGroupBox.Name = "gbSecurityKey";
			this.SecurityKeyGroupBox.Size = new System.Drawing.Size(574, 105);
			this.SecurityKeyGroupBox.TabIndex = 0;
			this.SecurityKeyGroupBox.TabStop = false;
			this.SecurityKeyGroupBox.Text = "Security Key";
			// 
			// lblPKCS11Lib
			// 
			this.PkcsLibraryLabel.Location = new System.Drawing.Point(6, 21);
			this.PkcsLibraryLabel.Name = "lblPKCS11Lib";
			this.PkcsLibraryLabel.Size = new System.Drawing.Size(130, 13);
			this.PkcsLibraryLabel.TabIndex = 0;
			this.PkcsLibraryLabel.Text = "PKCS#11 &Library:";
			// 
			// tbPKCS11Lib
			// 
			this.PkcsLibraryTextBox.Location = new System.Drawing.Point(140, 18);
			this.PkcsLibraryTextBox.Name = "tbPKCS11Lib";
			this.PkcsLibraryTextBox.Size = new System.Drawing.Size(347, 20);
			this.PkcsLibraryTextBox.TabIndex = 1;
			this.PkcsLibraryTextBox.TextChanged += new System.EventHandler(this.OnPkcsLibraryChanged);
			// 
			// bBrowsePKCS11Lib
			// 
			this.BrowsePkcsLibraryButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.BrowsePkcsLibraryButton.Location = new System.Drawing.Point(493, 16);
			this.BrowsePkcsLibraryButton.Name = "bBrowsePKCS11Lib";
			this.BrowsePkcsLibraryButton.Size = new System.Drawing.Size(75, 23);
			this.BrowsePkcsLibraryButton.TabIndex = 2;
			this.BrowsePkcsLibraryButton.Text = "&Browse...";
			this.BrowsePkcsLibraryButton.Click += new System.EventHandler(this.OnBrowseClick);
			// 
			// lblSecurityKeyHardware
			// 
			this.SecurityKeyHardwareLabel.Location = new System.Drawing.Point(6, 51);
			this.SecurityKeyHardwareLabel.Name = "lblSecurityKeyHardware";
			this.SecurityKeyHardwareLabel.Size = new System.Drawing.Size(130, 13);
			this.SecurityKeyHardwareLabel.TabIndex = 0;
			this.SecurityKeyHardwareLabel.Text = "&Security Key (PKCS#11):";
			// 
			// cbSecurityKeyHardware
			// 
			this.SecurityKeyComboBox.Location = new System.Drawing.Point(140, 48);
			this.SecurityKeyComboBox.Name = "cmbSecurityKeyHardware";
			this.SecurityKeyComboBox.Size = new System.Drawing.Size(347, 20);
			this.SecurityKeyComboBox.TabIndex = 1;
			this.SecurityKeyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.SecurityKeyComboBox.Items.Add("(No security key found)");
			this.SecurityKeyComboBox.SelectedIndex = 0;
			this.SecurityKeyComboBox.Enabled = false;
			// 
			// lblSecurityKeyPIN
			// 
			this.SecurityKeyPinLabel.Location = new System.Drawing.Point(6, 81);
			this.SecurityKeyPinLabel.Name = "lblSecurityKeyPIN";
			this.SecurityKeyPinLabel.Size = new System.Drawing.Size(130, 13);
			this.SecurityKeyPinLabel.TabIndex = 0;
			this.SecurityKeyPinLabel.Text = "&PIN:";
			// 
			// tbSecurityKeyPIN
			// 
			this.SecurityKeyPinTextBox.Location = new System.Drawing.Point(140, 78);
			this.SecurityKeyPinTextBox.Name = "tbSecurityKeyPIN";
			this.SecurityKeyPinTextBox.Size = new System.Drawing.Size(347, 20);
			this.SecurityKeyPinTextBox.UseSystemPasswordChar = true;
			this.SecurityKeyPinTextBox.TabIndex = 1;
			this.SecurityKeyPinTextBox.Enabled = false;
			// 
			// bOpenSecurityKeyHardware
			// 
			this.OpenSecurityKeyButton.Anchor = (((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right))));
			this.OpenSecurityKeyButton.Location = new System.Drawing.Point(493, 76);
			this.OpenSecurityKeyButton.Name = "bBrowsePKCS11Lib";
			this.OpenSecurityKeyButton.Size = new System.Drawing.Size(75, 23);
			this.OpenSecurityKeyButton.TabIndex = 2;
			this.OpenSecurityKeyButton.Text = "&Open";
			this.OpenSecurityKeyButton.Enabled = false;
			this.OpenSecurityKeyButton.Click += new System.EventHandler(this.OnOpenSecurityKeyClick);
			// 
			// gbSecurityKeyData
			// 
			this.SecurityKeyCertificatesGroupBox.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.SecurityKeyCertificatesGroupBox.Controls.Add(this.SecurityKeyCertificatesListView);
			this.SecurityKeyCertificatesGroupBox.Location = new System.Drawing.Point(3, 110);
			this.SecurityKeyCertificatesGroupBox.Name = "gbSecurityKeyData";
			this.SecurityKeyCertificatesGroupBox.Size = new System.Drawing.Size(574, 184);
			this.SecurityKeyCertificatesGroupBox.TabIndex = 1;
			this.SecurityKeyCertificatesGroupBox.TabStop = false;
			this.SecurityKeyCertificatesGroupBox.Text = "Certificates";
			// 
			// lvwSecurityKeyCerts
			// 
			this.SecurityKeyCertificatesListView.Anchor = (((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right))));
			this.SecurityKeyCertificatesListView.Columns.AddRange(new ColumnHeader[] {
            this.SecurityKeyIssuedToColumn,
            this.SecurityKeyIssuedByColumn,
            this.SecurityKeyExpirationColumn,
            this.SecurityKeyThumbprintColumn});
			this.SecurityKeyCertificatesListView.FullRowSelect = true;
			this.SecurityKeyCertificatesListView.HideSelection = false;
			this.SecurityKeyCertificatesListView.Location = new System.Drawing.Point(6, 19);
			this.SecurityKeyCertificatesListView.MultiSelect = false;
			this.SecurityKeyCertificatesListView.Name = "lvwSecurityKeyCerts";
			this.SecurityKeyCertificatesListView.Size = new System.Drawing.Size(562, 156);
			this.SecurityKeyCertificatesListView.LabelEdit = false;
			this.SecurityKeyCertificatesListView.TabIndex = 0;
			this.SecurityKeyCertificatesListView.UseCompatibleStateImageBehavior = false;
			this.SecurityKeyCertificatesListView.View = View.Details;
			this.SecurityKeyCertificatesListView.Click += new System.EventHandler(this.OnCertificateListClick);
			// 
			// clmSecurityKeyCertsIssuedTo
			// 
			this.SecurityKeyIssuedToColumn.Text = "Issued To";
			this.SecurityKeyIssuedToColumn.Width = 178;
			// 
			// clmSecurityKeyCertsIssuedBy
			// 
			this.SecurityKeyIssuedByColumn.Text = "Issued By";
			this.SecurityKeyIssuedByColumn.Width = 178;
			// 
			// clmSecurityKeyCertsExpDate
			// 
			this.SecurityKeyExpirationColumn.Text = "Expiration Date";
			this.SecurityKeyExpirationColumn.Width = 85;
			// 
			// clmSecurityKeyCertThumb
			// 
			this.SecurityKeyThumbprintColumn.Text = "Thumbprint";
			this.SecurityKeyThumbprintColumn.Width = 120;
			// 
			// CertificateSelectorForm
			// 
			this.AcceptButton = this.OkButton;
			base.CancelButton = this.CancelButton;
			this.ClientSize = new System.Drawing.Size(612, 369);
			this.Controls.Add(this.MainTabControl);
			this.Controls.Add(this.OkButton);
			this.Controls.Add(this.ClearButton);
			this.Controls.Add(this.CancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "CCertificateSelectorForm";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Select a Public Key or Certificate";
			this.MainTabControl.ResumeLayout(false);
			this.SystemStoreTab.ResumeLayout(false);
			this.SystemCertificatesGroupBox.ResumeLayout(false);
			this.SystemStoreGroupBox.ResumeLayout(false);
			this.UserStoreTab.ResumeLayout(false);
			this.UserAccountGroupBox.ResumeLayout(false);
			this.UserCertificatesGroupBox.ResumeLayout(false);
			this.UserStoreGroupBox.ResumeLayout(false);
			this.PfxFileTab.ResumeLayout(false);
			this.PfxCertificatesGroupBox.ResumeLayout(false);
			this.PfxFileGroupBox.ResumeLayout(false);
			this.PfxFileGroupBox.PerformLayout();
			this.PemTab.ResumeLayout(false);
			this.PemFileGroupBox.ResumeLayout(false);
			this.PemFileGroupBox.PerformLayout();
			this.PemDataGroupBox.ResumeLayout(false);
			this.PemDataGroupBox.PerformLayout();
			this.PpkTab.ResumeLayout(false);
			this.PpkFileGroupBox.ResumeLayout(false);
			this.PpkFileGroupBox.PerformLayout();
			this.PpkDataGroupBox.ResumeLayout(false);
			this.PpkDataGroupBox.PerformLayout();
			this.PublicKeyTab.ResumeLayout(false);
			this.PublicKeyDataGroupBox.ResumeLayout(false);
			this.PublicKeyDataGroupBox.PerformLayout();
			this.PublicKeyGroupBox.ResumeLayout(false);
			this.PublicKeyGroupBox.PerformLayout();
			this.SshPublicKeyTab.ResumeLayout(false);
			this.SshPublicKeyGroupBox.ResumeLayout(false);
			this.SshPublicKeyGroupBox.PerformLayout();
			this.SshPublicKeyDataGroupBox.ResumeLayout(false);
			this.SshPublicKeyDataGroupBox.PerformLayout();
			this.KeyFileTab.ResumeLayout(false);
			this.KeyFileGroupBox.ResumeLayout(false);
			this.KeyFileGroupBox.PerformLayout();
			this.KeyDataGroupBox.ResumeLayout(false);
			this.KeyDataGroupBox.PerformLayout();
			this.ResumeLayout(false);

		}

		#region Private Methods

		/// <summary>
		/// Clears the selections of the store and PFX lists and empties the four file paths; each
		/// path change fires its handler, which resets that tab's password and data. Every tab's
		/// Tag is then nulled so UpdateButtons sees no key.
		/// </summary>
		private void OnClearClick( object sender, EventArgs e )
		{
			SystemCertificatesListView.SelectedItems.Clear( );
			UserCertificatesListView.SelectedItems.Clear( );
			PfxCertificatesListView.SelectedItems.Clear( );

			PfxFileTextBox.Text = PemFileTextBox.Text = PpkFileTextBox.Text = KeyFileTextBox.Text = "";

			for( int i = 0; i < MainTabControl.TabCount; i++ )
			{
				MainTabControl.TabPages[ i ].Tag = null;
			}

			UpdateButtons( );
		}

		/// <summary>
		/// With no key chosen yet, the file tabs enable OK by File.Exists alone, so this first
		/// opens that file through the matching Open button path. DialogResult is set to OK whether
		/// or not the open succeeded; a failure has already shown its own message.
		/// </summary>
		private void OnOkClick( object sender, EventArgs e )
		{
			if( _currentKey == null )
			{
				if( MainTabControl.SelectedTab == PemTab )
				{
					OnOpenClick( OpenPemButton, null );
				}
				else
					if( MainTabControl.SelectedTab == PpkTab )
				{
					OnOpenClick( OpenPpkButton, null );
				}
				else
					if( MainTabControl.SelectedTab == PublicKeyTab )
				{
					OnOpenClick( OpenPublicKeyButton, null );
				}
				else
					if( MainTabControl.SelectedTab == SshPublicKeyTab )
				{
					OnOpenClick( OpenSshPublicKeyButton, null );
				}
				else
					if( MainTabControl.SelectedTab == KeyFileTab )
				{
					OnOpenClick( OpenKeyFileButton, null );
				}
			}

			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Expects the store to have been opened with OpenStore. ListCertificates fills
		/// _certificateEntries through AddCertificateEntry; each entry becomes a row of subject,
		/// issuer, short expiration date and thumbprint, tagged with the entry for later key
		/// loading. A row whose fields throw is skipped silently.
		/// </summary>
		private void FillCertificateList( ListView listView )
		{
			listView.Items.Clear( );

			listView.Focus( );

			_certificateEntries.Clear( );

			_tokenManager.ListCertificates( );

			foreach( CertificateListEntry entry in _certificateEntries )
			{
				// With _firstPfxCertificateOnly set, only the first row added to the PFX list is
				// kept.
				if( _firstPfxCertificateOnly && listView == PfxCertificatesListView && listView.Items.Count > 0 )
				{
					break;
				}

				ListViewItem item = new ListViewItem( );

				try
				{
					if( _reverseDistinguishedNames )
					{
						item.Text = ReverseDistinguishedName( entry.GetSubject( ) );
						item.SubItems.Add( ReverseDistinguishedName( entry.GetIssuer( ) ) );
					}
					else
					{
						item.Text = entry.GetSubject( );
						item.SubItems.Add( entry.GetIssuer( ) );
					}

					item.SubItems.Add( FormatShortDate( entry.GetExpirationDate( ) ) );
					item.SubItems.Add( entry.GetThumbprint( ) );

					item.Tag = entry;

					listView.Items.Add( item );
				}
				catch( Exception )
				{
				}
			}

			_certificateEntries.Clear( );
		}

		/// <summary>
		/// Splits a distinguished name at top-level commas and joins the pieces in reverse with ",
		/// ". A backslash skips the next character and double quotes protect commas, so CN=host,
		/// O="A, B", C=US becomes C=US, O="A, B", CN=host. An empty name returns an empty string.
		/// </summary>
		private string ReverseDistinguishedName( string name )
		{
			string result = "";

			List< string > parts = new List< string >( );

			while( name.Length > 0 )
			{
				bool inQuotes = false;
				bool split = false;
				for( int i = 0; i < name.Length; i++ )
				{
					char ch = name[ i ];

					if( ch == '\\' )
					{
						i++;
					}
					else
						if( inQuotes )
					{
						if( ch == '"' )
						{
							inQuotes = false;
						}
					}
					else
						if( ch == '"' )
					{
						inQuotes = true;
					}
					else
						if( ch == ',' )
					{
						split = true;
						parts.Add( name.Substring( 0, i ) );
						// TrimStart with an empty array trims white space, dropping the blank
						// after each comma.
						name = name.Substring( i + 1 ).TrimStart( new char[ 0 ] );
						break;
					}
				}

				if( ! split )
				{
					parts.Add( name );
					name = "";
				}
			}

			for( int j = parts.Count - 1; j >= 0; j-- )
			{
				if( result.Length > 0 )
				{
					result += ", ";
				}

				result += parts[ j ];
			}

			return result;
		}

		/// <summary>
		/// Shows the shared open-file dialog; on OK writes the chosen path into textBox, which
		/// fires that box's TextChanged handler, and returns true.
		/// </summary>
		private bool BrowseForFile( TextBox textBox, string filter )
		{
			return BrowseForFile( textBox, filter, true );
		}

		private bool BrowseForFile( TextBox textBox, string filter, bool appendAllFiles )
		{
			if( appendAllFiles )
			{
				// Example: "PPK (*.ppk)|*.ppk" becomes "PPK (*.ppk)|*.ppk|All Files (*.*)|*.*".
				BrowseFileDialog.Filter = filter + "|All Files (*.*)|*.*";
			}

			if( BrowseFileDialog.ShowDialog( ) == DialogResult.OK )
			{
				textBox.Text = BrowseFileDialog.FileName;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Store names and paths become bytes through StringToBytes in OpenStore and return to text
		/// through BytesToString when a key is reloaded, so both sides must share GetTextEncoding
		/// to round-trip.
		/// </summary>
		internal static string BytesToString( byte[] data )
		{
			return GetTextEncoding( ).GetString( data, 0, data.Length );
		}

		internal static byte[] StringToBytes( string text )
		{
			return GetTextEncoding( ).GetBytes( text );
		}

		/// <summary>
		/// Encoding.Default depends on the runtime and system settings, so non-ASCII paths map to
		/// bytes accordingly.
		/// </summary>
		internal static Encoding GetTextEncoding( )
		{
			return Encoding.Default;
		}

		/// <summary>
		/// Impersonates the entered account and relists the user stores under it; any failure from
		/// the dialog, the logon or the refresh reverts the session and reports the error.
		/// </summary>
		private void OnChangeUserClick( object sender, EventArgs e )
		{
			try
			{
				WindowsUserDialog dialog = new WindowsUserDialog( );

				dialog.ApplyResources( Resources );

				if( dialog.ShowDialog( this ) == DialogResult.OK )
				{
					_session.Impersonate( dialog.Username, dialog.Password );

					RefreshUserStore( );
				}
			}
			catch( Exception ex )
			{
				_session.Revert( );

				MessageBox.Show( this, ex.Message, "Failed User Change", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		private void OnShowPasswordChanged( object sender, EventArgs e )
		{
			if( sender == ShowPasswordCheckBox )
			{
				// Only the PFX password box can be revealed.
				PfxPasswordTextBox.UseSystemPasswordChar = ! ShowPasswordCheckBox.Checked;
			}
		}

		private void OnPpkFileChanged( object sender, EventArgs e )
		{
			PpkPasswordTextBox.ResetText( );
			PpkDataTextBox.ResetText( );
			// The PEM and PPK file-change handlers clear the Key File tab's key, not their own
			// tab's key; their data and password boxes are reset.
			KeyFileTab.Tag = null;

			UpdateButtons( );
		}

		private void OnPemFileChanged( object sender, EventArgs e )
		{
			PemPasswordTextBox.ResetText( );
			PemDataTextBox.ResetText( );
			KeyFileTab.Tag = null;

			UpdateButtons( );
		}

		/// <summary>
		/// A new PFX path invalidates the listed certificates and any PFX key, including one shown
		/// on the Key File tab.
		/// </summary>
		private void OnPfxFileChanged( object sender, EventArgs e )
		{
			PfxPasswordTextBox.ResetText( );
			PfxCertificatesListView.Items.Clear( );
			PfxFileTab.Tag = null;
			KeyFileTab.Tag = null;

			UpdateButtons( );
		}

		/// <summary>
		/// Runs both when the user edits the path and when ShowKeyFile writes it, so ShowKeyFile
		/// must fill the password and data after the path.
		/// </summary>
		private void OnKeyFileChanged( object sender, EventArgs e )
		{
			KeyFilePasswordTextBox.ResetText( );
			KeyFormatTextBox.ResetText( );
			KeyFileDataTextBox.ResetText( );
			KeyFileTab.Tag = null;

			UpdateButtons( );
		}

		/// <summary>
		/// Parses the token manager's slot listing: one slot per CRLF line, fields separated by
		/// ';'. Fields 0, 2, 4, 5 and 6 become id, description, label, model and serial number;
		/// fields 1 and 3 are ignored, and a line with fewer than seven fields throws
		/// IndexOutOfRangeException.
		/// </summary>
		private ArrayList GetSlots( )
		{
			ArrayList slots = new ArrayList( );

			string list = _tokenManager.Config( "PKCS11ListSlots" );

			string[] lines = list.Split( new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries );
			foreach( string line in lines )
			{
				string[] fields = line.Split( new char[] { ';' } );

				string id = fields[ 0 ];
				string description = fields[ 2 ];
				string label = fields[ 4 ];
				string model = fields[ 5 ];
				string serialNumber = fields[ 6 ];

				slots.Add( new string[] { id, description, label, model, serialNumber } );
			}

			return slots;
		}

		/// <summary>
		/// Replaces the combo items with formatted slots and selects the first; with no slots,
		/// UpdateSecurityKeyControls adds the placeholder.
		/// </summary>
		private void FillSlots( ArrayList slots )
		{
			SecurityKeyComboBox.Items.Clear( );

			foreach( string[] slot in slots )
			{
				SecurityKeyComboBox.Items.Add( FormatSlot( slot ) );
			}

			if( SecurityKeyComboBox.Items.Count > 0 )
			{
				SecurityKeyComboBox.SelectedIndex = 0;
			}

			UpdateSecurityKeyControls( );
		}

		/// <summary>
		/// Example: id "1", label "Token", model "M", serial "42", description "Reader" gives "1:
		/// Token(M, s/n: 42, Reader)". LoadSecurityKeyCertificate reads the id back as the text
		/// before the first colon.
		/// </summary>
		private string FormatSlot( string[] slot )
		{
			string id = slot[ 0 ];
			string description = slot[ 1 ];
			string label = slot[ 2 ];
			string model = slot[ 3 ];
			string serialNumber = slot[ 4 ];

			return id + ": " + label + "(" + model + ", s/n: " + serialNumber + ", " + description + ")";
		}

		/// <summary>
		/// Opens the PKCS#11 store with the library path as store, encoded as UTF-8 unlike
		/// OpenStore's GetTextEncoding, and the PIN as password. It then lists certificates into
		/// rows as FillCertificateList does, but with no first-PFX limit and no per-row error
		/// skipping.
		/// </summary>
		private void OnOpenSecurityKeyClick( object sender, EventArgs e )
		{
			SecurityKeyCertificatesListView.Items.Clear( );

			_certificateEntries.Clear( );

			try
			{
				// 20 is StorePkcs11; AddCertificateEntry checks the same value to build PKCS#11
				// entries differently.
				_tokenManager.SetStoreType( 20 );
				_tokenManager.SetStore( System.Text.Encoding.UTF8.GetBytes( PkcsLibraryTextBox.Text ) );
				_tokenManager.SetStorePassword( SecurityKeyPinTextBox.Text );

				_tokenManager.ListCertificates( );

				foreach( CertificateListEntry entry in _certificateEntries )
				{
					ListViewItem item = new ListViewItem( );

					if( _reverseDistinguishedNames )
					{
						item.Text = ReverseDistinguishedName( entry.GetSubject( ) );
						item.SubItems.Add( ReverseDistinguishedName( entry.GetIssuer( ) ) );
					}
					else
					{
						item.Text = entry.GetSubject( );
						item.SubItems.Add( entry.GetIssuer( ) );
					}

					item.SubItems.Add( FormatShortDate( entry.GetExpirationDate( ) ) );
					item.SubItems.Add( entry.GetThumbprint( ) );

					item.Tag = entry;

					SecurityKeyCertificatesListView.Items.Add( item );
				}
			}
			catch( Exception ex )
			{
				SecurityKeyCertificatesListView.Items.Clear( );

				string message = ex.Message;

				// Each check looks for a PKCS#11 return-code name in the message and prefixes an
				// explanation; later checks see the already prefixed text, and the original
				// message always ends the result.
				if( message.Contains( "CKR_PIN_INCORRECT" ) ) { message = "The specified PIN is incorrect: " + message; }
				if( message.Contains( "CKR_PIN_INVALID" ) ) { message = "The specified PIN contains invalid characters: " + message; }
				if( message.Contains( "CKR_PIN_LEN_RANGE" ) ) { message = "The specified PIN is either too long or too short: " + message; }
				if( message.Contains( "CKR_PIN_EXPIRED" ) ) { message = "The specified PIN is expired: " + message; }
				if( message.Contains( "CKR_PIN_LOCKED" ) ) { message = "An incorrect PIN has been entered too many times. The key is locked: " + message; }

				MessageBox.Show( this, message );
			}
		}

		/// <summary>
		/// Keeps the combo non-empty: with no slots it shows a disabled placeholder, empties the
		/// certificates and PIN, and disables PIN and Open; otherwise it enables all three.
		/// </summary>
		private void UpdateSecurityKeyControls( )
		{
			if( SecurityKeyComboBox.Items.Count == 0 )
			{
				SecurityKeyComboBox.Enabled = false;
				SecurityKeyComboBox.Items.Add( "(No security key found)" );
				SecurityKeyComboBox.SelectedIndex = 0;

				SecurityKeyCertificatesListView.Items.Clear( );

				SecurityKeyPinTextBox.Enabled = false;
				OpenSecurityKeyButton.Enabled = false;

				SecurityKeyPinTextBox.Text = "";
			}
			else
			{
				SecurityKeyComboBox.Enabled = true;
				SecurityKeyPinTextBox.Enabled = true;
				OpenSecurityKeyButton.Enabled = true;
			}
		}

		/// <summary>
		/// Ignores text that is not an existing file, so typing a path configures the library only
		/// once the path is complete; a rejection is shown without clearing the box.
		/// </summary>
		private void OnPkcsLibraryChanged( object sender, EventArgs e )
		{
			if( File.Exists( PkcsLibraryTextBox.Text ) )
			{
				try
				{
					_tokenManager.Config( "PKCS11DllPath=" + PkcsLibraryTextBox.Text );
				}
				catch( Exception ex )
				{
					MessageBox.Show( this, "Invalid PKCS11 file: " + ex.Message );
				}
			}
		}

		#endregion

		public void OnPrivateKeyData( byte[] data, string subject, string issuer, string thumbprint, int index, int count )
		{
		}

		public void OnSlotInfo( string label, int slotId, string description, int flags )
		{
		}

		public void OnTokenMessage( int code, string message )
		{
		}

		public void OnTokenWarning( int code, string message, string details )
		{
		}

		/// <summary>
		/// Collects a store name for FillStoreNames.
		/// </summary>
		public void AddSlotName( string name )
		{
			_storeNames.Add( name );
		}

		/// <summary>
		/// Skips certificates without a private key in private-key mode. For the PKCS#11 store type
		/// the encoded certificate is passed where other types pass GetStore(). Store type and
		/// password are read at callback time, so they reflect the store opened for the current
		/// listing.
		/// </summary>
		public void AddCertificateEntry( byte[] encoded, string subject, string issuer, string thumbprint, bool hasPrivateKey )
		{
			if( ! _privateKeyOnly || hasPrivateKey )
			{
				if( _tokenManager.GetStoreType( ) == 20 )
				{
					_certificateEntries.Add( new CertificateListEntry( _tokenManager.GetStoreType( ), encoded, _tokenManager.GetStorePassword( ), encoded ) );
				}
				else
				{
					_certificateEntries.Add( new CertificateListEntry( _tokenManager.GetStoreType( ), _tokenManager.GetStore( ), _tokenManager.GetStorePassword( ), encoded ) );
				}
			}
		}

		private void InitializeTokenManager( )
		{
			_tokenManager = new TokenManager( this, this );
		}

		/// <summary>
		/// The key chosen in the dialog. Setting it switches to the tab for its store type, runs
		/// OnTabChanged to list stores, then reloads the key into that tab; types not listed,
		/// including StoreAutoDetect, leave the selected tab as it is. Null returns to the system
		/// store tab, and errors are shown rather than thrown.
		/// </summary>
		protected KeyMaterial CurrentKey
		{
			get
			{
				return _currentKey;
			}

			set
			{
				try
				{
					if( value != null )
					{
						switch( value.GetStoreType( ) )
						{
							case StoreUser: MainTabControl.SelectedTab = UserStoreTab; break;
							case StoreSystem: MainTabControl.SelectedTab = SystemStoreTab; break;
							case StorePfxFile: MainTabControl.SelectedTab = PfxFileTab; break;
							case StorePemFile: MainTabControl.SelectedTab = PemTab; break;
							case StorePpkFile: MainTabControl.SelectedTab = PpkTab; break;

							case StorePublicKeyFile:
							case StorePublicKeyData: MainTabControl.SelectedTab = PublicKeyTab; break;
							case StoreSshPublicKeyData:
							case StoreSshPublicKeyFile: MainTabControl.SelectedTab = SshPublicKeyTab; break;
							case StorePkcs11: MainTabControl.SelectedTab = SecurityKeyTab; break;
						}
					}
					else
					{
						MainTabControl.SelectedTab = SystemStoreTab;
					}

					OnTabChanged( null, null );

					if( value != null )
					{
						switch( value.GetStoreType( ) )
						{
							case StoreUser:
								SelectCertificate( UserCertificatesListView, value );
								break;

							case StoreSystem:
								SelectCertificate( SystemCertificatesListView, value );
								break;

							case StorePfxFile:
								// Writing the path fires OnPfxFileChanged, which empties the
								// password, so the password is set after it and the store reopened
								// before the key is selected.
								PfxFileTextBox.Text = BytesToString( value.GetStoreName( ) );
								PfxPasswordTextBox.Text = value.GetStorePassword( );
								OpenStore( 2, PfxFileTextBox.Text, PfxPasswordTextBox.Text );
								FillCertificateList( PfxCertificatesListView );
								SelectCertificate( PfxCertificatesListView, value );
								break;

							case StorePemFile:
								ShowPemKey( value );
								break;

							case StorePpkFile:
								ShowPpkKey( value );
								break;

							case StorePublicKeyFile:
							case StorePublicKeyData: ShowPublicKey( value ); break;

							case StoreSshPublicKeyData:
							case StoreSshPublicKeyFile: ShowSshPublicKey( value ); break;

							case StorePkcs11:
								LoadSecurityKeyCertificate( value );
								break;
						}
					}
				}
				catch( Exception ex )
				{
					MessageBox.Show( this, ex.Message, "Error Reloading Certificate", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}
		}

		/// <summary>
		/// Maps the clicked list to its tab, clears the tab's key, then loads the selected row's
		/// key through the token manager; only a successful load stores it on the tab, so a failure
		/// leaves OK disabled.
		/// </summary>
		private void OnCertificateListClick( object sender, EventArgs e )
		{
			ListView listView = sender as ListView;
			TabPage tab = null;
			if( listView == SystemCertificatesListView ) { tab = SystemStoreTab; }
			if( listView == UserCertificatesListView ) { tab = UserStoreTab; }
			if( listView == PfxCertificatesListView ) { tab = PfxFileTab; }
			if( listView == SecurityKeyCertificatesListView ) { tab = SecurityKeyTab; }

			tab.Tag = null;

			try
			{
				if( listView != null & listView.SelectedItems.Count > 0 )
				{
					KeyMaterial key = ( ( CertificateListEntry ) listView.SelectedItems[ 0 ].Tag ).GetKey( );
					_tokenManager.LoadCertificate( key );
					tab.Tag = key;
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( this, ex.Message, "Error Loading Certificate", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}

			UpdateButtons( );
		}

		/// <summary>
		/// Remembers key on the tab and selects the row with the same issuer and serial number. The
		/// tab keeps the passed key even with no matching row, so OK can stay enabled; a match
		/// replaces it with that row's key. Only the system, user and PFX lists are mapped to tabs.
		/// </summary>
		private void SelectCertificate( ListView listView, KeyMaterial key )
		{
			listView.SelectedItems.Clear( );

			listView.Focus( );

			TabPage tab = null;
			if( listView == SystemCertificatesListView ) { tab = SystemStoreTab; }
			if( listView == UserCertificatesListView ) { tab = UserStoreTab; }
			if( listView == PfxCertificatesListView ) { tab = PfxFileTab; }

			tab.Tag = key;

			if( key == null )
			{
				listView.SelectedIndices.Clear( );
				UpdateButtons( );
				return;
			}

			foreach( ListViewItem item in listView.Items )
			{
				KeyMaterial itemKey = ( ( CertificateListEntry ) item.Tag ).GetKey( );

				if( ( itemKey.GetIssuer( ) == key.GetIssuer( ) ) & ( itemKey.GetSerialNumber( ) == key.GetSerialNumber( ) ) )
				{
					item.Selected = true;
					item.Focused = true;
					tab.Tag = itemKey;
					break;
				}
			}

			UpdateButtons( );
		}

		/// <summary>
		/// Writing the path fires OnPemFileChanged, which clears the password and data boxes, so
		/// they are filled afterwards; the encoded part, when present, follows the private key text
		/// on a new line.
		/// </summary>
		private void ShowPemKey( KeyMaterial key )
		{
			PemFileTextBox.Text = BytesToString( key.GetStoreName( ) );
			PemPasswordTextBox.Text = key.GetStorePassword( );

			PemDataTextBox.Text = key.GetPrivateKeyText( );
			string encoded = BytesToString( key.GetEncoded( ) );
			if( encoded.Length > 0 )
			{
				PemDataTextBox.Text += "\r\n" + encoded;
			}

			PemTab.Tag = key;

			UpdateButtons( );
		}

		/// <summary>
		/// Same order as ShowPemKey: the path write fires OnPpkFileChanged, which clears the
		/// password and data that are filled next.
		/// </summary>
		private void ShowPpkKey( KeyMaterial key )
		{
			PpkFileTextBox.Text = BytesToString( key.GetStoreName( ) );
			PpkPasswordTextBox.Text = key.GetStorePassword( );

			PpkDataTextBox.Text = key.GetPrivateKeyText( );
			string encoded = BytesToString( key.GetEncoded( ) );
			if( encoded.Length > 0 )
			{
				PpkDataTextBox.Text += "\r\n" + encoded;
			}

			PpkTab.Tag = key;

			UpdateButtons( );
		}

		/// <summary>
		/// ModifiedChanged fires on both transitions of Modified; acting only when it is true, with
		/// ShowPublicKey resetting it to false, stops the reset from re-entering. Empty text clears
		/// the tab's key; other text is parsed as a key, and parse errors are shown.
		/// </summary>
		private void OnPublicKeyDataModified( object sender, EventArgs e )
		{
			if( PublicKeyDataTextBox.Modified )
			{
				try
				{
					string text = PublicKeyDataTextBox.Text;

					if( text.Length == 0 )
					{
						ShowPublicKey( null );
					}
					else
					{
						ShowPublicKey( new KeyMaterial( StringToBytes( text ) ) );
					}
				}
				catch( Exception ex )
				{
					MessageBox.Show( this, ex.Message, "Error Parsing Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}
		}

		/// <summary>
		/// A file-based key shows its path and encoded data; a data-based key carries its data in
		/// the store name, so that goes into the data box and the path is emptied.
		/// </summary>
		private void ShowPublicKey( KeyMaterial key )
		{
			if( key != null )
			{
				if( key.GetStoreType( ) == StorePublicKeyFile )
				{
					PublicKeyFileTextBox.Text = BytesToString( key.GetStoreName( ) );
					PublicKeyDataTextBox.Text = BytesToString( key.GetEncoded( ) );
				}
				else
				{
					PublicKeyFileTextBox.Text = "";
					PublicKeyDataTextBox.Text = BytesToString( key.GetStoreName( ) );
				}
			}
			else
			{
				PublicKeyFileTextBox.Text = "";
				PublicKeyDataTextBox.Text = "";
			}

			PublicKeyDataTextBox.Modified = false;

			PublicKeyTab.Tag = key;

			UpdateButtons( );
		}

		private void OnSshPublicKeyDataModified( object sender, EventArgs e )
		{
			if( SshPublicKeyDataTextBox.Modified )
			{
				try
				{
					string text = SshPublicKeyDataTextBox.Text;

					if( text.Length == 0 )
					{
						ShowSshPublicKey( null );
					}
					else
					{
						// Builds the key from the typed text as SSH public key data with an empty
						// password and the same "*" argument that OnOpenClick passes.
						ShowSshPublicKey( new KeyMaterial( StoreSshPublicKeyData, StringToBytes( text ), "", "*" ) );
					}
				}
				catch( Exception ex )
				{
					MessageBox.Show( this, ex.Message, "Error Parsing SSH Public Key Data", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}
		}

		private void ShowSshPublicKey( KeyMaterial key )
		{
			if( key != null )
			{
				SshPublicKeyDataTextBox.Text = BytesToString( key.GetEncoded( ) );
			}
			else
			{
				SshPublicKeyDataTextBox.Text = "";
			}

			SshPublicKeyDataTextBox.Modified = false;

			SshPublicKeyTab.Tag = key;

			UpdateButtons( );
		}

		/// <summary>
		/// Fills the Key File tab from an auto-detected key. Writing the path fires
		/// OnKeyFileChanged, which resets password, format, data and the tab's key, so those are
		/// filled afterwards. PFX keys show a certificate summary; others show key text and encoded
		/// data. The format box is set only for PFX, PEM and PPK.
		/// </summary>
		private void ShowKeyFile( KeyMaterial key )
		{
			int storeType = key.GetStoreType( );

			KeyFileTextBox.Text = BytesToString( key.GetStoreName( ) );
			KeyFilePasswordTextBox.Text = key.GetStorePassword( );

			if( storeType == StorePfxFile )
			{
				KeyFileDataTextBox.Text = string.Concat( "Certificate Details: \r\n  Subject: ", key.GetSubject( ), "\r\n" + "  Issuer: ", key.GetIssuer( ), "\r\n" + "  Exp Date: ", key.GetExpirationDate( ), "\r\n\r\n" + "Note: If your PFX file contains multiple certificates use the PFX tab to select the desired certificate." );
			}
			else
			{
				KeyFileDataTextBox.Text = key.GetPrivateKeyText( );
				string encoded = BytesToString( key.GetEncoded( ) );
				if( encoded.Length > 0 )
				{
					KeyFileDataTextBox.Text += "\r\n" + encoded;
				}
			}

			if( storeType == StorePfxFile )
			{
				KeyFormatTextBox.Text = "PFX";
			}
			else
				if( storeType == StorePemFile )
			{
				KeyFormatTextBox.Text = "PEM";
			}
			else
				if( storeType == StorePpkFile )
			{
				KeyFormatTextBox.Text = "PPK";
			}

			KeyFileTab.Tag = key;

			UpdateButtons( );
		}

		/// <summary>
		/// Reopens a saved PKCS#11 key: hex-encodes its store name, has the token manager parse it
		/// with the PIN into library path and slot id, selects that slot, opens it with the PIN and
		/// selects the row with a matching thumbprint. A missing slot or certificate throws and is
		/// reported in one message box.
		/// </summary>
		private void LoadSecurityKeyCertificate( KeyMaterial key )
		{
			try
			{
				bool slotFound = false;
				bool certificateFound = false;

				// Load library, log on and try to load specified certificate

				byte[] store = key.GetStoreName( );
				int pos = 0;
				char[] hex = new char[ store.Length * 2 ];
				for( int i = 0; i < store.Length; i++ )
				{
					byte nibble = ( byte ) ( store[ i ] >> 4 );

					// Nibbles 0 to 9 map to '0' to '9' and 10 to 15 to 'A' to 'F'; byte 0x3C
					// becomes "3C".
					hex[ pos++ ] = ( char ) ( nibble > 9 ? nibble - 10 + 65 : nibble + 48 );

					nibble = ( byte ) ( store[ i ] & 0xF );

					hex[ pos++ ] = ( char ) ( nibble > 9 ? nibble - 10 + 65 : nibble + 48 );
				}

				string result = _tokenManager.Config( "PKCS11ParseStore=" + new string( hex ) + ";" + key.GetStorePassword( ) );
				string[] parts = result.Split( new char[] { ';' } );

				// Setting the path fires OnPkcsLibraryChanged, which configures the library before
				// GetSlots reads the slots.
				PkcsLibraryTextBox.Text = parts[ 0 ];

				FillSlots( GetSlots( ) );

				for( int index = 0; index < SecurityKeyComboBox.Items.Count; index++ )
				{
					string slotText = SecurityKeyComboBox.Items[ index ] as string;

					// The placeholder "(No security key found)" has no colon, so with no slots
					// Substring throws and the catch reports it.
					pos = slotText.IndexOf( ":" );

					string slotId = slotText.Substring( 0, pos );

					if( slotId == parts[ 1 ] )
					{
						SecurityKeyComboBox.SelectedIndex = index;
						slotFound = true;
						break;
					}
				}

				if( ! slotFound )
				{
					throw new Exception( "PKCS11 Slot doesn't match" );
				}

				SecurityKeyPinTextBox.Text = key.GetStorePassword( );

				// OnOpenSecurityKeyClick shows its own errors; after a failed open the list is
				// empty, and the certificate check below throws.
				OnOpenSecurityKeyClick( null, null );

				for( int row = 0; row < SecurityKeyCertificatesListView.Items.Count; row++ )
				{
					ListViewItem item = SecurityKeyCertificatesListView.Items[ row ];

					// Sub-item 3 is the thumbprint column, as added fourth in
					// OnOpenSecurityKeyClick: upper-case hex there, lower-case from the key.
					if( string.Equals( item.SubItems[ 3 ].Text, key.GetThumbprint( ), StringComparison.OrdinalIgnoreCase ) )
					{
						SecurityKeyCertificatesListView.SelectedIndices.Clear( );
						SecurityKeyCertificatesListView.SelectedIndices.Add( row );
						certificateFound = true;
						break;
					}
				}

				if( ! certificateFound )
				{
					throw new Exception( "PKCS11 certificate doesn't match" );
				}
			}
			catch( Exception ex )
			{
				MessageBox.Show( this, "Failed to load PKCS11 certificate: " + ex.Message );
			}
		}

		/// <summary>
		/// Builds a KeyMaterial for the clicked Open button from its tab's path and password and
		/// shows it on that tab; the Key File tab passes StoreAutoDetect, and ShowKeyFile reads the
		/// resulting store type. Errors are shown in a box.
		/// </summary>
		private void OnOpenClick( object sender, EventArgs e )
		{
			try
			{
				if( sender == OpenPemButton ) { ShowPemKey( new KeyMaterial( StorePemFile, PemFileTextBox.Text, PemPasswordTextBox.Text, "*" ) ); }
				if( sender == OpenPpkButton ) { ShowPpkKey( new KeyMaterial( StorePpkFile, PpkFileTextBox.Text, PpkPasswordTextBox.Text, "*" ) ); }
				if( sender == OpenPublicKeyButton ) { ShowPublicKey( new KeyMaterial( PublicKeyFileTextBox.Text ) ); }
				if( sender == OpenSshPublicKeyButton ) { ShowSshPublicKey( new KeyMaterial( StoreSshPublicKeyFile, SshPublicKeyFileTextBox.Text, "", "*" ) ); }
				if( sender == OpenKeyFileButton ) { ShowKeyFile( new KeyMaterial( StoreAutoDetect, KeyFileTextBox.Text, KeyFilePasswordTextBox.Text, "*" ) ); }
			}
			catch( Exception ex )
			{
				MessageBox.Show( this, ex.Message, "Error Opening File", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		/// <summary>
		/// Enables OK when the selected tab holds a key; otherwise, on the file tabs, when the
		/// typed path names an existing file, leaving OnOkClick to open it. The Clear button
		/// follows OK.
		/// </summary>
		private void UpdateButtons( )
		{
			KeyMaterial key = MainTabControl.SelectedTab.Tag as KeyMaterial;

			_currentKey = key;

			OkButton.Enabled = _currentKey != null;

			if( ! OkButton.Enabled )
			{
				if( MainTabControl.SelectedTab == PemTab )
				{
					OkButton.Enabled = File.Exists( PemFileTextBox.Text );
				}
				else
					if( MainTabControl.SelectedTab == PpkTab )
				{
					OkButton.Enabled = File.Exists( PpkFileTextBox.Text );
				}
				else
					if( MainTabControl.SelectedTab == PublicKeyTab )
				{
					OkButton.Enabled = File.Exists( PublicKeyFileTextBox.Text );
				}
				else
					if( MainTabControl.SelectedTab == SshPublicKeyTab )
				{
					OkButton.Enabled = File.Exists( SshPublicKeyFileTextBox.Text );
				}
				else
					if( MainTabControl.SelectedTab == KeyFileTab )
				{
					OkButton.Enabled = File.Exists( KeyFileTextBox.Text );
				}
			}

			ClearButton.Enabled = OkButton.Enabled;
		}

		/// <summary>
		/// Skipped at design time. Store tabs refill their store names, which reopens the first
		/// store and relists it, then reselect the tab's remembered key; the PFX tab only
		/// reselects, since its list persists until the path changes.
		/// </summary>
		private void OnTabChanged( object sender, EventArgs e )
		{
			if( DesignMode )
			{
				return;
			}

			if( MainTabControl.SelectedTab == SystemStoreTab )
			{
				FillStoreNames( 1, SystemStoreComboBox );
				SelectCertificate( SystemCertificatesListView, SystemStoreTab.Tag as KeyMaterial );
			}
			else
				if( MainTabControl.SelectedTab == UserStoreTab )
			{
				RefreshUserStore( );
				SelectCertificate( UserCertificatesListView, UserStoreTab.Tag as KeyMaterial );
			}
			else
			 if( MainTabControl.SelectedTab == PfxFileTab )
			{
				SelectCertificate( PfxCertificatesListView, PfxFileTab.Tag as KeyMaterial );
			}

			UpdateButtons( );
		}

		private void RefreshUserStore( )
		{
			string domain = Environment.UserDomainName;
			string user = Environment.UserName;
			if( domain.Length > 0 )
			{
				CurrentUserLabel.Text = domain + "\\" + user;
			}
			else
			{
				CurrentUserLabel.Text = user;
			}

			FillStoreNames( 0, UserStoreComboBox );
		}

		/// <summary>
		/// Sets the store type (0 user, 1 system, matching StoreUser and StoreSystem), has the
		/// token manager list store names into _storeNames and copies them into comboBox. Selecting
		/// the first name raises SelectedIndexChanged, whose handler opens that store and fills its
		/// certificate list.
		/// </summary>
		private void FillStoreNames( int storeType, ComboBox comboBox )
		{
			_storeNames.Clear( );

			comboBox.Items.Clear( );

			_tokenManager.SetStoreType( storeType );
			switch( storeType )
			{
				case 0: _tokenManager.ListUserStores( ); break;
				case 1: _tokenManager.ListSystemStores( ); break;
			}

			foreach( string name in _storeNames )
			{
				comboBox.Items.Add( name );
			}

			if( comboBox.Items.Count > 0 )
			{
				comboBox.SelectedIndex = 0;
			}

			_storeNames.Clear( );
		}

		/// <summary>
		/// Opens the chosen user store with no password and lists it; the system store handler
		/// below follows the same pattern.
		/// </summary>
		private void OnUserStoreChanged( object sender, EventArgs e )
		{
			OpenStore( 0, ( ( ComboBox ) sender ).SelectedItem as string, "" );
			FillCertificateList( UserCertificatesListView );
		}

		private void OnSystemStoreChanged( object sender, EventArgs e )
		{
			OpenStore( 1, ( ( ComboBox ) sender ).SelectedItem as string, "" );
			FillCertificateList( SystemCertificatesListView );
		}

		/// <summary>
		/// Dispatches on the Browse button clicked. For PFX, picking a file has already emptied the
		/// password through OnPfxFileChanged, so the first open uses an empty password and any
		/// failure falls back to PromptForPfxPassword. The last branch serves the remaining sender,
		/// the PEM Browse button, with a filter chosen by private-key mode.
		/// </summary>
		private void OnBrowseClick( object sender, EventArgs e )
		{
			if( sender == BrowsePfxButton )
			{
				if( BrowseForFile( PfxFileTextBox, "PFX Files (*.pfx;*.p12)|*.pfx;*.p12" ) )
				{
					try
					{
						OpenStore( 2, PfxFileTextBox.Text, PfxPasswordTextBox.Text );
						FillCertificateList( PfxCertificatesListView );
					}
					catch( Exception )
					{
						PromptForPfxPassword( );
					}
				}
			}
			else
				if( sender == BrowsePublicKeyButton ) { BrowseForFile( PublicKeyFileTextBox, "Certificate Files (*.cer;*.der)|*.cer;*.der" ); }
				else
					if( sender == BrowseSshPublicKeyButton ) { BrowseForFile( SshPublicKeyFileTextBox, "SSH Public Key Files (*)|*" ); }
					else
						if( sender == BrowsePpkButton ) { BrowseForFile( PpkFileTextBox, "PuTTY Private Key Files (*.ppk)|*.ppk" ); }
						else
							if( sender == BrowseKeyFileButton ) { BrowseForFile( KeyFileTextBox, "All Files (*.*)|*.*|PFX Files (*.pfx;*.p12)|*.pfx;*.p12|PuTTY Private Key Files (*.ppk)|*.ppk|Private Key Files (*.pem;*.priv)|*.pem;*.priv", false ); }
							else
								if( sender == BrowsePkcsLibraryButton ) { BrowseForFile( PkcsLibraryTextBox, "PKCS#11 Library (*.dll)|*.dll" ); }
								else if( _privateKeyOnly ) { BrowseForFile( PemFileTextBox, "Private Key Files (*.pem;*.priv)|*.pem;*.priv" ); }
								else { BrowseForFile( PemFileTextBox, "Public Key Files (*.pem;*.pub)|*.pem;*.pub|Private Key Files (*.priv)|*.priv" ); }
		}

		/// <summary>
		/// Reprompts until the PFX opens or the user cancels, showing each failure; only a password
		/// that opened the file is copied into the password box. The dialog is disposed on both
		/// paths.
		/// </summary>
		private void PromptForPfxPassword( )
		{
			PfxPasswordDialog dialog = new PfxPasswordDialog( );

			bool opened = false;
			while( ! opened )
			{
				try
				{
					if( DialogResult.OK == dialog.ShowDialog( this ) )
					{
						OpenStore( 2, PfxFileTextBox.Text, dialog.Password );

						FillCertificateList( PfxCertificatesListView );

						opened = true;
					}
					else
					{
						break;
					}
				}
				catch( Exception ex )
				{
					MessageBox.Show( this, ex.Message, "Error Opening PFX Certificate", MessageBoxButtons.OK, MessageBoxIcon.Error );
					opened = false;
				}
			}

			if( opened )
			{
				PfxPasswordTextBox.Text = dialog.Password;
			}

			dialog.Dispose( );
		}

		/// <summary>
		/// Only configures the token manager; callers list certificates afterwards. The store name
		/// is converted with StringToBytes, so BytesToString can restore it.
		/// </summary>
		private void OpenStore( int storeType, string store, string password )
		{
			_tokenManager.SetStoreType( storeType );
			_tokenManager.SetStorePassword( password );
			_tokenManager.SetStore( StringToBytes( store ) );
		}
	}
}
