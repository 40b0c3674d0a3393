namespace Certificates
{
    /// <summary>
    /// A component's text settings: the charset mode and the encoding name. The flag given at
    /// construction is the initial charset mode (true for 1, false for 0).
    /// </summary>
    internal class ResultState
    {
        private int charsetMode;
        private string encoding;

        public ResultState(bool multiByte)
        {
            charsetMode = multiByte ? 1 : 0;
        }

        public void SetCharsetMode(int mode)
        {
            charsetMode = mode;
        }

        public int GetCharsetMode()
        {
            return charsetMode;
        }

        public void SetEncoding(string value)
        {
            encoding = value;
        }

        public string GetEncoding()
        {
            return encoding;
        }
    }
}
