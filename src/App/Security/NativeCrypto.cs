/*
 * Declares the native entry points for SSPI message protection, CryptoAPI providers and keys, CNG
 * key storage and data protection, certificate stores and chains, signed and encrypted messages,
 * and hashing, as static P/Invoke methods. Many calls are declared once per library that may
 * export them (security.dll, secur32.dll or schannel.dll; advapi32.dll or coredll.dll), and the
 * caller picks the variant for its platform. Handles and buffers cross as IntPtr or typed
 * pointers, and releasing them is left to the caller through the matching free, close or destroy
 * call declared alongside. Two managed helpers wrap native results: one copies and releases a
 * protection descriptor info string, the other turns an OID lookup into a name or an empty string.
 */
namespace App.Security
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Declares no instance fields and its public constructor does nothing, so every call here is
    /// made through the type, not through an instance.
    /// </summary>
    internal class NativeCrypto : Native.InteropBase
    {
        // Constants
        internal const int FlagTwo = 0x00000002;
        /// <summary>
        /// FlagTwo through FlagSixtyFour are distinct single bits (0x2, 0x4, 0x8, 0x10, 0x20,
        /// 0x40), so any of them can be OR-ed together without overlapping.
        /// </summary>
        internal const int FlagFour = 0x00000004;
        internal const int FlagEight = 0x00000008;
        internal const int FlagSixteen = 0x00000010;
        internal const int FlagThirtyTwo = 0x00000020;
        internal const int FlagSixtyFour = 0x00000040;
        /// <summary>
        /// Unlike the flags above, these are consecutive small integers rather than single bits
        /// (ValueThree equals ValueOne | ValueTwo), so OR-ing them does not give distinct
        /// combinations.
        /// </summary>
        internal const int ValueFive = 5;
        internal const int ValueFour = 4;
        internal const int ValueOne = 1;
        internal const int ValueTwo = 2;
        internal const int ValueThree = 3;
        /// <summary>
        /// Typed as uint so they fit the uint flags parameters below without a cast; UnsignedBit29
        /// has only bit 29 set.
        /// </summary>
        internal const uint UnsignedFour = 0x00000004;
        internal const uint UnsignedBit29 = 0x20000000;
        /// <summary>
        /// The range is not contiguous: 85 to 88, 91 and 92 have no constant.
        /// </summary>
        internal const int ValueEighty = 80;
        internal const int ValueEightyOne = 81;
        internal const int ValueEightyTwo = 82;
        internal const int ValueEightyThree = 83;
        internal const int ValueEightyFour = 84;
        internal const int ValueEightyNine = 89;
        internal const int ValueNinety = 90;
        internal const int ValueNinetyThree = 93;

        // Security context handling

        [DllImport("security.dll", EntryPoint="DeleteSecurityContext")]
        internal static extern int DeleteSecurityContextSecurity(Native.ManagedHandle context);

        /// <summary>
        /// Each DllImport fixes one library, so the same export is bound three times with Security,
        /// Secur32 and Schannel suffixes; a library that is absent only raises DllNotFoundException
        /// when its variant is first called, not when the class loads.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint="DeleteSecurityContext")]
        internal static extern int DeleteSecurityContextSecur32(Native.ManagedHandle context);

        [DllImport("schannel.dll", EntryPoint="DeleteSecurityContext")]
        internal static extern int DeleteSecurityContextSchannel(Native.ManagedHandle context);

        /// <summary>
        /// The message buffer descriptor goes as an untyped pointer, so the caller must pin or
        /// allocate it and keep it fixed for the call; quality is an output written through int*.
        /// </summary>
        [DllImport("security.dll", EntryPoint="DecryptMessage")]
        internal static extern unsafe int DecryptMessage(Native.ManagedHandle context, void* message, uint sequence, int* quality);

        /// <summary>
        /// These two libraries export the operation as UnsealMessage; the parameter order matches
        /// DecryptMessage, so switching variants needs no change to the arguments.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint="UnsealMessage")]
        internal static extern unsafe int UnsealMessageSecur32(Native.ManagedHandle context, void* message, uint sequence, int* quality);

        [DllImport("schannel.dll", EntryPoint="UnsealMessage")]
        internal static extern unsafe int UnsealMessageSchannel(Native.ManagedHandle context, void* message, uint sequence, int* quality);

        /// <summary>
        /// On the encrypt side quality is an input uint placed before the message, whereas the
        /// decrypt side takes it last as an output pointer.
        /// </summary>
        [DllImport("security.dll", EntryPoint="EncryptMessage")]
        internal static extern unsafe int EncryptMessage(Native.ManagedHandle context, uint quality, void* message, uint sequence);

        /// <summary>
        /// SealMessage mirrors EncryptMessage's parameter order for these two libraries.
        /// </summary>
        [DllImport("secur32.dll", EntryPoint="SealMessage")]
        internal static extern unsafe int SealMessageSecur32(Native.ManagedHandle context, uint quality, void* message, uint sequence);

        [DllImport("schannel.dll", EntryPoint="SealMessage")]
        internal static extern unsafe int SealMessageSchannel(Native.ManagedHandle context, uint quality, void* message, uint sequence);

        /// <summary>
        /// input is passed by ref, so the native side reads the caller's struct in place and any
        /// change it writes is visible after the call.
        /// </summary>
        [DllImport("security.dll", EntryPoint="ApplyControlToken")]
        internal static extern int ApplyControlTokenSecurity(Native.ManagedHandle context, ref Native.DeviceHandle input);

        [DllImport("secur32.dll", EntryPoint="ApplyControlToken")]
        internal static extern int ApplyControlTokenSecur32(Native.ManagedHandle context, ref Native.DeviceHandle input);

        [DllImport("schannel.dll", EntryPoint="ApplyControlToken")]
        internal static extern int ApplyControlTokenSchannel(Native.ManagedHandle context, ref Native.DeviceHandle input);

        // CryptoAPI - provider handling

        [DllImport("advapi32.dll", EntryPoint="CryptAcquireContext", CharSet=CharSet.Auto)]
        internal static extern bool CryptAcquireContextAdvapi(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

        /// <summary>
        /// Each provider and key call in this group is an Advapi/Coredll pair with identical
        /// signatures. CharSet.Auto lets the runtime bind the wide or ANSI export and marshal the
        /// string arguments to match; provider is ref so the handle written by the native call
        /// replaces the caller's IntPtr.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="CryptAcquireContext", CharSet=CharSet.Auto)]
        internal static extern bool CryptAcquireContextCoredll(ref IntPtr provider, string container, string providerName, uint providerType, uint flags);

        /// <summary>
        /// Takes the provider handle by value because nothing is written back.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptReleaseContext", CharSet=CharSet.Auto)]
        internal static extern bool CryptReleaseContextAdvapi(IntPtr provider, uint flags);

        [DllImport("coredll.dll", EntryPoint="CryptReleaseContext", CharSet=CharSet.Auto)]
        internal static extern bool CryptReleaseContextCoredll(IntPtr provider, uint flags);

        /// <summary>
        /// key is ref so the new key handle lands in the caller's variable; it is released through
        /// CryptDestroyKey.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptGenKey")]
        internal static extern bool CryptGenKeyAdvapi(IntPtr provider, int algorithm, uint flags, ref IntPtr key);

        [DllImport("coredll.dll", EntryPoint="CryptGenKey")]
        internal static extern bool CryptGenKeyCoredll(IntPtr provider, int algorithm, uint flags, ref IntPtr key);

        [DllImport("advapi32.dll", EntryPoint="CryptDestroyKey")]
        internal static extern bool CryptDestroyKeyAdvapi(IntPtr key);

        [DllImport("coredll.dll", EntryPoint="CryptDestroyKey")]
        internal static extern bool CryptDestroyKeyCoredll(IntPtr key);

        /// <summary>
        /// Uses the CryptoAPI two-call pattern: with a null data array dataLength receives the
        /// required size, the caller allocates that many bytes and calls again, and dataLength then
        /// holds the bytes actually written.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptGetProvParam")]
        internal static extern bool CryptGetProvParamAdvapi(IntPtr provider, uint param, byte[] data, ref int dataLength, uint flags);

        [DllImport("coredll.dll", EntryPoint="CryptGetProvParam")]
        internal static extern bool CryptGetProvParamCoredll(IntPtr provider, uint param, byte[] data, ref int dataLength, uint flags);

        /// <summary>
        /// Same size-query pattern as CryptGetProvParam, applied to a key handle instead of a
        /// provider.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptGetKeyParam")]
        internal static extern bool CryptGetKeyParamAdvapi(IntPtr key, uint param, byte[] data, ref int dataLength, uint flags);

        [DllImport("coredll.dll", EntryPoint="CryptGetKeyParam")]
        internal static extern bool CryptGetKeyParamCoredll(IntPtr key, uint param, byte[] data, ref int dataLength, uint flags);

        /// <summary>
        /// Returns the provider's stored key for keySpec through ref key, to be destroyed like any
        /// key handle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptGetUserKey")]
        internal static extern bool CryptGetUserKeyAdvapi(IntPtr provider, int keySpec, ref IntPtr key);

        [DllImport("coredll.dll", EntryPoint="CryptGetUserKey")]
        internal static extern bool CryptGetUserKeyCoredll(IntPtr provider, int keySpec, ref IntPtr key);

        /// <summary>
        /// Same size-query pattern through ref dataLength: a null data array returns only the
        /// needed length.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptExportKey")]
        internal static extern bool CryptExportKeyAdvapi(IntPtr key, IntPtr exportKey, int blobType, int flags, byte[] data, ref int dataLength);

        [DllImport("coredll.dll", EntryPoint="CryptExportKey")]
        internal static extern bool CryptExportKeyCoredll(IntPtr key, IntPtr exportKey, int blobType, int flags, byte[] data, ref int dataLength);

        // CNG - storage provider handling

        [DllImport("ncrypt.dll", EntryPoint="NCryptOpenStorageProvider", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptOpenStorageProvider(ref IntPtr provider, string providerName, int flags);

        /// <summary>
        /// The NCrypt calls report a status code as uint rather than a bool; zero means success, so
        /// callers compare the result against 0.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptOpenKey", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptOpenKey(IntPtr provider, ref IntPtr key, string keyName, int legacyKeySpec, int flags);

        /// <summary>
        /// One release call serves every NCrypt object handle, provider and key alike.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptFreeObject", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptFreeObject(IntPtr handle);

        /// <summary>
        /// dataLength is passed apart from data, so only the first dataLength bytes of the array
        /// are imported.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptImportKey", CharSet=CharSet.Unicode)]
        internal static extern unsafe uint NCryptImportKey(IntPtr provider, IntPtr importKey, string blobType,
            Native.NodeBuffer* parameterList, ref IntPtr key, byte[] data, int dataLength, int flags);

        /// <summary>
        /// Unlike the CryptoAPI export, outputLength states the buffer's capacity and the written
        /// or required size comes back in resultLength; a null output with length 0 asks for the
        /// size only.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptExportKey", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptExportKey(IntPtr key, IntPtr exportKey, string blobType, IntPtr parameterList,
            byte[] output, int outputLength, out int resultLength, int flags);

        /// <summary>
        /// The property is named by a Unicode string; only the first inputLength bytes of input are
        /// sent.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptSetProperty", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptSetProperty(IntPtr handle, string property, byte[] input, int inputLength, uint flags);

        /// <summary>
        /// Properties set through NCryptSetProperty on a new key must come before this call.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptFinalizeKey", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptFinalizeKey(IntPtr key, int flags);

        /// <summary>
        /// On success this also frees the key handle, so it must not be passed to NCryptFreeObject
        /// afterwards.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptDeleteKey", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptDeleteKey(IntPtr key, int flags);

        /// <summary>
        /// enumState starts at IntPtr.Zero and carries the position between calls; each call writes
        /// a pointer to a native key-name record into keyName, and the loop keeps the same
        /// enumState until a non-zero status marks the end.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptEnumKeys", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptEnumKeys(IntPtr provider, string scope, ref IntPtr keyName, ref IntPtr enumState, int flags);

        /// <summary>
        /// Same size pattern as NCryptExportKey: a null output with length 0 returns the needed
        /// size in resultLength.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptGetProperty", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptGetProperty(IntPtr handle, string property, byte[] output, int outputLength, ref int resultLength, int flags);

        /// <summary>
        /// Releases a descriptor handle from NCryptCreateProtectionDescriptor or
        /// NCryptUnprotectSecret.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptCloseProtectionDescriptor")]
        internal static extern uint NCryptCloseProtectionDescriptor(IntPtr descriptor);

        /// <summary>
        /// The descriptor handle arrives through out and must later be closed with
        /// NCryptCloseProtectionDescriptor.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptCreateProtectionDescriptor", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptCreateProtectionDescriptor(
            string descriptorString,
            uint flags,
            out IntPtr descriptor);

        /// <summary>
        /// The protected bytes come back as a native pointer plus length rather than a managed
        /// array, so the caller copies them out with Marshal.Copy before releasing the native
        /// block.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptProtectSecret", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptProtectSecret(
            IntPtr descriptor,
            uint flags,
            byte[] data,
            uint dataLength,
            IntPtr memoryPara,
            IntPtr window,
            out IntPtr protectedBlob,
            out uint protectedBlobLength);

        /// <summary>
        /// The descriptor is an output here, recovered from the protected blob, so the caller owns
        /// both a descriptor handle to close and a native plaintext block to copy and release.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptUnprotectSecret", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptUnprotectSecret(
            out IntPtr descriptor,
            uint flags,
            byte[] protectedBlob,
            uint protectedBlobLength,
            IntPtr memoryPara,
            IntPtr window,
            out IntPtr data,
            out uint dataLength);

        /// <summary>
        /// The info string is copied from a native LPWStr. With default memory parameters the
        /// native copy is released from the local heap after converting it.
        /// </summary>
        internal static uint NCryptGetProtectionDescriptorInfo(
            IntPtr descriptor,
            IntPtr memoryPara,
            uint infoType,
            out string info)
        {
            IntPtr native = IntPtr.Zero;
            uint result = NCryptGetProtectionDescriptorInfoNative(descriptor, memoryPara, infoType, out native);
            // Marshal.PtrToStringUni returns null for a zero pointer, so if the native call writes
            // nothing, info is null rather than an empty string.
            info = Marshal.PtrToStringUni(native);
            // The native string is freed only when memoryPara is zero; with a caller-supplied
            // memory parameter block its memory is left to the caller.
            if (native != IntPtr.Zero && memoryPara == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(native);
            }
            // The status is passed through unchanged whether or not info was set, so callers must
            // check it before trusting info.
            return result;
        }

        /// <summary>
        /// Kept private so callers go through the wrapper above, which converts and releases the
        /// returned string.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptGetProtectionDescriptorInfo", CharSet=CharSet.Unicode)]
        private static extern uint NCryptGetProtectionDescriptorInfoNative(
            IntPtr descriptor,
            IntPtr memoryPara,
            uint infoType,
            out IntPtr info);

        /// <summary>
        /// Closes a stream handle from either of the two open calls below.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptStreamClose")]
        internal static extern uint NCryptStreamClose(IntPtr stream);

        /// <summary>
        /// The new stream handle is written through ref and must be closed with NCryptStreamClose.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptStreamOpenToProtect")]
        internal static extern uint NCryptStreamOpenToProtect(
            IntPtr descriptor,
            uint flags,
            IntPtr window,
            ref Native.StreamInfo streamInfo,
            ref IntPtr stream);

        /// <summary>
        /// Here the stream handle is out, so any value the caller passes in is ignored.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptStreamOpenToUnprotect")]
        internal static extern uint NCryptStreamOpenToUnprotect(
            ref Native.StreamInfo streamInfo,
            uint flags,
            IntPtr window,
            out IntPtr stream);

        /// <summary>
        /// final marshals as a 4-byte Win32 BOOL by default; the last chunk of data is sent with
        /// final set to true.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint="NCryptStreamUpdate", CharSet=CharSet.Unicode)]
        internal static extern uint NCryptStreamUpdate(IntPtr stream, byte[] data, uint dataLength, bool final);

        /// <summary>
        /// Only the first dataLength bytes of data are read; the resulting key handle is written
        /// through ref key.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptImportKey")]
        internal static extern bool CryptImportKeyAdvapi(IntPtr provider, byte[] data, int dataLength, IntPtr publicKey, uint flags, ref IntPtr key);

        [DllImport("coredll.dll", EntryPoint="CryptImportKey")]
        internal static extern bool CryptImportKeyCoredll(IntPtr provider, byte[] data, int dataLength, IntPtr publicKey, uint flags, ref IntPtr key);

        // Certificate store handling

        [DllImport("crypt32.dll", EntryPoint="CertDuplicateCertificateContext")]
        internal static extern unsafe Native.Entry* CertDuplicateCertificateContext(Native.Entry* context);

        /// <summary>
        /// Pairs with CertDuplicateCertificateContext above: each duplicated context needs its own
        /// matching free.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertFreeCertificateContext")]
        internal static extern unsafe int CertFreeCertificateContext(Native.Entry* context);

        /// <summary>
        /// SetLastError=true here and on CertAddCertificateContextToStore makes
        /// Marshal.GetLastWin32Error meaningful after a false return; for the other crypt32 calls
        /// the error code is not captured.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertCloseStore", SetLastError=true)]
        internal static extern bool CertCloseStore(IntPtr store, int flags);

        /// <summary>
        /// The return value is a character count including the terminator; calling first with a
        /// null buffer and zero length gives the size to allocate for the second call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertNameToStr", CharSet=CharSet.Auto)]
        internal static extern unsafe int CertNameToStr(int encodingType, ref Native.CertStoreSource name, uint strType, char* buffer, int bufferLength);

        /// <summary>
        /// Passing null as previous starts a search; passing the last result continues it, so
        /// repeated calls walk every match until null is returned.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertFindCertificateInStore")]
        internal static extern unsafe Native.Entry* CertFindCertificateInStore(
            IntPtr store,
            int encodingType,
            int findFlags,
            int findType,
            IntPtr findPara,
            Native.Entry* previous);

        /// <summary>
        /// With encoded set to IntPtr.Zero, encodedLength receives the required size; the caller
        /// then allocates that many bytes and calls again.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertStrToName", CharSet=CharSet.Auto)]
        internal static extern bool CertStrToName(
            int encodingType,
            string x500,
            int strType,
            IntPtr reserved,
            IntPtr encoded,
            ref int encodedLength,
            IntPtr error);

        [DllImport("crypt32.dll", EntryPoint="CertOpenSystemStore", CharSet=CharSet.Auto)]
        internal static extern IntPtr CertOpenSystemStore(IntPtr provider, string storeName);

        /// <summary>
        /// The string overload suits store providers whose parameter is a name; the void* overload
        /// below passes any other parameter block.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertOpenStore", CharSet=CharSet.Auto)]
        internal static extern IntPtr CertOpenStore(int storeProvider, int encodingType, IntPtr provider, int flags, string para);

        [DllImport("crypt32.dll", EntryPoint="CertOpenStore", CharSet = CharSet.Auto)]
        internal static extern unsafe IntPtr CertOpenStore(int storeProvider, int encodingType, IntPtr provider, int flags, void* para);

        /// <summary>
        /// Differs from the first CertOpenSystemStore only in taking the provider as int, so a
        /// caller with no provider handle can pass 0 directly.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertOpenSystemStore", CharSet=CharSet.Auto)]
        internal static extern IntPtr CertOpenSystemStore(int provider, string storeName);

        /// <summary>
        /// The blob's Data pointer and Length describe the PFX bytes, so those bytes must stay
        /// pinned for the duration of the call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="PFXImportCertStore", CharSet=CharSet.Auto)]
        internal static extern unsafe IntPtr PFXImportCertStore(Native.CertStoreSource* pfx, string password, uint flags);

        /// <summary>
        /// Sizing works by calling once with the blob's data pointer null to learn its length, then
        /// again with a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="PFXExportCertStoreEx", CharSet=CharSet.Auto)]
        internal static extern unsafe bool PFXExportCertStoreEx(IntPtr store, void* pfx, string password, void* reserved, uint flags);

        /// <summary>
        /// saveToPara is untyped, so its meaning depends on the saveTo value chosen by the caller.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertSaveStore")]
        internal static extern unsafe bool CertSaveStore(IntPtr store, int encodingType, int saveAs, int saveTo, void* saveToPara, int flags);

        // Certificate verification

        [DllImport("crypt32.dll", EntryPoint="CertVerifyCertificateChainPolicy")]
        internal static extern unsafe bool CertVerifyCertificateChainPolicy(
            void* policyOid,
            void* chainContext,
            void* policyPara, void* policyStatus);

        /// <summary>
        /// Returns a negative value if the time is before the certificate's validity period, zero
        /// within it, and positive after it.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertVerifyTimeValidity")]
        internal static extern unsafe int CertVerifyTimeValidity(Native.FileTime* time, Native.Node* certInfo);

        /// <summary>
        /// Both overloads bind the same export; the IntPtr form suits contexts held as handles, the
        /// pointer form suits Entry* values. Deleting also frees the context passed in, so it must
        /// not be freed again.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertDeleteCertificateFromStore")]
        internal static extern bool CertDeleteCertificateFromStore(IntPtr context);

        [DllImport("crypt32.dll", EntryPoint="CertDeleteCertificateFromStore")]
        internal static extern unsafe bool CertDeleteCertificateFromStore(Native.Entry* context);

        /// <summary>
        /// The chain pointer is written through ref; CertFreeCertificateChain below takes IntPtr,
        /// so the caller casts the ChainContext* to IntPtr to release it.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertGetCertificateChain")]
        internal static extern unsafe int CertGetCertificateChain(
            IntPtr engine, Native.Entry* context, IntPtr time, void* additionalStore,
            void* chainPara, int flags, IntPtr reserved, ref ChainContext* chainContext);

        [DllImport("crypt32.dll", EntryPoint="CertFreeCertificateChain")]
        internal static extern void CertFreeCertificateChain(IntPtr chainContext);

        /// <summary>
        /// The callback delegate is kept alive by the marshaler only for the duration of this
        /// synchronous call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertEnumSystemStore")]
        internal static extern bool CertEnumSystemStore(int flags, IntPtr locationPara, IntPtr argument, Native.CryptoNative.CertEnumCallback callback);

        /// <summary>
        /// Returns the key length in bits, or zero when it cannot be determined.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertGetPublicKeyLength")]
        internal static extern int CertGetPublicKeyLength(int encodingType, IntPtr publicKey);

        /// <summary>
        /// keyUsage is a single int passed by ref, so keyUsageLength must not exceed its four
        /// bytes.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertGetIntendedKeyUsage")]
        internal static extern unsafe bool CertGetIntendedKeyUsage(
            int encodingType, Native.Node* certInfo, ref int keyUsage, int keyUsageLength);

        /// <summary>
        /// A null usage pointer returns only the required size in usageLength.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertGetEnhancedKeyUsage")]
        internal static extern unsafe bool CertGetEnhancedKeyUsage(
            Native.Entry* context, int flags, EnhancedKeyUsage* usage, ref int usageLength);

        // Certificate context handling

        [DllImport("crypt32.dll", EntryPoint="CertCreateCertificateContext")]
        internal static extern IntPtr CertCreateCertificateContext(
            int encodingType,
            byte[] encoded,
            int encodedLength);

        /// <summary>
        /// This overload takes an untyped IntPtr buffer, which also allows IntPtr.Zero for the size
        /// query; the overload below receives the data directly as a CertEnumInfo*.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertGetCertificateContextProperty")]
        internal static extern unsafe bool CertGetCertificateContextProperty(
            Native.Entry* context,
            int propertyId,
            IntPtr data,
            ref int dataLength);

        [DllImport("crypt32.dll", EntryPoint="CertGetCertificateContextProperty")]
        internal static extern unsafe bool CertGetCertificateContextProperty(
            Native.Entry* context,
            int propertyId,
            CertEnumInfo* data,
            ref int dataLength);

        /// <summary>
        /// callerFree reports whether the caller must release the returned key handle; bool
        /// marshals as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptAcquireCertificatePrivateKey")]
        internal static extern unsafe bool CryptAcquireCertificatePrivateKey(
            Native.Entry* context,
            int flags,
            void* reserved,
            ref IntPtr key,
            ref int keySpec,
            ref bool callerFree);

        /// <summary>
        /// A null info pointer returns the required size in infoLength for a second call.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptExportPublicKeyInfo")]
        internal static extern unsafe bool CryptExportPublicKeyInfo(
            IntPtr provider,
            int keySpec,
            int encodingType,
            Native.Segment* info,
            ref int infoLength);

        // Cryptographic message handling

        [DllImport("crypt32.dll", EntryPoint="CryptEncryptMessage")]
        internal static extern unsafe bool CryptEncryptMessage(
            void* encryptPara,
            int recipientCount,
            Native.Entry** recipients,
            byte* data,
            int dataLength,
            byte* encrypted,
            int* encryptedLength);

        /// <summary>
        /// As with CryptEncryptMessage above, buffers are raw byte pointers with lengths through
        /// int*, so callers pin arrays with fixed; a null output buffer returns the needed size.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptDecryptMessage")]
        internal static extern unsafe bool CryptDecryptMessage(
            void* decryptPara,
            byte* encrypted,
            int encryptedLength,
            byte* decrypted,
            int* decryptedLength,
            int** certificate);

        /// <summary>
        /// data and dataLengths are parallel arrays of count entries; detached true produces a
        /// signature without embedding the content.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptSignMessage")]
        internal static extern unsafe bool CryptSignMessage(void* signPara, bool detached, int count, byte** data,
            int* dataLengths, byte* signedBlob, int* signedBlobLength);

        /// <summary>
        /// A null encoded pointer returns the required size in encodedLength.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptSignAndEncodeCertificate")]
        internal static extern unsafe bool CryptSignAndEncodeCertificate(IntPtr key, int keySpec, int encodingType, int structType, void* info,
            Native.ByteRange* algorithm, IntPtr reserved, byte* encoded, ref int encodedLength);

        /// <summary>
        /// A null decoded array returns the required size in decodedLength.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptDecodeObject")]
        internal static extern bool CryptDecodeObject(int encodingType, int structType, byte[] encoded, int encodedLength, int flags,
            byte[] decoded, ref int decodedLength);

        /// <summary>
        /// The returned pointer refers to crypt32's own table, which is why GetOidName reads it
        /// without freeing anything.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptFindOIDInfo")]
        internal static extern unsafe OidInfo* CryptFindOIDInfo(uint keyType, byte[] key, int groupId);

        /// <summary>
        /// The added context is written through ref context, and the caller frees it like any other
        /// context.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertAddEncodedCertificateToStore")]
        internal static extern unsafe bool CertAddEncodedCertificateToStore(IntPtr store, int encodingType, byte* encoded, int encodedLength, int disposition, ref Native.Entry* context);

        /// <summary>
        /// storeContext may be null when the caller does not need the added store copy.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertAddCertificateContextToStore", SetLastError=true)]
        internal static extern unsafe bool CertAddCertificateContextToStore(IntPtr store, Native.Entry* context, int disposition, Native.Entry** storeContext);

        /// <summary>
        /// The signed blob is read through an untyped pointer; a null decoded buffer returns the
        /// needed size in decodedLength.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptVerifyMessageSignature")]
        internal static extern unsafe bool CryptVerifyMessageSignature(ref Native.Region verifyPara, uint signerIndex, void* signedBlob, int signedBlobLength,
            byte* decoded, int* decodedLength, Native.Entry** signer);

        /// <summary>
        /// toBeSigned and toBeSignedLengths are parallel arrays holding toBeSignedCount entries.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CryptVerifyDetachedMessageSignature")]
        internal static extern unsafe bool CryptVerifyDetachedMessageSignature(ref Native.Region verifyPara, uint signerIndex, byte* detachedSign, int detachedSignLength,
            uint toBeSignedCount, byte** toBeSigned, int* toBeSignedLengths, Native.Entry** signer);

        /// <summary>
        /// data is untyped, so its expected layout depends on propertyId.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertSetCertificateContextProperty")]
        internal static extern unsafe bool CertSetCertificateContextProperty(Native.Entry* context, int propertyId, int flags, void* data);

        // Hash

        [DllImport("advapi32.dll", EntryPoint="CryptCreateHash")]
        internal static extern bool CryptCreateHash(IntPtr provider, int algorithm, IntPtr key,
            uint flags, ref IntPtr hash);

        /// <summary>
        /// The hash calls run in order: create, hash data (possibly repeatedly), sign, destroy; all
        /// four are bound only to advapi32.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptHashData")]
        internal static extern unsafe bool CryptHashData(IntPtr hash, byte* data, int dataLength, uint flags);

        /// <summary>
        /// A null signature pointer returns the required size in signatureLength for a second call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptSignHash")]
        internal static extern unsafe bool CryptSignHash(IntPtr hash, int keySpec, IntPtr description,
            uint flags, byte* signature, ref int signatureLength);

        /// <summary>
        /// Releases the hash handle created by CryptCreateHash.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptDestroyHash")]
        internal static extern bool CryptDestroyHash(IntPtr hash);

        // Helpers

        internal static unsafe string GetOidName(uint keyType, byte[] key, int groupId)
        {
            OidInfo* pinfo = CryptFindOIDInfo(keyType, key, groupId);
            // A null result means no entry matched the key and group.
            if (pinfo != null)
            {
                // Copies the null-terminated name out of crypt32's table into a managed string.
                return new string(pinfo->Name);
            }
            // A missing OID yields an empty string rather than null, so callers need no null
            // check.
            return "";
        }

        // Constructors

        public NativeCrypto()
        {
        }
    }
}
