using System.Security.Cryptography;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// HTTP Digest access authentication (RFC 2617, RFC 7616) for a proxy: the challenge of a
	/// Proxy-Authenticate header, the credentials and the request give the value of the
	/// Proxy-Authorization header. MD5, MD5-sess, SHA-256 and SHA-256-sess; qop "auth" and
	/// "auth-int" (over the request body), or none for an RFC 2069 challenge.
	/// </summary>
	internal class DigestAuthenticator
	{
		private string realm = "";
		private string nonce = "";
		private string opaque = "";
		private string algorithm = "";
		private string qop = "";
		private string user = "";
		private string password = "";
		private string method = "";
		private string uri = "";
		private byte[] body = new byte[0];
		private int nonceCount;

		public DigestAuthenticator()
		{
		}

		public void ResetAll()
		{
			realm = nonce = opaque = algorithm = qop = user = password = method = uri = "";
			body = new byte[0];
			nonceCount = 0;
		}

		/// <summary>
		/// Reads a challenge such as 'Digest realm="r", nonce="n", qop="auth,auth-int"'.
		/// </summary>
		public void ParseChallenge(string challenge)
		{
			string text = challenge.Trim();
			int space = text.IndexOf(' ');
			if (space > 0 && text.Substring(0, space).Equals("Digest", System.StringComparison.OrdinalIgnoreCase))
			{
				text = text.Substring(space + 1);
			}
			Asn1Io.ChunkList values = NameValuePair.ParseList(text, ',');
			string newNonce = NameValuePair.FindValue(values, "nonce");
			if (newNonce != nonce)
			{
				nonceCount = 0;
			}
			nonce = newNonce;
			realm = NameValuePair.FindValue(values, "realm");
			opaque = NameValuePair.FindValue(values, "opaque");
			algorithm = NameValuePair.FindValue(values, "algorithm");
			qop = "";
			foreach (string option in NameValuePair.FindValue(values, "qop").Split(','))
			{
				string name = option.Trim().ToLowerInvariant();
				if (name == "auth" || (name == "auth-int" && qop.Length == 0))
				{
					qop = name;
				}
			}
		}

		public void SetCredentials(string user, string password)
		{
			this.user = user ?? "";
			this.password = password ?? "";
		}

		public void SetRequest(string method, string uri, byte[] body)
		{
			this.method = method;
			this.uri = uri ?? "";
			this.body = body ?? new byte[0];
		}

		private string Hash(string text)
		{
			return Hash(ByteUtil.GetBytes(text));
		}

		private string Hash(byte[] data)
		{
			string name = algorithm.ToUpperInvariant();
			using (HashAlgorithm hash = name.StartsWith("SHA-256", System.StringComparison.Ordinal) ? SHA256.Create() : MD5.Create())
			{
				return ByteUtil.ToHex(hash.ComputeHash(data));
			}
		}

		/// <summary>
		/// The Proxy-Authorization value: "Digest" and the response parameters.
		/// </summary>
		public string BuildAuthorizationHeader()
		{
			string cnonce = ByteUtil.ToHex(CryptoCompat.GenerateRandomBytes(8));
			string count = (++nonceCount).ToString("x8");
			string a1 = Hash(user + ":" + realm + ":" + password);
			if (algorithm.EndsWith("-sess", System.StringComparison.OrdinalIgnoreCase))
			{
				a1 = Hash(a1 + ":" + nonce + ":" + cnonce);
			}
			string a2 = Hash(method + ":" + uri + (qop == "auth-int" ? ":" + Hash(body) : ""));
			string response = qop.Length > 0 ? Hash(a1 + ":" + nonce + ":" + count + ":" + cnonce + ":" + qop + ":" + a2) : Hash(a1 + ":" + nonce + ":" + a2);
			System.Text.StringBuilder header = new System.Text.StringBuilder("Digest ");
			header.Append("username=\"" + user + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\", response=\"" + response + "\"");
			if (algorithm.Length > 0)
			{
				header.Append(", algorithm=" + algorithm);
			}
			if (opaque.Length > 0)
			{
				header.Append(", opaque=\"" + opaque + "\"");
			}
			if (qop.Length > 0)
			{
				header.Append(", qop=" + qop + ", nc=" + count + ", cnonce=\"" + cnonce + "\"");
			}
			return header.ToString();
		}
	}
}
