/*
 * Checks a certificate's revocation status over OCSP and orders certificate chains.
 * CheckOcspStatus reads the OCSP and issuer URLs from the certificate, then finds the issuer in
 * the chain, in the trusted list or by download. It sends the request and reads the single
 * response. SortChainByKey orders wrapper entries by their certificates through
 * OrderChainCertificates, which grows a chain in both directions from the first certificate using
 * FindNextChainLink.
 */
using System;
using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support {
internal partial class KeyConverter
{
    /// <summary>
    /// Returns true for a good status, or for a revocation dated after referenceTime, and returns
    /// false only on the soft failures when strict is off. A missing issuer, a revoked or unknown
    /// certificate, or a response count other than one throws even when strict is false.
    /// </summary>
    public static bool CheckOcspStatus(KeyMaterial certificate, KeyMaterial chainSource, ArrayHelpers.ObjectList chain, string trustedCertificates, bool strict, string referenceTime)
    {
        ArrayHelpers.ObjectList accessInfo = certificate._Rwc();
        if (accessInfo.Count == 0)
        {

            if (strict)
            {
                throw new CacheFormatException(280, "OCSP check failed: OCSP is not supported by the certificate.");
            }
            return false;

        }

        string ocspUrl = "";
        string issuerUrl = "";
        int index;
        string method;
        AccessDescription description;

        // accessInfo is a flat list of pairs, with the method at an even index and its description
        // after it. Only http and https locations are taken, later ones overwrite earlier ones,
        // and the loop stops once both URLs are set.
        for (index = 0; index < accessInfo.Count; index += 2)
        {
            method = (string)(accessInfo[index]);
            description = (AccessDescription)(accessInfo[index + 1]);

            if (method.Equals("1.3.6.1.5.5.7.48.1"))
            {
                if (description._Bw.StartsWith("http://", StringComparison.Ordinal) || description._Bw.StartsWith("https://", StringComparison.Ordinal))
                {
                    ocspUrl = description._Bw;

                }

            }

            if (method.Equals("1.3.6.1.5.5.7.48.2"))
            {
                if (description._Bw.StartsWith("http://", StringComparison.Ordinal) || description._Bw.StartsWith("https://", StringComparison.Ordinal))
                {
                    issuerUrl = description._Bw;
                }

            }


            if (ocspUrl.Length > 0 && issuerUrl.Length > 0)
            {
                break;
            }
        }

        if (ocspUrl.Length == 0)
        {
            if (strict)
            {
                throw new CacheFormatException(280, "OCSP check failed: OCSP is not supported by the certificate.");
            }
            return false;

        }

        // The issuer is searched for in this order: the chain source when the chain holds more
        // than one certificate, then the trusted certificates, then a download from issuerUrl;
        // names are compared after passing through _vPb.
        string issuerName = _vPb(certificate._lzb());
        KeyMaterial issuer = null;
        if (chain.Count > 1)
        {
            foreach (KeyMaterial chainCertificate in chainSource._pCb())
            {
                string chainName = _vPb(chainCertificate._DYb());
                if (issuerName.Equals(chainName))
                {
                    issuer = chainCertificate;
                    break;
                }
            }
        }

        if (issuer == null && !TextUtilities._HVA(trustedCertificates))
        {
            // _7ub splits trustedCertificates into encoded certificates, and each one is loaded so
            // its name can be compared.
            string[] encodedCertificates = _7ub(trustedCertificates);
            for (int i = 0; i < encodedCertificates.Length; i++)
            {
                KeyMaterial candidate = new KeyMaterial(7, encodedCertificates[i],   "", "*");
                string candidateName = _vPb(candidate._DYb());
                if (issuerName.Equals(candidateName))
                {
                    issuer = candidate;
                    break;
                }
            }
        }

        if (issuer == null && issuerUrl.Length > 0)
        {
            // trying to download the issuer from the url specified
            byte[] issuerData = _zx(issuerUrl, null, null);
            if ((issuerData == null) || (issuerData.Length == 0))
            {
                if(strict)
                {
                    throw new CacheFormatException(280, "Failed to get the Issuer from the url: " + issuerUrl);
                }
                return false;
            }
            issuer = new KeyMaterial(7, issuerData, "", "*");
        }

        if (issuer == null)
        {
            throw new CacheFormatException(280, "Failed to find the Issuer of the certificate: " + certificate._DYb());
        }

        OcspRequest request = new OcspRequest();
        // The request is built from the issuer first and then the certificate, and is sent with a
        // Content-Type header given as a flat name/value pair.
        request._VM(issuer._vmd());
        request._FLc(certificate._vmd());
        byte[] requestData = request._FhB();
        ArrayHelpers.ObjectList headers = new ArrayHelpers.ObjectList();
        headers.Add("Content-Type");
        headers.Add("application/ocsp-request");
        byte[] responseData = _zx(ocspUrl, headers, requestData);
        if ((responseData == null) || (responseData.Length == 0))
        {
            if (strict)
            {
                throw new CacheFormatException(280, "Failed to get a valid response from the OCSP server: " + ocspUrl);
            }
            return false;

        }


        request._E9B(responseData);
        ArrayHelpers.ObjectList responses = request._oJA();
        // The request object parses the response; exactly one entry is expected because only one
        // certificate was asked about.
        if (responses.Count != 1)
        {
            throw new CacheFormatException(280, "OCSP response doesn't match request");
        }

        OcspResponseEntry response = (OcspResponseEntry)(responses[0]);
        // Status 1 is treated as revoked, but when referenceTime is given and the revocation is
        // dated later than it, the certificate still counts as valid.
        if (response._UCA == 1)
        {
            if (!TextUtilities._HVA(referenceTime))
            {
                DateTime reference = Asn1TimeCodec._6VB(referenceTime);

                DateTime revocationDate = Asn1TimeCodec._Xuc(response._S4C, new string[] { "yyyyMMddHHmmss" }, true);
                if (revocationDate.CompareTo(reference) > 0)
                {
                    return true;
                }
            }
            throw new CacheFormatException(280, "The certificate was revoked. The revocation date is: " + response._S4C + ". Reason: " + response._iQ);
        }

        // Status 2 throws as unknown; any other status falls through to true.
        if (response._UCA == 2)
        {
            throw new CacheFormatException(280, "Unknown certificate");
        }

        return true;
    }

    /// <summary>
    /// Bit 1 adds the expiry text and bit 32 the untrusted-root text, joined by CRLF, and other
    /// bits are ignored. Example: 33 gives both lines, while 4 gives an empty string.
    /// </summary>
    public static string GetChainStatusMessage(int status)
    {
        string message = "";
        if ((status & 1) == 1)
        {
            message += "The certificate or one of the certificates in the certificate chain has expired.";
        }

        if ((status & 32) == 32)
        {
            if (message.Length > 0)
            {
                message += "\r\n";
            }
            message += "The certificate or certificate chain is based on an untrusted root.";
        }

        return message;

    }

    /// <summary>
    /// Each entry's _ZOb is ordered as a certificate, then _FAb places each original entry at the
    /// position its _ZOb reached; entries sharing the same _ZOb get the same position from IndexOf.
    /// </summary>
    public static void SortChainByKey(ArrayHelpers.ObjectList entries)
    {
        ArrayHelpers.ObjectList original = new ArrayHelpers.ObjectList();
        ArrayHelpers.ObjectList keys = new ArrayHelpers.ObjectList();
        for (int i = 0; i < entries.Count; i++)
        {
            keys.Add(((SortableChainEntry)(entries[i]))._ZOb);
            original.Add(entries[i]);
        }
        OrderChainCertificates(keys);
        for (int i = 0; i < entries.Count; i++)
        {
            int position = keys.IndexOf(((SortableChainEntry)(original[i]))._ZOb);
            entries._FAb(original[i], position);
        }
    }

    public static void OrderChainCertificates(ArrayHelpers.ObjectList certificates)
    {
        // Lists of zero or one certificate are left as they are.
        if (certificates.Count <= 1)
        {
            return;

        }



        // The first certificate seeds the chain. The backward pass puts in front each candidate
        // whose _VQb name equals the front's _xkA name, and the forward pass then appends
        // candidates whose _xkA name equals the last one's _VQb name. Example: seed B, with A._VQb
        // equal to B._xkA and C._xkA equal to B._VQb, gives [A, B, C].
        ArrayHelpers.ObjectList ordered = new ArrayHelpers.ObjectList();
        X509CertificateInfo current = (X509CertificateInfo)(certificates[0]);
        certificates.RemoveAt(0);
        ordered.Add(current);

        while (true)
        {
            X509CertificateInfo previous = FindNextChainLink(current, certificates, true);
            if (previous == null)
            {
                break;

            }


            current = previous;
            ordered._asC(current, 0);
            certificates.Remove(previous);
        }

        // The backward pass only prepends, so the last element is still the seed.
        current = (X509CertificateInfo)(ordered[ordered.Count - 1]);
        while (true)
        {
            X509CertificateInfo next = FindNextChainLink(current, certificates, false);
            if (next == null)
            {
                break;

            }


            current = next;
            ordered.Add(current);
            certificates.Remove(next);
        }

        // Certificates that link to neither end are appended in their remaining order, and the
        // result replaces the list's contents in place.
        for (int i = 0; i < certificates.Count; i++)
        {
            ordered.Add(certificates[i]);
        }

        certificates.Clear();
        for (int i = 0; i < ordered.Count; i++)
        {
            certificates.Add(ordered[i]);
        }
    }

    /// <summary>
    /// A matching candidate is removed from the list here, so each call shrinks it and the loops in
    /// OrderChainCertificates always end; names are compared as the strings ToDistinguishedName
    /// gives.
    /// </summary>
    private static X509CertificateInfo FindNextChainLink(X509CertificateInfo current, ArrayHelpers.ObjectList candidates, bool backward)
    {

        string primaryName = ToDistinguishedName(current._frA._x2c._VQb._Ntb);
        string secondaryName = ToDistinguishedName(current._frA._x2c._xkA._Ntb);
        if (backward)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                X509CertificateInfo candidate = (X509CertificateInfo)(candidates[i]);
                string candidateName = ToDistinguishedName(candidate._frA._x2c._VQb._Ntb);
                if (secondaryName.Equals(candidateName))
                {
                    candidates.RemoveAt(i);
                    return candidate;
                }
            }

        }
        else
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                X509CertificateInfo candidate = (X509CertificateInfo)(candidates[i]);
                string candidateName = ToDistinguishedName(candidate._frA._x2c._xkA._Ntb);
                if (primaryName.Equals(candidateName))
                {
                    candidates.RemoveAt(i);
                    return candidate;
                }
            }
        }

        return null;

    }
}
}
