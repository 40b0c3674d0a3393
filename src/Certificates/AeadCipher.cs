/*
 * Encrypts or decrypts one message at a time with a ChaCha20 keystream and authenticates the
 * ciphertext with a Poly1305 tag. Initialize or InitializeWithNonce stores the key, nonce,
 * associated data and tag settings. The first Encrypt, Decrypt or Finish call then derives the MAC
 * key from the first keystream block and feeds the padded associated data to the MAC. Later calls
 * stream data through both the cipher and the MAC. Finish closes the MAC with a length block, then
 * either writes or checks the tag, and sets the state back to idle so the next message re-keys.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// ChaCha20-Poly1305.
    /// RFC 7539.
    /// </summary>
    internal class AeadCipher
    {
        private const int StateIdle = 0;
        private const int StateAadProcessed = 1;
        private const int StateProcessing = 2;
        /// <summary>
        /// ProcessData moves this from Idle to AadProcessed to Processing. FinishInternal sets it
        /// back to Idle, which makes the next ProcessData call rebuild the MAC key and process the
        /// associated data again.
        /// </summary>
        private int state;

        /// <summary>
        /// Counts the message bytes passed through ProcessData since the last re-key;
        /// FinishInternal pads to this count and encodes it.
        /// </summary>
        private long dataLength;
        private byte[] aad;
        private byte[] nonce;
        private byte[] key;
        private long initialCounter;
        private bool skipPadding;

        private ChaCha20Stream cipher = new ChaCha20Stream();
        private Poly1305Authenticator mac = new Poly1305Authenticator();

        private bool encrypting = true;
        private byte[] tag = new byte[16];
        private int tagSizeBits = 128;

        public AeadCipher()
        {
            ResetState();
        }

        /// <summary>
        /// Also clears the key and nonce, so Initialize must run again before any data is
        /// processed; always returns 0.
        /// </summary>
        public int ResetState()
        {
            cipher.Reset();
            mac.ResetState();

            state = StateIdle;
            dataLength = 0;
            encrypting = true;
            tag = new byte[16];
            tagSizeBits = 128;

            aad = null;
            nonce = null;
            key = null;
            initialCounter = 0;
            skipPadding = false;

            return 0;
        }

        #region accessors

        public byte[] GetTag()
        {
            return tag;
        }

        public void SetTag(byte[] value)
        {
            tag = value;
        }

        public bool GetSkipPadding()
        {
            return skipPadding;
        }

        public void SetSkipPadding(bool value)
        {
            skipPadding = value;
        }

        #endregion

        public void Initialize(byte[] keyBytes, byte[] nonceBytes, byte[] associatedData, byte[] tagBytes, int tagSize, long counter, bool forEncryption)
        {
            key = keyBytes;
            nonce = nonceBytes;
            aad = associatedData;
            tag = tagBytes;
            tagSizeBits = tagSize;
            initialCounter = counter;
            encrypting = forEncryption;

            mac.Reset();
        }

        /// <summary>
        /// Keeps the stored key and counter but takes a new nonce and new associated data. Setting
        /// Idle makes the next call derive a fresh MAC key from the new nonce.
        /// </summary>
        public void InitializeWithNonce(byte[] nonceBytes, byte[] associatedData, byte[] tagBytes, int tagSize)
        {
            nonce = nonceBytes;
            aad = associatedData;
            tag = tagBytes;
            tagSizeBits = tagSize;

            cipher.Reset();
            mac.ResetState();

            dataLength = 0;
            state = StateIdle;
        }

        public byte[] Encrypt(byte[] data)
        {
            data = ProcessData(data, true);
            // Records the direction because Finish takes no direction argument and completes the
            // message in whichever direction was set last.
            encrypting = true;
            return data;
        }

        public byte[] Decrypt(byte[] data)
        {
            data = ProcessData(data, false);
            encrypting = false;
            return data;
        }

        public byte[] Finish(byte[] data, int offset, int length)
        {
            return FinishInternal(data, offset, length, tag, encrypting);
        }

        private void InitializeKey(byte[] keyBytes, byte[] nonceBytes, long counter)
        {
            // ChaCha20 over 64 zero bytes yields the raw keystream block at the initial counter,
            // and that block becomes the Poly1305 key. Because it uses up a whole block, message
            // data starts at the next counter value.
            byte[] macKey = new byte[64];

            cipher.SetKeyNonce(keyBytes, nonceBytes, counter);
            cipher.EncryptBytes(macKey);
            mac.SetKey(macKey);
            state = StateIdle;
        }

        private void ProcessAad(byte[] associatedData)
        {
            // Example: 20 bytes of associated data leave remainder 4, so 12 zero bytes follow to
            // reach a 16-byte boundary; SetSkipPadding(true) drops this padding.
            int remainder = associatedData.Length % 16;

            mac.Update(associatedData, 0, associatedData.Length);
            if (remainder > 0 && !skipPadding)
            {
                byte[] padding = new byte[16 - remainder];
                mac.Update(padding, 0, padding.Length);
            }

            state = StateAadProcessed;
        }

        private byte[] ProcessData(byte[] data, bool forEncryption)
        {
            // Any state other than Processing means a new message, so the length count and MAC
            // restart, and the key block and associated data are processed before any data.
            if (state != StateProcessing)
            {
                dataLength = 0;
                mac.ResetState();
                InitializeKey(key, nonce, initialCounter);
                ProcessAad(aad);
            }

            if (state == StateAadProcessed)
            {
                state = StateProcessing;
            }

            if (state != StateProcessing)
            {
                throw new CryptographicException("Invalid arguments.");
            }

            if (data == null)
            {
                data = new byte[0];
            }

            dataLength += data.Length;

            // The MAC always covers ciphertext. When encrypting it sees the data after the
            // keystream XOR, and when decrypting it sees the data before. The array is changed in
            // place and returned.
            if (forEncryption)
            {
                cipher.EncryptBytes(data);
                mac.Update(data, 0, data.Length);
            }
            else
            {
                mac.Update(data, 0, data.Length);
                cipher.EncryptBytes(data);
            }

            return data;
        }

        private byte[] FinishInternal(byte[] data, int offset, int length, byte[] expectedTag, bool forEncryption)
        {
            if (offset + length > data.Length)
            {
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            }

            // The copy leaves the caller's array unchanged, since ProcessData transforms its
            // argument in place.
            byte[] input = new byte[length];

            Array.Copy(data, offset, input, 0, length);

            byte[] output = ProcessData(input, forEncryption);

            if (state != StateProcessing)
            {
                throw new CryptographicException("Invalid arguments");
            }

            if (!skipPadding)
            {
                byte[] lengthBlock = new byte[8];
                // Example: 37 data bytes give remainder 5 and 11 zero padding bytes, followed by
                // the 8-byte associated-data length and the 8-byte data length.
                int remainder = (int)(dataLength % 16);

                if (remainder > 0)
                {
                    byte[] padding = new byte[16 - remainder];

                    mac.Update(padding, 0, padding.Length);
                }

                WriteLength(lengthBlock, (ulong)aad.Length);
                mac.Update(lengthBlock, 0, lengthBlock.Length);

                WriteLength(lengthBlock, (ulong)dataLength);
                mac.Update(lengthBlock, 0, lengthBlock.Length);
            }

            mac.Finish();

            if (forEncryption)
            {
                if (tag == null)
                {
                    // With no tag array given, one is sized from the bit count, so 128 bits gives
                    // 16 bytes. That many leading bytes of the MAC output are copied into it.
                    tag = new byte[tagSizeBits / 8];   //tag-size
                }

                Array.Copy(mac.GetTag(), 0, tag, 0, tagSizeBits / 8);
            }
            else
            {
                if (expectedTag == null || expectedTag.Length == 0)
                {
                    throw new CryptographicException("tag not exists.");
                }

                // A mismatch raises CngException code 2001 after the plaintext has been computed
                // but before it is returned.
                if (!ByteArrayHelper.BytesEqual(expectedTag, mac.GetTag()))
                {
                    throw new CngException(2001, "Failed to decrypt: invalid cipher/tag.");
                }
            }

            state = StateIdle;

            return output;
        }

        /// <summary>
        /// Writes value as 8 little-endian bytes. For 0x0000000100000002 the buffer becomes 02 00
        /// 00 00 01 00 00 00.
        /// </summary>
        private static void WriteLength(byte[] buffer, ulong value)
        {
            int high = (int)(value >> 32);

            if (buffer == null || buffer.Length < 8)
            {
                buffer = new byte[8];
            }

            for (int i = 0; i < 4; i++)
            {
                buffer[i] = (byte)(value >> (8 * i));
            }

            for (int i = 0; i < 4; i++)
            {
                buffer[4 + i] = (byte)(high >> (8 * i));
            }
        }
    }
}
