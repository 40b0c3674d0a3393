using System;

namespace App.Crypto.Support
{
	/// <summary>
	/// The SSH key-exchange algorithm names and what they imply: the kind of exchange, its hash,
	/// the fixed Diffie-Hellman groups (RFC 2409 6.2 and RFC 3526 3, 5 and 7, as named by RFC
	/// 4253 and RFC 8268), the group-exchange size limits (RFC 4419) and the GSS-API mechanisms
	/// (RFC 4462).
	/// </summary>
	internal static class KeyExchangeNames
	{
		public const string DhGroupExchangeSha256 = "diffie-hellman-group-exchange-sha256";
		public const string GssNistp256Sha256Krb5 = "gss-nistp256-sha256-toWM5Slw5Ew8Mqkay+al2g==";
		public const string GssCurve25519Sha256Krb5 = "gss-curve25519-sha256-toWM5Slw5Ew8Mqkay+al2g==";
		public const string KerberosOid = "1.2.840.113554.1.2.2";
		public const string SpnegoOid = "1.3.6.1.5.5.2";

		private static readonly string Group1 =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
			"020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
			"4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";

		private static readonly string Group14 =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
			"020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
			"4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
			"98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
			"9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
			"E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
			"3995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";

		private static readonly string Group16 =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
			"020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
			"4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
			"98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
			"9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
			"E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
			"3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33" +
			"A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
			"ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864" +
			"D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E2" +
			"08E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D7" +
			"88719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8" +
			"DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2" +
			"233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA9" +
			"93B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF";

		private static readonly string Group18 =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
			"020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
			"4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
			"EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
			"98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
			"9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
			"E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
			"3995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33" +
			"A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7" +
			"ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864" +
			"D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E2" +
			"08E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D7" +
			"88719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8" +
			"DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2" +
			"233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA9" +
			"93B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026" +
			"C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AE" +
			"B06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1B" +
			"DB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92EC" +
			"F032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E" +
			"59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AA" +
			"CC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76" +
			"F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468" +
			"043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E4" +
			"38777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED" +
			"2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652D" +
			"E3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B" +
			"4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A6" +
			"6D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851D" +
			"F9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F92" +
			"4009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA" +
			"9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF";

		/// <summary>
		/// Diffie-Hellman group exchange (the server picks the group).
		/// </summary>
		public static bool IsGroupExchange(string name)
		{
			return name != null && name.StartsWith("diffie-hellman-group-exchange-", StringComparison.Ordinal);
		}

		/// <summary>
		/// Elliptic-curve Diffie-Hellman, including curve25519.
		/// </summary>
		public static bool IsEcdh(string name)
		{
			return name != null && (name.StartsWith("ecdh-sha2-", StringComparison.Ordinal) || name.StartsWith("curve25519-sha256", StringComparison.Ordinal));
		}

		/// <summary>
		/// A GSS-API key exchange.
		/// </summary>
		public static bool IsGssKeyExchange(string name)
		{
			return name != null && name.StartsWith("gss-", StringComparison.Ordinal);
		}

		/// <summary>
		/// A GSS-API key exchange over an elliptic curve.
		/// </summary>
		public static bool IsGssEcdh(string name)
		{
			return name != null && (name.StartsWith("gss-nistp256-", StringComparison.Ordinal) || name.StartsWith("gss-curve25519-", StringComparison.Ordinal));
		}

		/// <summary>
		/// The prime of a fixed group, or null for a name that has none.
		/// </summary>
		public static byte[] GetGroupPrime(string name)
		{
			string hex = null;
			if (name.StartsWith("diffie-hellman-group1-", StringComparison.Ordinal) || name.StartsWith("gss-group1-", StringComparison.Ordinal))
			{
				hex = Group1;
			}
			else if (name.StartsWith("diffie-hellman-group14-", StringComparison.Ordinal) || name.StartsWith("gss-group14-", StringComparison.Ordinal))
			{
				hex = Group14;
			}
			else if (name.StartsWith("diffie-hellman-group16-", StringComparison.Ordinal) || name.StartsWith("gss-group16-", StringComparison.Ordinal))
			{
				hex = Group16;
			}
			else if (name.StartsWith("diffie-hellman-group18-", StringComparison.Ordinal))
			{
				hex = Group18;
			}
			return hex == null ? null : Sftp.ByteUtil.FromHex(hex);
		}

		/// <summary>
		/// The exchange hash of a key-exchange name: the "-shaNNN" part, SHA-1 for "-sha1" and the
		/// group-exchange and group1/14 names without a suffix, SHA-256 for the curves.
		/// </summary>
		public static string GetHashName(string name)
		{
			if (name.IndexOf("sha512", StringComparison.Ordinal) >= 0 || name.EndsWith("nistp521", StringComparison.Ordinal))
			{
				return "SHA512";
			}
			if (name.IndexOf("sha384", StringComparison.Ordinal) >= 0 || name.EndsWith("nistp384", StringComparison.Ordinal))
			{
				return "SHA384";
			}
			if (name.IndexOf("sha256", StringComparison.Ordinal) >= 0 || name.EndsWith("nistp256", StringComparison.Ordinal))
			{
				return "SHA256";
			}
			return "SHA1";
		}

		/// <summary>
		/// The preferred group size of a group exchange: between 1024 and 8192 bits.
		/// </summary>
		public static int ValidatePreferredGroupBits(int bits)
		{
			if (bits < 1024 || bits > 8192)
			{
				throw new CacheFormatException(202, "Invalid value for PreferredDHGroupBits: " + bits + ". It must be from 1024 to 8192.");
			}
			return bits;
		}

		/// <summary>
		/// The largest group size a group exchange accepts: between 1024 and 8192 bits.
		/// </summary>
		public static int ValidateMaxGroupBits(int bits)
		{
			if (bits < 1024 || bits > 8192)
			{
				throw new CacheFormatException(202, "Invalid value for MaxDHGroupBits: " + bits + ". It must be from 1024 to 8192.");
			}
			return bits;
		}

		/// <summary>
		/// The mechanism OIDs for the GSSAPIMechanisms setting: 0 Kerberos 5, 1 SPNEGO, 2 both.
		/// </summary>
		public static string[] GetMechanismOids(int mechanisms)
		{
			if (mechanisms == 1)
			{
				return new string[] { SpnegoOid };
			}
			if (mechanisms == 2)
			{
				return new string[] { KerberosOid, SpnegoOid };
			}
			return new string[] { KerberosOid };
		}

		/// <summary>
		/// The security package for a DER-encoded mechanism OID that the server chose.
		/// </summary>
		public static string GetSecurityPackage(byte[] oid)
		{
			byte[] spnego = { 0x06, 0x06, 0x2B, 0x06, 0x01, 0x05, 0x05, 0x02 };
			if (oid != null && oid.Length == spnego.Length && TextUtilities.BytesEqual(oid, spnego))
			{
				return "Negotiate";
			}
			return "Kerberos";
		}
	}
}
