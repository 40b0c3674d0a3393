/*
 * Decodes and encodes a signed structure in a fixed order: version, a SET of digest algorithms,
 * the encapsulated content, optional certificates under [0] (160), optional revocation entries
 * under [1] (161), and a SET of signer entries. A null Certificates or Crls means that block is
 * absent and is skipped on encode, while an empty list still writes an empty wrapper. A structure
 * can also be built up in memory. AddCertificate parses an encoded certificate, AddCrlBytes and
 * AddCrl append CRL entries, and AddOcspResponse stores an OCSP response as an other-revocation
 * entry. The Add methods create their lists on first use.
 */
using System;
using System.Collections.Generic;

namespace Sftp
{
    internal class SignedData
    {
        public void Decode(AsnReader reader)
        {
            reader.BeginSequence();
            this.Version = reader.ReadInt32();
            // DigestAlgorithms and SignerInfos are appended to rather than cleared, so decoding
            // into a used instance adds to the old entries.
            reader.BeginSet();
            while (reader.HasMoreChildren())
            {
                AlgorithmIdentifier algorithm = new AlgorithmIdentifier();
                algorithm.ReadFrom(reader);
                this.DigestAlgorithms.Add(algorithm);
            }
            reader.EndSet();
            this.EncapContent.Decode(reader);
            // The optional blocks are recognised only by their tag and are read in the order [0]
            // then [1].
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
            if (reader.PeekTag() == 161)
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
            reader.BeginSet();
            while (reader.HasMoreChildren())
            {
                SignerInfo2 signerInfo = new SignerInfo2();
                signerInfo.ReadFrom(reader);
                this.SignerInfos.Add(signerInfo);
            }
            reader.EndSet();
            reader.EndSequence();
        }

        public void Encode(AsnWriter writer)
        {
            writer.BeginSequence();
            writer.WriteInt32(this.Version);
            writer.BeginSet();
            for (int i = 0; i < this.DigestAlgorithms.Count; i++)
            {
                AlgorithmIdentifier algorithm = this.DigestAlgorithms[i];
                algorithm.WriteTo(writer);
            }
            writer.EndSet();
            this.EncapContent.Encode(writer);
            // Certificates are written before revocation entries, matching the decode order.
            if (this.Certificates != null)
            {
                writer.BeginElement(160);
                for (int j = 0; j < this.Certificates.Count; j++)
                {
                    CertificateChoice certificate = this.Certificates[j];
                    certificate.WriteTo(writer);
                }
                writer.EndElement();
            }
            if (this.Crls != null)
            {
                writer.BeginElement(161);
                for (int k = 0; k < this.Crls.Count; k++)
                {
                    RevocationInfoChoice crl = this.Crls[k];
                    crl.Encode(writer);
                }
                writer.EndElement();
            }
            writer.BeginSet();
            for (int l = 0; l < this.SignerInfos.Count; l++)
            {
                SignerInfo2 signerInfo = this.SignerInfos[l];
                signerInfo.WriteTo(writer);
            }
            writer.EndSet();
            writer.EndSequence();
        }

        /// <summary>
        /// The bytes must hold one complete certificate. They are parsed immediately through
        /// Certificate.ReadFrom rather than stored raw.
        /// </summary>
        public void AddCertificate(byte[] data)
        {
            if (this.Certificates == null)
            {
                this.Certificates = new List<CertificateChoice>();
            }
            AsnReader reader = new AsnReader(data);
            CertificateChoice certificate = new CertificateChoice();
            certificate.Certificate = new Certificate();
            certificate.Certificate.ReadFrom(reader);
            this.Certificates.Add(certificate);
        }

        /// <summary>
        /// Parses the bytes into a SingleRequest and delegates to AddCrl, so the entry is stored in
        /// the default revocation form.
        /// </summary>
        public void AddCrlBytes(byte[] data)
        {
            SingleRequest crl = new SingleRequest();
            AsnReader reader = new AsnReader(data);
            crl.ReadFrom(reader);
            this.AddCrl(crl);
        }

        /// <summary>
        /// Wraps the entry in a RevocationInfoChoice with only Crl set, which
        /// RevocationInfoChoice.Encode writes in its untagged form.
        /// </summary>
        public void AddCrl(SingleRequest crl)
        {
            if (this.Crls == null)
            {
                this.Crls = new List<RevocationInfoChoice>();
            }
            RevocationInfoChoice item = new RevocationInfoChoice
            {
                Crl = crl
            };
            this.Crls.Add(item);
        }

        /// <summary>
        /// Stores the bytes verbatim under 1.3.6.1.5.5.7.16.2, the standard identifier for an OCSP
        /// response carried as other revocation info, and writes them under [1] (161). The bytes
        /// must already be a complete encoded element, because OtherRevocationInfo writes them raw.
        /// </summary>
        public void AddOcspResponse(byte[] data)
        {
            if (this.Crls == null)
            {
                this.Crls = new List<RevocationInfoChoice>();
            }
            RevocationInfoChoice choice = new RevocationInfoChoice();
            OtherRevocationInfo other = new OtherRevocationInfo();
            other.FormatOid = "1.3.6.1.5.5.7.16.2";
            other.Data = data;
            choice.OtherRevocation = other;
            this.Crls.Add(choice);
        }

        public int Version;
        public List<AlgorithmIdentifier> DigestAlgorithms = new List<AlgorithmIdentifier>();
        public EncapContentInfo EncapContent = new EncapContentInfo();
        public List<SignerInfo2> SignerInfos = new List<SignerInfo2>();
        public List<CertificateChoice> Certificates;
        public List<RevocationInfoChoice> Crls;
    }
}
