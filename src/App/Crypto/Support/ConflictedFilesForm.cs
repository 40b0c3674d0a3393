/*
 * Shows a dialog of files whose upload failed, grouped by drive. The constructor parses a
 * dictionary that maps a drive name to a block of CRLF-separated status lines. The user can
 * discard entries one at a time or all at once. Each discard calls the handler passed in by the
 * caller, and the row is removed only if that handler returns without throwing. UpdateButtons
 * enables Clean only when a row is selected and Clean All only when the list has rows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Permissions;
using nsoftware.core.Properties;

namespace App.Crypto.Support
{
    internal class ConflictedFilesForm : Form
    {
        private EventHandler _onCleanConflicts = null;
        private System.ComponentModel.IContainer components = null;
        private ListView listView;
        private Button btnOK;
        private Label lblDesc;
        private GroupBox groupBox1;
        private Button btnCleanAll;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader0;
        private Button btnClean;
        private ColumnHeader columnHeader2;

        public ConflictedFilesForm(Dictionary<string, string> ErrorFiles, EventHandler OnCleanConflicts)
        {
            InitializeComponent();
            this.Icon = Resources.app_active;
            // Must follow InitializeComponent, since it overwrites the designer's default texts on
            // the controls created there.
            LocalizeControls();
            // Called once for each row cleaned, through CleanItem.
            _onCleanConflicts = OnCleanConflicts;
            foreach (KeyValuePair<string, string> pair in ErrorFiles)
            {
                // Empty lines are dropped, and lines containing neither marker add no row.
                string[] files = pair.Value.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < files.Length; i++)
                {
                    // The marker may appear anywhere in the line and is checked before the retry
                    // marker. Replace strips every occurrence, then GetFileName keeps only the
                    // text after the last separator, so "CONFLICTED C:\a\b.txt" becomes "b.txt"
                    // before decoding.
                    if (files[i].Contains("CONFLICTED "))
                    {
                        string filepath = FileSystemHelper.DecodeFileName(System.IO.Path.GetFileName(files[i].Replace("CONFLICTED ", "")));
                        listView.Items.Add(new System.Windows.Forms.ListViewItem(new string[] {pair.Key, filepath, LocalizedStrings.Table["TXT_ErrConflicted"]}));
                    }
                    else if(files[i].Contains("RETRYEXCEEDDED "))
                    {
                        string filepath = FileSystemHelper.DecodeFileName(System.IO.Path.GetFileName(files[i].Replace("RETRYEXCEEDDED ", "")));
                        listView.Items.Add(new System.Windows.Forms.ListViewItem(new string[] { pair.Key, filepath, LocalizedStrings.Table["TXT_ErrRetriesExceeded"] }));
                    }
                }
            }
        }

        private void LocalizeControls()
        {
            this.Text = LocalizedStrings.Table["TXT_UploadErrors"];
            btnOK.Text = LocalizedStrings.Table["BT_OK"];
            btnClean.Text = LocalizedStrings.Table["BT_Clean"];
            btnCleanAll.Text = LocalizedStrings.Table["BT_CleanAll"];
            lblDesc.Text = LocalizedStrings.Table["TXT_UploadErrorsDesc"];
            columnHeader0.Text = LocalizedStrings.Table["CH_DriveName"];
            columnHeader1.Text = LocalizedStrings.Table["CH_File"];
            columnHeader2.Text = LocalizedStrings.Table["CH_Reason"];
            groupBox1.Text = LocalizedStrings.Table["TXT_UploadErrors"];
        }

        private void listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void btnClean_Click(object sender, EventArgs e)
        {
            // MultiSelect is false and this button is enabled only with a selection, so index 0 is
            // the single selected row.
            string filepath = listView.SelectedItems[0].SubItems[1].Text;
            if (MessageBox.Show(string.Format(LocalizedStrings.Table["TXT_CleanFailUploadFileConfirm"], filepath), FileSystemHelper.ApplicationTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                return;
            }

            CleanItem(listView.SelectedItems[0]);
        }

        private void btnCleanAll_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(LocalizedStrings.Table["TXT_CleanAllFailUploadFileConfirm"], FileSystemHelper.ApplicationTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                return;
            }

            // Walks backwards because CleanItem removes rows, which keeps the indexes of rows not
            // yet visited valid. A row whose handler throws stays in the list, and the loop
            // continues with the next one.
            for (int i = listView.Items.Count - 1; i >= 0; i--)
            {
                CleanItem(listView.Items[i]);
            }
        }

        private void CleanItem(ListViewItem item)
        {
            try
            {
                // The sender is a two-element array holding the drive name and the decoded file
                // name, not this form.
                _onCleanConflicts(new string[] { item.SubItems[0].Text, item.SubItems[1].Text }, EventArgs.Empty);
                // Runs only if the handler did not throw, so a failed clean leaves its row
                // visible.
                listView.Items.Remove(item);

                UpdateButtons();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateButtons()
        {
            btnClean.Enabled = (listView.SelectedItems.Count > 0);
            // The designer leaves Clean All enabled, so it stays enabled even on an empty list
            // until this method first runs.
            btnCleanAll.Enabled = (listView.Items.Count > 0);
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The literal texts set here are replaced by LocalizeControls. The exception is btnOK,
        /// which is also the CancelButton, so Esc closes the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConflictedFilesForm));
            listView = new System.Windows.Forms.ListView();
            columnHeader1 = new System.Windows.Forms.ColumnHeader();
            columnHeader0 = new System.Windows.Forms.ColumnHeader();
            columnHeader2 = new System.Windows.Forms.ColumnHeader();
            btnOK = new System.Windows.Forms.Button();
            lblDesc = new System.Windows.Forms.Label();
            groupBox1 = new System.Windows.Forms.GroupBox();
            btnClean = new System.Windows.Forms.Button();
            btnCleanAll = new System.Windows.Forms.Button();
            groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // listView
            // 
            listView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            columnHeader0,
            columnHeader1,
            columnHeader2});
            listView.FullRowSelect = true;
            listView.HideSelection = false;
            listView.Location = new System.Drawing.Point(9, 19);
            listView.MultiSelect = false;
            listView.Name = "listView";
            listView.Size = new System.Drawing.Size(484, 240);
            listView.TabIndex = 0;
            listView.UseCompatibleStateImageBehavior = false;
            listView.View = System.Windows.Forms.View.Details;
            listView.SelectedIndexChanged += new System.EventHandler(this.listView_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "File";
            columnHeader1.Width = 240;
            // 
            // columnHeader0
            // 
            columnHeader0.Text = "Drive";
            columnHeader0.Width = 120;
            // 
            // btnOK
            // 
            btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            btnOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnOK.Location = new System.Drawing.Point(517, 317);
            btnOK.Name = "btnOK";
            btnOK.Size = new System.Drawing.Size(75, 23);
            btnOK.TabIndex = 1;
            btnOK.Text = "&OK";
            btnOK.UseVisualStyleBackColor = true;
            // 
            // lblDesc
            // 
            lblDesc.Location = new System.Drawing.Point(12, 9);
            lblDesc.Name = "lblDesc";
            lblDesc.Size = new System.Drawing.Size(580, 34);
            lblDesc.TabIndex = 2;
            lblDesc.Text = "The following files cannot be uploaded successfully because they have been modifi" +
                "ed by another entity. These files are in conflict with the version present on th" +
                "e S3 server and the local data must be discarded to resolve the conflict.";
            // 
            // groupBox1
            // 
            groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            groupBox1.Controls.Add(this.btnClean);
            groupBox1.Controls.Add(this.btnCleanAll);
            groupBox1.Controls.Add(this.listView);
            groupBox1.Location = new System.Drawing.Point(12, 46);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(580, 265);
            groupBox1.TabIndex = 3;
            groupBox1.TabStop = false;
            groupBox1.Text = "File Cache Status";
            // 
            // btnClean
            // 
            btnClean.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            btnClean.Enabled = false;
            btnClean.Location = new System.Drawing.Point(499, 19);
            btnClean.Name = "btnClean";
            btnClean.Size = new System.Drawing.Size(75, 23);
            btnClean.TabIndex = 4;
            btnClean.Text = "&Clear";
            btnClean.UseVisualStyleBackColor = true;
            btnClean.Click += new System.EventHandler(this.btnClean_Click);
            // 
            // btnCleanAll
            // 
            btnCleanAll.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            btnCleanAll.Location = new System.Drawing.Point(499, 48);
            btnCleanAll.Name = "btnCleanAll";
            btnCleanAll.Size = new System.Drawing.Size(75, 23);
            btnCleanAll.TabIndex = 3;
            btnCleanAll.Text = "Clean &All";
            btnCleanAll.UseVisualStyleBackColor = true;
            btnCleanAll.Click += new System.EventHandler(this.btnCleanAll_Click);
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "Reason";
            columnHeader2.Width = 120;
            // 
            // ConflictedFilesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = btnOK;
            this.ClientSize = new System.Drawing.Size(605, 349);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblDesc);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "ConflictedFilesForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ConflictedFilesForm";
            groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
