namespace App.Crypto.Support
{
    /// <summary>
    /// The dialogs of this folder read the interface texts here; they are the program's language
    /// store.
    /// </summary>
    internal static class LocalizedStrings
    {
        public static Sftp.ConfigStore2 Table
        {
            get { return Sftp.LanguageLoader.Languages; }
        }
    }
}
