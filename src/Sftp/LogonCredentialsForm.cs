/*
 * A fixed-size dialog that collects a username and password, which callers set or read through
 * properties before OK or Cancel closes it through their DialogResult values. Label, button and
 * title texts come from LanguageLoader at construction, and ApplyResources can replace them from a
 * ResourceManager. UsernameEditable locks or unlocks the username box and switches the title to
 * match.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Sftp
{
	class LogonCredentialsForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label lblUsername;
        private System.Windows.Forms.TextBox tbUsername;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.Button bOK;
        private System.Windows.Forms.Button bCancel;
        private System.Windows.Forms.Label lblPassword;

        public string Username
        {
			get
			{
				return tbUsername.Text;
			}
			
			set
			{
				tbUsername.Text = value;
			}
        }
        
        public string Password
        {
			get
			{
				return tbPassword.Text;
			}
			
			set
			{
				tbPassword.Text = value;
			}
        }
        
        public bool UsernameEditable
        {
            get
			{
				return this.tbUsername.Enabled;
			}
			
			set
			{
				// Keeps the current username text and changes only whether it can be edited, which
				// also rewrites the window title.
				this.SetUsername(this.tbUsername.Text, value);
			}
        }       
        
		private void SetUsername(string username, bool canModifyUsername)
		{
			tbUsername.Text = username;
			tbUsername.Enabled = canModifyUsername;

			// With a locked name the title embeds it, e.g. "admin" gives Enter Password for
			// "admin".
			if (tbUsername.Enabled == false)
			{
                this.Text = String.Format("Enter Password for \"{0}\"", tbUsername.Text);
            }
            else
            {
                this.Text = "Enter Username and Password";
			}	
		}
        
        public void ApplyResources(ResourceManager rm)
        {
            // A null manager leaves the existing texts as they are; otherwise each key replaces
            // its text, and Logon_Title overwrites any title SetUsername chose earlier.
            if (rm != null)
            {
                this.Text = rm.GetString("Logon_Title");
				this.lblUsername.Text = rm.GetString("Username");
				this.lblPassword.Text = rm.GetString("Password");
				this.bOK.Text = rm.GetString("OK");
				this.bCancel.Text = rm.GetString("Cancel");
            }
        }
        
        #region Public Constructor
        
        /// <summary>
        ///   Initializes a new instance of the LogonCredentialsForm class.
        /// </summary>
        public LogonCredentialsForm()
           : base()
        {
            InitializeComponent();
            

			// Runs after InitializeComponent because the controls must exist first; these strings
			// replace the designer's English defaults.
			this.Text = LanguageLoader.Languages["TI_EnterUserPwd"];
			this.bCancel.Text = LanguageLoader.Languages["BT_Cancel"];
			this.bOK.Text = LanguageLoader.Languages["BT_OK"];
			this.lblPassword.Text = LanguageLoader.Languages["TI_Password"];
			this.lblUsername.Text = LanguageLoader.Languages["TI_Username"];
        }
        #endregion

        private void InitializeComponent()
        {
            this.lblUsername = new System.Windows.Forms.Label();
            this.lblPassword = new System.Windows.Forms.Label();
            this.tbUsername = new System.Windows.Forms.TextBox();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.bOK = new System.Windows.Forms.Button();
            this.bCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(12, 15);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(58, 13);
            this.lblUsername.TabIndex = 0;
            this.lblUsername.Text = "Username:";
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(12, 41);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(56, 13);
            this.lblPassword.TabIndex = 1;
            this.lblPassword.Text = "Password:";
            // 
            // tbUsername
            // 
            this.tbUsername.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbUsername.Location = new System.Drawing.Point(76, 12);
            this.tbUsername.Name = "tbUsername";
            this.tbUsername.Size = new System.Drawing.Size(226, 20);
            this.tbUsername.TabIndex = 0;
            // 
            // tbPassword
            // 
            this.tbPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tbPassword.Location = new System.Drawing.Point(76, 38);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '*';
            this.tbPassword.Size = new System.Drawing.Size(226, 20);
            this.tbPassword.TabIndex = 1;
            // 
            // bOK
            // 
            this.bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.bOK.Location = new System.Drawing.Point(146, 64);
            this.bOK.Name = "bOK";
            this.bOK.Size = new System.Drawing.Size(75, 23);
            this.bOK.TabIndex = 3;
            this.bOK.Text = "OK";
            // 
            // bCancel
            // 
            this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(227, 64);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 4;
            this.bCancel.Text = "Cancel";
            // 
            // LogonCredentialsForm
            // 
            this.AcceptButton = this.bOK;
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(314, 99);
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.bOK);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.tbUsername);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblUsername);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "UserSelectorForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Enter a Username and Password";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
