/*
 * Picks a symmetric algorithm from a name, mode, padding and option string, configures it, and
 * stores an encryptor or decryptor in the inherited transform field. AES and Triple DES switch
 * between CNG-backed classes and other providers by platform, mode and padding, and AES-GCM is
 * offered only on Windows. Options can override block and feedback size and carry AESXTS tweak
 * settings. Those settings reach the created transform when it is a CipherTransform.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal class SymmetricCipherFactory : SystemCipherTransform {

        /// <summary>
        /// options must be non-null, since Contains and Length are called on it.
        /// </summary>
        public override void InitializeTransform(string algorithmName, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string options) {
            algorithm = null;
            string name = algorithmName.ToLower();
            if (name.Equals("aes")) {
                // On Windows, CngAesCbc is used when no AES provider type is set. It is also used
                // for CFB without the "FeedbackSize=8" text, for CFB with that text and
                // PaddingMode.None, for the numeric modes 6 or 7, and for Zeros padding. Otherwise
                // aesProviderType is instantiated.
                if (ConfigurableProvider.IsWindows() && (aesProviderType == null ||
                    (CipherMode.CFB == mode && !options.Contains("FeedbackSize=8") ||
                    CipherMode.CFB == mode && options.Contains("FeedbackSize=8") && PaddingMode.None == padding ||
                    6 == (int)mode ||
                    7 == (int)mode ||
                    PaddingMode.Zeros == padding))) {
                    algorithm = new CngAesCbc();
                } else {
                    algorithm = (SymmetricAlgorithm)Activator.CreateInstance(aesProviderType);
                }
            } else if (name.Equals("3des") || name.Equals("tripledes")) {
                // Uses CngTripleDes on Windows under the same CFB and Zeros-padding conditions as
                // AES, and TripleDESCryptoServiceProvider otherwise.
                if (ConfigurableProvider.IsWindows() && ((CipherMode.CFB == mode && !options.Contains("FeedbackSize=8")) ||
                    (CipherMode.CFB == mode && options.Contains("FeedbackSize=8") && PaddingMode.None == padding) ||
                    PaddingMode.Zeros == padding)) {
                    algorithm = new CngTripleDes();
                } else {
                    algorithm = new TripleDESCryptoServiceProvider();
                }
            } else if (name.Equals("aes-gcm") && ConfigurableProvider.IsWindows()) {
                algorithm = new CngAesGcm();
            }
            if (algorithm == null) {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
            }
            long initialTweak = 0L;
            int dataUnitLength = 0;
            if (options.Length > 0) {
                // Options are comma-separated name=value pairs, e.g.
                // "BlockSize=128,FeedbackSize=8"; entries that don't split into exactly two parts
                // and unrecognised names are ignored.
                foreach (string option in ByteArrayHelper.Split(options, ",")) {
                    string[] pair = ByteArrayHelper.Split(option, "=");
                    if (pair.Length == 2) {
                        CipherParameter optionName = new CipherParameter();
                        CipherParameter optionValue = new CipherParameter();
                        optionName.Parse(pair[0]);
                        optionValue.Parse(pair[1]);
                        if (optionName.Matches("AESXTSInitialTweak")) {
                            initialTweak = optionValue.ToInt64();
                        } else if (optionName.Matches("AESXTSDataUnitLength")) {
                            dataUnitLength = optionValue.ToInt32();
                        } else if (optionName.Matches("BlockSize")) {
                            algorithm.BlockSize = optionValue.ToInt32();
                        } else if (optionName.Matches("FeedbackSize")) {
                            algorithm.FeedbackSize = optionValue.ToInt32();
                        }
                    }
                }
            }
            // Options are applied before the key and IV, so a BlockSize option changes the IV
            // length the algorithm expects; an empty IV leaves the algorithm's own IV in place.
            if (algorithm is SymmetricAlgorithmBase customAlgorithm) {
                customAlgorithm.SetKey(key);
                if (iv.Length != 0) {
                    customAlgorithm.SetIV(iv);
                }
            } else {
                algorithm.Key = key;
                if (iv.Length != 0) {
                    algorithm.IV = iv;
                }
            }
            // A value of 0 or less keeps the algorithm's default mode or padding.
            if ((int)mode > 0) {
                algorithm.Mode = mode;
            }
            if ((int)padding > 0) {
                algorithm.Padding = padding;
            }
            isDecryptor = decrypt;
            if (decrypt) {
                transform = algorithm.CreateDecryptor();
            } else {
                transform = algorithm.CreateEncryptor();
            }
            // Passes the tweak and data unit length only to CipherTransform instances, and only
            // when they are positive.
            if (transform is CipherTransform cipherTransform) {
                if (initialTweak > 0L) {
                    cipherTransform.SetInitialTweak(initialTweak);
                }
                if (dataUnitLength > 0) {
                    cipherTransform.SetDataUnitLength(dataUnitLength);
                }
            }
        }
    }
}
