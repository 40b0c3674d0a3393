namespace Sftp
{
	internal class DataEntry : CloneableBase
	{
		private bool _enabled;
		private string _name = "";
		private byte[] _data = new byte[0];

		public DataEntry() {}

		public DataEntry(string a, byte[] b, bool c) {
			_name = a;
			_data = b;
			_enabled = c;
		}

		public string GetName() {
			return _name;
		}

		public byte[] GetData() {
			return _data;
		}

		public bool IsEnabled() {
			return _enabled;
		}

		/// <summary>
		/// Stores the result of ByteUtil.Clone, not the given reference itself. The constructor
		/// stores b as given.
		/// </summary>
		public void SetData(byte[] a) {
			_data = ByteUtil.Clone(a);
		}

		public void SetEnabled(bool a) {
			_enabled = a;
		}

		public void SetName(string a) {
			_name = a;
		}

		/// <summary>
		/// A shallow copy, so the clone shares the same data array.
		/// </summary>
		public override object Clone() {
			return MemberwiseClone();
		}
	}
}
