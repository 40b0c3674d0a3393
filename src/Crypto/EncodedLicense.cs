using System.ComponentModel;

namespace Crypto
{
	/// <summary>
	/// Represents a component license whose key is decoded from stored license data.
	/// </summary>
	internal partial class EncodedLicense
		: License
	{
		public EncodedLicense(byte[] key)
		{
			this.licenseData = key;
		}

		/// <summary>
		/// With no data the key is empty. Otherwise the key is decoded from all the stored bytes.
		/// </summary>
		public override string LicenseKey
		{
			get
			{
				object licenseKey;
				if ((this.licenseData == null))
				{
					licenseKey = "";
				}
				else
				{
					licenseKey = fC.C(this.licenseData, 0, this.licenseData.Length);
				}
				return licenseKey as string;
			}
		}
		public override void Dispose()
		{
			// Clearing the data makes LicenseKey return an empty string afterwards.
			this.licenseData = null;
		}
	}
}
