using System;

namespace Authentication
{
	/// <summary>One entry of a chain context's simple-chain array (rgpChain).</summary>
	internal unsafe struct NativeRecordA
	{
		public CERT_SIMPLE_CHAIN* Chain;
	}

	/// <summary>One entry of a simple chain's element array (rgpElement).</summary>
	internal unsafe struct NativeRecordB
	{
		public CERT_CHAIN_ELEMENT* Element;
	}

	/// <summary>
	/// The chain walk of CertMgrLib: a chain context from crypt32, its simple chains and their
	/// elements, and the issuer of a certificate context.
	/// </summary>
	partial class CertificateOperations
	{
		internal static IntPtr GetChainContext(IntPtr certificate)
		{
			return GetChainContext(certificate, 0);
		}

		/// <summary>
		/// Builds the chain of a certificate context, also searching the store the certificate came
		/// from; the caller frees it with CertFreeCertificateChain.
		/// </summary>
		internal static unsafe IntPtr GetChainContext(IntPtr certificate, int flags)
		{
			CERT_CHAIN_PARA parameters = default(CERT_CHAIN_PARA);
			parameters.cbSize = sizeof(CERT_CHAIN_PARA);
			IntPtr chainContext = IntPtr.Zero;
			IntPtr store = certificate == IntPtr.Zero ? IntPtr.Zero : ((CERT_CONTEXT*)certificate)->hCertStore;
			if (!WinSSL.CertGetCertificateChain(IntPtr.Zero, certificate, IntPtr.Zero, store, &parameters, flags, IntPtr.Zero, ref chainContext))
			{
				throw new NSSystemException("Cannot get certificate chain: " + MemoryApi.GetLastErrorMessage());
			}
			return chainContext;
		}

		/// <summary>The first entry of the simple-chain array; step with GetNextChain.</summary>
		internal static unsafe IntPtr GetChain(IntPtr chainContext)
		{
			return (IntPtr)((CERT_CHAIN_CONTEXT*)chainContext)->rgpChain;
		}

		internal static unsafe int GetChainCount(IntPtr chainContext)
		{
			return ((CERT_CHAIN_CONTEXT*)chainContext)->cChain;
		}

		/// <summary>The first entry of the element array of the simple chain an entry points to; step with GetNextChainElem.</summary>
		internal static unsafe IntPtr GetChainElem(IntPtr chainEntry)
		{
			return (IntPtr)((NativeRecordA*)chainEntry)->Chain->rgpElement;
		}

		internal static unsafe int GetChainElemCount(IntPtr chainEntry)
		{
			return ((NativeRecordA*)chainEntry)->Chain->cElement;
		}

		/// <summary>The certificate context of the element an entry points to.</summary>
		internal static unsafe IntPtr GetCertContext(IntPtr elementEntry)
		{
			return (IntPtr)((NativeRecordB*)elementEntry)->Element->pCertContext;
		}

		internal static unsafe IntPtr GetCertInfo(IntPtr certificate)
		{
			return (IntPtr)((CERT_CONTEXT*)certificate)->pCertInfo;
		}

		/// <summary>The encoded issuer name of a certificate context; it points into the context.</summary>
		internal static unsafe CRYPT_BLOB GetIssuerBlob(IntPtr certificate)
		{
			return ((CERT_CONTEXT*)certificate)->pCertInfo->Issuer;
		}
	}
}
