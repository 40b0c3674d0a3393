/*
 * A mutable name and value pair used as a single entry by the header tables and the QPACK codec;
 * the constructor replaces the empty-string defaults.
 */
namespace Certificates
{
    internal class HeaderField
    {
        private string name = "";
        private string value = "";
        public HeaderField(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
        public string GetName()
        {
            return this.name;
        }
        public void SetName(string name)
        {
            this.name = name;
        }
        public string GetValue()
        {
            return this.value;
        }
        public void SetValue(string value)
        {
            this.value = value;
        }
    }
}
