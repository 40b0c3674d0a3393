/*
 * Holds block-cipher transforms for several key layouts and an ElGamal key-wrapping algorithm.
 * Each transform's constructor passes IV, block size, mode, padding and feedback size to its base
 * class and builds a key schedule or core object. Its FinishBlock override then runs one block
 * operation on the shared buffer tc, and decryptors in CFB and OFB reuse the forward operation.
 * ElGamalAlgorithm keeps its key in four BigNumber fields (N, B, f, o), creates them on demand and
 * moves them through ElGamalParameters. It wraps a key by padding it into one modulus-sized block
 * and encrypting that into a two-part result.
 */
namespace BlockCiphers {
    using System;
    using System.Security.Cryptography;
    using System.IO;
    
    internal partial class CipherTransforms : CipherWrapperBase {
        
        internal partial class EncryptTransform : CipherModeTransformBase, IAuthenticatedTransform {
            
            internal EncryptTransform(byte[] key, byte[] iv, byte[] ad, int tlen, long dataLength, bool encipher) : 
                    base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, 16) {
                this.r = new CbcCore();
                qz = true;
                rf = true;
                tf = true;
                this.r.I(key, iv, ad, null, tlen, dataLength, true);
                this.r.k(encipher);
            }
            
            public override void SetIv(byte[] src, byte[] dest, int blockSize) {
                // p gets null for the counter here; the decryptor's override forwards a real
                // counter.
                this.r.p(src, dest, null, blockSize);
            }
            
            protected override void FinishBlock() {
                // d returns the array that replaces tc, so the processed block may be a different
                // array from the one passed in.
                tc = this.r.d(tc);
            }
            
            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputLength) {
                // The final block skips the base class and goes straight to the core's h, whose
                // return value is the last output.
                return this.r.h(inputBuffer, inputOffset, inputLength);
            }
            
            public byte[] ReadTag() {
                return this.r.d();
            }
            
            public void SetTag(byte[] tag) {
                // An encryptor produces a tag rather than checking one, so a supplied tag is
                // refused.
                throw new CbfsException("Encrypt cannot set tag.");
            }
        }
        
        internal partial class DecryptTransform : CipherModeDecryptBase, IAuthenticatedTransform {
            
            internal DecryptTransform(byte[] key, byte[] iv, byte[] ad, byte[] al, long datalen, bool decipher) : 
                    base(iv, 16, 16, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, 16) {
                this.T = new CbcCore();
                qz = true;
                rf = true;
                tf = true;
                this.T.I(key, iv, ad, al, 16, datalen, false);
                this.T.k(decipher);
            }
            
            public override void SetIvAndCounter(byte[] src, byte[] dest, byte[] counter, int blockSize) {
                this.T.p(src, dest, counter, blockSize);
            }
            
            protected override void FinishBlock() {
                // J returns the array that replaces tc, just as d does in the encryptor.
                tc = this.T.J(tc);
            }
            
            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputLength) {
                return this.T.h(inputBuffer, inputOffset, inputLength);
            }
            
            public byte[] ReadTag() {
                return this.T.d();
            }
            
            public void SetTag(byte[] tag) {
                this.T.a(tag);
            }
        }
    }

    internal partial class Block64Encryptor : CipherModeTransformBase {
        
        /// <summary>
        /// Blocks and feedback are fixed at 64 bytes. The core w takes the key, the IV and the
        /// total data length through v before any block is processed.
        /// </summary>
        internal Block64Encryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, long dataLength) : 
                base(iv, 64, 64, mode, padding, 64) {
            this.w = new Block64Core();
            this.w.v(key, iv, dataLength);
            tf = true;
            qz = true;
            rf = true;
        }
        
        /// <summary>
        /// Calls s on the existing core first, then runs the same v setup as the constructor with
        /// the new key, IV and length, so the core object is reused rather than replaced.
        /// </summary>
        public void Rekey(byte[] key, byte[] iv, long dataLength) {
            this.w.s();
            this.w.v(key, iv, dataLength);
        }
        
        protected override void FinishBlock() {
            this.w.Y(tc);
        }
    }

    internal partial class Block64Decryptor : CipherModeDecryptBase {
        
        internal Block64Decryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, long dataLength) : 
                base(iv, 64, 64, mode, padding, 64) {
            this.r = new Block64Core();
            this.r.v(key, iv, dataLength);
            tf = true;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            // The decryptor uses d in every mode, with no separate CFB/OFB path.
            this.r.d(tc);
        }
        
        internal sealed class DecryptorSentinel {
            
            internal DecryptorSentinel() {
            }
        }
    }

    internal partial class UintKeyEncryptor : CipherModeTransformBase {
        
        /// <summary>
        /// Blocks are 8 bytes. X expands the key from offset 0 into a 32-word schedule, the same
        /// call the triple-key transforms make at offsets 0, 8 and 16.
        /// </summary>
        internal UintKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.Y = new uint[32];
            UintKeyOps.X(key, 0, this.Y);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            UintKeyOps.k(tc, this.Y);
        }
    }

    internal partial class UintKeyDecryptor : CipherModeDecryptBase {
        
        internal UintKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.v = new uint[32];
            UintKeyOps.X(key, 0, this.v);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            // As in the other decryptors, CFB and OFB take the forward k, and only the remaining
            // modes use e.
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                UintKeyOps.k(tc, this.v);
                return;
            }
            UintKeyOps.e(tc, this.v);
        }
    }

    internal partial class ElGamalAlgorithm : AsymmetricAlgorithmBase {
        
        /// <summary>
        /// The parameterless form leaves key-size checking off.
        /// </summary>
        public ElGamalAlgorithm() : 
                this(false) {
        }
        
        /// <summary>
        /// checkKeySize is kept in the sentinel's U field and read back by ImportParameters. Legal
        /// sizes run from 512 to 4096 bits in 64-bit steps, and the default is 1024. No key is
        /// created here.
        /// </summary>
        public ElGamalAlgorithm(bool checkKeySize) {
            this.b = new ByteKeyEncryptor.TwofishSentinel();
            this.b.U = checkKeySize;
            System.Security.Cryptography.KeySizes[] hs = new System.Security.Cryptography.KeySizes[1];
            hs[0] = new System.Security.Cryptography.KeySizes(512, 4096, 64);
            this.LegalKeySizesValue = hs;
            this.KeySizeValue = 1024;
        }
        
        public override byte[] UnwrapKey(byte[][] cipherData) {
            return this.DecryptKeyData(cipherData);
        }
        
        public override byte[][] WrapKey(byte[] cipherData) {
            return this.EncryptKeyData(cipherData);
        }
        
        /// <summary>
        /// With no key present, GenerateKeys(true) runs first, which sizes xg at KeySizeValue - 1
        /// instead of using GetExponentBits. Each field then goes through ElGamalMath.ss: N to s, B
        /// to q, f to W, and o to v only when the private part is requested.
        /// </summary>
        public override ElGamalParameters ExportParameters(bool includePrivate) {
            if ((this.B == null)) {
                this.GenerateKeys(true);
            }
            ElGamalParameters result = new ElGamalParameters();
            result.s = ElGamalMath.ss(this.N);
            result.q = ElGamalMath.ss(this.B);
            result.W = ElGamalMath.ss(this.f);
            if (includePrivate) {
                result.v = ElGamalMath.ss(this.o);
            }
            return result;
        }
        
        /// <summary>
        /// Only when B is null and generateKey is false is the key made here, through
        /// GenerateKeys(false), which sizes xg from GetExponentBits. In every other case
        /// ExportParameters decides, and it creates a key itself if B is still null.
        /// </summary>
        public ElGamalParameters ExportWithGeneration(bool includePrivate, bool generateKey) {
            if (((this.B == null) 
                        && !generateKey)) {
                this.GenerateKeys(false);
            }
            return this.ExportParameters(includePrivate);
        }
        
        /// <summary>
        /// s must be present and give a BigNumber whose n() is not 0, and q and W must both be
        /// present; otherwise the import throws before any field changes. With checking on, a size
        /// that ElGamalMath.p rejects is passed to ElGamalMath.sa. KeySizeValue is then taken from
        /// p.C(), the same value the check uses.
        /// </summary>
        public override void ImportParameters(ElGamalParameters parameters) {
            BigNumber p = null;
            if ((parameters.s != null)) {
                BigNumber y0 = new BigNumber(1, parameters.s);
                p = y0;
                if (((y0.n() == 0) 
                            || ((parameters.q == null) 
                            || (parameters.W == null)))) {
                    throw new System.Security.Cryptography.CryptographicException("Specified ElGamal parameters are invalid.");
                }
            }
            else {
                throw new System.Security.Cryptography.CryptographicException("Specified ElGamal parameters are invalid.");
            }
            if ((this.b.U && !ElGamalMath.p(this.LegalKeySizesValue, p.C()))) {
                ElGamalMath.sa(this.LegalKeySizesValue);
            }
            this.KeySizeValue = p.C();
            this.N = p;
            this.B = new BigNumber(1, parameters.q);
            if ((parameters.W != null)) {
                this.f = new BigNumber(1, parameters.W);
            }
            // A missing private value clears any previous private key, so importing
            // public-only parameters leaves a public-only key.
            if ((parameters.v != null)) {
                this.o = new BigNumber(1, parameters.v);
            }
            else {
                this.o = null;
            }
        }
        
        public override string KeyLabel {
            get {
                return null;
            }
        }
        
        public override string AlgorithmUri {
            get {
                return "http://www.w3.org/2000/09/xmldsig#elgamal";
            }
        }
        
        ~ElGamalAlgorithm() {
            this.Dispose(false);
        }
        
        protected override void Dispose(bool disposing) {
        }
        
        /// <summary>
        /// Reverses EncryptKeyData. It needs both a public part (B) and a private part (o), and it
        /// rejects any input that is not exactly two byte arrays.
        /// </summary>
        private byte[] DecryptKeyData(byte[][] Cipherdata) {
            if ((Cipherdata == null)) {
                throw new System.ArgumentNullException("rgb");
            }
            if ((Cipherdata.Length != 2)) {
                throw new System.Security.Cryptography.CryptographicException("Invlid ElGamal data.");
            }
            if ((this.B == null)) {
                throw new System.Security.Cryptography.CryptographicException("ElGamal parameters not set.");
            }
            if ((this.o == null)) {
                throw new System.Security.Cryptography.CryptographicException("Cannot decrypt without a private key.");
            }
            // x is the modulus length in whole bytes. For example, a 1024-bit N gives (1024 + 7) /
            // 8 = 128 and a 1025-bit N gives 129; the recovered block may not be longer than that.
            int x = ((this.N.C() + 7) / 8);
            BigNumber kp = new BigNumber(1, Cipherdata[0]);
            BigNumber kn = new BigNumber(1, Cipherdata[1]);
            // The two parts are read in the order EncryptKeyData writes them. The first goes
            // through E with an exponent built from N and o, and the result is combined with the
            // second part through A and reduced with Q against N, giving the padded block z.
            BigNumber xf = kp.E(this.N.r(BigNumber.Unit).r(this.o), this.N);
            xf = xf.A(kn).Q(this.N);
            byte[] z = xf.s();
            if ((z.Length > x)) {
                throw new System.Security.Cryptography.CryptographicException("Invalid cipher text length.");
            }
            // z must match the layout EncryptKeyData builds: a first byte no greater than 2, then
            // nonzero padding ending at the first zero byte. The scan below starts at index 1 and
            // stops at that zero or at the end.
            if ((z[0] > 2)) {
                string ShCrypto_LoadString = "Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.";
                throw new System.Security.Cryptography.CryptographicException(ShCrypto_LoadString);
            }
            int j = 1;
            for (; ((j < z.Length) 
                        && (z[j] != 0)); j = (j + 1)) {
            }
            // j is the separator's index, so j < 9 means fewer than eight padding bytes.
            // EncryptKeyData always writes at least eight, because it accepts at most L - 11 data
            // bytes.
            if ((j < 9)) {
                throw new System.Security.Cryptography.CryptographicException("Inadequate amount of padding in encrypted message.");
            }
            // Reaching the end without finding a zero means there is no separator, so no data can
            // be cut out.
            if ((j == z.Length)) {
                throw new System.Security.Cryptography.CryptographicException("No delimiter between padding and encrypted data found.");
            }
            // Everything after the separator is the data; a separator in the last byte gives an
            // empty array.
            byte[] rgb = new byte[(z.Length - j - 1)];
            System.Array.Copy(z, (j + 1), rgb, 0, rgb.Length);
            return rgb;
        }
        
        public byte[][] EncryptKeyData(byte[] data) {
            if ((data == null)) {
                throw new System.ArgumentNullException("rgb");
            }
            if ((this.B == null)) {
                throw new System.Security.Cryptography.CryptographicException("ElGamal parameters not set.");
            }
            // L is the modulus size in bytes, and data may take at most L - 11 of them. For a
            // 1024-bit modulus (L = 128) that is 117 bytes, which leaves room for two header
            // bytes, eight or more padding bytes and the zero separator.
            int L = ((this.N.C() + 7) / 8);
            if ((data.Length > (L - 11))) {
                throw new System.Security.Cryptography.CryptographicException("Message too long.");
            }
            // K starts all zero, so K[0] and the separator at L - data.Length - 1 stay 0 without
            // being written.
            byte[] K = new byte[L];
            K[1] = 2;
            // Offset 2 and count L - data.Length - 3 cover exactly the padding span. For L = 128
            // and 16 data bytes that is indexes 2 through 110, with the separator at 111 and the
            // data at 112 to 127.
            ElGamalMath.Q(K, 2, ((L - data.Length) 
                            - 3));
            // Any zero in the padding is raised to 1, because DecryptKeyData treats the first zero
            // after index 0 as the end of the padding.
            for (int i = 2; (i < ((L - data.Length) 
                        - 1)); i = (i + 1)) {
                if ((K[i] == 0)) {
                    K[i] = 1;
                }
            }
            System.Array.Copy(data, 0, K, (L - data.Length), data.Length);
            BigNumber kp = new BigNumber(1, K);
            BigNumber k = new BigNumber(1, ElGamalMath.K((this.KeySizeValue - 1)));
            // If Sm reports the first k above N.r(BigNumber.Unit), k is drawn again with the same
            // ElGamalMath.K call.
            if ((k.Sm(this.N.r(BigNumber.Unit)) > 0)) {
                k = new BigNumber(1, ElGamalMath.K((this.KeySizeValue - 1)));
            }
            byte[][] t = new byte[2][];
            // The result pairs B.E(k, N) with the padded block kp combined with f.E(k, N) through
            // A and Q. DecryptKeyData expects the two parts in this order.
            t[0] = this.B.E(k, this.N).s();
            BigNumber forMask = this.f.E(k, this.N);
            t[1] = kp.A(forMask).Q(this.N).s();
            return t;
        }
        
        /// <summary>
        /// With B cleared, the next ExportParameters generates a new key, and both wrap directions
        /// report that the parameters are not set.
        /// </summary>
        public void ClearKeys() {
            this.N = null;
            this.B = null;
            this.f = null;
            this.o = null;
        }
        
        /// <summary>
        /// Builds every key field from one CryptoRandom source. xg is sized by KeySizeValue - 1
        /// when disableKeyGeneration is true and by GetExponentBits otherwise, and N is sized by
        /// KeySizeValue. B is redrawn at half the key size until neither B.E(2, N) nor B.E(xg, N)
        /// has an n() of 1. o is redrawn until o.Sm(N.r(BigNumber.Unit)) is negative, and f comes
        /// last because it is derived from both B and o.
        /// </summary>
        private void GenerateKeys(bool disableKeyGeneration) {
            System.Random rng = new CryptoRandom();
            int gi = (this.KeySizeValue - 1);
            if (!disableKeyGeneration) {
                gi = this.GetExponentBits(this.KeySizeValue);
            }
            BigNumber xg = new BigNumber(gi, 100, rng);
            this.N = new BigNumber(this.KeySizeValue, 100, rng);
            BigNumber y1;
            BigNumber xa;
            do {
                this.B = new BigNumber((this.KeySizeValue / 2), rng);
                y1 = this.B.E(new BigNumber(2, rng), this.N);
                xa = this.B.E(xg, this.N);
            }
            while (((y1.n() == 1) 
                        || (xa.n() == 1)));
            do {
                this.o = new BigNumber(this.KeySizeValue, rng);
            }
            while ((this.o.Sm(this.N.r(BigNumber.Unit)) >= 0));
            this.f = this.B.E(this.o, this.N);
        }
        
        /// <summary>
        /// Maps a key size to the size used for xg through fixed thresholds; for example, 1024
        /// gives 165 and 2048 gives 225. Sizes above the last listed threshold use Size / 8 + 200,
        /// so 6144 gives 968.
        /// </summary>
        private int GetExponentBits(int Size) {
            if ((Size <= 512)) {
                return 119;
            }
            if ((Size <= 768)) {
                return 145;
            }
            if ((Size <= 1024)) {
                return 165;
            }
            if ((Size <= 1280)) {
                return 183;
            }
            if ((Size <= 1536)) {
                return 198;
            }
            if ((Size <= 1792)) {
                return 212;
            }
            if ((Size <= 2048)) {
                return 225;
            }
            if ((Size <= 2304)) {
                return 237;
            }
            if ((Size <= 2560)) {
                return 249;
            }
            if ((Size <= 2816)) {
                return 249;
            }
            if ((Size <= 3072)) {
                return 259;
            }
            if ((Size <= 3328)) {
                return 269;
            }
            if ((Size <= 3584)) {
                return 279;
            }
            if ((Size <= 3840)) {
                return 288;
            }
            if ((Size <= 4096)) {
                return 296;
            }
            if ((Size <= 4352)) {
                return 305;
            }
            if ((Size <= 4608)) {
                return 313;
            }
            if ((Size <= 4864)) {
                return 320;
            }
            if ((Size <= 5120)) {
                return 328;
            }
            if ((Size <= 2560)) {
                return 335;
            }
            return ((Size / 8) 
                        + 200);
        }
        
        /// <summary>
        /// Routes the overridden System.Random members to a RandomNumberGenerator, so the key
        /// generation above draws from it.
        /// </summary>
        private sealed class CryptoRandom : System.Random {
            
            private readonly System.Security.Cryptography.RandomNumberGenerator source = System.Security.Cryptography.RandomNumberGenerator.Create();
            
            /// <summary>
            /// Keeps the top 53 of 64 random bits and divides by 2^53, giving a value in [0, 1)
            /// that a double holds exactly. For example, all 64 bits set gives (2^53 - 1) / 2^53.
            /// </summary>
            protected override double Sample() {
                byte[] buffer = new byte[8];
                this.source.GetBytes(buffer);
                return ((System.BitConverter.ToUInt64(buffer, 0) >> 11) / ((double)(1UL << 53)));
            }
            
            public override int Next() {
                // Because Sample stays below 1, the result stays in [0, int.MaxValue).
                return ((int)(this.Sample() * int.MaxValue));
            }
            
            public override int Next(int minValue, int maxValue) {
                // The span is computed in long so that maxValue - minValue cannot overflow; for
                // example, int.MinValue to int.MaxValue spans 2^32 - 1.
                return ((int)(minValue + ((long)(this.Sample() * ((long)maxValue - minValue)))));
            }
            
            public override void NextBytes(byte[] buffer) {
                this.source.GetBytes(buffer);
            }
        }
        
        internal sealed class ElGamalSentinel {
            
            internal ElGamalSentinel() {
            }
        }
    }

    internal partial class UshortKeyEncryptor : CipherModeTransformBase {
        
        /// <summary>
        /// Uses eight-byte blocks and a 52-entry ushort schedule built by k, and every block goes
        /// through A.
        /// </summary>
        internal UshortKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.ahp = new ushort[52];
            UshortKeyOps.k(key, this.ahp);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            UshortKeyOps.A(tc, this.ahp);
        }
    }

    internal partial class UshortKeyDecryptor : CipherModeDecryptBase {
        
        internal UshortKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.S = new ushort[52];
            // Here the schedule depends on the mode rather than the block call: CFB and OFB get
            // the same k schedule as the encryptor and other modes get l, so FinishBlock can
            // always call A.
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                UshortKeyOps.k(key, this.S);
            }
            else {
                UshortKeyOps.l(key, this.S);
            }
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            UshortKeyOps.A(tc, this.S);
        }
    }

    internal partial class ByteKeyEncryptor : CipherModeTransformBase {
        
        internal ByteKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            // Block8KeyOps.V returns the schedule itself instead of filling a preallocated array.
            this.V = Block8KeyOps.V(key);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            Block8KeyOps.P(tc, this.V);
        }
        
        internal sealed partial class TwofishSentinel {
            
            internal TwofishSentinel() {
            }
        }
    }

    internal partial class ByteKeyDecryptor : CipherModeDecryptBase {
        
        internal ByteKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding, int feedbackSize) : 
                base(iv, 8, 8, mode, padding, feedbackSize) {
            this.Y = Block8KeyOps.V(key);
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            if (this.te == System.Security.Cryptography.CipherMode.CFB || this.te == System.Security.Cryptography.CipherMode.OFB) {
                Block8KeyOps.P(tc, this.Y);
                return;
            }
            Block8KeyOps.c(tc, this.Y);
        }
    }

    internal partial class ObjectKeyEncryptor : CipherModeTransformBase {
        
        /// <summary>
        /// The key goes into a SimpleKeyState through P, held inside a KeyHolder, and each block is
        /// handed to ObjectKeyOps.s with that state. The feedback size is fixed at 8.
        /// </summary>
        internal ObjectKeyEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding) : 
                base(iv, 8, 8, mode, padding, 8) {
            this.q = new KeyHolders.KeyHolder();
            this.q.T = new SimpleKeyState();
            this.q.T.P(key);
            tf = true;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            ObjectKeyOps.s(tc, this.q.T);
        }
    }

    internal partial class ObjectKeyDecryptor : CipherModeDecryptBase {
        
        internal ObjectKeyDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding) : 
                base(iv, 8, 8, mode, padding, 8) {
            // The decryptor keeps its SimpleKeyState directly and calls X in every mode, with no
            // CFB/OFB branch.
            this.M = new SimpleKeyState();
            this.M.P(key);
            tf = true;
            qz = true;
            rf = true;
        }
        
        protected override void FinishBlock() {
            ObjectKeyOps.X(tc, this.M);
        }
    }
}
