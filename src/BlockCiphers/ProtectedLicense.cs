/*
 * A License whose LicenseKey is BV.k over all of crk, or an empty string once Dispose has set crk
 * to null.
 */
using System.ComponentModel;

namespace BlockCiphers
{
	internal partial class ProtectedLicense : License
	{
		public ProtectedLicense(byte[] crk)
		{
			this.crk = crk;
		}

		public override string LicenseKey
		{
			get
			{
				if (this.crk == null)
				{
					return "";
				}
				return BV.k(this.crk, 0, this.crk.Length);
			}
		}

		public override void Dispose()
		{
			this.crk = null;
		}
	}
}
