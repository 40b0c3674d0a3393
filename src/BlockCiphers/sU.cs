/*
 * Two private nested transforms, one built on BlockCipherEncryptorBase and one on
 * BlockCipherDecryptorBase, pass their multi-block flag, parameter setup, in-place block step and
 * final-block call to a single member, v for the encryptor and J for the decryptor.
 */
using System;

namespace BlockCiphers
{
    /// <summary>
    /// Abstract Encryption class
    /// </summary>
    internal abstract partial class sU: F
    {
        private partial class dk : BlockCipherEncryptorBase, A, System.Security.Cryptography.ICryptoTransform, System.IDisposable
        {
            public bool GetMultiBlock()
            {
                bool multi_block = v.R();
                return multi_block;
            }

            public void SetMultiBlock( bool multi_block )
            {
                v.M( multi_block );
            }

            public override void SetParameters( byte[] key, byte[] iv, int mode )
            {
                // The encryptor's setup takes no extra array and passes kF.d in its place.
                v.C( key, iv, kF.d, mode );
            }

            protected override void s()
            {
                // Transforms the whole gv buffer in place, with output written over the input.
                v.TransformBlock( gv, 0, gv.Length, gv, 0 );
            }

            public override byte[] TransformFinalBlock( byte[] inputBuffer, int inputOffset, int inputCount )
            {
                // The result is cast with as, so a return value that is not a byte array becomes
                // null.
                return v.TransformFinalBlock( inputBuffer, inputOffset, inputCount ) as byte[];
            }

            public byte[] C()
            {
                return v.C() as byte[];
            }

            public void C( byte[] data )
            {
            }
        }

        private partial class dl : BlockCipherDecryptorBase, A, System.Security.Cryptography.ICryptoTransform, System.IDisposable
        {
            public bool GetMultiBlock()
            {
                bool multi_block = J.R();
                return multi_block;
            }

            public void SetMultiBlock( bool multi_block )
            {
                J.M( multi_block );
            }

            public override void SetParameters( byte[] key, byte[] iv, byte[] extra, int mode )
            {
                // The extra array is passed through unchanged, unlike the encryptor, which
                // substitutes kF.d.
                J.C( key, iv, extra, mode );
            }

            protected override void q()
            {
                // Like the encryptor's step, this processes all of gv in place.
                J.TransformBlock( gv, 0, gv.Length, gv, 0 );
            }

            public override byte[] TransformFinalBlock( byte[] inputBuffer, int inputOffset, int inputCount )
            {
                return J.TransformFinalBlock( inputBuffer, inputOffset, inputCount ) as byte[];
            }

            /// <summary>
            /// Forwards the data to J.C, whereas the encryptor's C(byte[]) has an empty body.
            /// </summary>
            public void C( byte[] data )
            {
                J.C( data );
            }
        }
    }
}
