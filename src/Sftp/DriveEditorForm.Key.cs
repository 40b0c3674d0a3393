using System.Windows.Forms;
using App.Crypto.Support;

namespace Sftp
{
    public partial class DriveEditorForm
    {
        /// <summary>
        /// The selector shows the chosen key to subclasses only.
        /// </summary>
        private class KeySelector : CertificateSelectorForm
        {
            public KeySelector() : base(true)
            {
            }

            public CertificateHandle2 Key
            {
                get { return CurrentKey; }
            }
        }

        partial void ChooseKey()
        {
            using (KeySelector dialog = new KeySelector())
            {
                dialog.SelectKeyFileTab();
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Key != null)
                {
                    CertificateHandle2 key = dialog.Key;
                    txtKey.Text = CertificateSelectorForm.BytesToString(key.GetStore());
                    txtPassword.Text = key.GetStorePassword();
                    certStoreType = key.GetStoreType();
                    certSubject = key.GetSubject();
                }
            }
        }
    }
}
