/*
 * Checks a CertificateManager's certificate through a CertSink and lists certificates from the
 * "Root" stores, passing itself to the sink as the IArchiveWriter. RunValidation resets the trust
 * state and calls Validate, then returns _validationResult, which only StoreArchive writes.
 * StoreArchive masks bits of that result according to _validationFlags, and clears ChainTrustFlag
 * when the certificate matches, or is accepted as signed by, an entry of _trustedCertificates.
 * LoadCertificates fills _certificates once, and StoreFile adds each subject string with an
 * AsnBuffer encoding built by EncodeDistinguishedName, which resolves attribute names through
 * _oidMap.
 */
using System;
using System.Security.Cryptography;

namespace Certificates{internal class CertificateLookup:IArchiveWriter{public const int ChainTrustFlag=32;
/// <summary>
/// Only StoreArchive sets this, and RunValidation returns it as it stands, so a run that never
/// reaches StoreArchive returns the previous value (initially 0).
/// </summary>
private int _validationResult;
/// <summary>
/// Maps a subject string to its encoded name; null until the first LoadCertificates call, and
/// StoreFile needs it to exist.
/// </summary>
private System.Collections.Hashtable _certificates;
/// <summary>
/// Maps short names such as "CN" to OID text; InitOidMap builds it inside LoadCertificates, before
/// any encoding happens.
/// </summary>
private System.Collections.Hashtable _oidMap;
private bool _searchMachineStore=true;
/// <summary>
/// Only ValidateWithTimeAndOptions changes this mask, so calls through the other entry points reuse
/// the last value given.
/// </summary>
private int _validationFlags;
private Asn1Io.ChunkList _trustedCertificates;
/// <summary>
/// Once set, StoreArchive returns at once for the rest of the current validation.
/// </summary>
private bool _trusted;
public const int LongFormatLength=22;
public const string CommonNameOid="2.5.4.3";
public const string SerialNumberOid="2.5.4.5";
public const string CountryOid="2.5.4.6";
public const string LocalityOid="2.5.4.7";
public const string StateOid="2.5.4.8";
public const string StreetOid="2.5.4.9";
public const string OrganizationOid="2.5.4.10";
public const string OrganizationalUnitOid="2.5.4.11";
public const string TitleOid="2.5.4.12";
public const string PostalCodeOid="2.5.4.17";
public const string UserIdOid="0.9.2342.19200300.100.1.1";
public const string MailOid="0.9.2342.19200300.100.1.3";
public const string EmailAddressOid="1.2.840.113549.1.9.1";
public const string DomainComponentOid="0.9.2342.19200300.100.1.25";
public const string UnstructuredNameOid="1.2.840.113549.1.9.2";
public const string UnstructuredAddressOid="1.2.840.113549.1.9.8";
public const int SearchStoreFlag=16;
public const int MachineStoreFlag=1;
public void SetSearchMachineStore(bool e){_searchMachineStore=e;}
/// <summary>
/// The default bundle is a semicolon-separated list of file paths handed to CertSink.SetCaBundle.
/// </summary>
public int ValidateCertificate(CertificateManager e){return RunValidation(e,"/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem","");}
public int ValidateCertificateWithBundle(CertificateManager e,string @as){return RunValidation(e,@as,"");}
public int ValidateWithBundleAndTime(CertificateManager e,string @as,int by){return ValidateWithTimeAndOptions(e,@as,by,"");}
public int ValidateWithTimeAndOptions(CertificateManager e,string @as,int by,string @do){_validationFlags=by;return RunValidation(e,@as,@do);}
public int RunValidation(CertificateManager e,String @as,String by){
CertSink @do=new CertSink(this,this,true);@do.SetCaBundle(@as);@do.Config("SearchMachineStore="+_searchMachineStore);
// _trusted must be cleared before Validate, otherwise a trust decision from an earlier call would
// make StoreArchive skip this run.
@do.Config("CertValidateTimePoint="+by);@do.SetCertificate(e);_trusted=false;@do.Validate();return _validationResult;}
public void SetTrustedCertificates(Asn1Io.ChunkList e){_trustedCertificates=e;}
public Asn1Io.ChunkList LoadCertificates(){
// The stores are listed only while _certificates is null, so later calls return the cached
// entries; each call builds a new list in hashtable enumeration order.
if(_certificates==null){InitOidMap();CertSink e=new CertSink(this,this);_certificates=new System.Collections.Hashtable();e.ListOnly=true;e.SetStoreName(ByteArrayHelper.ToBytes("Root"));e.SetStoreType(1);e.ListCertificates();e.Reset();e.SetStoreName(ByteArrayHelper.ToBytes("Root"));e.SetStoreType(0);e.ListCertificates();}Asn1Io.ChunkList @as=new Asn1Io.ChunkList();System.Collections.IEnumerator by=PlatformUtil.DictionaryKeys(_certificates);while(by.MoveNext()){@as.Add(PlatformUtil.SyncedGet(_certificates,by.Current));}return @as;}
public void StoreArchive(byte[] e,string @as,string by,string @do,int id,int @if){if(_trusted){return;}
// Example: id 33 with flags 1 gives 32; with flags 17 and issuer equal to subject it gives 0. The
// second to fourth arguments are issuer, subject and algorithm, in the order MatchesCertificate
// compares them.
_validationResult=id;if((_validationFlags&SearchStoreFlag)==SearchStoreFlag){if(@as.Equals(by)){_validationResult&=~ChainTrustFlag;}}if((_validationFlags&MachineStoreFlag)==MachineStoreFlag){_validationResult&=~MachineStoreFlag;}
if(_trustedCertificates!=null&&!_trusted){for(int ij=0;ij<_trustedCertificates.Count;ij++){CertificateManager ik=(CertificateManager)_trustedCertificates.ItemAt(ij);
// A trusted entry counts either as an exact match or as the issuer: its subject equals this
// certificate's issuer and VerifyCertificate accepts this certificate against it. An exception
// from one entry is swallowed and the loop moves on.
try{if(MatchesCertificate(e,@as,by,@do,ik)){_trusted=true;_validationResult&=~ChainTrustFlag;break;}if(ik.GetSubjectDistinguishedName().Equals(@as)){if(CertificateEncoder.VerifyCertificate(new CertificateManager(e).GetCertificateBytes(),ik.GetCertificateBytes())){bool il=true;
// A self-issued issuer must also pass VerifyCertificate against itself; the loop stops at the
// first issuer whose signature check passes, whether or not this second check succeeds.
if(ik.GetIssuerDistinguishedName().Equals(ik.GetSubjectDistinguishedName())){il=CertificateEncoder.VerifyCertificate(ik.GetCertificateBytes(),ik.GetCertificateBytes());}if(il){_trusted=true;_validationResult&=~ChainTrustFlag;}break;}}}catch(System.Exception ex){}}}}
public void StoreFile(byte[] e,string @as,string by,string @do,bool id){
// Keyed by subject string, so a repeated subject keeps its first encoding.
if(!_certificates.ContainsKey(@as)){PlatformUtil.SyncedSet(_certificates,@as,EncodeDistinguishedName(@as));}}
public void StoreStatus(int e,String @as){}
public void StoreRecord(String e,int @as,String by,int @do){}
public void StoreName(String e){}
public void StoreMetadata(int e,String @as,String by){}
private byte[] EncodeDistinguishedName(String @as){AsnBuffer e=new AsnBuffer();Asn1Io.TextBuilder by=new Asn1Io.TextBuilder();Asn1Io.TextBuilder @do=new Asn1Io.TextBuilder();
// Reads "key=value" parts separated by commas; spaces are dropped from keys only, and double
// quotes are removed but protect commas inside them. E.g. CN=a, O="b,c" gives CN/"a" and O/"b,c".
bool id=true;bool @if=false;bool ij=false;for(int ik=0;ik<@as.Length;ik++){char il=@as[ik];if(id){if(il=='='){id=false;}else if(il!=(char)32){by.Append(il);}}else{if(@if){if(il=='"'){@if=false;}else{@do.Append(il);}}else if(il=='"'){@if=true;}else if(il==',') {id=true;ij=true;}else{@do.Append(il);}
// Flushes on a comma or on the last character only while reading a value, so trailing text without
// '=' is dropped and empty input yields just the outer tag.
if(ik==@as.Length-1){ij=true;}if(ij){AsnBuffer im=EncodeAttribute(by.GetText(),@do.GetText());AsnBuffer @in=WrapInSet(im);
e.WriteSubBuffer(@in);@do.SetLength(0);by.SetLength(0);ij=false;}}}e.SetTag2(48);return e.GetEncodedBytes();}
private AsnBuffer WrapInSet(AsnBuffer e){AsnBuffer @as=new AsnBuffer();@as.SetTag2(49);@as.WriteSubBuffer(e);return @as;}
private AsnBuffer EncodeAttribute(String e,String @as){AsnBuffer by=new AsnBuffer();String @do=ResolveOid(e);@by.WriteTaggedObjectId(@do,6);
@by.WriteTaggedBytes(ByteArrayHelper.EncodeUtf8(@as),GetStringTag(@do));@by.BeginSequence();return by;}
/// <summary>
/// Names not in the map pass through unchanged, so a dotted OID can be given directly as the key.
/// </summary>
private String ResolveOid(String e){String @as=(String)PlatformUtil.SyncedGet(_oidMap,e);if(@as==null){@as=e;}return @as;}
/// <summary>
/// Any OID not listed in either test, including unknown text, gets tag 12.
/// </summary>
private int GetStringTag(String e){if(e.Equals(CountryOid)||e.Equals(SerialNumberOid)||e.Equals(UnstructuredAddressOid)){return 19;}if(e.Equals(EmailAddressOid)||e.Equals(DomainComponentOid)||e.Equals(MailOid)||e.Equals(UnstructuredNameOid)){return LongFormatLength;}return 12;}
private void InitOidMap(){_oidMap=new System.Collections.Hashtable();
PlatformUtil.SyncedSet(_oidMap,"E",EmailAddressOid);PlatformUtil.SyncedSet(_oidMap,"DC",DomainComponentOid);PlatformUtil.SyncedSet(_oidMap,"CN",CommonNameOid);
PlatformUtil.SyncedSet(_oidMap,"C",CountryOid);PlatformUtil.SyncedSet(_oidMap,"L",LocalityOid);PlatformUtil.SyncedSet(_oidMap,"S",StateOid);
PlatformUtil.SyncedSet(_oidMap,"STREET",StreetOid);PlatformUtil.SyncedSet(_oidMap,"O",OrganizationOid);PlatformUtil.SyncedSet(_oidMap,"OU",OrganizationalUnitOid);
PlatformUtil.SyncedSet(_oidMap,"T",TitleOid);PlatformUtil.SyncedSet(_oidMap,"PostalCode",PostalCodeOid);PlatformUtil.SyncedSet(_oidMap,"SERIALNUMBER",SerialNumberOid);
PlatformUtil.SyncedSet(_oidMap,"UNSTRUCTUREDNAME",UnstructuredNameOid);PlatformUtil.SyncedSet(_oidMap,"UNSTRUCTUREDADDRESS",UnstructuredAddressOid);
}
private bool MatchesCertificate(byte[] e,String @as,String by,String @do,CertificateManager id){String @if=id.GetIssuerDistinguishedName();
String ij=id.GetSubjectDistinguishedName();String ik=id.GetSignatureAlgorithm();if(@as.Equals(@if)&&by.Equals(ij)&&@do.Equals(ik)){
// Encodings are compared in full only after issuer, subject and algorithm match; differing lengths
// give false.
byte[] il=id.GetCertificateBytes();byte[] im=new CertificateManager(e).GetCertificateBytes();if(il!=null&&im!=null&&CryptographicOperations.FixedTimeEquals(im,il)){return true;}}return false;}
}}
