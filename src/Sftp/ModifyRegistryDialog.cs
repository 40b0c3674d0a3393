/*
 * A modal Yes/No form that asks whether registry permissions should be changed for a named user.
 * The constructor builds the controls from resources, then replaces their text with localized
 * strings. The Yes and No buttons close the form with DialogResult.Yes or No, and AllowModify
 * reports the inverse of the "don't prompt" checkbox.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime;

namespace Sftp {
  /// <summary>
  /// Asks whether registry permissions should be modified for a user.
  /// </summary>
  public class ModifyRegistryDialog : System.Windows.Forms.Form
  {
    private System.Windows.Forms.Button buttonYes;
    private System.Windows.Forms.Button buttonNo;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.CheckBox checkBoxDontPrompt;
    private string userName = string.Empty;

    private System.ComponentModel.IContainer components;

    protected override void Dispose( bool disposing )
    {
      // If the form is being closed then  Dispose   the
      // form's components.
      if (disposing)
      	if( components != null )
      		components.Dispose();
        // Call the default dispose method to free the basic
        // resources.
        base.Dispose( disposing );
    }

    private void InitializeComponent()
    {
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModifyRegistryDialog));
		this.buttonYes = new System.Windows.Forms.Button();
		this.buttonNo = new System.Windows.Forms.Button();
		this.label1 = new System.Windows.Forms.Label();
		this.checkBoxDontPrompt = new System.Windows.Forms.CheckBox();
		this.SuspendLayout();
		// 
		// buttonYes
		// 
      this.buttonYes.AccessibleDescription = null;
      this.buttonYes.AccessibleName = null;
      resources.ApplyResources(this.buttonYes, "buttonYes");
      this.buttonYes.BackgroundImage = null;
		this.buttonYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
      this.buttonYes.Font = null;
		this.buttonYes.Name = "buttonYes";
		this.buttonYes.UseVisualStyleBackColor = true;
		// 
		// buttonNo
		// 
      this.buttonNo.AccessibleDescription = null;
      this.buttonNo.AccessibleName = null;
      resources.ApplyResources(this.buttonNo, "buttonNo");
      this.buttonNo.BackgroundImage = null;
		this.buttonNo.DialogResult = System.Windows.Forms.DialogResult.No;
      this.buttonNo.Font = null;
		this.buttonNo.Name = "buttonNo";
		this.buttonNo.UseVisualStyleBackColor = true;
		// 
		// label1
		// 
      this.label1.AccessibleDescription = null;
      this.label1.AccessibleName = null;
      resources.ApplyResources(this.label1, "label1");
      this.label1.Font = null;
		this.label1.Name = "label1";
		// 
		// checkBoxDontPrompt
		// 
      this.checkBoxDontPrompt.AccessibleDescription = null;
      this.checkBoxDontPrompt.AccessibleName = null;
      resources.ApplyResources(this.checkBoxDontPrompt, "checkBoxDontPrompt");
      this.checkBoxDontPrompt.BackgroundImage = null;
      this.checkBoxDontPrompt.Font = null;
		this.checkBoxDontPrompt.Name = "checkBoxDontPrompt";
		this.checkBoxDontPrompt.UseVisualStyleBackColor = true;
		this.checkBoxDontPrompt.CheckedChanged += new System.EventHandler(this.checkBoxDontPrompt_CheckedChanged);
		// 
		// ModifyRegDlg
		// 
      this.AcceptButton = this.buttonYes;
      this.AccessibleDescription = null;
      this.AccessibleName = null;
      resources.ApplyResources(this, "$this");
      this.Text = "SFTP Drive - Modify Registry Permissions?";
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackgroundImage = null;
		this.Controls.Add(this.checkBoxDontPrompt);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.buttonNo);
		this.Controls.Add(this.buttonYes);
      this.Font = null;
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = null;
		this.Name = "ModifyRegDlg";
		this.ResumeLayout(false);
		this.PerformLayout();
    }

    public ModifyRegistryDialog(string userName) : base()
    {
      // Starts true, so AllowModify reads true when the checkbox is never touched.
      allowModify = true;
      this.userName = userName;

      // This creates the controls, so it must run before any of their Text is set below.
      InitializeComponent();

      // label
      label1.Text = "Would you like to modify SFTP Drive registry permissions to allow read and write access for '" 
        + this.userName + "'?" + Environment.NewLine + Environment.NewLine 
        + "This will allow the user to save changes without elevated permissions.";

      // strings
      string productName = "SFTP Drive";
      // The localized strings overwrite the English label and title set above.
      this.Text = string.Format(LanguageLoader.Languages["TXT_ModifyRegPerm"], productName);
      label1.Text = string.Format(LanguageLoader.Languages["TXT_ModifyRegDesc"], productName, this.userName);
      checkBoxDontPrompt.Text = LanguageLoader.Languages["TXT_ModifyRegDontAskAgain"];

      // buttons
      buttonYes.Text = LanguageLoader.Languages["BT_Yes"];
      buttonNo.Text = LanguageLoader.Languages["BT_No"];
    }

    private bool allowModify;

    public bool AllowModify
    {
      get
      {
        return allowModify;
      }
    }

    private void checkBoxDontPrompt_CheckedChanged(object sender, EventArgs e)
    {
      // False whenever the checkbox is checked, whichever button later closes the form.
      allowModify = !(checkBoxDontPrompt.Checked);
    }

  }
}
