using System;
using System.Security.Cryptography;
using System.Text;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// NTLM (MS-NLMP) for proxy login: the negotiate message, then from the server's challenge
	/// the authenticate message with an NTLMv2 or NTLMv1 response (v1 with extended session
	/// security when the server grants it), the session key, and message signing and sealing
	/// with the derived keys. The Negotiate scheme carries the same tokens; system SSPI (and so
	/// Kerberos) is a Windows library that is not here, so the managed NTLM serves both.
	/// </summary>
	internal class NtlmAuthenticator
	{
		private const uint FlagUnicode = 0x1;
		private const uint FlagOem = 0x2;
		private const uint FlagRequestTarget = 0x4;
		private const uint FlagSign = 0x10;
		private const uint FlagSeal = 0x20;
		private const uint FlagNtlm = 0x200;
		private const uint FlagAlwaysSign = 0x8000;
		private const uint FlagExtendedSecurity = 0x80000;
		private const uint FlagTargetInfo = 0x800000;
		private const uint Flag128 = 0x20000000;
		private const uint FlagKeyExchange = 0x40000000;
		private const uint Flag56 = 0x80000000;
		private static readonly byte[] Signature = { (byte)'N', (byte)'T', (byte)'L', (byte)'M', (byte)'S', (byte)'S', (byte)'P', 0 };

		private readonly bool extendedProtection;
		private readonly bool systemSspi;
		private bool useNtlmV2;
		private bool noLmResponse = true;
		private CertificateHandle2 serverCertificate;
		private uint flags;
		private byte[] sessionKey = new byte[0];
		private string user = "";
		private readonly StringBuilder log = new StringBuilder();
		private byte[] signKeyOut;
		private byte[] signKeyIn;
		private ICryptoTransform sealOut;
		private ICryptoTransform sealIn;

		public NtlmAuthenticator(bool acceptor, bool useSystemSspi, bool extendedProtection)
		{
			systemSspi = useSystemSspi;
			this.extendedProtection = extendedProtection;
		}

		/// <summary>
		/// The Proxy-Authorization value that opens a login as the signed-in user on Windows:
		/// the Negotiate scheme and its first token.
		/// </summary>
		public static string CreateAuthorization(string destination, LogBuilder log)
		{
			NtlmAuthenticator authenticator = new NtlmAuthenticator(false, true, false);
			byte[] token = authenticator.CreateToken("Negotiate", "", "", "", destination, null, null);
			log.Append(authenticator.GetLog());
			return "Negotiate " + System.Convert.ToBase64String(token);
		}

		public void SetUseNtlmV2(bool value) { useNtlmV2 = value; }

		public void SetNoLmResponse(bool value) { noLmResponse = value; }

		public void SetServerCertificate(CertificateHandle2 certificate) { serverCertificate = certificate; }

		public byte[] GetSessionKey() { return sessionKey; }

		public string GetUser() { return user; }

		public string GetLog() { return log.ToString(); }

		private void Log(string line) { log.Append(line).Append("\r\n"); }

		/// <summary>
		/// The next token: the negotiate message for an empty challenge, else the authenticate
		/// message that answers it.
		/// </summary>
		public byte[] CreateToken(string scheme, string user, string domain, string password, string host, byte[] challenge, object securityContext)
		{
			if (challenge == null || challenge.Length == 0)
			{
				if (systemSspi)
				{
					Log(scheme + ": no system security package here; using NTLM.");
				}
				Log(scheme + ": sending the NTLM negotiate message.");
				byte[] negotiate = new byte[32];
				Buffer.BlockCopy(Signature, 0, negotiate, 0, 8);
				ByteUtil.WriteLittleEndian(1, negotiate, 8, 4);
				ByteUtil.WriteLittleEndian(FlagUnicode | FlagOem | FlagRequestTarget | FlagSign | FlagSeal | FlagNtlm | FlagAlwaysSign | FlagExtendedSecurity | Flag128 | FlagKeyExchange | Flag56, negotiate, 12, 4);
				return negotiate;
			}
			return Authenticate(user ?? "", domain ?? "", password ?? "", host ?? "", challenge);
		}

		private byte[] Authenticate(string userName, string domain, string password, string host, byte[] challenge)
		{
			if (challenge.Length < 32 || !ByteBuffer.RegionEquals(challenge, 0, Signature, 0, 8) || (uint)ByteUtil.ReadLittleEndian(challenge, 8, 4) != 2)
			{
				throw new CryptoException(0, "Invalid NTLM challenge.");
			}
			// a domain given with the user ("DOMAIN\user") wins
			int slash = userName.IndexOf('\\');
			if (slash >= 0)
			{
				domain = userName.Substring(0, slash);
				userName = userName.Substring(slash + 1);
			}
			uint serverFlags = (uint)ByteUtil.ReadLittleEndian(challenge, 20, 4);
			byte[] serverChallenge = ByteUtil.Slice(challenge, 24, 8);
			byte[] targetInfo = challenge.Length >= 48 ? ReadField(challenge, 40) : new byte[0];
			flags = serverFlags & (FlagUnicode | FlagSign | FlagSeal | FlagNtlm | FlagAlwaysSign | FlagExtendedSecurity | FlagTargetInfo | Flag128 | FlagKeyExchange | Flag56);
			if ((flags & FlagUnicode) == 0)
			{
				flags |= FlagOem;
			}
			byte[] clientChallenge = CryptoCompat.GenerateRandomBytes(8);
			byte[] ntHash = Md4(Encoding.Unicode.GetBytes(password));
			byte[] lmResponse;
			byte[] ntResponse;
			byte[] keyExchangeKey;
			if (useNtlmV2)
			{
				byte[] ntlmV2Hash = HmacMd5(ntHash, Encoding.Unicode.GetBytes(userName.ToUpperInvariant() + domain));
				targetInfo = WithChannelBindings(targetInfo);
				byte[] blob = ByteUtil.Concat(new byte[] { 1, 1, 0, 0, 0, 0, 0, 0 }, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()), clientChallenge, new byte[4], targetInfo, new byte[4]);
				byte[] proof = HmacMd5(ntlmV2Hash, ByteUtil.Concat(serverChallenge, blob));
				ntResponse = ByteUtil.Concat(proof, blob);
				lmResponse = noLmResponse ? new byte[24] : ByteUtil.Concat(HmacMd5(ntlmV2Hash, ByteUtil.Concat(serverChallenge, clientChallenge)), clientChallenge);
				keyExchangeKey = HmacMd5(ntlmV2Hash, proof);
				Log("NTLM: NTLMv2 response for " + domain + "\\" + userName + ".");
			}
			else if ((flags & FlagExtendedSecurity) != 0)
			{
				byte[] sessionNonce = ByteUtil.Concat(serverChallenge, clientChallenge);
				ntResponse = DesLong(ntHash, ByteUtil.Slice(Md5(sessionNonce), 0, 8));
				lmResponse = ByteUtil.Concat(clientChallenge, new byte[16]);
				keyExchangeKey = HmacMd5(Md4(ntHash), sessionNonce);
				Log("NTLM: NTLMv1 response with extended session security for " + domain + "\\" + userName + ".");
			}
			else
			{
				ntResponse = DesLong(ntHash, serverChallenge);
				lmResponse = noLmResponse ? ntResponse : DesLong(LmHash(password), serverChallenge);
				keyExchangeKey = Md4(ntHash);
				Log("NTLM: NTLMv1 response for " + domain + "\\" + userName + ".");
			}
			byte[] encryptedKey = new byte[0];
			sessionKey = keyExchangeKey;
			if ((flags & FlagKeyExchange) != 0 && (flags & (FlagSign | FlagSeal)) != 0)
			{
				sessionKey = CryptoCompat.GenerateRandomBytes(16);
				encryptedKey = Rc4(keyExchangeKey).TransformFinalBlock(sessionKey, 0, 16);
			}
			Encoding text = (flags & FlagUnicode) != 0 ? Encoding.Unicode : Encoding.ASCII;
			byte[][] fields = { lmResponse, ntResponse, text.GetBytes(domain), text.GetBytes(userName), text.GetBytes(host), encryptedKey };
			int offset = 64;
			int total = offset;
			foreach (byte[] field in fields)
			{
				total += field.Length;
			}
			byte[] message = new byte[total];
			Buffer.BlockCopy(Signature, 0, message, 0, 8);
			ByteUtil.WriteLittleEndian(3, message, 8, 4);
			for (int i = 0; i < fields.Length; i++)
			{
				ByteUtil.WriteLittleEndian(fields[i].Length, message, 12 + 8 * i, 2);
				ByteUtil.WriteLittleEndian(fields[i].Length, message, 14 + 8 * i, 2);
				ByteUtil.WriteLittleEndian(offset, message, 16 + 8 * i, 4);
				Buffer.BlockCopy(fields[i], 0, message, offset, fields[i].Length);
				offset += fields[i].Length;
			}
			ByteUtil.WriteLittleEndian(flags, message, 60, 4);
			user = domain.Length > 0 ? domain + "\\" + userName : userName;
			StartSessionSecurity();
			return message;
		}

		/// <summary>
		/// Extended protection: the MD5 of the channel bindings ("tls-server-end-point:" and the
		/// hash of the server's certificate) joins the target information (MsvAvChannelBindings).
		/// </summary>
		private byte[] WithChannelBindings(byte[] targetInfo)
		{
			if (!extendedProtection || serverCertificate == null || serverCertificate.GetRawData().Length == 0)
			{
				return targetInfo;
			}
			byte[] certificateHash;
			using (HashAlgorithm sha256 = SHA256.Create())
			{
				certificateHash = sha256.ComputeHash(serverCertificate.GetRawData());
			}
			byte[] application = ByteUtil.Concat(Encoding.ASCII.GetBytes("tls-server-end-point:"), certificateHash);
			byte[] bindings = ByteUtil.Concat(new byte[16], BitConverter.GetBytes(application.Length), application);
			byte[] pair = ByteUtil.Concat(new byte[] { 0x0A, 0, 16, 0 }, Md5(bindings));
			// the pair goes before MsvAvEOL (the last four bytes)
			int end = targetInfo.Length >= 4 ? targetInfo.Length - 4 : targetInfo.Length;
			return ByteUtil.Concat(ByteUtil.Slice(targetInfo, 0, end), pair, new byte[4]);
		}

		/// <summary>
		/// Signing and sealing keys of both directions (MS-NLMP 3.4.5), with extended session
		/// security.
		/// </summary>
		private void StartSessionSecurity()
		{
			if ((flags & FlagExtendedSecurity) == 0 && !useNtlmV2)
			{
				signKeyOut = signKeyIn = null;
				sealOut = sealIn = null;
				return;
			}
			signKeyOut = Md5(ByteUtil.Concat(sessionKey, Encoding.ASCII.GetBytes("session key to client-to-server signing key magic constant\0")));
			signKeyIn = Md5(ByteUtil.Concat(sessionKey, Encoding.ASCII.GetBytes("session key to server-to-client signing key magic constant\0")));
			byte[] sealKey = (flags & Flag128) != 0 ? sessionKey : ByteUtil.Slice(sessionKey, 0, (flags & Flag56) != 0 ? 7 : 5);
			sealOut = Rc4(Md5(ByteUtil.Concat(sealKey, Encoding.ASCII.GetBytes("session key to client-to-server sealing key magic constant\0"))));
			sealIn = Rc4(Md5(ByteUtil.Concat(sealKey, Encoding.ASCII.GetBytes("session key to server-to-client sealing key magic constant\0"))));
		}

		private void CheckSessionSecurity()
		{
			if (sealOut == null)
			{
				throw new CryptoException(0, "NTLM message security needs extended session security, which was not negotiated.");
			}
		}

		/// <summary>
		/// The signature of a message (version 1, checksum, sequence number).
		/// </summary>
		private byte[] Sign(byte[] signKey, ICryptoTransform seal, int sequence, byte[] data)
		{
			byte[] sequenceBytes = BitConverter.GetBytes(sequence);
			byte[] checksum = ByteUtil.Slice(HmacMd5(signKey, ByteUtil.Concat(sequenceBytes, data)), 0, 8);
			if ((flags & FlagKeyExchange) != 0)
			{
				checksum = Transform(seal, checksum);
			}
			return ByteUtil.Concat(new byte[] { 1, 0, 0, 0 }, checksum, sequenceBytes);
		}

		/// <summary>
		/// The signature and then the message, sealed when asked.
		/// </summary>
		public byte[] Encrypt(byte[] data, int sequence, bool seal)
		{
			CheckSessionSecurity();
			byte[] body = seal ? Transform(sealOut, data) : data;
			return ByteUtil.Concat(Sign(signKeyOut, sealOut, sequence, data), body);
		}

		/// <summary>
		/// Unseals a message that the server sealed and signed; result[0] tells whether its
		/// signature holds.
		/// </summary>
		public byte[] Decrypt(byte[] input, int sequence, bool[] result)
		{
			CheckSessionSecurity();
			if (input.Length < 16)
			{
				throw new CryptoException(0, "NTLM message too short.");
			}
			byte[] data = Transform(sealIn, ByteUtil.Slice(input, 16, input.Length - 16));
			byte[] expected = Sign(signKeyIn, sealIn, sequence, data);
			if (result != null && result.Length > 0)
			{
				result[0] = ByteBuffer.ContentEquals(expected, ByteUtil.Slice(input, 0, 16));
			}
			return data;
		}

		// ---- primitives

		private static byte[] Md4(byte[] data)
		{
			using (HashAlgorithm md4 = CryptoCompat.CreateHashAlgorithm("md4"))
			{
				return md4.ComputeHash(data);
			}
		}

		private static byte[] Md5(byte[] data)
		{
			using (HashAlgorithm md5 = MD5.Create())
			{
				return md5.ComputeHash(data);
			}
		}

		private static byte[] HmacMd5(byte[] key, byte[] data)
		{
			using (HMACMD5 hmac = new HMACMD5(key))
			{
				return hmac.ComputeHash(data);
			}
		}

		private static ICryptoTransform Rc4(byte[] key)
		{
			return CryptoCompat.CreateSymmetricTransform("arcfour", key, new byte[8], CipherMode.ECB, PaddingMode.None, 0, true);
		}

		private static byte[] Transform(ICryptoTransform cipher, byte[] data)
		{
			byte[] output = new byte[data.Length];
			if (data.Length > 0)
			{
				cipher.TransformBlock(data, 0, data.Length, output, 0);
			}
			return output;
		}

		/// <summary>
		/// DES of the 8-byte value under each 7-byte third of the 16-byte key padded to 21 bytes.
		/// </summary>
		private static byte[] DesLong(byte[] key, byte[] value)
		{
			byte[] padded = new byte[21];
			Buffer.BlockCopy(key, 0, padded, 0, Math.Min(16, key.Length));
			return ByteUtil.Concat(Des(ByteUtil.Slice(padded, 0, 7), value), Des(ByteUtil.Slice(padded, 7, 7), value), Des(ByteUtil.Slice(padded, 14, 7), value));
		}

		/// <summary>
		/// DES with a 56-bit key spread over eight bytes (the low bit of each is parity).
		/// </summary>
		private static byte[] Des(byte[] key7, byte[] value)
		{
			byte[] key = new byte[8];
			for (int i = 0; i < 8; i++)
			{
				int bit = i * 7;
				int bits = ((key7[bit / 8] << 8) | (bit / 8 + 1 < 7 ? key7[bit / 8 + 1] : 0)) >> (9 - bit % 8);
				key[i] = (byte)((bits & 0x7F) << 1);
			}
			ICryptoTransform des = CryptoCompat.CreateSymmetricTransform("des", key, new byte[8], CipherMode.ECB, PaddingMode.None, 0, true);
			return Transform(des, value);
		}

		/// <summary>
		/// The LM hash: "KGS!@#$%" under the two halves of the upper-case password (14 bytes).
		/// </summary>
		private static byte[] LmHash(string password)
		{
			byte[] key = new byte[14];
			byte[] text = Encoding.ASCII.GetBytes(password.ToUpperInvariant());
			Buffer.BlockCopy(text, 0, key, 0, Math.Min(14, text.Length));
			byte[] magic = Encoding.ASCII.GetBytes("KGS!@#$%");
			return ByteUtil.Concat(Des(ByteUtil.Slice(key, 0, 7), magic), Des(ByteUtil.Slice(key, 7, 7), magic));
		}

		private static byte[] ReadField(byte[] message, int offset)
		{
			int length = (int)ByteUtil.ReadLittleEndian(message, offset, 2);
			int start = (int)ByteUtil.ReadLittleEndian(message, offset + 4, 4);
			return start + length <= message.Length ? ByteUtil.Slice(message, start, length) : new byte[0];
		}
	}
}
