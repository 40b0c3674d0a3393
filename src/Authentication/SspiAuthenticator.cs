using System;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Collections;
using nsoftware.Sys.Internal.Public;

namespace Authentication {
	using SecHandle = Sftp.SecHandle;
	// Extends the SSPI helper with the GSS-API style methods used for SSH authentication and message signatures.
	internal partial class SspiAuthenticator : SspiHelper {
		public bool IsKerberos() {
			// Exact, case-sensitive comparison; any other package name takes the NTLM-style path.
			return packageName == "Kerberos";
		}

		public void SetPackageName(string name) {
			packageName = name;
		}

		public static void SetCachingEnabled(bool enabled) {
			cachingEnabled = enabled;
		}

		public static bool IsCachingEnabled() {
			return cachingEnabled;
		}
		
		public static void ClearExpiredCredentials() {
			credentialCache.RemoveExpired();
		}
				
		public static int GetCacheTtl() {
			return cacheTtl;
		}
		
		public static void SetCacheTtl(int seconds) {
			cacheTtl = seconds;
		}
		
		/// <summary>
		/// Asks DsGetDcName for DNS-style names rather than flat NetBIOS names.
		/// </summary>
		const uint ReturnDnsName = 0x40000000; // DS_RETURN_DNS_NAME 
		
		// This pinvoke method will allow us to query Active Directory for a Domain Controller name (optional domainname, server)
		[DllImport("Netapi32.dll", EntryPoint = "DsGetDcName", CharSet = CharSet.Unicode, SetLastError=false)]
		private static extern uint DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, uint flags, out IntPtr domainControllerInfo);

		// Used with DsGetDcName above to free the memory structure buffers
		[DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree", CharSet = CharSet.Unicode, SetLastError = false)]
		private static extern int NetApiBufferFree(IntPtr buffer);
		

		
		private const string KerberosPackage = "Kerberos";
		
		// This method will return the domain name of the Domain Controller, and its name in the first element of the array
		public static string GetDomainControllerName(string[] controllerName) {
			IntPtr info = IntPtr.Zero;
			try {
				// Null computer and domain let the API locate a controller for the local machine's
				// domain.
				uint result = DsGetDcName(null, null, IntPtr.Zero, null, ReturnDnsName, out info);
				if (result != 0) {
					string message = string.Format("Could not query for the Domain Controller information ({0:X8}): {1}", result, MemoryApi.GetErrorMessage((int)result));
					throw new SystemException(message);
				}
				DomainControllerInfo dcInfo = (DomainControllerInfo)Marshal.PtrToStructure(info, typeof(DomainControllerInfo));
				if (controllerName != null && controllerName.Length > 0)
					controllerName[0] = dcInfo.DomainControllerName.Trim(new char[]{'\\'});
				return dcInfo.DomainName;
			} finally {
				// The API allocates the info block, so it is freed even when marshaling throws.
				if (info != IntPtr.Zero)
					NetApiBufferFree(info);
			}
		}

		// InitializeSecurityContext parameters
		private SecHandle credentialHandle; // phCredential
		private SecHandle contextHandle; // phNewContext
		private string targetName; // pszTargetName

		// Fields used by Kerberos
		private string packageName = KerberosPackage; // Security Mechanism to use for secure context, 'Kerberos' or 'NTLM'
				
		private string userName; // Username
		private string password; // Password
		private string domain; // Domain

		private static bool cachingEnabled = false;
		private CachedCredential cachedCredential = null;
		private static CredentialCache credentialCache = new CredentialCache();
		/// <summary>
		/// Default cache lifetime in seconds, fixed when each entry is created; changing it does
		/// not affect existing entries.
		/// </summary>
		private static int cacheTtl = 3600;
		

		// Dispose will free resources and prepare the object for delete
		public override void Dispose() {
			// A cached credential handle is shared with other instances and owned by the cache, so
			// only the context is deleted here and the use count is dropped.
			if (cachedCredential != null) {
				if (contextHandle != null) {
					SecurityBase.DeleteSecurityContext(contextHandle);
					contextHandle = null;
				}
				cachedCredential.ReleaseUse();
				cachedCredential = null;
				credentialHandle = null;
			} else {
				SspiHelper.ReleaseHandles(ref credentialHandle, ref contextHandle);
			}
		}
		
		/// <summary>
		/// Only a successful authentication adds a credential to the cache; a later failure
		/// disables the entry so lookups skip it, but it stays until RemoveExpired runs.
		/// </summary>
		public void UpdateCachedCredential(bool authenticated) {
			if (cachingEnabled) {
				if (cachedCredential == null) {
					if (authenticated)
					{
						cachedCredential = new CachedCredential(userName, domain, targetName, credentialHandle);
						cachedCredential.AddUse();
						cachedCredential.SetEnabled(true);
						credentialCache.AddCredential(cachedCredential);
					}
				}	
				else if (cachedCredential != null && !authenticated) {
					cachedCredential.SetEnabled(false);
				}
			}
		}

		public void SetIdentity(string user, string userDomain, string userPassword) {
			userName = user;
			password = userPassword;
			domain = userDomain;
		}

		// Acquires the credentials for the target, reusing a cached credential where caching is enabled
		public void AcquireCredentials(string target, bool option) {
			targetName = target;
			// A cache hit reuses the credential but always starts a fresh empty context; the use
			// count must be released again in Dispose.
			if (credentialHandle == null && cachingEnabled) {
				cachedCredential = credentialCache.FindCredential(userName, domain, targetName);
				if (cachedCredential != null) {
					cachedCredential.AddUse();
					credentialHandle = cachedCredential.GetCredentialHandle();
					contextHandle = new SecHandle();
					return;
				}
			}
			// Without a cache hit the credential is acquired through InitializeHandles.
			if (credentialHandle == null || contextHandle == null)
				SspiHelper.InitializeHandles(target, packageName, userName, domain, password, option, ref credentialHandle, ref contextHandle);
		}

		// Returns the authenticated username
		public string GetAuthenticatedUser() {
			if (contextHandle == null)
				return "";
			// Kerberos is read through native names, other packages through the plain names
			// attribute.
			if (IsKerberos())
				return QueryNativeUserName();
			else
				return QueryUserName();
		}

		// Returns an access token for the client of the current security context to allow
		// impersonation via the .Net API
		public IntPtr GetUserToken() {
			// The token returned is owned by the caller and must be released with CloseToken.
			if (contextHandle == null) return IntPtr.Zero;
			
			// Create a native token for the owner of the context on the SSPI handle
			IntPtr token = IntPtr.Zero;
			int result = SecurityBase.QuerySecurityContextToken(contextHandle, out token);
			if (result != 0)
			{
				string message = string.Format("Error consuming security token ({0:X8}): {1}", result, MemoryApi.GetLastErrorMessage());
				throw new SystemException(message);
			}
			return token;
		}
		
		// Close the access token when done using it
		public void CloseToken(IntPtr token) {
			if (token == IntPtr.Zero) return;
			SecurityBase.CloseHandle(token);
		}

		// This method will initialize or subsequently update a security context on a connection, returning
		// the output token and true or false depending on whether the security context is complete.
		public bool TryNegotiateToken(string target, bool read, bool option, byte[] inputToken, out byte[] outputToken) {
			outputToken = null;
			if (credentialHandle == null || contextHandle == null)
				AcquireCredentials(target, option);
			return UpdateSecurityContext(packageName, target, read, inputToken, option, ref credentialHandle, ref contextHandle, out outputToken);
		}
		
		// Public method for creating GSSAPI signature
		public byte[] GetMessageSignature(byte[] data) {
			// Sequence number is always 0 for these public signature calls.
			return ComputeSignature(data, 0);
		}
					
		// Public method for verifying a signature
		public void VerifyMessageSignature(byte[] data, byte[] signature) {
			VerifySignatureBuffers(data, 0, signature);
		}

		// This method will return the Domain Controller's domain name (optional server) required for Kerberos authentication
		public string GetDomainControllerFor(string serverName) {
			IntPtr info = IntPtr.Zero;
			try {
				// On the initial DsGetDc call, try to query by specifying the input server name first (this may
				// fail, but give us an initial domainname that is helpful in discerning whether the user has
				// provided a fully qualified domain name to the UserName property)
				uint result = DsGetDcName(serverName, null, IntPtr.Zero, null, ReturnDnsName, out info);
				// If the input servername query fails, then a wild card query will be performed to find the
				// closest domain that matches and return that information instead.  If neither query works, then
				// probably no DCs could be found in AD.
				if (result != 0)
				{
					result = DsGetDcName(null, null, IntPtr.Zero, null, ReturnDnsName, out info);
				}
				if (result != 0) {
					string message = string.Format("Could not query for the Domain Controller information ({0:X8}): {1}", result, MemoryApi.GetErrorMessage((int)result));
					throw new SystemException(message);
				}
				DomainControllerInfo dcInfo = (DomainControllerInfo)Marshal.PtrToStructure(info, typeof(DomainControllerInfo));
				return dcInfo.DomainName;
			} finally {
				if (info != IntPtr.Zero)
					NetApiBufferFree(info);
			}
		}
		
		// Wrapper for MakeSignature.  This method is used to sign a set of data with the current security context.
		internal byte[] ComputeSignature(byte[] data, uint sequenceNumber) {
			SecBufferDesc desc;
			SecBuffer[] buffers = new SecBuffer[]{new SecBuffer(),new SecBuffer()};
			byte[] signature = null;
			
			byte[] buffer = new byte[16384];

			unsafe {
				fixed(SecBuffer* buffersPtr = buffers) {
					fixed(byte* dataPtr = data) {
						fixed(byte* bufferPtr = buffer) {
							buffers[0] = new SecBuffer();
							buffers[0].pvBuffer = dataPtr;
							buffers[0].cbBuffer = data.Length;
							buffers[0].BufferType = SecurityMechanism.SECBUFFER_DATA;

							buffers[1] = new SecBuffer();
							buffers[1].pvBuffer = bufferPtr;
							buffers[1].cbBuffer = buffer.Length;
							buffers[1].BufferType = SecurityMechanism.SECBUFFER_TOKEN;

							desc.cBuffers = 2;
							desc.pBuffers = buffersPtr;
							desc.ulVersion = 0;
							
							int result = SecurityBase.MakeSignature(contextHandle, 0, &desc, sequenceNumber);
							if (result < 0) {
								string message = string.Format("Error Signing Data ({0:X8}): {1}", result, MemoryApi.GetLastErrorMessage());
								throw new SystemException(message);
							}
							
							signature = new byte[buffers[1].cbBuffer];
							Array.Copy(buffer, 0, signature, 0, signature.Length);
							return signature;
						}
					}
				}
			}
		}

// Wrapper for VerifySignature.  This method is used to verify a signature over a set of data with the current security context.

		internal void VerifySignatureBuffers(byte[] data, uint sequenceNumber, byte[] signature) {
			SecBufferDesc desc;
			SecBuffer[] buffers = new SecBuffer[]{new SecBuffer(),new SecBuffer()};

			unsafe {
				fixed(SecBuffer* buffersPtr = buffers) {
					fixed(byte* dataPtr = data, signaturePtr = signature) {
						buffers[0] = new SecBuffer();
						buffers[0].pvBuffer = dataPtr;
						buffers[0].cbBuffer = data.Length;
						buffers[0].BufferType = SecurityMechanism.SECBUFFER_DATA;

						buffers[1] = new SecBuffer();
						buffers[1].pvBuffer = signaturePtr;
						buffers[1].cbBuffer = signature.Length;
						buffers[1].BufferType = SecurityMechanism.SECBUFFER_TOKEN;

						desc.cBuffers = 2;
						desc.pBuffers = buffersPtr;
						desc.ulVersion = 0;
						uint qop = 0;

						int result = SecurityBase.VerifySignature(contextHandle, &desc, sequenceNumber, ref qop);
						if (result < 0) {
							string message = string.Format("Error Verifying Signature ({0:X8}): {1}", result, MemoryApi.GetLastErrorMessage());
							throw new SystemException(message);
						}
					}
				}
			}
		}

		// Helper method to wrap the QueryContextAttributes class for public entry
		private unsafe int QueryNativeNames(SecHandle context, uint attribute, ref SecPkgContextNativeNames names) {
			fixed(SecPkgContextNativeNames* namesPtr = &names) {
				return SecurityBase.QueryContextAttributes(context, attribute, unchecked(namesPtr));
			}
			
		}
		
		// Helper method to wrap the QueryContextAttributes class for public entry
		private unsafe int QueryNames(SecHandle context, uint attribute, ref SecPkgContextNames names) {
			fixed(SecPkgContextNames* namesPtr = &names) {
				return SecurityBase.QueryContextAttributes(context, attribute, unchecked(namesPtr));
			}
		}

		// This method will return the authenticated username for the context
		private unsafe string QueryNativeUserName() {
			SecPkgContextNativeNames names;
			names = new SecPkgContextNativeNames();
			int result = QueryNativeNames(contextHandle, SECPKG_ATTR.SECPKG_ATTR_NATIVE_NAMES, ref names);
			if (result != 0) {
				string message = string.Format("Could not query for authenticated user name ({0:X8}): {1}", result, MemoryApi.GetErrorMessage(result));
				throw new SystemException(message);
			}
			try {
				// The names are allocated by the package and must be freed with FreeContextBuffer
				// whether or not the copy succeeds.
				if (names.ClientName != IntPtr.Zero)
					return Marshal.PtrToStringAnsi(names.ClientName);
			} finally {
				if (names.ClientName != IntPtr.Zero)
					SecurityBase.FreeContextBuffer(((IntPtr)names.ClientName).ToPointer());
				if (names.ServerName != IntPtr.Zero)
					SecurityBase.FreeContextBuffer(((IntPtr)names.ServerName).ToPointer());
			}
			return "";
		}

		// This method will return the authenticated username for the context
		private unsafe string QueryUserName() {
			SecPkgContextNames names;
			names = new SecPkgContextNames();
			int result = QueryNames(contextHandle, SECPKG_ATTR.SECPKG_ATTR_NAMES, ref names);
			if (result != 0) {
				string message = string.Format("Could not query for authenticated user name ({0:X8}): {1}", result, MemoryApi.GetErrorMessage(result));
				throw new SystemException(message);
			}
			try {
				if (names.UserName != IntPtr.Zero)
					return Marshal.PtrToStringAnsi(names.UserName);
			} finally {
				if (names.UserName != IntPtr.Zero)
					SecurityBase.FreeContextBuffer(((IntPtr)names.UserName).ToPointer());
			}
			return "";
		}
	}

	internal class CredentialCache {
		private ArrayList credentials = new ArrayList();
		
		public void AddCredential(CachedCredential credential) {
			lock(this) {
				credentials.Add(credential);
			}
		}
		
		public CachedCredential FindCredential(string userName, string domain, string targetName) {
			string key;
			lock(this) {
				key = CachedCredential.BuildCacheKey(userName, domain, targetName);
				foreach(CachedCredential credential in credentials) {
					// The first matching entry that is enabled and not expired wins; disabled or
					// expired duplicates with the same key are skipped.
					if (key == credential.GetCacheKey() && credential.IsUsable() == true)
						return credential;
				}
			}
			return null;
		}
		public void RemoveExpired() {
			int index;
			CachedCredential credential;
			lock(this) {
				// Walks backward so RemoveAt does not shift entries still to be visited.
				for(index=credentials.Count - 1; index >= 0; index--) {
					credential = (CachedCredential)credentials[index];
					// Removes an entry that is unusable and has no current users, freeing the
					// credential handle it owns.
					if (credential.IsUsable() == false && credential.IsInUse() == false) {
						credentials.RemoveAt(index);
						credential.FreeCredential();
					}
				}
			}
		}
	}
	
	internal class CachedCredential {
		private string cacheKey;
		private SecHandle credentialHandle;
		private int useCount;
		private bool enabled;
		private DateTime expires;
		
		object syncRoot = new object();
		
		public CachedCredential(string userName, string domain, string targetName, SecHandle handle) {
			cacheKey = BuildCacheKey(userName, domain, targetName);
			credentialHandle = handle;
			enabled = false;
			// Uses local time, so a change to the system clock moves the expiry.
			expires = DateTime.Now.AddSeconds(SspiAuthenticator.GetCacheTtl());
		}

		public string GetCacheKey() {
			return cacheKey;
		}

		public SecHandle GetCredentialHandle() {
			return credentialHandle;
		}

		public int AddUse() {
			int count;
			lock(syncRoot) {
				count = ++useCount;
			}
			return count;
		}
		public void ReleaseUse() {
			lock(syncRoot) {
				useCount--;
			}
		}
		public bool IsInUse() {
			bool inUse;
			lock(syncRoot) {
				inUse = useCount > 0;
			}
			return inUse;
		}
				
		public bool IsUsable() {
			bool usable;
			lock(syncRoot) {
				usable = enabled && expires > DateTime.Now;
			}
			return usable;
		}
		
		public void SetEnabled(bool value) {
			lock(syncRoot) {
				enabled = value;
			}
		}

		public static string BuildCacheKey(string userName, string domain, string targetName) {
			// Key joins the parts with dashes, e.g. "bob", "CORP", "host1" gives "bob-CORP-host1";
			// parts that contain dashes can produce the same key.
			return string.Format("{0}-{1}-{2}", userName, domain, targetName);
		}

		public void FreeCredential() {
			lock(syncRoot) {
				// Freeing also disables the entry, and the null check makes a repeated call do
				// nothing.
				if (credentialHandle != null) {
					SecurityBase.FreeCredentialsHandle(credentialHandle);
					credentialHandle = null;
					enabled = false;
				}
			}
		}
	}
}
