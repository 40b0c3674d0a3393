/*
 * Encrypts or decrypts whole length-prefixed packets with an AEAD cipher, either "aes-gcm" or
 * "CHACHA20-POLY1305", one packet per completed call. TransformPacket reads the 4-byte length from
 * the start of the input and allocates _packet for length prefix, payload and tag, then returns 0
 * until the input holds the whole packet. For ChaCha, a separate ChaCha20 stream keyed from the
 * second half of the key encrypts or decodes that length. CryptPacket then authenticates the
 * length bytes as associated data, transforms the payload and increments the caller's nonce.
 * _packet is the only state carried between calls, and it is cleared once a packet completes.
 */
using System.Security.Cryptography;
using SessionContext = Sftp.ISftpRequestContext;

namespace Certificates; 

class PacketCipher : ICryptoTransform, System.IDisposable
	{
		public PacketCipher(byte[] key, byte[] nonce, int tagSize, bool encrypt, bool useChaCha)
		{
			try
			{
				_useChaCha = useChaCha;
				if (useChaCha)
				{
					if (ConfigurableProvider.UseFipsCompliance)
					{
						throw new CngException("Chacha is not supported in FIPS compliance mode.");
					}
					_cipher = (AeadAlgorithm)CryptoCompat.CreateSymmetricAlgorithm("CHACHA20-POLY1305");
					((AesGcmAlgorithm)_cipher).SetStreamingMode(true);
					// The ChaCha key must hold at least 64 bytes: bytes 32 to 63 key the length
					// stream, and bytes 0 to 31 become the AEAD key set below.
					_lengthKey = ByteArrayHelper.SubArray(key, 32, 32);
					key = ByteArrayHelper.SubArray(key, 0, 32);
					_lengthCipher = new ChaCha20Stream();
				}
				else
				{
					_cipher = (AeadAlgorithm)CryptoCompat.CreateSymmetricAlgorithm("aes-gcm");
				}
				// A CryptographicException from setup is passed on to the caller, so _cipher is
				// never left unset or only partly configured.
				_cipher.SetKey(key);
				_cipher.SetNonce(nonce);
				_cipher.SetTagSize(tagSize);
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				throw;
			}
			_encrypt = encrypt;
		}

		public int EncryptPacketLength(byte[] input, int inputOffset, byte[] nonce, byte[] output, int outputOffset)
		{
			if (ConfigurableProvider.UseFipsCompliance)
			{
				throw new CngException("Chacha is not supported in FIPS compliance mode.");
			}
			// The stream is reset and rekeyed from the packet nonce with counter 0 on each call,
			// so the length keystream depends only on the nonce. Because ChaCha20 XORs, the same
			// call both encrypts and decodes.
			_lengthCipher.Reset();
			_lengthCipher.SetKeyNonce(_lengthKey, nonce, 0L);
			// Works on a copy, so the input changes only when output is the input itself, as in
			// the in-place call from TransformPacket.
			byte[] int32 = ByteArrayHelper.SubArray(input, inputOffset, 4);
			_lengthCipher.EncryptBytes(int32);
			if (output != null)
			{
				Asn1Io.ArrayHelper.CopyArray(int32, 0, output, outputOffset, 4);
				return 0;
			}
			return ByteArrayHelper.ToInt32(int32, 0, 4);
		}

		public int TransformPacket(byte[] nonce, byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset)
		{
			if (_packet == null)
			{
				// Nothing is kept when fewer than 4 bytes arrive, so the caller must offer the
				// packet again from its first byte.
				if (inputLength < 4)
				{
					return 0;
				}
				int packetLength;
				// On ChaCha decryption the length arrives encrypted and must be decoded before the
				// buffer can be sized.
				if (_useChaCha && !_encrypt)
				{
					packetLength = EncryptPacketLength(input, inputOffset, nonce, null, 0);
				}
				else
				{
					packetLength = ByteArrayHelper.ToInt32(input, inputOffset, 4);
				}
				int tagBytes = _cipher.GetTagSize() / 8;
				// Bounds the length so 4 + length + tag cannot exceed the largest byte array
				// (0x7FFFFFC7). For example, a 16-byte tag allows up to that less 20.
				if (packetLength < 0 || packetLength > 0x7FFFFFC7 - 4 - tagBytes)
				{
					throw new CngException(1014, "Invalid packet.");
				}
				_packet = new byte[4 + packetLength + tagBytes];
			}
			// Callers pass the same packet start with a growing inputLength. For example, a length
			// of 28 and a 16-byte tag make _packet 48 bytes, so a call with 40 bytes returns 0 and
			// waits.
			if (inputLength >= _packet.Length)
			{
				try
				{
					// For AES-GCM the payload must be a whole number of 16-byte blocks. With a
					// 16-byte tag, a 48-byte packet leaves 28 bytes and is rejected, while a
					// 52-byte packet leaves 32 and passes.
					if (!_useChaCha && (GetOutputLength() - 4 - _cipher.GetTagSize() / 8) % 16 != 0)
					{
						throw new CngException(1014, "Invalid packet.");
					}
					if (_useChaCha && _encrypt)
					{
						// Encrypts the length in place in the caller's input before the copy, so
						// _packet and the output carry the encrypted length.
						EncryptPacketLength(input, inputOffset, nonce, input, inputOffset);
					}
					Asn1Io.ArrayHelper.CopyArray(input, inputOffset, _packet, 0, _packet.Length);
					CryptPacket(nonce, _packet, output, outputOffset);
				}
				catch (System.Exception error)
				{
					var mode = (_encrypt ? "encryption" : "decryption");
					var text = "Packet " + mode + " failed: " + CngException.GetMessage(error);
					throw new CngException(1015, text);
				}
				// The return value is the number of input bytes consumed, which is the whole
				// packet.
				int result = _packet.Length;
				_packet = null;
				return result;
			}
			return 0;
		}

		private void CryptPacket(byte[] nonce, byte[] packet, byte[] output, int outputOffset)
		{
			int packetLength = packet.Length;
			var lengthBytes = new byte[4];
			// The first 4 bytes are copied unchanged to the output and serve as associated data,
			// so the AEAD authenticates the length without encrypting it.
			Asn1Io.ArrayHelper.CopyArray(packet, 0, lengthBytes, 0, lengthBytes.Length);
			Asn1Io.ArrayHelper.CopyArray(packet, 0, output, outputOffset, 4);
			outputOffset += 4;
			int tagLength = _cipher.GetTagSize() / 8;
			IAeadTransform transform = null;
			if (_encrypt)
			{
				_cipher.SetAuthData(lengthBytes);
				_cipher.SetNonce(nonce);
				transform = (IAeadTransform)_cipher.CreateEncryptor();
			}
			else
			{
				_cipher.SetAuthData(lengthBytes);
				_cipher.SetNonce(nonce);
				var tag = new byte[tagLength];
				// On decryption the tag is taken from the last tagLength bytes of the packet. The
				// output then holds the length and plaintext without a tag, while encryption
				// appends a freshly computed tag.
				Asn1Io.ArrayHelper.CopyArray(packet, packetLength - tagLength, tag, 0, tagLength);
				_cipher.SetTag(tag);
				transform = (IAeadTransform)_cipher.CreateDecryptor();
			}
			byte[] payload = transform.TransformFinalBlock(packet, 4, packetLength - 4 - tagLength);
			Asn1Io.ArrayHelper.CopyArray(payload, 0, output, outputOffset, payload.Length);
			if (_encrypt)
			{
				byte[] rightHash = transform.GetTag();
				Asn1Io.ArrayHelper.CopyArray(rightHash, 0, output, outputOffset + payload.Length, rightHash.Length);
			}
			// Increments the caller's nonce array, so the same array must be passed for the next
			// packet to keep sender and receiver in step.
			SessionContext.IncrementNonce(nonce);
		}

		public int GetOutputLength()
		{
			// Gives the size of the packet being gathered, or 0 between packets. The block check
			// in TransformPacket relies on it after _packet is set.
			if (_packet != null)
			{
				return _packet.Length;
			}
			return 0;
		}

		public virtual bool IsReusable()
		{
			return true;
		}

		public virtual bool SupportsMultipleBlocks()
		{
			return true;
		}

		public virtual int InputBlockBytes()
		{
			return 16;
		}

		public virtual int OutputBlockBytes()
		{
			return 16;
		}

		public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			return 0;
		}

		public byte[] TransformFinalBlock(byte[] buff, int offset, int count)
		{
			return null;
		}

		public virtual bool CanReuseTransform
		{
			get
			{
				return IsReusable();
			}
		}

		public virtual bool CanTransformMultipleBlocks
		{
			get
			{
				return SupportsMultipleBlocks();
			}
		}

		public virtual int InputBlockSize
		{
			get
			{
				return InputBlockBytes();
			}
		}

		public virtual int OutputBlockSize
		{
			get
			{
				return OutputBlockBytes();
			}
		}

		protected virtual void ReleaseResources(bool disposing)
		{
			// Only sets the flag, so repeated Dispose or finalizer calls return at once.
			if (_disposed)
			{
				return;
			}
			_disposed = true;
		}

		~PacketCipher()
		{
			ReleaseResources(false);
		}

		public void Dispose()
		{
			ReleaseResources(true);
		}

		private AeadAlgorithm _cipher;

		private bool _encrypt;

		private byte[] _lengthKey;

		private bool _useChaCha;

		private ChaCha20Stream _lengthCipher;

		/// <summary>
		/// Buffer for the packet being gathered, sized from its length prefix; null means the next
		/// call starts a new packet.
		/// </summary>
		private byte[] _packet;

		private bool _disposed;
	}
