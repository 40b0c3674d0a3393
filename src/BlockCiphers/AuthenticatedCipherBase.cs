/*
 * Three nested transforms let an AuthenticatedCipherBase run authenticated encryption or
 * decryption through ICryptoTransform and the block base classes. AuthenticatedEncryptor does the
 * work: it builds an LN.H state from the cipher's IV, its y() key, associated data and tag size,
 * sends data to LN.D when encrypting or LN.M when decrypting, and moves tag bytes through
 * GetOutputBytes and SetInputBytes. AuthenticatedDecryptorAdapter and AuthenticatedStreamAdapter
 * forward to an inner transform held in f or h, running its TransformBlock in place over the base
 * buffer kn. ProcessAuthenticated, reached through SetParameters, clears the finished flag so the
 * same object can take another message.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BlockCiphers
{
	internal abstract partial class AuthenticatedCipherBase : AuthenticatedModeBase
	{
		private partial class AuthenticatedEncryptor : IAuthenticatedCipher, ICryptoTransform, IDisposable
		{
			/// <summary>
			/// Flag H, when set, keeps Initialize from setting ahx and Transform from prepending
			/// held-back bytes, and lets an empty Transform return Vd.S without calling the state.
			/// </summary>
			public bool ReadFlag()
			{
				return this.aib.H;
			}

			public void SetFlag(bool value)
			{
				this.aib.H = value;
			}

			/// <summary>
			/// Fields are reset before the owning cipher and the direction are stored; encryption
			/// starts with Vd.S as associated data, while decryption takes it from cipher.e().
			/// </summary>
			public AuthenticatedEncryptor(AuthenticatedCipherBase cipher, bool encrypt)
			{
				this.aib = new MA.W();
				this.aib.S = null;
				this.ahz = false;
				this.aib.T = false;
				this.aia = null;
				this.aib.H = false;
				this.aib.S = cipher;
				this.ahz = encrypt;
				if (encrypt)
				{
					this.Initialize(cipher.IV, cipher.y(), Vd.S, cipher.t());
					return;
				}
				this.Initialize(cipher.IV, cipher.y(), cipher.e(), cipher.t());
			}

			private void Initialize(byte[] iv, byte[] key, byte[] aad, int tag_size)
			{
				try
				{
					byte[] array = (byte[])LN.Q(this.aib.S.k, LN.a);
					int num = BitConverter.ToInt32(new byte[]
					{
						array[4],
						array[5],
						array[6],
						array[7]
					}, 0);
					this.aib.u = new byte[num];
					// Missing or empty associated data is replaced by a zero-filled array of that
					// length.
					if (aad == null || aad.Length == 0)
					{
						aad = new byte[num];
					}
					// The old state is disposed before it is replaced, so a reinitialization
					// through ProcessAuthenticated does not leave it held.
					this.l.Dispose();
					this.l = new LN.H(iv, key, aad);
					// When the cipher's D is set and H is clear, bit ahx makes Transform hold back
					// any partial block until the next call.
					if (this.aib.S.D && !this.aib.H)
					{
						this.l.h |= AuthenticatedCipherBase.ahx;
					}
				}
				catch
				{
					// A failure disposes the half-built state before the exception is rethrown.
					this.Dispose();
					throw;
				}
			}

			/// <summary>
			/// Copies r bytes out of native memory at ahw into a new managed array;
			/// TransformFinalBlock checks this length against the tag size.
			/// </summary>
			public byte[] GetOutputBytes()
			{
				byte[] array = new byte[this.l.r];
				Marshal.Copy(this.l.ahw, array, 0, this.l.r);
				return array;
			}

			public void SetInputBytes(byte[] tag)
			{
				this.l.m(tag);
			}

			public bool CanReuseTransform
			{
				get
				{
					return false;
				}
			}

			public bool CanTransformMultipleBlocks
			{
				get
				{
					return true;
				}
			}

			public int InputBlockSize
			{
				get
				{
					return this.aib.S.BlockSize;
				}
			}

			public int OutputBlockSize
			{
				get
				{
					return this.aib.S.BlockSize;
				}
			}

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				// With the cipher's D clear, nothing is processed or written and 0 is returned;
				// otherwise the returned length follows Transform, which can differ from
				// inputCount when bytes are held back or prepended.
				if (!this.aib.S.D)
				{
					return 0;
				}
				byte[] array = this.Transform(inputBuffer, inputOffset, inputCount);
				Array.Copy(array, 0, outputBuffer, outputOffset, array.Length);
				return array.Length;
			}

			public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				// Only the first call finishes the message; later calls return Vd.S until
				// ProcessAuthenticated clears T.
				if (this.aib.T)
				{
					return Vd.S;
				}
				this.aib.T = true;
				// When decrypting and the cipher's P.i equals LN.o, the output length must match
				// the tag size: a t() of 128 requires 16 bytes, and any other length throws
				// AeadTagException with code 2001.
				if (!this.ahz && this.aib.S.P.i == LN.o)
				{
					string strMsg = "Failed to decrypt: invalid cipher/tag.";
					if (this.aib.S.t() / 8 != this.GetOutputBytes().Length)
					{
						throw new AeadTagException(2001, strMsg);
					}
				}
				// Clearing ahx makes this last Transform process every remaining byte instead of
				// holding a partial block back.
				this.l.h &= ~AuthenticatedCipherBase.ahx;
				return this.Transform(inputBuffer, inputOffset, inputCount);
			}

			private byte[] Transform(byte[] buf, int offset, int count)
			{
				// Bytes held back by the previous call go before the new input: with 5 held bytes
				// and count 20, the call works on a fresh 25-byte array from offset 0.
				if (!this.aib.H && this.aia != null && this.aia.Length > 0)
				{
					byte[] array = new byte[this.aia.Length + count];
					VU.k(this.aia, 0, array, 0, this.aia.Length);
					VU.k(buf, offset, array, this.aia.Length, count);
					this.aia = null;
					buf = array;
					offset = 0;
					count = buf.Length;
				}
				byte[] key = null;
				byte[] result2;
				try
				{
					key = buf;
					if ((this.l.h & AuthenticatedCipherBase.ahx) == AuthenticatedCipherBase.ahx)
					{
						// With ahx set only whole blocks are processed: for a BlockSize of 128
						// bits and count 25, the trailing 9 bytes go to aia and 16 are passed on.
						int num = count % (this.aib.S.BlockSize / 8);
						if (num > 0)
						{
							count -= num;
							this.aia = VH.b(key, offset + count, num);
						}
					}
					// A slice is copied out so LN.D and LN.M receive an array holding exactly the
					// bytes to process.
					if (offset > 0 || count != buf.Length)
					{
						key = new byte[count];
						Array.Copy(buf, offset, key, 0, key.Length);
					}
					// With H set and nothing left to process, the state is not called and Vd.S is
					// returned.
					if (!this.aib.H || count != 0)
					{
						if (this.ahz)
						{
							result2 = LN.D(this.aib.S.P.d, key, this.aib.u, ref this.l);
						}
						else
						{
							result2 = LN.M(this.aib.S.P.d, key, this.aib.u, ref this.l);
						}
					}
					else
					{
						result2 = Vd.S;
					}
				}
				finally
				{
					// Only a copy made here is zeroed; the caller's buffer is left as it was.
					if (key != buf)
					{
						Array.Clear(key, 0, key.Length);
					}
				}
				return result2;
			}

			/// <summary>
			/// The finalizer and Dispose both end in l.Dispose, so the state is disposed even if
			/// Dispose is never called.
			/// </summary>
			~AuthenticatedEncryptor()
			{
				this.Dispose(false);
			}

			public void Dispose()
			{
				this.Dispose(true);
				GC.SuppressFinalize(this);
			}

			private void Dispose(bool disposing)
			{
				this.l.Dispose();
			}

			/// <summary>
			/// Clears T so TransformFinalBlock works again, rebuilds the state, then stores
			/// tag_size on the cipher through t for the final tag length check.
			/// </summary>
			public void ProcessAuthenticated(byte[] iv, byte[] key, byte[] aad, int tag_size)
			{
				this.aib.T = false;
				this.Initialize(iv, key, aad, tag_size);
				this.aib.S.t(tag_size);
			}
		}

		private partial class AuthenticatedDecryptorAdapter : BlockEncryptorBase, IAuthenticatedCipher, ICryptoTransform, IDisposable
		{
			public bool ReadFlag()
			{
				return this.f.ReadFlag();
			}

			public void SetFlag(bool value)
			{
				this.f.SetFlag(value);
			}

			public override void SetParameters(byte[] iv, byte[] key, int tag_size)
			{
				// Associated data is Vd.S here, whereas the stream adapter passes its caller's aad
				// through.
				this.f.ProcessAuthenticated(iv, key, Vd.S, tag_size);
			}

			protected override void EncryptBlocks()
			{
				// Runs the inner transform in place over the whole of kn; the byte count it
				// returns is not used.
				this.f.TransformBlock(base.kn, 0, base.kn.Length, base.kn, 0);
			}

			public override byte[] TransformFinalBlock(byte[] input, int offset, int length)
			{
				return this.f.TransformFinalBlock(input, offset, length);
			}

			public byte[] GetOutputBytes()
			{
				return this.f.GetOutputBytes();
			}

			/// <summary>
			/// The tag passed in is discarded; only the stream adapter forwards one.
			/// </summary>
			public void SetInputBytes(byte[] tag)
			{
			}
		}

		private partial class AuthenticatedStreamAdapter : BlockDecryptorBase, IAuthenticatedCipher, ICryptoTransform, IDisposable
		{
			public bool ReadFlag()
			{
				return this.h.ReadFlag();
			}

			public void SetFlag(bool value)
			{
				this.h.SetFlag(value);
			}

			public override void SetParameters(byte[] iv, byte[] key, byte[] aad, int tag_size)
			{
				this.h.ProcessAuthenticated(iv, key, aad, tag_size);
			}

			protected override void DecryptBlocks()
			{
				this.h.TransformBlock(base.kn, 0, base.kn.Length, base.kn, 0);
			}

			public override byte[] TransformFinalBlock(byte[] input, int offset, int count)
			{
				return this.h.TransformFinalBlock(input, offset, count);
			}

			public byte[] GetOutputBytes()
			{
				// Always throws NotSupportedException; tags go in only, through SetInputBytes.
				throw new NotSupportedException();
			}

			public void SetInputBytes(byte[] tag)
			{
				this.h.SetInputBytes(tag);
			}
		}
	}
}
