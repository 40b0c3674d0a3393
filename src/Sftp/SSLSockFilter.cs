using System;
using Authentication;

namespace Sftp
{
	/// <summary>
	/// Authentication.SchannelHelpers (the Schannel token, record and chain calls) under the names
	/// that SecureChannel uses.
	/// </summary>
	internal class SSLSockFilter : SchannelHelpers
	{
		public static int Encrypt(byte[] buffer, int headerSize, int trailerSize, int count, SecHandle context) { return EncryptRecord(buffer, headerSize, trailerSize, count, context); }

		public static int DecryptData(SecBuffer[] buffers, SecHandle context, byte[] data, int start, int end) { return DecryptRecord(buffers, context, data, start, end); }

		public static int InitalizeSecurityContext(SecHandle credential, string targetHost, uint flags, ref uint outFlags, ref ulong expiry, ref SecHandle context, byte[] input, uint inputType, ref SecBuffer output) { return StepHandshake(credential, targetHost, flags, ref outFlags, ref expiry, ref context, input, inputType, ref output); }

		public static int GetSecurityContext(byte[] input, SecBuffer[] inputBuffers, uint flags, SecHandle credential, bool server, int inputSize, int offset, ref SecBuffer output, ref SecHandle context, ref uint outFlags, ref ulong expiry) { return NegotiateSecurityContext(input, inputBuffers, flags, credential, server, inputSize, offset, ref output, ref context, ref outFlags, ref expiry); }

		public static IntPtr GetPVBuffer(SecBuffer buffer) { return GetBufferPointer(buffer); }

		public static byte[] GetBuffer(SecBuffer buffer) { return CopyBufferBytes(buffer); }

		public static void FreeContextBuffer(SecBuffer buffer) { FreeBuffer(buffer); }

		public static void SaveExtra(byte[] input, SecBuffer[] inputBuffers, ref int inputSize) { CopyExtraData(input, inputBuffers, ref inputSize); }

		public static void LocateData(byte[] data, SecBuffer[] buffers, ref int decrypted, ref int total) { ExtractMessageParts(data, buffers, ref decrypted, ref total); }

		public static int QueryContextAttributes(SecHandle context, ref IntPtr remoteCertificate) { return QueryRemoteCertificate(context, ref remoteCertificate); }

		public static int QueryContextAttributes(SecHandle context, ref SecPkgContext_ConnectionInfo info) { return QueryConnectionInfo(context, ref info); }

		public static int QueryContextAttributes(SecHandle context, ref SecPkgContext_SessionInfo info) { return QuerySessionInfo(context, ref info); }

		public static int QueryContextAttributes(SecHandle context, ref SecPkgContext_StreamSizes sizes) { return QueryStreamSizes(context, ref sizes); }

		public static bool VerifyCertificateChainPolicy(string serverName, IntPtr chainContext, uint authType, int flags, ref CERT_CHAIN_POLICY_STATUS status) { return VerifyCertificateChain(serverName, chainContext, authType, flags, ref status); }

		public static int ApplyControlToken(ref SecBuffer token, ref SecHandle context) { return ApplyShutdownToken(ref token, ref context); }

		public static int BuildAlertMessage(ref SecBuffer token, SecHandle credential, SecHandle context, uint flags, bool server, bool fatal, uint alert) { return SendTlsAlert(ref token, credential, context, flags, server, fatal, alert); }
	}
}
