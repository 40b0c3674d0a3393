/*
 * Adapts a SymmetricEngine, held in an EngineHolder, to the ICryptoTransform interface so
 * block-wise .NET callers such as CryptoStream can drive it. The constructor hands the key, IV,
 * direction, mode, padding and size to the engine once. The stored direction flag then routes
 * every block and final call to V when encrypting or to h when decrypting. TransformFinalBlock
 * trims its output to the length the engine reports, and handles unpadded CFB tails itself.
 */
using System;
using System.Security.Cryptography;

namespace CbfsConnect
{
    internal partial class CipherTransform : ICryptoTransform, IDisposable
    {
        public int InputBlockSize {
            get
            {
                return 128;
            }
        }
        public int OutputBlockSize
        {
            get
            {
                return 128;
            }
        }
        public bool CanTransformMultipleBlocks
        {
            get
            {
                return true;
            }
        }
        public bool CanReuseTransform
        {
            get
            {
                return true;
            }
        }

        public CipherTransform(byte[] key, byte[] iv, bool encrypting, CipherMode mode, PaddingMode padding, int size)
        {
            // The engine must be set up here, before any transform call, because every other
            // member reaches it through S.A.
            S = new EngineHolder();
            object engine = new SymmetricEngine();
            S.A = engine as SymmetricEngine;
            aln = encrypting;
            S.A.D(key, iv, encrypting, mode, padding, size);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (aln)
            {
                return S.A.V(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            }
            return S.A.h(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            int num = 0;
            byte[] output;
            byte[] result;
            // Unpadded CFB may end on a partial block, so the code hands the engine only whole
            // blocks. For example, an inputCount of 20 with a block length of 16 is zero-extended
            // to 32, processed, and cut back to 20 bytes.
            if ((S.A.p() == CipherMode.CFB) && (S.A.a() == PaddingMode.None))
            {
                int blockSize = S.A.U();
                if ((inputCount % blockSize) != 0)
                {
                    byte[] padded = new byte[((inputCount / blockSize) + 1) * blockSize];
                    Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
                    output = new byte[padded.Length];
                    if (aln)
                    {
                        num = S.A.V(padded, 0, padded.Length, output, 0, true);
                    }
                    else
                    {
                        num = S.A.h(padded, 0, padded.Length, output, 0, true);
                    }
                    result = new byte[inputCount];
                    Array.Copy(output, 0, result, 0, inputCount);
                    return result;
                }
            }
            if (aln)
            {
                // Encryption output gets 16 spare bytes beyond the input, and only the num bytes
                // the call reports are copied into the result.
                output = new byte[inputCount + 16];
                num = S.A.V(inputBuffer, inputOffset, inputCount, output, 0, true);
            }
            else
            {
                output = new byte[inputCount];
                num = S.A.h(inputBuffer, inputOffset, inputCount, output, 0, true);
            }
            result = new byte[num];
            Array.Copy(output, 0, result, 0, num);
            return result;
        }

        public void SetFeedbackSize(int size)
        {
            S.A.E(size);
        }

        public void SetCounter(long counter)
        {
            S.A.a(counter);
        }

        public void Dispose()
        {
            S.A.r();
            GC.SuppressFinalize(this);
        }
    }
}
