using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Sftp;
using Xunit;

namespace Security.Tests
{
    // Key files that ssh-keygen and puttygen made (tests/sshd/start.sh) and a PFX that openssl made
    // (tests/data: "openssl req -x509 -newkey rsa:2048 -subj /CN=KeyFileTests/O=Security Tests"
    // then "openssl pkcs12 -export -passout pass:secret"), read by the program's own key file reader.
    public class KeyFileTests
    {
        static readonly string Keys = "/tmp/security-sshd/keys";

        static string KeyPath(string name)
        {
            string path = Path.Combine(Keys, name);
            if (!File.Exists(path))
                TestServer.Start();
            return path;
        }

        static CryptoKeyStore Load(string name, string password)
        {
            var collection = new CertificateCollection();
            collection.LoadFromBytesWithPassword(File.ReadAllBytes(KeyPath(name)), password);
            return collection.GetActiveKey();
        }

        // The fields of the SSH public key blob in a .pub file, after the key type name.
        static byte[][] PublicBlobFields(string name)
        {
            string line = File.ReadAllText(KeyPath(name + ".pub")).Split(' ')[1];
            byte[] blob = Convert.FromBase64String(line);
            var fields = new System.Collections.Generic.List<byte[]>();
            for (int i = 0; i < blob.Length;)
            {
                int length = blob[i] << 24 | blob[i + 1] << 16 | blob[i + 2] << 8 | blob[i + 3];
                byte[] field = new byte[length];
                Array.Copy(blob, i + 4, field, 0, length);
                fields.Add(field);
                i += 4 + length;
            }
            fields.RemoveAt(0);
            return fields.ToArray();
        }

        static string Hex(byte[] data)
        {
            int start = 0;
            while (start < data.Length - 1 && data[start] == 0) start++;
            return BitConverter.ToString(data, start).Replace("-", "");
        }

        // The loaded private key signs and the public key of the .pub file verifies.
        static void AssertRsaKeyPair(CryptoKeyStore key, string publicKeyFile)
        {
            Assert.True(key.IsRsa());
            Assert.True(key.HasKeyData());
            byte[][] fields = PublicBlobFields(publicKeyFile);
            Assert.Equal(Hex(fields[1]), Hex(key.RsaKey.Modulus));
            var signer = new RSACryptoServiceProvider();
            signer.ImportParameters(key.ExportRsaPrivateParameters());
            byte[] data = Encoding.ASCII.GetBytes("key file test");
            byte[] signature = signer.SignData(data, "SHA256");
            var verifier = new RSACryptoServiceProvider();
            verifier.ImportParameters(new RSAParameters { Exponent = fields[0], Modulus = fields[1] });
            Assert.True(verifier.VerifyData(data, "SHA256", signature));
        }

        static void AssertEcdsaP256(CryptoKeyStore key, string publicKeyFile)
        {
            Assert.True(key.IsEcdsa());
            Assert.True(key.HasKeyData());
            Assert.Equal(0, key.EcdsaKey.CurveId);
            byte[] point = PublicBlobFields(publicKeyFile)[1];
            Assert.Equal(Hex(point), "04" + Hex(key.EcdsaKey.X) + Hex(key.EcdsaKey.Y));
        }

        static void AssertEd25519(CryptoKeyStore key, string publicKeyFile)
        {
            Assert.True(key.IsEdDsa());
            Assert.Equal(3, key.EdDsaKey.CurveId);
            Assert.Equal(32, key.EdDsaKey.PrivateKey.Length);
            Assert.Equal(Hex(PublicBlobFields(publicKeyFile)[0]), Hex(key.EdDsaKey.PublicKey));
        }

        [Fact]
        public void RsaKeyInOpenSshAndPemFormatLoads()
        {
            AssertRsaKeyPair(Load("id_rsa", ""), "id_rsa");
            AssertRsaKeyPair(Load("id_rsa_pem", ""), "id_rsa_pem");
        }

        [Fact]
        public void EcdsaKeyInOpenSshAndEncryptedPemFormatLoads()
        {
            AssertEcdsaP256(Load("id_ecdsa", ""), "id_ecdsa");
            AssertEcdsaP256(Load("id_ecdsa_pem", "secret"), "id_ecdsa_pem");
        }

        [Fact]
        public void Ed25519KeyPlainAndPassphraseProtectedLoads()
        {
            AssertEd25519(Load("id_ed25519", ""), "id_ed25519");
            AssertEd25519(Load("id_ed25519_pass", "secret"), "id_ed25519_pass");
        }

        [Fact]
        public void WrongPassphraseIsRefused()
        {
            Assert.ThrowsAny<CryptoException>(() => Load("id_ecdsa_pem", "not the passphrase"));
            Assert.ThrowsAny<CryptoException>(() => Load("id_ed25519_pass", "not the passphrase"));
        }

        [Fact]
        public void PuttyKeyLoads()
        {
            AssertRsaKeyPair(Load("id_rsa.ppk", ""), "id_rsa");
        }

        [Fact]
        public void XmlRsaKeyLoadsWithItsCrtValuesAndSigns()
        {
            using (var framework = new RSACryptoServiceProvider(1024))
            {
                var collection = new CertificateCollection();
                collection.LoadFromBytesWithPassword(Encoding.ASCII.GetBytes(framework.ToXmlString(true)), "");
                CryptoKeyStore key = collection.GetActiveKey();
                RSAParameters expected = framework.ExportParameters(true);
                Assert.Equal(Hex(expected.DP), Hex(key.RsaKey.DP));
                Assert.Equal(Hex(expected.DQ), Hex(key.RsaKey.DQ));
                var signer = new RSACryptoServiceProvider();
                signer.ImportParameters(key.ExportRsaPrivateParameters());
                byte[] data = Encoding.ASCII.GetBytes("key file test");
                Assert.True(framework.VerifyData(data, "SHA256", signer.SignData(data, "SHA256")));
            }
        }

        [Fact]
        public void PfxGivesItsCertificateAndKey()
        {
            var collection = new CertificateCollection();
            collection.LoadFromBytesWithPassword(File.ReadAllBytes(Path.Combine(TestServer.Root, "tests", "data", "KeyFileTests.pfx")), "secret");
            CertificateRecord record = collection.CurrentCertificate();
            Assert.NotNull(record);
            Assert.Contains("CN=KeyFileTests", CertificateProvider.GetSubject(record.Certificate));
            string pem = File.ReadAllText(Path.Combine(TestServer.Root, "tests", "data", "KeyFileTests.crt"));
            string body = pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            var expected = new X509Certificate2(Convert.FromBase64String(body));
            Assert.Equal(expected.RawData, record.Certificate.GetEncoded());
            RSAParameters publicKey = ((RSA)expected.PublicKey.Key).ExportParameters(false);
            CryptoKeyStore key = collection.GetActiveKey();
            Assert.True(key.IsRsa());
            Assert.True(key.HasKeyData());
            Assert.Equal(Hex(publicKey.Modulus), Hex(key.RsaKey.Modulus));
        }

        [Fact]
        public void Ed25519PrivateKeyExportsItsPrivatePart()
        {
            var collection = new CertificateCollection();
            collection.LoadFromBytesWithPassword(File.ReadAllBytes(KeyPath("id_ed25519")), "");
            var exported = collection.ExportEdDsaPrivateKey();
            Assert.NotNull(exported.PrivateKey);
            Assert.Equal(Hex(collection.GetActiveKey().EdDsaKey.PrivateKey), Hex(exported.PrivateKey));
            Assert.Equal(Hex(PublicBlobFields("id_ed25519")[0]), Hex(exported.PublicKey));
        }

        // OCSP responses for one certificate that openssl made ("openssl ocsp -index ... -CA ca.crt
        // -rsigner ... -ndays 36500"): signed by the CA (OcspCa.cer) itself, by a responder that the
        // CA issued with the OCSP-signing usage, by a second key under the CA's name, and by a
        // responder issued by that second key. The program's OCSP reader checks each against the CA.
        static void DecodeOcspResponse(byte[] response)
        {
            var request = new OcspRequest();
            request.SetCertificate(File.ReadAllBytes(Path.Combine(TestServer.Root, "tests", "data", "OcspCa.cer")));
            request.Decode(response);
        }

        static byte[] OcspResponse(string name)
        {
            return File.ReadAllBytes(Path.Combine(TestServer.Root, "tests", "data", name + ".der"));
        }

        [Fact]
        public void OcspResponseOfTheCaOrItsResponderIsAccepted()
        {
            DecodeOcspResponse(OcspResponse("OcspByCa"));
            DecodeOcspResponse(OcspResponse("OcspByResponder"));
        }

        [Fact]
        public void OcspResponseSignedWithoutTheCasKeyIsRefused()
        {
            Assert.ThrowsAny<CryptoException>(() => DecodeOcspResponse(OcspResponse("OcspBySameNamedCa")));
            Assert.ThrowsAny<CryptoException>(() => DecodeOcspResponse(OcspResponse("OcspByResponderOfSameNamedCa")));
        }

        [Fact]
        public void OcspResponseWithAlteredSignatureIsRefused()
        {
            // the response carries no certificates, so it ends with the CA's signature
            byte[] response = OcspResponse("OcspByCa");
            response[response.Length - 1] ^= 1;
            Assert.ThrowsAny<CryptoException>(() => DecodeOcspResponse(response));
        }

        // A system store (store type 0) that exported its certificate still finds it afterwards.
        [Fact]
        public void SystemStoreFindsItsCertificateAfterAnExport()
        {
            var certificate = new X509Certificate2(Path.Combine(TestServer.Root, "tests", "data", "KeyFileTests.crt"));
            var system = new X509Store("SecurityTests", StoreLocation.CurrentUser);
            system.Open(OpenFlags.ReadWrite);
            system.Add(certificate);
            var store = new CertificateStore2();
            try
            {
                store.OpenStore(0, Encoding.ASCII.GetBytes("SecurityTests"), "");
                store.FindBySubjectAndKey(certificate.Subject, new byte[0]);
                Assert.NotEmpty(store.ExportPkcs12(""));
                Assert.Equal(certificate.RawData, store.FindBySubjectAndKey(certificate.Subject, new byte[0]).GetEncoded());
            }
            finally
            {
                store.CloseStore();
                system.Remove(certificate);
                system.Close();
            }
        }

        [Fact]
        public void TripleDesCfbPemPayloadDecryptsToWhatWasEncrypted()
        {
            // CFB is a stream mode: OpenSSL writes DES-EDE3-CFB key data unpadded, as the reader
            // expects, so the writer must not add PKCS7 padding either.
            byte[] data = Encoding.ASCII.GetBytes("key data of 20 bytes");
            byte[] salt = { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] encrypted = KeyFileReader.EncryptPemPayload(data, "secret", "DES-EDE3-CFB", salt, false, null, 0, null);
            Assert.Equal(data, KeyFileReader.DecryptPemPayload(encrypted, "secret", "DES-EDE3-CFB", salt, false, null, 0, null));
        }
    }
}
