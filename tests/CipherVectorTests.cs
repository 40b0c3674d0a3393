using System;
using System.Text;
using Certificates;
using Xunit;

namespace Security.Tests
{
    // Published vectors (RFC 7539, FIPS 180-4) through the stream, MAC and hash classes the SSH ciphers use.
    public class CipherVectorTests
    {
        internal static byte[] Hex(string hex)
        {
            var result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return result;
        }

        internal static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public void ChaCha20EncryptsRfc7539Sunscreen()
        {
            var stream = new ChaCha20Stream();
            var key = new byte[32];
            for (int i = 0; i < key.Length; i++) key[i] = (byte)i;
            stream.SetKeyNonce(key, Hex("000000000000004a00000000"), 1);
            var data = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
            // Split calls must continue the same keystream.
            var first = new byte[10];
            var rest = new byte[data.Length - 10];
            Array.Copy(data, first, 10);
            Array.Copy(data, 10, rest, 0, rest.Length);
            stream.EncryptBytes(first);
            stream.EncryptBytes(rest);
            Assert.Equal("6e2e359a2568f98041ba0728dd0d6981e97e7aec1d4360c2", ToHex(first) + ToHex(rest).Substring(0, 28));
            Assert.EndsWith("5af90bbf74a35be6b40b8eedf2785e42874d", ToHex(rest));
        }

        [Fact]
        public void Poly1305TagsRfc7539Message()
        {
            var mac = new Poly1305Authenticator();
            mac.SetKey(Hex("85d6be7857556d337f4452fe42d506a80103808afb0db2fd4abff6af4149f51b"));
            var message = Encoding.ASCII.GetBytes("Cryptographic Forum Research Group");
            mac.Update(message, 0, message.Length);
            mac.Finish();
            Assert.Equal("a8061dc1305136c6c22b8baf0c0127a9", ToHex(mac.GetTag()));
        }

        [Fact]
        public void ChaCha20Poly1305TagsRfc7539MessageTwiceWithOneCipher()
        {
            var key = new byte[32];
            for (int i = 0; i < key.Length; i++) key[i] = (byte)(0x80 + i);
            var cipher = new AeadCipher();
            cipher.Initialize(key, Hex("070000004041424344454647"), Hex("50515253c0c1c2c3c4c5c6c7"), null, 128, 0, true);
            var data = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
            // After Finish the same cipher starts the next message afresh, so it gives the same tag.
            for (int round = 0; round < 2; round++)
            {
                var sealedData = cipher.Finish(data, 0, data.Length);
                Assert.StartsWith("d31a8d34648e60db7b86afbc53ef7ec2", ToHex(sealedData));
                Assert.Equal("1ae10b594f09e26a7e902ecbd0600691", ToHex(cipher.GetTag()));
            }
        }

        [Fact]
        public void Sha256AndSha512HashAbc()
        {
            var abc = Encoding.ASCII.GetBytes("abc");
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ToHex(new Sha256Hash().ComputeHash(abc)));
            Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f", ToHex(new Sha512Hash().ComputeHash(abc)));
        }
    }
}
