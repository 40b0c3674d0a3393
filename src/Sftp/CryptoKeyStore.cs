using System;
using System.Collections;
using System.Security.Cryptography;

namespace Sftp
{
    /// <summary>Holds an asymmetric key (RSA, DSA, ECDSA or EdDSA) together with key metadata
    /// stored as key/value pairs.</summary>
    internal class CryptoKeyStore
    {
        private const int KeyTypeUnknown = 0;
        private const int KeyTypeRsa = 1;
        private const int KeyTypeDsa = 2;
        private const int KeyTypeEcdsa = 3;
        private const int KeyTypeEdDsa = 4;

        private const string KeyNameTag = "__KEY_NAME__";
        private const string PublicKeyPemTag = "__PUBLIC_KEY_PEM_BODY__";

        private const int ErrorUnsupported = 288;
        private const int ErrorInvalidKeyData = 280;

        /// <summary>
        /// Stores the RSA key information.
        /// </summary>
        public RSAParameters RsaKey = new RSAParameters();

        /// <summary>
        /// Stores the DSA key information.
        /// </summary>
        public DSAParameters DsaKey = new DSAParameters();

        /// <summary>
        /// ECDSA key parameters.
        /// </summary>
        public EcCurveInfo EcdsaKey = new EcCurveInfo();

        /// <summary>
        /// EdDSA key parameters.
        /// </summary>
        public EcCurveInfo EdDsaKey = new EcCurveInfo();

        /// <summary>
        /// The key type of this key instance.
        /// </summary>
        public int KeyType;

        /// <summary>
        /// The metadata for the key
        /// </summary>
        public Hashtable Metadata = new Hashtable();

        /// <summary>Constructor for the class</summary>
        public CryptoKeyStore()
        {
            // Reset leaves a new store at KeyTypeUnknown with empty parameter sets.
            this.Reset();
        }

        /// <summary>Tells if the store holds usable private key data</summary>
        ///
        /// <returns>{bool) true if the private key data of the current key type is present</returns>
        public bool HasKeyData()
        {
            switch (this.KeyType)
            {
                // The case labels match KeyTypeRsa, KeyTypeDsa, KeyTypeEcdsa and KeyTypeEdDsa.
                case 1:
                    // An RSA private key counts when the modulus is present with either D or the
                    // full CRT set P, Q, DP and DQ; InverseQ is not required.
                    return this.RsaKey.Modulus != null && this.RsaKey.Modulus.Length > 0 && ((RsaKey.D != null && RsaKey.D.Length > 0) ||
                        (RsaKey.P != null &&
                        RsaKey.P.Length > 0 &&
                        RsaKey.Q != null &&
                        RsaKey.Q.Length > 0 &&
                        RsaKey.DP != null &&
                        RsaKey.DP.Length > 0 &&
                        RsaKey.DQ != null &&
                        RsaKey.DQ.Length > 0));

                case 2:
                    return this.DsaKey.P != null && this.DsaKey.P.Length > 0 && DsaKey.Q != null && DsaKey.Q.Length > 0 && DsaKey.G != null && DsaKey.G.Length > 0 &&
                        DsaKey.X != null && DsaKey.X.Length > 0;

                case 3:
                    return EcdsaKey.D != null && EcdsaKey.D.Length > 0;
                case 4:
                    return EdDsaKey.PrivateKey != null && EdDsaKey.PrivateKey.Length > 0;
                default:
                    return false;
            }
        }

        /// <summary>Tells is the store contains an RSA crypto system container</summary>
        ///
        /// <returns>{bool) true if the KeyType is RSA</returns>
        public bool IsRsa()
        {
            return this.KeyType == KeyTypeRsa;
        }

        /// <summary>Tells is the store contains an DSA crypto system container</summary>
        ///
        /// <returns>{bool) true if the KeyType is DSA</returns>
        public bool IsDsa()
        {
            return this.KeyType == KeyTypeDsa;
        }

        /// <summary>Tells if the store contains an ECDSA crypto system container</summary>
        ///
        /// <returns>{bool) true if the KeyType is ECDSA</returns>
        public bool IsEcdsa()
        {
            return this.KeyType == KeyTypeEcdsa;
        }

        /// <summary>Tells if the store contains an EdDSA crypto system container</summary>
        ///
        /// <returns>{bool) true if the KeyType is EdDSA</returns>
        public bool IsEdDsa()
        {
            return this.KeyType == KeyTypeEdDsa;
        }

        /// <summary>Returns the public part of the stored RSA key.</summary>
        ///
        /// <returns>{RSAParameters} The public RSA parameters</returns>
        ///
        /// <exception cref="T:Sftp.CryptoException">If the currently stored key is not an RSA key, it
        /// throws.</exception>
        public RSAParameters ExportRsaPublicParameters()
        {
            if (this.KeyType != KeyTypeRsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export RSA parameters from a non-RSA key store.");
            }

            // Only exponent and modulus are set; the private fields stay null.
            return new RSAParameters
            {
                Exponent = RsaKey.Exponent,
                Modulus = RsaKey.Modulus
            };
        }

        /// <summary>Returns the stored RSA key including its private part.</summary>
        ///
        /// <returns>{RSAParameters} The private RSA parameters</returns>
        ///
        /// <exception cref="T:Sftp.CryptoException">If there is an error, it throws.</exception>
        public RSAParameters ExportRsaPrivateParameters()
        {
            if (this.KeyType != KeyTypeRsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export RSA parameters from a non-RSA key store.");
            }

            // HasKeyData accepts D alone, so the CRT fields may still be null after
            // ValidateRsaParameters below.
            if (!this.HasKeyData())
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export RSA private parameters.");
            }

            RSAParameters parameters;
            parameters = new RSAParameters();
            parameters.Exponent = RsaKey.Exponent;
            parameters.Modulus = RsaKey.Modulus;
            parameters.P = RsaKey.P;
            parameters.Q = RsaKey.Q;
            parameters.DP = RsaKey.DP;
            parameters.DQ = RsaKey.DQ;
            parameters.InverseQ = RsaKey.InverseQ;
            parameters.D = RsaKey.D;

            parameters = this.ValidateRsaParameters(parameters);

            return parameters;
        }

        /// <summary>Returns the public part of the stored DSA key</summary>
        ///
        /// <returns>{DSAParameters} The public DSA Parameters</returns>
        ///
        /// <exception cref="T:Sftp.CryptoException">If there is an error, it throws.</exception>
        public DSAParameters ExportDsaPublicParameters()
        {
            if (this.KeyType != KeyTypeDsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export DSA parameters from a non-DSA key store.");
            }

            DSAParameters public_dsa_parameters;
            public_dsa_parameters = new DSAParameters();

            public_dsa_parameters.P = DsaKey.P;
            public_dsa_parameters.Q = DsaKey.Q;
            public_dsa_parameters.G = DsaKey.G;

            if (DsaKey.Y == null)
            {
                if (DsaKey.X != null)
                {
                    // The computed Y is written back to DsaKey, so later exports reuse it.
                    DsaKey = this.ValidateDsaParameters(DsaKey);
                }
                else
                {
                    throw new CryptoException(ErrorInvalidKeyData, "DSA key data contained no public or private values.");
                }
            }

            public_dsa_parameters.Y = DsaKey.Y;
            return public_dsa_parameters;
        }

        /// <summary>Returns the stored DSA key including its private part</summary>
        ///
        /// <returns>{DSAParameters} The private DSA Parameters</returns>
        ///
        /// <exception cref="T:Sftp.CryptoException">If there is an error, it throws.</exception>
        public DSAParameters ExportDsaPrivateParameters()
        {
            if (this.KeyType != KeyTypeDsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export DSA parameters from a non-DSA key store.");
            }

            if (!this.HasKeyData())
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export DSA private parameters.");
            }

            DSAParameters private_dsa_parameters;
            private_dsa_parameters = new DSAParameters();

            // The validated result replaces DsaKey, filling Y when only X was stored.
            DsaKey = this.ValidateDsaParameters(DsaKey);

            private_dsa_parameters.P = DsaKey.P;
            private_dsa_parameters.Q = DsaKey.Q;
            private_dsa_parameters.G = DsaKey.G;

            private_dsa_parameters.Y = DsaKey.Y;
            private_dsa_parameters.X = DsaKey.X;
            return private_dsa_parameters;
        }

        /// <summary>Returns the public part of the stored ECDSA key</summary>
        public EcCurveInfo ExportEcdsaPublicParameters()
        {
            if (this.KeyType != KeyTypeEcdsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export ECDSA parameters from a non-ECDSA key store.");
            }

            return new EcCurveInfo
            {
                CurveName = EcdsaKey.CurveName,
                CurveOid = EcdsaKey.CurveOid,
                QX = EcdsaKey.QX,
                QY = EcdsaKey.QY
            };
        }

        /// <summary>Returns the stored ECDSA key including its private part</summary>
        public EcCurveInfo ExportEcdsaPrivateParameters()
        {
            if (this.KeyType != KeyTypeEcdsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export ECDSA parameters from a non-ECDSA key store.");
            }

            if (!this.HasKeyData())
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export ECDSA private parameters.");
            }

            return new EcCurveInfo
            {
                CurveName = EcdsaKey.CurveName,
                CurveOid = EcdsaKey.CurveOid,
                QX = EcdsaKey.QX,
                QY = EcdsaKey.QY,
                D = EcdsaKey.D
            };
        }

        /// <summary>Returns the public part of the stored EdDSA key</summary>
        public EcCurveInfo ExportEdDsaPublicParameters()
        {
            if (this.KeyType != KeyTypeEdDsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export EdDSA parameters from a non-EdDSA key store.");
            }

            if (!this.EdDsaKey.HasPublicKey())
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export EdDSA public parameters.");
            }

            return new EcCurveInfo
            {
                CurveName = EdDsaKey.CurveName,
                CurveOid = EdDsaKey.CurveOid,
                PublicKey = EdDsaKey.PublicKey
            };
        }

        /// <summary>Returns the stored EdDSA key including its private part</summary>
        public EcCurveInfo ExportEdDsaPrivateParameters()
        {
            if (this.KeyType != KeyTypeEdDsa)
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export EdDSA parameters from a non-EdDSA key store.");
            }

            if (!this.EdDsaKey.HasPrivateKey())
            {
                throw new CryptoException(ErrorUnsupported, "Cannot export EdDSA private parameters.");
            }

            return new EcCurveInfo
            {
                CurveName = EdDsaKey.CurveName,
                CurveOid = EdDsaKey.CurveOid,
                PublicKey = EdDsaKey.PublicKey,
                PrivateKey = EdDsaKey.PrivateKey
            };
        }

        /// <summary>Returns the size of the currently stored key in bytes</summary>
        ///
        /// <returns>{int) Key Size in bytes</returns>
        public int ByteSize()
        {
            if (IsRsa())
            {
                // The length is rounded to the nearest multiple of 8 bytes, which absorbs a
                // leading zero byte: 257 bytes gives (261 / 8) * 8 = 256, and 256 bytes gives 256.
                return (((RsaKey.Modulus.Length + 4) / 8) * 8);
            }
            else if (IsDsa())
            {
                return (((DsaKey.P.Length + 4) / 8) * 8);
            }
            else if (IsEcdsa())
            {
                return EcdsaKey.GetByteSize();
            }
            else if (IsEdDsa())
            {
                return EdDsaKey.GetByteSize();
            }

            // The result is 0 for an unknown key type.
            return 0;
        }

        /// <summary>Calculates the number of bits of the currently stored key</summary>
        ///
        /// <returns>{int) Key Size</returns>
        public int KeySize()
        {
            if (IsRsa())
            {
                // Same rounding, in bits: a 257-byte modulus gives 256 * 8 = 2048.
                return (((RsaKey.Modulus.Length + 4) / 8) * 8) * 8;
            }
            else if (IsDsa())
            {
                return (((DsaKey.P.Length + 4) / 8) * 8) * 8;
            }
            else if (IsEcdsa())
            {
                return EcdsaKey.GetKeySize();
            }
            else if (IsEdDsa())
            {
                return EdDsaKey.GetKeySize();
            }

            return 0;
        }

        /// <summary>Returns a new instance holding the public part of the current key</summary>
        ///
        /// <returns>{CryptoKeyStore} A new instance</returns>
        public CryptoKeyStore Clone()
        {
            CryptoKeyStore store_result;
            // The copy holds public parameters only and no metadata, since a new store starts from
            // Reset. It therefore fails KeyEquals against an original that has private values.
            store_result = new CryptoKeyStore();

            // For an unknown type only KeyType is copied.
            store_result.KeyType = KeyType;
            if (this.IsRsa())
            {
                store_result.RsaKey = ExportRsaPublicParameters();
            }
            else if (this.IsDsa())
            {
                store_result.DsaKey = ExportDsaPublicParameters();
            }
            else if (this.IsEcdsa())
            {
                store_result.EcdsaKey = ExportEcdsaPublicParameters();
            }
            else if (this.IsEdDsa())
            {
                // An EdDSA key without a public part makes Clone throw.
                store_result.EdDsaKey = ExportEdDsaPublicParameters();
            }

            return store_result;
        }


        /// <summary>Compares the current instance to a different instance</summary>
        ///
        /// <returns>{bool) true if they're equal</returns>
        ///
        /// <param name="other"> A CryptoKeyStore instance for comparison</param>
        public bool KeyEquals(CryptoKeyStore other)
        {
            bool isEqual;
            isEqual = false;

            // Keys of different types are never equal, and private values take part in the
            // comparison.
            if (IsRsa() && other.IsRsa())
            {
                isEqual =
                    this.BytesEqual(RsaKey.Exponent, other.RsaKey.Exponent) &&
                    this.BytesEqual(RsaKey.Modulus, other.RsaKey.Modulus) &&
                    this.BytesEqual(RsaKey.P, other.RsaKey.P) &&
                    this.BytesEqual(RsaKey.Q, other.RsaKey.Q) &&
                    this.BytesEqual(RsaKey.DP, other.RsaKey.DP) &&
                    this.BytesEqual(RsaKey.DQ, other.RsaKey.DQ) &&
                    this.BytesEqual(RsaKey.InverseQ, other.RsaKey.InverseQ) &&
                    this.BytesEqual(RsaKey.D, other.RsaKey.D);
            }
            else if (IsDsa() && other.IsDsa())
            {
                // DSA equality also covers J, Seed and Counter.
                isEqual =
                    this.BytesEqual(DsaKey.P, other.DsaKey.P) &&
                    this.BytesEqual(DsaKey.Q, other.DsaKey.Q) &&
                    this.BytesEqual(DsaKey.G, other.DsaKey.G) &&
                    this.BytesEqual(DsaKey.Y, other.DsaKey.Y) &&
                    this.BytesEqual(DsaKey.J, other.DsaKey.J) &&
                    this.BytesEqual(DsaKey.X, other.DsaKey.X) &&
                    this.BytesEqual(DsaKey.Seed, other.DsaKey.Seed) &&
                    DsaKey.Counter == other.DsaKey.Counter;
            }
            else if (IsEcdsa() && other.IsEcdsa())
            {
                isEqual =
                    EcdsaKey.CurveName == other.EcdsaKey.CurveName &&
                    this.BytesEqual(EcdsaKey.QX, other.EcdsaKey.QX) &&
                    this.BytesEqual(EcdsaKey.QY, other.EcdsaKey.QY) &&
                    this.BytesEqual(EcdsaKey.D, other.EcdsaKey.D);
            }
            else if (IsEdDsa() && other.IsEdDsa())
            {
                isEqual =
                    EdDsaKey.CurveName == other.EdDsaKey.CurveName &&
                    this.BytesEqual(EdDsaKey.PublicKey, other.EdDsaKey.PublicKey) &&
                    this.BytesEqual(EdDsaKey.PrivateKey, other.EdDsaKey.PrivateKey);
            }

            return isEqual;
        }


        /// <summary>Resets the store to an empty key of unknown type</summary>
        ///
        public void Reset()
        {
            KeyType = KeyTypeUnknown;

            RsaKey = new RSAParameters();
            DsaKey = new DSAParameters();

            EcdsaKey = new EcCurveInfo();

            EdDsaKey = new EcCurveInfo();

            // Metadata is cleared in place, so the same Hashtable instance stays attached.
            Metadata.Clear();
        }

        /// <summary>Makes sure RSAParameters make sense and fills in missing CRT values.</summary>
        ///
        /// <returns>{RSAParameters} The known-valid RSAParameters</returns>
        ///
        /// <param name="rk"> The parameters to check</param>
        RSAParameters ValidateRsaParameters(RSAParameters rk)
        {
            string error;

            if (rk.Modulus == null)
            {
                error = "RSA key data contained no modulus.";
                throw new CryptoException(ErrorInvalidKeyData, error);
            }

            // A key holding only modulus and exponent passes; D without Exponent passes but gets
            // no CRT derivation.
            if (rk.Exponent == null && rk.D == null)
            {
                error = "RSA key data contained no public or private values.";
                throw new CryptoException(ErrorInvalidKeyData, error);
            }

            try
            {
                if (rk.D != null)
                {
                    // CRT values are derived only when D, Exponent, P and Q are all present, and
                    // values already set are kept. Example with p = 11, q = 3, d = 7: DP = 7 mod
                    // 10 = 7, DQ = 7 mod 2 = 1, InverseQ = 3⁻¹ mod 11 = 4.
                    if (rk.Exponent != null && rk.P != null && rk.Q != null)
                    {
                        BigNumber d = new BigNumber(1, rk.D);
                        BigNumber p = new BigNumber(1, rk.P);
                        BigNumber q = new BigNumber(1, rk.Q);

                        if (rk.DP == null)
                        {
                            rk.DP = d.Remainder(p.Subtract(BigNumber.One)).ToByteArrayUnsigned();
                        }

                        if (rk.DQ == null)
                        {
                            rk.DQ = d.Remainder(q.Subtract(BigNumber.One)).ToByteArrayUnsigned();
                        }

                        if (rk.InverseQ == null)
                        {
                            rk.InverseQ = q.ModInverse(p).ToByteArrayUnsigned();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in the derivation becomes ErrorInvalidKeyData.
                error = "Could not validate RSA key data.";
                throw new CryptoException(ErrorInvalidKeyData, error);
            }

            return rk;
        }

        /// <summary>Makes sure DSAParameters make sense and computes Y when missing.</summary>
        ///
        /// <returns>{DSAParameters} The known-valid DSAParameters</returns>
        ///
        /// <param name="dk"> The parameters to check</param>
        DSAParameters ValidateDsaParameters(DSAParameters dk)
        {
            string error;

            if (DsaKey.P == null || DsaKey.Q == null || dk.G == null)
            {
                error = "DSA key data is missing one or more parameters.";
                throw new CryptoException(ErrorInvalidKeyData, error);
            }

            if (dk.Y == null && dk.X == null)
            {
                error = "DSA key data contained no public or private values.";
                throw new CryptoException(ErrorInvalidKeyData, error);
            }

            if (dk.Y == null)
            {
                BigNumber g = new BigNumber(1, dk.G);
                BigNumber p = new BigNumber(1, dk.P);
                BigNumber x = new BigNumber(1, dk.X);

                // Y = G^X mod P; for example G = 2, X = 5, P = 23 gives 32 mod 23 = 9.
                dk.Y = g.ModPow(x, p).ToByteArrayUnsigned();
            }

            return dk;
        }

        /// <summary>Gets the key name, if any was stored in the Metadata, an empty string otherwise.</summary>
        ///
        /// <returns>{string) The key name</returns>
        public string GetKeyName()
        {
            if (!this.Metadata.ContainsKey(KeyNameTag))
            {
                return "";
            }

            return (string)(DictionaryHelper.GetValue(this.Metadata, KeyNameTag));
        }

        /// <summary>Sets the key name of the current instance.</summary>
        ///
        /// <param name="s_name"> The new key name</param>
        public void SetKeyName(string s_name)
        {
            DictionaryHelper.SetValue(this.Metadata, KeyNameTag, s_name);
        }

        /// <summary>Sets the public key PEM body of the current instance.</summary>
        ///
        /// <param name="pemBody"> The PEM body</param>
        public void SetPublicKeyPemBody(byte[] pemBody)
        {
            DictionaryHelper.SetValue(this.Metadata, PublicKeyPemTag, pemBody);
        }

        /// <summary>Gets the public key PEM, if any was stored in the Metadata. Otherwise an empty byte array.</summary>
        ///
        /// <returns>{byte[]) The PEM encoded public key as byte array</returns>
        public byte[] GetPublicKeyPemBody()
        {
            if (!DictionaryHelper.ContainsKey(Metadata, PublicKeyPemTag))
            {
                // A missing body returns the shared EmptyByteArray rather than null.
                return ConnectionDefaults.EmptyByteArray;
            }

            return (byte[])(DictionaryHelper.GetValue(this.Metadata, PublicKeyPemTag));
        }

        /// <summary>Compares two byte arrays</summary>
        ///
        /// <returns>{bool) true if both are null or have the same contents</returns>
        bool BytesEqual(byte[] a, byte[] b)
        {
            // Null equals only null; null and an empty array differ.
            if (a == null && b == null)
            {
                return true;
            }

            if (a != null && b != null && ByteBuffer.AreEqual(a, b))
            {
                return true;
            }

            return false;
        }
    }
}
