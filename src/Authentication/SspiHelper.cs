using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using nsoftware.Sys.Internal.Public;

namespace Authentication {
	using SecHandle = Sftp.SecHandle;
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal partial class SspiHelper : SecurityBase {
/// <summary>
/// Requests a session key from the package; queried later through GetSessionKey.
/// </summary>
public const uint SessionKeyFlag = 0x00010000;

public const uint DelegateFlag = 0x00000001;
public const uint StreamFlag = 0x00008000;
public const uint MutualAuthFlag = 0x00000002;

public const uint ConfidentialityFlag = 0x00000010;
public const uint SealFlag = 0x00400000;

/// <summary>
/// Bits tested against the quality-of-protection value DecryptMessage returns; any set bit marks
/// the message as not encrypted.
/// </summary>
public const uint EncryptedMessageMask = 0x80000001;

/// <summary>
/// Unlike ReleaseHandles, leaves both references holding fresh empty handles, so the next
/// InitializeSecurityContext starts a new context on a new credential.
/// </summary>
internal static void ResetHandles(ref SecHandle credential, ref SecHandle context) {
	// Cleanup incomplete or partial context
	if (context != null)
		SecurityBase.DeleteSecurityContext(context);
	
	// Allocate a new security context for use
	context = new SecHandle();
			
	// Release the credential handle if it was previously resolved
	if (credential != null)
			SecurityBase.FreeCredentialsHandle(credential);
		
	// Allocate a new handle for the credential portion of the context
	credential = new SecHandle();
}

/// <summary>
/// Frees the native handles and nulls the references, so a second call does nothing and callers can
/// test for null to see that nothing is held.
/// </summary>
internal static void ReleaseHandles(ref SecHandle credential, ref SecHandle context) {
	if (context != null) {
		SecurityBase.DeleteSecurityContext(context);
		context = null;
	}

	if (credential != null)
	{
		SecurityBase.FreeCredentialsHandle(credential);
		credential = null;
	}
}

// Acquires the package's credentials, inbound for a server and outbound for a client, for the given user where
// one is set and else for the logged-on user, and leaves an empty context handle for the first
// InitializeSecurityContext.
internal static unsafe void InitializeHandles(string principal, string packageName, string userName, string domain, string password, bool server, ref SecHandle credential, ref SecHandle context) {
	ResetHandles(ref credential, ref context);
	int usage = server ? SECPKG_CRED.SECPKG_CRED_INBOUND : SECPKG_CRED.SECPKG_CRED_OUTBOUND;
	ulong expiry = 0;
	int hr;
	if (userName == null) {
		hr = SecurityBase.AcquireCredentialsHandle(principal, packageName, usage, null, null, 0, 0, credential, &expiry);
	} else {
		fixed(char* userPtr = userName, domainPtr = domain, passwordPtr = password) {
			SecWinntAuthIdentity identity;
			identity.User = userPtr;
			identity.UserLength = userName.Length;
			identity.Domain = domainPtr;
			identity.DomainLength = domain == null ? 0 : domain.Length;
			identity.Password = passwordPtr;
			identity.PasswordLength = password == null ? 0 : password.Length;
			identity.Flags = 2; // SEC_WINNT_AUTH_IDENTITY_UNICODE
			hr = SecurityBase.AcquireCredentialsHandle(principal, packageName, usage, null, &identity, 0, 0, credential, &expiry);
		}
	}
	if (hr < 0) {
		string message = string.Format("Could not acquire credentials ({0:X8}): {1}", hr, MemoryApi.GetErrorMessage(hr));
		throw new SystemException(message);
	}
}

// Helper to acquire the user name for a security context
internal static unsafe string GetContextUserName(SecHandle context) {
	// An empty string stands for both "no context" and "query failed"; callers cannot tell them
	// apart.
	if (context == null) return string.Empty;
	
	// Setup the memory where the names will be saved
	SecPkgContextNames names;
	
	// Query the security context for the names
	int result = SecurityBase.QueryContextAttributes(context, SECPKG_ATTR.SECPKG_ATTR_NAMES, unchecked(&names));
	if (result != 0) return string.Empty;
	
	// Save a copy of the user name as a usable string
	return Marshal.PtrToStringAnsi(names.UserName);
}

// Helper to acquire the client name for the current credentials
internal static unsafe string GetCredentialUserName(SecHandle credential) {
	if (credential == null) return string.Empty;
	
	// Setup the memory where the client name will be saved
	SecPkgContextNames names;
	
	// Query the credentials for the names
	int result = SecurityBase.QueryCredentialsAttributes(credential, SECPKG_CRED.SECPKG_CRED_ATTR_NAMES, unchecked(&names));
	if (result != 0) return string.Empty;
	
	// Save a copy of the client name as a usable string
	return Marshal.PtrToStringAnsi(names.UserName);
}

// Helper to acquire the session key bytes from the current security context
internal static unsafe byte[] GetSessionKey(SecHandle context) {
	// Returns an empty array, never null, when there is no context or the query fails.
	byte[] ret = new byte[0];
	
	// Request the session key byte array from the security context
	SecPkgContextBytes key;
	if (context != null && SecurityBase.QueryContextAttributes(context, SECPKG_ATTR.SECPKG_ATTR_SESSION_KEY, unchecked(&key)) == 0) {
		ret = new byte[key.Length];
		Marshal.Copy(key.Buffer, ret, 0, (int)key.Length);
	}
	return ret;

}

// This method will generate the appropriate method to return to the SSH server for further authentication
// work, usually called multiple times until the context is completed.  This method makes use of the
// credentials, context and other objects passed in by the caller.
internal static byte[] NegotiateToken(string packageName, string targetName, string userName, string domain, string password, byte[] inputToken, bool useTargetName, ref SecHandle credential, ref SecHandle context, ref SecHandle channel, bool useBindings, int contextFlags) {
	// If the credentials and context handles are null, assume that we are at the first time through, and need
	// to initialize them.
	if (credential == null || context == null)
		InitializeHandles(useTargetName ? targetName : null, packageName, userName, domain, password, false, ref credential, ref context);

	// An empty input token marks the first leg, with nothing from the server yet; any other length
	// continues the exchange. A null token throws here.
	if (inputToken.Length == 0)
		return CreateInitialToken(targetName, ref credential, ref context, ref channel, useBindings, (uint)contextFlags);
	else
		return ContinueToken(targetName, inputToken, useTargetName, ref credential, ref context, ref channel, useBindings, (uint) contextFlags);

}

// Produces the first token of the security context, optionally bound to the channel of an existing TLS context
private static byte[] CreateInitialToken(string targetName, ref SecHandle credential, ref SecHandle context, ref SecHandle channel, bool useBindings, uint contextFlags) {
	SecBufferDesc outputDesc;
	SecBuffer tokenBuffer;

	uint attributes = 0;
	ulong expiry = 0;
	byte[] token = null;
	
	// Fixed 16 KB output buffer; the package writes the real token length back into cbBuffer.
	byte[] buffer = new byte[16384];
	
	int hr = 0;
	// Locks on the target name string, so a null target throws before any native call is made.
	lock (targetName) {
		unsafe {
			fixed(byte * bufferPtr = buffer) {
				tokenBuffer.pvBuffer = bufferPtr;
				tokenBuffer.BufferType = SecurityMechanism.SECBUFFER_TOKEN;
				tokenBuffer.cbBuffer = buffer.Length;
				
				outputDesc.cBuffers = 1;
				outputDesc.pBuffers = &tokenBuffer;
				outputDesc.ulVersion = 0;
				
				if (useBindings && channel != null) {
					SecPkgContext_Bindings bindings;
					// Retrieve the channel bindings from the existing channel
					hr = SecurityBase.QueryContextAttributes(channel, SECPKG_ATTR.SECPKG_ATTR_ENDPOINT_BINDINGS, unchecked(&bindings));
					// Channel bindings are required once asked for; a failed query aborts instead
					// of falling back to an unbound token.
					if (hr < 0) {
						string bindingsError = string.Format("Error querying Channel Bindings token for TLS ({0:X8}): {1}", hr, MemoryApi.GetLastErrorMessage());
						throw new SystemException(bindingsError);
					}
					
					SecBufferDesc inputDesc;
					SecBuffer bindingsBuffer;
					
					inputDesc.cBuffers = 1;
					inputDesc.pBuffers = &bindingsBuffer;
					inputDesc.ulVersion = 0;

					bindingsBuffer.BufferType = SecurityMechanism.SECBUFFER_CHANNEL_BINDINGS;
					bindingsBuffer.cbBuffer = (int) bindings.BindingsLength;
					bindingsBuffer.pvBuffer = (byte*)bindings.Bindings;
					
					hr = SecurityBase.InitializeSecurityContext(  credential,
								null,
								targetName,
								contextFlags,
								0,
								ConfidentialityFlag, // SECURITY_NATIVE_DREP,
								&inputDesc,
								0,
								context,
								&outputDesc,
								ref attributes,
								ref expiry);
				} else {
					hr = SecurityBase.InitializeSecurityContext(  credential,
								null,
								targetName,
								contextFlags,
								0,
								ConfidentialityFlag, // SECURITY_NATIVE_DREP,
								null,
								0,
								context,
								&outputDesc,
								ref attributes,
								ref expiry);
				}
				if (hr < 0)
				{
					string initError = string.Format("Could not initialize security context ({0:X8}): {1}", hr, MemoryApi.GetLastErrorMessage());
					throw new SystemException(initError);
				}
				else if (hr == 0 || hr == 590610)
				{
					// Copy the output token to the return value
					if (tokenBuffer.cbBuffer != 0)
					{
						token = new byte[tokenBuffer.cbBuffer];
						Array.Copy(buffer, 0, token, 0, token.Length);
					}
				}
			}
		}
	}
	return token;
}

// Produces the next token of the security context from the server's token, optionally bound to the channel of an existing TLS context
private static byte[] ContinueToken(string targetName, byte[] inputToken, bool useTargetName, ref SecHandle credential, ref SecHandle context, ref SecHandle channel, bool useBindings, uint contextFlags) {
	byte[] token;
	StepSecurityContext(useTargetName ? targetName : null, inputToken, false, useBindings ? channel : null, credential, context, contextFlags, out token);
	return token;
}

// One step of the GSS-API exchange of SSH login: returns true while the peer has another token to send, and the
// token for the peer, if any. The client asks for mutual authentication and integrity (the MIC is a
// MakeSignature), and for delegation when wanted.
internal static bool UpdateSecurityContext(string packageName, string targetName, bool delegation, byte[] inputToken, bool server, ref SecHandle credential, ref SecHandle context, out byte[] outputToken) {
	uint contextFlags = MutualAuthFlag | SessionKeyFlag | (delegation ? DelegateFlag : 0);
	return StepSecurityContext(targetName, inputToken, server, null, credential, context, contextFlags, out outputToken) == 590610; // SEC_I_CONTINUE_NEEDED
}

// One InitializeSecurityContext (for a server AcceptSecurityContext) call: it creates the context while the context
// handle is still empty and continues it after that, with the peer's token and, when a channel is given, that TLS
// context's channel bindings. Returns the status and the output token (null when the package wrote none).
private static unsafe int StepSecurityContext(string targetName, byte[] inputToken, bool server, SecHandle channel, SecHandle credential, SecHandle context, uint contextFlags, out byte[] outputToken) {
	SecBufferDesc inputDesc;
	SecBufferDesc outputDesc;
	SecBuffer* inputBuffers = stackalloc SecBuffer[2];
	SecBuffer tokenBuffer;

	uint attributes = 0;
	ulong expiry = 0;
	outputToken = null;
	SecHandle current = (context.dwLower == 0 && context.dwUpper == 0) ? null : context;
	byte[] buffer = new byte[16384];

	int hr;
	fixed(byte* inputPtr = inputToken, bufferPtr = buffer) {
		inputBuffers[0].pvBuffer = inputPtr;
		inputBuffers[0].cbBuffer = inputToken == null ? 0 : inputToken.Length;
		inputBuffers[0].BufferType = SecurityMechanism.SECBUFFER_TOKEN;

		inputDesc.cBuffers = 1;
		inputDesc.pBuffers = inputBuffers;
		inputDesc.ulVersion = 0;

		if (channel != null) {
			SecPkgContext_Bindings bindings;
			hr = SecurityBase.QueryContextAttributes(channel, SECPKG_ATTR.SECPKG_ATTR_ENDPOINT_BINDINGS, &bindings);
			if (hr < 0) {
				string bindingsError = string.Format("Error querying Channel Bindings token for TLS ({0:X8}): {1}", hr, MemoryApi.GetErrorMessage(hr));
				throw new SystemException(bindingsError);
			}
			inputBuffers[1].pvBuffer = (byte*)bindings.Bindings;
			inputBuffers[1].cbBuffer = (int)bindings.BindingsLength;
			inputBuffers[1].BufferType = SecurityMechanism.SECBUFFER_CHANNEL_BINDINGS;
			inputDesc.cBuffers = 2;
		}

		tokenBuffer.pvBuffer = bufferPtr;
		tokenBuffer.cbBuffer = buffer.Length;
		tokenBuffer.BufferType = SecurityMechanism.SECBUFFER_TOKEN;

		outputDesc.cBuffers = 1;
		outputDesc.pBuffers = &tokenBuffer;
		outputDesc.ulVersion = 0;

		// Without a token from the peer (the client's first call) no input is passed.
		SecBufferDesc* input = inputBuffers[0].cbBuffer == 0 ? null : &inputDesc;
		if (server)
			hr = SecurityBase.AcceptSecurityContext(credential, current, input, contextFlags, ConfidentialityFlag, context, &outputDesc, ref attributes, ref expiry);
		else
			hr = SecurityBase.InitializeSecurityContext(credential, current, targetName, contextFlags, 0, ConfidentialityFlag, input, 0, context, &outputDesc, ref attributes, ref expiry);
		if (hr < 0) {
			string initError = string.Format("Could not initialize security context ({0:X8}): {1}", hr, MemoryApi.GetErrorMessage(hr));
			throw new SystemException(initError);
		}
		if (tokenBuffer.cbBuffer != 0) {
			outputToken = new byte[tokenBuffer.cbBuffer];
			Array.Copy(buffer, 0, outputToken, 0, outputToken.Length);
		}
	}
	return hr;
}

// gss_sign wrapper
public static byte[] SignData(ref SecHandle context, byte[] data, int sequenceNumber) {
	// Setup the header structure for Secur32
	SecBufferDesc desc;
	SecBuffer[] buffers = new SecBuffer[]{new SecBuffer(),new SecBuffer()};
	byte[] signature = null;
	// Signature space is preallocated at 16 KB; MakeSignature shrinks cbBuffer to the bytes it
	// wrote.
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
					
					int result = SecurityBase.MakeSignature(context, 0, &desc, (uint)sequenceNumber);
					if (result < 0) {
						string message = string.Format("Error Signing Data ({0:X8}): {1}", result, MemoryApi.GetLastErrorMessage());
						throw new SystemException(message);
					}
					
					// Only the written prefix is copied out, e.g. a 28-byte signature comes from
					// the first 28 bytes of the 16 KB buffer.
					signature = new byte[buffers[1].cbBuffer];
					Array.Copy(buffer, 0, signature, 0, signature.Length);
					return signature;
				}
			}
		}
	}
}

// gss_encrypt wrapper
public static byte[] EncryptData(SecHandle context, bool noEncrypt, byte[] data, int sequenceNumber) {
	SecBufferDesc desc;
	SecBuffer[] buffers = new SecBuffer[]{new SecBuffer(),new SecBuffer(),new SecBuffer()};
	
	byte[] header = new byte[4096];
	// Padding is sized as large as the data so any block padding the package adds fits; unused
	// space is trimmed by cbBuffer.
	byte[] padding = new byte[data.Length];
	byte[] payload = new byte[data.Length];
	// Encryption works in place, so the caller's array is copied to keep it unchanged.
	Array.Copy(data, payload, data.Length);

	unsafe {
		fixed(SecBuffer* buffersPtr = buffers) {
			fixed(byte* payloadPtr = payload) {
				fixed(byte* headerPtr = header) {
					fixed(byte* paddingPtr = padding) {
						buffers[0] = new SecBuffer();
						buffers[0].pvBuffer = headerPtr;
						buffers[0].cbBuffer = header.Length;
						buffers[0].BufferType = SecurityMechanism.SECBUFFER_TOKEN;

						buffers[1] = new SecBuffer();
						buffers[1].pvBuffer = payloadPtr;
						buffers[1].cbBuffer = payload.Length;
						buffers[1].BufferType = SecurityMechanism.SECBUFFER_DATA;

						buffers[2] = new SecBuffer();
						buffers[2].pvBuffer = paddingPtr;
						buffers[2].cbBuffer = padding.Length;
						buffers[2].BufferType = SecurityMechanism.SECBUFFER_PADDING;
						
						desc.cBuffers = (uint) buffers.Length;
						desc.pBuffers = buffersPtr;
						desc.ulVersion = 0;
						
						int result = SecurityBase.EncryptMessage(context, noEncrypt ? SecurityMechanism.KERB_WRAP_NO_ENCRYPT : 0, &desc, (uint)sequenceNumber);
						if (result < 0) {
							string message = string.Format("Error Encrypting Data ({0:X8}): {1}", result, MemoryApi.GetLastErrorMessage());
							throw new SystemException(message);
						}
						
						// Output is header, then ciphertext, then padding, each trimmed to its
						// written length, e.g. 60 + 100 + 0 gives 160 bytes.
						byte[] output = new byte[buffers[0].cbBuffer + buffers[1].cbBuffer + buffers[2].cbBuffer];
						Array.Copy(header, output, buffers[0].cbBuffer);
						Array.Copy(payload, 0, output, buffers[0].cbBuffer, buffers[1].cbBuffer);
						Array.Copy(padding, 0, output, buffers[0].cbBuffer + buffers[1].cbBuffer, buffers[2].cbBuffer);
						return output;
					}
				}
			}
		}
	}
}

// gss_decrypt wrapper
public static byte[] DecryptData(SecHandle context, byte[] message, int sequenceNumber, ref bool notEncrypted) {
	SecBufferDesc desc;
	SecBuffer[] buffers = new SecBuffer[]{new SecBuffer(),new SecBuffer()};

	unsafe {
		fixed(SecBuffer* buffersPtr = buffers) {
			fixed(byte* messagePtr = message) {
				buffers[0] = new SecBuffer();
				buffers[0].pvBuffer = messagePtr;
				buffers[0].cbBuffer = message.Length;
				// The whole wrapped message goes in as one stream buffer; the package locates the
				// data inside it and points buffers[1] at it, so no output array is allocated
				// here.
				buffers[0].BufferType = SecurityMechanism.SECBUFFER_STREAM;
		
				buffers[1] = new SecBuffer();
				buffers[1].pvBuffer = null;
				buffers[1].cbBuffer = 0;
				buffers[1].BufferType = SecurityMechanism.SECBUFFER_DATA;

				desc.cBuffers = (uint) buffers.Length;
				desc.pBuffers = buffersPtr;
				desc.ulVersion = 0;
				uint qop = 0;
				
				int result = SecurityBase.DecryptMessage(context, &desc, (uint)sequenceNumber, ref qop);
				if (result < 0) {
					string error = string.Format("Error decrypting message data ({0:X8}): {1}", result, MemoryApi.GetLastErrorMessage());
					throw new SystemException(error);
				}

				notEncrypted = (qop & EncryptedMessageMask) != 0;
				
				byte[] output = new byte[buffers[1].cbBuffer];
				// Copies out of the caller's message array while it is still pinned; the pointer
				// is not valid after this block.
				Marshal.Copy(new IntPtr(buffers[1].pvBuffer), output, 0, buffers[1].cbBuffer);
				return output;

			}
		}
	}
}

	}
}
