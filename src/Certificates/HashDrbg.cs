/*
 * Generates random bytes with a hash-based deterministic generator behind the
 * RandomNumberGenerator API. Its state is a value and a constant of seedLength bits, plus a reseed
 * counter. The first non-empty request draws entropy from RandomSource and derives the state from
 * entropy, nonce and personalization. Each request may reseed and may mix additional input into
 * value; it then emits hashes of successive increments of value and advances value by a hash, the
 * constant and the counter. Failures surface as CngException.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Certificates {

    internal class HashDrbg : RandomNumberGenerator {
        private RandomSource entropySource;
        private HashAlgorithm hash;
        /// <summary>
        /// seedLength is in bits, 440 or 888, and fixes the length of value and constant at 55 or
        /// 111 bytes.
        /// </summary>
        private int seedLength;
        private int entropyLength;
        private byte[] nonce;
        private byte[] personalization;
        private bool predictionResistance;
        /// <summary>
        /// zeroByte and oneByte are the one-byte prefixes for deriving constant and for reseeding;
        /// oneByte is also the increment HashGen adds.
        /// </summary>
        private static byte[] zeroByte = new byte[1];
        private static byte[] oneByte = new byte[] {
            1
        };
        private byte[] value;
        private byte[] constant;
        /// <summary>
        /// Counts Generate calls since the last instantiate or reseed; UpdateState sets it back to
        /// 1.
        /// </summary>
        private long reseedCounter;

        public HashDrbg() {
            hash = CryptoCompat.CreateHashAlgorithm("sha256");
            seedLength = 440;
            entropyLength = 32;
            nonce = null;
            personalization = null;
            predictionResistance = false;
            reseedCounter = 0L;
        }

        public HashDrbg(string hashName, byte[] nonce, byte[] personalization, int securityStrength, bool predictionResistance) {
            string name = hashName.ToLower(CultureInfo.InvariantCulture);
            hash = CryptoCompat.CreateHashAlgorithm(name);
            this.nonce = nonce;
            this.personalization = personalization;
            // Rounds the strength up to bytes, e.g. 256 gives 32 and 112 gives 14.
            entropyLength = (securityStrength + 7) / 8;
            this.predictionResistance = predictionResistance;
            reseedCounter = 0L;
            if (name.Equals("sha1") || name.Equals("sha224") || name.Equals("sha256") || name.Equals("sha512/224") || name.Equals("sha512/256")) {
                seedLength = 440;
                return;
            }
            if (name.Equals("sha384") || name.Equals("sha512")) {
                seedLength = 888;
                return;
            }
            throw new CryptographicException("Could not create Hash_DRBG: \"" + hashName + "\" not supported.");
        }

        /// <summary>
        /// Calls GetBytes, then replaces each zero byte with newly generated non-zero bytes.
        /// </summary>
        public override void GetNonZeroBytes(byte[] data) {
            GetBytes(data);
            byte[] single = new byte[1];
            // Redraws each zero byte one byte at a time, and every redraw is a full Generate that
            // advances the state.
            for (int i = 0; i < data.Length; i++) {
                while (data[i] == 0) {
                    GetBytes(single);
                    data[i] = single[0];
                }
            }
        }

        public override void GetBytes(byte[] data) {
            GenerateBytes(data, null);
        }

        public void GenerateBytes(byte[] output, byte[] additionalInput) {
            // An empty output returns without instantiating, so the entropy source is created on
            // the first non-empty request.
            if (output.Length != 0) {
                try {
                    if (entropySource == null) {
                        Instantiate();
                    }
                    Generate(output, additionalInput);
                } catch (Exception ex) {
                    throw new CngException(ex.Message);
                }
            }
        }

        private void Instantiate() {
            entropySource = new RandomSource();
            byte[] entropy = GetEntropy();
            // Derives the initial state from entropy, nonce and personalization in that order;
            // HashDerive skips a null nonce or personalization.
            UpdateState(entropy, nonce, personalization, null);
        }

        private void Reseed(byte[] additionalInput) {
            byte[] entropy = GetEntropy();
            // Reseeding derives from 0x01, the current value, fresh entropy and the additional
            // input.
            UpdateState(oneByte, value, entropy, additionalInput);
        }

        private void Generate(byte[] output, byte[] additionalInput) {
            // Caps one request at 524288 bits, i.e. 65536 bytes.
            if (output.Length * 8 > 524288) {
                throw new CryptographicException("Invalid data length");
            }
            // Reseeds on every request when prediction resistance is on, otherwise once the
            // counter exceeds 2^48.
            if (reseedCounter > 281474976710656L || predictionResistance) {
                Reseed(additionalInput);
            }
            byte[] prefix = new byte[1];
            // With additional input, value += hash(0x02 || value || additionalInput) before any
            // output is produced.
            if (additionalInput != null) {
                prefix[0] = 2;
                hash.Initialize();
                hash.TransformBlock(prefix, 0, 1, null, 0);
                hash.TransformBlock(value, 0, value.Length, null, 0);
                hash.TransformFinalBlock(additionalInput, 0, additionalInput.Length);
                CryptoCompat.GetHashValue(hash);
                AddTo(value, CryptoCompat.GetHashValue(hash));
            }
            HashGen(output);
            // After output, value += hash(0x03 || value) + constant + counter, each addition mod
            // 2^seedLength, so the next request starts from a new state.
            prefix[0] = 3;
            hash.Initialize();
            hash.TransformBlock(prefix, 0, 1, null, 0);
            hash.TransformFinalBlock(value, 0, value.Length);
            // Only the low 32 bits of the counter are added, big-endian, and it is the value from
            // before the increment.
            byte[] counterBytes = new byte[] {
                (byte)(reseedCounter >> 24),
                (byte)(reseedCounter >> 16),
                (byte)(reseedCounter >> 8),
                (byte)reseedCounter
            };
            AddTo(value, CryptoCompat.GetHashValue(hash));
            AddTo(value, constant);
            AddTo(value, counterBytes);
            reseedCounter++;
        }

        /// <summary>
        /// Recomputes value and constant; constant depends on the new value through the 0x00
        /// prefix.
        /// </summary>
        private void UpdateState(byte[] input1, byte[] input2, byte[] input3, byte[] input4) {
            value = HashDerive(input1, input2, input3, input4);
            constant = HashDerive(zeroByte, value, null, null);
            reseedCounter = 1L;
        }

        private byte[] GetEntropy() {
            byte[] entropy = new byte[entropyLength];
            entropySource.NextBytes(entropy);
            return entropy;
        }

        /// <summary>
        /// Hashes a copy of value, then that copy plus 1, and so on, concatenating digests; value
        /// itself is untouched. With a 32-byte hash and 40 requested bytes, the loop runs i = 0, 1,
        /// 2 and copies 32, 8 and 0 bytes.
        /// </summary>
        private void HashGen(byte[] output) {
            int length = output.Length;
            int hashLength = CryptoCompat.GetHashSize(hash) / 8;
            byte[] data = new byte[value.Length];
            Array.Copy(value, 0, data, 0, value.Length);
            hash.Initialize();
            int offset = 0;
            int i = 0;
            while (i <= (length + hashLength - 1) / hashLength) {
                int count = ((hashLength + offset > length) ? (length - offset) : hashLength);
                Array.Copy(hash.ComputeHash(data), 0, output, offset, count);
                offset += count;
                AddTo(data, oneByte);
                i++;
            }
        }

        private byte[] HashDerive(byte[] input1, byte[] input2, byte[] input3, byte[] input4) {
            byte counter = 1;
            int hashLength = CryptoCompat.GetHashSize(hash) / 8;
            // Rounds the output up to whole hashes, e.g. 440 bits with SHA-256 is 55 bytes, taken
            // as 32 + 23 from 2 hashes.
            int iterations = (seedLength / 8 + hashLength - 1) / hashLength;
            int offset = 0;
            // Each round hashes a 5-byte header (the round counter, then seedLength in bits,
            // big-endian), followed by the non-null inputs.
            byte[] header = new byte[5];
            byte[] result = new byte[seedLength / 8];
            for (int i = 1; i <= iterations; i++) {
                header[0] = counter;
                header[1] = (byte)(seedLength >> 24);
                header[2] = (byte)(seedLength >> 16);
                header[3] = (byte)(seedLength >> 8);
                header[4] = (byte)seedLength;
                hash.Initialize();
                hash.TransformBlock(header, 0, 5, null, 0);
                if (input1 != null) {
                    hash.TransformBlock(input1, 0, input1.Length, null, 0);
                }
                if (input2 != null) {
                    hash.TransformBlock(input2, 0, input2.Length, null, 0);
                }
                if (input3 != null) {
                    hash.TransformBlock(input3, 0, input3.Length, null, 0);
                }
                if (input4 != null) {
                    hash.TransformBlock(input4, 0, input4.Length, null, 0);
                }
                int count = ((hashLength + offset > result.Length) ? (result.Length - offset) : hashLength);
                hash.TransformFinalBlock(ConfigurableProvider.EmptyBytes, 0, 0);
                Array.Copy(CryptoCompat.GetHashValue(hash), 0, result, offset, count);
                offset += count;
                counter++;
            }
            return result;
        }

        /// <summary>
        /// Adds addend into target as big-endian numbers aligned at the low-order end, rippling the
        /// carry upward and dropping it past the top byte, e.g. {0x00, 0xFF} plus {0x01} gives
        /// {0x01, 0x00}; addend must not be longer than target.
        /// </summary>
        private void AddTo(byte[] target, byte[] addend) {
            int carry = 0;
            for (int i = 1; i <= addend.Length; i++) {
                int sum = (target[target.Length - i] & 0xFF) + (addend[addend.Length - i] & 0xFF) + carry;
                carry = ((sum > 255) ? 1 : 0);
                target[target.Length - i] = (byte)sum;
            }
            for (int i = addend.Length + 1; i <= target.Length; i++) {
                int sum = (target[target.Length - i] & 0xFF) + carry;
                carry = ((sum > 255) ? 1 : 0);
                target[target.Length - i] = (byte)sum;
            }
        }
    }
}
