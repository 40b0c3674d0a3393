using System;
using System.Security.Cryptography;
using System.Text;
using Certificates;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // Published vectors (RFC 7748, RFC 8032, RFC 6979) through the classes that use the big-number
    // and curve arithmetic: EccAlgorithm for X25519, Ed25519, Ed448 and P-256, ManagedDsa against
    // the framework's DSA for modPow and modInverse.
    public class CurveMathTests
    {
        private static byte[] Hex(string hex)
        {
            return CipherVectorTests.Hex(hex);
        }

        private static EccAlgorithm Load(EcPointUtil key)
        {
            var algorithm = new EccAlgorithm();
            algorithm.ImportParameters(key);
            return algorithm;
        }

        [Fact]
        public void X25519AgreesOnRfc7748SharedSecret()
        {
            var alice = new EcPointUtil { CurveId = 5, PrivateKeyBytes = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a") };
            alice.ComputePublicKey();
            Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a", CipherVectorTests.ToHex(alice.PublicKeyBytes));
            var bob = new EcPointUtil(5, Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"));
            byte[] secret = EccAlgorithm.ComputeSharedSecret(alice.GetPrivateScalar(), bob, false);
            Assert.Equal("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742", CipherVectorTests.ToHex(secret));
        }

        [Fact]
        public void Ed25519SignsAndVerifiesRfc8032Vector()
        {
            var key = new EcPointUtil { CurveId = 3, PrivateKeyBytes = Hex("4ccd089b28ff96da9db6c346ec114e0f5b8a319f35aba624da8cf6ed4fb8a6fb") };
            key.ComputePublicKey();
            Assert.Equal("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", CipherVectorTests.ToHex(key.PublicKeyBytes));
            var ecc = Load(key);
            byte[] message = Hex("72");
            byte[] signature = ecc.SignData(message, null);
            Assert.Equal("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00", CipherVectorTests.ToHex(signature));

            var verifier = Load(new EcPointUtil { CurveId = 3, PublicKeyBytes = key.PublicKeyBytes });
            Assert.True(verifier.VerifyData(message, signature));
            signature[40] ^= 1;
            Assert.False(verifier.VerifyData(message, signature));
            Assert.False(verifier.VerifyData(Hex("73"), ecc.SignData(message, null)));
        }

        [Fact]
        public void Ed448SignsRfc8032Vector()
        {
            var key = new EcPointUtil { CurveId = 4, PrivateKeyBytes = Hex("c4eab05d357007c632f3dbb48489924d552b08fe0c353a0d4a1f00acda2c463afbea67c5e8d2877c5e3bc397a659949ef8021e954e0a12274e") };
            key.ComputePublicKey();
            Assert.Equal("43ba28f430cdff456ae531545f7ecd0ac834a55d9358c0372bfa0c6c6798c0866aea01eb00742802b8438ea4cb82169c235160627b4c3a9480", CipherVectorTests.ToHex(key.PublicKeyBytes));
            var ecc = Load(key);
            byte[] signature = ecc.SignData(Hex("03"), null);
            Assert.Equal("26b8f91727bd62897af15e41eb43c377efb9c610d48f2335cb0bd0087810f4352541b143c4b981b7e18f62de8ccdf633fc1bf037ab7cd779805e0dbcc0aae1cbcee1afb2e027df36bc04dcecbf154336c19f0af7e0a6472905e799f1953d2a0ff3348ab21aa4adafd1d234441cf807c03a00", CipherVectorTests.ToHex(signature));
            Assert.True(ecc.VerifyData(Hex("03"), signature));
            Assert.False(ecc.VerifyData(Hex("04"), signature));
        }

        [Fact]
        public void P256VerifiesRfc6979SignatureAndSignsForItself()
        {
            // RFC 6979 A.2.5: the key pair, and the SHA-256 signature of "sample".
            var key = new EcPointUtil { CurveId = 0, D = Hex("C9AFA9D845BA75166B5C215767B1D6934E50C3DB36E89B127B8A622B120F6721") };
            key.ComputePublicKey();
            Assert.Equal("60fed4ba255a9d31c961eb74c6356d68c049b8923b61fa6ce669622e60f29fb6", CipherVectorTests.ToHex(key.X));
            Assert.Equal("7903fe1008b8bc99a41ae9e95628bc64f2f1b20c2d7e9f5177a3c294d4462299", CipherVectorTests.ToHex(key.Y));
            byte[] hash = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes("sample"));
            var verifier = Load(new EcPointUtil { CurveId = 0, X = key.X, Y = key.Y });
            byte[] published = Hex("EFD48B2AACB6A8FD1140DD9CD45E81D69D2C877B56AAF991C34D0EA84EAF3716F7CB1C942D657C41D436C7A1B6E29F65F3E900DBB9AFF4064DC4AB2F843ACDA8");
            Assert.True(verifier.VerifyHash(hash, published));
            published[63] ^= 1;
            Assert.False(verifier.VerifyHash(hash, published));

            byte[] own = Load(key).SignHash(hash);
            Assert.Equal(64, own.Length);
            Assert.True(verifier.VerifyHash(hash, own));
            Assert.False(verifier.VerifyHash(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes("test")), own));
        }

        [Fact]
        public void P256EcdhPartiesDeriveTheSameSecret()
        {
            EcPointUtil alice = EcPointUtil.GenerateKey(0);
            EcPointUtil bob = EcPointUtil.GenerateKey(0);
            var bobPublic = new EcPointUtil(0, bob.EncodePoint(false));
            var alicePublic = new EcPointUtil(0, alice.EncodePoint(true));
            byte[] first = Load(alice).DeriveTlsKey(bobPublic, 99, null, null, null);
            byte[] second = Load(bob).DeriveTlsKey(alicePublic, 99, null, null, null);
            Assert.Equal(32, first.Length);
            Assert.Equal(CipherVectorTests.ToHex(first), CipherVectorTests.ToHex(second));
            Assert.Throws<CryptographicException>(() => Load(alice).DeriveTlsKey(new EcPointUtil(1, EcPointUtil.GenerateKey(1).EncodePoint(false)), 99, null, null, null));
        }

        [Fact]
        public void ManagedDsaAndFrameworkDsaVerifyEachOther()
        {
            // DSA rests on modPow and modInverse of the big integers.
            var framework = new DSACryptoServiceProvider(1024);
            var dsa = new ManagedDsa();
            dsa.ImportParameters(framework.ExportParameters(true));
            byte[] hash = SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes("sample"));

            Assert.True(dsa.VerifySignature(hash, framework.CreateSignature(hash)));
            byte[] own = dsa.CreateSignature(hash);
            Assert.True(framework.VerifySignature(hash, own));
            own[0] ^= 1;
            Assert.False(dsa.VerifySignature(hash, own));
        }
    }
}
