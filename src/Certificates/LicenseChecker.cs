/*
 * Reports whether LicenseProvider._8zC yields a serial number without a nonzero type. CheckLicense
 * does the work, TryGetLicense drops the numeric status, and ThrowIfUnlicensed turns a failure
 * into an exception carrying the status message.
 */
namespace Certificates {

	using System;

	internal class LicenseChecker {

		public static void ThrowIfUnlicensed() {
			string statusMessage ;
			if (!TryGetLicense(out statusMessage)) {
				throw new Exception(statusMessage);
			}
		}

		public static bool TryGetLicense(out string statusMessage) {
			int status ;
			return CheckLicense(out statusMessage, out status);
		}

		public static void Placeholder() {
		}

		public static bool CheckLicense(out string statusMessage, out int status) {
			// status is set to 0 here and not changed later, so callers get 0 on both outcomes.
			status = 0;
			// SERIAL NUMBER CHECK
			int serialNumberType = 0;
			string serialNumber = null;
			string serialNumberError = null; 
			try {
				serialNumber = LicenseProvider._8zC(0, null, ref serialNumberType, ref serialNumber, false);
			}
			catch (Exception ee) {
				serialNumberError = ee.Message;
			}

			// Not valid
			if (serialNumberType != 0) {
				// Any nonzero type counts as failure; an exception message from the call replaces
				// the default text, and the type is reported as the code.
				string errorMessage = "[NOT LICENSED]";
				if (serialNumberError != null) {
					errorMessage = serialNumberError;
				}
				statusMessage = String.Format("The license check failed for the following reason: {0}, code: {1}", errorMessage, serialNumberType.ToString());
				return false;
			} else {
				// On success the message carries the serial number itself rather than a status
				// text.
				statusMessage = serialNumber ;
				return true;
			}
		}
	}
}
