using System;
using System.Security.Cryptography;
using System.Text;
using App.Crypto.Support;
using Certificates;
using Xunit;

namespace Security.Tests
{
    // Published vectors (NIST SP 800-38A/38D, FIPS 46-3, RFC 7539, RFC 6229, RFC 4231, RFC 6070,
    // Schneier's Blowfish set) through CryptoHelper, the facade the SSH client creates its
    // algorithms with, and the default provider behind it.
    public class CryptoProviderTests
    {
        private static byte[] Hex(string hex)
        {
            return CipherVectorTests.Hex(hex.Replace(" ", ""));
        }

        private static string ToHex(byte[] data)
        {
            return CipherVectorTests.ToHex(data);
        }

        private static byte[] Run(ICryptoTransform transform, byte[] data)
        {
            // Whole blocks through TransformBlock, then an empty final block, as a stream cipher
            // user does.
            byte[] output = new byte[data.Length];
            int written = transform.TransformBlock(data, 0, data.Length, output, 0);
            byte[] rest = transform.TransformFinalBlock(new byte[0], 0, 0);
            Assert.Equal(data.Length, written + rest.Length);
            return output;
        }

        [Fact]
        public void AesCbcAndCtrMatchSp800_38A()
        {
            byte[] key = Hex("2b7e151628aed2a6abf7158809cf4f3c");
            byte[] plain = Hex("6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51");
            ICryptoTransform cbc = CryptoHelper.CreateCipherTransform("aes128-cbc", key, Hex("000102030405060708090a0b0c0d0e0f"), CipherMode.CBC, PaddingMode.None, 0, true);
            Assert.Equal("7649abac8119b246cee98e9b12e9197d5086cb9b507219ee95db113a917678b2", ToHex(Run(cbc, plain)));
            ICryptoTransform cbcDecrypt = CryptoHelper.CreateCipherTransform("aes", key, Hex("000102030405060708090a0b0c0d0e0f"), CipherMode.CBC, PaddingMode.None, 0, false);
            Assert.Equal(ToHex(plain), ToHex(Run(cbcDecrypt, Hex("7649abac8119b246cee98e9b12e9197d5086cb9b507219ee95db113a917678b2"))));
            // Zero padding pads only a partial last block: two whole blocks stay two blocks.
            ICryptoTransform zeroPadded = CryptoHelper.CreateCipherTransform("aes", key, Hex("000102030405060708090a0b0c0d0e0f"), CipherMode.CBC, PaddingMode.Zeros, 0, true);
            Assert.Equal("7649abac8119b246cee98e9b12e9197d5086cb9b507219ee95db113a917678b2", ToHex(zeroPadded.TransformFinalBlock(plain, 0, plain.Length)));

            // CTR (mode 6) decrypts with the forward cipher too.
            byte[] counter = Hex("f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff");
            byte[] ctrCipher = Hex("874d6191b620e3261bef6864990db6ce9806f66b7970fdff8617187bb9fffdff");
            Assert.Equal(ToHex(ctrCipher), ToHex(Run(CryptoHelper.CreateCipherTransform("aes", key, counter, (CipherMode)6, PaddingMode.None, 0, true), plain)));
            Assert.Equal(ToHex(plain), ToHex(Run(CryptoHelper.CreateCipherTransform("aes", key, counter, (CipherMode)6, PaddingMode.None, 0, false), ctrCipher)));
        }

        [Fact]
        public void AesGcmEncryptsAndAuthenticatesGcmSpecTestCase4()
        {
            byte[] key = Hex("feffe9928665731c6d6a8f9467308308");
            byte[] nonce = Hex("cafebabefacedbaddecaf888");
            byte[] aad = Hex("feedfacedeadbeeffeedfacedeadbeefabaddad2");
            byte[] plain = Hex("d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b39");
            string expected = "42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091";
            AeadAlgorithm gcm = (AeadAlgorithm)CryptoHelper.CreateSymmetricAlgorithm("aes-gcm");
            gcm.SetTagSize(128);
            IAeadTransform encryptor = gcm.CreateEncryptor(key, nonce, aad);
            Assert.Equal(expected, ToHex(encryptor.TransformFinalBlock(plain, 0, plain.Length)));
            Assert.Equal("5bc94fbc3221a5db94fae95ae7121a47", ToHex(encryptor.GetTag()));

            IAeadTransform decryptor = gcm.CreateDecryptor(key, nonce, aad, Hex("5bc94fbc3221a5db94fae95ae7121a47"));
            Assert.Equal(ToHex(plain), ToHex(decryptor.TransformFinalBlock(Hex(expected), 0, plain.Length)));
            byte[] tampered = Hex(expected);
            tampered[0] ^= 1;
            IAeadTransform rejecting = gcm.CreateDecryptor(key, nonce, aad, Hex("5bc94fbc3221a5db94fae95ae7121a47"));
            Assert.ThrowsAny<Exception>(() => rejecting.TransformFinalBlock(tampered, 0, tampered.Length));
        }

        [Fact]
        public void ChaCha20Poly1305SealsRfc7539AeadVector()
        {
            byte[] key = Hex("808182838485868788898a8b8c8d8e8f909192939495969798999a9b9c9d9e9f");
            byte[] nonce = Hex("070000004041424344454647");
            byte[] aad = Hex("50515253c0c1c2c3c4c5c6c7");
            byte[] plain = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
            AeadAlgorithm aead = (AeadAlgorithm)CryptoHelper.CreateSymmetricAlgorithm("chacha20-poly1305");
            IAeadTransform encryptor = aead.CreateEncryptor(key, nonce, aad);
            byte[] sealedData = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            Assert.StartsWith("d31a8d34648e60db7b86afbc53ef7ec2a4aded51296e08fea9e2b5a736ee62d6", ToHex(sealedData));
            Assert.EndsWith("61161ae10b594f09e26a7e902ecbd0600691", ToHex(sealedData) + ToHex(encryptor.GetTag()));
            Assert.Equal("1ae10b594f09e26a7e902ecbd0600691", ToHex(encryptor.GetTag()));
        }

        [Fact]
        public void TripleDesMatchesSp800_67ExampleAndDecrypts()
        {
            byte[] key = Hex("0123456789abcdef23456789abcdef01456789abcdef0123");
            byte[] plain = Encoding.ASCII.GetBytes("The qufck brown fox jump");
            ICryptoTransform ecb = CryptoHelper.CreateCipherTransform("3des", key, new byte[8], CipherMode.ECB, PaddingMode.None, 0, true);
            byte[] cipher = Run(ecb, plain);
            Assert.Equal("a826fd8ce53b855fcce21c8112256fe668d5c05dd9b6b900", ToHex(cipher));
            // CBC round trip, as 3des-cbc uses it.
            byte[] iv = Hex("0001020304050607");
            byte[] cbc = Run(CryptoHelper.CreateCipherTransform("3des", key, iv, CipherMode.CBC, PaddingMode.None, 0, true), plain);
            Assert.Equal(ToHex(plain), ToHex(Run(CryptoHelper.CreateCipherTransform("3des", key, iv, CipherMode.CBC, PaddingMode.None, 0, false), cbc)));
            // 3des-ctr: the decryptor runs the cipher forward over the counter.
            byte[] ctr = Run(CryptoHelper.CreateCipherTransform("3des", key, iv, (CipherMode)6, PaddingMode.None, 0, true), plain);
            Assert.Equal(ToHex(plain), ToHex(Run(CryptoHelper.CreateCipherTransform("3des", key, iv, (CipherMode)6, PaddingMode.None, 0, false), ctr)));
        }

        [Fact]
        public void BlowfishMatchesSchneierVectors()
        {
            Assert.Equal("4ef997456198dd78", ToHex(Run(CryptoHelper.CreateCipherTransform("blowfish", new byte[8], new byte[8], CipherMode.ECB, PaddingMode.None, 0, true), new byte[8])));
            byte[] key = Hex("0123456789abcdef");
            byte[] plain = Hex("1111111111111111");
            Assert.Equal("61f9c3802281b096", ToHex(Run(CryptoHelper.CreateCipherTransform("blowfish", key, new byte[8], CipherMode.ECB, PaddingMode.None, 0, true), plain)));
            Assert.Equal(ToHex(plain), ToHex(Run(CryptoHelper.CreateCipherTransform("blowfish", key, new byte[8], CipherMode.ECB, PaddingMode.None, 0, false), Hex("61f9c3802281b096"))));
        }

        [Fact]
        public void ArcfourKeystreamMatchesRfc6229()
        {
            ICryptoTransform rc4 = CryptoHelper.CreateCipherTransform("arcfour", Hex("0102030405"), new byte[8], CipherMode.ECB, PaddingMode.None, 0, true);
            Assert.Equal("b2396305f03dc027ccc3524a0a1118a8", ToHex(Run(rc4, new byte[16])));
        }

        [Fact]
        public void HashesMatchPublishedDigests()
        {
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", ToHex(CryptoHelper.CreateHashAlgorithm("sha1").ComputeHash(abc)));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ToHex(CryptoHelper.CreateHashAlgorithm("md5").ComputeHash(abc)));
            Assert.Equal("cb00753f45a35e8bb5a03d699ac65007272c32ab0eded1631a8b605a43ff5bed8086072ba1e7cc2358baeca134c825a7", ToHex(CryptoHelper.CreateHashAlgorithm("sha384").ComputeHash(abc)));
            Assert.Equal("8eb208f7e05d987a9b044a8e98c6b087f15a0bfc", ToHex(CryptoHelper.CreateHashAlgorithm("ripemd160").ComputeHash(abc)));
            // A message longer than one block exercises the block chaining and length padding.
            byte[] twoBlocks = Encoding.ASCII.GetBytes("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq");
            Assert.Equal("84983e441c3bd26ebaae4aa1f95129e5e54670f1", ToHex(CryptoHelper.CreateHashAlgorithm("sha1").ComputeHash(twoBlocks)));
            Assert.Equal("8215ef0796a20bcaaae116d3876c664a", ToHex(CryptoHelper.CreateHashAlgorithm("md5").ComputeHash(twoBlocks)));
        }

        [Fact]
        public void HmacsMatchRfc4231AndRfc2202()
        {
            byte[] key = Encoding.ASCII.GetBytes("Jefe");
            byte[] data = Encoding.ASCII.GetBytes("what do ya want for nothing?");
            Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843", ToHex(CryptoHelper.ComputeKeyedHash("hmacsha256", key, data)));
            Assert.Equal("164b7a7bfcf819e2e395fbe73b56e0a387bd64222e831fd610270cd7ea2505549758bf75c05a994a6d034f65f8f0e6fdcaeab1a34d4a6b4b636e070a38bce737", ToHex(CryptoHelper.ComputeKeyedHash("hmacsha512", key, data)));
            Assert.Equal("effcdf6ae5eb2fa2d27416d5f184df9c259a7c79", ToHex(CryptoHelper.ComputeKeyedHash("hmacsha1", key, data)));
            Assert.Equal("750c783e6ab0b503eaa86e310a5db738", ToHex(CryptoHelper.ComputeKeyedHash("hmacmd5", key, data)));
            // A key longer than the block is hashed first (RFC 4231 test case 6).
            byte[] longKey = new byte[131];
            for (int i = 0; i < longKey.Length; i++) longKey[i] = 0xaa;
            Assert.Equal("60e431591ee0b67f0d8a26aacbf5b77f8e0bc6213728c5140546040f0ee37f54", ToHex(CryptoHelper.ComputeKeyedHash("hmacsha256", longKey, Encoding.ASCII.GetBytes("Test Using Larger Than Block-Size Key - Hash Key First"))));
        }

        [Fact]
        public void Pbkdf2MatchesRfc6070()
        {
            byte[] password = Encoding.ASCII.GetBytes("password");
            byte[] salt = Encoding.ASCII.GetBytes("salt");
            Assert.Equal("0c60c80f961f0e71f3a9b524af6012062fe037a6", ToHex(CryptoHelper.DerivePbkdf2Key(1, "HMACSHA1", password, salt, 20)));
            Assert.Equal("4b007901b765489abead49d926f721d065a429c1", ToHex(CryptoHelper.DerivePbkdf2Key(4096, "HMACSHA1", password, salt, 20)));
        }

        [Fact]
        public void RsaSignatureEqualsTheFrameworksAndVerifies()
        {
            // PKCS#1 v1.5 signatures are deterministic, so the managed RSA must produce the
            // framework's bytes for the same key.
            RSAParameters key;
            using (var framework = new RSACryptoServiceProvider(1024))
            {
                key = framework.ExportParameters(true);
                byte[] data = Encoding.ASCII.GetBytes("ssh-rsa host key signature");
                byte[] expected = framework.SignData(data, "SHA256");
                byte[] signature = CryptoHelper.SignData(key, data, "SHA256");
                Assert.Equal(ToHex(expected), ToHex(signature));
                RSAParameters publicKey = framework.ExportParameters(false);
                Assert.True(CryptoHelper.VerifyData(publicKey, signature, data, "SHA256"));
                signature[5] ^= 1;
                Assert.False(CryptoHelper.VerifyData(publicKey, signature, data, "SHA256"));
            }
        }

        [Fact]
        public void DsaSignatureIsTheRawPairTheFrameworkVerifies()
        {
            // ssh-dss carries r and s as 40 raw bytes; the managed DSA behind the provider must
            // produce them in that form and agree with the framework's DSA.
            using (var framework = new DSACryptoServiceProvider(1024))
            {
                byte[] data = Encoding.ASCII.GetBytes("ssh-dss user key signature");
                byte[] signature = CryptoHelper.SignData(framework.ExportParameters(true), data, "SHA1");
                Assert.Equal(40, signature.Length);
                Assert.True(framework.VerifyData(data, signature));
                DSAParameters publicKey = framework.ExportParameters(false);
                Assert.True(CryptoHelper.VerifyData(publicKey, framework.SignData(data), data, "SHA1"));
                signature[1] ^= 1;
                Assert.False(CryptoHelper.VerifyData(publicKey, signature, data, "SHA1"));

                // A 1024-bit key has a 160-bit q, so r and s are 20 bytes each whatever the hash.
                byte[] overSha256 = CryptoHelper.SignData(framework.ExportParameters(true), data, "SHA256");
                Assert.Equal(40, overSha256.Length);
                Assert.True(CryptoHelper.VerifyData(publicKey, overSha256, data, "SHA256"));
            }
        }

        [Fact]
        public void TeaMatchesReferenceVectorAndDecrypts()
        {
            // Standard TEA (32 cycles) takes the all-zero block under the all-zero key to
            // 41ea3a0a 94baa940.
            Assert.Equal("41ea3a0a94baa940", ToHex(Run(CryptoHelper.CreateCipherTransform("tea", new byte[16], new byte[8], CipherMode.ECB, PaddingMode.None, 0, true), new byte[8])));
            Assert.Equal("0000000000000000", ToHex(Run(CryptoHelper.CreateCipherTransform("tea", new byte[16], new byte[8], CipherMode.ECB, PaddingMode.None, 0, false), Hex("41ea3a0a94baa940"))));
        }

        [Fact]
        public void RandomBytesIncludeZero()
        {
            // Plain random bytes take all 256 values; 8192 of them without a single zero would
            // happen about once in 10^14 runs.
            Assert.Contains((byte)0, CryptoHelper.GenerateRandomBytes(8192));
            Assert.Contains((byte)0, CryptoCompat.GenerateRandomBytes(8192));
            Assert.Contains((byte)0, CryptoProvider2.GenerateRandomBytesStatic(8192));
            Assert.Contains((byte)0, Sftp.CryptoService.GetRandomBytes(8192));
            var packet = new Certificates.ByteBuffer3(0, true);
            packet.WriteRandomBytes(8192);
            Assert.Contains((byte)0, packet.ToArray());
        }

        [Fact]
        public void RsaPssSignatureOfARawHashVerifies()
        {
            // With no hash name the MGF1 hash is the PSS hash, so the signature verifies as
            // RSASSA-PSS with SHA-256 throughout.
            using (var framework = new RSACryptoServiceProvider(1024))
            {
                byte[] hash = CryptoCompat.ComputeHash("SHA256", Encoding.ASCII.GetBytes("rsa pss raw hash"));
                byte[] signature = CryptoCompat.SignDigestCore(framework.ExportParameters(true), hash, null, true, "SHA256", -1, false, false);
                var rsa = new RsaManaged();
                rsa.ImportParameters(framework.ExportParameters(false));
                Assert.True(rsa.VerifyByNameWithPadding(hash, "SHA256", signature, true, "SHA256", -1));
            }
        }
    }
}
