/*
 * Encrypts or decrypts length-prefixed packets, each made of a 4-byte header, a body and S()/8
 * trailing bytes. The constructor configures the cipher, and in authenticated mode it sends the
 * ByteUtil.D result from key position 32 to engine.L and the one from position 0 to the cipher.
 * TransformPacket sizes a packet from its header and returns 0 until count covers the whole
 * packet. It then copies the packet and has CryptPacket write the header, body and trailing bytes
 * to output. The packet field carries the size between calls.
 */
using System;
using System.Security.Cryptography;

namespace Ciphers
{
    internal class PacketCipherTransform : ICryptoTransform, IDisposable
    {
        private Gl.SymmetricEngine engine;
        private CipherBase cipher;
        private bool encrypting;
        /// <summary>
        /// Non-null only while a packet's size is known but its bytes have not all arrived; it is
        /// cleared after each completed packet.
        /// </summary>
        private byte[] packet;
        /// <summary>
        /// Set only in authenticated mode. Whether it is null also selects the length check and the
        /// header path in TransformPacket.
        /// </summary>
        private MessageAuthenticator authenticator;
        private bool disposed;

        public PacketCipherTransform(byte[] key, byte[] iv, int mode, bool encrypt, bool authenticated)
        {
            this.engine = new Gl.SymmetricEngine();
            this.cipher = null;
            this.encrypting = false;
            this.packet = null;
            this.authenticator = null;
            this.engine.L = null;
            this.disposed = false;
            if (authenticated)
            {
                this.cipher = CipherBase.w(CipherBase.jz);
                ((CipherHandle)(object)this.cipher).E(true);
                this.engine.L = ByteUtil.D(key, 32, 32);
                // key is reassigned before I(key) below, so in this mode the cipher receives only
                // the result taken from position 0.
                key = ByteUtil.D(key, 0, 32);
                this.authenticator = new MessageAuthenticator();
            }
            else
            {
                this.cipher = CipherBase.y();
            }
            this.cipher.I(key);
            this.cipher.m(iv);
            this.cipher.a(mode);
            this.encrypting = encrypt;
        }

        /// <summary>
        /// Restarts the authenticator with engine.L and the nonce, then feeds it the four bytes at
        /// input[offset]. With an output it copies them there and returns 0; with null output it
        /// returns ByteUtil.g of them, which TransformPacket uses as the body length. This needs
        /// authenticated mode, because the authenticator is used unconditionally.
        /// </summary>
        public int ProcessHeader(byte[] input, int offset, byte[] nonce, byte[] output, int outputOffset)
        {
            this.authenticator.i();
            this.authenticator.i(this.engine.L, nonce, 0L);
            byte[] header = ByteUtil.D(input, offset, 4);
            this.authenticator.P(header);
            int result;
            if (output != null)
            {
                BufferCopy.Q(header, 0, output, outputOffset, 4);
                result = 0;
            }
            else
            {
                result = ByteUtil.g(header, 0, 4);
            }
            return result;
        }

        public int TransformPacket(byte[] nonce, byte[] input, int offset, int count, byte[] output, int outputOffset)
        {
            int length;
            int num;
            if (this.packet == null)
            {
                // Fewer than 4 bytes cannot hold the header, so nothing is consumed and packet
                // stays null.
                if (count < 4)
                {
                    return 0;
                }
                // Authenticated decryption reads the length through ProcessHeader, so the header
                // reaches the authenticator while the packet is sized. As an example, a length of
                // 32 with S() of 128 gives 4 + 32 + 16 = 52 bytes.
                if (this.authenticator != null && !this.encrypting)
                {
                    this.packet = new byte[4 + this.ProcessHeader(input, offset, nonce, null, 0) + this.cipher.S() / 8];
                }
                else
                {
                    this.packet = new byte[4 + ByteUtil.g(input, offset, 4) + this.cipher.S() / 8];
                }
            }
            // Below the full length, 0 is returned and the size is kept. The next call must again
            // present input from the header onward with more bytes.
            if (count >= this.packet.Length)
            {
                try
                {
                    // Unauthenticated bodies must be a multiple of 16: 52 - 4 - 16 = 32 passes,
                    // while a length of 30 fails. Because the check is inside the try, the caller
                    // sees it rewrapped as code 1015.
                    if (this.authenticator == null && (this.CurrentPacketLength() - 4 - this.cipher.S() / 8) % 16 != 0)
                    {
                        throw new CipherException(1014, "Invalid packet.");
                    }
                    if (this.authenticator != null && this.encrypting)
                    {
                        // Passing input as the output copies the header onto itself, so only the
                        // authenticator update matters here.
                        this.ProcessHeader(input, offset, nonce, input, offset);
                    }
                    BufferCopy.Q(input, offset, this.packet, 0, this.packet.Length);
                    this.CryptPacket(nonce, this.packet, output, outputOffset);
                }
                catch (Exception ex)
                {
                    // The throw skips the reset below, so packet keeps its size for the next call.
                    string message = "Packet " + (this.encrypting ? "encryption" : "decryption") + " failed: " + CipherException.V(ex);
                    throw new CipherException(1015, message);
                }
                // The return value counts every byte consumed, header and trailing bytes included.
                length = this.packet.Length;
                this.packet = null;
                num = length;
            }
            else
            {
                num = 0;
            }
            return num;
        }

        /// <summary>
        /// The header is copied to output unchanged and given to the cipher with the nonce.
        /// TransformFinalBlock runs only over the bytes between the header and the last tagLength
        /// bytes. On decrypt those last bytes go to M first; on encrypt their input contents are
        /// ignored and transform.v() is written in their place.
        /// </summary>
        private void CryptPacket(byte[] nonce, byte[] data, byte[] output, int outputOffset)
        {
            int length = data.Length;
            byte[] header = new byte[4];
            BufferCopy.Q(data, 0, header, 0, header.Length);
            BufferCopy.Q(data, 0, output, outputOffset, 4);
            outputOffset += 4;
            int tagLength = this.cipher.S() / 8;
            IAuthenticated transform;
            if (this.encrypting)
            {
                this.cipher.Q(header);
                this.cipher.m(nonce);
                transform = (IAuthenticated)(object)this.cipher.CreateEncryptor();
            }
            else
            {
                this.cipher.Q(header);
                this.cipher.m(nonce);
                byte[] receivedTag = new byte[tagLength];
                BufferCopy.Q(data, length - tagLength, receivedTag, 0, tagLength);
                this.cipher.M(receivedTag);
                transform = (IAuthenticated)(object)this.cipher.CreateDecryptor();
            }
            byte[] body = transform.TransformFinalBlock(data, 4, length - 4 - tagLength);
            BufferCopy.Q(body, 0, output, outputOffset, body.Length);
            if (this.encrypting)
            {
                byte[] tag = transform.v();
                BufferCopy.Q(tag, 0, output, outputOffset + body.Length, tag.Length);
            }
            KeyWiper.OH(nonce);
        }

        public int CurrentPacketLength()
        {
            int result;
            if (this.packet == null)
            {
                result = 0;
            }
            else
            {
                result = this.packet.Length;
            }
            return result;
        }

        public virtual bool IsReusable()
        {
            bool result = true;
            return result;
        }

        public virtual bool SupportsMultipleBlocks()
        {
            bool result = true;
            return result;
        }

        public virtual int GetInputBlockSize()
        {
            int result = 16;
            return result;
        }

        public virtual int GetOutputBlockSize()
        {
            int result = 16;
            return result;
        }

        public virtual bool CanReuseTransform
        {
            get
            {
                bool result = this.IsReusable();
                return result;
            }
        }

        public virtual bool CanTransformMultipleBlocks
        {
            get
            {
                bool result = this.SupportsMultipleBlocks();
                return result;
            }
        }

        public virtual int InputBlockSize
        {
            get
            {
                int result = this.GetInputBlockSize();
                return result;
            }
        }

        public virtual int OutputBlockSize
        {
            get
            {
                int result = this.GetOutputBlockSize();
                return result;
            }
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            int result = 0;
            return result;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            byte[] result = null;
            return result;
        }

        /// <summary>
        /// Only records disposal, so repeat calls from Dispose or the finalizer do nothing more.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        ~PacketCipherTransform()
        {
            this.ReleaseResources(false);
        }

        public void Dispose()
        {
            this.ReleaseResources(true);
        }
    }
}
