namespace Certificates {
	using System;
	using System.Diagnostics;

	/// <summary>
	/// This class opens the product's about page.
	/// </summary>
	public class AboutLauncher {

		public static void OpenAboutPage() {
			if (ProductInfo.CompanyWebsite.Contains("garvozo.cn")) {
				Process.Start(new ProcessStartInfo("https://www.nsoftware.com/" + ProductInfo.ProductSlug.ToLower() + "/") { UseShellExecute = true });
				return;
			}
			int serialNumberType = 0;
			string serialNumber = null;
			// A failed serial lookup is tolerated, and the page still opens with whatever serial
			// value is present.
			try {
				serialNumber = LicenseProvider._8zC(0, null, ref serialNumberType, ref serialNumber, false);
			}
			catch (Exception ) {
				//An exception will result if the license does not contain a valid serial number.
			}
			// Serial type 0 becomes 'A', 1 becomes 'B', and so on.
			char code = (char)('A' + serialNumberType);
			string strUrl = "http://www.nsoftware.com/about/?prod=NDXHA";
			strUrl += ("&code=" + code + "&bld=8795&nodeid=" + NodeIdentity._kxb() + "&sno=" + serialNumber);
			Process.Start(new ProcessStartInfo(strUrl) { UseShellExecute = true });
		}
	}
}
