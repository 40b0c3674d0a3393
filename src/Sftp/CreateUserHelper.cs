/*
 * Wraps Windows native cryptography calls for two jobs: Diffie-Hellman key-pair generation and
 * shared-secret derivation, and DSA key import, generation, export, signing and verification. Both
 * classes follow the same pattern. They build little-endian binary key blobs by hand, pass them to
 * the native provider, and query buffer sizes with a first call before a second call fills the
 * buffer. DiffieHellmanHelper is stateless and opens and releases every handle within one call.
 * CngDsaImplementation holds one native key handle plus a cached DSAParameters copy, and most of
 * its methods depend on that handle being set, either by import or by lazy generation.
 */
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
namespace Sftp
{
	internal class DiffieHellmanHelper
	{
		/// <summary>
		/// Returns a two-element array: index 0 is the private value and index 1 is the public
		/// value. The prime and generator are padded to keyLength bytes and written into a
		/// parameter blob laid out as header length, magic, key length, prime, generator. That blob
		/// is set on a freshly generated key before it is finalized. The finalized key is then
		/// exported as a private blob and sliced apart.
		/// </summary>
		public static BigNumber[] GenerateDhKeyPair(BigNumber generator, BigNumber prime, int keySizeBits)
		{
			IntPtr algorithmHandle = IntPtr.Zero;
			IntPtr keyHandle = IntPtr.Zero;
			// Integer division drops any partial byte. For example, 2048 gives 256 and 2047 gives
			// 255.
			int keyLength = keySizeBits / 8;
			// 512 bytes is 4096 bits. The check runs before any native handle exists, so throwing
			// here needs no cleanup.
			if (keyLength > 512)
			{
				throw new CryptoException(1004, "The DH key size should less than or equal to 4096 bits.");
			}
			byte[] primeBytes = BigNumberHelper.PadToLength(keyLength, prime.ToByteArray());
			byte[] generatorBytes = BigNumberHelper.PadToLength(keyLength, generator.ToByteArray());
			// This call sits outside the try block, so a failed open throws before there is
			// anything to release.
			int status = NativeMethods.BCryptOpenAlgorithmProvider(out algorithmHandle, NativeMethods.DhAlgorithm, null, 0);
			if (status != 0)
			{
				throw new CryptoException(1003, "Cannot open Diffie Hellman algorithm provider.");
			}
			BigNumber[] result;
			try
			{
				status = NativeMethods.BCryptGenerateKeyPair(algorithmHandle, out keyHandle, keyLength * 8, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot generate Diffie Hellman key pair.");
				}
				// Three 4-byte fields are followed by the prime and the generator. For a 2048-bit
				// key that is 12 + 256 * 2 = 524 bytes, and the first field records that total.
				int headerLength = 12 + keyLength * 2;
				byte[] parameterBlob = new byte[headerLength];
				byte[] headerLengthBytes = BitConverter.GetBytes(headerLength);
				byte[] keyLengthBytes = BitConverter.GetBytes(keyLength);
				int offset = 0;
				Array.Copy(headerLengthBytes, 0, parameterBlob, offset, 4);
				offset += 4;
				Array.Copy(NativeMethods.DhParametersMagic, 0, parameterBlob, offset, 4);
				offset += 4;
				Array.Copy(keyLengthBytes, 0, parameterBlob, offset, 4);
				offset += 4;
				Array.Copy(primeBytes, 0, parameterBlob, offset, keyLength);
				offset += keyLength;
				Array.Copy(generatorBytes, 0, parameterBlob, offset, keyLength);
				offset += keyLength;
				// The parameters must be set after BCryptGenerateKeyPair and before
				// BCryptFinalizeKeyPair, which is the order these calls follow.
				status = NativeMethods.BCryptSetProperty(keyHandle, NativeMethods.DhParametersProperty, parameterBlob, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot import Diffie Hellman parameters.");
				}
				status = NativeMethods.BCryptFinalizeKeyPair(keyHandle, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot generate Diffie Hellman key pair.");
				}
				int exportLength = 0;
				// A null buffer makes this first export only report the needed size in
				// exportLength. The second call then fills a buffer of that size.
				status = NativeMethods.BCryptExportKey(keyHandle, IntPtr.Zero, NativeMethods.DhPrivateBlob, null, 0, out exportLength, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot generate Diffie Hellman key pair.");
				}
				byte[] keyBlob = new byte[exportLength];
				status = NativeMethods.BCryptExportKey(keyHandle, IntPtr.Zero, NativeMethods.DhPrivateBlob, keyBlob, keyBlob.Length, out exportLength, 0);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot generate Diffie Hellman key pair.");
				}
				// The exported blob has an 8-byte header with the part length at offset 4, then
				// prime, generator, public and private parts, each partLength long. With
				// partLength 256, the public part starts at 520 and the private part at 776.
				int partLength = (int)ByteUtil.ReadLittleEndian(keyBlob, 4, 4);
				byte[] publicKey = new byte[partLength];
				byte[] privateKey = new byte[partLength];
				Array.Copy(keyBlob, 8 + 2 * partLength, publicKey, 0, partLength);
				Array.Copy(keyBlob, 8 + 3 * partLength, privateKey, 0, partLength);
				result = new BigNumber[]
				{
					new BigNumber(1, privateKey),
					new BigNumber(1, publicKey)
				};
			}
			finally
			{
				// Runs on success and on every throw inside the try. Handles that were never
				// obtained stay zero and are skipped.
				if (algorithmHandle != IntPtr.Zero)
				{
					NativeMethods.BCryptCloseAlgorithmProvider(algorithmHandle, 0);
				}
				if (keyHandle != IntPtr.Zero)
				{
					NativeMethods.BCryptDestroyKey(keyHandle);
				}
			}
			return result;
		}

		/// <summary>
		/// Passes a null local public key, so DeriveSecretCore writes a zero-filled public field
		/// into the private blob it imports.
		/// </summary>
		public static byte[] DeriveAgreementSecret(BigNumber peerPublicKey, BigNumber privateKey, BigNumber prime, BigNumber generator)
		{
			return DiffieHellmanHelper.DeriveSecretFromParties(peerPublicKey, null, privateKey, prime, generator);
		}

		public static byte[] DeriveSecretFromParties(BigNumber peerPublicKey, BigNumber localPublicKey, BigNumber privateKey, BigNumber prime, BigNumber generator)
		{
			// Uses the raw-secret KDF with no hash name or extra data; DeriveSecretCore reverses
			// that output's byte order before returning it.
			return DiffieHellmanHelper.DeriveSecretCore(peerPublicKey, localPublicKey, privateKey, prime, generator, NativeMethods.KdfRawSecret, null, null, null);
		}

		public static byte[] DeriveSecretWithKdf(BigNumber peerPublicKey, BigNumber localPublicKey, BigNumber privateKey, BigNumber prime, BigNumber generator, string hashAlgorithm, byte[] secretPrepend, byte[] secretAppend)
		{
			// Uses the hash KDF. hashAlgorithm must be non-null because its length is read when
			// the KDF buffers are built, while a null or empty prepend or append simply
			// contributes a zero-length buffer.
			return DiffieHellmanHelper.DeriveSecretCore(peerPublicKey, localPublicKey, privateKey, prime, generator, NativeMethods.KdfHash, hashAlgorithm, secretPrepend, secretAppend);
		}

		/// <summary>
		/// Imports the peer's public value and the local private key into the same DH provider,
		/// both with identical padded prime and generator. It then runs secret agreement and
		/// derives bytes with the named KDF. One byte array is reused for both import blobs and is
		/// cleared after the second import. Every native handle and unmanaged buffer is released in
		/// the finally block.
		/// </summary>
		public static byte[] DeriveSecretCore(BigNumber peerPublicKey, BigNumber localPublicKey, BigNumber privateKey, BigNumber prime, BigNumber generator, string kdfName, string hashAlgorithm, byte[] secretPrepend, byte[] secretAppend)
		{
			IntPtr algorithmHandle = IntPtr.Zero;
			IntPtr localKeyHandle = IntPtr.Zero;
			IntPtr secretHandle = IntPtr.Zero;
			IntPtr peerKeyHandle = IntPtr.Zero;
			IntPtr prependBuffer = IntPtr.Zero;
			IntPtr hashNameBuffer = IntPtr.Zero;
			IntPtr appendBuffer = IntPtr.Zero;
			NativeMethods.NativeBuffer[] kdfBuffers = new NativeMethods.NativeBuffer[3];
			GCHandle kdfBuffersHandle = default(GCHandle);
			byte[] keyBlob = null;
			int status = NativeMethods.BCryptOpenAlgorithmProvider(out algorithmHandle, NativeMethods.DhAlgorithm, null, 0);
			if (status != 0)
			{
				throw new CryptoException(1003, "Cannot open Diffie Hellman algorithm provider.");
			}
			byte[] result;
			try
			{
				byte[] primeBytes = prime.ToByteArray();
				// Rounds the prime's byte length to a multiple of 8, going up when the remainder
				// is 4 or more and down otherwise. For example, 257 gives 256, 260 gives 264 and
				// 252 gives 256.
				int keyLength = primeBytes.Length - primeBytes.Length % 8 + ((primeBytes.Length % 8 >= 4) ? 8 : 0);
				if (keyLength > 512)
				{
					throw new CryptoException(1004, "The DH key size should less than or equal to 4096 bits.");
				}
				byte[] peerPublicBytes = BigNumberHelper.PadToLength(keyLength, peerPublicKey.ToByteArray());
				byte[] localPublicBytes;
				if (localPublicKey == null)
				{
					localPublicBytes = new byte[keyLength];
				}
				else
				{
					localPublicBytes = BigNumberHelper.PadToLength(keyLength, localPublicKey.ToByteArray());
				}
				byte[] privateBytes = BigNumberHelper.PadToLength(keyLength, privateKey.ToByteArray());
				primeBytes = BigNumberHelper.PadToLength(keyLength, primeBytes);
				byte[] generatorBytes = BigNumberHelper.PadToLength(keyLength, generator.ToByteArray());
				// Sized for the larger private-blob layout so the same buffer can hold either
				// import.
				int blobLength = 8 + keyLength * 4;
				keyBlob = new byte[blobLength];
				byte[] keyLengthBytes = BitConverter.GetBytes(keyLength);
				// The public import reads only the first 8 + 3 * keyLength bytes: magic, length,
				// prime, generator and peer public value.
				int importLength = 8 + keyLength * 3;
				int offset = 0;
				Array.Copy(NativeMethods.DhPublicMagic, 0, keyBlob, offset, 4);
				offset += 4;
				Array.Copy(keyLengthBytes, 0, keyBlob, offset, 4);
				offset += 4;
				Array.Copy(primeBytes, 0, keyBlob, offset, keyLength);
				offset += keyLength;
				Array.Copy(generatorBytes, 0, keyBlob, offset, keyLength);
				offset += keyLength;
				Array.Copy(peerPublicBytes, 0, keyBlob, offset, keyLength);
				status = NativeMethods.BCryptImportKeyPair(algorithmHandle, IntPtr.Zero, NativeMethods.DhPublicBlob, ref peerKeyHandle, keyBlob, importLength, 0U);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot import Diffie Hellman key pair. A");
				}
				// Rewrites the same buffer from offset 0 with the private layout, which adds the
				// local public value and private value after the generator.
				importLength = 8 + keyLength * 4;
				offset = 0;
				Array.Copy(NativeMethods.DhPrivateMagic, 0, keyBlob, offset, 4);
				offset += 4;
				Array.Copy(keyLengthBytes, 0, keyBlob, offset, 4);
				offset += 4;
				Array.Copy(primeBytes, 0, keyBlob, offset, keyLength);
				offset += keyLength;
				Array.Copy(generatorBytes, 0, keyBlob, offset, keyLength);
				offset += keyLength;
				Array.Copy(localPublicBytes, 0, keyBlob, offset, keyLength);
				offset += keyLength;
				Array.Copy(privateBytes, 0, keyBlob, offset, keyLength);
				status = NativeMethods.BCryptImportKeyPair(algorithmHandle, IntPtr.Zero, NativeMethods.DhPrivateBlob, ref localKeyHandle, keyBlob, importLength, 0U);
				if (status != 0)
				{
					throw new CryptoException(1004, "Cannot import Diffie Hellman key pair.");
				}
				// Wipes the buffer once both imports have succeeded, because it still holds the
				// private key bytes.
				Array.Clear(keyBlob, 0, keyBlob.Length);
				// Agreement combines the local private key with the peer's public key and produces
				// a secret handle for BCryptDeriveKey.
				status = NativeMethods.BCryptSecretAgreement(localKeyHandle, peerKeyHandle, ref secretHandle, 0U);
				if (status != 0)
				{
					throw new CryptoException(1005, "Cannot do Diffie Hellman key exchange.");
				}
				uint secretLength = 0U;
				// When raw-secret KDF is used, this zeroed descriptor is passed as is, with no
				// buffers.
				NativeMethods.KdfBufferDescriptor bufferDescriptor = default(NativeMethods.KdfBufferDescriptor);
				if (kdfName == NativeMethods.KdfHash)
				{
					kdfBuffers[0].BufferType = NativeMethods.KdfHashAlgorithm;
					// The byte length of the UTF-16 name includes its terminating null. For
					// "SHA256", that is (6 + 1) * 2 = 14 bytes.
					kdfBuffers[0].Length = (hashAlgorithm.Length + 1) * 2;
					hashNameBuffer = Marshal.StringToCoTaskMemUni(hashAlgorithm);
					kdfBuffers[0].Buffer = hashNameBuffer;
					kdfBuffers[1].BufferType = NativeMethods.KdfSecretPrepend;
					kdfBuffers[1].Length = ((secretPrepend == null) ? 0 : secretPrepend.Length);
					// A null or empty prepend leaves the pointer zero with length 0, and the
					// finally block then skips freeing it.
					if (secretPrepend != null && secretPrepend.Length > 0)
					{
						prependBuffer = Marshal.AllocHGlobal(secretPrepend.Length);
						Marshal.Copy(secretPrepend, 0, prependBuffer, secretPrepend.Length);
					}
					kdfBuffers[1].Buffer = prependBuffer;
					kdfBuffers[2].BufferType = NativeMethods.KdfSecretAppend;
					kdfBuffers[2].Length = ((secretAppend == null) ? 0 : secretAppend.Length);
					if (secretAppend != null && secretAppend.Length > 0)
					{
						appendBuffer = Marshal.AllocHGlobal(secretAppend.Length);
						Marshal.Copy(secretAppend, 0, appendBuffer, secretAppend.Length);
					}
					kdfBuffers[2].Buffer = appendBuffer;
					bufferDescriptor.BufferCount = kdfBuffers.Length;
					// The buffer array is pinned so the address stored in the descriptor stays
					// valid across both BCryptDeriveKey calls. It is unpinned in the finally
					// block.
					kdfBuffersHandle = GCHandle.Alloc(kdfBuffers, GCHandleType.Pinned);
					bufferDescriptor.Buffers = kdfBuffersHandle.AddrOfPinnedObject();
					bufferDescriptor.Version = 0U;
				}
				// The first call, with a null output, only reports the derived length. The second
				// call writes into an array of that length.
				status = NativeMethods.BCryptDeriveKey(secretHandle, kdfName, ref bufferDescriptor, null, 0U, out secretLength, 0U);
				if (status != 0)
				{
					throw new CryptoException(1005, "Cannot derive Diffie Hellman key pair.");
				}
				byte[] secret = new byte[(long)((ulong)secretLength)];
				status = NativeMethods.BCryptDeriveKey(secretHandle, kdfName, ref bufferDescriptor, secret, secretLength, out secretLength, 0U);
				if (status != 0)
				{
					throw new CryptoException(1005, "Cannot derive Diffie Hellman key pair.");
				}
				if (kdfName == NativeMethods.KdfRawSecret)
				{
					// Only raw-secret output is byte-reversed; hashed KDF output is returned as
					// produced.
					Array.Reverse(secret, 0, secret.Length);
				}
				result = secret;
			}
			finally
			{
				// Each release is guarded by its own zero or IsAllocated check, so a failure at
				// any step frees only what was actually created.
				if (hashNameBuffer != IntPtr.Zero)
				{
					Marshal.FreeCoTaskMem(hashNameBuffer);
				}
				if (kdfBuffersHandle.IsAllocated)
				{
					kdfBuffersHandle.Free();
				}
				if (appendBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(appendBuffer);
				}
				if (prependBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(prependBuffer);
				}
				if (secretHandle != IntPtr.Zero)
				{
					NativeMethods.BCryptDestroySecret(secretHandle);
				}
				if (peerKeyHandle != IntPtr.Zero)
				{
					NativeMethods.BCryptDestroyKey(peerKeyHandle);
				}
				if (localKeyHandle != IntPtr.Zero)
				{
					NativeMethods.BCryptDestroyKey(localKeyHandle);
				}
				if (algorithmHandle != IntPtr.Zero)
				{
					NativeMethods.BCryptCloseAlgorithmProvider(algorithmHandle, 0);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Keeps one native DSA key handle and a DSAParameters cache. Importing parameters normalizes
	/// them and builds a native blob, choosing between two layouts by the size of P. Reading
	/// parameters exports the native key and parses either layout back. Signing and verification
	/// operate on precomputed hash bytes and require the handle to be set.
	/// </summary>
	internal class CngDsaImplementation : IDsaSigner
	{
		public void ImportParameters(System.Security.Cryptography.DSAParameters parameters)
		{
			CreateKeyHandle(parameters);
		}

		/// <summary>
		/// Frees the native key and empties the cache. After this, SignData and VerifyData throw
		/// until a key is imported again or generated through GetParameters.
		/// </summary>
		public void Reset()
		{
			if (keyHandle != IntPtr.Zero)
			{
				BCryptApi.FreeObject(ref keyHandle);
				keyHandle = IntPtr.Zero;
			}
			dsaParameters.P = null;
			dsaParameters.Q = null;
			dsaParameters.G = null;
			dsaParameters.Y = null;
			dsaParameters.X = null;
			dsaParameters.J = null;
			dsaParameters.Seed = null;
			dsaParameters.Counter = 0;
		}

		/// <summary>
		/// Returns the cache as it is, without touching the native key. The cache holds whatever
		/// was last imported or read back.
		/// </summary>
		public System.Security.Cryptography.DSAParameters ExportParameters()
		{
			return dsaParameters;
		}

		/// <summary>
		/// Calls GetParameters with includePrivate true, so it generates a key when none exists and
		/// returns the private value X as well.
		/// </summary>
		public System.Security.Cryptography.DSAParameters ExportPartial(int keySize)
		{
			return GetParameters(keySize, true);
		}

		/// <summary>
		/// Stores and normalizes the parameters, frees any previous key, and builds an import blob
		/// from P, Q, G, Y and, when present, X. P's length selects the layout: 512 to 1024 bits
		/// use the first layout, and above 1024 up to 3072 bits use the second. The provider handle
		/// is released in a finally block after the import.
		/// </summary>
		public void CreateKeyHandle(System.Security.Cryptography.DSAParameters parameters)
		{
			uint status = 0U;
			dsaParameters = parameters;
			// Normalization runs on the cached copy before P.Length is read, so the key size below
			// reflects the normalized P.
			BigNumberHelper.NormalizeParameters(ref dsaParameters);
			IntPtr providerHandle = IntPtr.Zero;
			if (keyHandle != IntPtr.Zero)
			{
				BCryptApi.FreeObject(ref keyHandle);
				keyHandle = IntPtr.Zero;
			}
			status = BCryptApi.OpenStorageProvider(out providerHandle, BCryptApi.StorageProviderName, 0);
			if (status != 0U)
			{
				CheckStatus(status);
			}
			byte[] magic;
			string keyBlobType;
			ByteBuffer blob = new ByteBuffer();
			// For example, a 128-byte P gives 1024 bits and takes the first layout, while a
			// 256-byte P gives 2048 bits and takes the second.
			int keySizeBits = dsaParameters.P.Length * 8;
			if (keySizeBits >= 512 && keySizeBits <= 1024)
			{
				// A non-empty X selects the private magic and blob type; otherwise only the public
				// parts are written.
				if (dsaParameters.X != null && dsaParameters.X.Length > 0)
				{
					magic = NativeMethods.DsaPrivateMagic;
					keyBlobType = NativeMethods.DsaPrivateBlob;
				}
				else
				{
					magic = NativeMethods.DsaPublicMagic;
					keyBlobType = NativeMethods.DsaPublicBlob;
				}
				blob.Write(magic);
				blob.Write(ByteUtil.ToLittleEndian(keySizeBits / 8, 4));
				// The counter is written big-endian ahead of the seed. Without a seed, four 0xFF
				// bytes stand in for the counter and Q.Length 0xFF bytes for the seed. ReadKeyBlob
				// treats a counter that reads back as -1 as meaning no seed.
				if (dsaParameters.Seed != null && dsaParameters.Seed.Length > 0)
				{
					blob.Write(ByteUtil.ToBigEndian(dsaParameters.Counter, 4));
					blob.Write(dsaParameters.Seed);
				}
				else
				{
					blob.Write(new byte[]
					{
						byte.MaxValue,
						byte.MaxValue,
						byte.MaxValue,
						byte.MaxValue
					});
					for (int i = 0; i < dsaParameters.Q.Length; i++)
					{
						blob.WriteByte(byte.MaxValue);
					}
				}
				blob.Write(dsaParameters.Q);
				blob.Write(dsaParameters.P);
				blob.Write(dsaParameters.G);
				blob.Write(dsaParameters.Y);
				if (magic == NativeMethods.DsaPrivateMagic)
				{
					blob.Write(dsaParameters.X);
				}
			}
			else
			{
				// Sizes below 512 bits also reach this branch and are rejected here, because they
				// are at most 1024.
				if (keySizeBits <= 1024 || keySizeBits > 3072)
				{
					throw new CryptoException("Inner Error: Unsupported key size");
				}
				if (dsaParameters.X != null && dsaParameters.X.Length > 0)
				{
					magic = NativeMethods.DsaPrivateMagicV2;
					keyBlobType = NativeMethods.DsaPrivateBlob;
				}
				else
				{
					magic = NativeMethods.DsaPublicMagicV2;
					keyBlobType = NativeMethods.DsaPublicBlob;
				}
				blob.Write(magic);
				blob.Write(ByteUtil.ToLittleEndian(keySizeBits / 8, 4));
				blob.Write(ByteUtil.ToLittleEndian(1L, 4));
				blob.Write(ByteUtil.ToLittleEndian(1L, 4));
				if (dsaParameters.Seed != null && dsaParameters.Seed.Length > 0)
				{
					// With a seed, the layout is seed length, group size (Q length), big-endian
					// counter, then the seed bytes.
					blob.Write(ByteUtil.ToLittleEndian(dsaParameters.Seed.Length, 4));
					blob.Write(ByteUtil.ToLittleEndian(dsaParameters.Q.Length, 4));
					blob.Write(ByteUtil.ToBigEndian(dsaParameters.Counter, 4));
					blob.Write(dsaParameters.Seed);
				}
				else
				{
					// Without a seed, the seed-length field is set to Q.Length, which matches the
					// Q.Length filler bytes written after the counter.
					blob.Write(ByteUtil.ToLittleEndian(dsaParameters.Q.Length, 4));
					blob.Write(ByteUtil.ToLittleEndian(dsaParameters.Q.Length, 4));
					blob.Write(new byte[]
					{
						byte.MaxValue,
						byte.MaxValue,
						byte.MaxValue,
						byte.MaxValue
					});
					for (int j = 0; j < dsaParameters.Q.Length; j++)
					{
						blob.WriteByte(byte.MaxValue);
					}
				}
				blob.Write(dsaParameters.Q);
				blob.Write(dsaParameters.P);
				blob.Write(dsaParameters.G);
				blob.Write(dsaParameters.Y);
				if (magic == NativeMethods.DsaPrivateMagicV2)
				{
					blob.Write(dsaParameters.X);
				}
			}
			try
			{
				// Sets keyHandle through the out argument. The finally block releases the provider
				// handle whether or not the import succeeds.
				status = BCryptApi.ImportKey(providerHandle, IntPtr.Zero, keyBlobType, IntPtr.Zero, out keyHandle, blob.GetBuffer(), blob.GetLength(), 0);
				if (status != 0U)
				{
					CheckStatus(status);
				}
			}
			finally
			{
				BCryptApi.FreeObject(ref providerHandle);
			}
		}

		/// <summary>
		/// Lazily creates a key only when no handle exists, then always re-reads the native key
		/// into the cache. As a result, previously imported parameters are replaced by what the
		/// provider exports.
		/// </summary>
		public System.Security.Cryptography.DSAParameters GetParameters(int keySize, bool includePrivate)
		{
			if (keyHandle == IntPtr.Zero)
			{
				this.GenerateKey(keySize);
			}
			this.ReadKeyBlob(includePrivate, ref dsaParameters);
			return dsaParameters;
		}

		/// <summary>
		/// Creates an unnamed persisted key of AlgorithmName, allows plaintext export so
		/// ReadKeyBlob can later export it, and optionally sets its length. It then finalizes the
		/// key. Both properties are set before FinalizeKey.
		/// </summary>
		private void GenerateKey(int keySize)
		{
			uint status = 0U;
			IntPtr providerHandle = IntPtr.Zero;
			if (keyHandle != IntPtr.Zero)
			{
				BCryptApi.FreeObject(ref keyHandle);
			}
			try
			{
				status = BCryptApi.OpenStorageProvider(out providerHandle, BCryptApi.StorageProviderName, 0);
				if (status != 0U)
				{
					this.CheckStatus(status);
				}
				string algorithm = AlgorithmName;
				status = BCryptApi.CreatePersistedKey(providerHandle, out this.keyHandle, algorithm, null, 0, 0);
				if (status != 0U)
				{
					this.CheckStatus(status);
				}
				byte[] exportPolicy = BitConverter.GetBytes((int)BCryptApi.AllowPlaintextExport);
				status = BCryptApi.SetProperty(this.keyHandle, "Export Policy", exportPolicy, exportPolicy.Length, 2147483648U);
				if (status != 0U)
				{
					this.CheckStatus(status);
				}
				// A keySize of zero or less skips the Length property and leaves the size to the
				// provider.
				if (keySize > 0)
				{
					byte[] lengthBytes = BitConverter.GetBytes(keySize);
					status = BCryptApi.SetProperty(this.keyHandle, "Length", lengthBytes, lengthBytes.Length, 0U);
					if (status != 0U)
					{
						this.CheckStatus(status);
					}
				}
				status = BCryptApi.FinalizeKey(this.keyHandle, 0);
				if (status != 0U)
				{
					this.CheckStatus(status);
				}
			}
			finally
			{
				BCryptApi.FreeObject(ref providerHandle);
			}
		}

		private void ReadKeyBlob(bool includePrivate, ref System.Security.Cryptography.DSAParameters result)
		{
			uint status = 0U;
			int blobLength = 0;
			// The private blob type is requested only when X is wanted; the public blob omits it.
			string blobType = includePrivate ? NativeMethods.DsaPrivateBlob : NativeMethods.DsaPublicBlob;
			// Two-call export: the first call reports blobLength and the second fills a buffer of
			// that size.
			status = BCryptApi.ExportKey(this.keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out blobLength, 0);
			if (status != 0U)
			{
				this.CheckStatus(status);
			}
			byte[] blob = new byte[blobLength];
			status = BCryptApi.ExportKey(this.keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, blob, blob.Length, out blobLength, 0);
			if (status != 0U)
			{
				this.CheckStatus(status);
			}
			result = default(System.Security.Cryptography.DSAParameters);
			string foundBlobType = "";
			int offset = 0;
			bool isVersion2 = false;
			// The first 4 bytes identify which of the four layouts follows. Any other value
			// throws.
			if (ByteBuffer.BytesEqual(blob, 0, NativeMethods.DsaPublicMagic, offset, 4))
			{
				foundBlobType = NativeMethods.DsaPublicBlob;
			}
			else if (ByteBuffer.BytesEqual(blob, 0, NativeMethods.DsaPrivateMagic, offset, 4))
			{
				foundBlobType = NativeMethods.DsaPrivateBlob;
			}
			else if (ByteBuffer.BytesEqual(blob, 0, NativeMethods.DsaPublicMagicV2, offset, 4))
			{
				isVersion2 = true;
				foundBlobType = NativeMethods.DsaPublicBlob;
			}
			else
			{
				if (!ByteBuffer.BytesEqual(blob, 0, NativeMethods.DsaPrivateMagicV2, offset, 4))
				{
					throw new CryptoException("Specified DSA keys are invalid.");
				}
				isVersion2 = true;
				foundBlobType = NativeMethods.DsaPrivateBlob;
			}
			offset += 4;
			if (!isVersion2)
			{
				// The first layout fixes the seed, Q and X at 20 bytes each. For a 128-byte key,
				// the seed starts at 12, Q at 32, P at 52, G at 180, Y at 308 and X at 436.
				int keyLength = (int)ByteUtil.ReadLittleEndian(blob, offset, 4);
				offset += 4;
				result.Counter = (int)ByteUtil.ReadBigEndian(blob, offset, 4);
				offset += 4;
				result.Seed = new byte[20];
				Array.Copy(blob, offset, result.Seed, 0, 20);
				offset += 20;
				result.Q = new byte[20];
				Array.Copy(blob, offset, result.Q, 0, 20);
				offset += 20;
				result.P = new byte[keyLength];
				Array.Copy(blob, offset, result.P, 0, keyLength);
				offset += keyLength;
				result.G = new byte[keyLength];
				Array.Copy(blob, offset, result.G, 0, keyLength);
				offset += keyLength;
				result.Y = new byte[keyLength];
				Array.Copy(blob, offset, result.Y, 0, keyLength);
				offset += keyLength;
				if (foundBlobType == NativeMethods.DsaPrivateBlob)
				{
					result.X = new byte[20];
					Array.Copy(blob, offset, result.X, 0, 20);
				}
			}
			else
			{
				int keyLength = (int)ByteUtil.ReadLittleEndian(blob, offset, 4);
				// Advances from the length field past the two 4-byte fields that the import writes
				// as 1. Seed length is then read at 16, group size at 20, the counter at 24, and
				// seed bytes start at 28.
				offset += 12;
				int seedLength = (int)ByteUtil.ReadLittleEndian(blob, offset, 4);
				offset += 4;
				int groupSize = (int)ByteUtil.ReadLittleEndian(blob, offset, 4);
				offset += 4;
				result.Counter = (int)ByteUtil.ReadBigEndian(blob, offset, 4);
				offset += 4;
				result.Seed = new byte[seedLength];
				Array.Copy(blob, offset, result.Seed, 0, seedLength);
				offset += seedLength;
				result.Q = new byte[groupSize];
				Array.Copy(blob, offset, result.Q, 0, groupSize);
				offset += groupSize;
				result.P = new byte[keyLength];
				Array.Copy(blob, offset, result.P, 0, keyLength);
				offset += keyLength;
				result.G = new byte[keyLength];
				Array.Copy(blob, offset, result.G, 0, keyLength);
				offset += keyLength;
				result.Y = new byte[keyLength];
				Array.Copy(blob, offset, result.Y, 0, keyLength);
				offset += keyLength;
				if (foundBlobType == NativeMethods.DsaPrivateBlob)
				{
					result.X = new byte[groupSize];
					Array.Copy(blob, offset, result.X, 0, groupSize);
				}
			}
			// A counter read back as -1 is the 0xFF filler written when no seed exists, so the
			// cache reports no seed and a zero counter.
			if (result.Counter == -1)
			{
				result.Counter = 0;
				result.Seed = null;
			}
		}

		/// <summary>
		/// Signs the given hash bytes directly, with no padding info. The first call gets the
		/// signature size and the second produces the signature.
		/// </summary>
		public byte[] SignData(byte[] hash, string hashAlgorithm, int options)
		{
			byte[] signature = null;
			uint status = 0U;
			int signatureLength = 0;
			if (keyHandle == IntPtr.Zero)
			{
				throw new CryptoException("Specified DSA keys are invalid.");
			}
			status = BCryptApi.SignHash(keyHandle, IntPtr.Zero, hash, hash.Length, null, 0, out signatureLength, 0);
			if (status != 0U)
			{
				this.CheckStatus(status);
			}
			signature = new byte[signatureLength];
			status = BCryptApi.SignHash(keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, out signatureLength, 0);
			if (status != 0U)
			{
				this.CheckStatus(status);
			}
			return signature;
		}

		public bool VerifyData(byte[] signature, byte[] hash, string hashAlgorithm)
		{
			if (keyHandle == IntPtr.Zero)
			{
				throw new CryptoException("Specified DSA keys are invalid.");
			}
			// Any nonzero status returns false instead of throwing, whether the signature simply
			// fails to match or the native call fails for another reason.
			uint status = BCryptApi.VerifySignature(keyHandle, IntPtr.Zero, hash, hash.Length, signature, signature.Length, 0);
			return status == 0U;
		}

		/// <summary>
		/// Turns a nonzero status into a CryptoException. Four specific codes get fixed messages,
		/// and any other code is reported as "Inner Error: 0x" followed by lowercase hex.
		/// </summary>
		private void CheckStatus(uint status)
		{
			if (status != 0U)
			{
				if (status == 2148073510U)
				{
					throw new CryptoException("Inner Error: The supplied handle is invalid.");
				}
				if (status == 2148073512U)
				{
					throw new CryptoException("Inner Error: The buffer supplied to a function was too small.");
				}
				if (status == 2148073513U)
				{
					throw new CryptoException("Inner Error: The requested operation is not supported.");
				}
				if (status == 2148073511U)
				{
					throw new CryptoException("Inner Error: The parameter is incorrect.");
				}
				throw new CryptoException("Inner Error: 0x" + Convert.ToString((long)((ulong)status), 16));
			}
		}

		/// <summary>
		/// The algorithm name passed to CreatePersistedKey when generating a new key.
		/// </summary>
		private static string AlgorithmName = "DSA";

		/// <summary>
		/// Zero means no key. The instance owns this handle and frees it on Reset, before a
		/// re-import, and before generating a new key.
		/// </summary>
		private IntPtr keyHandle = IntPtr.Zero;

		/// <summary>
		/// Cached parameters. CreateKeyHandle sets them, ReadKeyBlob overwrites them, and Reset
		/// clears them.
		/// </summary>
		private System.Security.Cryptography.DSAParameters dsaParameters = default(System.Security.Cryptography.DSAParameters);
	}
}
