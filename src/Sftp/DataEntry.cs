namespace Sftp
{
	internal class DataEntry : CloneableBase
	{
		private bool _enabled;
		private string _name = "";
		private byte[] _data = new byte[0];

		public DataEntry() {}

		public DataEntry(string name, byte[] data, bool enabled) {
			_name = name;
			_data = data;
			_enabled = enabled;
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
		/// stores data as given.
		/// </summary>
		public void SetData(byte[] data) {
			_data = ByteUtil.Clone(data);
		}

		public void SetEnabled(bool enabled) {
			_enabled = enabled;
		}

		public void SetName(string name) {
			_name = name;
		}

		/// <summary>
		/// A shallow copy, so the clone shares the same data array.
		/// </summary>
		public override object Clone() {
			return MemberwiseClone();
		}
	}
}
