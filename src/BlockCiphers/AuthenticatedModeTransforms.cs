/*
 * Authenticated encryption and decryption of a whole message, driven by GcmEngine. Each transform
 * builds a key schedule into its engine state with WideBlockCore.Setup and keeps the nonce, the
 * AAD and a tag size in bits. Data reaches the engine through CryptBuffer, which resets and
 * initialises the engine only when its BlockState is not 2. TransformFinalBlock copies the
 * requested slice, runs it through CryptBuffer and then asks the engine for a tag with GCMDec. The
 * encrypt side stores that tag for GetTag; the decrypt side compares it with the tag given up
 * front and throws CbfsException 2001 on any mismatch.
 */
namespace BlockCiphers
{
    using System;
    using System.Security.Cryptography;

    internal partial class AuthenticatedModeTransforms : CipherWrapperBase
    {
        internal partial class AuthenticatedEncryptTransform : CipherModeTransformBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            /// <summary>
            /// WideBlockCore.Setup writes its schedule into the state's 64-word IV array, and its
            /// return value goes to INr; the second array Setup fills is dropped. iSize ends up as
            /// bsize, because the earlier 0x60 is overwritten. bsize is a bit count: 128 gives a
            /// 16-byte tag in EncryptWithTag.
            /// </summary>
            internal AuthenticatedEncryptTransform(byte[] key, byte[] iv, byte[] aad, int bsize, int tagBytesSize) : base(iv, 0x10, 0x10, CipherMode.CBC, PaddingMode.None, tagBytesSize)
            {
                this.AESData = new GcmStateHolder();
                GcmState lo = new GcmState();
                this.AESData.m = lo;
                this.iSize = 0x60;
                base.Initialized = true;
                base.KsInitialized = true;
                base.Encrypting = true;
                this.AESData.m.IV = new uint[0x40];
                this.iv = iv;
                this.aad = aad;
                this.iSize = bsize;
                this.AESData.m.INr = WideBlockCore.Setup(key, 0, key.Length, this.AESData.m.IV, new uint[0x40]);
            }

            /// <summary>
            /// Only replaces the stored nonce, AAD and tag bit size. CryptBuffer reads them only on
            /// its reset path, so they take effect the next time BlockState is not 2.
            /// </summary>
            public override void SetIv(byte[] nonce, byte[] aad, int bsize)
            {
                this.iv = nonce;
                this.aad = aad;
                this.iSize = bsize;
            }

            /// <summary>
            /// Buff can be any length here, because ProcessSingleBlock in the base resizes Buff to
            /// the input length before calling this hook, so the whole message goes to the engine
            /// in one call.
            /// </summary>
            protected override void EncryptBlock()
            {
                this.Buff = this.CryptBuffer(this.Buff);
            }

            /// <summary>
            /// When BlockState is not 2, the engine is reset, keyed with the stored nonce and given
            /// the AAD before any data. When it is 2, those steps are skipped and encryption
            /// continues from the engine's current state. The output is a new array of the same
            /// length as the input.
            /// </summary>
            protected byte[] CryptBuffer(byte[] inputBuffer)
            {
                if (this.AESData.m.BlockState != 2)
                {
                    GcmEngine.GCMReset(this.AESData.m);
                    GcmEngine.GCMSetKey(this.AESData.m, this.iv);
                    GcmEngine.GCMStartAEAD(this.AESData.m, this.aad);
                }
                byte[] outputBuffer = new byte[inputBuffer.Length];
                GcmEngine.GCMEncDec(this.AESData.m, inputBuffer, outputBuffer, true);
                return outputBuffer;
            }

            /// <summary>
            /// Only inputCount bytes from inputOffset are copied, so the engine never sees bytes
            /// outside the slice. GCMDec must run after CryptBuffer, because the tag covers the
            /// data already processed. The tag length is iSize / 8: 96 bits gives 12 bytes.
            /// </summary>
            protected byte[] EncryptWithTag(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                if ((inputOffset + inputCount) > inputBuffer.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }
                byte[] outputBuffer = new byte[inputCount];
                byte[] destinationArray = new byte[inputCount];
                Array.Copy(inputBuffer, inputOffset, destinationArray, 0, inputCount);
                outputBuffer = this.CryptBuffer(destinationArray);
                byte[] tag = new byte[this.iSize / 8];
                GcmEngine.GCMDec(this.AESData.m, tag);
                this.AESData.m.Tag = tag;
                return outputBuffer;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.EncryptWithTag(inputBuffer, inputOffset, inputCount);
            }

            /// <summary>
            /// Returns the tag stored by the most recent EncryptWithTag call.
            /// </summary>
            public byte[] GetTag()
            {
                return this.AESData.m.Tag;
            }

            public void SetTag(byte[] value)
            {
            }
        }

        internal partial class AuthenticatedDecryptTransform : CipherModeDecryptBase, IAuthenticatedTransform, ICryptoTransform, IDisposable
        {
            /// <summary>
            /// This follows the same schedule setup as the encrypt side, but into nm. Two different
            /// INr fields are involved: nm.INr takes Setup's result, while AESData.INr ends as
            /// bSize, the tag size in bits, after its initial 0x60 is overwritten. AESData.IV holds
            /// the nonce and AESData.Tag holds the expected tag.
            /// </summary>
            internal AuthenticatedDecryptTransform(byte[] key, byte[] iv, byte[] aad, byte[] tag, int bSize, int tagBytesSize) : base(iv, 0x10, 0x10, CipherMode.CBC, PaddingMode.None, tagBytesSize)
            {
                this.AESData.nm = new GcmState();
                this.AESData.INr = 0x60;
                base.Initialized = true;
                base.KsInitialized = true;
                base.Encrypting = true;
                this.AESData.nm.IV = new uint[0x40];
                byte[] destinationArray = iv;
                this.AESData.IV = destinationArray;
                this.aad = aad;
                byte[] buffer2 = tag;
                this.AESData.Tag = buffer2;
                int num = bSize;
                this.AESData.INr = num;
                this.AESData.nm.INr = WideBlockCore.Setup(key, 0, key.Length, this.AESData.nm.IV, new uint[0x40]);
            }

            /// <summary>
            /// Replaces the nonce, AAD, expected tag and tag bit size. The engine only uses the new
            /// nonce and AAD the next time CryptBuffer takes its reset path.
            /// </summary>
            public override void SetIvAndCounter(byte[] nonce, byte[] aad, byte[] tag, int bsize)
            {
                byte[] buffer = nonce;
                this.AESData.IV = buffer;
                this.aad = aad;
                byte[] buffer2 = tag;
                this.AESData.Tag = buffer2;
                int num = bsize;
                this.AESData.INr = num;
            }

            protected override void DecryptBlock()
            {
                this.Buff = this.CryptBuffer(this.Buff);
            }

            /// <summary>
            /// Uses the same lazy reset-and-initialise rule as the encrypt side, taking the nonce
            /// from AESData.IV. The result is a new array of the input's length.
            /// </summary>
            protected byte[] CryptBuffer(byte[] inputBuffer)
            {
                if (this.AESData.nm.BlockState != 2)
                {
                    GcmEngine.GCMReset(this.AESData.nm);
                    GcmEngine.GCMSetKey(this.AESData.nm, this.AESData.IV);
                    GcmEngine.GCMStartAEAD(this.AESData.nm, this.aad);
                }
                byte[] outputBuffer = new byte[inputBuffer.Length];
                GcmEngine.GCMEncDec(this.AESData.nm, outputBuffer, inputBuffer, false);
                return outputBuffer;
            }

            /// <summary>
            /// The tag checks run before any decryption. A non-zero bit size needs a non-empty tag,
            /// and the bit size / 8 must equal the tag length: 128 bits needs 16 bytes. A length
            /// mismatch and a failed comparison throw the same code 2001 with the same message. The
            /// decrypted bytes are returned only after the computed tag matches; otherwise they are
            /// discarded.
            /// </summary>
            protected byte[] DecryptAndVerifyTag(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                if ((inputOffset + inputCount) > inputBuffer.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }
                if ((this.AESData.Tag.Length <= 0) && (this.AESData.INr != 0))
                {
                    throw new CbfsException("Tag must be specified.");
                }
                string str = "Failed to decrypt: invalid cipher/tag.";
                if ((this.AESData.INr / 8) != this.AESData.Tag.Length)
                {
                    throw new CbfsException(2001, str);
                }
                byte[] buffer2 = new byte[inputCount];
                byte[] destinationArray = new byte[inputCount];
                Array.Copy(inputBuffer, inputOffset, destinationArray, 0, inputCount);
                buffer2 = this.CryptBuffer(destinationArray);
                byte[] buffer3 = new byte[this.AESData.Tag.Length];
                GcmEngine.GCMDec(this.AESData.nm, buffer3);
                // The computed tag is sized from the expected tag, so TagsEqual compares arrays of
                // equal length here.
                if (!TagsEqual(buffer3, this.AESData.Tag))
                {
                    throw new CbfsException(2001, str);
                }
                return buffer2;
            }

            /// <summary>
            /// Does not stop at the first differing byte. The length difference is folded in first,
            /// then every byte pair up to the shorter length is XORed into diff, so the result is
            /// true only when the lengths and all bytes match. For example, 16 versus 12 bytes
            /// makes diff non-zero before any byte is read.
            /// </summary>
            private static bool TagsEqual(byte[] computed, byte[] expected)
            {
                int diff = computed.Length ^ expected.Length;
                for (int i = 0; (i < computed.Length) && (i < expected.Length); i++)
                {
                    diff |= computed[i] ^ expected[i];
                }
                return diff == 0;
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                return this.DecryptAndVerifyTag(inputBuffer, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return this.AESData.Tag;
            }

            public void SetTag(byte[] value)
            {
                byte[] buffer = value;
                this.AESData.Tag = buffer;
            }
        }
    }
}
