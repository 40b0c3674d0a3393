using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Shared parts of the CNG key classes: building a key in the software key storage provider
    /// and freeing handles. Windows-only; reached in FIPS or CNG mode.
    /// </summary>
    internal static class CngKeyStore
    {
        /// <summary>Creates and finalizes an exportable key of the algorithm, with its properties.</summary>
        internal static IntPtr CreateKey(string algorithm, IDictionary<string, byte[]> properties)
        {
            IntPtr provider = IntPtr.Zero;
            IntPtr key = IntPtr.Zero;
            try
            {
                Check(NCryptApi.NCryptOpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
                Check(NCryptApi.NCryptCreatePersistedKey(provider, out key, algorithm, null, 0, 0));
                // NCRYPT_ALLOW_EXPORT_FLAG | NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG
                byte[] policy = BitConverter.GetBytes(3);
                Check(NCryptApi.NCryptSetProperty(key, "Export Policy", policy, policy.Length, 0));
                foreach (KeyValuePair<string, byte[]> property in properties)
                {
                    Check(NCryptApi.NCryptSetProperty(key, property.Key, property.Value, property.Value.Length, 0));
                }
                Check(NCryptApi.NCryptFinalizeKey(key, 0));
                return key;
            }
            catch
            {
                NCryptApi.FreeHandle(ref key);
                throw;
            }
            finally
            {
                NCryptApi.FreeHandle(ref provider);
            }
        }

        /// <summary>Imports a key blob of the type named.</summary>
        internal static IntPtr ImportKey(string blobType, byte[] blob)
        {
            IntPtr provider = IntPtr.Zero;
            try
            {
                Check(NCryptApi.NCryptOpenStorageProvider(out provider, NCryptApi.SoftwareKeyStorageProvider, 0));
                IntPtr key;
                Check(NCryptApi.NCryptImportKey(provider, IntPtr.Zero, blobType, IntPtr.Zero, out key, blob, blob.Length, 0));
                return key;
            }
            finally
            {
                NCryptApi.FreeHandle(ref provider);
            }
        }

        internal static void Check(uint status)
        {
            if (status != 0)
            {
                throw new CngException("Inner Error: 0x" + Convert.ToString(status, 16));
            }
        }

        /// <summary>The value right-aligned in length bytes.</summary>
        internal static byte[] Fit(byte[] value, int length)
        {
            return CryptoCompat.PadOrTrimBytes(length, value ?? new byte[0]);
        }

        internal static void Append(List<byte> blob, params byte[][] parts)
        {
            foreach (byte[] part in parts)
            {
                blob.AddRange(part);
            }
        }

        /// <summary>Destroys a BCrypt key and frees its key object; both are cleared.</summary>
        internal static void FreeKey(ref IntPtr key, ref IntPtr keyObject)
        {
            if (key != IntPtr.Zero)
            {
                BCryptNative.BCryptDestroyKey(key);
                key = IntPtr.Zero;
            }
            if (keyObject != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(keyObject);
                keyObject = IntPtr.Zero;
            }
        }

        /// <summary>Closes a BCrypt algorithm handle that is set and clears it.</summary>
        internal static void CloseAlgorithm(ref IntPtr algorithm)
        {
            if (algorithm != IntPtr.Zero)
            {
                BCryptNative.BCryptCloseAlgorithmProvider(algorithm, 0);
                algorithm = IntPtr.Zero;
            }
        }
    }

    partial class CngDsaKey
    {
        public void ClearKey()
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            _parameters = new DSAParameters();
        }

        /// <summary>
        /// Imports the parameters as a DSA key blob: the first layout up to 1024 bits, the second
        /// (FIPS 186-3, SHA-256) above; X present makes it a private blob.
        /// </summary>
        private void ImportKeyBlob(DSAParameters parameters)
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            bool isPrivate = parameters.X != null && parameters.X.Length > 0;
            int keyLength = parameters.P.Length;
            List<byte> blob = new List<byte>();
            if (keyLength <= 128)
            {
                CngKeyStore.Append(blob, isPrivate ? BCryptNative.DsaPrivateMagic : BCryptNative.DsaPublicMagic, BitConverter.GetBytes(keyLength),
                    BitConverter.GetBytes(parameters.Seed == null ? -1 : parameters.Counter),
                    CngKeyStore.Fit(parameters.Seed, 20), CngKeyStore.Fit(parameters.Q, 20),
                    parameters.P, CngKeyStore.Fit(parameters.G, keyLength), CngKeyStore.Fit(parameters.Y, keyLength));
                if (isPrivate)
                {
                    blob.AddRange(CngKeyStore.Fit(parameters.X, 20));
                }
            }
            else
            {
                int groupSize = parameters.Q.Length;
                byte[] seed = parameters.Seed ?? new byte[groupSize];
                CngKeyStore.Append(blob, isPrivate ? BCryptNative.DsaPrivateMagicV2 : BCryptNative.DsaPublicMagicV2, BitConverter.GetBytes(keyLength),
                    BitConverter.GetBytes(1), BitConverter.GetBytes(1), BitConverter.GetBytes(seed.Length), BitConverter.GetBytes(groupSize),
                    BitConverter.GetBytes(parameters.Seed == null ? -1 : parameters.Counter),
                    seed, parameters.Q, parameters.P, CngKeyStore.Fit(parameters.G, keyLength), CngKeyStore.Fit(parameters.Y, keyLength));
                if (isPrivate)
                {
                    blob.AddRange(CngKeyStore.Fit(parameters.X, groupSize));
                }
            }
            _keyHandle = CngKeyStore.ImportKey(isPrivate ? BCryptNative.DsaPrivateBlob : BCryptNative.DsaPublicBlob, blob.ToArray());
            _parameters = parameters;
        }

        /// <summary>Generates a key of keySize bits.</summary>
        private void GenerateKey(int keySize)
        {
            Dictionary<string, byte[]> properties = new Dictionary<string, byte[]>();
            properties["Length"] = BitConverter.GetBytes(keySize);
            _keyHandle = CngKeyStore.CreateKey(_algorithmName, properties);
        }
    }

    partial class CngRsa
    {
        public void ClearRsaKey()
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            _parameters = new RSAParameters();
        }

        /// <summary>Imports the parameters as an RSA key blob: full private, or public without D.</summary>
        private void ImportKeyBlob(RSAParameters parameters)
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            bool isPrivate = parameters.D != null && parameters.P != null && parameters.Q != null;
            List<byte> blob = new List<byte>();
            int primeLength = isPrivate ? parameters.P.Length : 0;
            CngKeyStore.Append(blob, isPrivate ? BCryptNative.RsaFullPrivateMagic : BCryptNative.RsaPublicMagic, BitConverter.GetBytes(parameters.Modulus.Length * 8),
                BitConverter.GetBytes(parameters.Exponent.Length), BitConverter.GetBytes(parameters.Modulus.Length),
                BitConverter.GetBytes(primeLength), BitConverter.GetBytes(isPrivate ? parameters.Q.Length : 0),
                parameters.Exponent, parameters.Modulus);
            if (isPrivate)
            {
                CngKeyStore.Append(blob, parameters.P, parameters.Q, CngKeyStore.Fit(parameters.DP, primeLength),
                    CngKeyStore.Fit(parameters.DQ, parameters.Q.Length), CngKeyStore.Fit(parameters.InverseQ, primeLength),
                    CngKeyStore.Fit(parameters.D, parameters.Modulus.Length));
            }
            _keyHandle = CngKeyStore.ImportKey(isPrivate ? BCryptNative.RsaFullPrivateBlob : BCryptNative.RsaPublicBlob, blob.ToArray());
            _parameters = parameters;
        }

        /// <summary>Generates a key of keySize bits.</summary>
        private void GenerateKey(int keySize)
        {
            Dictionary<string, byte[]> properties = new Dictionary<string, byte[]>();
            properties["Length"] = BitConverter.GetBytes(keySize);
            _keyHandle = CngKeyStore.CreateKey(_algorithmName, properties);
        }
    }

    partial class CngECDsa
    {
        public void Reset()
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            _parameters = new EcPointUtil();
        }

        /// <summary>Generates a key on the current curve.</summary>
        private void GenerateKey()
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            Dictionary<string, byte[]> properties = new Dictionary<string, byte[]>();
            string curveName = GetCurveName();
            if (curveName.Length > 0)
            {
                properties[_curveNameProperty] = System.Text.Encoding.Unicode.GetBytes(curveName + "\0");
            }
            _keyHandle = CngKeyStore.CreateKey(GetAlgorithmName(), properties);
        }

        /// <summary>Takes over a key handle and reads its parameters.</summary>
        public void ImportKeyHandle(IntPtr keyHandle, string keyName)
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            _keyHandle = keyHandle;
            ExportKeyBlob(true, _keyHandle, ref _parameters);
        }

        /// <summary>Key agreement with the peer, then the operation named with its parameters.</summary>
        private byte[] DeriveWithOperation(EcPointUtil otherKey, string operation, int algorithm, byte[] prependData, byte[] appendData, byte[] extraData)
        {
            List<KeyValuePair<int, byte[]>> parameters = new List<KeyValuePair<int, byte[]>>();
            string hashName = GetHashName(algorithm);
            if (operation == HashOperation || operation == HmacOperation)
            {
                parameters.Add(new KeyValuePair<int, byte[]>(0, System.Text.Encoding.Unicode.GetBytes(hashName + "\0")));
                parameters.Add(new KeyValuePair<int, byte[]>(1, prependData));
                parameters.Add(new KeyValuePair<int, byte[]>(2, appendData));
                if (operation == HmacOperation)
                {
                    parameters.Add(new KeyValuePair<int, byte[]>(3, extraData));
                }
            }
            else if (operation == TlsPrfOperation)
            {
                parameters.Add(new KeyValuePair<int, byte[]>(4, prependData));
                parameters.Add(new KeyValuePair<int, byte[]>(5, appendData));
            }
            return DeriveFromSecret(otherKey, operation, parameters);
        }

        /// <summary>Key agreement, then the SP 800-56A concatenation KDF with SHA-256.</summary>
        private byte[] DeriveSp80056AConcat(EcPointUtil otherKey, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
        {
            List<KeyValuePair<int, byte[]>> parameters = new List<KeyValuePair<int, byte[]>>();
            parameters.Add(new KeyValuePair<int, byte[]>(0, System.Text.Encoding.Unicode.GetBytes("SHA256\0")));
            parameters.Add(new KeyValuePair<int, byte[]>(8, algorithmId));
            parameters.Add(new KeyValuePair<int, byte[]>(9, partyUInfo));
            parameters.Add(new KeyValuePair<int, byte[]>(10, partyVInfo));
            parameters.Add(new KeyValuePair<int, byte[]>(11, suppPubInfo));
            parameters.Add(new KeyValuePair<int, byte[]>(12, suppPrivInfo));
            return DeriveFromSecret(otherKey, Sp80056AConcatOperation, parameters);
        }

        /// <summary>NCryptDeriveKey over the agreed secret with a BCryptBufferDesc of the parameters.</summary>
        private byte[] DeriveFromSecret(EcPointUtil otherKey, string operation, List<KeyValuePair<int, byte[]>> parameters)
        {
            IntPtr secret = CreateSecretAgreement(otherKey);
            List<GCHandle> pins = new List<GCHandle>();
            IntPtr buffers = IntPtr.Zero;
            IntPtr descriptor = IntPtr.Zero;
            try
            {
                parameters.RemoveAll(p => p.Value == null || p.Value.Length == 0);
                int bufferSize = 8 + IntPtr.Size;
                buffers = Marshal.AllocHGlobal(Math.Max(1, parameters.Count) * bufferSize);
                for (int i = 0; i < parameters.Count; i++)
                {
                    GCHandle pin = GCHandle.Alloc(parameters[i].Value, GCHandleType.Pinned);
                    pins.Add(pin);
                    IntPtr entry = buffers + i * bufferSize;
                    Marshal.WriteInt32(entry, parameters[i].Value.Length);
                    Marshal.WriteInt32(entry, 4, parameters[i].Key);
                    Marshal.WriteIntPtr(entry, 8, pin.AddrOfPinnedObject());
                }
                descriptor = Marshal.AllocHGlobal(8 + IntPtr.Size);
                Marshal.WriteInt32(descriptor, 0);
                Marshal.WriteInt32(descriptor, 4, parameters.Count);
                Marshal.WriteIntPtr(descriptor, 8, buffers);
                int length;
                CheckStatus(NCryptApi.NCryptDeriveKey(secret, operation, descriptor, null, 0, out length, 0));
                byte[] output = new byte[length];
                CheckStatus(NCryptApi.NCryptDeriveKey(secret, operation, descriptor, output, output.Length, out length, 0));
                if (length != output.Length)
                {
                    Array.Resize(ref output, length);
                }
                // The truncate operation returns the secret little-endian.
                if (operation == TruncateOperation)
                {
                    Array.Reverse(output);
                }
                return output;
            }
            finally
            {
                foreach (GCHandle pin in pins)
                {
                    pin.Free();
                }
                if (buffers != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffers);
                }
                if (descriptor != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(descriptor);
                }
                NCryptApi.FreeHandle(ref secret);
            }
        }
    }

    partial class CngHash
    {
        private static readonly Dictionary<string, IntPtr> algorithms = new Dictionary<string, IntPtr>();

        /// <summary>Starts a new hash with the algorithm named.</summary>
        public void WriteString(string algorithmName)
        {
            _algorithmName = algorithmName;
            if (_hashHandle != IntPtr.Zero)
            {
                BCryptNative.BCryptDestroyHash(_hashHandle);
                _hashHandle = IntPtr.Zero;
            }
            IntPtr algorithm;
            lock (algorithms)
            {
                if (!algorithms.TryGetValue(algorithmName, out algorithm))
                {
                    if (BCryptNative.OpenAlgorithmProvider(out algorithm, algorithmName, null, 0) != 0)
                    {
                        throw new CngException(1003, "Cannot open " + algorithmName + " algorithm provider.");
                    }
                    algorithms[algorithmName] = algorithm;
                }
            }
            if (BCryptNative.BCryptCreateHash(algorithm, out _hashHandle, IntPtr.Zero, 0, null, 0, 0) != 0)
            {
                throw new CngException(1005, "Cannot create hash.");
            }
        }

        public IChunkStream Clone()
        {
            CngHash copy = new CngHash();
            copy._algorithmName = _algorithmName;
            copy._digest = _digest;
            if (BCryptNative.BCryptDuplicateHash(_hashHandle, out copy._hashHandle, IntPtr.Zero, 0, 0) != 0)
            {
                throw new CngException(1005, "Cannot duplicate hash.");
            }
            return copy;
        }
    }

    partial class CngHmac
    {
        public override void Initialize()
        {
            if (_hashHandle != IntPtr.Zero)
            {
                BCryptNative.BCryptDestroyHash(_hashHandle);
                _hashHandle = IntPtr.Zero;
            }
        }

        /// <summary>Creates the HMAC hash handle with the key.</summary>
        private void CreateKeyedHash(string algorithmName, byte[] key)
        {
            if (BCryptNative.BCryptCreateHash(_provider.GetHmacAlgorithmHandle(algorithmName), out _hashHandle, IntPtr.Zero, 0, key, key.Length, 0) != 0)
            {
                throw new CngException(1005, "Cannot create keyed hash.");
            }
        }
    }

    partial class CngRsa
    {
        /// <summary>
        /// Fills in D and the CRT values of a key given by its modulus, exponent and primes: the
        /// primes are imported as a private blob and the full private blob read back.
        /// </summary>
        public void CompleteParameters(ref RSAParameters parameters)
        {
            List<byte> blob = new List<byte>();
            CngKeyStore.Append(blob, BCryptNative.RsaPrivateMagic, BitConverter.GetBytes(parameters.Modulus.Length * 8),
                BitConverter.GetBytes(parameters.Exponent.Length), BitConverter.GetBytes(parameters.Modulus.Length),
                BitConverter.GetBytes(parameters.P.Length), BitConverter.GetBytes(parameters.Q.Length),
                parameters.Exponent, parameters.Modulus, parameters.P, parameters.Q);
            NCryptApi.FreeHandle(ref _keyHandle);
            _keyHandle = CngKeyStore.ImportKey(BCryptNative.RsaPrivateBlob, blob.ToArray());
            ReadKeyBlob(true, ref parameters);
            _parameters = parameters;
        }

        /// <summary>Takes over a key handle and reads its parameters.</summary>
        public void ImportKeyHandle(IntPtr keyHandle, string keyName)
        {
            NCryptApi.FreeHandle(ref _keyHandle);
            _keyHandle = keyHandle;
            ReadKeyBlob(true, ref _parameters);
        }
    }

    partial class CngBlockCipher
    {
        private void ReleaseKey()
        {
            CngKeyStore.FreeKey(ref keyHandle, ref keyObject);
        }

        protected override void Dispose(bool disposing)
        {
            ReleaseKey();
            CngKeyStore.CloseAlgorithm(ref algorithmHandle);
            base.Dispose(disposing);
        }
    }

    partial class CngCipherEngine
    {
        private void ReleaseKey()
        {
            CngKeyStore.FreeKey(ref _keyHandle, ref _keyObject);
        }

        /// <summary>Frees the key and the algorithm handle; managed state is left alone.</summary>
        private void ReleaseHandles(bool disposing)
        {
            ReleaseKey();
            CngKeyStore.CloseAlgorithm(ref _algorithmHandle);
        }
    }

    partial class CngCipherTransform
    {
        private void ReleaseKeys()
        {
            CngKeyStore.FreeKey(ref _keyHandle, ref _keyObject);
            CngKeyStore.FreeKey(ref _tweakKeyHandle, ref _tweakKeyObject);
        }

        /// <summary>Frees the native keys and the algorithm handle.</summary>
        private void Dispose(bool disposing)
        {
            ReleaseKeys();
            CngKeyStore.CloseAlgorithm(ref _algorithmHandle);
        }
    }
}
