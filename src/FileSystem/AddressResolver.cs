using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FileSystem
{
	/// <summary>Host name or literal address to an IP address (reached as Asn1Io.AddressResolver).</summary>
	internal class AddressResolver
	{
		internal static IPAddress Resolve(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address)) return address;
			try
			{
				IPAddress[] found = Dns.GetHostAddresses(host);
				if (found.Length > 0) return found[0];
			}
			catch (SocketException ex)
			{
				throw new UnknownHostException(host, ex);
			}
			throw new UnknownHostException(host, null);
		}

		internal static byte[] GetAddressBytes(IPAddress address) { return address.GetAddressBytes(); }
	}

	/// <summary>A host name that does not resolve.</summary>
	internal class UnknownHostException : IOException
	{
		internal UnknownHostException(string host, Exception inner) : base("Unknown host: " + host, inner) { }
	}
}
