/*
 * Reads and writes two algorithm identifiers, the key derivation function and the encryption
 * scheme; the first one's parameters hold a nested PBKDF2 structure. Decode parses those parameter
 * bytes into Pbkdf2 with a separate reader, and skips this step when the bytes are null or empty.
 * Encode works the other way round: it encodes Pbkdf2 first and overwrites
 * KeyDerivationFunc.Parameters with the result, so edits made directly to those bytes are lost.
 */
namespace Sftp
{
    internal class Pbes2Parameters
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.KeyDerivationFunc.ReadFrom(reader);
            if (this.KeyDerivationFunc.Parameters != null && this.KeyDerivationFunc.Parameters.Length > 0)
            {
                AsnReader parametersReader = new AsnReader(this.KeyDerivationFunc.Parameters);
                this.Pbkdf2.Decode(parametersReader);
            }
            this.EncryptionScheme.ReadFrom(reader);
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            AsnWriter parametersWriter = new AsnWriter();
            this.Pbkdf2.Encode(parametersWriter);
            writer.BeginSequence();
            this.KeyDerivationFunc.Parameters = parametersWriter.GetBytes();
            this.KeyDerivationFunc.WriteTo(writer);
            this.EncryptionScheme.WriteTo(writer);
            writer.EndSequence();
        }

        public AlgorithmIdentifier KeyDerivationFunc = new AlgorithmIdentifier();
        public Pbkdf2Params Pbkdf2 = new Pbkdf2Params();
        public AlgorithmIdentifier EncryptionScheme = new AlgorithmIdentifier();
    }
}
