/*
 * Implements DSA signing and verification on BigIntegerValue arithmetic, holding p, q, T, y and x
 * in fields that start null. Parameters arrive through ImportParameters or are generated on
 * demand: ExportParameters falls back to GenerateParameters, and ExportParametersWithGeneration
 * can use the seed-based GenerateFips186Parameters. Both generators end by deriving T, privateX
 * and publicY the same way. CreateSignature needs T and privateX and emits raw r||s or a DER-style
 * sequence, chosen by signatureFormat, and VerifySignature accepts either layout. The Sign and
 * Verify helpers either hash with hasher or only check a hash name before reaching those two
 * methods.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Security;
using System.Security.Cryptography;
using System.Configuration.Install;
using System.IO;
using System.Management;

using CBFSConnect;

using CryptoTransforms;
using D;
using R;
using NI;

namespace CryptoTransforms
{
    internal partial class DsaSignatureAlgorithm : KeyedAlgorithmBase
    {
        public DsaSignatureAlgorithm() : this(false)
        {
        }

        /// <summary>
        /// validateKeySize ends up in base.E, which decides whether ImportParameters passes a p
        /// that fails BigIntegerOps.k against LegalKeySizesValue to BigIntegerOps.JC. The earlier
        /// assignment of false is overwritten.
        /// </summary>
        public DsaSignatureAlgorithm(bool validateKeySize)
        {
            generationState = new Wy.DsaState();
            int counter = 0;
            generationState.E = counter;
            hasher = new oW();
            primeP = null;
            primeQ = null;
            T = null;
            publicY = null;
            privateX = null;
            object seed = null;
            generationState.c = (BigIntegerValue)seed;
            base.E = false;
            signatureFormat = 0;
            base.E = validateKeySize;
            object sizes = new KeySizes[1];
            ((KeySizes[])sizes)[0] = new KeySizes(0x200, 0x1000, 0x40);
            LegalKeySizesValue = (KeySizes[])sizes;
            KeySizeValue = 0x400;
        }

        /// <summary>
        /// Format 0 makes CreateSignature emit r and s back to back, and 1 makes it emit the
        /// DER-style sequence. Any other value is accepted here and only rejected when a signature
        /// is created.
        /// </summary>
        public void SetSignatureFormat(int format)
        {
            signatureFormat = format;
        }

        public int GetSignatureFormat()
        {
            int item = signatureFormat;
            return item;
        }

        /// <summary>
        /// Unlike ExportParameters, this never generates parameters, so T must already exist from
        /// ImportParameters or a generating export. privateX must also be set, which an import
        /// carrying only Y prevents.
        /// </summary>
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (T == null)
            {
                throw new CryptographicException("DSA parameters not set.");
            }
            if (privateX == null)
            {
                throw new CryptographicException("Cannot sign without a private key.");
            }
            // r and s must each convert to exactly primeQ.w() / 8 bytes: 20 when w() is 160 and 32
            // when it is 256. A shorter or longer encoding sends the loop back to draw a fresh
            // nonce.
            int componentSize = primeQ.w() / 8;
            while (true)
            {
                BigIntegerValue nonce;
                do
                {
                    object randomBytes = BigIntegerOps.F(componentSize);
                    nonce = new BigIntegerValue(1, randomBytes as byte[]);
                }
                while (nonce.Equals((object)BigIntegerValue.afu) || !(nonce.hL(primeQ) < 0));

                BigIntegerValue hashValue = new BigIntegerValue(1, rgbHash);
                BigIntegerValue rValue = T.B(nonce, primeP).e(primeQ);
                BigIntegerValue nonceInverse = nonce.x(primeQ);
                BigIntegerValue sum = hashValue.b(privateX.V(rValue));
                BigIntegerValue sValue = nonceInverse.V(sum).e(primeQ);
                byte[] rBytes = BigIntegerOps.JL(rValue);
                byte[] sBytes = BigIntegerOps.JL(sValue);
                if (rBytes.Length != componentSize || sBytes.Length != componentSize)
                {
                    continue;
                }

                byte[] signature;
                // Format 0 output is exactly 2 * componentSize bytes with r first, for example 40
                // bytes with a 160-bit q.
                if (signatureFormat == 0)
                {
                    signature = new byte[rBytes.Length + sBytes.Length];
                    Array.Copy(rBytes, 0, signature, 0, rBytes.Length);
                    Array.Copy(sBytes, 0, signature, rBytes.Length, sBytes.Length);
                }
                else if (signatureFormat == 1)
                {
                    // Each length takes a single byte, so this layout only holds while r, s and
                    // their sum plus 4 stay below 128 (20+20+4 = 44). A leading zero is inserted
                    // for a high bit.
                    if ((rBytes[0] & 128) != 0)
                    {
                        rBytes = new byte[] { 0 }.Concat(rBytes).ToArray();
                    }
                    if ((sBytes[0] & 128) != 0)
                    {
                        sBytes = new byte[] { 0 }.Concat(sBytes).ToArray();
                    }
                    // For example, when r starts at 0x80 or above and s does not, r grows to 21
                    // bytes, the array holds 21 + 20 + 6 = 47 bytes, and the sequence length byte
                    // is 45.
                    signature = new byte[rBytes.Length + sBytes.Length + 6];
                    int position = 0;
                    // 48 and 2 are the DER SEQUENCE and INTEGER tags, and each is followed by a
                    // single length byte.
                    signature[position++] = 48;
                    signature[position++] = (byte)((rBytes.Length + sBytes.Length + 4) & 255);
                    signature[position++] = 2;
                    signature[position++] = (byte)(rBytes.Length & 255);
                    Array.Copy(rBytes, 0, signature, position, rBytes.Length);
                    position += rBytes.Length;
                    signature[position++] = 2;
                    signature[position++] = (byte)(sBytes.Length & 255);
                    Array.Copy(sBytes, 0, signature, position, sBytes.Length);
                }
                else
                {
                    throw new CryptographicException("Unknown signature format");
                }
                return signature;
            }
        }

        private void GenerateParameters()
        {
            // qBits follows KeySizeValue: sizes below 2048, such as 1024, get 160, and sizes from
            // 2048 up to 4096 get 256.
            int qBits = 0;
            Random random = new SecureRandom();
            if (KeySizeValue >= 512 && KeySizeValue <= 4096 && KeySizeValue % 64 == 0)
            {
                if (KeySizeValue < 2048)
                {
                    qBits = 160;
                }
                else
                {
                    qBits = 256;
                }
            }
            BigIntegerValue qMinimum = E.w(qBits - 1);
            BigIntegerValue qMaximum = E.w(qBits).k(BigIntegerValue.afv);
            BigIntegerValue pMinimum = E.w(KeySizeValue - 1);
            BigIntegerValue pMaximum = E.w(KeySizeValue).k(BigIntegerValue.afv);
            // Each pass redraws q as well as p, because p's draw takes the current primeQ as an
            // argument.
            do
            {
                primeQ = BigIntegerOps.A(qMinimum, qMaximum, BigIntegerValue.afu, BigIntegerValue.afv, random);
                primeP = BigIntegerOps.A(pMinimum, pMaximum, BigIntegerValue.afv, primeQ, random);
                // Retry until p was generated.
            }
            while (primeP == null);

            // candidate steps up from E by afv until T compares above afv, and never goes past
            // primeP.k(afv). If no candidate passes, T keeps the last value computed.
            BigIntegerValue candidate = E;
            BigIntegerValue exponent = primeP.k(BigIntegerValue.afv).i(primeQ);
            while (candidate.hL(primeP.k(BigIntegerValue.afv)) < 0)
            {
                T = candidate.B(exponent, primeP);
                if (T.hL(BigIntegerValue.afv) > 0)
                {
                    break;
                }
                candidate = candidate.b(BigIntegerValue.afv);
            }

            do
            {
                // privateX is drawn with qBits bits, the same width as q, so a draw at or above
                // primeQ is rejected and retried.
                privateX = new BigIntegerValue(qBits, random);
            }
            while (privateX.hL(BigIntegerValue.afu) <= 0 || !(privateX.hL(primeQ) < 0));
            publicY = T.B(privateX, primeP);
        }

        private void GenerateFips186Parameters()
        {
            Random random = new SecureRandom();
            // The 20-byte seed produces q and, through generationState.c, also feeds every block
            // of the p search. A failed p search therefore discards both the seed and its q.
            byte[] seed = new byte[0x14];
            bool primesFound = false;
            while (!primesFound)
            {
                // Generate q from a random seed
                do
                {
                    random.NextBytes(seed);
                    generationState.c = new BigIntegerValue(1, seed);
                    // The second hash input is the seed plus afv reduced by i, where i is E.w(160)
                    // from the static constructor. XORing the two hashes over 20 bytes gives the
                    // digest for q.
                    byte[] nextSeed = BigIntegerOps.JL(generationState.c.b(BigIntegerValue.afv).e(i));
                    byte[] hashA = hasher.ComputeHash(seed);
                    byte[] hashB = hasher.ComputeHash(nextSeed);
                    byte[] digest = new byte[0x14];
                    for (int index = 0; index < digest.Length; index++)
                    {
                        digest[index] = (byte)(hashA[index] ^ hashB[index]);
                    }
                    // ORing 128 into the first byte and 1 into the last sets the highest and
                    // lowest bits of the 20 bytes before they become primeQ and face hD(20).
                    digest[0] |= 128;
                    digest[19] |= 1;
                    primeQ = new BigIntegerValue(1, digest);
                }
                while (!primeQ.hD(20));

                int offset = 2;
                // For KeySizeValue 1024 this gives blockCount 6 and remainderBits 63. Each
                // candidate then hashes 7 block seeds, offset through offset + 6, and block 6 is
                // reduced by E.w(63) before being multiplied through V by E.w(960).
                int blockCount = (KeySizeValue - 1) / 160;
                int remainderBits = (KeySizeValue - 1) % 160;
                BigIntegerValue sum = null;
                // generationState.E counts candidates for the current seed. It keeps its final
                // value, alongside the seed in generationState.c, until Reset or a new
                // construction clears it.
                generationState.E = 0;
                // Search for p with up to 4096 attempts per seed
                while (generationState.E < 4096)
                {
                    for (int block = 0; block <= blockCount; block++)
                    {
                        byte[] blockSeed = BigIntegerOps.JL(generationState.c.b(BigIntegerValue.R((long)offset)).b(BigIntegerValue.R((long)block)).e(i));
                        BigIntegerValue blockHash = new BigIntegerValue(1, hasher.ComputeHash(blockSeed));
                        if (block == 0)
                        {
                            sum = blockHash;
                        }
                        else if (block == blockCount)
                        {
                            sum = sum.b(blockHash.e(E.w(remainderBits)).V(E.w(block * 160)));
                        }
                        else
                        {
                            sum = sum.b(blockHash.V(E.w(block * 160)));
                        }
                    }

                    // Subtracting remainder - afv, where remainder is candidate reduced by
                    // E.V(primeQ), ties p to q. The lower-bound test below rejects a result that
                    // falls under E.w(KeySizeValue - 1).
                    BigIntegerValue candidate = sum.b(E.w(KeySizeValue - 1));
                    BigIntegerValue remainder = candidate.e(E.V(primeQ));
                    primeP = candidate.k(remainder.k(BigIntegerValue.afv));
                    // Accept p when p >= 2^(L-1) and p is a probable prime
                    if (!(primeP.hL(E.w(KeySizeValue - 1)) < 0 || !primeP.hD(10)))
                    {
                        primesFound = true;
                        break;
                    }
                    // Each failed candidate moves offset past the block seeds it used, so for 1024
                    // offset runs 2, 9, 16 and so on. After 4096 failures the outer loop picks a
                    // new seed and a new q, and offset restarts at 2.
                    offset = offset + blockCount + 1;
                    generationState.E = generationState.E + 1;
                }
            }

            BigIntegerValue generatorBase = E;
            BigIntegerValue exponent = primeP.k(BigIntegerValue.afv).i(primeQ);
            while (generatorBase.hL(primeP.k(BigIntegerValue.afv)) < 0)
            {
                T = generatorBase.B(exponent, primeP);
                if (T.hL(BigIntegerValue.afv) > 0)
                {
                    break;
                }
                generatorBase = generatorBase.b(BigIntegerValue.afv);
            }

            do
            {
                // privateX is drawn at 160 bits whatever KeySizeValue is, matching the 20-byte
                // digest this path builds q from.
                privateX = new BigIntegerValue(160, random);
            }
            while (privateX.hL(BigIntegerValue.afu) <= 0 || !(privateX.hL(primeQ) < 0));
            // Generate the public value
            publicY = T.B(privateX, primeP);
        }

        public override DSAParameters ExportParameters(bool includePrivateParameters)
        {
            // Exporting before any parameters exist generates a new key pair through
            // GenerateParameters, sized by KeySizeValue, as a side effect.
            if (T == null)
            {
                this.GenerateParameters();
            }
            DSAParameters parameters = default(DSAParameters);
            parameters.P = BigIntegerOps.JL(primeP);
            parameters.Q = BigIntegerOps.JL(primeQ);
            parameters.G = BigIntegerOps.JL(T);
            // Y is added only when publicY exists, while X depends only on
            // includePrivateParameters.
            if (publicY != null)
            {
                parameters.Y = BigIntegerOps.JL(publicY);
            }
            if (includePrivateParameters == true)
            {
                parameters.X = BigIntegerOps.JL(privateX);
            }
            return parameters;
        }

        public DSAParameters ExportParametersWithGeneration(bool includePrivateParameters, bool generateIfMissing)
        {
            // With generateIfMissing false and no parameters, ExportParameters still generates
            // them, but through GenerateParameters rather than this seed-based path.
            if (T == null && generateIfMissing)
            {
                GenerateFips186Parameters();
            }
            return ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(DSAParameters parameters)
        {
            BigIntegerValue pValue = null;
            BigIntegerValue qValue = null;
            bool valid = false;

            // The import is accepted only with P and Q present and non-zero under x(), G present,
            // and at least one of Y and X. Anything else throws before any field changes.
            if (parameters.P != null)
            {
                pValue = new BigIntegerValue(1, parameters.P);
                if (pValue.x() != 0 && parameters.Q != null)
                {
                    qValue = new BigIntegerValue(1, parameters.Q);
                    if (qValue.x() != 0 && parameters.G != null)
                    {
                        valid = parameters.Y != null || parameters.X != null;
                    }
                }
            }
            if (!valid)
            {
                throw new CryptographicException("Specified DSA parameters are invalid.");
            }
            if (base.E && !BigIntegerOps.k(LegalKeySizesValue, pValue.w()))
            {
                BigIntegerOps.JC(LegalKeySizesValue);
            }
            // KeySizeValue follows p's w(). After importing a 2048-bit p, a Reset followed by an
            // export generates 2048-bit parameters.
            KeySizeValue = pValue.w();
            primeP = pValue;
            primeQ = qValue;
            T = new BigIntegerValue(1, parameters.G);
            if (parameters.Y != null)
            {
                publicY = new BigIntegerValue(1, parameters.Y);
            }
            // An import with Y but no X clears privateX, so CreateSignature then throws while
            // VerifySignature still works.
            if (parameters.X != null)
            {
                privateX = new BigIntegerValue(1, parameters.X);
            }
            else
            {
                privateX = null;
            }
            // Without Y, publicY is derived from the imported private value. valid guarantees that
            // X is present at this point.
            if (parameters.Y == null)
            {
                publicY = T.B(privateX, primeP);
            }
        }

        public byte[] SignStreamData(Stream inputStream)
        {
            // The whole stream is hashed with hasher and that digest is signed, with no hash-name
            // check.
            Array signature = this.CreateSignature(this.hasher.ComputeHash(inputStream));
            return (byte[])signature;
        }

        public byte[] SignHashData(byte[] buffer)
        {
            // Despite taking raw data, the buffer is hashed over its full length through
            // SignDataRange. A null buffer throws NullReferenceException on buffer.Length.
            object signature = this.SignDataRange(buffer, 0, buffer.Length);
            return signature as byte[];
        }

        public byte[] SignDataRange(byte[] buffer, int offset, int count)
        {
            Array signature = this.CreateSignature(this.hasher.ComputeHash(buffer, offset, count));
            return (byte[])signature;
        }

        public byte[] SignHashWithName(byte[] rgbHash, string hashAlgorithm)
        {
            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            // The name only gates the call: the digest reaches CreateSignature unchanged, its
            // length is never compared with the named algorithm, and RIPEMD160 is accepted by name
            // alone, with no dotted identifier.
            switch (hashAlgorithm)
            {
                case "SHA1":
                case "1.3.14.3.2.26":
                case "SHA256":
                case "2.16.840.1.101.3.4.2.1":
                case "SHA384":
                case "2.16.840.1.101.3.4.2.2":
                case "SHA512":
                case "2.16.840.1.101.3.4.2.3":
                case "SHA224":
                case "2.16.840.1.101.3.4.2.4":
                case "RIPEMD160":
                    return CreateSignature(rgbHash);
                default:
                    throw new CryptographicException("DSA signatures require SHA1, SHA256, SHA384, SHA512, SHA224, or RIPEMD160.");
            }
        }

        public bool VerifyData(byte[] buffer, byte[] rgbSignature)
        {
            // The message is hashed with hasher first, the same way SignStreamData, SignHashData
            // and SignDataRange hash before signing.
            bool vbOK = VerifySignature(this.hasher.ComputeHash(buffer), rgbSignature);
            return vbOK;
        }

        public bool VerifyHashWithName(byte[] rgbHash, string hashAlgorithm, byte[] rgbSignature)
        {
            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            // Accepts the same names as SignHashWithName and likewise passes the digest on
            // untouched.
            switch (hashAlgorithm)
            {
                case "SHA1":
                case "1.3.14.3.2.26":
                case "SHA256":
                case "2.16.840.1.101.3.4.2.1":
                case "SHA384":
                case "2.16.840.1.101.3.4.2.2":
                case "SHA512":
                case "2.16.840.1.101.3.4.2.3":
                case "SHA224":
                case "2.16.840.1.101.3.4.2.4":
                case "RIPEMD160":
                    return VerifySignature(rgbHash, rgbSignature);
                default:
                    throw new CryptographicException("DSA signatures require SHA1, SHA256, SHA384, SHA512, SHA224, or RIPEMD160.");
            }
        }

        /// <summary>
        /// Accepts DER or raw r||s. In raw form r's width is taken from q's bit length, so the
        /// signature must be longer than that width.
        /// </summary>
        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            if (rgbSignature == null)
            {
                throw new ArgumentNullException("rgbSignature");
            }
            if (T == null)
            {
                throw new CryptographicException("DSA parameters not set.");
            }
            // A raw signature no longer than q's byte width fails here, for example 20 bytes with
            // a 160-bit q. A 40-byte raw signature splits into r at bytes 0 to 19 and s at bytes
            // 20 to 39.
            if (rgbSignature.Length <= primeQ.w() / 8 && !IsDerEncoded(rgbSignature))
            {
                return false;
            }

            byte[] rBytes;
            byte[] sBytes;
            int sLength;
            if (IsDerEncoded(rgbSignature))
            {
                // This branch relies on the layout IsDerEncoded checked: byte 1 is the total
                // length, byte 3 is r's length, and r starts at byte 4. Skipping r and the tag
                // after it lands on s's length byte.
                int totalLength = rgbSignature[1];
                int position = 3;
                rBytes = new byte[rgbSignature[position++]];
                Array.Copy(rgbSignature, position, rBytes, 0, rBytes.Length);
                position += rBytes.Length + 1;
                sLength = rgbSignature[position++];
                if (sLength <= 0)
                {
                    return false;
                }
                sBytes = new byte[sLength];
                Array.Copy(rgbSignature, position, sBytes, 0, sBytes.Length);
                // The total must equal both contents plus 4 tag and length bytes, for example 44
                // for a 20-byte r and a 20-byte s.
                if (totalLength != sBytes.Length + rBytes.Length + 4)
                {
                    return false;
                }
            }
            else
            {
                int componentSize = primeQ.w() / 8;
                rBytes = new byte[componentSize];
                Array.Copy(rgbSignature, 0, rBytes, 0, componentSize);
                // Everything after r is taken as s, so s's length is whatever remains and may
                // differ from r's.
                sLength = rgbSignature.Length - componentSize;
                if (sLength <= 0)
                {
                    return false;
                }
                sBytes = new byte[sLength];
                Array.Copy(rgbSignature, componentSize, sBytes, 0, sLength);
            }

            BigIntegerValue rValue = new BigIntegerValue(1, rBytes);
            BigIntegerValue sValue = new BigIntegerValue(1, sBytes);
            // r and s must each lie strictly between afu and primeQ under hL. Otherwise
            // verification fails before any modular arithmetic runs.
            if (!(BigIntegerValue.afu.hL(rValue) < 0 && primeQ.hL(rValue) > 0))
            {
                return false;
            }
            if (!(BigIntegerValue.afu.hL(sValue) < 0 && primeQ.hL(sValue) > 0))
            {
                return false;
            }
            // Both exponents use sInverse from sValue.x(primeQ). The value combined from T and
            // publicY is reduced by primeP and then by primeQ, and it must equal r under Equals.
            BigIntegerValue hashValue = new BigIntegerValue(1, rgbHash);
            BigIntegerValue sInverse = sValue.x(primeQ);
            BigIntegerValue firstExponent = hashValue.V(sInverse).e(primeQ);
            BigIntegerValue secondExponent = rValue.V(sInverse).e(primeQ);
            BigIntegerValue generatorPart = T.B(firstExponent, primeP);
            BigIntegerValue publicPart = publicY.B(secondExponent, primeP);
            BigIntegerValue verification = generatorPart.V(publicPart).e(primeP).e(primeQ);
            return verification.Equals((object)rValue);
        }

        public void Reset()
        {
            // Clears the key, generation state and hasher as the constructor does, but leaves
            // signatureFormat, KeySizeValue, LegalKeySizesValue and base.E as they were.
            int counter = 0;
            generationState.E = counter;
            hasher = new oW();
            primeP = null;
            primeQ = null;
            T = null;
            publicY = null;
            privateX = null;
            object seed = null;
            generationState.c = (BigIntegerValue)seed;
        }

        public override string SignatureAlgorithmName
        {
            get
            {
                return null;
            }
        }

        public override string SignatureAlgorithmUri
        {
            get
            {
                return "http://www.w3.org/2000/09/xmldsig#dsa-sha1";
            }
        }

        ~DsaSignatureAlgorithm()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
        }

        private static bool IsDerEncoded(byte[] signature)
        {
            // Fewer than 6 bytes cannot hold a sequence header and two INTEGER headers, so such
            // input counts as raw.
            if (signature == null || signature.Length < 6)
            {
                return false;
            }
            int position = 0;
            if (signature[position++] != 48)
            {
                return false;
            }
            if (position + signature[position] > signature.Length)
            {
                return false;
            }
            position++;
            if (signature[position++] != 2)
            {
                return false;
            }
            position += signature[position] + 1;
            if (position >= signature.Length)
            {
                return false;
            }
            if (signature[position++] != 2)
            {
                return false;
            }
            // Worked example: for a 46-byte signature laid out as 48, 44, 2, 20, r, 2, 20, s, r
            // ends at byte 23 and the second tag sits at byte 24. position then reaches 25, and 25
            // + 20 = 45 is below 46, so the check passes.
            return position + signature[position] < signature.Length;
        }

        static DsaSignatureAlgorithm()
        {
            // E and i are set once, before any instance exists. The generators and the seed
            // arithmetic read them, with i computed as E.w(160).
            E = BigIntegerValue.R(2L);
            i = E.w(160);
        }

        private sealed class SecureRandom : Random
        {
            private readonly RandomNumberGenerator generator = RandomNumberGenerator.Create();

            /// <summary>
            /// Takes 64 random bits, keeps the top 53 by shifting right 11, and divides by 2^53.
            /// The result runs from 0 up to (2^53 - 1) / 2^53 and never reaches 1.
            /// </summary>
            protected override double Sample()
            {
                byte[] buffer = new byte[8];
                generator.GetBytes(buffer);
                return (BitConverter.ToUInt64(buffer, 0) >> 11) / (double)(1UL << 53);
            }

            public override int Next()
            {
                // Because Sample stays below 1, scaling by int.MaxValue and truncating yields 0 up
                // to int.MaxValue - 1.
                return (int)(Sample() * int.MaxValue);
            }

            public override int Next(int minValue, int maxValue)
            {
                if (minValue > maxValue)
                {
                    throw new ArgumentOutOfRangeException("minValue");
                }
                // The range is computed in long so maxValue - minValue cannot overflow, for
                // example from int.MinValue to int.MaxValue. The result stays below maxValue and
                // equals minValue when the two bounds are equal.
                return (int)(minValue + (long)(Sample() * ((long)maxValue - minValue)));
            }

            public override void NextBytes(byte[] buffer)
            {
                if (buffer == null)
                {
                    throw new ArgumentNullException("buffer");
                }
                // Bytes come straight from the generator rather than through Sample.
                generator.GetBytes(buffer);
            }
        }
    }

}
