/*
 * Implements an AEAD block cipher over BCryptNative. The constructor opens an AES provider handle,
 * SetKey imports the key bytes into a key handle, and CreateEncryptor or CreateDecryptor stores
 * any key, IV, associated data and tag it is given before building a transform. Each CngEncryptor
 * or CngDecryptor owns a private CngTransform that reads IV, associated data, tag and tag size
 * from the cipher when built, then calls Encrypt or Decrypt with the shared key handle and its own
 * cipher state. In authenticated modes with buffering on, bytes that do not fill a block are held
 * back between calls and flushed by TransformFinalBlock.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Certificates;

abstract partial class CngBlockCipher : AeadAlgorithm {
	/// <summary>
	/// Set by ImportKeyBlob and passed to every native Encrypt and Decrypt call.
	/// </summary>
	private nint keyHandle = IntPtr.Zero;

	private string chainingMode = BCryptNative.ChainModeGcm;

	/// <summary>
	/// Copied into each new encryptor or decryptor as its bypass-buffering setting; changing it
	/// later does not affect transforms already created.
	/// </summary>
	private bool useSoftwareMode;

	public bool GetUseSoftwareMode() {
		return useSoftwareMode;
	}

	public void SetUseSoftwareMode(bool value) {
		useSoftwareMode = value;
	}

	protected nint algorithmHandle = IntPtr.Zero;

	private nint keyObject = IntPtr.Zero;

	internal static int FlagNone = 0;

	internal static int FlagPadBlock = 1;

	internal static int FlagReuse = 2;

	public static string ProviderName = "Microsoft Primitive Provider";

	public CngBlockCipher() {
		LegalBlockSizesValue = new KeySizes[1] {
			new KeySizes( 128, 128, 0)
		};
		LegalKeySizesValue = new KeySizes[1] {
			new KeySizes( 128, 256, 64)
		};
		LegalTagSizesValue = new KeySizes[1] {
			new KeySizes( 96, 128, 8)
		};
		BlockSizeValue = 128;
		KeySizeValue = 128;
		FeedbackSizeValue = 128;
		// A CryptographicException from setting the default 128-bit tag size is swallowed so
		// construction goes on to open the provider.
		try {
			SetTagSize( 128 );
		} catch( CryptographicException) {}

		// Any non-zero status from opening the provider is raised as CngException 1003.
		if( BCryptNative.OpenAlgorithmProvider( out algorithmHandle, "AES", ProviderName, 0 ) != 0 ) {
			throw new CngException( 1003, "Cannot open AES algorithm provider.");
		}
	}

	/// <summary>
	/// True for any chaining mode other than CBC; transforms use it to decide whether to process
	/// blocks and hold back partial ones.
	/// </summary>
	public bool IsAuthenticatedMode {
		get {
			return chainingMode != BCryptNative.ChainModeCbc;
		}
	}

	/// <summary>
	/// Null arguments keep the cipher's current key, IV or associated data, so the transform is
	/// built from whatever was set before.
	/// </summary>
	public override IAeadTransform CreateEncryptor(byte[] key, byte[] iv, byte[] authData) {
		if( key != null) {
			SetKey( key );
		}

		if( iv != null) {
			SetIV( iv );
		}

		if( authData != null) {
			SetAuthData( authData );
		}

		return new CngEncryptor( this);
	}

	public override IAeadTransform CreateDecryptor(byte[] key, byte[] iv, byte[] authData, byte[] tag) {
		if( key != null) {
			SetKey( key );
		}

		if( iv != null) {
			SetIV( iv );
		}

		if( authData != null) {
			SetAuthData( authData );
		}

		if( tag != null) {
			SetTag( tag );
		}

		return new CngDecryptor( this);
	}

	public override void GenerateKey() {
		SetKey( CryptoCompat.GenerateRandomBytes( KeySizeValue / 8));
	}

	/// <summary>
	/// Every key change re-imports the key, so transforms created afterwards use the new key
	/// handle.
	/// </summary>
	public override void SetKey(byte[] key) {
		base.SetKey( key );
		ImportKeyBlob();
	}

	~CngBlockCipher() {
		Dispose( false );
	}

	/// <summary>
	/// The provider's reported object length sizes the unmanaged key object, and ReleaseKey runs
	/// before the new buffer is allocated.
	/// </summary>
	private void ImportKeyBlob() {
		var objectLength = BitConverter.ToInt32( BCryptNative.GetProperty( algorithmHandle, BCryptNative.ObjectLengthProperty), 0);
		ReleaseKey();
		keyObject = Marshal.AllocHGlobal( objectLength );
		int versionSize = 4;
		int lengthSize = 4;
		// Blob layout is magic, a 4-byte version, a 4-byte key length and the key; a 16-byte key
		// gives the magic length plus 24 bytes.
		var blob = new byte[BCryptNative.KeyDataBlobMagic.Length + versionSize + lengthSize + Key.Length];
		int offset = 0;
		PlatformUtil.CopyBytes( BCryptNative.KeyDataBlobMagic, 0, blob, offset, BCryptNative.KeyDataBlobMagic.Length );
		offset += BCryptNative.KeyDataBlobMagic.Length;
		// Only the first version byte is set to 1; the other three stay zero from array creation.
		blob[offset] = 1;
		offset += versionSize;
		PlatformUtil.CopyBytes( BitConverter.GetBytes( Key.Length), 0, blob, offset, lengthSize );
		offset += lengthSize;
		PlatformUtil.CopyBytes( Key, 0, blob, offset, Key.Length );
		var status = BCryptNative.ImportKey( algorithmHandle, IntPtr.Zero, BCryptNative.KeyDataBlob, out keyHandle, keyObject, objectLength, blob, blob.Length, 0U );
		if( status != 0 ) {
			throw new CngException( 1004, string.Format( "Cannot import key, status code:{0}", status ) );
		}
	}

	/// <summary>
	/// Holds the per-message native state for one direction and turns block and final calls into
	/// BCryptNative Encrypt or Decrypt calls.
	/// </summary>
	private class CngTransform : IAeadTransform {
		private CngBlockCipher owner;

		private BCryptNative.CipherState state;

		private byte[] macContext;

		private bool encrypting;

		private bool finalized;

		private byte[] pendingBytes;

		private bool bypassBuffering;

		public bool GetBypassBuffering() {
			return bypassBuffering;
		}

		public void SetBypassBuffering(bool value) {
			bypassBuffering = value;
		}

		public CngTransform(CngBlockCipher cipher, bool encrypt) {
			owner = cipher;
			encrypting = encrypt;
			if( encrypt ) {
				// Encryption starts from an empty tag, which InitializeState replaces with a
				// zeroed buffer; decryption uses the tag stored on the cipher.
				InitializeState( cipher.IV, cipher.GetAuthData(), ConfigurableProvider.EmptyBytes, cipher.GetTagSize() );
			} else {
				InitializeState( cipher.IV, cipher.GetAuthData(), cipher.GetTag(), cipher.GetTagSize() );
			}
		}

		private void InitializeState(byte[] nonce, byte[] authData, byte[] tag, int tagSize) {
			try {
				// Bytes 4 to 7 of the auth tag length property are read as the largest tag length,
				// which sizes both the MAC context and the state's tag space.
				var tagLengths = BCryptNative.GetProperty( owner.algorithmHandle, BCryptNative.AuthTagLengthProperty);
				var maxTagLength = BitConverter.ToInt32(new byte[4] {
					tagLengths[4],
					tagLengths[5],
					tagLengths[6],
					tagLengths[7]
				}, 0 );
				macContext = new byte[maxTagLength];
				// A 128-bit tag size gives a 16-byte zero tag when none was supplied.
				if( tag == null || tag.Length == 0 ) {
					tag = new byte[tagSize / 8];
				}

				// The old state is disposed before it is replaced, so a Restart releases it first.
				state.Dispose();
				state = new BCryptNative.CipherState( nonce, authData, tag, maxTagLength );
				// This flag makes TransformCore hold back bytes that do not complete a block until
				// a later call or the final block.
				if( owner.IsAuthenticatedMode && !bypassBuffering ) {
					state.Flags |= FlagPadBlock;
				}
			} catch {
				Dispose();
				throw;
			}
		}

		public byte[] GetTag() {
			var tag = new byte[state.TagLength];
			Marshal.Copy( state.TagPointer, tag, 0, state.TagLength );
			return tag;
		}

		public void AddAuthData(byte[] data) {
			state.SetAuthData( data );
		}

		public void SetTag(byte[] tag) {
			state.SetTag( tag );
		}

		public bool CanReuseTransform => false;

		public bool CanTransformMultipleBlocks => true;

		public int InputBlockSize => owner.BlockSize;

		public int OutputBlockSize => owner.BlockSize;

		/// <summary>
		/// Outside authenticated mode nothing is transformed and zero bytes are reported.
		/// </summary>
		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			if( !owner.IsAuthenticatedMode ) {
				return 0;
			}

			var output = TransformCore( inputBuffer, inputOffset, inputCount );
			Array.Copy( output, 0, outputBuffer, outputOffset, output.Length);
			return output.Length;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			// Only the first final call does work; later ones return an empty array until Restart
			// clears the flag.
			if( finalized ) {
				return ConfigurableProvider.EmptyBytes;
			}

			finalized = true;
			// For GCM decryption the state's tag length must equal the configured tag size in
			// bytes, or CngException 2001 is thrown before any data is decrypted.
			if( !encrypting && owner.chainingMode == BCryptNative.ChainModeGcm) {
				var message = "Failed to decrypt: invalid cipher/tag.";
				if( owner.GetTagSize() / 8 != GetTag().Length) {
					throw new CngException( 2001, message );
				}
			}

			// Clearing the pad-block flag lets the last call process every remaining byte,
			// including a partial block.
			state.Flags &= ~FlagPadBlock;
			return TransformCore( inputBuffer, inputOffset, inputCount );
		}

		/// <summary>
		/// Prepends held-back bytes, trims a partial trailing block while the pad-block flag is
		/// set, and sends the rest to BCryptNative.
		/// </summary>
		private byte[] TransformCore(byte[] data, int offset, int count) {
			if( !bypassBuffering && pendingBytes != null && pendingBytes.Length != 0) {
				var combined = new byte[pendingBytes.Length + count];
				PlatformUtil.CopyBytes( pendingBytes, 0, combined, 0, pendingBytes.Length );
				PlatformUtil.CopyBytes( data, offset, combined, pendingBytes.Length, count );
				pendingBytes = null;
				data = combined;
				offset = 0;
				count = data.Length;
			}

			byte[] buffer = null;
			try {
				buffer = data;
				// With a 128-bit block, 40 input bytes leave a remainder of 8, so those 8 go to
				// pendingBytes and 32 are processed now.
				if( ( state.Flags & FlagPadBlock ) == FlagPadBlock) {
					var remainder = count % ( owner.BlockSize / 8);
					if( remainder > 0) {
						count -= remainder;
						pendingBytes = ByteArrayHelper.CopyOfRange( buffer, offset + count, remainder );
					}
				}

				// A separate array is made only when the data does not already start at zero and
				// span the whole array.
				if( offset > 0 || count != data.Length ) {
					buffer = new byte[count];
					Array.Copy( data, offset, buffer, 0, buffer.Length);
				}

				if( bypassBuffering && count == 0 ) {
					return ConfigurableProvider.EmptyBytes;
				}

				if( encrypting) {
					return BCryptNative.Encrypt( owner.keyHandle, buffer, macContext, ref state );
				}

				return BCryptNative.Decrypt( owner.keyHandle, buffer, macContext, ref state );
			} finally {
				// Only temporary copies are zeroed; the caller's array is left as it is.
				if( buffer != data ) {
					Array.Clear( buffer, 0, buffer.Length);
				}
			}
		}

		~CngTransform() {
			Dispose( false );
		}

		public void Dispose() {
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		private void Dispose(bool disposing) {
			state.Dispose();
		}

		/// <summary>
		/// Prepares for a new message by clearing the finalized flag and rebuilding the state, then
		/// records the new tag size on the owning cipher.
		/// </summary>
		public void Restart(byte[] nonce, byte[] authData, byte[] tag, int tagSize) {
			finalized = false;
			InitializeState( nonce, authData, tag, tagSize );
			owner.SetTagSize( tagSize );
		}
	}

	/// <summary>
	/// Encrypting adapter: the base class collects input into chainBlock, and each full block is
	/// encrypted in place by the shared CngTransform.
	/// </summary>
	internal class CngEncryptor : BlockCipherTransform, IAeadTransform {
		private CngTransform transform;

		public CngEncryptor(CngBlockCipher cipher)
		: base( cipher.IV, cipher.BlockSize / 8, cipher.BlockSize / 8, CipherMode.CBC, PaddingMode.None, cipher.FeedbackSize ) {
			transform = new CngTransform( cipher, true);
			directMode = true;
			transform.SetBypassBuffering( cipher.GetUseSoftwareMode() );
		}

		public bool GetBypassBuffering() {
			return transform.GetBypassBuffering();
		}

		public void SetBypassBuffering(bool value) {
			transform.SetBypassBuffering( value );
		}

		public override void ProcessAad(byte[] nonce, byte[] authData, int tagSize) {
			transform.Restart( nonce, authData, ConfigurableProvider.EmptyBytes, tagSize );
		}

		protected override void TransformCurrentBlock() {
			transform.TransformBlock( chainBlock, 0, chainBlock.Length, chainBlock, 0 );
		}

		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			return transform.TransformFinalBlock( inputBuffer, inputOffset, inputCount );
		}

		public byte[] GetTag() {
			return transform.GetTag();
		}

		/// <summary>
		/// The argument is ignored; encryption takes associated data only from the cipher at
		/// construction or from ProcessAad.
		/// </summary>
		public void AddAuthData(byte[] data) {}

		public void SetTag(byte[] tag) {
			throw new CngException( "Encrypt cannot set tag." );
		}
	}

	/// <summary>
	/// Decrypting counterpart of CngEncryptor, which also forwards associated data and the expected
	/// tag to its CngTransform.
	/// </summary>
	internal class CngDecryptor : CipherModeTransform, IAeadTransform {
		private CngTransform transform;

		public CngDecryptor(CngBlockCipher cipher)
		: base( cipher.IV, cipher.BlockSize / 8, cipher.BlockSize / 8, CipherMode.CBC, PaddingMode.None, cipher.FeedbackSize ) {
			transform = new CngTransform( cipher, false);
			directMode = true;
			transform.SetBypassBuffering( cipher.GetUseSoftwareMode() );
		}

		public bool GetBypassBuffering() {
			return transform.GetBypassBuffering();
		}

		public void SetBypassBuffering(bool value) {
			transform.SetBypassBuffering( value );
		}

		/// <summary>
		/// Restarts with the supplied tag, whereas the encryptor's ProcessAad always passes an
		/// empty one.
		/// </summary>
		public override void ResetState(byte[] nonce, byte[] authData, byte[] tag, int tagSize) {
			transform.Restart( nonce, authData, tag, tagSize );
		}

		protected override void TransformCurrentBlock() {
			transform.TransformBlock( chainBlock, 0, chainBlock.Length, chainBlock, 0 );
		}

		public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			return transform.TransformFinalBlock( inputBuffer, inputOffset, inputCount );
		}

		public void AddAuthData(byte[] data) {
			transform.AddAuthData( data );
		}

		public byte[] GetTag() {
			return transform.GetTag();
		}

		public void SetTag(byte[] tag) {
			transform.SetTag( tag );
		}
	}
}
