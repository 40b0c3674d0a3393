/*
 * Reads fields out of native Windows certificate contexts, looks certificates up in certificate
 * stores, opens PKCS#7 and PFX data as stores, builds Schannel credential handles and manages
 * named keys in the CNG software key storage provider. Certificates are mostly passed around as an
 * IntPtr to a CERT_CONTEXT and cast back inside each method, so the caller owns the context and
 * must keep it alive while values that point into it, such as extensions or public key info, are
 * in use. The store searches share one name format: subjects and issuers are rendered with the
 * same CertNameToStr flags, and FindCert falls back to NormalizeDn and ContainsDistinguishedName
 * so reordered or differently spelled distinguished names still match. The key methods that open
 * the storage provider themselves free every handle in a finally block, while OpenKeyProvider
 * hands its handle to the caller for use with EnumKeyName and release through FreeHandle.
 */
using System;
using System.Collections;
using nsoftware.Sys.Internal.Public;

namespace CertificateUtilities
{
	using SecHandle = Sftp.SecHandle;

	/// <summary>
	/// Static-only helper with no fields besides a constant, so each method depends only on its
	/// arguments and the native objects they point to.
	/// </summary>
	internal class CertificateHelper
	{
    /// <summary>
    /// Composite format handed to NativeMemory.FormatFileTime: the first and third arguments are
    /// zero-padded to two and four digits, the second is inserted unpadded, and the last three are
    /// two-digit fields joined by colons.
    /// </summary>
    internal const string DateFormat = "{0:D2}-{1}-{2:D4} {3:D2}:{4:D2}:{5:D2}";

	internal static unsafe string GetSignatureAlgorithm(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			// Both the context and its cert info are checked, so a null handle gives "" instead of
			// a dereference; several getters below use the same guard.
			if (context == null || (*context).pCertInfo == null) return "";
			// The algorithm OID is an ANSI C string; MapAlgorithmOid turns known ones into labels
			// and returns any other OID as it is.
			return MapAlgorithmOid(new string((sbyte*)(*(*context).pCertInfo).SignatureAlgorithm.pszObjId));
		}

	internal static unsafe string GetSerialNumber(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			if (context == null || (*context).pCertInfo == null) return "";
			string serial = "";
			// The native serial blob is read from its last byte to its first, so the hex comes out
			// in reverse storage order: stored bytes 01 AB give "AB01". FindCertIssuer builds its
			// comparison string the same way.
			byte* data = (byte*)(*(*context).pCertInfo).SerialNumber.pbData;
			int remaining = (*(*context).pCertInfo).SerialNumber.cbData;
			while (remaining > 0)
				serial += data[--remaining].ToString("X2");
			return serial;
		}

	internal static unsafe string GetVersion(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			if (context == null || (*context).pCertInfo == null) return "";
			string version;
			switch ((*(*context).pCertInfo).dwVersion)
			{
				// dwVersion is zero-based, so 0 to 2 become V1 to V3; any other value is returned
				// as its decimal number, for example 3 gives "3".
				case 0: version = "V1"; break;
				case 1: version = "V2"; break;
				case 2: version = "V3"; break;
				default: version = ((*(*context).pCertInfo).dwVersion).ToString(); break;
			}
			return version;
		}

	internal static unsafe string GetPublicKeyAlgorithm(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			if (context == null || (*context).pCertInfo == null) return "";
			// Same mapping as GetSignatureAlgorithm, applied to the algorithm of the subject
			// public key.
			return MapAlgorithmOid(new string((sbyte*)(*(*context).pCertInfo).SubjectPublicKeyInfo.Algorithm.pszObjId));
		}

	internal static unsafe string GetSubject(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			string name = "";
			// Requires a non-null context with cert info. The name is written into a 1001-char
			// buffer and read up to its first null; if CertNameToStr returns 0 the result stays
			// "".
			char[] buffer = new char[1001];
			fixed (char* chars = buffer)
			{
				// The same string-type flags are used wherever names are formatted in this class,
				// so text from GetSubject, GetIssuer and the store searches can be compared
				// directly.
				if (NativeCertApi.CertNameToStr((*context).dwCertEncodingType, ref (*(*context).pCertInfo).Subject,
					536870915u, chars, buffer.Length) != 0)
				{
					name = new string(chars);
				}
			}
			return name;
		}

    /// <summary>
    /// Copies the raw encoded subject name bytes out of native memory, so the array stays usable
    /// after the context is freed; requires a non-null context with cert info.
    /// </summary>
    internal static unsafe byte[] GetSubjectAsn(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			var blob = (*(*context).pCertInfo).Subject;
			byte[] bytes = new byte[blob.cbData];
			System.Runtime.InteropServices.Marshal.Copy(blob.pbData, bytes, 0, bytes.Length);
			return bytes;
		}

	/// <summary>
	/// Same formatting as GetSubject, applied to the issuer name, so its text has the form
	/// FindCertIssuer compares against.
	/// </summary>
	internal static unsafe string GetIssuer(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			string name = "";
			char[] buffer = new char[1001];
			fixed (char* chars = buffer)
			{
				if (NativeCertApi.CertNameToStr((*context).dwCertEncodingType, ref (*(*context).pCertInfo).Issuer,
					536870915u, chars, buffer.Length) != 0)
				{
					name = new string(chars);
				}
			}
			return name;
		}

	/// <summary>
	/// Issuer counterpart of GetSubjectAsn: copies the raw encoded issuer name bytes.
	/// </summary>
	internal static unsafe byte[] GetIssuerAsn(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			var blob = (*(*context).pCertInfo).Issuer;
			byte[] bytes = new byte[blob.cbData];
			System.Runtime.InteropServices.Marshal.Copy(blob.pbData, bytes, 0, bytes.Length);
			return bytes;
		}

	internal static unsafe string GetEffectiveDate(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			if (context == null || (*context).pCertInfo == null) return "";
			// NotBefore goes through the shared DateFormat so both validity dates come out in one
			// layout.
			return NativeMemory.FormatFileTime((*(*context).pCertInfo).NotBefore, DateFormat);
		}

	internal static unsafe string GetExpirationDate(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			if (context == null || (*context).pCertInfo == null) return "";
			return NativeMemory.FormatFileTime((*(*context).pCertInfo).NotAfter, DateFormat);
		}

	/// <summary>The public key's size in bits; 0 for a null context.</summary>
	internal static unsafe int GetPublicKeyLength(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			if (context == null || (*context).pCertInfo == null) return 0;
			// The native call receives the encoding type together with the address of the public
			// key info inside the context.
			return NativeCertApi.CertGetPublicKeyLength((*context).dwCertEncodingType, &(*(*context).pCertInfo).SubjectPublicKeyInfo);
		}

	/// <summary>A copy of the subject public key info; its pointers point into the context.</summary>
	internal static unsafe CERT_PUBLIC_KEY_INFO GetSubjectPublicKeyInfo(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			return (*(*context).pCertInfo).SubjectPublicKeyInfo;
		}

	/// <summary>The friendly name property (CERT_FRIENDLY_NAME_PROP_ID), or "" when it is not set.</summary>
	internal static unsafe string GetFriendlyName(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			int size = 0;
			// The first call passes a null buffer only to learn the property size in bytes; a
			// missing property or a size under 2 (less than one UTF-16 char) gives "".
			if (context == null || !NativeCertApi.CertGetCertificateContextProperty(context, 11, null, ref size) || size < 2)
				return "";
			// The size is in bytes, so the buffer holds size/2 UTF-16 chars; 12 bytes give 6
			// chars, including the trailing null that TrimEnd strips.
			char[] buffer = new char[size / 2];
			fixed (char* chars = buffer)
			{
				if (!NativeCertApi.CertGetCertificateContextProperty(context, 11, chars, ref size))
					return "";
			}
			return new string(buffer).TrimEnd('\0');
		}

	/// <summary>
	/// The key container named in the key provider property (CERT_KEY_PROV_INFO_PROP_ID), or ""
	/// when the certificate has none.
	/// </summary>
	internal static unsafe string GetPrivateKeyContainer(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			int size = 0;
			if (context == null || !NativeCertApi.CertGetCertificateContextProperty(context, 2, null, ref size) || size == 0)
				return "";
			// The buffer is at least the struct size, so reading KeyContainerInfo fields through
			// the cast pointer stays inside the array even when the property is shorter.
			byte[] buffer = new byte[Math.Max(size, sizeof(KeyContainerInfo))];
			fixed (byte* data = buffer)
			{
				if (!NativeCertApi.CertGetCertificateContextProperty(context, 2, data, ref size))
					return "";
				KeyContainerInfo* keyInfo = (KeyContainerInfo*)data;
				// The string is built inside the fixed block, while the buffer is still pinned; a
				// null container name gives "".
				return (*keyInfo).ContainerName == null ? "" : new string((*keyInfo).ContainerName);
			}
		}

	internal static unsafe byte[] GetDEREncoded(IntPtr certificate)
		{
			var context = (CERT_CONTEXT*)certificate;
			// A null context yields an empty array rather than null; otherwise all cbCertEncoded
			// bytes are copied.
			byte[] bytes = new byte[0];
			if (context != null)
			{
				bytes = new byte[(*context).cbCertEncoded];
				fixed (byte* destination = bytes)
				{
					NativeMemory.CopyMemory(destination, (*context).pbCertEncoded, bytes.Length);
				}
			}
			return bytes;
		}

	internal static unsafe void AddCertificateToStore(IntPtr store, IntPtr certificate, int disposition)
		{
			var context = (CERT_CONTEXT*)certificate;
			// disposition is passed straight to the native call and decides what happens when the
			// store already holds the certificate; failure throws with the text of the last Win32
			// error.
			if (!NativeCertApi.CertAddCertificateContextToStore(store, context, disposition, null))
				throw new NSSystemException("Can't add certificate to store: " + WinErrorText.GetErrorText(WinErrorText.GetLastError()));
		}

	internal static unsafe void AddEncodedCertToStore(IntPtr store, byte[] encoded, int disposition, ref IntPtr added)
		{
			// On entry added is used as the starting value of the output context pointer; on
			// success it is overwritten with the context the native call returns for the stored
			// certificate. Failure throws without error text and leaves added unchanged.
			var context = (CERT_CONTEXT*)added;
			fixed (byte* bytes = encoded)
			{
				if (!NativeCertApi.CertAddEncodedCertificateToStore(store,
				65537, bytes, encoded.Length, disposition,
				ref context))
					throw new NSSystemException("Can't add certificate to store." );
			}
			added = (IntPtr)context;
		}

		/// <summary>
		/// Splits one token off the front of text after trimming it and advances text past it.
		/// Returns a lone "=" or ",", a double-quoted run including its quotes, or an unquoted run
		/// up to the next unescaped "=" or ","; returns null on empty text or an unterminated
		/// quote. Example: "CN=a, O=b" yields "CN", "=", "a", ",", and leaves " O=b" for the next
		/// call.
		/// </summary>
		private static string NextDnToken(ref string text)
        {
            string token = null;
            text = text.Trim();
            if (text.Length == 0)
                return null;
            if (text[0] == '=' || text[0] == ',')
            {
                token = text.Substring(0, 1);
                text = text.Substring(1);
                return token;
            }
            if (text[0] == '\"')
            {
                for (int i = 1; i < text.Length; i++)
                {
                    // A backslash skips the next char, so an escaped quote does not end the quoted
                    // value.
                    if (text[i] == '\\')
                        i++;
                    else if (text[i] == '\"')
                    {
                        token = text.Substring(0, i + 1);
                        text = text.Substring(i + 1);
                        return token;
                    }
                }
                // An unterminated quote gives null without consuming text, which makes NormalizeDn
                // fall back to its input.
                return null;
            }
            for (int j = 0; j < text.Length; j++)
            {
                // A backslash-escaped "=" or "," stays inside the token; the delimiter itself is
                // left in text for the next call to return.
                if (text[j] == '\\')
                    j++;
                else if (text[j] == ',' || text[j] == '=')
                {
                    token = text.Substring(0, j);
                    text = text.Substring(j);
                    return token;
                }
            }
            // No delimiter left, so the rest of the text is the final token.
            token = text;
            text = "";
            return token;
        }

		/// <summary>
		/// Rewrites a DN as KEY=value pairs with upper-cased, aliased keys and hex values decoded,
		/// sorted and joined by "," with no spaces, so two spellings of one name compare equal as
		/// strings. Any parse problem or exception returns dn unchanged. Example: "o=x, CN=y"
		/// becomes "CN=y,O=x".
		/// </summary>
		internal static string NormalizeDn(string dn)
		{
			string result = "";
			try
			{
				ArrayList keys = new ArrayList();
				ArrayList values = new ArrayList();
				string remaining = dn;
				while (remaining.Length > 0)
				{
					string key = NextDnToken(ref remaining);
					// Every key must be followed by "="; otherwise the whole input is returned
					// unchanged.
					if (NextDnToken(ref remaining) != "=")
						return dn;
					string value = NextDnToken(ref remaining);
					// Keys are upper-cased so attribute names match regardless of case; values
					// keep their case.
					keys.Add(key.ToUpper());
					values.Add(value);
					string separator = NextDnToken(ref remaining);
					// A null separator with nothing left means the last pair was read; any token
					// other than "," aborts with the input unchanged.
					if (separator == null && remaining.Length == 0)
						break;
					if (separator != ",")
						return dn;
				}
				for (int x = 0; x < keys.Count; x++)
				{
					string key = (string)keys[x];
					if (key.Equals("S")) keys[x] = "ST";
					if (key.Equals("EMAIL")) keys[x] = "E";
					if (key.Equals("EMAILADDRESS")) keys[x] = "E";
					if (key.Equals("TITLE")) keys[x] = "T";
					if (key.StartsWith("OID.",System.StringComparison.Ordinal))
					{
						key = key.Substring(4);
						keys[x] = key;
					}
					if (key.StartsWith("0.9.2342.19200300.100.1.1",System.StringComparison.Ordinal))
					{
						//UserID, treated as "UID".
						key = "UID";
						keys[x] = key;
					}
					string value = (string)values[x];
					// Values starting with "#" are hex-encoded DER: two hex digits of tag, two of
					// length, then the content bytes. For example "#0C03616263" has tag 0x0C and
					// length 3 and decodes as UTF-8 to "abc". Only a one-byte length is read;
					// content longer than it, or an odd digit count, throws and the catch returns
					// dn.
					if (value.StartsWith("#",System.StringComparison.Ordinal))
					{
						byte type = System.Convert.ToByte(value.Substring(1,2),16);	// type
						int length = System.Convert.ToByte(value.Substring(3,2),16);	// length
						byte[] data = new byte[length]; 
						int index = 0;
						for (int position = 5; position < value.Length; position += 2)
						{
							byte octet = System.Convert.ToByte(value.Substring(position,2),16);
							data[index] = octet;
							index++;
						}
						if (type == 0x0c)	//type 12 = UTF8String
						{
							value = System.Text.Encoding.UTF8.GetString(data);
						}
						else if (type == 0x1e)	//type 30 = BMPString
						{
							value = System.Text.Encoding.BigEndianUnicode.GetString(data);
						}
						else
						{
							value = System.Text.Encoding.Default.GetString(data);
						}
						values[x] = value;
					}
				}
				// Sort the RDNs so that differently ordered DNs compare equal.
				for (int i = 0; i < keys.Count; i++)
				{
					// Each pass runs from the end and moves the smallest remaining pair to index
					// i; pairs order by key, then value, both ordinal, so "O=b,CN=a,O=a" sorts to
					// "CN=a,O=a,O=b".
					for (int j = keys.Count - 1; j > i; j--)
					{
						string previousKey = (string)keys[j - 1];
						string currentKey = (string)keys[j];
						string previousValue = (string)values[j - 1];
						string currentValue = (string)values[j];
						if (string.CompareOrdinal(previousKey,currentKey) > 0 ||
							(string.CompareOrdinal(previousKey,currentKey) == 0 && string.CompareOrdinal(previousValue,currentValue) > 0))
						{
							keys[j - 1] = currentKey;
							values[j - 1] = currentValue;
							keys[j] = previousKey;
							values[j] = previousValue;
						}
					}
				}
				// Pairs are joined with bare commas; FindCert normalizes both names it compares,
				// so the separators always agree.
				for (int k = 0; k < keys.Count; k++)
				{
					if (result.Length > 0)
						result += ",";
					result += keys[k] + "=" + values[k];
				}
			}
			catch
			{
				result = dn;
			}
			return result;
		}

		/// <summary>
		/// Finds a certificate by subject, trying in turn: an exact match on the encoded subject; a
		/// scan comparing each formatted subject with ContainsDistinguishedName, raw and after
		/// NormalizeDn; a native substring search on the subject text; or, for "*", the first
		/// certificate, or with requirePrivateKey the first whose property 6 is non-empty. If
		/// encoded is given and differs from the result, a byte-identical store certificate is
		/// preferred. Throws when nothing matches.
		/// </summary>
		internal static unsafe IntPtr FindCert(IntPtr store, string subject, byte[] encoded, bool requirePrivateKey = false)
		{
			CERT_CONTEXT* found = null;

            char[] nameCharArray = new char[2001];
            nameCharArray[0] = '\0';
            fixed (char* nameCharArray_fix = nameCharArray)
            {
                CRYPT_BLOB encodedName;
                encodedName.cbData = 2000;
                encodedName.pbData = (IntPtr)nameCharArray_fix;
                // pbData points into the pinned char array, used as a raw byte buffer with a
                // 2000-byte limit, so both the encoding and the search must happen inside this
                // fixed block.
                NativeCertApi.CertStrToName(0x10001, subject, 2, IntPtr.Zero, encodedName.pbData, ref encodedName.cbData, IntPtr.Zero);
                found = NativeCertApi.CertFindCertificateInStore(store, 0x10001, 0, 0x20007 /*CERT_FIND_SUBJECT_NAME*/, (IntPtr)(&encodedName), null);
            }
            if (found == null)
            {
                // Second pass: enumerate every certificate, starting from a null previous context,
                // and stop at the first whose formatted subject contains the requested one.
                CERT_CONTEXT* prevCert = found;
                while ((found = NativeCertApi.CertFindCertificateInStore(store, 0x10001, 0, 0, IntPtr.Zero, prevCert)) != null)
                {
                    char[] pCharArray = new char[1001];
                    pCharArray[0] = '\0';
                    fixed (char* pChars = pCharArray)
                    {
                        string subName;
                        if (NativeCertApi.CertNameToStr((*found).dwCertEncodingType, ref (*(*found).pCertInfo).Subject, 
                            536870915u,
                            pChars, pCharArray.Length) != 0)
                        {
                            subName = new string(pChars);
                        }
                        else
                        {
                            subName = "";
                        }
                        // If the subject name matches, or if the subject name matches when it's reordered into
                        // alphabetical order, then break.
                        if (ContainsDistinguishedName(subject, subName) || ContainsDistinguishedName(NormalizeDn(subject), NormalizeDn(subName)))
                            break;
                    }
                    prevCert = found; //prevCert node will be freed in next call to CertFindCertificateInStore
                }
            }

            if (found == null)
            {
                IntPtr nameParameter = IntPtr.Zero;
                // Third pass. An empty subject takes neither branch, leaving found null, so the
                // method throws unless encoded finds a match below.
                if (subject.Length > 0 && !subject.Equals("*"))
                {
                    // The search string is null-terminated and stays pinned for the native call.
                    fixed (char* psubName = (subject + "\0").ToCharArray())
                    {
                        nameParameter = (IntPtr)psubName;
                        if (found == null)
                        {	
                            found = NativeCertApi.CertFindCertificateInStore(store, 0x10001, 0,
                                0x80007 /*CERT_FIND_SUBJECT_STR_W*/,
                                nameParameter, null);
                        }
                    }
                }
                else if (subject.Equals("*") && found == null)
                {
                    CERT_CONTEXT* prevCert = found;
                    while ((found = NativeCertApi.CertFindCertificateInStore(store, 0x10001, 0, 0 /*CERT_FIND_ANY*/, nameParameter, prevCert)) != null)
                    {
                        // Without requirePrivateKey the first certificate in the store wins;
                        // otherwise only one whose property 6 reports a non-zero size is taken.
                        if (!requirePrivateKey)
                            break;
                        int size = 0;
                        WinSSL.CertGetCertificateContextProperty((IntPtr)found, 6,
                            IntPtr.Zero, ref size);
                        if (size > 0)
                        {
                            break;
                        }
                        prevCert = found; //prevCert node will be freed in next call to CertFindCertificateInStore
                    }
                }
            }

            // When found is byte-identical to encoded, encoded is cleared so the store scan below
            // is skipped; a length mismatch or any differing byte keeps it.
            if (found != null && encoded != null && (encoded.Length > 0) && ((long)(ulong)((*found).cbCertEncoded)) == encoded.Length)
            {
                bool same = true;
                for (int i = 0; same && i < ((long)(ulong)((*found).cbCertEncoded)); i++)
                {
                    same = ((*found).pbCertEncoded[i] == encoded[i]);
                }
                if (same)
                {
                    encoded = null;
                }
            }
			// If the caller passed in a certificate, prefer the identical one from the store.
			if (encoded != null && encoded.Length > 0)
			{
				// encoded is parsed into a temporary context used only for comparison; if parsing
				// fails created is null, the scan does not run and found stays as it was.
				CERT_CONTEXT* created = (CERT_CONTEXT*)WinSSL.CertCreateCertificateContext(
					0x10001, encoded, encoded.Length);
				CERT_CONTEXT* current = null;
                CERT_CONTEXT* previous = current;
				while (created != null && (current = NativeCertApi.CertFindCertificateInStore(store,0x10001,0,0,IntPtr.Zero, previous)) != null)
				{
					if ((*created).cbCertEncoded == (*current).cbCertEncoded)
					{
						bool same = true;
						for (int i = 0; same && i < (*created).cbCertEncoded; i++)
						{
							same = (*created).pbCertEncoded[i] == (*current).pbCertEncoded[i];
						}
						if (same)
						{
							// A previous match is released before being replaced by the identical
							// certificate; breaking here takes current out of the enumeration, so
							// no further find call frees it.
							if (found != null)
							{
								WinSSL.CertFreeCertificateContext((IntPtr)found); 
							}
							found = current;
							break;
						}
					}
					previous = current;
				}
                if (created != null)
				{
                    // The temporary context is freed whether or not a match was found.
                    WinSSL.CertFreeCertificateContext((IntPtr)created);
				}
			}

			if (found == null)
			{
				throw new NSSystemException("Cannot find specified certificate.");
			}
			return (IntPtr)found;
		}

	/// <summary>
	/// Matches on the issuer text exactly as CertNameToStr formats it and on the serial as
	/// big-endian upper-case hex (see GetSerialNumber). Both comparisons are ordinal and
	/// case-sensitive. Throws when no certificate matches.
	/// </summary>
	internal static unsafe IntPtr FindCertIssuer(IntPtr store, string issuer, string serialNumber)
		{
			CERT_CONTEXT* context = null;
			CERT_CONTEXT* previous = context;
			while ((context = NativeCertApi.CertFindCertificateInStore(store,0x10001,0,0,IntPtr.Zero,previous)) != null)
			{
				// previous is set before the comparison so the next call continues the
				// enumeration; on a match the loop breaks and context holds the hit.
				previous = context;
				string issuerName = "";
				char[] buffer = new char[1001];
				fixed (char* chars = buffer)
				{
                    if (NativeCertApi.CertNameToStr((*context).dwCertEncodingType, ref (*(*context).pCertInfo).Issuer, 536870915u,
						chars,buffer.Length) != 0)
					{
						issuerName = new string(chars);
					}
				}
				// Built exactly like GetSerialNumber, from the last stored byte to the first.
				string serial = "";
				{
					byte* data = (byte*)(*(*context).pCertInfo).SerialNumber.pbData;
					int remaining = (*(*context).pCertInfo).SerialNumber.cbData;
					while (remaining > 0)
						serial += data[--remaining].ToString("X2");
				}
				if (issuerName.Equals(issuer) && serial.Equals(serialNumber)) 
					break;
			}

			// The enumeration returns null after the last certificate, so null here means no
			// match.
			if (context == null)
			{
				throw new NSSystemException("Cannot find specified certificate.");
			}
			return (IntPtr)context;
			}

    // if thumbprint.Length == 16 then do MD5
    // if thumbprint.Length == 20 then do SHA1
    // if thumbprint.Length == 32 then do SHA256
		internal static unsafe IntPtr FindCertThumbprint(IntPtr store, byte[] thumbprint)
		{
			CERT_CONTEXT* context = null;
            if (thumbprint.Length == 16 || thumbprint.Length == 20)
            {
                // Both sizes use one native lookup whose find type is chosen by length; the hash
                // blob points at the pinned thumbprint for the duration of the call.
                int findType = thumbprint.Length == 20 ? 65536 : 262144;
                fixed (byte* bytes = thumbprint)
                {
                    CRYPT_BLOB hash;
                    hash.cbData = thumbprint.Length;
                    hash.pbData = (IntPtr)bytes;
                    context = NativeCertApi.CertFindCertificateInStore(store, 65537, 0, findType, (IntPtr)(&hash), null);
                }
            }
            else if (thumbprint.Length == 32)
            {
                CERT_CONTEXT* previous = context;
                // The 32-byte case has no native lookup here, so every certificate's DER encoding
                // is hashed with SHA-256 and compared byte by byte; the first match on all 32
                // bytes stops the scan.
                System.Security.Cryptography.HashAlgorithm sha256 = System.Security.Cryptography.HashAlgorithm.Create("SHA256");
                while ((context = NativeCertApi.CertFindCertificateInStore(store, 65537, 0, 0, IntPtr.Zero, previous)) != null)
                {
                    byte[] hash = sha256.ComputeHash(GetDEREncoded((IntPtr)context));
                    int i = 0;
                    for (; i < thumbprint.Length; i++)
                    {
                        if (thumbprint[i] != hash[i])
                            break;
                    }
                    if (i == thumbprint.Length)
                        break;
                    previous = context; //node will be freed in next call to CertFindCertificateInStore
                }

            }
            else
				throw new NSSystemException("Unsupported thumbprint hash algorithm.");

			// For 16 or 20 bytes null means no native match; for 32 bytes it means the enumeration
			// ran out.
			if (context == null)
				throw new NSSystemException("Cannot find specified certificate.");
			return (IntPtr)context;
		}

	internal static unsafe byte[] GetPublicKeyBlob(CERT_PUBLIC_KEY_INFO keyInfo)
		{
			// Copies PublicKey.cbData bytes; keyInfo's pointers refer into a certificate context,
			// which must still be alive during this copy.
			byte[] bytes = new byte[keyInfo.PublicKey.cbData];
			fixed (byte* destination = bytes)
			{
				NativeMemory.CopyMemory(destination, keyInfo.PublicKey.pbData, bytes.Length);
			}
			return bytes;
		}

	internal static unsafe byte[] GetParamBuff(CERT_PUBLIC_KEY_INFO keyInfo)
		{
			// Same copy for the algorithm parameters; a cbData of 0 gives an empty array.
			byte[] bytes = new byte[keyInfo.Algorithm.Parameters.cbData];
			fixed (byte* destination = bytes)
			{
				NativeMemory.CopyMemory(destination, (byte*)keyInfo.Algorithm.Parameters.pbData, bytes.Length);
			}
			return bytes;
		}

    /// <summary>
    /// Moves through the extension array. Pass IntPtr.Zero to get the first element, then the
    /// previous result. No bounds check is done, so the caller must stop after GetExtensionCount
    /// elements.
    /// </summary>
    internal static unsafe IntPtr GetNextExtension(IntPtr certificate, IntPtr previous)
        {
            var context = (CERT_CONTEXT*)certificate;
            var extension = (CERT_EXTENSION*)previous;
            if (extension != null)
            {
                // Pointer arithmetic steps by sizeof(CERT_EXTENSION), to the next element of the
                // array.
                extension++;
                return (IntPtr)extension;
			}
			if (context != null && (*context).pCertInfo != null)
				return (IntPtr)(*(*context).pCertInfo).rgExtension;
			else
				return IntPtr.Zero;
		}

    internal static unsafe int GetExtensionCount(IntPtr certificate)
        {
            var context = (CERT_CONTEXT*)certificate;
			// 0 for a null context or missing cert info, so a caller iterating with
			// GetNextExtension takes no steps.
			if (context != null && (*context).pCertInfo != null)
				return (int)(*(*context).pCertInfo).cExtension;
			else
				return 0;
		}

    internal static unsafe string GetExtensionOid(IntPtr extension)
		{
            var ext = (CERT_EXTENSION*)extension;
			// The OID is an ANSI C string read up to its null terminator.
			return new string((sbyte*)(*ext).pszObjId);
		}

    internal static unsafe byte[] GetExtensionValue(IntPtr extension)
		{
            var ext = (CERT_EXTENSION*)extension;
			var blob = (*ext).Value;
            byte[] bytes = new byte[blob.cbData];
			fixed (byte* destination = bytes)
			{
				// Copies the encoded extension value; the extension must still belong to a live
				// context.
				NativeMemory.CopyMemory(destination, (byte*)blob.pbData, blob.cbData);
			}
			return bytes;
		}

    internal static unsafe bool GetExtensionCritical(IntPtr extension)
		{
            var ext = (CERT_EXTENSION*)extension;
            // Any non-zero native BOOL counts as critical.
            return (*ext).fCritical != 0;
		}

    /// <summary>
    /// Walks every certificate in the store and, for each one with key provider info, calls
    /// CryptAcquireContext on its container and provider with flag 16 added to its own flags. The
    /// certificate entries themselves stay in the store, and the acquire result is not checked, so
    /// one failure does not stop the walk.
    /// </summary>
    internal static unsafe void DeleteCertificatesFromStore(IntPtr store)
		{
            KeyContainerInfo keyInfo;
			CERT_CONTEXT* context = null;
			CERT_CONTEXT* previous = null;
			int encoding = 0x10001;
			while ((context = NativeCertApi.CertFindCertificateInStore(store, encoding, 0, 0, IntPtr.Zero, previous)) != null)
			{
				// size is reset to 512 each pass because the property call writes the actual
				// length back into it; the data lands in the stack struct keyInfo.
				int size = 512;
				IntPtr provider = IntPtr.Zero;
				if (NativeCertApi.CertGetCertificateContextProperty(context, 2 /*CERT_KEY_PROV_INFO_PROP_ID*/, &keyInfo, ref size))
				{
					WinSSL.CryptAcquireContext.Invoke(ref provider, new string(keyInfo.ContainerName), new string(keyInfo.ProviderName), keyInfo.ProviderType, keyInfo.Flags | 16u /*CRYPT_DELETEKEYSET*/);
				}
				previous = context; //node will be freed in next call to CertFindCertificateInStore
			}
		}

	internal static unsafe IntPtr OpenP7BCertStore(byte[] data)
		{
			IntPtr store = IntPtr.Zero;
			// The blob points at the pinned array, so the store is opened while data is fixed; a
			// zero store handle throws with the last Win32 error text.
			fixed (byte* bytes = data)
			{
				CRYPT_BLOB blob;
				blob.cbData = data.Length;
				blob.pbData = (IntPtr) bytes;
				store = WinSSL.CertOpenStore(
					5 /*CERT_STORE_PROV_PKCS7*/, 
					65537, 
					IntPtr.Zero,
					0,
					blob);
			}
			if (store == IntPtr.Zero)
			{
				string message = "Cannot open P7B certificate store: " + WinErrorText.GetLastErrorText();
				throw new NSSystemException(message);
			}
			return store;
		}

		internal static unsafe IntPtr OpenStoreFromBytes(byte[] data, string password, bool persistKeys)
		{
			IntPtr store = IntPtr.Zero;
			// data is pinned only while OpenStoreFromBlobFlags imports it; persistKeys false adds
			// the noPersist bit to both import attempts.
			fixed (byte* bytes = data)
			{
				CRYPT_BLOB blob;
				blob.cbData = data.Length;
				blob.pbData = (IntPtr)bytes;
				store = OpenStoreFromBlobFlags(blob,password,persistKeys);
			}
			return store;
		}

		internal static IntPtr OpenPFXStore(byte[] data, string password)
		{
			// Convenience form that always persists imported keys.
			return OpenStoreFromBytes(data, password, true);
		}

		internal static IntPtr OpenStoreFromBlob(CRYPT_BLOB blob, string password)
		{
			// Blob form that always persists imported keys.
			return OpenStoreFromBlobFlags(blob, password, true);
		}

		internal static unsafe IntPtr OpenStoreFromBlobFlags(CRYPT_BLOB blob, string password, bool persistKeys)
		{
			// Tries the two flag sets in order and stops at the first store returned. An empty
			// password that fails is retried as null, so "" can cause four attempts: flags[0] with
			// "", flags[0] with null, flags[1] with "", flags[1] with null. A null or non-empty
			// password is tried once per flag set.
			uint noPersist = (persistKeys ? 0 : (uint)0x8000);
			uint[] flags = new uint[]{1 | noPersist, 0x21 | noPersist};
			IntPtr store = IntPtr.Zero;
			for (int i = 0; store == IntPtr.Zero && i < flags.Length; i++)
			{
				store = NativeCertApi.PFXImportCertStore(&blob,
					password,
					flags[i]);
				if (password != null && password.Length == 0 && store == IntPtr.Zero)
				{
					// Retry with a null password when the empty one is rejected
					store = NativeCertApi.PFXImportCertStore(&blob,
						null,
						flags[i]);
				}
			}
			// The error text comes from the last failed attempt.
			if (store == IntPtr.Zero)
			{
				string message = "Cannot open certificate store: " + WinErrorText.GetLastErrorText();
				throw new NSSystemException(message);
			}
			return store;
		}

		internal static unsafe IntPtr OpenPFXStore(byte[] data, string password, uint extraFlags)
		{
			IntPtr store = IntPtr.Zero;
			fixed (byte* bytes = data)
			{
				CRYPT_BLOB blob;
				blob.cbData = data.Length;
				blob.pbData = (IntPtr)bytes;
				// Same retry order as OpenStoreFromBlobFlags, but extraFlags is ORed into both
				// flag sets as given instead of the noPersist choice; the import and the failure
				// check both run while data is pinned.
				uint[] flags = new uint[]{1|extraFlags,0x21|extraFlags};
				for (int i = 0; store == IntPtr.Zero && i < flags.Length; i++)
				{
					store = NativeCertApi.PFXImportCertStore(&blob,
						password,
						flags[i]);
					if (password != null && password.Length == 0 && store == IntPtr.Zero)
					{
						// Retry with a null password when the empty one is rejected
						store = NativeCertApi.PFXImportCertStore(&blob,
							null,
							flags[i]);
					}
				}
				if (store == IntPtr.Zero)
				{
					string message = "Cannot open certificate store: " + WinErrorText.GetLastErrorText();
					throw new NSSystemException(message);
				}
				return store;
			}
		}

		/// <summary>
		/// Replaces handle with a fresh Schannel credential handle for package, freeing any handle
		/// passed in first. When both bits of 0x3000 are set in protocols it fills version 5
		/// credentials with one TLS parameter block whose disabled protocols are the complement of
		/// protocols; otherwise it fills version 4 settings with protocols as the enabled set and
		/// an optional algorithm list. A non-zero status frees the new handle and throws.
		/// </summary>
		internal static unsafe SecHandle AcquireCredentials(
			int protocols, bool isClient, bool bothDirections, bool useDefaultCredentials, int credentialFormat, string algorithms, string package, IntPtr certificate, SecHandle handle)
		{
			ulong expiry; int status;
			status = 0;
			if (handle != null)
			{
				SecurityBase.FreeCredentialsHandle(handle);
				handle = null;
			}
			handle = new SecHandle();
			uint flags;
			// Clients get outbound credentials; servers get inbound, or both directions when
			// bothDirections is set.
			int usage = 2; // SECPKG_CRED_OUTBOUND
			if (!isClient)
			{
				if (bothDirections)
					usage = 3; // SECPKG_CRED_BOTH
				else
					usage = 1; // SECPKG_CRED_INBOUND
			}
			// The base flag depends on useDefaultCredentials, and outbound-only credentials also
			// get 0x8.
			if (!useDefaultCredentials)
			{
				flags = 0x10;
			}
			else
			{
				flags = 0x40;
			}
			if (usage == 2)
			{
				flags |= 0x8;
			}
			if ((protocols & 0x3000) == 0x3000)
			{
				uint allProtocols = 0x3ffc;
				SchannelCredentials credentials;
                credentials.CredentialFormat = 0;
                credentials.CredentialCount = 0;
                credentials.Credentials = null;
                credentials.RootStore = null;
                credentials.MapperCount = 0;
                credentials.Mappers = null;
                credentials.SessionLifespan = 0;
                credentials.Flags = 0;
                credentials.TlsParameterCount = 0;
                credentials.TlsParameters = null;
                credentials.Version = 5;
                credentials.Flags = flags;
                SchannelPolicy policy;
                if (certificate != IntPtr.Zero)
                {
                    CERT_CONTEXT* context = (CERT_CONTEXT*)certificate;
                    // contexts points at the local copy of the certificate pointer; it stays valid
                    // because the acquire call that reads it runs later in this same method.
                    CERT_CONTEXT** contexts = &context;
                    if (*contexts != null)
                    {
                        credentials.CredentialCount = 1;
                        credentials.Credentials = contexts;
                    }
                }
                credentials.TlsParameterCount = 1;
                credentials.TlsParameters = &policy;
                policy.AlpnIds = null;
                // Everything in 0x3ffc that protocols does not enable is disabled; protocols
                // 0x3000 disables 0x0ffc.
                policy.DisabledProtocols = allProtocols & (uint) ~protocols;
                policy.DisabledCryptoCount = 0;
                policy.DisabledCrypto = IntPtr.Zero;
                policy.Flags = flags;
				status = SecurityBase.AcquireCredentialsHandle(
					null, //principal
					package, 
					usage,
					null, //logon id
                    &credentials,
                    0, //getkey
					0, //getkey arg
					handle,
                    &expiry
                    );
	
			}
			else
			{
				TlsCredentialSettings settings;
				settings.RootStore = null;
				settings.CredentialCount = 0;
				settings.MapperCount = 0;
				settings.SupportedAlgorithmCount = 0;
				settings.MinimumCipherStrength = 0;
				settings.MaximumCipherStrength = 0;
				settings.Mappers = null;
				settings.Credentials = null;
				settings.SupportedAlgorithms = null;
				settings.SessionLifespan = 0;
				settings.Version = 4;
				settings.EnabledProtocols = protocols;
				settings.Flags = flags;
				settings.CredentialFormat = credentialFormat;
				if (certificate != IntPtr.Zero)
				{
					CERT_CONTEXT* context = (CERT_CONTEXT*)certificate;
					CERT_CONTEXT** contexts = &context;
					if (*contexts != null)
					{
						settings.CredentialCount = 1;
						settings.Credentials = contexts;
					}
				}
				System.Runtime.InteropServices.GCHandle idHandle = new System.Runtime.InteropServices.GCHandle();
				string algorithmList = algorithms;
				// An empty list or "*" leaves SupportedAlgorithms null and the count 0.
				if (algorithmList.Length > 0 && !algorithmList.Equals("*"))
				{
					string[] parts = algorithmList.Split(';');
					ArrayList algorithmIds = new ArrayList();
					// If any part names a CALG_ constant (case-insensitive), every part is parsed
					// by name and unknown names are skipped; otherwise every part must be hex with
					// an optional lower-case 0x, and one that is not makes uint.Parse throw.
					// "0x6610;6603" gives {0x6610, 0x6603}; "CALG_AES_256;bogus" gives {0x6610}.
					bool byName = algorithmList.ToUpper().IndexOf("CALG_", System.StringComparison.Ordinal) >= 0;
					foreach (string part in parts)
					{
						if (!byName)
						{
							algorithmIds.Add(uint.Parse(part.StartsWith("0x", System.StringComparison.Ordinal)?part.Substring(2):part, System.Globalization.NumberStyles.HexNumber));
						}
						else
						{
							string name = part.Trim().ToUpper();
							uint algorithmId = 0;
							if (TryParseAlgorithmName(name, ref algorithmId))
							{
								algorithmIds.Add(algorithmId);
							}
						}
					}
					uint[] ids = (uint[])algorithmIds.ToArray(typeof(uint));
					settings.SupportedAlgorithmCount = (uint)ids.Length;
					// The array stays pinned until the acquire call below has read this
					// pointer.
					idHandle = System.Runtime.InteropServices.GCHandle.Alloc(ids, System.Runtime.InteropServices.GCHandleType.Pinned);
					settings.SupportedAlgorithms = (uint*)idHandle.AddrOfPinnedObject();
				}
				status = SecurityBase.AcquireCredentialsHandle(
					null,
					package, 
					usage,
					null, //logon id
                    &settings,
					0, //getkey
					0, //getkey arg
					handle,
                    &expiry);
				// The pin is released after the acquire call returns, whatever its status.
				if (idHandle.IsAllocated)
					idHandle.Free();
			}
			// On a non-zero status the new handle is freed and cleared before throwing, so no
			// half-built handle is returned.
			if (status != 0) //SEC_E_OK
			{				
				if (handle != null)
				{
					SecurityBase.FreeCredentialsHandle(handle);
					handle = null;
				}
				string message = "Could not acquire security credentials: " + WinErrorText.GetErrorText(status);
				throw new NSSystemException(message);
			}
			return handle;
		}

    /// <summary>
    /// Maps an OID string to a short label by exact ordinal match; an OID not listed, including one
    /// with extra arcs, comes back unchanged. "1.2.840.113549.1.1.11" gives "RSA_SHA256RSA";
    /// "1.2.3" gives "1.2.3".
    /// </summary>
    internal static string MapAlgorithmOid(string oid)
    {
        if (oid.Equals("1.2.840.113549")) return "RSA";
        if (oid.Equals("1.2.840.113549.1")) return "PKCS";
        if (oid.Equals("1.2.840.113549.2")) return "RSA_HASH";
        if (oid.Equals("1.2.840.113549.3")) return "RSA_ENCRYPT";
        if (oid.Equals("1.2.840.113549.1.1")) return "PKCS_1";
        if (oid.Equals("1.2.840.113549.1.2")) return "PKCS_2";
        if (oid.Equals("1.2.840.113549.1.3")) return "PKCS_3";
        if (oid.Equals("1.2.840.113549.1.4")) return "PKCS_4";
        if (oid.Equals("1.2.840.113549.1.5")) return "PKCS_5";
        if (oid.Equals("1.2.840.113549.1.6")) return "PKCS_6";
        if (oid.Equals("1.2.840.113549.1.7")) return "PKCS_7";
        if (oid.Equals("1.2.840.113549.1.8")) return "PKCS_8";
        if (oid.Equals("1.2.840.113549.1.9")) return "PKCS_9";
        if (oid.Equals("1.2.840.113549.1.10")) return "PKCS_10";
        if (oid.Equals("1.2.840.113549.1.12")) return "PKCS_12";
        if (oid.Equals("1.2.840.113549.2.2")) return "RSA_MD2";
        if (oid.Equals("1.2.840.113549.2.4")) return "RSA_MD4";
        if (oid.Equals("1.2.840.113549.2.5")) return "RSA_MD5";
        if (oid.Equals("1.2.840.113549.1.1.1")) return "RSA_RSA";
        if (oid.Equals("1.2.840.113549.1.1.2")) return "RSA_MD2RSA";
       	if (oid.Equals("1.2.840.113549.1.1.3")) return "RSA_MD4RSA";
       	if (oid.Equals("1.2.840.113549.1.1.4")) return "RSA_MD5RSA";
       	if (oid.Equals("1.2.840.113549.1.1.5")) return "RSA_SHA1RSA";
       	if (oid.Equals("1.2.840.113549.1.1.6")) return "RSA_SETOAEP_RSA";
       	if (oid.Equals("1.2.840.113549.1.1.11")) return "RSA_SHA256RSA";
       	if (oid.Equals("1.2.840.113549.1.1.12")) return "RSA_SHA384RSA";
       	if (oid.Equals("1.2.840.113549.1.1.13")) return "RSA_SHA512RSA";
       	if (oid.Equals("1.2.840.113549.1.1.14")) return "RSA_SHA224RSA";
       	if (oid.Equals("1.2.840.113549.1.3.1")) return "RSA_DH";
       	if (oid.Equals("1.2.840.113549.1.7.1")) return "RSA_data";
       	if (oid.Equals("1.2.840.113549.1.7.2")) return "RSA_signedData";
       	if (oid.Equals("1.2.840.113549.1.7.3")) return "RSA_envelopedData";
       	if (oid.Equals("1.2.840.113549.1.7.4")) return "RSA_signEnvData";
       	if (oid.Equals("1.2.840.113549.1.7.5")) return "RSA_digestedData";
       	if (oid.Equals("1.2.840.113549.1.7.6")) return "RSA_encryptedData";
       	if (oid.Equals("1.2.840.113549.1.9.1")) return "RSA_emailAddr";
       	if (oid.Equals("1.2.840.113549.1.9.2")) return "RSA_unstructName";
       	if (oid.Equals("1.2.840.113549.1.9.3")) return "RSA_contentType";
       	if (oid.Equals("1.2.840.113549.1.9.4")) return "RSA_messageDigest";
       	if (oid.Equals("1.2.840.113549.1.9.5")) return "RSA_signingTime";
       	if (oid.Equals("1.2.840.113549.1.9.6")) return "RSA_counterSign";
       	if (oid.Equals("1.2.840.113549.1.9.7")) return "RSA_challengePwd";
       	if (oid.Equals("1.2.840.113549.1.9.8")) return "RSA_unstructAddr";
       	if (oid.Equals("1.2.840.113549.1.9.9")) return "RSA_extCertAttrs";
       	if (oid.Equals("1.2.840.113549.1.9.15")) return "RSA_SMIMECapabilities";
       	if (oid.Equals("1.2.840.113549.1.9.15.1")) return "RSA_preferSignedData";
       	if (oid.Equals("1.2.840.113549.3.2")) return "RSA_RC2CBC";
       	if (oid.Equals("1.2.840.113549.3.4")) return "RSA_RC4";
       	if (oid.Equals("1.2.840.113549.3.7")) return "RSA_DES_EDE3_CBC";
       	if (oid.Equals("1.2.840.113549.3.9")) return "RSA_RC5_CBCPad";
       	if (oid.Equals("1.2.840.10046")) return "ANSI_x942";
       	if (oid.Equals("1.2.840.10046.2.1")) return "ANSI_x942_DH";
       	if (oid.Equals("1.2.840.10040")) return "X957";
       	if (oid.Equals("1.2.840.10040.4.1")) return "X957_DSA";
       	if (oid.Equals("1.2.840.10040.4.3")) return "DATA_STRUCTURE";
       	if (oid.Equals("2.5")) return "DS";
       	if (oid.Equals("2.5.8")) return "DSALG";
       	if (oid.Equals("2.5.8.1")) return "DSALG_CRPT";
       	if (oid.Equals("2.5.8.2")) return "DSALG_HASH";
       	if (oid.Equals("2.5.8.3")) return "DSALG_SIGN";
       	if (oid.Equals("2.5.8.1.1")) return "DSALG_RSA";
       	if (oid.Equals("1.3.14")) return "OIW";
       	if (oid.Equals("1.3.14.3.2")) return "OIWSEC";
       	if (oid.Equals("1.3.14.3.2.2")) return "OIWSEC_md4RSA";
       	if (oid.Equals("1.3.14.3.2.3")) return "OIWSEC_md5RSA";
       	if (oid.Equals("1.3.14.3.2.4")) return "OIWSEC_md4RSA2";
       	if (oid.Equals("1.3.14.3.2.6")) return "OIWSEC_desECB";
       	if (oid.Equals("1.3.14.3.2.7")) return "OIWSEC_desCBC";
       	if (oid.Equals("1.3.14.3.2.8")) return "OIWSEC_desOFB";
       	if (oid.Equals("1.3.14.3.2.9")) return "OIWSEC_desCFB";
       	if (oid.Equals("1.3.14.3.2.10")) return "OIWSEC_desMAC";
       	if (oid.Equals("1.3.14.3.2.11")) return "OIWSEC_rsaSign";
       	if (oid.Equals("1.3.14.3.2.12")) return "OIWSEC_dsa";
       	if (oid.Equals("1.3.14.3.2.13")) return "OIWSEC_shaDSA";
       	if (oid.Equals("1.3.14.3.2.14")) return "OIWSEC_mdc2RSA";
       	if (oid.Equals("1.3.14.3.2.15")) return "OIWSEC_shaRSA";
       	if (oid.Equals("1.3.14.3.2.16")) return "OIWSEC_dhCommMod";
       	if (oid.Equals("1.3.14.3.2.17")) return "OIWSEC_desEDE";
       	if (oid.Equals("1.3.14.3.2.18")) return "OIWSEC_sha";
       	if (oid.Equals("1.3.14.3.2.19")) return "OIWSEC_mdc2";
       	if (oid.Equals("1.3.14.3.2.20")) return "OIWSEC_dsaComm";
       	if (oid.Equals("1.3.14.3.2.21")) return "OIWSEC_dsaCommSHA";
       	if (oid.Equals("1.3.14.3.2.22")) return "OIWSEC_rsaXchg";
       	if (oid.Equals("1.3.14.3.2.23")) return "OIWSEC_keyHashSeal";
       	if (oid.Equals("1.3.14.3.2.24")) return "OIWSEC_md2RSASign";
       	if (oid.Equals("1.3.14.3.2.25")) return "OIWSEC_md5RSASign";
       	if (oid.Equals("1.3.14.3.2.26")) return "OIWSEC_sha1";
       	if (oid.Equals("1.3.14.3.2.27")) return "OIWSEC_dsaSHA1";
       	if (oid.Equals("1.3.14.3.2.28")) return "OIWSEC_dsaCommSHA1";
       	if (oid.Equals("1.3.14.3.2.29")) return "OIWSEC_sha1RSASign";
       	if (oid.Equals("1.3.14.7.2")) return "OIWDIR";
       	if (oid.Equals("1.3.14.7.2.1")) return "OIWDIR_CRPT";
       	if (oid.Equals("1.3.14.7.2.2")) return "OIWDIR_HASH";
       	if (oid.Equals("1.3.14.7.2.3")) return "OIWDIR_SIGN";
       	if (oid.Equals("1.3.14.7.2.2.1")) return "OIWDIR_md2";
       	if (oid.Equals("1.3.14.7.2.3.1")) return "OIWDIR_md2RSA";
       	if (oid.Equals("2.16.840.1.101.2.1")) return "INFOSEC";
       	if (oid.Equals("2.16.840.1.101.2.1.1.1")) return "INFOSEC_sdnsSignature";
       	if (oid.Equals("2.16.840.1.101.2.1.1.2")) return "INFOSEC_mosaicSignature";
       	if (oid.Equals("2.16.840.1.101.2.1.1.3")) return "INFOSEC_sdnsConfidentiality";
       	if (oid.Equals("2.16.840.1.101.2.1.1.4")) return "INFOSEC_mosaicConfidentiality";
       	if (oid.Equals("2.16.840.1.101.2.1.1.5")) return "INFOSEC_sdnsIntegrity";
       	if (oid.Equals("2.16.840.1.101.2.1.1.6")) return "INFOSEC_mosaicIntegrity";
       	if (oid.Equals("2.16.840.1.101.2.1.1.7")) return "INFOSEC_sdnsTokenProtection";
       	if (oid.Equals("2.16.840.1.101.2.1.1.8")) return "INFOSEC_mosaicTokenProtection";
       	if (oid.Equals("2.16.840.1.101.2.1.1.9")) return "INFOSEC_sdnsKeyManagement";
       	if (oid.Equals("2.16.840.1.101.2.1.1.10")) return "INFOSEC_mosaicKeyManagement";
       	if (oid.Equals("2.16.840.1.101.2.1.1.11")) return "INFOSEC_sdnsKMandSig";
       	if (oid.Equals("2.16.840.1.101.2.1.1.12")) return "INFOSEC_mosaicKMandSig";
       	if (oid.Equals("2.16.840.1.101.2.1.1.13")) return "INFOSEC_SuiteASignature";
       	if (oid.Equals("2.16.840.1.101.2.1.1.14")) return "INFOSEC_SuiteAConfidentiality";
       	if (oid.Equals("2.16.840.1.101.2.1.1.15")) return "INFOSEC_SuiteAIntegrity";
       	if (oid.Equals("2.16.840.1.101.2.1.1.16")) return "INFOSEC_SuiteATokenProtection";
       	if (oid.Equals("2.16.840.1.101.2.1.1.17")) return "INFOSEC_SuiteAKeyManagement";
       	if (oid.Equals("2.16.840.1.101.2.1.1.18")) return "INFOSEC_SuiteAKMandSig";
       	if (oid.Equals("2.16.840.1.101.2.1.1.19")) return "INFOSEC_mosaicUpdatedSig";
       	if (oid.Equals("2.16.840.1.101.2.1.1.20")) return "INFOSEC_mosaicKMandUpdSig";
       	if (oid.Equals("2.16.840.1.101.2.1.1.21")) return "INFOSEC_mosaicUpdatedInteg";
       	if (oid.Equals("1.2.840.10045.2.1")) return "IdEcPublicKey";
        return oid;
    }

    /// <summary>
    /// True when text contains name, or contains name with its comma-separated parts in reverse
    /// order. The reversal keeps quoted commas inside their part, drops spaces at the start of each
    /// part and joins parts with ", ", so "CN=a, O=b" is rebuilt as "O=b, CN=a". Both checks are
    /// ordinal substring searches, so case and spacing must match.
    /// </summary>
    internal static bool ContainsDistinguishedName(string name, string text)
    {
			if (text.IndexOf(name, System.StringComparison.Ordinal) >= 0)
				return true;
			System.Text.StringBuilder reordered = new System.Text.StringBuilder();
			int position = 0;
			bool quoted = false;
			for (int i = 0; i < name.Length; i++)
			{
				char ch = name[i];
				// position 0 marks the start of a part, where leading spaces are skipped.
				if (position != 0 || !(ch == ' '))
				{
					if (!quoted && ch == ',')
					{
						position = 0;
						// An unquoted comma starts a new part: the separator goes to the front,
						// and the part's chars are inserted ahead of it from index 0 upward.
						reordered.Insert(0, ", ");
					}
					else
					{
						if (ch == '"')
							quoted = !quoted;
						reordered.Insert(position++, ch);
					}
				}
			}
			return (text.IndexOf(reordered.ToString(), System.StringComparison.Ordinal) >= 0);
	}

	/// <summary>
	/// Trims and upper-cases name and returns true with the matching id, so "calg_aes_256" gives
	/// 0x6610. CALG_SHA and CALG_SHA1 share one id. Unknown names return false and leave
	/// algorithmId as it was.
	/// </summary>
	internal static bool TryParseAlgorithmName(string name, ref uint algorithmId)
		{
			string upper = name.Trim().ToUpper();
			if (upper.Equals("CALG_3DES"))
			{
				algorithmId = 0x6603;
				return true;
			}
			if (upper.Equals("CALG_3DES_112"))
			{
				algorithmId = 0x6609;
				return true;
			}
			if (upper.Equals("CALG_AES"))
			{
				algorithmId = 0x6611;
				return true;
			}
			if (upper.Equals("CALG_AES_128"))
			{
				algorithmId = 0x660e;
				return true;
			}
			if (upper.Equals("CALG_AES_192"))
			{
				algorithmId = 0x660f;
				return true;
			}
			if (upper.Equals("CALG_AES_256"))
			{
				algorithmId = 0x6610;
				return true;
			}
			if (upper.Equals("CALG_AGREEDKEY_ANY"))
			{
				algorithmId = 0xaa03;
				return true;
			}
			if (upper.Equals("CALG_CYLINK_MEK"))
			{
				algorithmId = 0x660c;
				return true;
			}
			if (upper.Equals("CALG_DES"))
			{
				algorithmId = 0x6601;
				return true;
			}
			if (upper.Equals("CALG_DESX"))
			{
				algorithmId = 0x6604;
				return true;
			}
			if (upper.Equals("CALG_DH_EPHEM"))
			{
				algorithmId = 0xaa02;
				return true;
			}
			if (upper.Equals("CALG_DH_SF"))
			{
				algorithmId = 0xaa01;
				return true;
			}
			if (upper.Equals("CALG_DSS_SIGN"))
			{
				algorithmId = 0x2200;
				return true;
			}
			if (upper.Equals("CALG_ECDH"))
			{
				algorithmId = 0xaa05;
				return true;
			}
			if (upper.Equals("CALG_ECDH_EPHEM"))
			{
				algorithmId = 0xae06;
				return true;
			}
			if (upper.Equals("CALG_ECDSA"))
			{
				algorithmId = 0x2203;
				return true;
			}
			if (upper.Equals("CALG_ECMQV"))
			{
				algorithmId = 0xa001;
				return true;
			}
			if (upper.Equals("CALG_HASH_REPLACE_OWF"))
			{
				algorithmId = 0x800b;
				return true;
			}
			if (upper.Equals("CALG_HUGHES_MD5"))
			{
				algorithmId = 0xa003;
				return true;
			}
			if (upper.Equals("CALG_HMAC"))
			{
				algorithmId = 0x8009;
				return true;
			}
			if (upper.Equals("CALG_KEA_KEYX"))
			{
				algorithmId = 0xaa04;
				return true;
			}
			if (upper.Equals("CALG_MAC"))
			{
				algorithmId = 0x8005;
				return true;
			}
			if (upper.Equals("CALG_MD2"))
			{
				algorithmId = 0x8001;
				return true;
			}
			if (upper.Equals("CALG_MD4"))
			{
				algorithmId = 0x8002;
				return true;
			}
			if (upper.Equals("CALG_MD5"))
			{
				algorithmId = 0x8003;
				return true;
			}
			if (upper.Equals("CALG_NO_SIGN"))
			{
				algorithmId = 0x2000;
				return true;
			}
			if (upper.Equals("CALG_OID_INFO_CNG_ONLY"))
			{
				algorithmId = 0xffffffff;
				return true;
			}
			if (upper.Equals("CALG_OID_INFO_PARAMETERS"))
			{
				algorithmId = 0xfffffffe;
				return true;
			}
			if (upper.Equals("CALG_PCT1_MASTER"))
			{
				algorithmId = 0x4c04;
				return true;
			}
			if (upper.Equals("CALG_RC2"))
			{
				algorithmId = 0x6602;
				return true;
			}
			if (upper.Equals("CALG_RC4"))
			{
				algorithmId = 0x6801;
				return true;
			}
			if (upper.Equals("CALG_RC5"))
			{
				algorithmId = 0x660d;
				return true;
			}
			if (upper.Equals("CALG_RSA_KEYX"))
			{
				algorithmId = 0xa400;
				return true;
			}
			if (upper.Equals("CALG_RSA_SIGN"))
			{
				algorithmId = 0x2400;
				return true;
			}
			if (upper.Equals("CALG_SCHANNEL_ENC_KEY"))
			{
				algorithmId = 0x4c07;
				return true;
			}
			if (upper.Equals("CALG_SCHANNEL_MAC_KEY"))
			{
				algorithmId = 0x4c03;
				return true;
			}
			if (upper.Equals("CALG_SCHANNEL_MASTER_HASH"))
			{
				algorithmId = 0x4c02;
				return true;
			}
			if (upper.Equals("CALG_SEAL"))
			{
				algorithmId = 0x6802;
				return true;
			}
			if (upper.Equals("CALG_SHA"))
			{
				algorithmId = 0x8004;
				return true;
			}
			if (upper.Equals("CALG_SHA1"))
			{
				algorithmId = 0x8004;
				return true;
			}
			if (upper.Equals("CALG_SHA_256"))
			{
				algorithmId = 0x800c;
				return true;
			}
			if (upper.Equals("CALG_SHA_384"))
			{
				algorithmId = 0x800d;
				return true;
			}
			if (upper.Equals("CALG_SHA_512"))
			{
				algorithmId = 0x800e;
				return true;
			}

			if (upper.Equals("CALG_SKIPJACK"))
			{
				algorithmId = 0x660a;
				return true;
			}
			if (upper.Equals("CALG_SSL2_MASTER"))
			{
				algorithmId = 0x4c05;
				return true;
			}
			if (upper.Equals("CALG_SSL3_MASTER"))
			{
				algorithmId = 0x4c01;
				return true;
			}
			if (upper.Equals("CALG_SSL3_SHAMD5"))
			{
				algorithmId = 0x8008;
				return true;
			}
			if (upper.Equals("CALG_TEK"))
			{
				algorithmId = 0x660b;
				return true;
			}
			if (upper.Equals("CALG_TLS1_MASTER"))
			{
				algorithmId = 0x4c06;
				return true;
			}
			if (upper.Equals("CALG_TLS1PRF"))
			{
				algorithmId = 0x800a;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Imports a PKCS#8 private key blob under keyName into the software key storage provider,
		/// then persists an export policy and the given key usage and finalizes the key. Does
		/// nothing for an empty name, a zero keyLength or a null blob. Each failed step throws with
		/// its error text; the finally block frees whatever handles were opened.
		/// </summary>
		internal static unsafe void CreateProtectedKey(string keyName, byte[] keyBlob, int keyLength, uint flags, int keyUsage)
		{
			if (keyName == null || keyName.Length == 0)
				return;
			if (keyLength == 0)
				return;
			if (keyBlob == null)
				return;
			IntPtr provider = IntPtr.Zero;
			IntPtr key = IntPtr.Zero;
			uint exportPolicy = 3/*NCRYPT_ALLOW_EXPORT_FLAG | NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG*/;
			// The import must not finalize, so the properties below are set before
			// NCryptFinalizeKey commits the key.
			flags |= 1024;//NCRYPT_DO_NOT_FINALIZE_FLAG
			try
			{
				fixed (char* nameChars = (keyName + "\0").ToCharArray())
				{
					BCryptBuffer[] buffers = new BCryptBuffer[1];
					buffers[0].BufferType = 45; //NCRYPTBUFFER_PKCS_KEY_NAME
					buffers[0].pvBuffer = (IntPtr)nameChars;
					// Byte length of the UTF-16 name plus its null terminator: "abc" gives 3*2+2 =
					// 8.
					buffers[0].cbBuffer = (uint)(keyName.Length * 2 + 2);
					fixed (BCryptBuffer* bufferPointer = buffers)
					{
						NCryptBufferDesc description;
						description = new NCryptBufferDesc();
						description.ulVersion = 0;//NCRYPTBUFFER_VERSION
						description.pBuffers = bufferPointer;
						description.cBuffers = 1;
						uint result = WinSSL.NCryptOpenStorageProvider(
							ref provider, 
							"Microsoft Software Key Storage Provider");
						if (result != 0)
						{
							string message = "Could not open storage provider: " + WinErrorText.GetErrorText((int)result);
							throw new NSSystemException(message);
						}
						result = WinSSL.NCryptImportKey(
							provider,
							IntPtr.Zero,
							"PKCS8_PRIVATEKEY",
							&description,
							ref key,
							keyBlob,
							keyLength,
							(int)flags);
						if (result != 0)
						{
							string message = "Could not import key: " + WinErrorText.GetErrorText((int)result);
							throw new NSSystemException(message);
						}
						// Both properties are written with the persist flag so they are stored
						// with the key, not only on this handle.
						result = WinSSL.NCryptSetProperty.Invoke(
							key,
							"Export Policy",
							BitConverter.GetBytes(exportPolicy),
							4,
							0x80000000u); // NCRYPT_PERSIST_FLAG
						if (result != 0)
						{
							string message = "Could not set export policy property : " + WinErrorText.GetErrorText((int)result);
							throw new NSSystemException(message);
						}
						result = WinSSL.NCryptSetProperty.Invoke(
							key,
							"Key Usage",
							BitConverter.GetBytes(keyUsage),
							4,
							0x80000000u); // NCRYPT_PERSIST_FLAG
						if (result != 0)
						{
							string message = "Could not set key usage property : " + WinErrorText.GetErrorText((int)result);
							throw new NSSystemException(message);
						}
						result = WinSSL.NCryptFinalizeKey(
							key, 0);
						if (result != 0)
						{
							string message = "Could not finalize the key : " + WinErrorText.GetErrorText((int)result);
							throw new NSSystemException(message);
						}
					}
				}
			}
			finally
			{
				// The key is freed before the provider it was opened from.
				if (key != IntPtr.Zero)
				{
					WinSSL.NCryptFreeObject(key);
				}
				if (provider != IntPtr.Zero)
				{
					WinSSL.NCryptFreeObject(provider);
				}
			}
		}

	
		/// <summary>
		/// Opens keyName in the software key storage provider and exports it as a PKCS#8 private
		/// key. The export goes into a fixed 12000-byte buffer and only the size bytes the call
		/// reports are returned. Any failed step throws; both handles are freed in the finally
		/// block.
		/// </summary>
		internal static byte[] ExportPkcs8Key(string keyName)
		{
			IntPtr provider = IntPtr.Zero;
			IntPtr key = IntPtr.Zero;
			byte[] exported = null;
			try
			{
				uint result = WinSSL.NCryptOpenStorageProvider(
					ref provider, 
					"Microsoft Software Key Storage Provider");
				if (result != 0)
				{
					string message = "Could not open storage provider: " + WinErrorText.GetErrorText((int)result);
					throw new NSSystemException(message);
				}
				result = WinSSL.NCryptOpenKey(
					provider,
					ref key,
					keyName,
					0,
					0);
				if (result != 0)
				{
					string message = "Could not open key: " + WinErrorText.GetErrorText((int)result);
					throw new NSSystemException(message);
				}

				byte[] buffer = new byte[12000];
				int size = 0;
				result = WinSSL.NCryptExportKey.Invoke(
					key,
					IntPtr.Zero,
					"PKCS8_PRIVATEKEY",
					IntPtr.Zero,
					buffer,
					buffer.Length,
					out size,
					0);
				if (result !=0)
				{
					string message = "Could not export key: " + WinErrorText.GetErrorText((int)result);
					throw new NSSystemException(message);
				}
				// Copying out trims the buffer to the exported length, so a size of 1218 gives a
				// 1218-byte array.
				exported = new byte[size];
				Array.Copy(buffer,0,exported,0, size);
				return exported;
			}
			finally
			{
				if (key != IntPtr.Zero)
				{
					WinSSL.NCryptFreeObject(key);
				}
				if (provider != IntPtr.Zero)
				{
					WinSSL.NCryptFreeObject(provider);
				}
			}
		}

		/// <summary>
		/// Opens keyName with flags passed to NCryptOpenKey and deletes it; each failing step
		/// throws with its error text.
		/// </summary>
		internal static void DeleteCngKey(string keyName, uint flags)
		{
			IntPtr provider=IntPtr.Zero; IntPtr key=IntPtr.Zero;   
			try
			{
					uint result= WinSSL.NCryptOpenStorageProvider(ref provider, "Microsoft Software Key Storage Provider");
					if (result != 0 )  
					{
						string message = "Could not open storage provider: "+WinErrorText.GetErrorText((int)result);
						throw new NSSystemException(message);
					}
					result = WinSSL.NCryptOpenKey(provider, ref key, keyName, 0, (int)flags);
					if(result != 0) //ERROR_SUCCESS
					{ 
						string message = "Could not open key: "+WinErrorText.GetErrorText((int)result);
						throw new NSSystemException( message);
					}
					result = WinSSL.NCryptDeleteKey(key, 0);
					if(result != 0)
					{
						string message="Could not delete key: "+WinErrorText.GetErrorText((int)result);
						throw new NSSystemException(message);
					}
			}
			finally
			{
				if(key != IntPtr.Zero )
					WinSSL.NCryptFreeObject(key);
				if(provider != IntPtr.Zero )
					WinSSL.NCryptFreeObject(provider);
			}
			
		}


		/// <summary>
		/// Returns an open provider handle for the caller to release with FreeHandle; throws if the
		/// provider cannot be opened.
		/// </summary>
		internal static IntPtr OpenKeyProvider()
		{
			IntPtr provider = IntPtr.Zero;
			uint result = WinSSL.NCryptOpenStorageProvider(
				ref provider, // phProvider
				"Microsoft Software Key Storage Provider"); // pszProviderName
			if (result != 0)
			{
				string message = "Could not open storage provider: " + WinErrorText.GetErrorText((int)result);
				throw new NSSystemException(message);
			}
			return provider;
		}

		//Reads the next key's name, algorithm id, key length and key usage
		internal static bool EnumKeyName(IntPtr provider, ref IntPtr enumState, uint flags, ref string name, ref string algorithm, ref int length, ref int usage)
		{
			IntPtr keyNamePointer = IntPtr.Zero;
			// enumState carries the position between calls and starts as IntPtr.Zero; the return
			// value reports only whether NCryptEnumKeys succeeded, so the caller loops until it
			// returns false.
			uint status = WinSSL.NCryptEnumKeys(
				provider,
				ref keyNamePointer,
				ref enumState,
				(int)flags);
			
			if (keyNamePointer != IntPtr.Zero )
			{
				NCryptKeyName keyName = (NCryptKeyName) System.Runtime.InteropServices.Marshal.PtrToStructure(keyNamePointer,(typeof(NCryptKeyName)));
				IntPtr key = IntPtr.Zero;
				byte[] lengthBytes = new byte[4];
				byte[] usageBytes = new byte[4];
				int size = 0;
				// If the key cannot be opened or either property cannot be read, the method
				// returns true without touching the ref outputs, so the caller keeps the previous
				// values and moves on to the next key.
				if (WinSSL.NCryptOpenKey(provider, ref key,keyName.pszName,0,0) != 0)
				{
					if (key != IntPtr.Zero)
					{
						WinSSL.NCryptFreeObject(key);
					}						
					return true;
				}
				
				if (WinSSL.NCryptGetProperty(key, "Length", lengthBytes, 4, ref size, 0) != 0)
				{
					if (key != IntPtr.Zero)
					{
						WinSSL.NCryptFreeObject(key);
					}						
					return true;
				}
				
				if (WinSSL.NCryptGetProperty(key, "Key Usage", usageBytes, 4, ref size, 0) != 0)
				{
					if (key != IntPtr.Zero)
					{
						WinSSL.NCryptFreeObject(key);
					}						
					return true;
				}
				WinSSL.NCryptFreeObject(key);
				name = keyName.pszName;
				algorithm = keyName.pszAlgid;
				// Both properties are read as little-endian 32-bit integers; bytes 00 08 00 00
				// give a length of 2048.
				length = lengthBytes[0] | lengthBytes[1] << 8 | lengthBytes[2] << 16 | lengthBytes[3] << 24;
				usage = usageBytes[0] | usageBytes[1] << 8 | usageBytes[2] << 16 | usageBytes[3] << 24;
			}
			return (status == 0); //ERROR_SUCCESS
		}

		internal static void FreeHandle(IntPtr handle)
		{
			WinSSL.NCryptFreeObject(handle);
		}

		/// <summary>
		/// True only if both the provider and the named key can be opened; any error gives false
		/// instead of throwing, and both handles are freed in finally.
		/// </summary>
		internal static bool KeyExists(string keyName)
		{			
			IntPtr provider=IntPtr.Zero; IntPtr key=IntPtr.Zero;
			try
			{
				if (WinSSL.NCryptOpenStorageProvider(ref provider, "Microsoft Software Key Storage Provider") != 0)
				{
					return false;
				}
				if (WinSSL.NCryptOpenKey(provider, ref key, keyName, 0, 0) != 0)
				{
					return false;
				}
				return true;
			}
			finally
			{
				if (key != IntPtr.Zero )
					WinSSL.NCryptFreeObject(key);
				if (provider != IntPtr.Zero )
					WinSSL.NCryptFreeObject(provider);
			}
		}
	}
}
