/*
 * ICryptoTransform adapter around one CngCipherEngine, whose direction is fixed at construction.
 * TransformBlock passes data through as non-final, and TransformFinalBlock passes it as final and
 * returns a new array trimmed to the bytes produced. Dispose releases the engine's native handles.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    class CngTripleDesTransform : ICryptoTransform, IDisposable
    {
        private bool _encrypting;
        /// <summary>
        /// Each transform owns its own engine, so its key handle and IV state are not shared with
        /// other transforms.
        /// </summary>
        private CngCipherEngine _engine = new CngCipherEngine();

        public int InputBlockSize
        {
            get { return 64; }
        }

        public int OutputBlockSize
        {
            get { return 64; }
        }

        public bool CanTransformMultipleBlocks
        {
            get { return true; }
        }

        public bool CanReuseTransform
        {
            get { return true; }
        }

        public CngTripleDesTransform(byte[] rgbKey, byte[] rgbIV, bool fEncrypt, CipherMode mode, PaddingMode padding, int feedbackBits)
        {
            _encrypting = fEncrypt;
            _engine.Initialize(rgbKey, rgbIV, fEncrypt, mode, padding, feedbackBits);
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (_encrypting)
            {
                return _engine.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            }
            else
            {
                return _engine.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            }
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            int outLen = 0;

            // CFB without padding may end mid-segment. The input is zero-filled to the next
            // multiple of the segment size, processed, and cut back to inputCount; for example, 13
            // bytes with an 8-byte segment become 16, and the first 13 results are kept. Each CFB
            // output byte depends only on earlier bytes, so the fill does not change the kept
            // ones.
            if ((_engine.GetMode() == CipherMode.CFB) && (_engine.GetPadding() == PaddingMode.None))
            {
                int blockBytes = _engine.GetFeedbackSize();

                if ((inputCount % blockBytes) != 0)
                {
                    byte[] data = new byte[((inputCount / blockBytes) + 1) * blockBytes];
                    Array.Copy(inputBuffer, inputOffset, data, 0, inputCount);

                    byte[] outdata = new byte[data.Length];
                    if (_encrypting)
                    {
                        outLen = _engine.EncryptBlocks(data, 0, data.Length, outdata, 0, true);
                    }
                    else
                    {
                        outLen = _engine.DecryptBlocks(data, 0, data.Length, outdata, 0, true);
                    }

                    byte[] result = new byte[inputCount];
                    Array.Copy(outdata, 0, result, 0, inputCount);

                    return result;
                }
            }

            byte[] outbuf;

            if (_encrypting)
            {
                // The 8 extra bytes leave room for the one padded block EncryptBlocks may add.
                outbuf = new byte[inputCount + 8];
                outLen = _engine.EncryptBlocks(inputBuffer, inputOffset, inputCount, outbuf, 0, true);
            }
            else
            {
                outbuf = new byte[inputCount];
                outLen = _engine.DecryptBlocks(inputBuffer, inputOffset, inputCount, outbuf, 0, true);
            }

            // Trims the result to the length the engine reports, which after padding removal can
            // be shorter than the input.
            byte[] retVal = new byte[outLen];
            Array.Copy(outbuf, 0, retVal, 0, outLen);

            return retVal;
        }

        public void Dispose()
        {
            _engine.Release();
            GC.SuppressFinalize(this);
        }
    }
}
