using System;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// The key exchange of a TLS handshake. This class is finite-field Diffie-Hellman: the named
	/// groups of RFC 7919 (ffdhe2048 to ffdhe8192, group ids 256 to 260) or a prime and generator
	/// received from the server. EcdhKeyExchange is the elliptic-curve form.
	/// </summary>
	internal class KeyAgreement
	{
		/// <summary>The error code of a failed handshake.</summary>
		protected const int HandshakeFailure = 276;

		private static readonly int[] NamedGroupBits = { 2048, 3072, 4096, 6144, 8192 };

		// the primes of RFC 7919 appendix A; the generator of each is 2
		private static readonly string[] NamedGroupPrimes =
		{
			// ffdhe2048
			"//////////+t+FRYortKmq/cViAnPTzx2LnFg84tNpWp4TZBFGQz+8yTnc4kmz75fS/jY2MMddj2gbICrsRhetPfHtXV/WVh" +
			"JDP1H18GbtCFY2VVPe0a87VXE15/V8k1mE8McODmi3fipona8+/och3xWKE2rec1MKzKT0g6eXq8CrGCsyT7YdEIqUuyyOP7" +
			"uWrat2DX9GgdT0Kj3jlN9K5W7edjcrsZCwenyO4KbXCeAvzhzffi7MA0BM0oNC9hkXL+nOmFg/+OTxIy7vKBg8P+OxtMb61z" +
			"O7X8vC7CIAXFjvGDfRaDssbzSibBsu/6iGtCOGEoXJf//////////w==",
			// ffdhe3072
			"//////////+t+FRYortKmq/cViAnPTzx2LnFg84tNpWp4TZBFGQz+8yTnc4kmz75fS/jY2MMddj2gbICrsRhetPfHtXV/WVh" +
			"JDP1H18GbtCFY2VVPe0a87VXE15/V8k1mE8McODmi3fipona8+/och3xWKE2rec1MKzKT0g6eXq8CrGCsyT7YdEIqUuyyOP7" +
			"uWrat2DX9GgdT0Kj3jlN9K5W7edjcrsZCwenyO4KbXCeAvzhzffi7MA0BM0oNC9hkXL+nOmFg/+OTxIy7vKBg8P+OxtMb61z" +
			"O7X8vC7CIAXFjvGDfRaDssbzSibBsu/6iGtCOGEfz9zeNVs7ZRkDW7w09N75nAI4YbRvydbmyQd62R0mkff37lmMsPrBhtkc" +
			"rv4TCYUTknC0EwyTvEN5RPT9RFLi103TZPLiHnH1S/9croKrnJ32nuhtK8UiNjoNq8Uhl5sN6todv5pC1cRITgq80Gv6U93v" +
			"PBsg7j/VnXwl5B0rZsYuN///////////",
			// ffdhe4096
			"//////////+t+FRYortKmq/cViAnPTzx2LnFg84tNpWp4TZBFGQz+8yTnc4kmz75fS/jY2MMddj2gbICrsRhetPfHtXV/WVh" +
			"JDP1H18GbtCFY2VVPe0a87VXE15/V8k1mE8McODmi3fipona8+/och3xWKE2rec1MKzKT0g6eXq8CrGCsyT7YdEIqUuyyOP7" +
			"uWrat2DX9GgdT0Kj3jlN9K5W7edjcrsZCwenyO4KbXCeAvzhzffi7MA0BM0oNC9hkXL+nOmFg/+OTxIy7vKBg8P+OxtMb61z" +
			"O7X8vC7CIAXFjvGDfRaDssbzSibBsu/6iGtCOGEfz9zeNVs7ZRkDW7w09N75nAI4YbRvydbmyQd62R0mkff37lmMsPrBhtkc" +
			"rv4TCYUTknC0EwyTvEN5RPT9RFLi103TZPLiHnH1S/9croKrnJ32nuhtK8UiNjoNq8Uhl5sN6todv5pC1cRITgq80Gv6U93v" +
			"PBsg7j/VnXwl5B0rZp4e8W5vUsMWTfT7eTDp5OWIV7asfV9C1p9tGHdjzx1VA0AEh/VbpX4xzHpxNciG77Qxiu1qHgEtnmgy" +
			"qQdgCpGBMMRtx3j5ca0AOAkpmaMzy4t6Gh25PXFAADwqTs6p+Y0KzAqCkc3OyX3Pjsm1Wn+IpGtNtahR9EGC4caKAH5eZV9q" +
			"//////////8=",
			// ffdhe6144
			"//////////+t+FRYortKmq/cViAnPTzx2LnFg84tNpWp4TZBFGQz+8yTnc4kmz75fS/jY2MMddj2gbICrsRhetPfHtXV/WVh" +
			"JDP1H18GbtCFY2VVPe0a87VXE15/V8k1mE8McODmi3fipona8+/och3xWKE2rec1MKzKT0g6eXq8CrGCsyT7YdEIqUuyyOP7" +
			"uWrat2DX9GgdT0Kj3jlN9K5W7edjcrsZCwenyO4KbXCeAvzhzffi7MA0BM0oNC9hkXL+nOmFg/+OTxIy7vKBg8P+OxtMb61z" +
			"O7X8vC7CIAXFjvGDfRaDssbzSibBsu/6iGtCOGEfz9zeNVs7ZRkDW7w09N75nAI4YbRvydbmyQd62R0mkff37lmMsPrBhtkc" +
			"rv4TCYUTknC0EwyTvEN5RPT9RFLi103TZPLiHnH1S/9croKrnJ32nuhtK8UiNjoNq8Uhl5sN6todv5pC1cRITgq80Gv6U93v" +
			"PBsg7j/VnXwl5B0rZp4e8W5vUsMWTfT7eTDp5OWIV7asfV9C1p9tGHdjzx1VA0AEh/VbpX4xzHpxNciG77Qxiu1qHgEtnmgy" +
			"qQdgCpGBMMRtx3j5ca0AOAkpmaMzy4t6Gh25PXFAADwqTs6p+Y0KzAqCkc3OyX3Pjsm1Wn+IpGtNtahR9EGC4caKAH5eDdkC" +
			"C/1ktkUDbHpOZ30sOFMqOiO6RELK9T6mO7RUMpt2JMiRe91kscD9TLOOjDNMcBw6za0GV/zP7HGbH1w+TkYEHziBR/tM/bR3" +
			"pSRx96mpaRC4VTIu22NA2KAO8JI1BRHjCr7B//njom5/sp+MGDAjw1h+ONoAd9m0dj5OS5Syu8GUxmUed8r5ku6qwCMqKBv2" +
			"s6c5wSJhFoIK6NtYR6Z8vvnJCRtGLVOM1ysDdGrnf15iKSwxFWKoRlBdyC24VDOK5J9SNclbkReMzy3Vys70A+ydGBDGJysE" +
			"Wztx+dxrgNY/3UqOmtseaWKmlSbUMWHBpB1XDXk42tSkDjKc0OQOZf//////////",
			// ffdhe8192
			"//////////+t+FRYortKmq/cViAnPTzx2LnFg84tNpWp4TZBFGQz+8yTnc4kmz75fS/jY2MMddj2gbICrsRhetPfHtXV/WVh" +
			"JDP1H18GbtCFY2VVPe0a87VXE15/V8k1mE8McODmi3fipona8+/och3xWKE2rec1MKzKT0g6eXq8CrGCsyT7YdEIqUuyyOP7" +
			"uWrat2DX9GgdT0Kj3jlN9K5W7edjcrsZCwenyO4KbXCeAvzhzffi7MA0BM0oNC9hkXL+nOmFg/+OTxIy7vKBg8P+OxtMb61z" +
			"O7X8vC7CIAXFjvGDfRaDssbzSibBsu/6iGtCOGEfz9zeNVs7ZRkDW7w09N75nAI4YbRvydbmyQd62R0mkff37lmMsPrBhtkc" +
			"rv4TCYUTknC0EwyTvEN5RPT9RFLi103TZPLiHnH1S/9croKrnJ32nuhtK8UiNjoNq8Uhl5sN6todv5pC1cRITgq80Gv6U93v" +
			"PBsg7j/VnXwl5B0rZp4e8W5vUsMWTfT7eTDp5OWIV7asfV9C1p9tGHdjzx1VA0AEh/VbpX4xzHpxNciG77Qxiu1qHgEtnmgy" +
			"qQdgCpGBMMRtx3j5ca0AOAkpmaMzy4t6Gh25PXFAADwqTs6p+Y0KzAqCkc3OyX3Pjsm1Wn+IpGtNtahR9EGC4caKAH5eDdkC" +
			"C/1ktkUDbHpOZ30sOFMqOiO6RELK9T6mO7RUMpt2JMiRe91kscD9TLOOjDNMcBw6za0GV/zP7HGbH1w+TkYEHziBR/tM/bR3" +
			"pSRx96mpaRC4VTIu22NA2KAO8JI1BRHjCr7B//njom5/sp+MGDAjw1h+ONoAd9m0dj5OS5Syu8GUxmUed8r5ku6qwCMqKBv2" +
			"s6c5wSJhFoIK6NtYR6Z8vvnJCRtGLVOM1ysDdGrnf15iKSwxFWKoRlBdyC24VDOK5J9SNclbkReMzy3Vys70A+ydGBDGJysE" +
			"Wztx+dxrgNY/3UqOmtseaWKmlSbUMWHBpB1XDXk42tSkDjKcz/RqqjatAEz2AMg4HkJaMdlRrmT9sj/OyVCdQ2h/62nt0cxe" +
			"C4zDvfZLEO+GtjFCo6uIKVVbL3R8kyZlyywPHMAb1wIpOIg50q8F5FRQSseLdYKCKEbAujXDX1xZFgzARv2CUVQfxoychrAi" +
			"u3CZh2pGDnRRqKkxCXA/7hwhfmw4JuUsUappHg5CPPyZ6eMWUMEhe2JIFs2tmpX51bgBlIjZwKCh/jB1pXfiMYP4HUo/L6RX" +
			"HvyM4LqKT+i2hV3+crCmbt7S+6v75Yow+vq+HF1xqH4vdB74wf6G/qa7/eUwZ38Nl9EdSfeoRD0IIuUGqfRhTgEeKpSDj/iM" +
			"1oyLt8XGQkz//////////w=="
		};

		private BigNumber prime;
		private BigNumber generator;
		private BigNumber privateKey;
		private BigNumber publicKey;
		private BigNumber peerPublicKey;
		protected byte[] secret;
		protected int groupId;

		public static KeyAgreement CreateDiffieHellman() { return new KeyAgreement(); }

		/// <summary>The client side, which takes the group from the server's key exchange.</summary>
		public static KeyAgreement CreateDiffieHellmanClient() { return new KeyAgreement(); }

		public static KeyAgreement CreateEcdh() { return new EcdhKeyExchange(); }

		/// <summary>
		/// Picks a group and makes a key pair: the named group id when named is set, else the
		/// RFC 7919 group of at least the given size (the smallest one for export suites).
		/// </summary>
		public virtual void Generate(bool export, int groupOrBits, bool named)
		{
			int index = 0;
			if (named)
			{
				index = groupOrBits - 256;
				if (index < 0 || index >= NamedGroupBits.Length)
				{
					throw new CryptoException(HandshakeFailure, "Unsupported DH group: " + groupOrBits);
				}
			}
			else if (!export)
			{
				while (index < NamedGroupBits.Length - 1 && NamedGroupBits[index] < groupOrBits)
				{
					index++;
				}
			}
			groupId = 256 + index;
			prime = new BigNumber(1, Convert.FromBase64String(NamedGroupPrimes[index]));
			generator = BigNumber.ValueOf(2);
			GenerateKeyPair();
		}

		public virtual void GenerateKeyPair()
		{
			BigNumber[] keys = CryptoService.GenerateDiffieHellmanKeys(generator, prime, prime.BitLength());
			privateKey = keys[0];
			publicKey = keys[1];
			secret = null;
		}

		public void SetPrime(byte[] value) { prime = new BigNumber(1, value); }

		public void SetGenerator(byte[] value) { generator = new BigNumber(1, value); }

		public byte[] GetPrime() { return BigNumberHelper.ToByteArray(prime); }

		public byte[] GetGenerator() { return BigNumberHelper.ToByteArray(generator); }

		public virtual void SetPeerPublicKey(byte[] value)
		{
			peerPublicKey = new BigNumber(1, value);
			secret = null;
		}

		/// <summary>The public value without leading zeros (the TLS 1.2 key exchange messages).</summary>
		public virtual byte[] GetPublicValue() { return BigNumberHelper.ToByteArray(publicKey); }

		/// <summary>The public value padded to the length of the prime (a TLS 1.3 key share).</summary>
		public virtual byte[] GetPublicKey() { return BigNumberHelper.PadToLength(GetPrime().Length, GetPublicValue()); }

		public virtual void ComputeSecret()
		{
			secret = BigNumberHelper.ToByteArray(CryptoService.ComputeDiffieHellmanSecret(peerPublicKey, privateKey, prime, generator));
		}

		/// <summary>The shared secret padded to the length of the prime (RFC 8446 7.4.1).</summary>
		public virtual byte[] GetSecret()
		{
			if (secret == null)
			{
				ComputeSecret();
			}
			return BigNumberHelper.PadToLength(GetPrime().Length, secret);
		}

		/// <summary>The shared secret without leading zeros (RFC 5246 8.1.2).</summary>
		public virtual byte[] GetSharedSecret()
		{
			if (secret == null)
			{
				ComputeSecret();
			}
			return secret;
		}

		/// <summary>The named-group id (RFC 8446 4.2.7).</summary>
		public int GetGroupId() { return groupId; }

		/// <summary>The strength of the exchange in bits.</summary>
		public virtual int GetKeySize() { return prime == null ? 0 : prime.BitLength(); }
	}

	/// <summary>
	/// Elliptic-curve Diffie-Hellman over a named curve (secp256r1, secp384r1, secp521r1, x25519,
	/// x448). The keys are EcCurveInfo objects; a certificate's key serves the fixed ECDH suites.
	/// </summary>
	internal class EcdhKeyExchange : KeyAgreement
	{
		// TLS named-group ids and the curve indexes of EcCurveInfo
		private static readonly int[] GroupIds = { 23, 24, 25, 29, 30 };
		private static readonly int[] CurveIndexes = { 0, 1, 2, 5, 6 };

		private int curveIndex;
		private EcCurveInfo localKey;
		private EcCurveInfo peerKey;

		public static int CurveIdFromIndex(int index)
		{
			int i = Array.IndexOf(CurveIndexes, index);
			return i < 0 ? -1 : GroupIds[i];
		}

		/// <summary>The curve of a named group; tls13 tells a TLS 1.3 key share, which is encoded the same way.</summary>
		public void SetCurve(int group, bool tls13)
		{
			int i = Array.IndexOf(GroupIds, group);
			if (i < 0)
			{
				throw new CryptoException(HandshakeFailure, "Unsupported EC group: " + group);
			}
			groupId = group;
			curveIndex = CurveIndexes[i];
		}

		public int GetCurveId() { return groupId; }

		public void GenerateKey()
		{
			localKey = EcCurveInfo.GenerateKey(curveIndex);
			secret = null;
		}

		public override void Generate(bool export, int group, bool named)
		{
			SetCurve(group, named);
			GenerateKey();
		}

		public override void GenerateKeyPair() { GenerateKey(); }

		/// <summary>The static key of a certificate as the own key (the fixed ECDH suites).</summary>
		public void SetPrivateKey(EcCurveInfo key)
		{
			localKey = key;
			SetCurveIndex(key.CurveIndex);
		}

		/// <summary>The static key of the peer's certificate.</summary>
		public void SetPeerKey(EcCurveInfo key)
		{
			peerKey = key;
			SetCurveIndex(key.CurveIndex);
		}

		private void SetCurveIndex(int index)
		{
			curveIndex = index;
			groupId = CurveIdFromIndex(index);
			secret = null;
		}

		/// <summary>The peer's encoded point (or raw X25519/X448 key).</summary>
		public override void SetPeerPublicKey(byte[] value)
		{
			peerKey = new EcCurveInfo(curveIndex, value);
			secret = null;
		}

		public override byte[] GetPublicValue() { return localKey.EncodePoint(false); }

		public override byte[] GetPublicKey() { return GetPublicValue(); }

		public override void ComputeSecret()
		{
			secret = EccAlgorithm.ComputeSharedSecret(localKey.GetPrivateScalar(), peerKey, false);
		}

		public override byte[] GetSecret() { return GetSharedSecret(); }

		public override int GetKeySize()
		{
			EcCurveInfo curve = new EcCurveInfo();
			curve.CurveIndex = curveIndex;
			return curve.GetKeySize();
		}
	}
}
