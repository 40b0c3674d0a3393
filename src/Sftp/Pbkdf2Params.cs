/*
 * Reads and writes PBKDF2 parameters: a salt given either as octet bytes (tag 4) or as an
 * algorithm identifier (tag 48), an iteration count, an optional key length and an optional
 * pseudo-random function. When the function is absent it defaults to 1.2.840.113549.2.7, HMAC with
 * SHA-1. Encode leaves that default out, as DER requires for default values.
 */
namespace Sftp
{
    internal class Pbkdf2Params
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            int tag = reader.PeekTag();
            if (tag == 4)
            {
                this.Salt = reader.ReadValueBytes();
            }
            else if (tag == 48)
            {
                this.SaltSource.ReadFrom(reader);
            }
            else
            {
                // Any salt tag other than 4 or 48 fails with CryptoException 446.
                throw new CryptoException(446, "CAsnPBKDF2Params: parse failed");
            }
            this.IterationCount = reader.ReadInt32();
            if (reader.PeekTag() == 2)
            {
                this.KeyLength = reader.ReadInt32();
            }
            if (reader.PeekTag() == 48)
            {
                this.Prf.ReadFrom(reader);
            }
            else
            {
                this.Prf.AlgorithmOid = "1.2.840.113549.2.7";
                this.Prf.Parameters = null;
            }
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            if (this.Salt != null)
            {
                writer.WriteOctetString(this.Salt);
            }
            else
            {
                // Salt bytes take precedence. With neither salt bytes nor a salt-source OID there
                // is nothing to write, and the build fails with error 446.
                if (this.SaltSource.AlgorithmOid.Length <= 0)
                {
                    throw new CryptoException(446, "CAsnPBKDF2Params: build failed");
                }
                this.SaltSource.WriteTo(writer);
            }
            writer.WriteInt32(this.IterationCount);
            // KeyLength -1 marks the field as absent. For example, decoding input without a key
            // length leaves -1, so Encode writes nothing, while a value of 32 is written as an
            // integer. A key length of 0 is also written.
            if (this.KeyLength >= 0)
            {
                writer.WriteInt32(this.KeyLength);
            }
            // An empty OID and the HMAC-SHA1 default are both skipped, so a defaulted function
            // round-trips without the field.
            if (this.Prf.AlgorithmOid.Length != 0 && !(this.Prf.AlgorithmOid == "1.2.840.113549.2.7"))
            {
                this.Prf.WriteTo(writer);
            }
            writer.EndSequence();
        }

        public byte[] Salt;
        public int IterationCount;

        public AlgorithmIdentifier SaltSource = new AlgorithmIdentifier();
        public int KeyLength = -1;
        public AlgorithmIdentifier Prf = new AlgorithmIdentifier();
    }
}
