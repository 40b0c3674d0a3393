namespace Authentication
{
	partial class AppleNativeMethods
	{
		/// <summary>A certificate object (SecCertificateRef) of DER data; the caller releases it.</summary>
		private static unsafe System.IntPtr CreateSecCertificate(byte[] data)
		{
			System.IntPtr bytes;
			fixed (byte* pointer = data)
			{
				bytes = CFDataCreate(System.IntPtr.Zero, (System.IntPtr)pointer, (System.IntPtr)data.Length);
			}
			try
			{
				return SecCertificateCreateWithData(System.IntPtr.Zero, bytes);
			}
			finally
			{
				SafeRelease(bytes);
			}
		}

		/// <summary>The OSStatus results of the Security framework calls made here.</summary>
		internal enum SecStatus
		{
			errSecSuccess = 0
		}

		/// <summary>The result of SecTrustEvaluate (SecTrustResultType).</summary>
		internal enum TrustResultType
		{
			Invalid = 0,
			Proceed = 1,
			Confirm = 2,
			Deny = 3,
			Unspecified = 4,
			RecoverableTrustFailure = 5,
			FatalTrustFailure = 6,
			OtherError = 7
		}
	}
}
