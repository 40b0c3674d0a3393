/*
 * Nests two transforms that hand their work to a GcmCore: GcmEncryptTransform on
 * FullBlockCipherBase and AuthenticatedDecryptTransform on CbcStreamBase. Both use 16 for the base
 * size arguments and the last one, with CBC and no padding whatever the caller wants. Each
 * constructor sets its flags, then passes key, IV, authData, a tag or null, a size, sequence and a
 * final true or false to the core's B, and option to D. Buffer calls, the per-block hook,
 * TransformFinalBlock and the ILegacyTransform T pair all go straight to the core.
 */
using System;
using System.ServiceProcess;
using System.Security;
using System.Security.Cryptography;
using System.Configuration.Install;
using System.Management;

using CBFSConnect;

using CryptoTransforms;
using D;
using R;
using NI;

namespace CryptoTransforms
{
    internal class TransformContainer : BaseTransformRoot
    {
        internal class GcmEncryptTransform : FullBlockCipherBase, ILegacyTransform
        {
            /// <summary>
            /// Compared with the decryptor, this passes null for the tag, the caller's tagSize
            /// instead of 16, and true instead of false to B.
            /// </summary>
            internal GcmEncryptTransform(byte[] key, byte[] iv, byte[] authData, int tagSize, long sequence, bool option) : base(iv, 0x10, 0x10, CipherMode.CBC, PaddingMode.None, 0x10)
            {
                e = new rE.EngineState();
                object instance = new GcmCore();
                e.K = instance as GcmCore;
                fg = true;
                y = true;
                fw = true;
                e.K.B(key, iv, authData, null, tagSize, sequence, true);
                e.K.D(option);
            }

            /// <summary>
            /// Passes null where the decryptor's S forwards its extra array.
            /// </summary>
            public override void g(byte[] input, byte[] output, int count)
            {
                e.K.E(input, output, (byte[])null, count);
            }

            protected override void g()
            {
                fo = e.K.x(fo);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                Array item = e.K.E(inputBuffer, inputOffset, inputCount);
                return (byte[])item;
            }

            public byte[] T()
            {
                Array item = e.K.Y();
                return item as byte[];
            }

            public void T(byte[] tag)
            {
                // Only the decrypting side accepts a tag, which it forwards to the core's Y.
                throw new UnsupportedOperationError("Encrypt can not set tag.");
            }
        }

        internal class AuthenticatedDecryptTransform : CbcStreamBase, ILegacyTransform
        {
            internal AuthenticatedDecryptTransform(byte[] key, byte[] iv, byte[] authData, byte[] tag, long sequence, bool option) : base(iv, 0x10, 0x10, CipherMode.CBC, PaddingMode.None, 0x10)
            {
                c = new GcmCore();
                fg = true;
                y = true;
                fw = true;
                c.B(key, iv, authData, tag, 0x10, sequence, false);
                c.D(option);
            }

            public override void S(byte[] input, byte[] output, byte[] extra, int count)
            {
                c.E(input, output, extra, count);
            }

            protected override void O()
            {
                fo = c.N(fo);
            }

            public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                object item = c.E(inputBuffer, inputOffset, inputCount);
                return item as byte[];
            }

            public byte[] T()
            {
                Array item = c.Y();
                return item as byte[];
            }

            public void T(byte[] tag)
            {
                c.Y(tag);
            }
        }
    }

}
