using System;
using System.ComponentModel;
using System.Text;

namespace Sftp
{
	/// <summary>
	/// The licence object of the virtual-drive component: the runtime key as zero-terminated bytes.
	/// It holds the key only; the check of the key is the driver library's.
	/// </summary>
	internal class LicenseBlob : License
	{
		private byte[] key;

		public LicenseBlob(byte[] key)
		{
			this.key = key;
		}

		public override string LicenseKey
		{
			get
			{
				if (key == null)
					return null;
				string text = Encoding.Default.GetString(key);
				int end = text.IndexOf('\0');
				return end < 0 ? text : text.Substring(0, end);
			}
		}

		public override void Dispose()
		{
			key = null;
		}
	}
}
