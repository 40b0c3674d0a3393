/*
 * Implements AES-based authenticated encryption modes and a sector-oriented XTS transform with
 * ciphertext stealing. Each AeadAlgorithm subclass here fixes legal key and tag sizes, generates
 * random keys and nonces, and passes key, nonce, associated data and tag size (plus the expected
 * tag when decrypting) to its encryptor or decryptor. The CCM transforms buffer the whole message
 * and do all work in TransformFinalBlock through CcmFormatter.ProcessCcm. ProcessCcm combines
 * counter-mode encryption with a CBC-MAC built by ComputeCbcMac over a shared CcmState. The
 * decryptors recompute the tag and throw instead of returning data when it differs from the
 * supplied one. XtsTransform carries a running tweak and sector number from one call to the next.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Certificates
{
    /// <summary>
    /// CCM parameters and transform factory; the value from GetTagSize reaches the transforms as
    /// tagBits and is divided by 8 there to give the tag length in bytes.
    /// </summary>
    internal class CcmAlgorithm : AeadAlgorithm
    {
        public CcmAlgorithm()
        {
            LegalBlockSizesValue = new KeySizes[1] { new KeySizes(128, 128, 0) };
            // Key sizes run from 128 to 256 bits in steps of 64, so 128, 192 or 256; tags may be 8
            // to 128 bits in whole bytes.
            LegalKeySizesValue = new KeySizes[1] { new KeySizes(128, 256, 64) };
            LegalTagSizesValue = new KeySizes[1] { new KeySizes(8, 128, 8) };
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            // Default tag is 128 bits, which the transforms turn into a 16-byte tag.
            SetTagSizeBits(128);
        }

        public override IAeadTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        {
            return new CcmEncryptor(key, nonce, associatedData, GetTagSize(), FeedbackSizeValue);
        }

        public override IAeadTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        {
            return new CcmDecryptor(key, nonce, associatedData, tag, GetTagSize(), FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // An 11-byte nonce lies inside the 7 to 13 bytes ProcessCcm accepts and leaves 15 - 11
            // = 4 bytes for the message length.
            SetIV(CryptoCompat.GenerateRandomBytes(11));
        }

        /// <summary>
        /// Per-transform parameters handed to ProcessCcm; Tag receives the computed tag when
        /// encrypting and holds the expected tag when decrypting.
        /// </summary>
        internal class CcmState
        {
            public byte[] Key;

            public byte[] Nonce;

            public byte[] AssociatedData;

            public byte[] Tag;

            /// <summary>
            /// Tag length in bytes; the transform constructors overwrite this default with tagBits
            /// / 8.
            /// </summary>
            public int TagSize = 12;
        }

        /// <summary>
        /// Collects every input byte and produces nothing until TransformFinalBlock, because
        /// TransformDirect only appends to the buffer and never writes to output.
        /// </summary>
        internal class CcmEncryptor : BlockCipherTransform, IAeadTransform, ICryptoTransform, IDisposable
        {
            private ByteBuffer data = new ByteBuffer();

            private CcmState state = new CcmState();

            internal CcmEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagBits, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                state.Nonce = nonce;
                state.Key = key;
                state.AssociatedData = associatedData;
                state.TagSize = tagBits / 8;
            }

            /// <summary>
            /// No per-block work; the whole message is processed in the final call.
            /// </summary>
            protected override void TransformCurrentBlock()
            {
            }

            public byte[] GetTag()
            {
                return state.Tag;
            }

            public void SetTag(byte[] tag)
            {
                state.Tag = tag;
            }

            protected override void TransformDirect(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
            {
                data.AppendRange(input, inputOffset, inputCount);
            }

            /// <summary>
            /// The returned ciphertext is as long as all input passed to this transform since the
            /// last final call; the tag is left in state.Tag for GetTag.
            /// </summary>
            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
            {
                data.AppendRange(input, inputOffset, inputCount);
                state.Tag = new byte[state.TagSize];
                ByteBuffer message = data;
                // Swapping in a fresh buffer before processing leaves the transform ready to
                // collect the next message.
                data = new ByteBuffer();
                // ProcessCcm rewrites the first GetLength() bytes of the backing array in place,
                // and the result is then read back with ToArray.
                CcmFormatter.ProcessCcm(state, message.GetBuffer(), 0, message.GetLength(), true);
                return message.ToArray();
            }
        }

        /// <summary>
        /// Buffers ciphertext like the encryptor; the expected tag comes from the constructor or
        /// SetTag, and ProcessCcm throws a CryptographicException on a mismatch, so no plaintext is
        /// returned for a bad tag.
        /// </summary>
        internal class CcmDecryptor : CipherModeTransform, IAeadTransform, ICryptoTransform, IDisposable
        {
            private ByteBuffer data = new ByteBuffer();

            private CcmState state = new CcmState();

            internal CcmDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                state.Nonce = nonce;
                state.Key = key;
                state.AssociatedData = associatedData;
                state.TagSize = tagBits / 8;
                state.Tag = tag;
            }

            protected override void TransformCurrentBlock()
            {
            }

            public byte[] GetTag()
            {
                return state.Tag;
            }

            public void SetTag(byte[] tag)
            {
                state.Tag = tag;
            }

            protected override void TransformDirect(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
            {
                data.AppendRange(input, inputOffset, inputCount);
            }

            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
            {
                data.AppendRange(input, inputOffset, inputCount);
                ByteBuffer message = data;
                data = new ByteBuffer();
                // With encrypt set to false, ProcessCcm decrypts in place and then checks the MAC
                // over the recovered plaintext.
                CcmFormatter.ProcessCcm(state, message.GetBuffer(), 0, message.GetLength(), false);
                return message.ToArray();
            }
        }
    }
    /// <summary>
    /// Transforms that run GcmMode helpers over a DigestState; the AES key schedule is expanded
    /// once in each constructor, and ProcessAad or ResetState swap nonce, associated data and tag
    /// size without expanding the key again.
    /// </summary>
    internal class CbcMacAlgorithm : AeadAlgorithm
    {
        internal class CbcMacEncryptor : BlockCipherTransform, IAeadTransform, ICryptoTransform, IDisposable
        {
            private byte[] nonce;

            private byte[] associatedData;

            private DigestState state = new DigestState();

            private int tagBits = 96;

            internal CbcMacEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagBits, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                state.schedule = new uint[64];
                this.nonce = nonce;
                this.associatedData = associatedData;
                this.tagBits = tagBits;
                // ExpandKey writes the schedule into state.schedule and returns the round count;
                // the second 64-word array is scratch and is not kept.
                state.roundCount = AesCore.ExpandKey(key, 0, key.Length, state.schedule, new uint[64]);
            }

            /// <summary>
            /// Replaces the inputs used when the digest state is next initialized; the expanded key
            /// stays as it is.
            /// </summary>
            public override void ProcessAad(byte[] nonce, byte[] associatedData, int tagBits)
            {
                this.nonce = nonce;
                this.associatedData = associatedData;
                this.tagBits = tagBits;
            }

            protected override void TransformCurrentBlock()
            {
                chainBlock = ProcessBlock(chainBlock);
            }

            protected byte[] ProcessBlock(byte[] block)
            {
                // Whenever state.blockOffset is not 2, the state is restarted from the current
                // nonce and associated data before the block is processed; once it reads 2, later
                // blocks continue the same message.
                if (state.blockOffset != 2)
                {
                    GcmMode.Initialize(state);
                    GcmMode.UpdateHeader(state, nonce);
                    GcmMode.BeginData(state, associatedData);
                }

                byte[] result = new byte[block.Length];
                // The encryptor passes (block, result) with true; the decryptor passes the same
                // two arrays in the opposite order with false.
                GcmMode.ProcessData(state, block, result, true);
                return result;
            }

            /// <summary>
            /// Processes one contiguous range and then computes a tag of tagBits / 8 bytes, 12 for
            /// the default 96, stored in state.pendingByte, which GetTag returns.
            /// </summary>
            protected byte[] ProcessRange(byte[] input, int offset, int count)
            {
                // Rejects a range whose end runs past the input array before anything is copied.
                if (offset + count > input.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }

                byte[] block = new byte[count];
                Array.Copy(input, offset, block, 0, count);
                byte[] result = ProcessBlock(block);
                byte[] tag = new byte[tagBits / 8];
                GcmMode.ComputeTag(state, tag);
                state.pendingByte = tag;
                return result;
            }

            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
            {
                return ProcessRange(input, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return state.pendingByte;
            }

            public void SetTag(byte[] tag)
            {
            }
        }

        internal class CbcMacDecryptor : CipherModeTransform, IAeadTransform, ICryptoTransform, IDisposable
        {
            private byte[] nonce;

            private byte[] associatedData;

            private byte[] tag;

            private DigestState state = new DigestState();

            private int tagBits = 96;

            internal CbcMacDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                state.schedule = new uint[64];
                this.nonce = nonce;
                this.associatedData = associatedData;
                this.tag = tag;
                this.tagBits = tagBits;
                state.roundCount = AesCore.ExpandKey(key, 0, key.Length, state.schedule, new uint[64]);
            }

            public override void ResetState(byte[] nonce, byte[] associatedData, byte[] tag, int tagBits)
            {
                this.nonce = nonce;
                this.associatedData = associatedData;
                this.tag = tag;
                this.tagBits = tagBits;
            }

            protected override void TransformCurrentBlock()
            {
                chainBlock = ProcessBlock(chainBlock);
            }

            protected byte[] ProcessBlock(byte[] block)
            {
                if (state.blockOffset != 2)
                {
                    GcmMode.Initialize(state);
                    GcmMode.UpdateHeader(state, nonce);
                    GcmMode.BeginData(state, associatedData);
                }

                byte[] result = new byte[block.Length];
                GcmMode.ProcessData(state, result, block, false);
                return result;
            }

            /// <summary>
            /// All tag checks run before any data is processed: an empty tag, then a length
            /// mismatch (for example tagBits 128 with a 12-byte tag gives error 2001), then the
            /// comparison after decryption.
            /// </summary>
            protected byte[] DecryptRange(byte[] input, int offset, int count)
            {
                if (offset + count > input.Length)
                {
                    throw new Exception("Offset and length combination goes beyond bounds of array.");
                }

                // An empty tag passes only when tagBits is 0; then the length check also passes
                // and the comparison loop runs zero times.
                if (tag.Length == 0 && tagBits != 0)
                {
                    throw new CngException("Tag must be specified.");
                }

                string text = "Failed to decrypt: invalid cipher/tag.";
                if (tagBits / 8 != tag.Length)
                {
                    throw new CngException(2001, text);
                }

                byte[] block = new byte[count];
                Array.Copy(input, offset, block, 0, count);
                byte[] result = ProcessBlock(block);
                byte[] computedTag = new byte[tag.Length];
                GcmMode.ComputeTag(state, computedTag);
                // Each byte pair's XOR is ORed into difference, so it ends at zero only when all
                // bytes match; the loop never exits early.
                int difference = 0;
                for (int i = 0; i < tag.Length; i++)
                {
                    difference |= computedTag[i] ^ tag[i];
                }
                if (difference != 0)
                {
                    throw new CngException(2001, text);
                }

                return result;
            }

            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
            {
                return DecryptRange(input, inputOffset, inputCount);
            }

            public byte[] GetTag()
            {
                return tag;
            }

            public void SetTag(byte[] tag)
            {
                this.tag = tag;
            }
        }

        public CbcMacAlgorithm()
        {
            LegalBlockSizesValue = new KeySizes[1] { new KeySizes(128, 128, 0) };
            // Keys from 128 to 256 bits in 8-bit steps; tags from 96 to 128 bits, 12 to 16 bytes,
            // defaulting to 96 bits.
            LegalKeySizesValue = new KeySizes[1] { new KeySizes(128, 256, 8) };
            LegalTagSizesValue = new KeySizes[1] { new KeySizes(96, 128, 8) };
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            SetTagSizeBits(96);
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // Nonces for this algorithm are 12 random bytes.
            SetIV(CryptoCompat.GenerateRandomBytes(12));
        }

        public override IAeadTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        {
            return new CbcMacEncryptor(key, nonce, associatedData, GetTagSize(), FeedbackSizeValue);
        }

        public override IAeadTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        {
            return new CbcMacDecryptor(key, nonce, associatedData, tag, GetTagSize(), FeedbackSizeValue);
        }
    }
    /// <summary>
    /// Transforms that delegate to the static AesOcbAlgorithm helpers over a GcmState; StartMessage
    /// runs in each constructor and again on ProcessAad or ResetState, so every transform keeps the
    /// raw key.
    /// </summary>
    internal class GcmAlgorithm : AeadAlgorithm
    {
        /// <summary>
        /// Working state for one message, shared between StartMessage, ProcessBlocks and
        /// ProcessFinal.
        /// </summary>
        internal class GcmState
        {
            public bool encrypting;

            public byte[] tag;

            public uint[] hashKeyTable;

            public uint[] hashTable;

            public int rounds;

            public byte[] nonce;

            public ByteBuffer ghash;

            public byte[] preCounterBlock;

            public byte[] counterBlock;

            public byte[] keystream;

            public byte[] buffer;

            public int bufferedCount;

            public long aadLength;

            public long dataLength;

            /// <summary>
            /// Tag length in bytes; the final calls size the produced or compared tag from this
            /// field.
            /// </summary>
            public int tagSize = 12;

            public byte[] hashSubkey = new byte[16];

            public byte[] tempBuffer = new byte[24];

            public byte[] counter = new byte[16];

            public byte[] tagBlock = new byte[16];

            public byte[] encryptedCounter = new byte[16];
        }

        internal class GcmEncryptor : BlockCipherTransform, IAeadTransform, ICryptoTransform, IDisposable
        {
            /// <summary>
            /// Kept so StartMessage can be rerun with a new nonce and associated data on the same
            /// key.
            /// </summary>
            private readonly byte[] key;
            private readonly GcmState state = new GcmState();

            internal GcmEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int tagBits, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                this.key = key;
                AesOcbAlgorithm.StartMessage(state, true, key, nonce, associatedData, tagBits);
            }

            public override void ProcessAad(byte[] nonce, byte[] associatedData, int tagBits)
            {
                AesOcbAlgorithm.StartMessage(state, true, key, nonce, associatedData, tagBits);
            }

            protected override void TransformCurrentBlock()
            {
            }

            protected override void TransformDirect(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
            {
                // Unlike the CCM transforms, output is written as blocks arrive rather than held
                // until the final call.
                AesOcbAlgorithm.ProcessBlocks(state, input, inputOffset, inputCount, output, outputOffset);
            }

            /// <summary>
            /// The trailing bytes are copied to a new array that ProcessFinal transforms in place
            /// while writing state.tagSize tag bytes into state.tag.
            /// </summary>
            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
            {
                byte[] result = new byte[inputCount];
                state.tag = new byte[state.tagSize];
                Array.Copy(input, inputOffset, result, 0, inputCount);
                AesOcbAlgorithm.ProcessFinal(state, result, state.tag);
                return result;
            }

            public byte[] GetTag()
            {
                return state.tag;
            }

            public void SetTag(byte[] tag)
            {
            }
        }

        internal class GcmDecryptor : CipherModeTransform, IAeadTransform, ICryptoTransform, IDisposable
        {
            private readonly byte[] key;
            private readonly GcmState state = new GcmState();

            internal GcmDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits, int feedbackSize)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                this.key = key;
                state.tag = tag;
                AesOcbAlgorithm.StartMessage(state, false, key, nonce, associatedData, tagBits);
            }

            public override void ResetState(byte[] nonce, byte[] associatedData, byte[] tag, int tagBits)
            {
                state.tag = tag;
                AesOcbAlgorithm.StartMessage(state, false, key, nonce, associatedData, tagBits);
            }

            protected override void TransformCurrentBlock()
            {
            }

            protected override void TransformDirect(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
            {
                AesOcbAlgorithm.ProcessBlocks(state, input, inputOffset, inputCount, output, outputOffset);
            }

            public override byte[] TransformFinalBlock(byte[] input, int inputOffset, int inputCount)
            {
                // An empty tag is accepted only when tagSize is 0; a tag whose length differs from
                // tagSize fails with error 2001 before any decryption.
                if (state.tag.Length == 0 && state.tagSize != 0)
                {
                    throw new CngException("Tag must be specified.");
                }

                string text = "Failed to decrypt: invalid cipher/tag.";
                if (state.tagSize != state.tag.Length)
                {
                    throw new CngException(2001, text);
                }

                // The computed tag goes into a separate array so the expected tag in state.tag
                // stays intact for the comparison.
                byte[] result = new byte[inputCount];
                byte[] computedTag = new byte[state.tagSize];
                Array.Copy(input, inputOffset, result, 0, inputCount);
                AesOcbAlgorithm.ProcessFinal(state, result, computedTag);
                // Every tag byte is compared; when any differs, an exception is thrown instead of
                // returning the decrypted data.
                int difference = 0;
                for (int i = 0; i < state.tagSize; i++)
                {
                    difference |= computedTag[i] ^ state.tag[i];
                }
                if (difference != 0)
                {
                    throw new CngException(2001, text);
                }

                return result;
            }

            public byte[] GetTag()
            {
                return state.tag;
            }

            public void SetTag(byte[] tag)
            {
                state.tag = tag;
            }
        }

        public GcmAlgorithm()
        {
            LegalBlockSizesValue = new KeySizes[1] { new KeySizes(128, 128, 0) };
            LegalKeySizesValue = new KeySizes[1] { new KeySizes(128, 256, 64) };
            // Keys of 128, 192 or 256 bits; tags of 8 to 128 bits in whole bytes, defaulting to 96
            // bits (12 bytes).
            LegalTagSizesValue = new KeySizes[1] { new KeySizes(8, 128, 8) };
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            SetTagSizeBits(96);
        }

        public override IAeadTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        {
            return new GcmEncryptor(key, nonce, associatedData, GetTagSize(), FeedbackSizeValue);
        }

        public override IAeadTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        {
            return new GcmDecryptor(key, nonce, associatedData, tag, GetTagSize(), FeedbackSizeValue);
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // Nonces here are 11 random bytes.
            SetIV(CryptoCompat.GenerateRandomBytes(11));
        }
    }

    /// <summary>
    /// Sector-based transform whose key is split into a data half and a tweak half; each 16-byte
    /// block is XORed with the tweak, run through AES, and XORed again, and the tweak is advanced
    /// after every block.
    /// </summary>
    internal class XtsTransform : ICryptoTransform, IDisposable
    {
        private const int BlockSize = 16;

        /// <summary>
        /// Expanded from the second key half and used only to encrypt the sector number into the
        /// starting tweak.
        /// </summary>
        private uint[] tweakSchedule;

        private uint[] keySchedule = new uint[64];

        /// <summary>
        /// Null means the tweak must be recomputed from sectorNumber on the next Transform call.
        /// </summary>
        private byte[] tweak;

        private long sectorNumber;

        private int rounds = 10;

        private bool encrypting;

        protected byte[] buffer;

        private bool disposed;

        /// <summary>
        /// Bytes per sector; SectorSize / BlockSize is used as a divisor, so SectorSize must be at
        /// least 16. The default 512 gives 32 blocks per sector.
        /// </summary>
        public int SectorSize = 512;

        internal XtsTransform(byte[] key, bool encrypting)
        {
            this.encrypting = encrypting;
            // Both halves have the same length; a 64-byte key gives two 32-byte halves, and with
            // an odd length such as 33 the last byte is unused.
            int halfLength = key.Length / 2;
            tweakSchedule = new uint[64];
            uint[] scratch = new uint[64];
            buffer = new byte[BlockSize];
            if (encrypting)
            {
                // Encryption keeps the schedule written to the fourth argument; decryption keeps
                // the one written to the fifth, leaving the other in scratch.
                rounds = AesCore.ExpandKey(key, 0, halfLength, keySchedule, scratch);
            }
            else
            {
                rounds = AesCore.ExpandKey(key, 0, halfLength, scratch, keySchedule);
            }

            // The round count from the data half also serves the tweak schedule, which holds
            // because both halves are the same length.
            AesCore.ExpandKey(key, halfLength, halfLength, tweakSchedule, scratch);
        }

        public bool IsReusable()
        {
            return true;
        }

        public bool SupportsMultipleBlocks()
        {
            return true;
        }

        public int InputBlockLength()
        {
            return BlockSize;
        }

        public int OutputBlockLength()
        {
            return BlockSize;
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer,
            int outputOffset)
        {
            // Rounds down to whole blocks, so 40 bytes become 32; the return value tells the
            // caller that the last 8 bytes were not consumed.
            inputCount = inputCount / BlockSize * BlockSize;
            Transform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            return inputCount;
        }

        /// <summary>
        /// Empty input returns an empty array, and 1 to 15 bytes throw; any other length is
        /// handled, with a trailing partial block resolved by ciphertext stealing.
        /// </summary>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            byte[] result = new byte[inputCount];
            Transform(inputBuffer, inputOffset, inputCount, result, 0, true);
            return result;
        }

        /// <summary>
        /// Clearing the tweak makes the next Transform call start from this sector.
        /// </summary>
        public void SetSectorNumber(long sector)
        {
            sectorNumber = sector;
            tweak = null;
        }

        public void SetSectorSize(int size)
        {
            SectorSize = size;
        }

        /// <summary>
        /// Writes sectorNumber into the 16-byte tweak in little-endian order and encrypts it in
        /// place with the tweak key.
        /// </summary>
        private void ComputeTweak()
        {
            ByteArrayHelper.WriteLittleEndian(sectorNumber, tweak, 0, BlockSize);
            AesCore.EncryptBlock(tweak, tweakSchedule, rounds);
        }

        /// <summary>
        /// Doubles the tweak as a 128-bit little-endian value: each byte shifts left by one bit and
        /// takes the previous byte's top bit as its low bit. A carry out of byte 15 is folded back
        /// by XORing 135 (0x87) into byte 0, reducing modulo x^128 + x^7 + x^2 + x + 1; for
        /// example, a tweak whose only set bit is the top bit of byte 15 becomes 0x87 followed by
        /// zeros.
        /// </summary>
        private void MultiplyTweak()
        {
            byte carry = 0;
            byte nextCarry = 0;
            for (int i = 0; i < BlockSize; i++)
            {
                nextCarry = (byte)((tweak[i] >> 7) & 1);
                tweak[i] = (byte)(((tweak[i] << 1) + carry) & 0xFF);
                carry = nextCarry;
            }

            if (nextCarry != 0)
            {
                tweak[0] ^= 135;
            }
        }

        private void ProcessBuffer()
        {
            if (encrypting)
            {
                AesCore.EncryptBlock(buffer, keySchedule, rounds);
            }
            else
            {
                AesCore.DecryptBlock(buffer, keySchedule, rounds);
            }
        }

        /// <summary>
        /// Processes inputCount bytes from input into output; only a final call may end in a
        /// partial block, which then borrows bytes from the last full block.
        /// </summary>
        private void Transform(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
        {
            if (inputCount == 0)
            {
                return;
            }

            if (inputCount < BlockSize)
            {
                throw new CryptographicException("Invalid Input.");
            }

            int blockCount = inputCount / BlockSize;
            int tailLength = inputCount % BlockSize;
            if (!final && tailLength > 0)
            {
                throw new CryptographicException("Invalid Input.");
            }

            // With a partial tail, the last full block is held back for ciphertext stealing; for
            // 40 bytes, blockCount is 2 and tailLength is 8, so only one block goes through the
            // main loop.
            int fullBlocks = ((tailLength != 0) ? (blockCount - 1) : blockCount);
            // The tweak is computed from sectorNumber on the first Transform call after a sector
            // number is set. Later calls continue from the tweak and sector reached by the previous call.
            if (tweak == null)
            {
                tweak = new byte[BlockSize];
                ComputeTweak();
            }

            int block = 0;
            int remaining = inputCount;

            uint i;
            // block counts from zero in every call, so sector boundaries are measured from the
            // start of the input passed to this call.
            for (; block < fullBlocks && remaining > 0; remaining -= BlockSize, block++)
            {
                Array.Copy(input, inputOffset, buffer, 0, BlockSize);
                inputOffset += BlockSize;
                // Every SectorSize / BlockSize blocks, for example after 32 blocks of a 512-byte
                // sector, the sector number advances and the tweak is recomputed rather than
                // doubled further.
                if ((block % (SectorSize / BlockSize)) == 0 && block != 0)
                {
                    sectorNumber++;
                    ComputeTweak();
                }

                for (i = 0; i < BlockSize; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ tweak[i]);
                }

                ProcessBuffer();
                for (i = 0; i < BlockSize; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ tweak[i]);
                }

                // The tweak is doubled after each block, so block n of a sector uses the starting
                // tweak doubled n times.
                MultiplyTweak();
                Array.Copy(buffer, 0, output, outputOffset, BlockSize);
                outputOffset += BlockSize;
            }

            // When the loop ends exactly on a sector boundary, the next sector's tweak is prepared
            // here so the tail or the next call starts in the new sector.
            if ((block % (SectorSize / BlockSize)) == 0 && block != 0)
            {
                sectorNumber++;
                ComputeTweak();
            }

            // Ciphertext stealing: the last full block is processed first, its leading tailLength
            // bytes become the final partial output block, and its remaining bytes pad the tail
            // input to a full block.
            if (tailLength > 0)
            {
                var savedTweak = new byte[BlockSize];
                // Decryption must undo the last full block with the later tweak, so the current
                // tweak is saved and the doubled one is used first; encryption uses the current
                // tweak first and doubles afterwards.
                if (!encrypting)
                {
                    Array.Copy(tweak, 0, savedTweak, 0, BlockSize);
                    MultiplyTweak();
                }

                Array.Copy(input, inputOffset, buffer, 0, BlockSize);
                inputOffset += BlockSize;
                for (i = 0; i < BlockSize; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ tweak[i]);
                }

                ProcessBuffer();
                for (i = 0; i < BlockSize; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ tweak[i]);
                }

                if (encrypting)
                {
                    MultiplyTweak();
                }

                var tail = new byte[tailLength];
                Array.Copy(buffer, 0, tail, 0, tailLength);
                // Only the first tailLength bytes of the buffer are replaced, leaving the stolen
                // bytes of the processed block in the rest; for a 40-byte input, bytes 32 to 39
                // are joined with bytes 8 to 15 of the processed block.
                Array.Copy(input, inputOffset, buffer, 0, tailLength);
                if (!encrypting)
                {
                    // The saved earlier tweak is restored for the padded tail block on decryption.
                    Array.Copy(savedTweak, 0, tweak, 0, BlockSize);
                }

                for (i = 0; i < BlockSize; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ tweak[i]);
                }

                ProcessBuffer();
                for (i = 0; i < BlockSize; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ tweak[i]);
                }

                // The full block from the padded tail goes where the last full block sat, and the
                // stolen prefix follows it as the short final block.
                Array.Copy(buffer, 0, output, outputOffset, BlockSize);
                outputOffset += BlockSize;
                Array.Copy(tail, 0, output, outputOffset, tailLength);
            }
        }

        /// <summary>
        /// These properties forward to the methods above, which report reuse, multi-block support
        /// and 16-byte block lengths.
        /// </summary>
        public virtual bool CanReuseTransform
        {
            get { return IsReusable(); }
        }

        public virtual bool CanTransformMultipleBlocks
        {
            get { return SupportsMultipleBlocks(); }
        }

        public virtual int InputBlockSize
        {
            get { return InputBlockLength(); }
        }

        public virtual int OutputBlockSize
        {
            get { return OutputBlockLength(); }
        }

        /// <summary>
        /// Only marks the instance as disposed; later calls, including from the finalizer, return
        /// at once.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        ~XtsTransform()
        {
            ReleaseResources(false);
        }

        public void Dispose()
        {
            ReleaseResources(true);
        }
    }

    /// <summary>
    /// Holds the static CCM routines used by the CCM transforms; the instance constructor does no
    /// setup.
    /// </summary>
    internal class CcmFormatter : CcmAlgorithm
    {
        private const CipherMode CounterMode = (CipherMode)6;

        public CcmFormatter()
        {
        }

        /// <summary>
        /// Encrypts or decrypts data[offset..offset+count) in place. The first keystream block from
        /// the counter handles the MAC and the following blocks handle the data; decryption
        /// recomputes the MAC over the recovered plaintext and throws if it differs from the tag.
        /// </summary>
        internal static void ProcessCcm(CcmAlgorithm.CcmState state, byte[] data, int offset, int count, bool encrypt)
        {
            // Nonces must be 7 to 13 bytes so that 15 minus the nonce length leaves 2 to 8 bytes
            // for the message length.
            if (state.Nonce == null || state.Nonce.Length < 7 || state.Nonce.Length > 13)
                throw new CryptographicException("Invalid nonce.");
            if (state.Tag == null || state.Tag.Length != state.TagSize)
                throw new CryptographicException("Invalid parameter: tag.");
            // lengthSize is the number of bytes that encode the message length; a 13-byte nonce
            // gives 2, limiting count to under 65536, and a 12-byte nonce gives 3, limiting it to
            // under 16777216.
            int lengthSize = 15 - state.Nonce.Length;
            // The limit is checked only below 4 bytes: any int count fits in 4 or more bytes, and
            // the shift would overflow there.
            if (lengthSize < 4 && count >= 1 << (8 * lengthSize))
                throw new CryptographicException("The data is too large.");
            var temp = new byte[16];
            // The counter block holds lengthSize - 1 in the low three bits of byte 0, then the
            // nonce, then zeros, which is the starting counter.
            temp[0] = (byte)((lengthSize - 1) & 0x7);
            Array.Copy(state.Nonce, 0, temp, 1, state.Nonce.Length);
            var aesManagedTransformCounter = new AesCore();
            aesManagedTransformCounter.SetKey(state.Key);
            aesManagedTransformCounter.SetIV(temp);
            aesManagedTransformCounter.Mode = CounterMode;
            aesManagedTransformCounter.Padding = PaddingMode.None;
            // The CBC-MAC uses its own AES instance keyed with the same key.
            var cbcMac = new CbcMacHash(new AesCore(), state.Key);
            cbcMac.Initialize();
            // i walks through the data, and j is the cipher block length in bytes, 16 for AES.
            int i = offset, j = aesManagedTransformCounter.GetBlockSize() / 8;
            ICryptoTransform encryptor;
            byte[] mac;
            if (encrypt)
            {
                encryptor = aesManagedTransformCounter.CreateEncryptor();
                // The MAC covers the plaintext, so it is computed before the data is overwritten
                // with ciphertext.
                mac = ComputeCbcMac(state, cbcMac, data, offset, count);
                try
                {
                    // Encrypting the MAC first spends the starting counter's keystream block on
                    // the tag, so the data is encrypted with the blocks that follow.
                    encryptor.TransformBlock(mac, 0, mac.Length, mac, 0);
                }
                catch (Exception ex)
                {
                    if (ex is CryptographicException)
                        throw;
                    throw new CryptographicException(ex.ToString());
                }

                // Only the first TagSize bytes of the encrypted MAC become the tag.
                Array.Copy(mac, 0, state.Tag, 0, state.TagSize);
                // Transforms every block except the last in place; the strict comparison also
                // holds back a full final block. For count 40 at offset 0, blocks at 0 and 16 are
                // done here, and 8 bytes are left; for count 32, 16 bytes are left.
                for (; i < offset + count - j; i += j)
                {
                    try
                    {
                        encryptor.TransformBlock(data, i, mac.Length, data, i);
                    }
                    catch (Exception ex)
                    {
                        if (ex is CryptographicException)
                            throw;
                        throw new CryptographicException(ex.ToString());
                    }
                }

                byte[] input;
                // The last 1 to 16 bytes are copied into a zero-filled block; with no bytes left,
                // an empty array is passed instead.
                if (count + offset - i > 0)
                {
                    input = new byte[j];
                    Array.Copy(data, i, input, 0, count + offset - i);
                }
                else
                    input = new byte[0];
                try
                {
                    input = encryptor.TransformFinalBlock(input, 0, input.Length);
                }
                catch (Exception ex)
                {
                    if (ex is CryptographicException)
                        throw;
                    throw new CryptographicException(ex.ToString());
                }

                // Only the real trailing bytes are written back, so the keystream over the zero
                // padding is dropped.
                Array.Copy(input, 0, data, i, count + offset - i);
            }
            else
            {
                ICryptoTransform decryptor = aesManagedTransformCounter.CreateDecryptor();
                var buffer = new byte[j];
                try
                {
                    // The tag is zero-padded to a full block and decrypted with the starting
                    // counter's keystream; only its first TagSize bytes are compared later.
                    Array.Copy(state.Tag, 0, buffer, 0, state.TagSize);
                    decryptor.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                    // By the ICryptoTransform contract, TransformBlock returns the number of bytes
                    // it wrote, which moves i past the part already decrypted in place.
                    i += decryptor.TransformBlock(data, offset, count, data, offset);
                    int remaining = count - i + offset;
                    var input = new byte[j];
                    Array.Copy(data, i, input, 0, remaining);
                    // The remaining bytes go through a full padded block, and only remaining bytes
                    // of the result are copied back into data.
                    Array.Copy(decryptor.TransformFinalBlock(input, 0, j), 0, data, i, remaining);
                }
                catch (Exception ex)
                {
                    if (ex is CryptographicException)
                        throw;
                    throw new CryptographicException(ex.ToString());
                }

                // The data now holds plaintext, so the MAC is rebuilt exactly as the encryptor
                // built it.
                mac = ComputeCbcMac(state, cbcMac, data, offset, count);
                var equal = true;
                // Every tag byte is compared without stopping at the first mismatch; on failure
                // the exception is thrown after the data has already been decrypted in place.
                for (int k = 0; k < state.TagSize; k++)
                {
                    if (mac[k] != buffer[k])
                        equal = false;
                }

                if (!equal)
                    throw new CryptographicException("Failed to decrypt. Invalid Mac.");
            }
        }

        /// <summary>
        /// Builds the CCM authentication input: a first block of flags, nonce and message length,
        /// then the length-prefixed associated data padded to a 16-byte boundary, then the message.
        /// It returns hash.Hash, the MAC that ProcessCcm encrypts or compares.
        /// </summary>
        internal static byte[] ComputeCbcMac(CcmAlgorithm.CcmState state, CbcMacHash hash, byte[] data, int offset, int count)
        {
            var firstBlock = new byte[16];
            bool hasAssociatedData = state.AssociatedData != null && state.AssociatedData.Length != 0;
            if (hasAssociatedData)
                firstBlock[0] |= 0x40;
            // Byte 0 holds 0x40 when associated data is present, (TagSize - 2) / 2 in bits 3 to 5,
            // and lengthSize - 1 in bits 0 to 2; with associated data, a 16-byte tag and an
            // 11-byte nonce this gives 0x40 | 0x38 | 0x03 = 0x7B.
            firstBlock[0] |= (byte)((((state.TagSize - 2) / 2) & 7) << 3);
            firstBlock[0] |= (byte)(((15 - state.Nonce.Length) - 1) & 7);
            Array.Copy(state.Nonce, 0, firstBlock, 1, state.Nonce.Length);
            int remaining = count;
            int position = 1;
            // The message length is written big-endian into the final bytes of the block; count
            // 300 (0x012C) sets byte 15 to 0x2C and byte 14 to 0x01, and count 0 leaves them zero.
            while (remaining > 0)
            {
                firstBlock[firstBlock.Length - position] = (byte)(remaining & 0xFF);
                remaining >>= 8;
                position++;
            }

            hash.TransformBlock(firstBlock, 0, firstBlock.Length, null, 0);
            if (hasAssociatedData)
            {
                int headerLength;
                // Associated data shorter than 65280 bytes gets a 2-byte big-endian length; longer
                // data gets the bytes 0xFF 0xFE followed by a 4-byte big-endian length.
                if (state.AssociatedData.Length < 65280)
                {
                    headerLength = 2;
                    hash.AddByte((byte)(state.AssociatedData.Length >> 8));
                    hash.AddByte((byte)state.AssociatedData.Length);
                }
                else
                {
                    headerLength = 6;
                    hash.AddByte(byte.MaxValue);
                    hash.AddByte(254);
                    hash.AddByte((byte)(state.AssociatedData.Length >> 24));
                    hash.AddByte((byte)(state.AssociatedData.Length >> 16));
                    hash.AddByte((byte)(state.AssociatedData.Length >> 8));
                    hash.AddByte((byte)state.AssociatedData.Length);
                }

                hash.TransformBlock(state.AssociatedData, 0, state.AssociatedData.Length, null, 0);
                // Zeros are added to bring the length prefix plus associated data up to a 16-byte
                // boundary; 20 bytes with a 2-byte prefix total 22, remainder 6, so 10 zeros
                // follow.
                headerLength = (headerLength + state.AssociatedData.Length) % 16;
                if (headerLength != 0)
                {
                    for (int i = headerLength; i != 16; i++)
                    {
                        hash.AddByte(0);
                    }
                }
            }

            // The message goes in last, and finishing the hash yields the MAC.
            hash.TransformFinalBlock(data, offset, count);
            return hash.Hash;
        }
    }
}
