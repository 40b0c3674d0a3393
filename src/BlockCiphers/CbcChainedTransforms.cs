/*
 * Authenticated transforms that produce nothing chunk by chunk. ProcessSingleBlock and
 * TransformFinalBlock hand every input slice to a MacAccumulator. The final call passes the
 * accumulator's Layout to MacFinalizer.External, together with CbcParameters holding the key, IV,
 * AAD, tag length and tag. The encrypt side allocates a zeroed tag of TagLength bytes before
 * finalising and passes true. The decrypt side keeps the tag given at construction or through
 * SetTag and passes false. Both return the accumulator's Generator result after finalisation.
 */
namespace BlockCiphers
{
    using System;
    using System.Security.Cryptography;

    internal partial class CbcChainedTransforms : CipherWrapperBase
    {
        internal partial class CbcEncryptWithMac : CipherModeTransformBase, IAuthenticatedTransform, System.Security.Cryptography.ICryptoTransform, IDisposable
        {
            /// <summary>
            /// TagLength is inBlockSize / 8, treating inBlockSize as bits: 128 gives a 16-byte tag.
            /// tagBlockSize goes to the base instead.
            /// </summary>
            internal CbcEncryptWithMac(byte[] key, byte[] iv, byte[] aad, int inBlockSize, int tagBlockSize) : base(iv, 0x10, 0x10, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, tagBlockSize)
            {
                this.Accumulator = new MacAccumulator();
                this.Parameters = new CbcChainedTransforms.CbcParameters();
                base.Initialized = true;
                base.KsInitialized = true;
                base.Encrypting = true;
                this.Parameters.IV = iv;
                this.Parameters.Key = key;
                this.Parameters.AAD = aad;
                this.Parameters.TagLength = inBlockSize / 8;
            }

            protected override void EncryptBlock()
            {
            }

            public byte[] GetTag()
            {
                return this.Parameters.Tag;
            }

            public void SetTag(byte[] value)
            {
                this.Parameters.Tag = value;
            }

            /// <summary>
            /// Intermediate chunks are only appended to the accumulator, and buffer and
            /// offsetToStart are left untouched, so no output appears until TransformFinalBlock.
            /// </summary>
            protected override void ProcessSingleBlock(byte[] padding, int offset, int count, byte[] buffer, int offsetToStart)
            {
                this.Accumulator.Padding(padding, offset, count);
            }

            /// <summary>
            /// The last slice is appended first so the finaliser sees the whole message.
            /// Parameters.Tag is replaced with a zeroed array of TagLength bytes before External
            /// runs, and GetTag reads that same field afterwards.
            /// </summary>
            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                this.Accumulator.Padding(inputBuffer, inputOffset, inputCount);
                this.Parameters.Tag = new byte[this.Parameters.TagLength];
                MacFinalizer.External(this.Parameters, this.Accumulator.Layout(), 0, this.Accumulator.Filter(), true);
                return this.Accumulator.Generator();
            }
        }

        internal partial class CbcDecryptWithMac : CipherModeDecryptBase, IAuthenticatedTransform, System.Security.Cryptography.ICryptoTransform, IDisposable
        {
            /// <summary>
            /// Same setup as the encrypt side, plus the expected tag stored up front. bSize / 8
            /// gives TagLength, so 96 becomes 12 bytes.
            /// </summary>
            internal CbcDecryptWithMac(byte[] key, byte[] iv, byte[] aad, byte[] tag, int bSize, int tagBytesSize) : base(iv, 0x10, 0x10, CipherMode.CBC, PaddingMode.None, tagBytesSize)
            {
                this.Info = new MacWrapper();
                MacAccumulator accumulator = new MacAccumulator();
                this.Info.Accumulator = accumulator;
                this.Parameters = new CbcChainedTransforms.CbcParameters();
                base.Initialized = true;
                base.KsInitialized = true;
                base.Encrypting = true;
                this.Parameters.IV = iv;
                this.Parameters.Key = key;
                this.Parameters.AAD = aad;
                this.Parameters.TagLength = bSize / 8;
                this.Parameters.Tag = tag;
            }

            protected override void DecryptBlock()
            {
            }

            public byte[] GetTag()
            {
                return this.Parameters.Tag;
            }

            public void SetTag(byte[] value)
            {
                this.Parameters.Tag = value;
            }

            protected override void ProcessSingleBlock(byte[] padding, int offset, int count, byte[] buffer, int offsetToStart)
            {
                this.Info.Accumulator.Padding(padding, offset, count);
            }

            /// <summary>
            /// Unlike the encrypt side, the existing Parameters.Tag is kept. This final slice's
            /// inputCount is passed where the encrypt side passes Filter(), together with false.
            /// </summary>
            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                this.Info.Accumulator.Padding(inputBuffer, inputOffset, inputCount);
                MacFinalizer.External(this.Parameters, this.Info.Accumulator.Layout(), 0, inputCount, false);
                return this.Info.Accumulator.Generator();
            }
        }
    }
}
