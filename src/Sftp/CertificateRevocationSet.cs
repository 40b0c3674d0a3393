/*
 * Reads and writes an explicitly tagged block holding two optional collections: certificates under
 * context tag [0] (160) and revocation entries under [1] (161). DecodeTagged and EncodeTagged
 * mirror each other. A null list means the collection is absent on both sides, while an empty but
 * non-null list is written as an empty [0] or [1] wrapper. The caller passes the outer tag, so the
 * same block can sit under different context tags.
 */
using System.Collections.Generic;

namespace Sftp
{
    internal class CertificateRevocationSet
    {
        public void DecodeTagged(AsnReader reader, int tag)
        {
            reader.BeginElement(tag);
            // An empty outer element leaves both lists null rather than empty.
            if (reader.HasMoreChildren())
            {
                if (reader.PeekTag() == 160)
                {
                    reader.BeginElement(160);
                    this.Certificates = new List<CertificateChoice>();
                    while (reader.HasMoreChildren())
                    {
                        CertificateChoice certificate = new CertificateChoice();
                        certificate.ReadFrom(reader);
                        this.Certificates.Add(certificate);
                    }
                    reader.FinishElement();
                }
                // HasMoreChildren is checked again because the [0] block may have consumed the
                // last child; the [1] block may also appear without any [0] before it.
                if (reader.HasMoreChildren() && reader.PeekTag() == 161)
                {
                    reader.BeginElement(161);
                    this.Crls = new List<RevocationInfoChoice>();
                    while (reader.HasMoreChildren())
                    {
                        RevocationInfoChoice crl = new RevocationInfoChoice();
                        crl.Decode(reader);
                        this.Crls.Add(crl);
                    }
                    reader.FinishElement();
                }
            }
            reader.FinishElement();
        }

        public void EncodeTagged(AsnWriter writer, int tag)
        {
            writer.BeginElement(tag);
            // Certificates are written before revocation entries, which is the order DecodeTagged
            // expects.
            if (this.Certificates != null)
            {
                writer.BeginElement(160);
                for (int i = 0; i < this.Certificates.Count; i++)
                {
                    CertificateChoice certificate = this.Certificates[i];
                    certificate.WriteTo(writer);
                }
                writer.EndElement();
            }
            if (this.Crls != null)
            {
                writer.BeginElement(161);
                for (int j = 0; j < this.Crls.Count; j++)
                {
                    RevocationInfoChoice crl = this.Crls[j];
                    crl.Encode(writer);
                }
                writer.EndElement();
            }
            writer.EndElement();
        }

        public List<CertificateChoice> Certificates;
        public List<RevocationInfoChoice> Crls;
    }
}
