using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Creates AES through a platform provider loaded by type name; only "aes" is accepted.
    /// </summary>
    internal class SystemCipherTransform : SymmetricProviderBase
    {
        protected static readonly Type aesProviderType = Type.GetType(
            "System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        private static readonly Type rijndaelType = Type.GetType(
            "System.Security.Cryptography.RijndaelManaged, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        public override void InitializeTransform( string algorithm, byte[] key, byte[] iv, 
            bool decrypt, 
            CipherMode mode, PaddingMode padding, string options)
        {
            if (algorithm.ToLower().Equals("aes"))
            {
                // The AES provider is tried first, then Rijndael; if both fail to resolve, an
                // exception is thrown.
                if (aesProviderType != null || rijndaelType != null)
                {
                    if (aesProviderType != null)
                    {
                        _mnc = (SymmetricAlgorithm) Activator.CreateInstance(aesProviderType);
                    }
                    else if (rijndaelType != null)
                    {
                        SymmetricAlgorithm rijndael = (SymmetricAlgorithm) Activator.CreateInstance(rijndaelType);
                        // Rijndael allows other block sizes, so 128 is fixed to match AES;
                        // feedback is set to match.
                        rijndael.BlockSize = 128;
                        rijndael.FeedbackSize = 128;
                        _mnc = rijndael;
                    }
                }
                else
                {
                    throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
                }
            }
            else
            {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
            }

            if (options.Length > 0)
            {
                foreach (string option in ByteArrayHelper._BXc( options, ","))
                {
                    string[] pair = ByteArrayHelper._BXc( option, "=");
                    if (pair.Length == 2)
                    {
                        CipherParameter optionName = new CipherParameter();
                        CipherParameter optionValue = new CipherParameter();
                        optionName._kt( pair[0]);
                        optionValue._kt( pair[1]);

                        if (optionName._bPC( "BlockSize"))
                        {
                            _mnc.BlockSize = optionValue._j3b();
                        }
                        else if (optionName._bPC( "FeedbackSize"))
                        {
                            _mnc.FeedbackSize = optionValue._j3b();
                        }
                    }
                }
            }

            // Assigned directly, not cloned, unlike SymmetricAlgorithmBase.SetKey.
            _mnc.Key = key;
            if (iv.Length != 0)
            {
                _mnc.IV = iv;
            }
            if (mode > 0)
            {
                _mnc.Mode = mode;
            }
            if (padding > 0)
            {
                _mnc.Padding = padding;
            }

            _o3 = decrypt;
            if (decrypt)
            {
                _K4b = _mnc.CreateDecryptor();
            }
            else
            {
                _K4b = _mnc.CreateEncryptor();
            }
        }
    }
}
