/*
 * Verifies a leaf certificate's chain and reduces the outcome to one result code with a message.
 * BuildChain copies the certificates the leaf supplies, removes excluded thumbprints, can extend
 * the chain from an extra PEM store, and sets the trust outcome by matching against further
 * stores. EvaluateChain collects validity, trust and revocation outcomes as bits in a shared
 * status slot, then picks the result from those bits in a fixed order. CheckOcsp and CheckCrl ask
 * the provider for cached data first, fall back to HTTP through DownloadUrl, and hand whatever
 * they obtained back to the provider. All configuration lives in fields that must be set through
 * the setters before VerifyCertificateChain is called, and every chain is handled leaf first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Sftp
{
    /// <summary>
    /// Verifies certificate chains, optionally checking revocation through OCSP and CRL.
    /// Callbacks for fetching and storing issuers, OCSP responses and CRLs go to the provider.
    /// </summary>
    internal class CertificateChainVerifier
    {
        /// <summary>
        /// Bits of the status set that EvaluateChain builds in status[0]: ValidityFlag marks a
        /// certificate outside its period, UntrustedRootFlag a chain not matched in any store, and
        /// CrlFlag and OcspFlag a failed revocation check. PolicyCheckFlag is tested against
        /// verificationFlags, not against the status.
        /// </summary>
        public const int ValidityFlag = 1;
        public const int UntrustedRootFlag = 32;
        public const int CrlFlag = 1048576;
        public const int OcspFlag = 2097152;
        public const int UsageMatchFlag = 1;
        public const int PolicyCheckFlag = 16;

        /// <summary>
        /// IgnoreValidityFlag is tested in verificationFlags and the four Revocation values in
        /// revocationFlags. A plain revocation bit enables its check only while the status is still
        /// 0. A strict bit forces the check and turns missing data into an error.
        /// </summary>
        private const int IgnoreValidityFlag = 1;
        private const int RevocationCrl = 1;
        private const int RevocationCrlStrict = 2;
        private const int RevocationOcsp = 4;
        private const int RevocationOcspStrict = 8;

        /// <summary>
        /// ErrorVerificationFailed is the code of every CryptoException thrown by the revocation
        /// checks. ErrorChainVerification is the result when anything inside VerifyCertificateChain
        /// throws.
        /// </summary>
        private const int ErrorVerificationFailed = 280;
        private const uint ErrorChainVerification = 275;

        /// <summary>
        /// Compared with the access-method entries of the leaf's authority info access list to pick
        /// the OCSP responder URL and the issuer certificate URL.
        /// </summary>
        private const string OcspAccessMethodOid = "1.3.6.1.5.5.7.48.1";
        private const string CaIssuersAccessMethodOid = "1.3.6.1.5.5.7.48.2";

        private int verificationFlags;

        /// <summary>
        /// Bit set of Revocation values; 0 skips both OCSP and CRL.
        /// </summary>
        private int revocationFlags;

        /// <summary>
        /// Path of a PEM file read in BuildChain; its certificates can extend the chain beyond what
        /// the leaf supplies. Empty disables it.
        /// </summary>
        private string additionalStorePath = "";

        /// <summary>
        /// Path of a PEM file; a chain sharing any certificate with it is marked trusted. Empty
        /// disables it.
        /// </summary>
        private string untrustedStorePath = "";

        /// <summary>
        /// Comma separated thumbprints removed from every chain
        /// </summary>
        private string excludedSubjects = "";

        /// <summary>
        /// Passed, together with allowOnlineDownload, to KeyFileReader.GetSystemCertificates when
        /// the system store is consulted.
        /// </summary>
        private string issuerDownloadUrl = "";

        private bool allowOnlineDownload = true;

        /// <summary>
        /// Passed to GetValidityStatus for every chain element.
        /// </summary>
        private string policyOid = "";

        /// <summary>
        /// Only read on Windows, where it selects the key-attribute status query in EvaluateChain.
        /// </summary>
        private bool useSystemVerifier = true;

        /// <summary>
        /// Gates both the system store lookup in BuildChain and the platform evaluation in
        /// EvaluateChain; neither runs once a store has already matched.
        /// </summary>
        private bool fetchMissingIssuers = true;

        /// <summary>
        /// The provider receiving the verifier callbacks
        /// </summary>
        private ICertificateCallbacks provider;

        /// <summary>
        /// Gets the provider
        /// </summary>
        /// <returns>the provider</returns>
        public ICertificateCallbacks GetProvider()
        {
            return provider;
        }

        /// <summary>
        /// Sets the provider to the class
        /// </summary>
        /// <param name="value">The provider</param>
        public void SetProvider(ICertificateCallbacks value)
        {
            provider = value;
        }

        public string GetAdditionalStorePath()
        {
            return additionalStorePath;
        }

        public void SetAdditionalStorePath(string value)
        {
            additionalStorePath = value;
        }

        public string GetUntrustedStorePath()
        {
            return untrustedStorePath;
        }

        public void SetUntrustedStorePath(string value)
        {
            untrustedStorePath = value;
        }

        public string GetExcludedSubjects()
        {
            return excludedSubjects;
        }

        public void SetExcludedSubjects(string value)
        {
            excludedSubjects = value;
        }

        public string GetIssuerDownloadUrl()
        {
            return issuerDownloadUrl;
        }

        public void SetIssuerDownloadUrl(string value)
        {
            issuerDownloadUrl = value;
        }

        public int GetVerificationFlags()
        {
            return verificationFlags;
        }

        public void SetVerificationFlags(int value)
        {
            verificationFlags = value;
        }

        public bool GetAllowOnlineDownload()
        {
            return allowOnlineDownload;
        }

        public void SetAllowOnlineDownload(bool value)
        {
            allowOnlineDownload = value;
        }

        public string GetPolicyOid()
        {
            return policyOid;
        }

        public void SetPolicyOid(string value)
        {
            policyOid = value;
        }

        public int GetRevocationFlags()
        {
            return revocationFlags;
        }

        public void SetRevocationFlags(int value)
        {
            revocationFlags = value;
        }

        public bool GetUseSystemVerifier()
        {
            return useSystemVerifier;
        }

        public void SetUseSystemVerifier(bool value)
        {
            useSystemVerifier = value;
        }

        public bool GetFetchMissingIssuers()
        {
            return fetchMissingIssuers;
        }

        public void SetFetchMissingIssuers(bool value)
        {
            fetchMissingIssuers = value;
        }

        /// <summary>
        /// Verifies the certificate chain of the given certificate
        /// </summary>
        /// <param name="certificate">The leaf certificate.</param>
        /// <param name="trustError">Returned trust error string.</param>
        /// <param name="policyError">Returned policy error string.</param>
        /// <returns>Success if verification completed, otherwise an error code.</returns>
        public uint VerifyCertificateChain(
            CertificateHandle2 certificate,
            string[] trustError,
            string[] policyError)
        {
            uint result = CryptoErrorNames.Success;
            try
            {
                // status starts at 0 and is passed as an array so EvaluateChain can both set and
                // clear bits. trustError and policyError are used the same way and must each have
                // at least one slot.
                int[] status = new int[1];
                bool[] isTrusted;
                List<CertificateHandle2> chain;
                bool[] trustedHolder = new bool[1];
                isTrusted = trustedHolder;
                // BuildChain writes the trust outcome into trustedHolder[0] through the isTrusted
                // alias.
                chain = BuildChain(certificate, isTrusted);
                // The provider sees the final chain before any evaluation or network call.
                NotifyChainBuilt(chain);
                result = EvaluateChain(chain, isTrusted[0], status, policyError);
            }
            catch (Exception ex)
            {
                // Any exception from building or evaluating the chain ends here. Only this path
                // writes trustError; revocation failures are reported through policyError.
                trustError[0] = "Error verifying certificate chain: " + CryptoException.GetMessage(ex);
                result = ErrorChainVerification;
            }

            return result;
        }

        /// <summary>
        /// Builds the certificate chain elements list
        /// </summary>
        /// <param name="certificate">The leaf certificate.</param>
        /// <param name="isTrusted">Returns if a certificate of the chain was found in the given stores</param>
        /// <returns>The certificate list</returns>
        public List<CertificateHandle2> BuildChain(CertificateHandle2 certificate, bool[] isTrusted)
        {
            List<CertificateHandle2> chain = new List<CertificateHandle2>();
            CertificateHandle2[] chainCertificates = certificate.GetChain();
            for (int i = 0; i < chainCertificates.Length; i++)
            {
                // Each element is rebuilt from its encoded bytes, so later removals and additions
                // touch only this list.
                chain.Add(new CertificateHandle2(chainCertificates[i].GetEncoded()));
            }

            // Exclusion runs before the last element is used as the search start, so an excluded
            // certificate can't anchor the issuer search.
            RemoveExcludedSubjects(chain, excludedSubjects);

            bool trusted = false;
            if (!ByteUtil.IsNullOrEmpty(additionalStorePath))
            {
                List<CertificateHandle2> additional = KeyFileReader.SplitCertificatesFromPem(additionalStorePath);
                RemoveExcludedSubjects(additional, excludedSubjects);
                Runtime2.ObjectList issuers = new Runtime2.ObjectList();
                // Searches for issuers of the current last element. If exclusions emptied the
                // chain, this index throws and VerifyCertificateChain returns
                // ErrorChainVerification.
                KeyFileReader.FindIssuerChain(chain[chain.Count - 1], additional, issuers);
                // The first entry of the issuer list is skipped, and only entries from index 1 on
                // are appended, so a result with count 1 adds nothing. For example, count 3
                // appends issuers[1] and issuers[2].
                if (issuers.Count > 1)
                {
                    for (int i = 1; i < issuers.Count; i++)
                    {
                        chain.Add((CertificateHandle2)issuers[i]);
                    }
                }
            }

            if (!ByteUtil.IsNullOrEmpty(untrustedStorePath))
            {
                List<CertificateHandle2> untrusted = KeyFileReader.SplitCertificatesFromPem(untrustedStorePath);
                RemoveExcludedSubjects(untrusted, excludedSubjects);

                // A single certificate shared by the chain and this store is enough to set
                // trusted.
                trusted = KeyFileReader.ContainsAny(chain, untrusted);
            }

            // The system store is only consulted when no earlier store matched.
            if (fetchMissingIssuers && !trusted)
            {
                List<CertificateHandle2> system = KeyFileReader.GetSystemCertificates(issuerDownloadUrl, allowOnlineDownload);
                RemoveExcludedSubjects(system, excludedSubjects);

                trusted = KeyFileReader.ContainsAny(chain, system);
            }

            // Callers may pass null when they only want the chain.
            if (isTrusted != null)
            {
                isTrusted[0] = trusted;
            }

            return chain;
        }

        /// <summary>
        /// Evaluates the built chain and the revocation checks
        /// </summary>
        private uint EvaluateChain(List<CertificateHandle2> chain, bool isTrusted, int[] status, string[] policyError)
        {
            uint result = CryptoErrorNames.Success;

            for (int i = 0; i < chain.Count; i++)
            {
                // Every element counts; one element outside its period sets ValidityFlag.
                if (chain[i].GetValidityStatus(policyOid) != 0)
                {
                    status[0] |= ValidityFlag;
                }
            }

            if (!isTrusted)
            {
                status[0] |= UntrustedRootFlag;
            }

            if (fetchMissingIssuers && !isTrusted)
            {
                if (ConnectionDefaults.IsWindows() && useSystemVerifier)
                {
                    int systemStatus = 0;
                    int extraStatus = 0;
                    // The status is replaced, not merged, by the value queried for the last chain
                    // element, so the bits set above are overwritten.
                    KeyFileReader.QueryKeyAttributes(chain[chain.Count - 1].GetHandle(), ref systemStatus, ref extraStatus);
                    status[0] = systemStatus;
                }
                else if (KeyFileReader.IsCfAvailable())
                {
                    byte[][] encoded = new byte[chain.Count][];
                    for (int i = 0; i < chain.Count; i++)
                    {
                        // The platform evaluator receives the whole chain as encoded bytes, in
                        // chain order.
                        encoded[i] = chain[i].GetEncoded();
                    }

                    int trustResult = KeyFileReader.EvaluateClientTrust(encoded);
                    // Results 1 and 4 count as success and become status 0; any other value
                    // becomes the status as it is. For example, result 4 also drops the
                    // UntrustedRootFlag and ValidityFlag bits set above.
                    status[0] = trustResult == 1 || trustResult == 4 ? 0 : trustResult;
                }
            }

            // Only the validity bit is cleared; all other bits stay.
            if ((verificationFlags & IgnoreValidityFlag) != 0)
            {
                status[0] &= ~ValidityFlag;
            }

            // PolicyCheckFlag in verificationFlags clears the untrusted-root bit.
            if ((verificationFlags & PolicyCheckFlag) != 0)
            {
                status[0] &= ~UntrustedRootFlag;
            }

            // Non-strict OCSP runs only when the status is still 0 after the adjustments above;
            // strict OCSP runs whatever the status. For example, revocationFlags 4 with status 32
            // skips OCSP, while revocationFlags 8 with status 32 still runs it.
            if ((status[0] == 0 && (revocationFlags & RevocationOcsp) != 0) || (revocationFlags & RevocationOcspStrict) != 0)
            {
                try
                {
                    bool strict = (revocationFlags & RevocationOcspStrict) != 0;
                    // The return value is ignored, and only an exception marks failure, so a
                    // non-strict false counts as a pass.
                    CheckOcsp(chain, strict, this.policyOid);
                }
                catch (CryptoException ex)
                {
                    // The exception's code and text become the result and policyError. The final
                    // block below keeps them unless ValidityFlag is set.
                    status[0] |= OcspFlag;
                    result = (uint)ex.GetCode();
                    policyError[0] = ex.GetMessageText();
                }
            }

            // Uses the same gating as OCSP. A failed OCSP check has already set OcspFlag, so a
            // non-strict CRL check is then skipped, while a strict one still runs.
            if ((status[0] == 0 && (revocationFlags & RevocationCrl) != 0) || (revocationFlags & RevocationCrlStrict) != 0)
            {
                try
                {
                    bool strict = (revocationFlags & RevocationCrlStrict) != 0;
                    CheckCrl(chain, strict, this.policyOid);
                }
                catch (CryptoException ex)
                {
                    status[0] |= CrlFlag;
                    result = (uint)ex.GetCode();
                    policyError[0] = ex.GetMessageText();
                }
            }

            // A validity failure takes precedence over everything, including a revocation error
            // already stored in result.
            if ((status[0] & ValidityFlag) != 0)
            {
                result = CryptoErrorNames.CertificateExpired;
                policyError[0] = "A required certificate is not within its validity period.";
            }
            else if ((status[0] & OcspFlag) == 0 && (status[0] & CrlFlag) == 0)
            {
                // Reached only when no revocation check failed. Any remaining bit, such as
                // UntrustedRootFlag or a platform value, yields UntrustedRoot. When OcspFlag or
                // CrlFlag is set, neither branch runs and the revocation code stays.
                if (status[0] != 0)
                {
                    result = CryptoErrorNames.UntrustedRoot;
                    policyError[0] =
                        "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
                }
                else
                {
                    result = CryptoErrorNames.Success;
                    policyError[0] = "OK";
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the certificates whose thumbprint is listed from the chain
        /// </summary>
        /// <param name="chain">The chain</param>
        /// <param name="thumbprints">Comma separated thumbprints</param>
        void RemoveExcludedSubjects(List<CertificateHandle2> chain, string thumbprints)
        {
            // A null or empty list leaves the chain as it is.
            if (ByteUtil.IsNullOrEmpty(thumbprints))
            {
                return;
            }

            string[] items = ByteUtil.Split(thumbprints, ",", true, false);

            // Walks backward so RemoveAt doesn't shift elements that haven't been visited yet. The
            // comparison ignores case and trims, and the inner break stops after the first
            // matching thumbprint.
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < items.Length; j++)
                {
                    if (ByteUtil.StringEqualsIgnoreCaseTrim(items[j], chain[i].GetThumbprint()))
                    {
                        chain.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the leaf certificate through OCSP.
        /// </summary>
        /// <param name="chain">The chain, leaf first</param>
        /// <param name="strict">True if a missing or unreachable OCSP server is an error</param>
        /// <param name="referenceDate">Date string; revocations after it are accepted</param>
        /// <returns>true if the certificate is not revoked</returns>
        public bool CheckOcsp(List<CertificateHandle2> chain, bool strict, string referenceDate)
        {
            // Only the leaf is checked, so chain[0] must exist.
            CertificateHandle2 leaf = chain[0];

            Runtime2.ObjectList accessDescriptions = leaf.GetAuthorityInfoAccess();

            // Without authority info access entries, strict mode throws and non-strict mode
            // returns false.
            if (accessDescriptions.Count == 0)
            {
                if (strict)
                {
                    throw new CryptoException(ErrorVerificationFailed, "OCSP check failed: OCSP is not supported by the certificate.");
                }

                return false;
            }

            string ocspUrl = "";
            string issuerUrl = "";

            // The list is made of flat pairs: the access-method OID at an even index and its
            // AccessDescription at the next odd index.
            for (int i = 0; i < accessDescriptions.Count; i += 2)
            {
                string accessMethod = (string)accessDescriptions[i];
                AccessDescription description = (AccessDescription)accessDescriptions[i + 1];
                bool isHttp = description.Location.StartsWith("http://", StringComparison.Ordinal) ||
                    description.Location.StartsWith("https://", StringComparison.Ordinal);

                if (accessMethod.Equals(OcspAccessMethodOid))
                {
                    if (isHttp)
                    {
                        ocspUrl = description.Location;
                    }
                }
                else if (accessMethod.Equals(CaIssuersAccessMethodOid))
                {
                    if (isHttp)
                    {
                        issuerUrl = description.Location;
                    }
                }

                // Scanning stops once both URLs are found; before that, a later matching entry
                // replaces an earlier one.
                if (ocspUrl.Length > 0 && issuerUrl.Length > 0)
                {
                    break;
                }
            }

            if (ocspUrl.Length == 0)
            {
                if (strict)
                {
                    throw new CryptoException(ErrorVerificationFailed, "OCSP check failed: OCSP is not supported by the certificate.");
                }

                return false;
            }

            // A downloaded candidate's normalized subject must equal this normalized name.
            string issuerName = KeyFileReader.NormalizeName(leaf.GetIssuerName());
            // The next chain element is taken as the issuer without any name comparison; the
            // issuer is only fetched when the chain holds just the leaf.
            CertificateHandle2 issuer = chain.Count > 1 ? chain[1] : null;
            if (issuer == null && issuerUrl.Length > 0)
            {
                byte[] issuerData = null;
                List<byte[]> cachedIssuers = new List<byte[]>();
                // Provider-cached issuers come first, and only the first cached entry is used; no
                // download happens then.
                FetchIssuerCandidates(leaf, issuerUrl, cachedIssuers);
                if (cachedIssuers.Count > 0)
                {
                    issuerData = cachedIssuers[0];
                }
                else
                {
                    issuerData = DownloadUrl(issuerUrl, null, null);
                }

                if (issuerData == null || issuerData.Length == 0)
                {
                    if (strict)
                    {
                        throw new CryptoException(ErrorVerificationFailed, "Failed to get the Issuer from the url: " + issuerUrl);
                    }

                    return false;
                }

                CertificateCollection collection = new CertificateCollection();
                try
                {
                    // A parse failure throws even when not strict.
                    KeyFileReader.ParseKeyData(collection, issuerData, "");
                }
                catch (Exception)
                {
                    throw new CryptoException(ErrorVerificationFailed, "Failed to decode the Issuer certificate");
                }

                Runtime2.ObjectList candidates = collection.GetCertificates();
                // The first candidate whose normalized subject equals the leaf's issuer name is
                // used. A bundle without a match leaves issuer null.
                for (int i = 0; i < candidates.Count; i++)
                {
                    CertificateRecord record = (CertificateRecord)candidates[i];
                    CertificateHandle2 candidate = new CertificateHandle2(record.GetData());
                    string subjectName = KeyFileReader.NormalizeName(candidate.GetSubjectName());
                    if (issuerName.Equals(subjectName))
                    {
                        issuer = candidate;
                        break;
                    }
                }
            }

            // Also reached with a null issuer when the chain holds only the leaf and there is no
            // issuer URL; this throws regardless of strict.
            if (issuer == null)
            {
                throw new CryptoException(ErrorVerificationFailed, "Failed to find the Issuer of the certificate: " + leaf.GetSubjectName());
            }

            // The issuer is reported to the provider however it was found, with issuerUrl possibly
            // empty.
            StoreIssuer(leaf, issuerUrl, issuer.GetEncoded());

            // The request carries the issuer and the single leaf, which is why exactly one
            // response is expected below.
            OcspRequest request = new OcspRequest();
            request.SetCertificate(issuer.GetEncoded());
            request.AddCertificate(leaf.GetEncoded());

            byte[] response = null;
            List<byte[]> cachedResponses = new List<byte[]>();
            // Cached responses are tried first; the request is only encoded and sent when the
            // cache returns nothing.
            FetchOcspResponses(leaf, issuer, ocspUrl, cachedResponses);
            if (cachedResponses.Count > 0)
            {
                response = cachedResponses[0];
            }
            else
            {
                byte[] requestData = request.Encode();
                // Headers are built as flat name/value pairs, the form DownloadUrl reads.
                Runtime2.ObjectList headers = new Runtime2.ObjectList();
                headers.Add("Content-Type");
                headers.Add("application/ocsp-request");
                response = DownloadUrl(ocspUrl, headers, requestData);
            }

            if (response == null || response.Length == 0)
            {
                if (strict)
                {
                    throw new CryptoException(ErrorVerificationFailed, "Failed to get a valid response from the OCSP server: " + ocspUrl);
                }

                return false;
            }

            // The same request object decodes the response and then exposes its single responses.
            request.Decode(response);

            // The response is stored only after decoding, so one that fails to decode isn't passed
            // to the provider.
            StoreOcspResponse(leaf, issuer, ocspUrl, response);

            List<SingleResponse> responses = request.GetResponses();
            if (responses.Count != 1)
            {
                throw new CryptoException(ErrorVerificationFailed, "OCSP response doesn't match request");
            }

            SingleResponse single = responses[0];

            // Status 1 is handled as revoked and 2 as unknown; any other value returns true.
            if (single.StatusType == 1)
            {
                // A non-empty reference date lets a revocation dated after it pass, because
                // revoked.CompareTo(reference) > 0 returns true. A revocation at or before the
                // reference, or one with no reference at all, throws with its time and reason.
                if (!ByteUtil.IsNullOrEmpty(referenceDate))
                {
                    DateTime reference = TimeStamp.ParseDateTime(referenceDate);
                    DateTime revoked = TimeStamp.ParseWithFormats(single.RevokedDetails.RevocationTime, new string[] { "yyyyMMddHHmmss" }, true);
                    if (revoked.CompareTo(reference) > 0)
                    {
                        return true;
                    }
                }

                throw new CryptoException(ErrorVerificationFailed, "The certificate was revoked. The revocation date is: " + single.RevokedDetails.RevocationTime + ". Reason: " + single.RevokedDetails.Reason);
            }
            else if (single.StatusType == 2)
            {
                throw new CryptoException(ErrorVerificationFailed, "Unknown certificate");
            }

            return true;
        }

        /// <summary>
        /// Checks the chain certificates against their CRLs, skipping a self-signed root
        /// </summary>
        /// <param name="chain">The chain, leaf first</param>
        /// <param name="strict">True if a missing or unreachable CRL is an error</param>
        /// <param name="referenceDate">Date string; revocations after it are accepted</param>
        public void CheckCrl(List<CertificateHandle2> chain, bool strict, string referenceDate)
        {
            int count = chain.Count;
            // A self-signed last element is left out of the checked range only when the chain has
            // more than one element; a lone self-signed certificate is still checked.
            if (count > 1 && chain[count - 1].IsSelfSigned())
            {
                count--;
            }

            for (int i = 0; i < count; i++)
            {
                CertificateHandle2 current = chain[i];
                // The issuer comes from the full chain, so the last checked element can still get
                // the skipped root as its issuer. For example, with three elements and a
                // self-signed root, count is 2 and element 1 is checked against chain[2]. Without
                // a self-signed root, the last element has no issuer and its CRL signature isn't
                // verified.
                CertificateHandle2 issuer = (i + 1) < chain.Count ? chain[i + 1] : null;
                Runtime2.ObjectList distributionPoints = current.GetCrlDistributionPoints();

                // In non-strict mode an element without distribution points is simply passed over,
                // since the loop below runs zero times.
                if (distributionPoints.Count == 0)
                {
                    if (strict)
                    {
                        throw new CryptoException(ErrorVerificationFailed, "CRL check failed: CRL is not supported by the certificate.");
                    }
                }

                for (int j = 0; j < distributionPoints.Count; j++)
                {
                    string url = ((string)distributionPoints[j]).Trim();
                    // Non-HTTP distribution points are skipped silently, even in strict mode.
                    if (url.StartsWith("http://", StringComparison.Ordinal) ||
                        url.StartsWith("https://", StringComparison.Ordinal))
                    {
                        byte[] crlData = null;
                        List<byte[]> cachedCrls = new List<byte[]>();
                        // The cache is tried first, and only the first cached CRL is used.
                        FetchCrlResponses(current, url, cachedCrls);
                        if (cachedCrls.Count > 0)
                        {
                            crlData = cachedCrls[0];
                        }
                        else
                        {
                            crlData = DownloadUrl(url, null, null);
                        }

                        if (crlData == null || crlData.Length == 0)
                        {
                            if (strict)
                            {
                                throw new CryptoException(ErrorVerificationFailed, "Failed to get a valid response from the CRL server: " + url);
                            }

                            // In non-strict mode a failed download moves on to the next
                            // distribution point.
                            continue;
                        }

                        CertificateRevocationList crl = new CertificateRevocationList();
                        crl.Decode(crlData);

                        // The CRL is handed to the provider after decoding and before its
                        // signature is verified.
                        StoreCrl(current, url, crlData);

                        if (issuer != null)
                        {
                            bool signatureValid = false;
                            // Any exception from signature verification counts as a mismatch,
                            // which throws regardless of strict.
                            try
                            {
                                signatureValid = KeyFileReader.VerifySignature(crl.Signature, crl.TbsData, crl.SignatureAlgorithm, issuer);
                            }
                            catch (Exception)
                            {
                            }

                            if (!signatureValid)
                            {
                                throw new CryptoException(ErrorVerificationFailed, "Server CRL cert signature mismatched.");
                            }
                        }

                        if (crl.RevokedSerialNumbers.Count != 0)
                        {
                            // The certificate's hex serial is converted to bytes for comparison
                            // with each revoked entry. RevocationDates is indexed in parallel with
                            // RevokedSerialNumbers.
                            byte[] serial = ByteUtil.HexToBytes(current.GetSerialNumber());
                            for (int k = 0; k < crl.RevokedSerialNumbers.Count; k++)
                            {
                                if (KeyFileReader.SerialNumbersEqual((byte[])crl.RevokedSerialNumbers[k], serial))
                                {
                                    // A revocation dated after the reference stops the scan of
                                    // this CRL and accepts the certificate for it. Otherwise, or
                                    // when there is no reference, the revocation throws.
                                    if (!ByteUtil.IsNullOrEmpty(referenceDate))
                                    {
                                        DateTime reference = TimeStamp.ParseDateTime(referenceDate);
                                        DateTime revoked = TimeStamp.ParseWithFormats((string)crl.RevocationDates[k], new string[] { "yyyyMMddHHmmss" }, true);
                                        if (revoked.CompareTo(reference) > 0)
                                        {
                                            break;
                                        }
                                    }

                                    throw new CryptoException(ErrorVerificationFailed, "The certificate was revoked. The revocation date is: " + crl.RevocationDates[k]);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the body of a 200 response. Otherwise it returns an empty array, or whatever was
        /// read before a failure; callers treat an empty result as no answer.
        /// </summary>
        private static byte[] DownloadUrl(string url, Runtime2.ObjectList headers, byte[] body)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            MemoryStream output = new MemoryStream();
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                // A body switches the method from GET to POST.
                request.Method = body == null ? "GET" : "POST";
                request.AllowAutoRedirect = true;
                if (headers != null)
                {
                    // Headers arrive as flat name/value pairs. Content-Type is set through the
                    // ContentType property because HttpWebRequest rejects it in the Headers
                    // collection.
                    for (int i = 0; i < headers.Size(); i += 2)
                    {
                        string name = (string)headers.ItemAt(i);
                        if (ByteUtil.StringEqualsIgnoreCaseTrim(name, "Content-Type"))
                        {
                            request.ContentType = (string)headers.ItemAt(i + 1);
                        }
                        else
                        {
                            request.Headers.Add((string)headers.ItemAt(i), (string)headers.ItemAt(i + 1));
                        }
                    }
                }

                if (body != null)
                {
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(body, 0, body.Length);
                }

                // GetResponse throws a WebException for error statuses; the catch below swallows
                // it, leaving output empty.
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = response.GetResponseStream();
                    // Reads in 4096-byte chunks until Read returns 0.
                    byte[] buffer = new byte[4096];
                    int read = responseStream.Read(buffer, 0, buffer.Length);
                    while (read > 0)
                    {
                        output.Write(buffer, 0, read);
                        read = responseStream.Read(buffer, 0, buffer.Length);
                    }
                }
            }
            catch
            {
                // A failed download returns what was read so far
            }
            finally
            {
                // The response is closed however the try block ends.
                if (response != null)
                {
                    response.Close();
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Notifies the provider about the built chain.
        /// </summary>
        /// <param name="chain">The built chain.</param>
        public void NotifyChainBuilt(List<CertificateHandle2> chain)
        {
            // Each provider hook does nothing when no provider is set.
            if (provider != null)
            {
                provider.OnChainBuilt(chain);
            }
        }

        /// <summary>
        /// Asks the provider for cached CRLs.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="url">The CRL URL.</param>
        /// <param name="results">Receives the CRL binaries.</param>
        public void FetchCrlResponses(CertificateHandle2 certificate, string url, List<byte[]> results)
        {
            // With no provider, results stays empty and the caller falls back to downloading.
            if (provider != null)
            {
                provider.OnFetchCrl(certificate, url, results);
            }
        }

        /// <summary>
        /// Passes a retrieved CRL to the provider.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="url">The CRL URL.</param>
        /// <param name="data">The CRL binary.</param>
        public void StoreCrl(CertificateHandle2 certificate, string url, byte[] data)
        {
            if (provider != null)
            {
                provider.OnCrlReceived(certificate, url, data);
            }
        }

        /// <summary>
        /// Asks the provider for cached issuer certificates.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="url">The issuer URL.</param>
        /// <param name="results">Receives the issuer binaries.</param>
        public void FetchIssuerCandidates(CertificateHandle2 certificate, string url, List<byte[]> results)
        {
            if (provider != null)
            {
                provider.OnFetchIssuer(certificate, url, results);
            }
        }

        /// <summary>
        /// Passes the issuer that was used to the provider.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="url">The issuer URL.</param>
        /// <param name="data">The issuer binary.</param>
        public void StoreIssuer(CertificateHandle2 certificate, string url, byte[] data)
        {
            if (provider != null)
            {
                provider.OnIssuerReceived(certificate, url, data);
            }
        }

        /// <summary>
        /// Asks the provider for cached OCSP responses.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="issuer">The certificate's issuer.</param>
        /// <param name="url">The OCSP URL.</param>
        /// <param name="results">Receives the OCSP binaries.</param>
        public void FetchOcspResponses(CertificateHandle2 certificate, CertificateHandle2 issuer, string url, List<byte[]> results)
        {
            if (provider != null)
            {
                // Whatever the provider adds here is used in place of a network request, and only
                // the first entry counts.
                provider.OnFetchOcsp(certificate, issuer, url, results);
            }
        }

        /// <summary>
        /// Passes the OCSP response that was used to the provider.
        /// </summary>
        /// <param name="certificate">The certificate to verify.</param>
        /// <param name="issuer">The certificate's issuer.</param>
        /// <param name="url">The OCSP URL.</param>
        /// <param name="data">The OCSP binary.</param>
        public void StoreOcspResponse(CertificateHandle2 certificate, CertificateHandle2 issuer, string url, byte[] data)
        {
            if (provider != null)
            {
                provider.OnOcspReceived(certificate, issuer, url, data);
            }
        }
    }
}
