using System;

namespace Certificates
{
    /// <summary>
    /// The CNG key blobs and signature forms of an EC key: BCRYPT_ECCKEY_BLOB (magic, key length,
    /// X, Y and, for a private blob, D, little-endian header) and the raw r||s signature CNG
    /// produces and expects.
    /// </summary>
    internal partial class EcPointUtil
    {
        /// <summary>
        /// The blob of the key; the magic says ECDSA or ECDH, public or private, and the NIST curve
        /// (the generic magic for the others).
        /// </summary>
        public static byte[] ToCngKeyBlob(EcPointUtil key, bool isPrivate, bool forAgreement)
        {
            int length = key.GetFieldSize();
            uint magic;
            if (key.curve >= 0 && key.curve <= 2)
            {
                magic = (forAgreement ? 0x314B4345u : 0x31534345u) + (uint)((key.curve * 2 + (isPrivate ? 1 : 0)) << 24);
            }
            else
            {
                magic = forAgreement ? (isPrivate ? 0x564B4345u : 0x504B4345u) : (isPrivate ? 0x56444345u : 0x50444345u);
            }
            byte[] blob = new byte[8 + length * (isPrivate ? 3 : 2)];
            BitConverter.GetBytes(magic).CopyTo(blob, 0);
            BitConverter.GetBytes(length).CopyTo(blob, 4);
            PadToLength(key.x, length).CopyTo(blob, 8);
            PadToLength(key.y, length).CopyTo(blob, 8 + length);
            if (isPrivate)
            {
                PadToLength(key.d, length).CopyTo(blob, 8 + 2 * length);
            }
            return blob;
        }

        /// <summary>
        /// Reads X, Y and, when the blob carries it, D from a blob.
        /// </summary>
        public void _if(byte[] blob)
        {
            int length = BitConverter.ToInt32(blob, 4);
            x = ByteArrayHelper.CopyRange(blob, 8, length);
            y = ByteArrayHelper.CopyRange(blob, 8 + length, length);
            if (blob.Length >= 8 + 3 * length)
            {
                d = ByteArrayHelper.CopyRange(blob, 8 + 2 * length, length);
            }
        }

        /// <summary>
        /// The raw r||s signature as DER.
        /// </summary>
        public static byte[] RawSignatureToDer(byte[] signature)
        {
            int half = signature.Length / 2;
            return CryptoCompat.EncodeDerSignature(ByteArrayHelper.CopyRange(signature, 0, half), ByteArrayHelper.CopyRange(signature, half, signature.Length - half));
        }

        /// <summary>
        /// A DER signature as raw r||s of the curve's field length; anything else is returned as
        /// it is.
        /// </summary>
        public static byte[] DerSignatureToRaw(byte[] signature, int curveId)
        {
            SignatureParts parts = new SignatureParts();
            if (!CryptoCompat.TryParseDerSignature(signature, parts))
            {
                return signature;
            }
            int length = GetFieldSize(curveId);
            byte[] raw = new byte[2 * length];
            PadToLength(parts.RValue, length).CopyTo(raw, 0);
            PadToLength(parts.SValue, length).CopyTo(raw, length);
            return raw;
        }
    }
}
