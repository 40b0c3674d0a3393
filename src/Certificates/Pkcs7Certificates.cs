/*
 * Loads the certificates of a PKCS #7 blob into the inherited Certificates list and lets callers
 * look them up. The blob can arrive as raw bytes, as PEM-style text or as a file path. SendRequest
 * turns the input into DER bytes and passes them to LoadPkcs7, which wraps each certificate in an
 * entry aliased by its subject name and reorders the list so a linked chain runs from issuers down
 * to the end certificate. GetHostWithKey and GetLeafCertificate read that list, and GetHostWithKey
 * also sets SelectedAlias and LastResult. The two static helpers build or extend a message without
 * touching instance state.
 */
using System;
using System.Globalization;

namespace Certificates
{
    //
    // Summary:
    //     Certificates in PKCS7
    internal class Pkcs7Certificates : CertificateStore, IConnectionHandle, IDisposable
    {
        protected internal Pkcs7Certificates()
        {
        }
        //
        // Summary:
        //     Sets certificate data.
        //
        // Parameters:
        //   certType:
        //     Object type to set.
        //
        //   buffer:
        //     Buffer that contains object data.
        //
        //   passPhrase:
        //     Password/passphrase of certificate/private keys or null
        public override void SendRequest(int certType, byte[] buffer, string passPhrase)
        {
            byte[] HEAD;
            byte[] TAIL;
            // Type 11 means buffer holds a UTF-8 file path rather than certificate data; the
            // file's bytes then replace buffer and go through the same format checks below.
            if (certType == 11)
            {
                string path = StringUtil.Utf8ToString(buffer);
                FileSystem.FileHandle file = new FileSystem.FileHandle(path);
                if (!file.Exists())
                {
                    throw new QuicException(ErrorBufferTooSmall, "Could not open file (" + file.GetName() + ").");
                }
                try
                {
                    buffer = CertificateEncoder.ReadFileBytes(path);
                }
                catch (Exception)
                {
                    throw new QuicException(ErrorCryptoFailure, "Could not read file (" + file.GetName() + ").");
                }
            }

            // accept BEGIN/END and BASE64 data
            HEAD = StringUtil.StringToBytes(@"-----BEGIN PKCS7-----");
            TAIL = StringUtil.StringToBytes(@"-----END PKCS7-----");
            // The header must sit at the very start of the buffer, and the base64 body begins
            // after any CR or LF bytes that follow it.
            if (ByteBuffer.RegionEquals(HEAD, 0, buffer, 0, HEAD.Length))
            {
                int i;
                for (i = HEAD.Length; i < buffer.Length && (buffer[i] == 0x0D || buffer[i] == 0x0A); i++);
                // The last footer occurrence is used. Stepping back one byte and then skipping CR
                // and LF leaves pos on the final base64 byte. With the 21-byte header and a CRLF
                // after it, i is 23; with a footer at 100 preceded by CRLF, pos ends at 97, and
                // the 75 bytes from 23 to 97 are decoded.
                int pos = ByteBuffer.LastIndexOfBytes(buffer, TAIL);
                if (pos < 0)
                {
                    throw new QuicException(0, @"Cannot find '-----END PKCS7-----' in the P7B file.");
                }
                pos--;
                for (; pos >= 0 && (buffer[pos] == 0x0D || buffer[pos] == 0x0A); pos--);
                buffer = StringUtil.DecodeBase64(StringUtil.SubArray(buffer, i, pos - i + 1));
            }
            else if (StringUtil.IsText(buffer))
            {
                // Other text is searched anywhere for the alternative signed-data header. Only
                // when a matching footer follows it is the text between the two, stripped of line
                // breaks, tabs and spaces, decoded.
                string template = StringUtil.Utf8ToString(buffer);
                int index = template.IndexOf(@"-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.Ordinal);
                if (index >= 0)
                {
                    int end;
                    end = template.IndexOf(@"-----END PKCS #7 SIGNED DATA-----", index, StringComparison.Ordinal);
                    if (end > index)
                    {
                        index += @"-----BEGIN PKCS #7 SIGNED DATA-----".Length;
                        template = StringUtil.Substring(template, index, end);
                        template = template.Replace("\r", "")
                            .Replace("\n", "")
                            .Replace("\t", "")
                            .Replace(" ", "");
                        // If the stripped text fails to decode, buffer keeps its original bytes
                        // and is passed on unchanged.
                        try
                        {
                            buffer = StringUtil.FromBase64(template);
                        }
                        catch (Exception)
                        {
                            // means this is _not_ base64 data
                        }
                    }
                }
            }

            // Input that matches neither form reaches this point unchanged and is decoded as DER.
            LoadPkcs7(buffer);
        }

        /// <summary>
        /// Decodes the whole blob and requires the outer content to be signed data. Its
        /// certificates are appended to Certificates rather than replacing existing entries, so a
        /// second SendRequest adds to the first set before the combined list is sorted.
        /// </summary>
        private void LoadPkcs7(byte[] data)
        {
            ContentInfoBody info = new ContentInfoBody();
            info.DecodeComplete(data);
            if (!(info.Content.Value is SignedData))
            {
                throw new QuicException(271, "Blob is not a correct PKCS7 structure.");
            }
            SignedData signedData = (SignedData)info.Content.Value;
            for (int i = 0; i < signedData.OptionalCertificates.GetCount(); i++)
            {
                CertificateEntry2 entry = new CertificateEntry2();
                entry.Certificate = (ExtendedCertificateOrCertificate)signedData.OptionalCertificates.GetElement(i);
                entry.Alias = CertificateStore.GetSubjectSimpleName(entry.Certificate);
                Certificates.Add(entry);
            }
            SortChain(Certificates);
        }
        // make list sequence: issuer sequence ... peer sequence
        // other CA certificate ... server certificate
        private void SortChain(FileSystem.ObjectList list)
        {
            // Zero or one entry is already in order. Otherwise one chain is built from the first
            // entry: issuers are prepended by matching issuer name to subject name, then
            // certificates issued by the last element are appended. For entries B, Root, Leaf,
            // where Root issued B and B issued Leaf, the list becomes Root, B, Leaf. Entries not
            // linked to the first one stay after the chain in their previous order.
            if (list.Count <= 1)
            {
                return;
            }
            FileSystem.ObjectList chain = new FileSystem.ObjectList();
            CertificateEntry2 current = (CertificateEntry2)list[0];
            list.RemoveAt(0);
            chain.Add(current);
            while (true)
            {
                CertificateEntry2 issuer = FindLinked(current, list, upward: true);
                if (issuer == null)
                {
                    break;
                }
                current = issuer;
                chain.InsertAt(current, 0);
            }
            // The downward walk starts from the last chain element, which is still the original
            // first entry because issuers were only prepended.
            current = (CertificateEntry2)chain[chain.Count - 1];
            while (true)
            {
                CertificateEntry2 subject = FindLinked(current, list, upward: false);
                if (subject == null)
                {
                    break;
                }
                current = subject;
                chain.Add(current);
            }
            for (int i = 0; i < chain.Count; i++)
            {
                list.InsertAt(chain[i], i);
            }
        }

        /// <summary>
        /// Upward looks for the candidate whose subject equals this entry's issuer; downward looks
        /// for one whose issuer equals this entry's subject. The first match is removed from
        /// candidates so it cannot be linked twice. The entry being walked is never among the
        /// candidates, so a self-issued certificate does not link to itself.
        /// </summary>
        private CertificateEntry2 FindLinked(CertificateEntry2 entry, FileSystem.ObjectList candidates, bool upward)
        {
            string subject = CertificateStore.GetSubjectSimpleName(entry.Certificate);
            string issuer = GetIssuer(entry.Certificate);
            if (upward)
            {
                // search for updn
                for (int i = 0; i < candidates.Count; i++)
                {
                    CertificateEntry2 candidate = (CertificateEntry2)candidates[i];
                    string candidateSubject = CertificateStore.GetSubjectSimpleName(candidate.Certificate);
                    if (issuer.Equals(candidateSubject))
                    {
                        candidates.RemoveAt(i);
                        return candidate;
                    }
                }
            }
            else
            {
                // search for dnup
                for (int i = 0; i < candidates.Count; i++)
                {
                    CertificateEntry2 candidate = (CertificateEntry2)candidates[i];
                    string candidateIssuer = GetIssuer(candidate.Certificate);
                    if (subject.Equals(candidateIssuer))
                    {
                        candidates.RemoveAt(i);
                        return candidate;
                    }
                }
            }
            return null;
        }

        //
        // Summary:
        //     Gets certificates.
        //
        // Returns:
        //     Certificate
        public override CertificateAttributes GetHostWithKey(string name, byte[] key)
        {
            // Every entry is checked, and later matches can replace earlier ones. "*" ends on the
            // last entry, and an exact case-insensitive match on the subject or its normalised
            // form replaces any earlier pick. A substring match counts only while nothing is
            // selected yet. An entry whose raw data equals the unwrapped key is selected even
            // without a name match, though a later entry can still replace it. The chosen
            // certificate's fields and the hex MD5, SHA1 and SHA256 digests of its raw data go
            // into a new CertificateAttributes; if nothing matches, error 272 is thrown.
            CertificateEntry2 found = null;
            CertificateAttributes attributes;
            for (int i = 0; i < Certificates.Count; i++)
            {
                CertificateEntry2 entry = (CertificateEntry2)Certificates[i];
                string subject = CertificateStore.GetSubjectSimpleName(entry.Certificate);
                if (name.Equals("*"))
                {
                    found = entry;
                }
                else if (StringUtil.EqualsIgnoreCase(subject, name) || StringUtil.EqualsIgnoreCase(CertificateEncoder.NormalizeDistinguishedName(subject), CertificateEncoder.NormalizeDistinguishedName(name)))
                {
                    found = entry;
                }
                else if (found == null
                    && (subject.ToLower(CultureInfo.InvariantCulture).IndexOf(name.ToLower(CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1
                    || CertificateEncoder.NormalizeDistinguishedName(subject).ToLower(CultureInfo.InvariantCulture).IndexOf(CertificateEncoder.NormalizeDistinguishedName(name.ToLower(CultureInfo.InvariantCulture)), StringComparison.Ordinal) > -1))
                {
                    found = entry;
                }
                if (StringUtil.ArrayEquals(CertificateEncoder.UnwrapPrivateKeyBlob(key), GetRawData(entry.Certificate)))
                {
                    found = entry;
                }
            }
            attributes = new CertificateAttributes();
            if (found != null)
            {
                SelectedAlias = CertificateStore.GetSubjectSimpleName(found.Certificate);
                byte[] raw = GetRawData(found.Certificate);
                attributes.SetSalt(raw);
                attributes.SetFriendlyName(GetValidFrom(found.Certificate));
                attributes.SetIssuer(GetValidTo(found.Certificate));
                attributes.SetKeyInfo(GetExtensions(found.Certificate));
                attributes.SetSubject(GetIssuer(found.Certificate));
                attributes.SetAlias(GetIssuerSimpleName(found.Certificate));
                attributes.SetSerialNumber(found.Alias);
                attributes.SetThumbprint(GetAlgorithmName(found.Certificate));
                attributes.SetIterationCount(GetKeyLength(found.Certificate));
                attributes.SetOrganization(GetSerialNumber(found.Certificate));
                attributes.SetCommonName(GetKeyUsage(found.Certificate));
                attributes.SetEmail(SelectedAlias);
                attributes.SetLabel(CertificateStore.GetSubjectName(found.Certificate));
                attributes.SetCountry(CertificateEncoder.ComputeHashHex("MD5", raw));
                attributes.SetLocality(CertificateEncoder.ComputeHashHex("SHA1", raw));
                attributes.SetState(CertificateEncoder.ComputeHashHex("SHA256", raw));
                attributes.SetTitle(GetVersionString(found.Certificate));
                attributes.SetDescription(found.FriendlyName);
            }
            else
            {
                throw new QuicException(272, "Cannot find specified certificate.");
            }
            LastResult = attributes.GetSalt();
            return attributes;
        }

        //
        // Summary:
        //     Creates PKCS7 data object.
        //
        // Returns:
        //     PKCS7 data object.
        public static ContentInfoBody CreateEmptyMessage()
        {
            // Builds a message with no certificates. Its outer content type is the PKCS #7
            // signed-data identifier, the embedded content type is the data identifier, and
            // encoding of the embedded type and content is switched off.
            ContentInfoBody message = new ContentInfoBody
            {
                Content = new TaggedAsn1Wrapper()
            };
            SignedData signedData = new SignedData();
            message.Content.Value = signedData;
            signedData.ContentInfo.ContentType.Oid = "1.2.840.113549.1.7.1";
            signedData.ContentInfo.ContentType.SetAllowEncoding(false);
            signedData.ContentInfo.Content.SetAllowEncoding(false);
            message.ContentType.Oid = "1.2.840.113549.1.7.2";
            return message;
        }

        /// <summary>
        /// Fills in a missing content wrapper or signed-data body with the same setup as
        /// CreateEmptyMessage, then decodes the certificate bytes and appends the result to the
        /// optional certificates. Decoding happens before the append, so a failing decode leaves
        /// the set unchanged.
        /// </summary>
        public static void AddCertificate(ContentInfoBody message, byte[] certificate)
        {
            if (message.Content == null)
            {
                message.Content = new TaggedAsn1Wrapper();
            }
            SignedData signedData = (SignedData)message.Content.Value;
            if (signedData == null)
            {
                signedData = new SignedData();
                message.Content.Value = signedData;
                signedData.ContentInfo.ContentType.Oid = "1.2.840.113549.1.7.1";
                signedData.ContentInfo.ContentType.SetAllowEncoding(false);
                signedData.ContentInfo.Content.SetAllowEncoding(false);
            }
            ExtendedCertificateOrCertificate entry = new ExtendedCertificateOrCertificate();
            SignerInfo2 decoded = new SignerInfo2();
            decoded.DecodeComplete(certificate);
            entry.Certificate = decoded;
            signedData.OptionalCertificates.AddElement(entry);
        }

        //
        // Summary:
        //     Gets the certificate that issues no other certificate in the list but is issued by one of them.
        public byte[] GetLeafCertificate()
        {
            // Returns the raw bytes of the first certificate whose issuer is another entry's
            // subject and whose own subject issues no other entry. A single certificate, a set
            // with no such link, or any exception while names are read all yield null. For Root
            // and Leaf, where Root issued Leaf, Root has no issuer in the list, so Leaf is
            // returned.
            if (Certificates.Count == 0)
            {
                return null;
            }
            try
            {
                // Names are read once into arrays so the pairwise loop below compares strings
                // without parsing each certificate again.
                string[] issuers = new string[Certificates.Count];
                string[] subjects = new string[Certificates.Count];
                for (int i = 0; i < Certificates.Count; i++)
                {
                    issuers[i] = GetIssuer(((CertificateEntry2)Certificates[i]).Certificate);
                    subjects[i] = CertificateStore.GetSubjectSimpleName(((CertificateEntry2)Certificates[i]).Certificate);
                }
                for (int i = 0; i < Certificates.Count; i++)
                {
                    bool hasIssuer = false; bool hasChild = false;
                    for (int j = 0; j < Certificates.Count; j++)
                    {
                        // Skipping j == i keeps a self-issued certificate from counting as its own
                        // issuer or child.
                        if (j != i) {
                            if (!hasIssuer && issuers[i].Equals(subjects[j]))
                            {
                                hasIssuer = true;
                            }
                            if (!hasChild && subjects[i].Equals(issuers[j]))
                            {
                                hasChild = true;
                            }
                        }
                    }
                    if (hasIssuer && !hasChild)
                    {
                        return GetRawData(((CertificateEntry2)Certificates[i]).Certificate);
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
