/*
 * Owns one native provider handle and one key handle and wraps the CryptoAPI calls that fill them:
 * acquiring a provider context, and getting, generating or importing a key. It also wraps two
 * NCrypt calls that work on handles the caller supplies. AcquireContextFull must run before the
 * key calls, since they pass lpCSP. Release frees both handles and zeroes them, so a later call
 * from AcquireContextFull or the finalizer does nothing more.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace Sftp {
	internal class CryptoProviderContext {
		// Provider types
		internal const uint ProviderTypeOne = 1;
		internal const uint ProviderTypeTwo = 2;
		internal const uint ProviderTypeThree = 3;
		internal const uint ProviderTypeFour = 4;
		internal const uint ProviderTypeFive = 5;
		internal const uint ProviderTypeSix = 6;
		internal const uint ProviderTypeTwelve = 12;
		internal const uint ProviderTypeThirteen = 13;
		internal const uint ProviderTypeFourteen = 14;
		internal const uint ProviderTypeFifteen = 15;
		internal const uint ProviderTypeSixteen = 16;
		internal const uint ProviderTypeSeventeen = 17;
		internal const uint ProviderTypeEighteen = 18;
		internal const uint ProviderTypeTwenty = 20;
		internal const uint ProviderTypeTwentyOne = 21;
		internal const uint ProviderTypeTwentyTwo = 22;
		internal const uint ProviderTypeTwentyThree = 23;
		internal const uint ProviderTypeTwentyFour = 24;

		private const uint CryptNewKeyset = 0x8;
		private const uint CryptDeleteKeyset = 0x10;
		private const uint CryptExportable = 0x1;
		/// <summary>
		/// This is the last-error value checked after a failed acquire, to decide whether the key
		/// container must be created.
		/// </summary>
		private const int NteBadKeyset = unchecked((int)0x80090016);

		private IntPtr lpCSP;
		private IntPtr lpKey;

		internal CryptoProviderContext() {
			// default ctor
			lpCSP = System.IntPtr.Zero;
			lpKey = System.IntPtr.Zero;
		}

		/// <summary>
		/// The finalizer runs Release so the native handles are freed even if callers never release
		/// them.
		/// </summary>
		~CryptoProviderContext() {
			// make sure we clean up
			Release();
		} 

		// Internal member functions.
		internal IntPtr GetProviderHandle() {
			return lpCSP;
		}

		internal IntPtr GetKeyHandle() {
			return lpKey;
		}

		// Public member functions.
		internal void Release() {
			ReleaseContext();
			DestroyKey();
		}

		private void ReleaseContext() {
			// Release crypto context
			if (lpCSP != IntPtr.Zero) {
				WinSSL.CryptReleaseContext.Invoke(lpCSP, 0u);
				lpCSP = System.IntPtr.Zero;
			}
		}

		private void DestroyKey() {
			// Release user key
			if (lpKey != IntPtr.Zero) {
				WinSSL.CryptDestroyKey.Invoke(lpKey);
				lpKey = System.IntPtr.Zero;
			}
		}
		
		// Converts a provider name string to its corresponding Id.
		public static uint ParseProviderType(ref string provName) {
			if (ByteUtil.IsNullOrEmpty(provName)) {
				return ProviderTypeOne;
			}

			// check if we have a custom provider type
			int ipos = provName.IndexOf(':');
			// A colon after position 0 followed by a number wins: "Name:24" returns 24 and strips
			// provName to "Name". A non-numeric suffix is ignored, and the full name, colon
			// included, falls through to the name checks and ends at type 1.
			if (ipos > 0) {
				// string contains provider type
				try {
					uint type = uint.Parse(provName.Substring(ipos+1));
					provName = provName.Substring(0, ipos);
					return type;
				} catch (Exception ) {}
			}

			// Known names are compared case-insensitively under the current culture, and any other
			// name gives type 1.
			if(string.Compare(provName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider",StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeThirteen;
			if(string.Compare(provName, "Microsoft Base DSS Cryptographic Provider",StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeThree;
			if(string.Compare(provName, "Microsoft DH SChannel Cryptographic Provider",StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeEighteen;
			if(string.Compare(provName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider",StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeThirteen;
			if(string.Compare(provName, "Microsoft Enhanced RSA and AES Cryptographic Provider",StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeTwentyFour;
			if(string.Compare(provName, "Microsoft RSA SChannel Cryptographic Provider",StringComparison.CurrentCultureIgnoreCase) == 0)
				return ProviderTypeTwelve;
			else
				return ProviderTypeOne;
		}

		// Loads the specified csp
		internal void AcquireContext(string provname) {
			AcquireContextFull(provname, null, 0);
		}

		// Loads the specified csp with the given key container.
		internal void AcquireContextWithContainer(string provname, string keycontainer) {
			AcquireContextFull(provname, keycontainer , 0);
		}

		internal void AcquireContextFull(string provname, string keycontainer, uint flags) {
			// Release any active contexts
			Release();
			
			// An empty name becomes null so the default provider for the type is requested, and
			// ParseProviderType then returns type 1.
			if (provname!=null && provname.Length == 0) 
				provname=null;

			string msg;
			uint provType = ParseProviderType(ref provname);
			if (! WinSSL.CryptAcquireContext.Invoke(ref lpCSP, keycontainer, provname, provType, flags)) {
				// A failure is reported only when the delete-keyset flag is absent. In that case,
				// a missing-keyset error triggers one retry with the new-keyset flag to create the
				// container, and any other error throws code 221.
				if ((flags & CryptDeleteKeyset) != CryptDeleteKeyset) {				
					if (  NteBadKeyset == NSSystem.GetLastError() ) {
						if (! WinSSL.CryptAcquireContext.Invoke(ref lpCSP, keycontainer, provname, provType, CryptNewKeyset|flags) ) {
							msg = string.Format("Could not create new keyset: {0}", NSSystem.FormatLastError());
							throw new CryptoException(221, msg);
						}
					}
					else {
						msg = string.Format("Could not acquire CSP: {0}", NSSystem.FormatLastError());
						throw new CryptoException(221, msg);
					}
				}
			}
		}

		// Sets lpKey to the user key.
		internal IntPtr GetUserKeyHandle(int keyspec) {
			if (! TryGetUserKey(keyspec) ) {
				throw new CryptoException(221, "Cannot find user key.");
			}

			return lpKey;
		}       

		/// <summary>
		/// Returns false when no key of that spec can be read. The previous key handle is destroyed
		/// first either way.
		/// </summary>
		internal bool TryGetUserKey(int keyspec) {
			// Ensure lpKey is not currently set
			DestroyKey();

			// Read user's key
			return WinSSL.CryptGetUserKey.Invoke(lpCSP, keyspec, ref lpKey);
		}

		// Generates a new key using the defined length (in bits)
		internal void GenerateKey(int keytype, uint keybits) {
			GenerateKeyWithFlags(keytype, keybits, 1);
		}

		internal void GenerateKeyWithFlags(int keytype, uint keybits, int winblobtype) {
			// keybits goes in the upper 16 bits of the flags and winblobtype in the lower, so 2048
			// bits with 1 gives 0x08000001.
			if (! WinSSL.CryptGenKey.Invoke(lpCSP, keytype, (keybits << 16) | (uint) winblobtype , ref lpKey)) {
				throw new CryptoException(222, "Could not generate key.");
			}
		}

		// Imports an existing key blob
		internal void ImportKey(byte[] key) {
			ImportKeyWithFlags(key, CryptExportable);
		}

		internal void ImportKeyWithFlags(byte[] key, uint flags) {
			// No key is passed for decrypting the blob (IntPtr.Zero). ImportKey adds only the
			// exportable flag, so the imported key can be exported again.
			if (!WinSSL.CryptImportKey.Invoke(lpCSP, key, key.Length, IntPtr.Zero, flags, ref lpKey)) {
				throw new CryptoApiException(NSSystem.GetLastError(), "Could not import key.");
			}
		}

		internal void SetKeyProperty(IntPtr hProv, string property, byte[] data, int length, uint flags) {
			// NCrypt calls return a status where nonzero means failure, and the error is rethrown
			// as CryptoApiException with the thread's last error value. hProv comes from the
			// caller rather than from this context.
			if (WinSSL.NCryptSetProperty.Invoke(hProv, property, data, length, flags) != 0) {
				throw new CryptoApiException(NSSystem.GetLastError(), "Failed on invoking NCryptSetProperty.");
			}
		}

		internal void ExportKey(IntPtr hKey, IntPtr phWrappingKey, string type, IntPtr blobInfo, byte[] key, int length, out int retLength, int flags) {
			if (WinSSL.NCryptExportKey.Invoke(hKey, phWrappingKey, type, blobInfo, key, length, out retLength, flags) != 0) {
				throw new CryptoApiException(NSSystem.GetLastError(), "Failed on invoking NCryptExportKey.");
			}
		}
	}
}
