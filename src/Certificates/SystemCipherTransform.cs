/*
 * Creates an AES encryptor or decryptor from the platform's own classes: the AES provider from
 * System.Core when it loads, otherwise RijndaelManaged set to a 128-bit block. Only the name "aes"
 * is accepted. The option string may override BlockSize and FeedbackSize; then the key, IV, mode
 * and padding are applied and the transform is created.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class SystemCipherTransform : SymmetricProviderBase
    {
        /// <summary>
        /// Both provider types are looked up by assembly-qualified name. Type.GetType yields null
        /// when a type cannot be loaded, and the null checks below rely on that.
        /// </summary>
        protected static readonly Type aesProviderType = Type.GetType(
            "System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        private static readonly Type rijndaelType = Type.GetType(
            "System.Security.Cryptography.RijndaelManaged, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        public override void InitializeTransform( string algorithmName, byte[] key, byte[] iv, 
            bool decrypt, 
            CipherMode mode, PaddingMode padding, string options)
        {
            if (algorithmName.ToLower().Equals("aes"))
            {
                if (aesProviderType != null || rijndaelType != null)
                {
                    if (aesProviderType != null)
                    {
                        algorithm = (SymmetricAlgorithm) Activator.CreateInstance(aesProviderType);
                    }
                    else if (rijndaelType != null)
                    {
                        SymmetricAlgorithm rijndael = (SymmetricAlgorithm) Activator.CreateInstance(rijndaelType);
                        // Rijndael's block size can vary, so it is set to 128 bits to match AES,
                        // and the feedback size is set to the same value.
                        rijndael.BlockSize = 128;
                        rijndael.FeedbackSize = 128;
                        algorithm = rijndael;
                    }
                }
                else
                {
                    throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
                }
            }
            else
            {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
            }

            // Uses the same comma-separated name=value syntax as CipherNameTransform, but only
            // BlockSize and FeedbackSize are recognized. Both are applied at once, before the key.
            if (options.Length > 0)
            {
                foreach (string option in ByteArrayHelper.Split( options, ","))
                {
                    string[] pair = ByteArrayHelper.Split( option, "=");
                    if (pair.Length == 2)
                    {
                        CipherParameter optionName = new CipherParameter();
                        CipherParameter optionValue = new CipherParameter();
                        optionName.SetText( pair[0]);
                        optionValue.SetText( pair[1]);

                        if (optionName.Matches( "BlockSize"))
                        {
                            algorithm.BlockSize = optionValue.ToInt32();
                        }
                        else if (optionName.Matches( "FeedbackSize"))
                        {
                            algorithm.FeedbackSize = optionValue.ToInt32();
                        }
                    }
                }
            }

            // The key goes straight to the property. An empty IV keeps the provider's current IV,
            // and a zero mode or padding keeps its default, since both enums start at 1.
            algorithm.Key = key;
            if (iv.Length != 0)
            {
                algorithm.IV = iv;
            }
            if (mode > 0)
            {
                algorithm.Mode = mode;
            }
            if (padding > 0)
            {
                algorithm.Padding = padding;
            }

            isDecryptor = decrypt;
            if (decrypt)
            {
                transform = algorithm.CreateDecryptor();
            }
            else
            {
                transform = algorithm.CreateEncryptor();
            }
        }
    }
}
