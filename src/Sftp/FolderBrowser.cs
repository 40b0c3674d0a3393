using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

namespace Sftp
{
    /// <summary>
    /// Folder browser dialog that uses the shell file dialog when it is available.
    /// </summary>
    public class FolderBrowser : CommonDialog
    {
        /// <summary>
        /// Create a new instance of the FolderBrowser class
        /// </summary>
        public FolderBrowser()
        {
            // When the shell dialog is supported, _dialog stays null and the properties use the
            // backing fields, which Reset fills with defaults. Otherwise every property forwards
            // to FolderBrowserDialog.
            if (NativeDialogs.IsSupported())
            {
                _dialog = null;
                this.Reset();
            } else
                _dialog = new FolderBrowserDialog();
        }

        FolderBrowserDialog _dialog;

        string _description;

        /// <summary>
        /// Gets or sets the descriptive text displayed above the tree view
        /// control in the dialog box.
        /// </summary>
        public string Description
        {
            get
            {
                if (_dialog != null)
                    return _dialog.Description;
                return _description;
            }
            set
            {
                if (_dialog != null)
                    _dialog.Description = value;
                else
                    _description = value;
            }
        }
        
        Environment.SpecialFolder _rootFolder;


        /// <summary>
        /// Gets or sets the root folder where the browsing starts from.
        /// </summary>
        public Environment.SpecialFolder RootFolder 
        {
            get
            {
                if (_dialog != null)
                    return _dialog.RootFolder;
                return _rootFolder;
            }
            set 
            {
                if (_dialog != null)
                    _dialog.RootFolder = value;
                else
                    _rootFolder = value;
            }
        }

        string _selectedPath;

        /// <summary>
        /// Gets the path of the folder first selected in the dialog box or sets 
        /// the path of the folder to be selected.
        /// </summary>
        public string SelectedPath
        {
            get
            {
                if (_dialog != null)
                    return _dialog.SelectedPath;
                return _selectedPath;
            }
            set 
            {
                if (_dialog != null)
                    _dialog.SelectedPath = value;
                else
                    _selectedPath = value;
            }
        }

        bool _showNewFolderButton;

        /// <summary>
        /// Gets or sets a value indicating whether the New Folder button appears in the
        /// folder browser dialog box.
        /// </summary>
        public bool ShowNewFolderButton 
        {
            get
            {
                if (_dialog != null)
                    return _dialog.ShowNewFolderButton;
                return _showNewFolderButton;
            }
            set
            {
                if (_dialog != null)
                    _dialog.ShowNewFolderButton = value;
                else
                    _showNewFolderButton = value;
            }
        }

        /// <summary>
        /// This only affects the shell dialog path; with the fallback dialog it is stored but
        /// ignored.
        /// </summary>
        bool _useLegacyDialog;

        /// <summary>
        /// Gets or sets a value indicating whether the description is shown as the dialog title
        /// </summary>
        public bool UseLegacyDialog
        {
            get
            {
                return _useLegacyDialog;
            }
            set
            {
                _useLegacyDialog = value;
            }
        }

        /// <summary>
        /// Resets properties to their default values.
        /// </summary>
        public override void Reset()
        {
            // Only the backing fields are reset. In fallback mode the wrapped FolderBrowserDialog
            // keeps its values.
            _description = string.Empty;
            _useLegacyDialog = false;            
            _selectedPath = string.Empty;
            // set to desktop to be consistent with .NET FolderBrowserDialog
            _rootFolder = Environment.SpecialFolder.Desktop;
            _showNewFolderButton = true;
        }

        /// <summary>
        /// Specifies the common dialog box hook procedure that is overridden
        /// to add specific functionality to a common dialog box.
        /// </summary>
        /// <param name="hWnd">The handle to the window that is the owner 
        /// of the common dialog box.</param>
        /// <returns>
        /// true if the default dialog box procedure processes a message; 
        /// otherwise, false.
        /// </returns>
        protected override bool RunDialog(IntPtr hWnd)
        {
            
            if (_dialog != null)
                return this._dialog.ShowDialog(hWnd == System.IntPtr.Zero ? null : new WindowHandleWrapper(hWnd)) == DialogResult.OK;

            IFileDialog dialog = null;

            try
            {
                dialog = (IFileOpenDialog) new FileOpenDialogCom();
                this.ConfigureDialog(dialog);
                int hr = dialog.Show(hWnd);
                if (hr < 0)     // User hit cancel?
                {
                    // This is the HRESULT for a cancelled operation, so it becomes a false result.
                    // Any other failure HRESULT is thrown as an exception.
                    if (hr == unchecked((int)0x800704C7))
                        return false;
                    throw Marshal.GetExceptionForHR(hr);
                }
                this.ReadResult(dialog);
                return true;
            }
            finally
            {
                // The COM object is released even if configuring or showing the dialog throws.
                if (dialog != null)
                    Marshal.FinalReleaseComObject(dialog);
            }
            
        }

        /// <summary>
        /// Clean up dialog box
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (_dialog != null)
                        _dialog.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void ConfigureDialog(IFileDialog dialog)
        {

            if (!string.IsNullOrEmpty(_description))
            {
                if (_useLegacyDialog)
                    dialog.SetTitle(this._description);
                else
                {
                    // The cast throws if the dialog object does not support IFileDialogCustomize.
                    // The text is added as control id 0.
                    IFileDialogCustomize customize = (IFileDialogCustomize) dialog;
                    customize.AddText(0, _description);
                }
            }

            dialog.SetOptions(NativeDialogs.FileDialogOptions.FOS_PICKFOLDERS | NativeDialogs.FileDialogOptions.FOS_FORCEFILESYSTEM | NativeDialogs.FileDialogOptions.FOS_FILEMUSTEXIST);

            if (!string.IsNullOrEmpty(_selectedPath))
            {
                // "C:\Data\Reports" opens in C:\Data with "Reports" prefilled. If the parent is
                // missing or the path is a root (GetDirectoryName returns null), the whole path
                // goes into the name box.
                string folder = Path.GetDirectoryName(_selectedPath);
                if (folder == null || !Directory.Exists(folder))
                    dialog.SetFileName(_selectedPath);
                else
                {
                    string fileName = Path.GetFileName(_selectedPath);
                    dialog.SetFolder(NativeDialogs.CreateItemFromPath(folder));
                    dialog.SetFileName(fileName);
                }
            }
        }

        private void ReadResult(IFileDialog dialog)
        {
            IShellItem item;
            dialog.GetResult(out item);
            // The pick is written straight into _selectedPath, so SelectedPath returns it. On
            // cancel, the previous value stays.
            item.GetDisplayName(NativeDialogs.ShellItemDisplayName.SIGDN_FILESYSPATH, out _selectedPath);
        }
    }

    /// <summary>
    /// Represents a Win32 window
    /// </summary>
    class WindowHandleWrapper : IWin32Window
    {
        /// <summary>
        /// Adapts a raw window handle to IWin32Window so it can be passed as the owner to
        /// FolderBrowserDialog.ShowDialog.
        /// </summary>
        IntPtr _handle;
        public WindowHandleWrapper(IntPtr handle)
        {
            this._handle = handle;
        }

        #region Implementation of IWin32Window

        public IntPtr Handle
        {
            get { return this._handle; }
        }

        #endregion
    }
}
