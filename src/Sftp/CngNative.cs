using System;
using System.Runtime.InteropServices;

namespace Sftp
{
    /// <summary>
    /// bcrypt.dll entry points and blob constants for the CNG Diffie-Hellman and DSA helpers
    /// (DiffieHellmanHelper, CngDsaImplementation). Windows-only; used in FIPS mode.
    /// </summary>
    internal static class NativeMethods
    {
        private const string Library = "bcrypt.dll";

        public const string DhAlgorithm = "DH";
        public const string DhParametersProperty = "DHParameters";
        public const string DhPublicBlob = "DHPUBLICBLOB";
        public const string DhPrivateBlob = "DHPRIVATEBLOB";
        public static readonly byte[] DhPublicMagic = BitConverter.GetBytes(0x42504844);
        public static readonly byte[] DhPrivateMagic = BitConverter.GetBytes(0x56504844);
        public static readonly byte[] DhParametersMagic = BitConverter.GetBytes(0x4d504844);
        public const string DsaPublicBlob = "DSAPUBLICBLOB";
        public const string DsaPrivateBlob = "DSAPRIVATEBLOB";
        public static readonly byte[] DsaPublicMagic = BitConverter.GetBytes(0x42505344);
        public static readonly byte[] DsaPrivateMagic = BitConverter.GetBytes(0x56505344);
        public static readonly byte[] DsaPublicMagicV2 = BitConverter.GetBytes(0x32425044);
        public static readonly byte[] DsaPrivateMagicV2 = BitConverter.GetBytes(0x32565044);
        public const string KdfHash = "HASH";
        public const string KdfRawSecret = "TRUNCATE";
        public const int KdfHashAlgorithm = 0;
        public const int KdfSecretPrepend = 1;
        public const int KdfSecretAppend = 2;

        /// <summary>BCryptBuffer: one KDF parameter.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeBuffer
        {
            public int Length;
            public int BufferType;
            public IntPtr Buffer;
        }

        /// <summary>BCryptBufferDesc: the KDF parameter list.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KdfBufferDescriptor
        {
            public uint Version;
            public int BufferCount;
            public IntPtr Buffers;
        }

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string algorithmId, string implementation, int flags);

        [DllImport(Library)]
        public static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

        [DllImport(Library)]
        public static extern int BCryptGenerateKeyPair(IntPtr algorithm, out IntPtr key, int length, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "BCryptSetProperty")]
        private static extern int SetProperty(IntPtr handle, string property, byte[] input, int inputLength, int flags);

        public static int BCryptSetProperty(IntPtr handle, string property, byte[] value, int flags)
        {
            return SetProperty(handle, property, value, value.Length, flags);
        }

        [DllImport(Library)]
        public static extern int BCryptFinalizeKeyPair(IntPtr key, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern int BCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern int BCryptImportKeyPair(IntPtr algorithm, IntPtr importKey, string blobType, ref IntPtr key, byte[] input, int inputLength, uint flags);

        [DllImport(Library)]
        public static extern int BCryptSecretAgreement(IntPtr privateKey, IntPtr publicKey, ref IntPtr secret, uint flags);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        public static extern int BCryptDeriveKey(IntPtr secret, string kdf, ref KdfBufferDescriptor parameters, byte[] output, uint outputLength, out uint result, uint flags);

        [DllImport(Library)]
        public static extern int BCryptDestroyKey(IntPtr key);

        [DllImport(Library)]
        public static extern int BCryptDestroySecret(IntPtr secret);
    }

    /// <summary>
    /// ncrypt.dll key storage entry points for CngDsaImplementation. Windows-only; used in FIPS mode.
    /// </summary>
    internal static class BCryptApi
    {
        private const string Library = "ncrypt.dll";

        public const string StorageProviderName = "Microsoft Software Key Storage Provider";
        public const uint AllowPlaintextExport = 2;

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptOpenStorageProvider")]
        public static extern uint OpenStorageProvider(out IntPtr provider, string providerName, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptCreatePersistedKey")]
        public static extern uint CreatePersistedKey(IntPtr provider, out IntPtr key, string algorithm, string keyName, int legacyKeySpec, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptSetProperty")]
        public static extern uint SetProperty(IntPtr handle, string property, byte[] input, int inputLength, uint flags);

        [DllImport(Library, EntryPoint = "NCryptFinalizeKey")]
        public static extern uint FinalizeKey(IntPtr key, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptImportKey")]
        public static extern uint ImportKey(IntPtr provider, IntPtr importKey, string blobType, IntPtr parameterList, out IntPtr key, byte[] data, int dataLength, int flags);

        [DllImport(Library, CharSet = CharSet.Unicode, EntryPoint = "NCryptExportKey")]
        public static extern uint ExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList, byte[] output, int outputLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptSignHash")]
        public static extern uint SignHash(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, out int result, int flags);

        [DllImport(Library, EntryPoint = "NCryptVerifySignature")]
        public static extern uint VerifySignature(IntPtr key, IntPtr paddingInfo, byte[] hash, int hashLength, byte[] signature, int signatureLength, int flags);

        public static void FreeObject(ref IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                WinSSL.NCryptFreeObject(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
