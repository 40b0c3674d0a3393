/*
 * Builds a cipher transform for a symmetric algorithm chosen by name. The lowercased name picks
 * one concrete algorithm class, and a comma-separated option string tunes it. The key, IV,
 * feedback size, mode and padding are then applied, and an encryptor or decryptor is created. The
 * algorithm and transform fields come from SymmetricProviderBase, and each call replaces both. The
 * XTS tweak and data unit length only apply to the finished transform, so they wait in locals
 * until it exists. An unknown name throws CryptographicException before any option or key is
 * touched.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class CipherNameTransform : SymmetricProviderBase
    {
        public override void InitializeTransform( string algorithmName, byte[] key, byte[] iv, 
            bool decrypt, 
            CipherMode mode, PaddingMode padding, string options)
        {
            // Lowercasing with the invariant culture makes the match case-insensitive without
            // depending on the current culture, so "AES" and "aes" pick the same class.
            string name = algorithmName.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            
            if (name.Equals("aes"))
            {
                algorithm = new AesCore();
            }
            else if (name.Equals("3des") || name.Equals("tripledes"))
            {
                // Reached for either "3des" or "tripledes"; the other two-name branches below work
                // the same way, mapping both spellings to one class.
                algorithm = new TripleDesCore();
            }
            else if (name.Equals("des"))
            {
                algorithm = new DesAlgorithm();
            }
            else if (name.Equals("rc2"))
            {
                algorithm = new Rc2Engine();
            }
            else if (name.Equals("cast5") || name.Equals("cast128"))
            {
                algorithm = new Cast5Algorithm();
            }
            else if (name.Equals("blowfish"))
            {
                algorithm = new BlowfishAlgorithm();
            }
            else if (name.Equals("twofish"))
            {
                algorithm = new TwofishAlgorithm();
            }
            else if (name.Equals("idea"))
            {
                algorithm = new IdeaAlgorithm();
            }
            else if (name.Equals("rc4") || name.Equals("arcfour"))
            {
                algorithm = new KeystreamXor();
            }
            else if (name.Equals("tea"))
            {
                algorithm = new TeaCore();
            }
            else if (name.Equals("xtea") || name.Equals("blocktea"))
            {
                algorithm = new XteaAlgorithm();
            }
            else if (name.Equals("xxtea") || name.Equals("correctedblocktea"))
            {
                algorithm = new XxteaAlgorithm();
            }
            else if (name.Equals("rijndael"))
            {
                algorithm = new RijndaelAlgorithm();
            }
            else if (name.Equals("aes-gcm"))
            {
                algorithm = new GcmMode();
            }
            else if (name.Equals("aes-ccm"))
            {
                algorithm = new CcmFormatter();
            }
            else if (name.Equals("aes-ocb"))
            {
                algorithm = new AesOcbAlgorithm();
            }
            else if (name.Equals("chacha20"))
            {
                // The class created here is one of the two that the ChaChaInitialCounter option
                // later checks for with an is test.
                algorithm = new Rijndael512Cipher();
            }
            else if (name.Equals("chacha20-poly1305"))
            {
                // The other class the ChaChaInitialCounter option checks for; on this one it calls
                // SetTagLength instead.
                algorithm = new AesGcmAlgorithm();
            }
            else if (name.Equals("salsa20"))
            {
                // ChaCha20Algorithm is the class that the Salsa20Algorithm and SalsaRounds options
                // look for below.
                algorithm = new ChaCha20Algorithm();
            }
            else
            {
                // Only this branch rejects a name; the message quotes the caller's spelling, not
                // the lowercased one.
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithmName + "\" not supported.");
            }

            // Zero in these three locals means "not given": each is applied later only when
            // positive, so an option value of zero or less leaves the algorithm or transform
            // default in place.
            int feedbackSize = 0;
            long initialTweak = 0;
            int dataUnitLength = 0;
            // An empty option string skips parsing entirely.
            if (options.Length > 0)
            {
                // Options are comma-separated name=value items, e.g.
                // "BlockSize=128,FeedbackSize=8".
                foreach ( string option in ByteArrayHelper.Split( options, ","))
                {
                    string[] pair = ByteArrayHelper.Split( option, "=");
                    // Items that do not split into exactly two parts, such as one with no '=' or
                    // with two of them, are skipped silently.
                    if (pair.Length == 2)
                    {
                        CipherParameter optionName = new CipherParameter();
                        CipherParameter optionValue = new CipherParameter();
                        optionName.SetText( pair[0]);
                        optionValue.SetText( pair[1]);

                        if (optionName.Matches( "AESXTSInitialTweak"))
                        {
                            initialTweak = optionValue.ToInt64();
                        }
                        else if (optionName.Matches( "AESXTSDataUnitLength"))
                        {
                            dataUnitLength = optionValue.ToInt32();
                        }
                        else if (optionName.Matches( "ChaChaInitialCounter"))
                        {
                            // The same option drives different setters depending on the class that
                            // was created: SetNonce on Rijndael512Cipher and SetTagLength on
                            // AesGcmAlgorithm. For any other algorithm it has no effect.
                            if (algorithm is Rijndael512Cipher)
                            {
                                ((Rijndael512Cipher)algorithm).SetNonce( optionValue.ToInt64());
                            }
                            else if (algorithm is AesGcmAlgorithm)
                            {
                                ((AesGcmAlgorithm)algorithm).SetTagLength( optionValue.ToInt64());
                            }
                        }
                        else if (optionName.Matches( "Salsa20Algorithm"))
                        {
                            // Has no effect unless the algorithm is a ChaCha20Algorithm, which
                            // only the name "salsa20" creates.
                            if (algorithm is ChaCha20Algorithm)
                            {
                                ((ChaCha20Algorithm)algorithm).SetInitialCounter( optionValue.ToInt32());
                            }
                        }
                        else if (optionName.Matches( "SalsaRounds"))
                        {
                            if (algorithm is ChaCha20Algorithm)
                            {
                                ((ChaCha20Algorithm)algorithm).SetRounds( optionValue.ToInt32());
                            }
                        }
                        else if (optionName.Matches( "TeaRounds"))
                        {
                            // TeaRounds calls SetRounds on TeaCore but SetScheduleLength on
                            // XteaAlgorithm.
                            if (algorithm is TeaCore)
                            {
                                ((TeaCore)algorithm).SetRounds( optionValue.ToInt32());
                            }
                            else if (algorithm is XteaAlgorithm)
                            {
                                ((XteaAlgorithm)algorithm).SetScheduleLength( optionValue.ToInt32());
                            }
                        }
                        else if (optionName.Matches( "XTEAAlgorithm"))
                        {
                            if (algorithm is XteaAlgorithm)
                            {
                                ((XteaAlgorithm)algorithm).SetSubrounds( optionValue.ToInt32());
                            }
                        }
                        else if (optionName.Matches( "BlockSize"))
                        {
                            // Applied at once, ahead of the key and IV, unlike FeedbackSize, which
                            // is held back until after them.
                            algorithm.BlockSize = optionValue.ToInt32();
                        }
                        else if (optionName.Matches( "FeedbackSize"))
                        {
                            // Held in the local until the key and IV have been set.
                            feedbackSize = optionValue.ToInt32();
                        }
                    }
                }
            }

            ((SymmetricAlgorithmBase)algorithm).SetKey( key);
            // An empty IV leaves whatever IV the algorithm already has.
            if (iv.Length != 0)
            {
                ((SymmetricAlgorithmBase)algorithm).SetIV( iv);
            }
            if (feedbackSize > 0)
            {
                algorithm.FeedbackSize = feedbackSize;
            }
            // CipherMode and PaddingMode values start at 1, so a zero passed in for either keeps
            // the algorithm's default.
            if (mode > 0)
            {
                algorithm.Mode = mode;
            }
            if (padding > 0)
            {
                algorithm.Padding = padding;
            }

            isDecryptor = decrypt;
            if (isDecryptor)
            {
                transform = algorithm.CreateDecryptor();
            }
            else
            {
                transform = algorithm.CreateEncryptor();
            }

            // XTS settings belong to the transform, not the algorithm, so they can only be applied
            // after CreateEncryptor or CreateDecryptor. For any other transform type they are
            // dropped.
            if (transform is XtsTransform)
            {
                // E.g. AESXTSInitialTweak=5 makes the transform start at sector number 5, while a
                // missing or zero value keeps its own starting sector.
                if (initialTweak > 0)
                {
                    ((XtsTransform)transform).SetSectorNumber( initialTweak);
                }
                if (dataUnitLength > 0)
                {
                    ((XtsTransform)transform).SetSectorSize( dataUnitLength);
                }
            }
        }
    }
}
