using System;
using System.Security.Cryptography;

namespace Crypto
{
	/// <summary>
	/// Represents an SSH ICryptoTransform implementation by which data can be encrypted or
	/// decrypted using an SSH-supported scheme.
	/// </summary>
	internal partial class PacketCipher
		: ICryptoTransform, IDisposable
	{
		/// <summary>
		/// With mac set, the key holds 64 bytes: bytes 32 to 63 become the header key for the
		/// length field, and bytes 0 to 31 key the payload cipher.
		/// </summary>
		public PacketCipher(byte[] key, byte[] iv, int blockSize, bool encrypt, bool mac)
		{
			this.state = new CipherState();
			this.state.O = null;
			this.state.G = false;
			this.state.n = null;
			this.state.q = null;
			this.state.P = null;
			this.disposed = false;
			try
			{
				if (mac)
				{
				    this.state.O = j.k(j.V) as j;
					((mR)this.state.O).I(true);
                    byte[] headerKey = RG.t(key, 32, 32);
					this.state.P = headerKey;
					key = RG.t(key, 0, 32);
					this.state.q = new BQ();
				}
				else
				{
                    j ready = j.G();
					this.state.O = ready;
				}
				this.state.O.x(key);
				this.state.O.d(iv);
				this.state.O.s(blockSize);

			}
			catch (CryptographicException)
			{
				throw;
			}
			
			// Set after the try block, once cipher setup has completed.
			this.state.G = encrypt;
		}

		/// <summary>
		/// Transforms the four-byte packet length field at the given offset with the header key,
		/// and either copies the result to an output array or returns it as an integer.
		/// </summary>
		public int ComputeTag(byte[] array, int offset, byte[] nonce, byte[] output, int outputOffset)
		{
			// The header transform is reset and rekeyed with the nonce on every call, so each
			// length field is handled on its own.
			this.state.q.S();
			this.state.q.n(this.state.P, nonce, 0L);
			byte[] algorithm = RG.t(array, offset, 4);
			this.state.q.b(algorithm);
			if ((output != null))
			{
				iu.c(algorithm, 0, output, outputOffset, 4);
				return 0;
			}
			return RG.m(algorithm, 0, 4);
		}

		/// <summary>
		/// Encrypts or decrypts packet range stored in a byte array using the configured key,
		/// intialization vector, and cipher mode.
		/// </summary>
		public int TransformPacket(byte[] nonce, byte[] buffer, int offset, int length, byte[] output, int outputOffset)
		{
			if ((this.state.n == null))
			{
				// Fewer than 4 bytes cannot hold the length field, so nothing is consumed yet.
				if (length < 4)
				{
					return 0;
				}
				int packetLength;
				if (this.state.q != null
					 && !this.state.G)
				{
					// When decrypting with a header key, the length field is encrypted and must be
					// decrypted before its value can be trusted.
					packetLength = ComputeTag(buffer, offset,
							nonce, null, 0);
				}
				else
				{
					packetLength = RG.m(buffer, offset, 4);
				}
				int tagLength = this.state.O.H()/8;
				// Rejects negative lengths and totals that would overflow an int. Example: 4 +
				// length + 16-byte tag must be at most int.MaxValue.
				if (packetLength < 0
					|| (4L + packetLength + tagLength) > int.MaxValue)
				{
					throw new PacketException(1014, "Invalid packet.");
				}
				// The packet buffer stays allocated between calls until the whole packet is
				// present, and 0 is returned meanwhile.
				this.state.n
					= new byte[4 + packetLength + tagLength];
			}
			if ((length >= this.state.n.Length))
			{
				try
				{
					// Without a header key, the payload after the length and tag must be a
					// multiple of 16 bytes.
					if ((this.state.q == null)
						&& (((this.GetPacketLength()-4
							  -this.state.O.H()/8)%16) != 0))
					{
						throw new PacketException(1014, "Invalid packet.");
					}
					if ((this.state.q != null)
						&& this.state.G)
					{
						// When encrypting, the length field is encrypted in place in the caller's
						// buffer before it is copied.
						this.ComputeTag(buffer, offset, nonce,
							buffer, offset);
					}
					iu.c(buffer, offset,
						this.state.n, 0,
						this.state.n.Length);
					TransformPayload(nonce,
						 this.state.n,
						 output, outputOffset);
				}
				catch (Exception ex)
				{
					throw new PacketException(1015, string.Concat("Packet ",
						this.state.G ? "encryption" : "decryption",
						" failed: ", PacketException.r(ex)));
				}
				// Returns the bytes consumed and clears state so the next call starts a new
				// packet.
				int result = this.state.n.Length;
				this.state.n = null;
				return result;
			}
			return 0;
		}

		/// <summary>
		/// Perform generic packet encryption/decryption using the configured cipher.
		/// </summary>
		private void TransformPayload(byte[] nonce, byte[] data, byte[] dataDest, int ptr)
		{
			int dataLength = data.Length;
			byte[] packetLength = new byte[4];
			iu.c(data, 0, packetLength, 0,
			                  packetLength.Length);
			// The length field is written to the output as it stands, since it is not part of the
			// payload transform.
			iu.c(data, 0, dataDest, ptr, 4);
			ptr += 4;
			int size = (this.state.O.H()/8);
            Q transform = null;
			if (this.state.G)
			{
				this.state.O.t(packetLength);
				this.state.O.d(nonce);
                transform = (Q)this.state.O.CreateEncryptor();
			}
			else
			{
				// When decrypting, the trailing tag bytes are handed over before the decryptor is
				// created, so they can be checked against the payload.
				this.state.O.t(packetLength);
				this.state.O.d(nonce);
				byte[] expectedTag = new byte[size];
				iu.c(data, dataLength - size, expectedTag, 0, size);
				this.state.O.o(expectedTag);
                transform = (Q)this.state.O.CreateDecryptor();
			}
			byte[] transformed = transform.TransformFinalBlock(data,
				4, dataLength - 4 - size);
			iu.c(transformed, 0, dataDest, ptr, transformed.Length);
			if (this.state.G)
			{
				byte[] computedTag = transform.v();
				iu.c(computedTag, 0, dataDest,
					ptr + transformed.Length, computedTag.Length);
			}
			// Advances the caller's nonce for the next packet, so each packet must be processed in
			// order.
			QX.Hc(nonce);
		}

		/// <summary>
		/// Gets the full length of the packet.
		/// </summary>
		public int GetPacketLength()
		{
			return this.state.n == null ? 0
			       : this.state.n.Length;
		}

		public virtual bool IsReusable()
		{
			return true;
		}

		public virtual bool IsPaddingEnabled()
		{
			return true;
		}

		public virtual int GetBlockSize()
		{
			return 16;
		}

		public virtual int GetFeedbackSize()
		{
			return 16;
		}

		/// <summary>
		/// Block methods do nothing here. Packets go through TransformPacket instead.
		/// </summary>
		public int TransformBlock(byte[] buffer, int pos, int count, byte[] output, int outputOffset)
		{
			int result = 0;
			return result;
		}

		public byte[] TransformFinalBlock(byte[] address, int offset, int count)
		{
           byte[] byteArray = null;
			return byteArray;
		}

		/// <summary>
		/// Signals whether the transform can be reused.
		/// </summary>
		public virtual bool CanReuseTransform
		{
			get
			{
                bool array = this.IsReusable();
				return array;
			}
		}

	    /// <summary>
		/// Signals whether multiple blocks can be transformed.
		/// </summary>
		public virtual bool CanTransformMultipleBlocks
		{
			get
			{
                bool row = this.IsPaddingEnabled();
				return row;
			}
		}

		/// <summary>
		/// The input block size, in bytes.
		/// </summary>
		public virtual int InputBlockSize
		{
			get
			{
				int result = this.GetBlockSize();
				return result;
			}
		}

		/// <summary>
		/// The output block size, in bytes.
		/// </summary>
		public virtual int OutputBlockSize
		{
			get
			{
				int result = this.GetFeedbackSize();
				return result;
			}
		}

		/// <summary>
		/// Disposes resources managed or unmanaged by the class.
		/// </summary>
		protected virtual void Dispose2(bool materialDisposing)
		{
			if (this.disposed)
			{
				return;
			}
			this.disposed = true;
		}

		/// <summary>
		/// Finalizes the class.
		/// </summary>
		~PacketCipher()
		{
			Dispose2(false);
		}

		/// <summary>
		/// Disposes resources managed or unmanaged by the class.
		/// </summary>
		public void Dispose()
		{
			Dispose2(true);
		}
	}
}
