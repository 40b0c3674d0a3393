using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// bcrypt.dll (Windows CNG primitives): the raw entry points and the wrappers the CNG cipher,
    /// hash and key classes call. Reached only in FIPS or CNG mode, which is Windows-only.
    /// </summary>
    internal static class BCryptNative
    {
        private const string Library = "bcrypt.dll";

        public const string BCRYPT_CHAINING_MODE = "ChainingMode";
        public const string ChainingModeProperty = BCRYPT_CHAINING_MODE;
        public const string BCRYPT_CHAIN_MODE_CBC = "ChainingModeCBC";
        public const string BCRYPT_CHAIN_MODE_CFB = "ChainingModeCFB";
        public const string BCRYPT_CHAIN_MODE_ECB = "ChainingModeECB";
        public const string ChainModeCbc = BCRYPT_CHAIN_MODE_CBC;
        public const string ChainModeCfb = BCRYPT_CHAIN_MODE_CFB;
        public const string ChainModeEcb = BCRYPT_CHAIN_MODE_ECB;
        public const string ChainModeGcm = "ChainingModeGCM";
        public const string BCRYPT_OBJECT_LENGTH = "ObjectLength";
        public const string ObjectLengthProperty = BCRYPT_OBJECT_LENGTH;
        public const string BCRYPT_MESSAGE_BLOCK_LENGTH = "MessageBlockLength";
        public const string MessageBlockLengthProperty = BCRYPT_MESSAGE_BLOCK_LENGTH;
        public const string AuthTagLengthProperty = "AuthTagLength";
        public const string BCRYPT_KEY_DATA_BLOB_TYPE = "KeyDataBlob";
        public const string KeyDataBlob = BCRYPT_KEY_DATA_BLOB_TYPE;
        /// <summary>BCRYPT_KEY_DATA_BLOB_MAGIC ("KDBM"), as it starts a key data blob.</summary>
        public static readonly byte[] BCRYPT_KEY_DATA_BLOB = BitConverter.GetBytes(0x4d42444b);
        public static readonly byte[] KeyDataBlobMagic = BCRYPT_KEY_DATA_BLOB;
        /// <summary>The hash-length property.</summary>
        public const string HashLengthProperty = "HashDigestLength";

        // DSA key blobs: types and magics (v1 and v2 layouts).
        public const string DsaPrivateBlob = "DSAPRIVATEBLOB";
        public const string DsaPublicBlob = "DSAPUBLICBLOB";
        public static readonly byte[] DsaPublicMagic = BitConverter.GetBytes(0x42505344);
        public static readonly byte[] DsaPrivateMagic = BitConverter.GetBytes(0x56505344);
        public static readonly byte[] DsaPublicMagicV2 = BitConverter.GetBytes(0x32425044);
        public static readonly byte[] DsaPrivateMagicV2 = BitConverter.GetBytes(0x32565044);

        // RSA key blobs: full private, private and public, with their magics.
        public const string RsaFullPrivateBlob = "RSAFULLPRIVATEBLOB";
        public const string RsaPrivateBlob = "RSAPRIVATEBLOB";
        public const string RsaPublicBlob = "RSAPUBLICBLOB";
        public static readonly byte[] RsaFullPrivateMagic = BitConverter.GetBytes(0x33415352);
        public static readonly byte[] RsaPrivateMagic = BitConverter.GetBytes(0x32415352);
        public static readonly byte[] RsaPublicMagic = BitConverter.GetBytes(0x31415352);

        // PBKDF2 pseudo-random functions (HMAC algorithm handles).
        public const string Sha1Algorithm = "SHA1";
        public const string Sha256Algorithm = "SHA256";
        public const string Sha384Algorithm = "SHA384";
        public const string Sha512Algorithm = "SHA512";

        /// <summary>BCRYPT_OAEP_PADDING_INFO: hash algorithm and label.</summary>
        public struct OaepPadding
        {
            public string pszAlgId;
            public byte[] pbLabel;
            public int cbLabel;
        }

        /// <summary>BCRYPT_PSS_PADDING_INFO: hash algorithm and salt length.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PssPaddingInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pszAlgId;
            public int cbSalt;
        }

        /// <summary>BCRYPT_PKCS1_PADDING_INFO: hash algorithm.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Pkcs1PaddingInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pszAlgId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AuthenticatedCipherModeInfo
        {
            public int cbSize;
            public int dwInfoVersion;
            public IntPtr pbNonce;
            public int cbNonce;
            public IntPtr pbAuthData;
            public int cbAuthData;
            public IntPtr pbTag;
            public int cbTag;
            public IntPtr pbMacContext;
            public int cbMacContext;
            public int cbAAD;
            public long cbData;
            public int dwFlags;
        }

        /// <summary>
        /// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO kept in unmanaged memory across the calls of one
        /// message, with its nonce, associated data and tag.
        /// </summary>
        public struct CipherState : IDisposable
        {
            private IntPtr nonce;
            private IntPtr authData;
            private int authDataLength;
            private int nonceLength;
            public IntPtr TagPointer;
            public int TagLength;
            public int Flags;
            internal IntPtr Info;

            public CipherState(byte[] nonce, byte[] authData, byte[] tag, int macContextLength)
            {
                this.nonce = Copy(nonce);
                nonceLength = nonce == null ? 0 : nonce.Length;
                this.authData = Copy(authData);
                authDataLength = authData == null ? 0 : authData.Length;
                TagPointer = Copy(tag);
                TagLength = tag == null ? 0 : tag.Length;
                Flags = 0;
                Info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AuthenticatedCipherModeInfo)));
                Marshal.StructureToPtr(new AuthenticatedCipherModeInfo(), Info, false);
            }

            private static IntPtr Copy(byte[] data)
            {
                if (data == null || data.Length == 0)
                {
                    return IntPtr.Zero;
                }
                IntPtr pointer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, pointer, data.Length);
                return pointer;
            }

            public void SetAuthData(byte[] data)
            {
                if (authData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(authData);
                }
                authData = Copy(data);
                authDataLength = data == null ? 0 : data.Length;
            }

            public void SetTag(byte[] tag)
            {
                if (TagPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(TagPointer);
                }
                TagPointer = Copy(tag);
                TagLength = tag == null ? 0 : tag.Length;
            }

            /// <summary>Writes the fields into the native structure, keeping the running counts.</summary>
            internal void Update(IntPtr macContext, int macContextLength)
            {
                AuthenticatedCipherModeInfo info = (AuthenticatedCipherModeInfo)Marshal.PtrToStructure(Info, typeof(AuthenticatedCipherModeInfo));
                info.cbSize = Marshal.SizeOf(typeof(AuthenticatedCipherModeInfo));
                info.dwInfoVersion = 1;
                info.pbNonce = nonce;
                info.cbNonce = nonceLength;
                info.pbAuthData = authData;
                info.cbAuthData = authDataLength;
                info.pbTag = TagPointer;
                info.cbTag = TagLength;
                info.pbMacContext = macContext;
                info.cbMacContext = macContextLength;
                // BCRYPT_AUTH_MODE_CHAIN_CALLS_FLAG while more data follows.
                info.dwFlags = (Flags & 1) != 0 ? 1 : 0;
                Marshal.StructureToPtr(info, Info, false);
            }

            public void Dispose()
            {
                foreach (IntPtr pointer in new[] { nonce, authData, TagPointer, Info })
                {
                    if (pointer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pointer);
                    }
                }
                nonce = authData = TagPointer = Info = IntPtr.Zero;
            }
        }

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string algorithmId, string implementation, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        private static extern int BCryptGetProperty(IntPtr handle, string property, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "BCryptSetProperty")]
        private static extern int SetPropertyNative(IntPtr handle, string property, byte[] input, int inputLength, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern int BCryptImportKey(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] input, int inputLength, int flags);

        [DllImport(Library)]
        public static extern int BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, byte[] keyObject, int keyObjectLength, byte[] secret, int secretLength, int flags);

        [DllImport(Library)]
        public static extern int BCryptEncrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library)]
        public static extern int BCryptDecrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "BCryptHashData")]
        public static extern int BCryptHashData(IntPtr hash, byte[] input, int inputLength, int flags);

        [DllImport(Library, EntryPoint = "BCryptFinishHash")]
        public static extern int BCryptFinishHash(IntPtr hash, byte[] output, int outputLength, int flags);

        [DllImport(Library, EntryPoint = "BCryptDeriveKeyPBKDF2")]
        public static extern int BCryptDeriveKeyPBKDF2(IntPtr prf, byte[] password, int passwordLength, byte[] salt, int saltLength, long iterations, byte[] derivedKey, int derivedKeyLength, int flags);

        [DllImport(Library)]
        public static extern int BCryptCreateHash(IntPtr algorithm, out IntPtr hash, IntPtr hashObject, int hashObjectLength, byte[] secret, int secretLength, int flags);

        [DllImport(Library)]
        public static extern int BCryptDuplicateHash(IntPtr hash, out IntPtr newHash, IntPtr hashObject, int hashObjectLength, int flags);

        [DllImport(Library)]
        public static extern int BCryptDestroyHash(IntPtr hash);

        [DllImport(Library)]
        public static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

        [DllImport(Library)]
        public static extern int BCryptDestroyKey(IntPtr key);

        public static int OpenAlgorithmProvider(out IntPtr algorithm, string algorithmId, string implementation, int flags)
        {
            return BCryptOpenAlgorithmProvider(out algorithm, algorithmId, implementation, flags);
        }

        /// <summary>Reads a property: the size first, then the value.</summary>
        public static byte[] GetProperty(IntPtr handle, string property)
        {
            int size;
            int status = BCryptGetProperty(handle, property, null, 0, out size, 0);
            if (status != 0)
            {
                throw new CryptographicException("Cannot read property " + property + ": " + status);
            }
            byte[] value = new byte[size];
            status = BCryptGetProperty(handle, property, value, value.Length, out size, 0);
            if (status != 0)
            {
                throw new CryptographicException("Cannot read property " + property + ": " + status);
            }
            return value;
        }

        public static byte[] _k1A(IntPtr handle, string property)
        {
            return GetProperty(handle, property);
        }

        public static int SetProperty(IntPtr handle, string property, byte[] value)
        {
            return SetPropertyNative(handle, property, value, value.Length, 0);
        }

        public static int BCryptSetProperty(IntPtr handle, string property, byte[] value, int flags)
        {
            return SetPropertyNative(handle, property, value, value.Length, flags);
        }

        public static int SetAlgorithmProperty(IntPtr handle, string property, byte[] value, int flags)
        {
            return SetPropertyNative(handle, property, value, value.Length, flags);
        }

        public static int SetKeyProperty(IntPtr handle, string property, byte[] value, int length, int flags)
        {
            return SetPropertyNative(handle, property, value, length, flags);
        }

        public static int ImportKey(IntPtr algorithm, IntPtr importKey, string blobType, out IntPtr key, IntPtr keyObject, int keyObjectLength, byte[] input, int inputLength, uint flags)
        {
            return BCryptImportKey(algorithm, importKey, blobType, out key, keyObject, keyObjectLength, input, inputLength, (int)flags);
        }

        public static int GenerateSymmetricKey(IntPtr algorithm, out IntPtr key, byte[] keyObject, int keyObjectLength, byte[] secret, int secretLength, int flags)
        {
            return BCryptGenerateSymmetricKey(algorithm, out key, keyObject, keyObjectLength, secret, secretLength, flags);
        }

        public static int Encrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int result, int flags)
        {
            return BCryptEncrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out result, flags);
        }

        public static int Decrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int result, int flags)
        {
            return BCryptDecrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out result, flags);
        }

        /// <summary>One authenticated-mode call over data; the tag is produced or checked on the last.</summary>
        public static byte[] Encrypt(IntPtr key, byte[] data, byte[] macContext, ref CipherState state)
        {
            return CryptAuthenticated(key, data, macContext, ref state, true);
        }

        public static byte[] Decrypt(IntPtr key, byte[] data, byte[] macContext, ref CipherState state)
        {
            return CryptAuthenticated(key, data, macContext, ref state, false);
        }

        private static byte[] CryptAuthenticated(IntPtr key, byte[] data, byte[] macContext, ref CipherState state, bool encrypt)
        {
            GCHandle mac = GCHandle.Alloc(macContext, GCHandleType.Pinned);
            try
            {
                state.Update(mac.AddrOfPinnedObject(), macContext.Length);
                byte[] output = new byte[data.Length];
                int written;
                int status = encrypt
                    ? BCryptEncryptInfo(key, data, data.Length, state.Info, null, 0, output, output.Length, out written, 0)
                    : BCryptDecryptInfo(key, data, data.Length, state.Info, null, 0, output, output.Length, out written, 0);
                if (status != 0)
                {
                    throw new CngException(2001, "Failed to " + (encrypt ? "encrypt" : "decrypt") + ": invalid cipher/tag.");
                }
                if (written != output.Length)
                {
                    Array.Resize(ref output, written);
                }
                return output;
            }
            finally
            {
                mac.Free();
            }
        }

        [DllImport(Library, EntryPoint = "BCryptEncrypt")]
        private static extern int BCryptEncryptInfo(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "BCryptDecrypt")]
        private static extern int BCryptDecryptInfo(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] iv, int ivLength, byte[] output, int outputLength, out int result, int flags);
    }

    /// <summary>
    /// ncrypt.dll (Windows CNG key storage): key import and export, signing, verification,
    /// encryption and key agreement for the CNG RSA, DSA and ECDSA classes.
    /// </summary>
    internal static class NCryptApi
    {
        private const string Library = "ncrypt.dll";

        public const string SoftwareKeyStorageProvider = "Microsoft Software Key Storage Provider";
        public const int PadPkcs1Flag = 2;
        public const int PadOaepFlag = 4;
        public const int PadPssFlag = 8;

        [StructLayout(LayoutKind.Sequential)]
        private struct OaepPaddingInfo
        {
            public IntPtr pszAlgId;
            public IntPtr pbLabel;
            public int cbLabel;
        }

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptOpenStorageProvider")]
        public static extern uint NCryptOpenStorageProvider(out IntPtr provider, string providerName, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptImportKey")]
        public static extern uint NCryptImportKey(IntPtr provider, IntPtr importKey, string blobType, IntPtr parameterList, out IntPtr key, byte[] data, int dataLength, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptExportKey")]
        public static extern uint NCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptSignHash")]
        public static extern uint NCryptSignHash(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptVerifySignature")]
        public static extern uint NCryptVerifySignature(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, int flags);

        [DllImport(Library, EntryPoint = "NCryptSecretAgreement")]
        public static extern uint NCryptSecretAgreement(IntPtr privateKey, IntPtr publicKey, out IntPtr secret, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern uint NCryptDeriveKey(IntPtr secret, string kdf, IntPtr parameterList, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern uint NCryptCreatePersistedKey(IntPtr provider, out IntPtr key, string algorithm, string keyName, int legacyKeySpec, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern uint NCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, int flags);

        [DllImport(Library)]
        public static extern uint NCryptFinalizeKey(IntPtr key, int flags);

        [DllImport(Library)]
        private static extern uint NCryptFreeObject(IntPtr handle);

        [DllImport(Library, EntryPoint = "NCryptEncrypt")]
        public static extern uint NCryptEncrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptDecrypt")]
        public static extern uint NCryptDecrypt(IntPtr key, byte[] input, int inputLength, IntPtr paddingInfo, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptSignHash")]
        public static extern uint NCryptSignHash(IntPtr key, ref BCryptNative.PssPaddingInfo paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptSignHash")]
        public static extern uint NCryptSignHash(IntPtr key, ref BCryptNative.Pkcs1PaddingInfo paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptVerifySignature")]
        public static extern uint NCryptVerifySignature(IntPtr key, ref BCryptNative.PssPaddingInfo paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, int flags);

        [DllImport(Library, EntryPoint = "NCryptVerifySignature")]
        public static extern uint NCryptVerifySignature(IntPtr key, ref BCryptNative.Pkcs1PaddingInfo paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, int flags);

        /// <summary>Frees a handle that is set and clears it.</summary>
        public static void FreeHandle(ref IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                NCryptFreeObject(handle);
                handle = IntPtr.Zero;
            }
        }

        /// <summary>NCryptEncrypt with OAEP padding.</summary>
        public static uint EncryptOaep(IntPtr key, byte[] input, int inputLength, ref BCryptNative.OaepPadding padding, byte[] output, int outputLength, out int result, int flags)
        {
            return CryptOaep(true, key, input, inputLength, padding, output, outputLength, out result, flags);
        }

        /// <summary>NCryptDecrypt with OAEP padding.</summary>
        public static uint DecryptOaep(IntPtr key, byte[] input, int inputLength, ref BCryptNative.OaepPadding padding, byte[] output, int outputLength, out int result, int flags)
        {
            return CryptOaep(false, key, input, inputLength, padding, output, outputLength, out result, flags);
        }

        private static uint CryptOaep(bool encrypt, IntPtr key, byte[] input, int inputLength, BCryptNative.OaepPadding padding, byte[] output, int outputLength, out int result, int flags)
        {
            OaepPaddingInfo info = new OaepPaddingInfo();
            info.pszAlgId = Marshal.StringToHGlobalUni(padding.pszAlgId);
            GCHandle label = GCHandle.Alloc(padding.pbLabel ?? new byte[0], GCHandleType.Pinned);
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(OaepPaddingInfo)));
            try
            {
                info.pbLabel = padding.cbLabel > 0 ? label.AddrOfPinnedObject() : IntPtr.Zero;
                info.cbLabel = padding.cbLabel;
                Marshal.StructureToPtr(info, native, false);
                return encrypt
                    ? NCryptEncrypt(key, input, inputLength, native, output, outputLength, out result, flags)
                    : NCryptDecrypt(key, input, inputLength, native, output, outputLength, out result, flags);
            }
            finally
            {
                Marshal.FreeHGlobal(native);
                Marshal.FreeHGlobal(info.pszAlgId);
                label.Free();
            }
        }
    }

    /// <summary>
    /// Algorithm handles opened once per algorithm and kept for the process; HMAC handles for the
    /// keyed hashes and PBKDF2.
    /// </summary>
    internal class CngProvider
    {
        private readonly System.Collections.Generic.Dictionary<string, IntPtr> handles = new System.Collections.Generic.Dictionary<string, IntPtr>();

        /// <summary>The HMAC algorithm handle of the hash named.</summary>
        public IntPtr GetHmacAlgorithmHandle(string algorithmId)
        {
            lock (handles)
            {
                IntPtr handle;
                if (!handles.TryGetValue(algorithmId, out handle))
                {
                    // BCRYPT_ALG_HANDLE_HMAC_FLAG
                    int status = BCryptNative.OpenAlgorithmProvider(out handle, algorithmId, null, 8);
                    if (status != 0)
                    {
                        throw new CngException(1003, "Cannot open " + algorithmId + " algorithm provider.");
                    }
                    handles[algorithmId] = handle;
                }
                return handle;
            }
        }
    }
}
