// Names that the ASN.1, OCSP and key-file code of this folder uses for classes that stand under
// another name elsewhere.
global using IpAddressException = FileSystem.UnknownHostException;
global using BufferWriter = Sftp.DataBuffer;
global using OidMapper = Sftp.KeyFileReader;
global using CngEdDsaProvider = Certificates.CngECDsa;

namespace Sftp
{
	/// <summary>An IP address from its text, as the Certificates code resolves it.</summary>
	internal class IpAddressHelper : FileSystem.AddressResolver
	{
		internal static System.Net.IPAddress Parse(string address)
		{
			return Resolve(address);
		}
	}

	/// <summary>The byte queue of the Certificates code (chunks written, read back in order).</summary>
	internal class ByteBuffer2 : Certificates.ByteBuffer2
	{
		public void Write(byte[] data)
		{
			Write(data, 0, data.Length);
		}

		public byte[] ToArray()
		{
			return Read(Length());
		}
	}

	/// <summary>The session-cache key of a TLS session id: its Base64 text, as the other copy keys it.</summary>
	internal static class Digest
	{
		public static byte[] Compute(byte[] sessionId, bool wrap)
		{
			return ByteUtil.Base64Encode(sessionId, wrap);
		}
	}
}
