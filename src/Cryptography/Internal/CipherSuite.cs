/*
 * Describes TLS cipher suites and holds the record-protection state for one of them. A static
 * registry is built when the type initializes and maps suite ids to template instances. GetSuite,
 * FilterSuites, SelectSuite and GetIdByName turn ids, names and a peer's offered list into suites
 * or id arrays. A suite used for traffic is a copy made by CreateInitialized, whose Initialize
 * creates the symmetric cipher, chooses CBC or AEAD handling and builds the HMAC. A connection
 * then sets keys, calls InitAead per record for AEAD suites, and uses EncryptData, DecryptData and
 * ComputeMac on transforms cached at first use. Static helpers (Prf, EncodePrfSeed,
 * ExpandKeyBlock, ComputeFinishedHash) derive key material by chained HMACs, and a large
 * id-to-name table supplies display text.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;

using _3A;
using AeadCipher = Certificates.AeadAlgorithm;
using AeadEncryptor = Certificates.BlockCipherTransform;
using AeadDecryptor = Certificates.CipherModeTransform;
using IAuthenticatedTransform = Certificates.IAeadTransform;
using ChaCha20Cipher = Certificates.AesGcmAlgorithm;

namespace Cryptography.Internal
{

    internal partial class CipherSuite
    {
        // well-known constants
        internal const int TlsAes128GcmSha256Id = 4865; // TLS_AES_128_GCM_SHA256
        /// <summary>
        /// These values are decimal forms of two-byte codes. 4865 through 4869 are 0x1301 through
        /// 0x1305, 47 is 0x2F and 53 is 0x35, which is why the name table labels these keys with
        /// those hex values.
        /// </summary>
        internal const int TlsAes256GcmSha384Id = 4866; // TLS_AES_256_GCM_SHA384
        internal const int TlsChaCha20Poly1305Sha256Id = 4867; // TLS_CHACHA20_POLY1305_SHA256
        /// <summary>
        /// 4868 and 4869 (0x1304 and 0x1305) have name-table entries, but no suite object below is
        /// built with either id. A suitesById lookup for them therefore finds nothing, and
        /// GetIvSize does not list them.
        /// </summary>
        internal const int TlsAes256GcmSha384Alt1304Id = 4868; // TLS_AES_256_GCM_SHA384
        internal const int TlsAes128GcmSha256Alt1305Id = 4869; // TLS_AES_128_GCM_SHA256
        /// <summary>
        /// These two are used as the ids of SuiteTlsRsaWithAes128CbcSha and
        /// SuiteTlsRsaWithAes256CbcSha. The other pre-TLS 1.3 suites write their ids as hex
        /// literals instead.
        /// </summary>
        internal const int TlsRsaWithAes128CbcShaId = 47; // TLS_RSA_WITH_AES_128_CBC_SHA
        internal const int TlsRsaWithAes256CbcShaId = 53; // TLS_RSA_WITH_AES_256_CBC_SHA

        // constants
        public const int KeyExchangeNone = 0;
        /// <summary>
        /// Key-exchange codes are stored in keyExchange. GetKeyExchangeName and the Is*KeyExchange
        /// predicates group them. KeyExchangeNone (0), used by the TLS 1.3 suites, belongs to no
        /// group, so every key-exchange predicate is false for those suites.
        /// </summary>
        public const int KeyExchangeRsa = 1;
        public const int KeyExchangeRsaExport = 2;
        public const int KeyExchangeDh = 3;
        public const int KeyExchangeDhFixed = 4;
        public const int KeyExchangeDheDss = 5;
        public const int KeyExchangeDheDssExport = 6;
        public const int KeyExchangeDheRsa = 7;
        public const int KeyExchangeDheRsaExport = 8;
        public const int KeyExchangeDhAnon = 9;
        public const int KeyExchangeDhAnonExport = 10;
        public const int KeyExchangeEcdheEcdsa = 11;
        public const int KeyExchangeEcdheRsa = 12;
        public const int KeyExchangeEcdhEcdsa = 13;
        public const int KeyExchangeEcdhRsa = 14;
        public const int KeyExchangeEcdhAnon = 15;

        public const int BulkNull = 0;
        public const int BulkRc4 = 1;
        public const int BulkRc2 = 2;
        public const int BulkDes = 3;
        public const int Bulk3Des = 4;
        public const int BulkAes = 5;
        /// <summary>
        /// This is the same length as the literal 12 that GetIvSize returns for the three TLS 1.3
        /// suite ids; that method writes the number directly instead of using this constant.
        /// </summary>
        public const int GcmNonceLength = 12;
        
        /// <summary>
        /// Each flag is a distinct single bit (1, 2, 4, 8), so several MAC choices can be combined
        /// with | and tested with &amp;. These flags are separate from the 1–4 hashId codes the
        /// suite objects carry.
        /// </summary>
        public const int MacFlagMd5 = (1 << 0);
        public const int MacFlagSha1 = (1 << 1);
        public const int MacFlagSha256 = (1 << 2);
        public const int MacFlagSha384 = (1 << 3);
        /// <summary>
        /// The value is 1 &lt;&lt; 4 = 16. GetFixedIvLength and GetExplicitNonceLength use it as a
        /// byte count, not as a flag.
        /// </summary>
        public const int AesBlockSize16 = (1 << 4);   

        // suites by id
        private static Hashtable suitesById = new Hashtable();
        // registered suites
        private static ObjectList registeredSuites = new ObjectList();
        // map of cipher suite values and their names
        private static Hashtable suiteNames = BuildNameTable();
        // recommended suite names
        private static ObjectList recommendedSuiteNames = BuildSupportedNames();
    
        /// <summary>
        /// Reads suiteNames, which BuildNameTable filled during type initialization. Entries
        /// already end in their hex code, so 0xC02F yields "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256
        /// (0xc02f)" without any formatting here.
        /// </summary>
        internal static string CipherSuiteName(int id) {
            string name = (string) CollectionHelper.SyncedGet(suiteNames, id);
            // In the fallback branch the id is appended in decimal, not hex. An unlisted 0x1306
            // therefore yields "Unknown (4870)".
            if (StringHelper._c7c(name))
                name = "Unknown (" + id + ")";
            return name;
        }
    
        // recommended suites
        internal static ObjectList BuildSupportedNames() {
            // The names are upper case. GetIdByName upper-cases the caller's name before checking
            // this list, while FilterSuites checks each suite's stored name as it is. The hex
            // notes beside the entries match the codes the name table uses for the same names.
            return new ObjectList() {
                "TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA",        // 0xC008
                "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA",         // 0xC009
                "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256",      // 0xC023
                "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256",      // 0xC02B
                "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA",         // 0xC00A
                "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384",      // 0xC024
                "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384",      // 0xC02C
                "TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA",          // 0xC012
                "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA",           // 0xC013
                "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256",        // 0xC027
                "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256",        // 0xC02F
                "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA",           // 0xC014
                "TLS_RSA_WITH_3DES_EDE_CBC_SHA",                // 0x0A
                "TLS_RSA_WITH_AES_128_CBC_SHA256",              // 0x3C
                "TLS_RSA_WITH_AES_128_GCM_SHA256",              // 0x9C
                "TLS_RSA_WITH_AES_256_CBC_SHA",                 // 0x35
                "TLS_RSA_WITH_AES_256_CBC_SHA256",              // 0x3D
                "TLS_RSA_WITH_AES_256_GCM_SHA384",              // 0x9D

                //
                // TLS 1.3 cipher suites
                //
                "TLS_AES_128_GCM_SHA256",                       // 0x1301       
                "TLS_AES_256_GCM_SHA384",                       // 0x1302
            };
        }
        
        /// <summary>
        /// Called from the suiteNames field initializer. Keys are boxed int ids and values are
        /// display strings ending in the id as lower-case hex. Within this class only
        /// CipherSuiteName reads the result. It covers far more ids than the suite registry does.
        /// </summary>
        internal static Hashtable BuildNameTable() {
            Hashtable ht = new Hashtable();
            CollectionHelper.SyncedSet(ht, 0x0001,  "TLS_RSA_WITH_NULL_MD5 (0x0001)");
            CollectionHelper.SyncedSet(ht, 0x0002,  "TLS_RSA_WITH_NULL_SHA (0x0002)");
            CollectionHelper.SyncedSet(ht, 0x0003,  "TLS_RSA_EXPORT_WITH_RC4_40_MD5 (0x0003)");
            CollectionHelper.SyncedSet(ht, 0x0004,  "TLS_RSA_WITH_RC4_128_MD5 (0x0004)");
            CollectionHelper.SyncedSet(ht, 0x0005,  "TLS_RSA_WITH_RC4_128_SHA (0x0005)");
            CollectionHelper.SyncedSet(ht, 0x0006,  "TLS_RSA_EXPORT_WITH_RC2_CBC_40_MD5 (0x0006)");
            CollectionHelper.SyncedSet(ht, 0x0007,  "TLS_RSA_WITH_IDEA_CBC_SHA (0x0007)");
            CollectionHelper.SyncedSet(ht, 0x0008,  "TLS_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0008)");
            CollectionHelper.SyncedSet(ht, 0x0009,  "TLS_RSA_WITH_DES_CBC_SHA (0x0009)");
            CollectionHelper.SyncedSet(ht, 0x000A,  "TLS_RSA_WITH_3DES_EDE_CBC_SHA (0x000a)");
            CollectionHelper.SyncedSet(ht, 0x000B,  "TLS_DH_DSS_EXPORT_WITH_DES40_CBC_SHA (0x000b)");
            CollectionHelper.SyncedSet(ht, 0x000C,  "TLS_DH_DSS_WITH_DES_CBC_SHA (0x000c)");
            CollectionHelper.SyncedSet(ht, 0x000D,  "TLS_DH_DSS_WITH_3DES_EDE_CBC_SHA (0x000d)");
            CollectionHelper.SyncedSet(ht, 0x000E,  "TLS_DH_RSA_EXPORT_WITH_DES40_CBC_SHA (0x000e)");
            CollectionHelper.SyncedSet(ht, 0x000F,  "TLS_DH_RSA_WITH_DES_CBC_SHA (0x000f)");
            CollectionHelper.SyncedSet(ht, 0x0010,  "TLS_DH_RSA_WITH_3DES_EDE_CBC_SHA (0x0010)");
            CollectionHelper.SyncedSet(ht, 0x0011,  "TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA (0x0011)");
            CollectionHelper.SyncedSet(ht, 0x0012,  "TLS_DHE_DSS_WITH_DES_CBC_SHA (0x0012)");
            CollectionHelper.SyncedSet(ht, 0x0013,  "TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA (0x0013)");
            CollectionHelper.SyncedSet(ht, 0x0014,  "TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA (0x0014)");
            CollectionHelper.SyncedSet(ht, 0x0015,  "TLS_DHE_RSA_WITH_DES_CBC_SHA (0x0015)");
            CollectionHelper.SyncedSet(ht, 0x0016,  "TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA (0x0016)");
            CollectionHelper.SyncedSet(ht, 0x0017,  "TLS_DH_anon_EXPORT_WITH_RC4_40_MD5 (0x0017)");
            CollectionHelper.SyncedSet(ht, 0x0018,  "TLS_DH_anon_WITH_RC4_128_MD5 (0x0018)");
            CollectionHelper.SyncedSet(ht, 0x0019,  "TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA (0x0019)");
            CollectionHelper.SyncedSet(ht, 0x001A,  "TLS_DH_anon_WITH_DES_CBC_SHA (0x001a)");
            CollectionHelper.SyncedSet(ht, 0x001B,  "TLS_DH_anon_WITH_3DES_EDE_CBC_SHA (0x001b)");
            CollectionHelper.SyncedSet(ht, 0x001C,  "SSL_FORTEZZA_KEA_WITH_NULL_SHA (0x001c)");
            CollectionHelper.SyncedSet(ht, 0x001D,  "SSL_FORTEZZA_KEA_WITH_FORTEZZA_CBC_SHA (0x001d)");
            CollectionHelper.SyncedSet(ht, 0x001E,  "TLS_KRB5_WITH_DES_CBC_SHA (0x001e)");
            CollectionHelper.SyncedSet(ht, 0x001F,  "TLS_KRB5_WITH_3DES_EDE_CBC_SHA (0x001f)");
            CollectionHelper.SyncedSet(ht, 0x0020,  "TLS_KRB5_WITH_RC4_128_SHA (0x0020)");
            CollectionHelper.SyncedSet(ht, 0x0021,  "TLS_KRB5_WITH_IDEA_CBC_SHA (0x0021)");
            CollectionHelper.SyncedSet(ht, 0x0022,  "TLS_KRB5_WITH_DES_CBC_MD5 (0x0022)");
            CollectionHelper.SyncedSet(ht, 0x0023,  "TLS_KRB5_WITH_3DES_EDE_CBC_MD5 (0x0023)");
            CollectionHelper.SyncedSet(ht, 0x0024,  "TLS_KRB5_WITH_RC4_128_MD5 (0x0024)");
            CollectionHelper.SyncedSet(ht, 0x0025,  "TLS_KRB5_WITH_IDEA_CBC_MD5 (0x0025)");
            CollectionHelper.SyncedSet(ht, 0x0026,  "TLS_KRB5_EXPORT_WITH_DES_CBC_40_SHA (0x0026)");
            CollectionHelper.SyncedSet(ht, 0x0027,  "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_SHA (0x0027)");
            CollectionHelper.SyncedSet(ht, 0x0028,  "TLS_KRB5_EXPORT_WITH_RC4_40_SHA (0x0028)");
            CollectionHelper.SyncedSet(ht, 0x0029,  "TLS_KRB5_EXPORT_WITH_DES_CBC_40_MD5 (0x0029)");
            CollectionHelper.SyncedSet(ht, 0x002A,  "TLS_KRB5_EXPORT_WITH_RC2_CBC_40_MD5 (0x002a)");
            CollectionHelper.SyncedSet(ht, 0x002B,  "TLS_KRB5_EXPORT_WITH_RC4_40_MD5 (0x002b)");
            CollectionHelper.SyncedSet(ht, 0x002C,  "TLS_PSK_WITH_NULL_SHA (0x002c)");
            CollectionHelper.SyncedSet(ht, 0x002D,  "TLS_DHE_PSK_WITH_NULL_SHA (0x002d)");
            CollectionHelper.SyncedSet(ht, 0x002E,  "TLS_RSA_PSK_WITH_NULL_SHA (0x002e)");
            CollectionHelper.SyncedSet(ht, 0x002F,  "TLS_RSA_WITH_AES_128_CBC_SHA (0x002f)");
            CollectionHelper.SyncedSet(ht, 0x0030,  "TLS_DH_DSS_WITH_AES_128_CBC_SHA (0x0030)");
            CollectionHelper.SyncedSet(ht, 0x0031,  "TLS_DH_RSA_WITH_AES_128_CBC_SHA (0x0031)");
            CollectionHelper.SyncedSet(ht, 0x0032,  "TLS_DHE_DSS_WITH_AES_128_CBC_SHA (0x0032)");
            CollectionHelper.SyncedSet(ht, 0x0033,  "TLS_DHE_RSA_WITH_AES_128_CBC_SHA (0x0033)");
            CollectionHelper.SyncedSet(ht, 0x0034,  "TLS_DH_anon_WITH_AES_128_CBC_SHA (0x0034)");
            CollectionHelper.SyncedSet(ht, 0x0035,  "TLS_RSA_WITH_AES_256_CBC_SHA (0x0035)");
            CollectionHelper.SyncedSet(ht, 0x0036,  "TLS_DH_DSS_WITH_AES_256_CBC_SHA (0x0036)");
            CollectionHelper.SyncedSet(ht, 0x0037,  "TLS_DH_RSA_WITH_AES_256_CBC_SHA (0x0037)");
            CollectionHelper.SyncedSet(ht, 0x0038,  "TLS_DHE_DSS_WITH_AES_256_CBC_SHA (0x0038)");
            CollectionHelper.SyncedSet(ht, 0x0039,  "TLS_DHE_RSA_WITH_AES_256_CBC_SHA (0x0039)");
            CollectionHelper.SyncedSet(ht, 0x003A,  "TLS_DH_anon_WITH_AES_256_CBC_SHA (0x003a)");
            CollectionHelper.SyncedSet(ht, 0x003B,  "TLS_RSA_WITH_NULL_SHA256 (0x003b)");
            CollectionHelper.SyncedSet(ht, 0x003C,  "TLS_RSA_WITH_AES_128_CBC_SHA256 (0x003c)");
            CollectionHelper.SyncedSet(ht, 0x003D,  "TLS_RSA_WITH_AES_256_CBC_SHA256 (0x003d)");
            CollectionHelper.SyncedSet(ht, 0x003E,  "TLS_DH_DSS_WITH_AES_128_CBC_SHA256 (0x003e)");
            CollectionHelper.SyncedSet(ht, 0x003F,  "TLS_DH_RSA_WITH_AES_128_CBC_SHA256 (0x003f)");
            CollectionHelper.SyncedSet(ht, 0x0040,  "TLS_DHE_DSS_WITH_AES_128_CBC_SHA256 (0x0040)");
            CollectionHelper.SyncedSet(ht, 0x0041,  "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0041)");
            CollectionHelper.SyncedSet(ht, 0x0042,  "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0042)");
            CollectionHelper.SyncedSet(ht, 0x0043,  "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0043)");
            CollectionHelper.SyncedSet(ht, 0x0044,  "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA (0x0044)");
            CollectionHelper.SyncedSet(ht, 0x0045,  "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA (0x0045)");
            CollectionHelper.SyncedSet(ht, 0x0046,  "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA (0x0046)");
            // The ids jump from 0x0046 to 0x0060 here, and there are more gaps later. Ids that
            // fall in a gap have no entry, so CipherSuiteName prints them with the Unknown
            // fallback.
            CollectionHelper.SyncedSet(ht, 0x0060,  "TLS_RSA_EXPORT1024_WITH_RC4_56_MD5 (0x0060)");
            CollectionHelper.SyncedSet(ht, 0x0061,  "TLS_RSA_EXPORT1024_WITH_RC2_CBC_56_MD5 (0x0061)");
            CollectionHelper.SyncedSet(ht, 0x0062,  "TLS_RSA_EXPORT1024_WITH_DES_CBC_SHA (0x0062)");
            CollectionHelper.SyncedSet(ht, 0x0063,  "TLS_DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA (0x0063)");
            CollectionHelper.SyncedSet(ht, 0x0064,  "TLS_RSA_EXPORT1024_WITH_RC4_56_SHA (0x0064)");
            CollectionHelper.SyncedSet(ht, 0x0065,  "TLS_DHE_DSS_EXPORT1024_WITH_RC4_56_SHA (0x0065)");
            CollectionHelper.SyncedSet(ht, 0x0066,  "TLS_DHE_DSS_WITH_RC4_128_SHA (0x0066)");
            CollectionHelper.SyncedSet(ht, 0x0067,  "TLS_DHE_RSA_WITH_AES_128_CBC_SHA256 (0x0067)");
            CollectionHelper.SyncedSet(ht, 0x0068,  "TLS_DH_DSS_WITH_AES_256_CBC_SHA256 (0x0068)");
            CollectionHelper.SyncedSet(ht, 0x0069,  "TLS_DH_RSA_WITH_AES_256_CBC_SHA256 (0x0069)");
            CollectionHelper.SyncedSet(ht, 0x006A,  "TLS_DHE_DSS_WITH_AES_256_CBC_SHA256 (0x006a)");
            CollectionHelper.SyncedSet(ht, 0x006B,  "TLS_DHE_RSA_WITH_AES_256_CBC_SHA256 (0x006b)");
            CollectionHelper.SyncedSet(ht, 0x006C,  "TLS_DH_anon_WITH_AES_128_CBC_SHA256 (0x006c)");
            CollectionHelper.SyncedSet(ht, 0x006D,  "TLS_DH_anon_WITH_AES_256_CBC_SHA256 (0x006d)");
            CollectionHelper.SyncedSet(ht, 0x0080,  "TLS_GOSTR341094_WITH_28147_CNT_IMIT (0x0080)");
            CollectionHelper.SyncedSet(ht, 0x0081,  "TLS_GOSTR341001_WITH_28147_CNT_IMIT (0x0081)");
            CollectionHelper.SyncedSet(ht, 0x0082,  "TLS_GOSTR341094_WITH_NULL_GOSTR3411 (0x0082)");
            CollectionHelper.SyncedSet(ht, 0x0083,  "TLS_GOSTR341001_WITH_NULL_GOSTR3411 (0x0083)");
            CollectionHelper.SyncedSet(ht, 0x0084,  "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0084)");
            CollectionHelper.SyncedSet(ht, 0x0085,  "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0085)");
            CollectionHelper.SyncedSet(ht, 0x0086,  "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0086)");
            CollectionHelper.SyncedSet(ht, 0x0087,  "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA (0x0087)");
            CollectionHelper.SyncedSet(ht, 0x0088,  "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA (0x0088)");
            CollectionHelper.SyncedSet(ht, 0x0089,  "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA (0x0089)");
            CollectionHelper.SyncedSet(ht, 0x008A,  "TLS_PSK_WITH_RC4_128_SHA (0x008a)");
            CollectionHelper.SyncedSet(ht, 0x008B,  "TLS_PSK_WITH_3DES_EDE_CBC_SHA (0x008b)");
            CollectionHelper.SyncedSet(ht, 0x008C,  "TLS_PSK_WITH_AES_128_CBC_SHA (0x008c)");
            CollectionHelper.SyncedSet(ht, 0x008D,  "TLS_PSK_WITH_AES_256_CBC_SHA (0x008d)");
            CollectionHelper.SyncedSet(ht, 0x008E,  "TLS_DHE_PSK_WITH_RC4_128_SHA (0x008e)");
            CollectionHelper.SyncedSet(ht, 0x008F,  "TLS_DHE_PSK_WITH_3DES_EDE_CBC_SHA (0x008f)");
            CollectionHelper.SyncedSet(ht, 0x0090,  "TLS_DHE_PSK_WITH_AES_128_CBC_SHA (0x0090)");
            CollectionHelper.SyncedSet(ht, 0x0091,  "TLS_DHE_PSK_WITH_AES_256_CBC_SHA (0x0091)");
            CollectionHelper.SyncedSet(ht, 0x0092,  "TLS_RSA_PSK_WITH_RC4_128_SHA (0x0092)");
            CollectionHelper.SyncedSet(ht, 0x0093,  "TLS_RSA_PSK_WITH_3DES_EDE_CBC_SHA (0x0093)");
            CollectionHelper.SyncedSet(ht, 0x0094,  "TLS_RSA_PSK_WITH_AES_128_CBC_SHA (0x0094)");
            CollectionHelper.SyncedSet(ht, 0x0095,  "TLS_RSA_PSK_WITH_AES_256_CBC_SHA (0x0095)");
            CollectionHelper.SyncedSet(ht, 0x0096,  "TLS_RSA_WITH_SEED_CBC_SHA (0x0096)");
            CollectionHelper.SyncedSet(ht, 0x0097,  "TLS_DH_DSS_WITH_SEED_CBC_SHA (0x0097)");
            CollectionHelper.SyncedSet(ht, 0x0098,  "TLS_DH_RSA_WITH_SEED_CBC_SHA (0x0098)");
            CollectionHelper.SyncedSet(ht, 0x0099,  "TLS_DHE_DSS_WITH_SEED_CBC_SHA (0x0099)");
            CollectionHelper.SyncedSet(ht, 0x009A,  "TLS_DHE_RSA_WITH_SEED_CBC_SHA (0x009a)");
            CollectionHelper.SyncedSet(ht, 0x009B,  "TLS_DH_anon_WITH_SEED_CBC_SHA (0x009b)");
            CollectionHelper.SyncedSet(ht, 0x009C,  "TLS_RSA_WITH_AES_128_GCM_SHA256 (0x009c)");
            CollectionHelper.SyncedSet(ht, 0x009D,  "TLS_RSA_WITH_AES_256_GCM_SHA384 (0x009d)");
            CollectionHelper.SyncedSet(ht, 0x009E,  "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256 (0x009e)");
            CollectionHelper.SyncedSet(ht, 0x009F,  "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384 (0x009f)");
            CollectionHelper.SyncedSet(ht, 0x00A0,  "TLS_DH_RSA_WITH_AES_128_GCM_SHA256 (0x00a0)");
            CollectionHelper.SyncedSet(ht, 0x00A1,  "TLS_DH_RSA_WITH_AES_256_GCM_SHA384 (0x00a1)");
            CollectionHelper.SyncedSet(ht, 0x00A2,  "TLS_DHE_DSS_WITH_AES_128_GCM_SHA256 (0x00a2)");
            CollectionHelper.SyncedSet(ht, 0x00A3,  "TLS_DHE_DSS_WITH_AES_256_GCM_SHA384 (0x00a3)");
            CollectionHelper.SyncedSet(ht, 0x00A4,  "TLS_DH_DSS_WITH_AES_128_GCM_SHA256 (0x00a4)");
            CollectionHelper.SyncedSet(ht, 0x00A5,  "TLS_DH_DSS_WITH_AES_256_GCM_SHA384 (0x00a5)");
            CollectionHelper.SyncedSet(ht, 0x00A6,  "TLS_DH_anon_WITH_AES_128_GCM_SHA256 (0x00a6)");
            CollectionHelper.SyncedSet(ht, 0x00A7,  "TLS_DH_anon_WITH_AES_256_GCM_SHA384 (0x00a7)");
            CollectionHelper.SyncedSet(ht, 0x00A8,  "TLS_PSK_WITH_AES_128_GCM_SHA256 (0x00a8)");
            CollectionHelper.SyncedSet(ht, 0x00A9,  "TLS_PSK_WITH_AES_256_GCM_SHA384 (0x00a9)");
            CollectionHelper.SyncedSet(ht, 0x00AA,  "TLS_DHE_PSK_WITH_AES_128_GCM_SHA256 (0x00aa)");
            CollectionHelper.SyncedSet(ht, 0x00AB,  "TLS_DHE_PSK_WITH_AES_256_GCM_SHA384 (0x00ab)");
            CollectionHelper.SyncedSet(ht, 0x00AC,  "TLS_RSA_PSK_WITH_AES_128_GCM_SHA256 (0x00ac)");
            CollectionHelper.SyncedSet(ht, 0x00AD,  "TLS_RSA_PSK_WITH_AES_256_GCM_SHA384 (0x00ad)");
            CollectionHelper.SyncedSet(ht, 0x00AE,  "TLS_PSK_WITH_AES_128_CBC_SHA256 (0x00ae)");
            CollectionHelper.SyncedSet(ht, 0x00AF,  "TLS_PSK_WITH_AES_256_CBC_SHA384 (0x00af)");
            CollectionHelper.SyncedSet(ht, 0x00B0,  "TLS_PSK_WITH_NULL_SHA256 (0x00b0)");
            CollectionHelper.SyncedSet(ht, 0x00B1,  "TLS_PSK_WITH_NULL_SHA384 (0x00b1)");
            CollectionHelper.SyncedSet(ht, 0x00B2,  "TLS_DHE_PSK_WITH_AES_128_CBC_SHA256 (0x00b2)");
            CollectionHelper.SyncedSet(ht, 0x00B3,  "TLS_DHE_PSK_WITH_AES_256_CBC_SHA384 (0x00b3)");
            CollectionHelper.SyncedSet(ht, 0x00B4,  "TLS_DHE_PSK_WITH_NULL_SHA256 (0x00b4)");
            CollectionHelper.SyncedSet(ht, 0x00B5,  "TLS_DHE_PSK_WITH_NULL_SHA384 (0x00b5)");
            CollectionHelper.SyncedSet(ht, 0x00B6,  "TLS_RSA_PSK_WITH_AES_128_CBC_SHA256 (0x00b6)");
            CollectionHelper.SyncedSet(ht, 0x00B7,  "TLS_RSA_PSK_WITH_AES_256_CBC_SHA384 (0x00b7)");
            CollectionHelper.SyncedSet(ht, 0x00B8,  "TLS_RSA_PSK_WITH_NULL_SHA256 (0x00b8)");
            CollectionHelper.SyncedSet(ht, 0x00B9,  "TLS_RSA_PSK_WITH_NULL_SHA384 (0x00b9)");
            CollectionHelper.SyncedSet(ht, 0x00BA,  "TLS_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00ba)");
            CollectionHelper.SyncedSet(ht, 0x00BB,  "TLS_DH_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bb)");
            CollectionHelper.SyncedSet(ht, 0x00BC,  "TLS_DH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00bc)");
            CollectionHelper.SyncedSet(ht, 0x00BD,  "TLS_DHE_DSS_WITH_CAMELLIA_128_CBC_SHA256 (0x00bd)");
            CollectionHelper.SyncedSet(ht, 0x00BE,  "TLS_DHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0x00be)");
            CollectionHelper.SyncedSet(ht, 0x00BF,  "TLS_DH_anon_WITH_CAMELLIA_128_CBC_SHA256 (0x00bf)");
            CollectionHelper.SyncedSet(ht, 0x00C0,  "TLS_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c0)");
            CollectionHelper.SyncedSet(ht, 0x00C1,  "TLS_DH_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c1)");
            CollectionHelper.SyncedSet(ht, 0x00C2,  "TLS_DH_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c2)");
            CollectionHelper.SyncedSet(ht, 0x00C3,  "TLS_DHE_DSS_WITH_CAMELLIA_256_CBC_SHA256 (0x00c3)");
            CollectionHelper.SyncedSet(ht, 0x00C4,  "TLS_DHE_RSA_WITH_CAMELLIA_256_CBC_SHA256 (0x00c4)");
            CollectionHelper.SyncedSet(ht, 0x00C5,  "TLS_DH_anon_WITH_CAMELLIA_256_CBC_SHA256 (0x00c5)");
            // The entries from here through 0xC032 contain both ranges that IsEcdhSuiteId treats
            // as ECDH: 0xC001–0xC019 and 0xC023–0xC032. The 0xC01A–0xC022 entries between them
            // carry SRP names and fall outside both ranges.
            CollectionHelper.SyncedSet(ht, 0xC001,  "TLS_ECDH_ECDSA_WITH_NULL_SHA (0xc001)");
            CollectionHelper.SyncedSet(ht, 0xC002,  "TLS_ECDH_ECDSA_WITH_RC4_128_SHA (0xc002)");
            CollectionHelper.SyncedSet(ht, 0xC003,  "TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc003)");
            CollectionHelper.SyncedSet(ht, 0xC004,  "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA (0xc004)");
            CollectionHelper.SyncedSet(ht, 0xC005,  "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA (0xc005)");
            CollectionHelper.SyncedSet(ht, 0xC006,  "TLS_ECDHE_ECDSA_WITH_NULL_SHA (0xc006)");
            CollectionHelper.SyncedSet(ht, 0xC007,  "TLS_ECDHE_ECDSA_WITH_RC4_128_SHA (0xc007)");
            CollectionHelper.SyncedSet(ht, 0xC008,  "TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA (0xc008)");
            CollectionHelper.SyncedSet(ht, 0xC009,  "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA (0xc009)");
            CollectionHelper.SyncedSet(ht, 0xC00A,  "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA (0xc00a)");
            CollectionHelper.SyncedSet(ht, 0xC00B,  "TLS_ECDH_RSA_WITH_NULL_SHA (0xc00b)");
            CollectionHelper.SyncedSet(ht, 0xC00C,  "TLS_ECDH_RSA_WITH_RC4_128_SHA (0xc00c)");
            CollectionHelper.SyncedSet(ht, 0xC00D,  "TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA (0xc00d)");
            CollectionHelper.SyncedSet(ht, 0xC00E,  "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA (0xc00e)");
            CollectionHelper.SyncedSet(ht, 0xC00F,  "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA (0xc00f)");
            CollectionHelper.SyncedSet(ht, 0xC010,  "TLS_ECDHE_RSA_WITH_NULL_SHA (0xc010)");
            CollectionHelper.SyncedSet(ht, 0xC011,  "TLS_ECDHE_RSA_WITH_RC4_128_SHA (0xc011)");
            CollectionHelper.SyncedSet(ht, 0xC012,  "TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA (0xc012)");
            CollectionHelper.SyncedSet(ht, 0xC013,  "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA (0xc013)");
            CollectionHelper.SyncedSet(ht, 0xC014,  "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA (0xc014)");
            CollectionHelper.SyncedSet(ht, 0xC015,  "TLS_ECDH_anon_WITH_NULL_SHA (0xc015)");
            CollectionHelper.SyncedSet(ht, 0xC016,  "TLS_ECDH_anon_WITH_RC4_128_SHA (0xc016)");
            CollectionHelper.SyncedSet(ht, 0xC017,  "TLS_ECDH_anon_WITH_3DES_EDE_CBC_SHA (0xc017)");
            CollectionHelper.SyncedSet(ht, 0xC018,  "TLS_ECDH_anon_WITH_AES_128_CBC_SHA (0xc018)");
            CollectionHelper.SyncedSet(ht, 0xC019,  "TLS_ECDH_anon_WITH_AES_256_CBC_SHA (0xc019)");
            CollectionHelper.SyncedSet(ht, 0xC01A,  "TLS_SRP_SHA_WITH_3DES_EDE_CBC_SHA (0xc01a)");
            CollectionHelper.SyncedSet(ht, 0xC01B,  "TLS_SRP_SHA_RSA_WITH_3DES_EDE_CBC_SHA (0xc01b)");
            CollectionHelper.SyncedSet(ht, 0xC01C,  "TLS_SRP_SHA_DSS_WITH_3DES_EDE_CBC_SHA (0xc01c)");
            CollectionHelper.SyncedSet(ht, 0xC01D,  "TLS_SRP_SHA_WITH_AES_128_CBC_SHA (0xc01d)");
            CollectionHelper.SyncedSet(ht, 0xC01E,  "TLS_SRP_SHA_RSA_WITH_AES_128_CBC_SHA (0xc01e)");
            CollectionHelper.SyncedSet(ht, 0xC01F,  "TLS_SRP_SHA_DSS_WITH_AES_128_CBC_SHA (0xc01f)");
            CollectionHelper.SyncedSet(ht, 0xC020,  "TLS_SRP_SHA_WITH_AES_256_CBC_SHA (0xc020)");
            CollectionHelper.SyncedSet(ht, 0xC021,  "TLS_SRP_SHA_RSA_WITH_AES_256_CBC_SHA (0xc021)");
            CollectionHelper.SyncedSet(ht, 0xC022,  "TLS_SRP_SHA_DSS_WITH_AES_256_CBC_SHA (0xc022)");
            CollectionHelper.SyncedSet(ht, 0xC023,  "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 (0xc023)");
            CollectionHelper.SyncedSet(ht, 0xC024,  "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 (0xc024)");
            CollectionHelper.SyncedSet(ht, 0xC025,  "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256 (0xc025)");
            CollectionHelper.SyncedSet(ht, 0xC026,  "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384 (0xc026)");
            CollectionHelper.SyncedSet(ht, 0xC027,  "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256 (0xc027)");
            CollectionHelper.SyncedSet(ht, 0xC028,  "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384 (0xc028)");
            CollectionHelper.SyncedSet(ht, 0xC029,  "TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256 (0xc029)");
            CollectionHelper.SyncedSet(ht, 0xC02A,  "TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384 (0xc02a)");
            CollectionHelper.SyncedSet(ht, 0xC02B,  "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02b)");
            CollectionHelper.SyncedSet(ht, 0xC02C,  "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02c)");
            CollectionHelper.SyncedSet(ht, 0xC02D,  "TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256 (0xc02d)");
            CollectionHelper.SyncedSet(ht, 0xC02E,  "TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384 (0xc02e)");
            CollectionHelper.SyncedSet(ht, 0xC02F,  "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256 (0xc02f)");
            CollectionHelper.SyncedSet(ht, 0xC030,  "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384 (0xc030)");
            CollectionHelper.SyncedSet(ht, 0xC031,  "TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256 (0xc031)");
            CollectionHelper.SyncedSet(ht, 0xC032,  "TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384 (0xc032)");
            CollectionHelper.SyncedSet(ht, 0xC033,  "TLS_ECDHE_PSK_WITH_RC4_128_SHA (0xc033)");
            CollectionHelper.SyncedSet(ht, 0xC034,  "TLS_ECDHE_PSK_WITH_3DES_EDE_CBC_SHA (0xc034)");
            CollectionHelper.SyncedSet(ht, 0xC035,  "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA (0xc035)");
            CollectionHelper.SyncedSet(ht, 0xC036,  "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA (0xc036)");
            CollectionHelper.SyncedSet(ht, 0xC037,  "TLS_ECDHE_PSK_WITH_AES_128_CBC_SHA256 (0xc037)");
            CollectionHelper.SyncedSet(ht, 0xC038,  "TLS_ECDHE_PSK_WITH_AES_256_CBC_SHA384 (0xc038)");
            CollectionHelper.SyncedSet(ht, 0xC039,  "TLS_ECDHE_PSK_WITH_NULL_SHA (0xc039)");
            CollectionHelper.SyncedSet(ht, 0xC03A,  "TLS_ECDHE_PSK_WITH_NULL_SHA256 (0xc03a)");
            CollectionHelper.SyncedSet(ht, 0xC03B,  "TLS_ECDHE_PSK_WITH_NULL_SHA384 (0xc03b)");
            CollectionHelper.SyncedSet(ht, 0xC03C,  "TLS_RSA_WITH_ARIA_128_CBC_SHA256 (0xc03c)");
            CollectionHelper.SyncedSet(ht, 0xC03D,  "TLS_RSA_WITH_ARIA_256_CBC_SHA384 (0xc03d)");
            CollectionHelper.SyncedSet(ht, 0xC03E,  "TLS_DH_DSS_WITH_ARIA_128_CBC_SHA256 (0xc03e)");
            CollectionHelper.SyncedSet(ht, 0xC03F,  "TLS_DH_DSS_WITH_ARIA_256_CBC_SHA384 (0xc03f)");
            CollectionHelper.SyncedSet(ht, 0xC040,  "TLS_DH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc040)");
            CollectionHelper.SyncedSet(ht, 0xC041,  "TLS_DH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc041)");
            CollectionHelper.SyncedSet(ht, 0xC042,  "TLS_DHE_DSS_WITH_ARIA_128_CBC_SHA256 (0xc042)");
            CollectionHelper.SyncedSet(ht, 0xC043,  "TLS_DHE_DSS_WITH_ARIA_256_CBC_SHA384 (0xc043)");
            CollectionHelper.SyncedSet(ht, 0xC044,  "TLS_DHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc044)");
            CollectionHelper.SyncedSet(ht, 0xC045,  "TLS_DHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc045)");
            CollectionHelper.SyncedSet(ht, 0xC046,  "TLS_DH_anon_WITH_ARIA_128_CBC_SHA256 (0xc046)");
            CollectionHelper.SyncedSet(ht, 0xC047,  "TLS_DH_anon_WITH_ARIA_256_CBC_SHA384 (0xc047)");
            CollectionHelper.SyncedSet(ht, 0xC048,  "TLS_ECDHE_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc048)");
            CollectionHelper.SyncedSet(ht, 0xC049,  "TLS_ECDHE_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc049)");
            CollectionHelper.SyncedSet(ht, 0xC04A,  "TLS_ECDH_ECDSA_WITH_ARIA_128_CBC_SHA256 (0xc04a)");
            CollectionHelper.SyncedSet(ht, 0xC04B,  "TLS_ECDH_ECDSA_WITH_ARIA_256_CBC_SHA384 (0xc04b)");
            CollectionHelper.SyncedSet(ht, 0xC04C,  "TLS_ECDHE_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04c)");
            CollectionHelper.SyncedSet(ht, 0xC04D,  "TLS_ECDHE_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04d)");
            CollectionHelper.SyncedSet(ht, 0xC04E,  "TLS_ECDH_RSA_WITH_ARIA_128_CBC_SHA256 (0xc04e)");
            CollectionHelper.SyncedSet(ht, 0xC04F,  "TLS_ECDH_RSA_WITH_ARIA_256_CBC_SHA384 (0xc04f)");
            CollectionHelper.SyncedSet(ht, 0xC050,  "TLS_RSA_WITH_ARIA_128_GCM_SHA256 (0xc050)");
            CollectionHelper.SyncedSet(ht, 0xC051,  "TLS_RSA_WITH_ARIA_256_GCM_SHA384 (0xc051)");
            CollectionHelper.SyncedSet(ht, 0xC052,  "TLS_DHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc052)");
            CollectionHelper.SyncedSet(ht, 0xC053,  "TLS_DHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc053)");
            CollectionHelper.SyncedSet(ht, 0xC054,  "TLS_DH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc054)");
            CollectionHelper.SyncedSet(ht, 0xC055,  "TLS_DH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc055)");
            CollectionHelper.SyncedSet(ht, 0xC056,  "TLS_DHE_DSS_WITH_ARIA_128_GCM_SHA256 (0xc056)");
            CollectionHelper.SyncedSet(ht, 0xC057,  "TLS_DHE_DSS_WITH_ARIA_256_GCM_SHA384 (0xc057)");
            CollectionHelper.SyncedSet(ht, 0xC058,  "TLS_DH_DSS_WITH_ARIA_128_GCM_SHA256 (0xc058)");
            CollectionHelper.SyncedSet(ht, 0xC059,  "TLS_DH_DSS_WITH_ARIA_256_GCM_SHA384 (0xc059)");
            CollectionHelper.SyncedSet(ht, 0xC05A,  "TLS_DH_anon_WITH_ARIA_128_GCM_SHA256 (0xc05a)");
            CollectionHelper.SyncedSet(ht, 0xC05B,  "TLS_DH_anon_WITH_ARIA_256_GCM_SHA384 (0xc05b)");
            CollectionHelper.SyncedSet(ht, 0xC05C,  "TLS_ECDHE_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05c)");
            CollectionHelper.SyncedSet(ht, 0xC05D,  "TLS_ECDHE_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05d)");
            CollectionHelper.SyncedSet(ht, 0xC05E,  "TLS_ECDH_ECDSA_WITH_ARIA_128_GCM_SHA256 (0xc05e)");
            CollectionHelper.SyncedSet(ht, 0xC05F,  "TLS_ECDH_ECDSA_WITH_ARIA_256_GCM_SHA384 (0xc05f)");
            CollectionHelper.SyncedSet(ht, 0xC060,  "TLS_ECDHE_RSA_WITH_ARIA_128_GCM_SHA256 (0xc060)");
            CollectionHelper.SyncedSet(ht, 0xC061,  "TLS_ECDHE_RSA_WITH_ARIA_256_GCM_SHA384 (0xc061)");
            CollectionHelper.SyncedSet(ht, 0xC062,  "TLS_ECDH_RSA_WITH_ARIA_128_GCM_SHA256 (0xc062)");
            CollectionHelper.SyncedSet(ht, 0xC063,  "TLS_ECDH_RSA_WITH_ARIA_256_GCM_SHA384 (0xc063)");
            CollectionHelper.SyncedSet(ht, 0xC064,  "TLS_PSK_WITH_ARIA_128_CBC_SHA256 (0xc064)");
            CollectionHelper.SyncedSet(ht, 0xC065,  "TLS_PSK_WITH_ARIA_256_CBC_SHA384 (0xc065)");
            CollectionHelper.SyncedSet(ht, 0xC066,  "TLS_DHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc066)");
            CollectionHelper.SyncedSet(ht, 0xC067,  "TLS_DHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc067)");
            CollectionHelper.SyncedSet(ht, 0xC068,  "TLS_RSA_PSK_WITH_ARIA_128_CBC_SHA256 (0xc068)");
            CollectionHelper.SyncedSet(ht, 0xC069,  "TLS_RSA_PSK_WITH_ARIA_256_CBC_SHA384 (0xc069)");
            CollectionHelper.SyncedSet(ht, 0xC06A,  "TLS_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06a)");
            CollectionHelper.SyncedSet(ht, 0xC06B,  "TLS_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06b)");
            CollectionHelper.SyncedSet(ht, 0xC06C,  "TLS_DHE_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06c)");
            CollectionHelper.SyncedSet(ht, 0xC06D,  "TLS_DHE_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06d)");
            CollectionHelper.SyncedSet(ht, 0xC06E,  "TLS_RSA_PSK_WITH_ARIA_128_GCM_SHA256 (0xc06e)");
            CollectionHelper.SyncedSet(ht, 0xC06F,  "TLS_RSA_PSK_WITH_ARIA_256_GCM_SHA384 (0xc06f)");
            CollectionHelper.SyncedSet(ht, 0xC070,  "TLS_ECDHE_PSK_WITH_ARIA_128_CBC_SHA256 (0xc070)");
            CollectionHelper.SyncedSet(ht, 0xC071,  "TLS_ECDHE_PSK_WITH_ARIA_256_CBC_SHA384 (0xc071)");
            CollectionHelper.SyncedSet(ht, 0xC072,  "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc072)");
            CollectionHelper.SyncedSet(ht, 0xC073,  "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc073)");
            CollectionHelper.SyncedSet(ht, 0xC074,  "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc074)");
            CollectionHelper.SyncedSet(ht, 0xC075,  "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc075)");
            CollectionHelper.SyncedSet(ht, 0xC076,  "TLS_ECDHE_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc076)");
            CollectionHelper.SyncedSet(ht, 0xC077,  "TLS_ECDHE_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc077)");
            CollectionHelper.SyncedSet(ht, 0xC078,  "TLS_ECDH_RSA_WITH_CAMELLIA_128_CBC_SHA256 (0xc078)");
            CollectionHelper.SyncedSet(ht, 0xC079,  "TLS_ECDH_RSA_WITH_CAMELLIA_256_CBC_SHA384 (0xc079)");
            CollectionHelper.SyncedSet(ht, 0xC07A,  "TLS_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07a)");
            CollectionHelper.SyncedSet(ht, 0xC07B,  "TLS_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07b)");
            CollectionHelper.SyncedSet(ht, 0xC07C,  "TLS_DHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07c)");
            CollectionHelper.SyncedSet(ht, 0xC07D,  "TLS_DHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07d)");
            CollectionHelper.SyncedSet(ht, 0xC07E,  "TLS_DH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc07e)");
            CollectionHelper.SyncedSet(ht, 0xC07F,  "TLS_DH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc07f)");
            CollectionHelper.SyncedSet(ht, 0xC080,  "TLS_DHE_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc080)");
            CollectionHelper.SyncedSet(ht, 0xC081,  "TLS_DHE_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc081)");
            CollectionHelper.SyncedSet(ht, 0xC082,  "TLS_DH_DSS_WITH_CAMELLIA_128_GCM_SHA256 (0xc082)");
            CollectionHelper.SyncedSet(ht, 0xC083,  "TLS_DH_DSS_WITH_CAMELLIA_256_GCM_SHA384 (0xc083)");
            CollectionHelper.SyncedSet(ht, 0xC084,  "TLS_DH_anon_WITH_CAMELLIA_128_GCM_SHA256 (0xc084)");
            CollectionHelper.SyncedSet(ht, 0xC085,  "TLS_DH_anon_WITH_CAMELLIA_256_GCM_SHA384 (0xc085)");
            CollectionHelper.SyncedSet(ht, 0xC086,  "TLS_ECDHE_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc086)");
            CollectionHelper.SyncedSet(ht, 0xC087,  "TLS_ECDHE_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc087)");
            CollectionHelper.SyncedSet(ht, 0xC088,  "TLS_ECDH_ECDSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc088)");
            CollectionHelper.SyncedSet(ht, 0xC089,  "TLS_ECDH_ECDSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc089)");
            CollectionHelper.SyncedSet(ht, 0xC08A,  "TLS_ECDHE_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08a)");
            CollectionHelper.SyncedSet(ht, 0xC08B,  "TLS_ECDHE_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08b)");
            CollectionHelper.SyncedSet(ht, 0xC08C,  "TLS_ECDH_RSA_WITH_CAMELLIA_128_GCM_SHA256 (0xc08c)");
            CollectionHelper.SyncedSet(ht, 0xC08D,  "TLS_ECDH_RSA_WITH_CAMELLIA_256_GCM_SHA384 (0xc08d)");
            CollectionHelper.SyncedSet(ht, 0xC08E,  "TLS_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc08e)");
            CollectionHelper.SyncedSet(ht, 0xC08F,  "TLS_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc08f)");
            CollectionHelper.SyncedSet(ht, 0xC090,  "TLS_DHE_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc090)");
            CollectionHelper.SyncedSet(ht, 0xC091,  "TLS_DHE_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc091)");
            CollectionHelper.SyncedSet(ht, 0xC092,  "TLS_RSA_PSK_WITH_CAMELLIA_128_GCM_SHA256 (0xc092)");
            CollectionHelper.SyncedSet(ht, 0xC093,  "TLS_RSA_PSK_WITH_CAMELLIA_256_GCM_SHA384 (0xc093)");
            CollectionHelper.SyncedSet(ht, 0xC094,  "TLS_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc094)");
            CollectionHelper.SyncedSet(ht, 0xC095,  "TLS_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc095)");
            CollectionHelper.SyncedSet(ht, 0xC096,  "TLS_DHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc096)");
            CollectionHelper.SyncedSet(ht, 0xC097,  "TLS_DHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc097)");
            CollectionHelper.SyncedSet(ht, 0xC098,  "TLS_RSA_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc098)");
            CollectionHelper.SyncedSet(ht, 0xC099,  "TLS_RSA_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc099)");
            CollectionHelper.SyncedSet(ht, 0xC09A,  "TLS_ECDHE_PSK_WITH_CAMELLIA_128_CBC_SHA256 (0xc09a)");
            CollectionHelper.SyncedSet(ht, 0xC09B,  "TLS_ECDHE_PSK_WITH_CAMELLIA_256_CBC_SHA384 (0xc09b)");
            CollectionHelper.SyncedSet(ht, 0xC09C,  "TLS_RSA_WITH_AES_128_CCM (0xc09c)");
            CollectionHelper.SyncedSet(ht, 0xC09D,  "TLS_RSA_WITH_AES_256_CCM (0xc09d)");
            CollectionHelper.SyncedSet(ht, 0xC09E,  "TLS_DHE_RSA_WITH_AES_128_CCM (0xc09e)");
            CollectionHelper.SyncedSet(ht, 0xC09F,  "TLS_DHE_RSA_WITH_AES_256_CCM (0xc09f)");
            CollectionHelper.SyncedSet(ht, 0xC0A0,  "TLS_RSA_WITH_AES_128_CCM_8 (0xc0a0)");
            CollectionHelper.SyncedSet(ht, 0xC0A1,  "TLS_RSA_WITH_AES_256_CCM_8 (0xc0a1)");
            CollectionHelper.SyncedSet(ht, 0xC0A2,  "TLS_DHE_RSA_WITH_AES_128_CCM_8 (0xc0a2)");
            CollectionHelper.SyncedSet(ht, 0xC0A3,  "TLS_DHE_RSA_WITH_AES_256_CCM_8 (0xc0a3)");
            CollectionHelper.SyncedSet(ht, 0xC0A4,  "TLS_PSK_WITH_AES_128_CCM (0xc0a4)");
            CollectionHelper.SyncedSet(ht, 0xC0A5,  "TLS_PSK_WITH_AES_256_CCM (0xc0a5)");
            CollectionHelper.SyncedSet(ht, 0xC0A6,  "TLS_DHE_PSK_WITH_AES_128_CCM (0xc0a6)");
            CollectionHelper.SyncedSet(ht, 0xC0A7,  "TLS_DHE_PSK_WITH_AES_256_CCM (0xc0a7)");
            CollectionHelper.SyncedSet(ht, 0xC0A8,  "TLS_PSK_WITH_AES_128_CCM_8 (0xc0a8)");
            CollectionHelper.SyncedSet(ht, 0xC0A9,  "TLS_PSK_WITH_AES_256_CCM_8 (0xc0a9)");
            CollectionHelper.SyncedSet(ht, 0xC0AA,  "TLS_PSK_DHE_WITH_AES_128_CCM_8 (0xc0aa)");
            CollectionHelper.SyncedSet(ht, 0xC0AB,  "TLS_PSK_DHE_WITH_AES_256_CCM_8 (0xc0ab)");
            CollectionHelper.SyncedSet(ht, 0xC0AC,  "TLS_ECDHE_ECDSA_WITH_AES_128_CCM (0xc0ac)");
            CollectionHelper.SyncedSet(ht, 0xC0AD,  "TLS_ECDHE_ECDSA_WITH_AES_256_CCM (0xc0ad)");
            CollectionHelper.SyncedSet(ht, 0xC0AE,  "TLS_ECDHE_ECDSA_WITH_AES_128_CCM_8 (0xc0ae)");
            CollectionHelper.SyncedSet(ht, 0xC0AF,  "TLS_ECDHE_ECDSA_WITH_AES_256_CCM_8 (0xc0af)");
            // These ChaCha20 names are for display only. The one ChaCha20 suite object in the
            // registry is the TLS 1.3 suite with id 0x1303.
            CollectionHelper.SyncedSet(ht, 0xCC13,  "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc13)");
            CollectionHelper.SyncedSet(ht, 0xCC14,  "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc14)");
            CollectionHelper.SyncedSet(ht, 0xCC15,  "TLS_DHE_RSA_WITH_CHACHA20_POLY1305_SHA256 (0xcc15)");
            CollectionHelper.SyncedSet(ht, 0xFEFE,  "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xfefe)");
            CollectionHelper.SyncedSet(ht, 0xFEFF,  "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xfeff)");
            CollectionHelper.SyncedSet(ht, 0xFFE0,  "SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA (0xffe0)");
            CollectionHelper.SyncedSet(ht, 0xFFE1,  "SSL_RSA_FIPS_WITH_DES_CBC_SHA (0xffe1)");
            // These ids use three bytes and exceed 0xFFFF. The static constructor's (id &
            // 0xFF0000) == 0 test would keep such an id out of registeredSuites; for example,
            // 0x010080 & 0xFF0000 is 0x010000.
            CollectionHelper.SyncedSet(ht, 0x010080, "SSL2_RC4_128_WITH_MD5 (0x010080)");
            CollectionHelper.SyncedSet(ht, 0x020080, "SSL2_RC4_128_EXPORT40_WITH_MD5 (0x020080)");
            CollectionHelper.SyncedSet(ht, 0x030080, "SSL2_RC2_128_CBC_WITH_MD5 (0x030080)");
            CollectionHelper.SyncedSet(ht, 0x040080, "SSL2_RC2_128_CBC_EXPORT40_WITH_MD5 (0x040080)");
            CollectionHelper.SyncedSet(ht, 0x050080, "SSL2_IDEA_128_CBC_WITH_MD5 (0x050080)");
            CollectionHelper.SyncedSet(ht, 0x060040, "SSL2_DES_64_CBC_WITH_MD5 (0x060040)");
            CollectionHelper.SyncedSet(ht, 0x0700C0, "SSL2_DES_192_EDE3_CBC_WITH_MD5 (0x0700c0)");
            // TLS 1.3
            CollectionHelper.SyncedSet(ht, TlsAes128GcmSha256Id,  "TLS_AES_128_GCM_SHA256 (0x1301)");
            // These keys come from the named constants, so they cannot drift from the ids used by
            // the TLS 1.3 suite objects and by GetIvSize.
            CollectionHelper.SyncedSet(ht, TlsAes256GcmSha384Id,  "TLS_AES_256_GCM_SHA384 (0x1302)");
            CollectionHelper.SyncedSet(ht, TlsChaCha20Poly1305Sha256Id,  "TLS_CHACHA20_POLY1305_SHA256 (0x1303)");
            // The 0x1304 and 0x1305 entries carry the same suite names as 0x1302 and 0x1301. Only
            // the hex suffix distinguishes them.
            CollectionHelper.SyncedSet(ht, TlsAes256GcmSha384Alt1304Id,  "TLS_AES_256_GCM_SHA384 (0x1304)");
            CollectionHelper.SyncedSet(ht, TlsAes128GcmSha256Alt1305Id,  "TLS_AES_128_GCM_SHA256 (0x1305)");
            // The table is returned only after every entry is set, so the suiteNames field
            // receives the finished table.
            return ht;
        }

        /// <summary>
        /// Holds 48 bytes of 0x36. GetInnerPad returns this array when hashId is 1 and the 40-byte
        /// InnerPadShort for any other hash id.
        /// </summary>
        public static byte[] InnerPad = {
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36
        };

        /// <summary>
        /// Holds 40 bytes of 0x36, eight fewer than InnerPad. Every suite whose hashId is not 1
        /// shares it.
        /// </summary>
        public static byte[] InnerPadShort = {
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36,
            0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36, 0x36
        };

        /// <summary>
        /// Holds 48 bytes of 0x5C. GetOuterPad picks it with the same hashId == 1 rule that
        /// GetInnerPad uses.
        /// </summary>
        public static byte[] OuterPad = {
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C
        };

        /// <summary>
        /// Holds 40 bytes of 0x5C. GetOuterPad returns it for every hash id other than 1.
        /// </summary>
        public static byte[] OuterPadShort = {
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C,
            0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C, 0x5C
        };

        //
        // well-known cipher suites
        //

        // TLS 1.3
        internal static CipherSuite SuiteTlsAes128GcmSha256 = new CipherSuite("TLS_AES_128_GCM_SHA256", TlsAes128GcmSha256Id, KeyExchangeNone, 3, "AES-GCM", 128, 1, 0, 0x0304);
        /// <summary>
        /// Positional arguments after the id are: key exchange, hash id, cipher name, key bits,
        /// signature hash, maxVer and version. For this suite that is KeyExchangeNone, hash 4
        /// (SHA384 in GetHashName), a 256-bit key (keyLength 32), signature hash 2, maxVer 0 and
        /// protocolVersion 0x0304. With KeyExchangeNone, SelectSuite admits it only through the
        /// allowTls13 branch.
        /// </summary>
        internal static CipherSuite SuiteTlsAes256GcmSha384 = new CipherSuite("TLS_AES_256_GCM_SHA384", TlsAes256GcmSha384Id, KeyExchangeNone, 4, "AES-GCM", 256, 2, 0, 0x0304);
        /// <summary>
        /// The ChaCha20 cipher is created from the name "CHACHA20-POLY1305" with a 256-bit key (32
        /// bytes). It shares hash id 3 and signature hash 1 with the AES-128 TLS 1.3 suite.
        /// </summary>
        internal static CipherSuite SuiteTlsChaCha20Poly1305Sha256 = new CipherSuite("TLS_CHACHA20_POLY1305_SHA256", TlsChaCha20Poly1305Sha256Id, KeyExchangeNone, 3, "CHACHA20-POLY1305", 256, 1, 0, 0x0304);

        // TLS 1.2
        internal static CipherSuite SuiteTlsDheRsaWithAes256CbcSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA256", 0x6B, KeyExchangeDheRsa, 3, "AES", 256, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDheDssWithAes256CbcSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA256", 0x6A, KeyExchangeDheDss, 3, "AES", 256, 1, 12, 0x0303);

        /// <summary>
        /// This uses the eight-argument form, so protocolVersion defaults to 0x0300 through the
        /// chained constructor. These SHA-1 CBC suites therefore pass the version checks for any
        /// maxProtocol of 0x0300 or more.
        /// </summary>
        internal static CipherSuite SuiteTlsDheRsaWithAes256CbcSha = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_CBC_SHA", 0x39, KeyExchangeDheRsa, 2, "AES", 256, 1, 12);
        internal static CipherSuite SuiteTlsDheDssWithAes256CbcSha = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_CBC_SHA", 0x38, KeyExchangeDheDss, 2, "AES", 256, 1, 12);

        internal static CipherSuite SuiteTlsDheRsaWithAes128CbcSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA256", 0x67, KeyExchangeDheRsa, 3, "AES", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDheDssWithAes128CbcSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA256", 0x40, KeyExchangeDheDss, 3, "AES", 128, 1, 12, 0x0303);

        internal static CipherSuite SuiteTlsDheRsaWithAes128CbcSha = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_CBC_SHA", 0x33, KeyExchangeDheRsa, 2, "AES", 128, 1, 12);
        internal static CipherSuite SuiteTlsDheDssWithAes128CbcSha = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_CBC_SHA", 0x32, KeyExchangeDheDss, 2, "AES", 128, 1, 12);

        /// <summary>
        /// 3DES is given 192 key bits, so keyLength is 24 bytes. GetFixedIvLength, which returns
        /// the key length for non-export suites, also gives 24.
        /// </summary>
        internal static CipherSuite SuiteTlsDheRsaWith3DesEdeCbcSha = new CipherSuite("TLS_DHE_RSA_WITH_3DES_EDE_CBC_SHA", 0x16, KeyExchangeDheRsa, 2, "3DES", 192, 1, 12);
        internal static CipherSuite SuiteTlsDheDssWith3DesEdeCbcSha = new CipherSuite("TLS_DHE_DSS_WITH_3DES_EDE_CBC_SHA", 0x13, KeyExchangeDheDss, 2, "3DES", 192, 1, 12);

        /// <summary>
        /// DES is given 64 bits, so keyLength and GetFixedIvLength are both 8 bytes.
        /// </summary>
        internal static CipherSuite SuiteTlsDheRsaWithDesCbcSha = new CipherSuite("TLS_DHE_RSA_WITH_DES_CBC_SHA", 0x15, KeyExchangeDheRsa, 2, "DES", 64, 1, 12);
        internal static CipherSuite SuiteTlsDheDssWithDesCbcSha = new CipherSuite("TLS_DHE_DSS_WITH_DES_CBC_SHA", 0x12, KeyExchangeDheDss, 2, "DES", 64, 1, 12);

        /// <summary>
        /// Export suites use a 40-bit key, so keyLength is 40/8 = 5. Their key-exchange codes make
        /// IsExportGrade true, so FilterSuites and SelectSuite drop them unless allowExport is set.
        /// GetFixedIvLength returns 8 for them because their cipher name is exactly "DES".
        /// </summary>
        internal static CipherSuite SuiteTlsDheDssExportWithDes40CbcSha = new CipherSuite("TLS_DHE_DSS_EXPORT_WITH_DES40_CBC_SHA", 0x11, KeyExchangeDheDssExport, 2, "DES", 40, 1, 12);
        internal static CipherSuite SuiteTlsDheRsaExportWithDes40CbcSha = new CipherSuite("TLS_DHE_RSA_EXPORT_WITH_DES40_CBC_SHA", 0x14, KeyExchangeDheRsaExport, 2, "DES", 40, 1, 12);

        internal static CipherSuite SuiteTlsRsaWithAes256CbcSha256 = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA256", 0x3D, KeyExchangeRsa, 3, "AES", 256, 1, 12, 0x0303);
        /// <summary>
        /// The DhAnon code makes IsAnonymous true, so the static constructor keeps these suites out
        /// of registeredSuites. They stay reachable by id through GetSuite and SelectSuite, but not
        /// by name through FilterSuites or GetIdByName.
        /// </summary>
        internal static CipherSuite SuiteTlsDhAnonWithAes256CbcSha256 = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA256", 0x6D, KeyExchangeDhAnon, 3, "AES", 256, 1, 12, 0x0303);

        internal static CipherSuite SuiteTlsRsaWithAes256CbcSha = new CipherSuite("TLS_RSA_WITH_AES_256_CBC_SHA", TlsRsaWithAes256CbcShaId, KeyExchangeRsa, 2, "AES", 256, 1, 12);
        internal static CipherSuite SuiteTlsDhAnonWithAes256CbcSha = new CipherSuite("TLS_DH_ANON_WITH_AES_256_CBC_SHA", 0x3A, KeyExchangeDhAnon, 2, "AES", 256, 1, 12);

        internal static CipherSuite SuiteTlsRsaWithAes128CbcSha256 = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA256", 0x3C, KeyExchangeRsa, 3, "AES", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDhAnonWithAes128CbcSha256 = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA256", 0x6C, KeyExchangeDhAnon, 3, "AES", 128, 1, 12, 0x0303);

        internal static CipherSuite SuiteTlsRsaWithAes128CbcSha = new CipherSuite("TLS_RSA_WITH_AES_128_CBC_SHA", TlsRsaWithAes128CbcShaId, KeyExchangeRsa, 2, "AES", 128, 1, 12);
        internal static CipherSuite SuiteTlsDhAnonWithAes128CbcSha = new CipherSuite("TLS_DH_ANON_WITH_AES_128_CBC_SHA", 0x34, KeyExchangeDhAnon, 2, "AES", 128, 1, 12);

        internal static CipherSuite SuiteTlsRsaWith3DesEdeCbcSha = new CipherSuite("TLS_RSA_WITH_3DES_EDE_CBC_SHA", 0x0A, KeyExchangeRsa, 2, "3DES", 192, 1, 12);
        internal static CipherSuite SuiteTlsDhAnonWith3DesEdeCbcSha = new CipherSuite("TLS_DH_ANON_WITH_3DES_EDE_CBC_SHA", 0x1B, KeyExchangeDhAnon, 2, "3DES", 192, 1, 12);

        internal static CipherSuite SuiteTlsRsaWithDesCbcSha = new CipherSuite("TLS_RSA_WITH_DES_CBC_SHA", 0x09, KeyExchangeRsa, 2, "DES", 64, 1, 12);
        internal static CipherSuite SuiteTlsDhAnonWithDesCbcSha = new CipherSuite("TLS_DH_ANON_WITH_DES_CBC_SHA", 0x1A, KeyExchangeDhAnon, 2, "DES", 64, 1, 12);

        internal static CipherSuite SuiteTlsRsaExportWithDes40CbcSha = new CipherSuite("TLS_RSA_EXPORT_WITH_DES40_CBC_SHA", 0x08, KeyExchangeRsaExport, 2, "DES", 40, 1, 12);
        /// <summary>
        /// This suite is both anonymous and export grade, so it has to pass the export check and
        /// the anonymous handling in SelectSuite.
        /// </summary>
        internal static CipherSuite SuiteTlsDhAnonExportWithDes40CbcSha = new CipherSuite("TLS_DH_anon_EXPORT_WITH_DES40_CBC_SHA", 0x19, KeyExchangeDhAnonExport, 2, "DES", 40, 1, 12);

        /// <summary>
        /// Hash id 1 (MD5) selects the 48-byte pad arrays. IsStreamCipher is true for these suites
        /// because the cipher name is exactly "RC4". The SHA variant below uses hash id 2 and so
        /// gets the 40-byte pads.
        /// </summary>
        internal static CipherSuite SuiteTlsRsaWithRc4128Md5 = new CipherSuite("TLS_RSA_WITH_RC4_128_MD5", 0x4, KeyExchangeRsa, 1, "RC4", 128, 1, 12);
        internal static CipherSuite SuiteTlsRsaWithRc4128Sha = new CipherSuite("TLS_RSA_WITH_RC4_128_SHA", 0x5, KeyExchangeRsa, 2, "RC4", 128, 1, 12);
        internal static CipherSuite SuiteTlsDhAnonWithRc4128Md5 = new CipherSuite("TLS_DH_anon_WITH_RC4_128_MD5", 0x18, KeyExchangeDhAnon, 1, "RC4", 128, 1, 12);

        /// <summary>
        /// Whether a suite is handled as AEAD is decided by the object CreateCipherAlgorithm
        /// returns for "AES-GCM", which IsAead tests, not by the name string itself.
        /// </summary>
        internal static CipherSuite SuiteTlsRsaWithAes128GcmSha256 = new CipherSuite("TLS_RSA_WITH_AES_128_GCM_SHA256", 0x9C, KeyExchangeRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
        /// <summary>
        /// The SHA384 suites pass hash id 4 and signature hash 2; their SHA256 counterparts pass 3
        /// and 1.
        /// </summary>
        internal static CipherSuite SuiteTlsRsaWithAes256GcmSha384 = new CipherSuite("TLS_RSA_WITH_AES_256_GCM_SHA384", 0x9D, KeyExchangeRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);
        internal static CipherSuite SuiteTlsDheRsaWithAes128GcmSha256 = new CipherSuite("TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", 0x9E, KeyExchangeDheRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDheRsaWithAes256GcmSha384 = new CipherSuite("TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", 0x9F, KeyExchangeDheRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);
        /// <summary>
        /// DH_RSA uses KeyExchangeDhFixed, which IsRsaKeyExchange counts, so SelectSuite admits it
        /// for key algorithm id 1. GetKeyExchangeName reports it as "DH".
        /// </summary>
        internal static CipherSuite SuiteTlsDhRsaWithAes128GcmSha256 = new CipherSuite("TLS_DH_RSA_WITH_AES_128_GCM_SHA256", 0xA0, KeyExchangeDhFixed, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDhRsaWithAes256GcmSha384 = new CipherSuite("TLS_DH_RSA_WITH_AES_256_GCM_SHA384", 0xA1, KeyExchangeDhFixed, 4, "AES-GCM", 256, 2, 12, 0x0303);
        internal static CipherSuite SuiteTlsDheDssWithAes128GcmSha256 = new CipherSuite("TLS_DHE_DSS_WITH_AES_128_GCM_SHA256", 0xA2, KeyExchangeDheDss, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDheDssWithAes256GcmSha384 = new CipherSuite("TLS_DHE_DSS_WITH_AES_256_GCM_SHA384", 0xA3, KeyExchangeDheDss, 4, "AES-GCM", 256, 2, 12, 0x0303);
        /// <summary>
        /// DH_DSS uses KeyExchangeDh, which IsDhKeyExchange counts, so SelectSuite admits it for
        /// key algorithm id 2.
        /// </summary>
        internal static CipherSuite SuiteTlsDhDssWithAes128GcmSha256 = new CipherSuite("TLS_DH_DSS_WITH_AES_128_GCM_SHA256", 0xA4, KeyExchangeDh, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDhDssWithAes256GcmSha384 = new CipherSuite("TLS_DH_DSS_WITH_AES_256_GCM_SHA384", 0xA5, KeyExchangeDh, 4, "AES-GCM", 256, 2, 12, 0x0303);
        internal static CipherSuite SuiteTlsDhAnonWithAes128GcmSha256 = new CipherSuite("TLS_DH_anon_WITH_AES_128_GCM_SHA256", 0xA6, KeyExchangeDhAnon, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsDhAnonWithAes256GcmSha384 = new CipherSuite("TLS_DH_anon_WITH_AES_256_GCM_SHA384", 0xA7, KeyExchangeDhAnon, 4, "AES-GCM", 256, 2, 12, 0x0303);

        /// <summary>
        /// These static ECDH suites use protocolVersion 0x0301. IsEcdhStatic is true for them, so
        /// SelectSuite also requires the certificate's curve to appear among the offered curves.
        /// </summary>
        internal static CipherSuite SuiteTlsEcdhEcdsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_3DES_EDE_CBC_SHA", 0xC003, KeyExchangeEcdhEcdsa, 2, "3DES", 192, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdhEcdsaWithAes128CbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA", 0xC004, KeyExchangeEcdhEcdsa, 2, "AES", 128, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdhEcdsaWithAes256CbcSha = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA", 0xC005, KeyExchangeEcdhEcdsa, 2, "AES", 256, 1, 12, 0x0301);

        /// <summary>
        /// For these ECDHE suites IsEcdheKeyExchange is true, so SelectSuite needs only some
        /// supported offered curve, not the certificate's own curve.
        /// </summary>
        internal static CipherSuite SuiteTlsEcdheEcdsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA", 0xC008, KeyExchangeEcdheEcdsa, 2, "3DES", 192, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdheEcdsaWithAes128CbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA", 0xC009, KeyExchangeEcdheEcdsa, 2, "AES", 128, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdheEcdsaWithAes256CbcSha = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA", 0xC00A, KeyExchangeEcdheEcdsa, 2, "AES", 256, 1, 12, 0x0301);

        internal static CipherSuite SuiteTlsEcdhRsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_3DES_EDE_CBC_SHA", 0xC00D, KeyExchangeEcdhRsa, 2, "3DES", 192, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdhRsaWithAes128CbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA", 0xC00E, KeyExchangeEcdhRsa, 2, "AES", 128, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdhRsaWithAes256CbcSha = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA", 0xC00F, KeyExchangeEcdhRsa, 2, "AES", 256, 1, 12, 0x0301);

        internal static CipherSuite SuiteTlsEcdheRsaWith3DesEdeCbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_3DES_EDE_CBC_SHA", 0xC012, KeyExchangeEcdheRsa, 2, "3DES", 192, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdheRsaWithAes128CbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", 0xC013, KeyExchangeEcdheRsa, 2, "AES", 128, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdheRsaWithAes256CbcSha = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", 0xC014, KeyExchangeEcdheRsa, 2, "AES", 256, 1, 12, 0x0301);

        /// <summary>
        /// KeyExchangeEcdhAnon makes these suites anonymous and, through IsEcdhStatic, static ECDH
        /// as well.
        /// </summary>
        internal static CipherSuite SuiteTlsEcdhAnonWith3DesEdeCbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_3DES_EDE_CBC_SHA", 0xC017, KeyExchangeEcdhAnon, 2, "3DES", 192, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdhAnonWithAes128CbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_AES_128_CBC_SHA", 0xC018, KeyExchangeEcdhAnon, 2, "AES", 128, 1, 12, 0x0301);
        internal static CipherSuite SuiteTlsEcdhAnonWithAes256CbcSha = new CipherSuite("TLS_ECDH_ANON_WITH_AES_256_CBC_SHA", 0xC019, KeyExchangeEcdhAnon, 2, "AES", 256, 1, 12, 0x0301);

        /// <summary>
        /// These CBC suites use SHA256 or SHA384 hash ids and protocolVersion 0x0303. Their cipher
        /// name is plain "AES", so Initialize sets CBC mode with no padding.
        /// </summary>
        internal static CipherSuite SuiteTlsEcdheEcdsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256", 0xC023, KeyExchangeEcdheEcdsa, 3, "AES", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdheEcdsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA384", 0xC024, KeyExchangeEcdheEcdsa, 4, "AES", 256, 2, 12, 0x0303);

        internal static CipherSuite SuiteTlsEcdhEcdsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA256", 0xC025, KeyExchangeEcdhEcdsa, 3, "AES", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdhEcdsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA384", 0xC026, KeyExchangeEcdhEcdsa, 4, "AES", 256, 2, 12, 0x0303);

        internal static CipherSuite SuiteTlsEcdheRsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256", 0xC027, KeyExchangeEcdheRsa, 3, "AES", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdheRsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384", 0xC028, KeyExchangeEcdheRsa, 4, "AES", 256, 2, 12, 0x0303);

        internal static CipherSuite SuiteTlsEcdhRsaWithAes128CbcSha256 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_CBC_SHA256", 0xC029, KeyExchangeEcdhRsa, 3, "AES", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdhRsaWithAes256CbcSha384 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_CBC_SHA384", 0xC02A, KeyExchangeEcdhRsa, 4, "AES", 256, 2, 12, 0x0303);

        internal static CipherSuite SuiteTlsEcdheEcdsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", 0xC02B, KeyExchangeEcdheEcdsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdheEcdsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", 0xC02C, KeyExchangeEcdheEcdsa, 4, "AES-GCM", 256, 2, 12, 0x0303);

        internal static CipherSuite SuiteTlsEcdhEcdsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_128_GCM_SHA256", 0xC02D, KeyExchangeEcdhEcdsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdhEcdsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDH_ECDSA_WITH_AES_256_GCM_SHA384", 0xC02E, KeyExchangeEcdhEcdsa, 4, "AES-GCM", 256, 2, 12, 0x0303);

        internal static CipherSuite SuiteTlsEcdheRsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", 0xC02F, KeyExchangeEcdheRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdheRsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", 0xC030, KeyExchangeEcdheRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);
 
        internal static CipherSuite SuiteTlsEcdhRsaWithAes128GcmSha256 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_128_GCM_SHA256", 0xC031, KeyExchangeEcdhRsa, 3, "AES-GCM", 128, 1, 12, 0x0303);
        internal static CipherSuite SuiteTlsEcdhRsaWithAes256GcmSha384 = new CipherSuite("TLS_ECDH_RSA_WITH_AES_256_GCM_SHA384", 0xC032, KeyExchangeEcdhRsa, 4, "AES-GCM", 256, 2, 12, 0x0303);

        //
        // cipher suite lookup tables
        //
        static CipherSuite() {
            // This body runs after every static field initializer above, in textual order, so the
            // suite fields and lookup containers already exist here. The array order matters:
            // registeredSuites keeps it, so FilterSuites with "*" returns ids in this order, and
            // GetIdByName and FindByName scan in it. SelectSuite follows the peer's offered order
            // instead.
            CipherSuite[] all = new CipherSuite[] {
                SuiteTlsAes256GcmSha384, SuiteTlsChaCha20Poly1305Sha256, SuiteTlsAes128GcmSha256,
                SuiteTlsEcdheEcdsaWithAes256GcmSha384, SuiteTlsEcdheEcdsaWithAes128GcmSha256,
                SuiteTlsEcdheRsaWithAes128GcmSha256, SuiteTlsEcdheRsaWithAes256GcmSha384,
                SuiteTlsEcdhEcdsaWithAes256GcmSha384, SuiteTlsRsaWithAes256GcmSha384,
                SuiteTlsRsaWithAes128GcmSha256, SuiteTlsEcdhEcdsaWithAes128GcmSha256,
                SuiteTlsDheDssWithAes256GcmSha384, SuiteTlsDheRsaWithAes256GcmSha384,
                SuiteTlsEcdhRsaWithAes256GcmSha384, SuiteTlsEcdhRsaWithAes128GcmSha256,
                SuiteTlsDheRsaWithAes128GcmSha256, SuiteTlsDheDssWithAes128GcmSha256,
                SuiteTlsDhRsaWithAes128GcmSha256, SuiteTlsDhRsaWithAes256GcmSha384,
                SuiteTlsDhDssWithAes128GcmSha256, SuiteTlsDhDssWithAes256GcmSha384,
                SuiteTlsEcdheEcdsaWithAes256CbcSha384, SuiteTlsEcdheEcdsaWithAes128CbcSha256,
                SuiteTlsEcdhEcdsaWithAes256CbcSha384, SuiteTlsDheDssWithAes256CbcSha256,
                SuiteTlsRsaWithAes256CbcSha256, SuiteTlsEcdheRsaWithAes256CbcSha384,
                SuiteTlsEcdhRsaWithAes256CbcSha384, SuiteTlsDheRsaWithAes256CbcSha256,
                SuiteTlsDheRsaWithAes128CbcSha256, SuiteTlsEcdheRsaWithAes128CbcSha256,
                SuiteTlsRsaWithAes128CbcSha256, SuiteTlsEcdhEcdsaWithAes128CbcSha256,
                SuiteTlsEcdhRsaWithAes128CbcSha256, SuiteTlsDheDssWithAes128CbcSha256,
                SuiteTlsRsaWithAes256CbcSha, SuiteTlsEcdheEcdsaWithAes256CbcSha,
                SuiteTlsEcdheRsaWithAes256CbcSha, SuiteTlsEcdhEcdsaWithAes256CbcSha,
                SuiteTlsDheRsaWithAes256CbcSha, SuiteTlsEcdhRsaWithAes256CbcSha,
                SuiteTlsDheDssWithAes256CbcSha, SuiteTlsRsaWithAes128CbcSha,
                SuiteTlsEcdheRsaWithAes128CbcSha, SuiteTlsEcdheEcdsaWithAes128CbcSha,
                SuiteTlsEcdhEcdsaWithAes128CbcSha, SuiteTlsEcdhRsaWithAes128CbcSha,
                SuiteTlsDheRsaWithAes128CbcSha, SuiteTlsDheDssWithAes128CbcSha,
                SuiteTlsEcdheEcdsaWith3DesEdeCbcSha, SuiteTlsEcdheRsaWith3DesEdeCbcSha,
                SuiteTlsEcdhEcdsaWith3DesEdeCbcSha, SuiteTlsEcdhRsaWith3DesEdeCbcSha,
                SuiteTlsDheRsaWith3DesEdeCbcSha, SuiteTlsDheDssWith3DesEdeCbcSha,
                SuiteTlsRsaWith3DesEdeCbcSha, SuiteTlsRsaWithDesCbcSha,
                SuiteTlsDheRsaWithDesCbcSha, SuiteTlsDheDssWithDesCbcSha,
                SuiteTlsRsaWithRc4128Md5, SuiteTlsRsaWithRc4128Sha,
                SuiteTlsDheDssExportWithDes40CbcSha, SuiteTlsDheRsaExportWithDes40CbcSha,
                SuiteTlsRsaExportWithDes40CbcSha, SuiteTlsDhAnonWithAes256GcmSha384,
                SuiteTlsDhAnonWithAes128GcmSha256, SuiteTlsDhAnonWithAes256CbcSha256,
                SuiteTlsEcdhAnonWithAes256CbcSha, SuiteTlsDhAnonWithAes256CbcSha,
                SuiteTlsDhAnonWithAes128CbcSha256, SuiteTlsEcdhAnonWithAes128CbcSha,
                SuiteTlsDhAnonWithAes128CbcSha, SuiteTlsEcdhAnonWith3DesEdeCbcSha,
                SuiteTlsDhAnonWith3DesEdeCbcSha, SuiteTlsDhAnonWithDesCbcSha,
                SuiteTlsDhAnonExportWithDes40CbcSha, SuiteTlsDhAnonWithRc4128Md5
            };

            // Both collections are emptied so the loop below fills them from a known empty state.
            registeredSuites.Clear();
            suitesById.Clear();
            for(int i = 0; i < all.Length; i++) {
                CollectionHelper.SyncedSet(suitesById, all[i].GetId(), all[i]);
                // A suite is registered only if its id fits in 16 bits and it is not anonymous.
                // For example, 0xC02F & 0xFF0000 is 0 and its key exchange is ECDHE-RSA, so it is
                // registered; 0xA6 (DH_anon) goes only into suitesById.
                if((all[i].GetId() & 0xFF0000) == 0 && !all[i].IsAnonymous()) {
                    registeredSuites.Add(all[i]);
                }
            }
        }

        /*
         * internal state
         */

        private string suiteName;                // name of the cipher suite
        /// <summary>
        /// The two-byte TLS code for the suite. It keys suitesById and is the value FilterSuites
        /// returns.
        /// </summary>
        private int suiteId;                     // id of this suite
        /// <summary>
        /// One of the KeyExchange* codes. Every key-exchange predicate and GetKeyExchangeName read
        /// it.
        /// </summary>
        private int keyExchange;                 // key exchange alg
        /// <summary>
        /// GetHmacName maps 1–4 to MD5, SHA1, SHA256 and SHA384. The value decides which HMAC
        /// Initialize creates and which pad arrays are returned.
        /// </summary>
        private int hashId;                      // mac alg
        /// <summary>
        /// GetSignatureHash returns this only for version 0x0303, TLS 1.3 versions or 0xFEFD; for
        /// other versions it returns 0.
        /// </summary>
        private int signatureHash;               // signature hash alg
        /// <summary>
        /// Stored from the maxVer argument and only returned by GetMaxVersion. The suites here pass
        /// 0 (TLS 1.3) or 12.
        /// </summary>
        private int maxVersion;

        /// <summary>
        /// The algorithm name handed to CryptoFactory when Initialize creates the cipher.
        /// IsStreamCipher and GetFixedIvLength also compare it with "RC4" and "DES".
        /// </summary>
        private string cipherName;               // name of the cipher alg

        /// <summary>
        /// Stored in bytes as keyBits/8. CreateInitialized multiplies by 8 to pass bits back to the
        /// constructor.
        /// </summary>
        private int keyLength;                   // key length in bytes
        /// <summary>
        /// Created by Initialize from hashId and keyed by SetMacKey. It is null on the static
        /// templates.
        /// </summary>
        private KeyedHashAlgorithm mac;          // Mac
        /// <summary>
        /// The array last passed to SetMacKey, handed back unchanged by GetMacKey.
        /// </summary>
        private byte[] macKey;                   // mac key (for mac secret)

        /// <summary>
        /// Null on the registry templates. It is set only by Initialize, and IsAead, GetBlockSize
        /// and the transforms depend on it.
        /// </summary>
        private SymmetricAlgorithm cipher;       // cipher alg (with key inside)
        /// <summary>
        /// Created on the first GetEncryptor call and reused for every later record in that
        /// direction.
        /// </summary>
        private ICryptoTransform encryptor;      // Cipher object reused for encrypting for 'outward'
        /// <summary>
        /// Created on the first GetDecryptor call and reused in the same way.
        /// </summary>
        private ICryptoTransform decryptor;      // Cipher object reused for decrypting for 'inward'

        /// <summary>
        /// Holds whatever array SetIvBuffer last stored. This class only hands it back through
        /// GetIvBuffer.
        /// </summary>
        private byte[] ivBuffer;                 // iv

        /// <summary>
        /// Compared with maxProtocol in FilterSuites and SelectSuite. The value 0x0304 is what
        /// those methods test to recognize a TLS 1.3 suite.
        /// </summary>
        private int protocolVersion;             // protocol version

        /*
         * constructor
         */
        public CipherSuite(string name, int id, int keyEx, int hash, string algorithm, int keyBits, int sigHash,
            int maxVer) : this(name, id, keyEx, hash, algorithm, keyBits, sigHash, maxVer, 0x0300) { }
        /// <summary>
        /// Only records the specification and creates no cryptographic object, which is why the
        /// static templates are cheap. Initialize must run before any cipher, hash or transform
        /// method is used. The eight-argument overload above chains here with version 0x0300.
        /// </summary>
        public CipherSuite(string name, int id, int keyEx, int hash, string algorithm, int keyBits, int sigHash,
            int maxVer, int version) {
            // cipher specification
            suiteName = name;
            suiteId = id;
            keyExchange = keyEx;
            hashId = hash;
            signatureHash = sigHash;
            maxVersion = maxVer;

            cipherName = algorithm;

            // Integer division: 256 gives 32, 192 gives 24 and 40 gives 5. A bit count that is not
            // a multiple of 8 loses its remainder.
            keyLength = keyBits/8;

            protocolVersion = version;
        }

        /*
         * analyse the cipher spec to get the corresponding encryption/decryption objects
         */
        public void Initialize(bool preferProvider) {
            // cipher
            cipher = CreateCipherAlgorithm(cipherName, preferProvider);
            // Both creation paths in CreateCipherAlgorithm can leave the result null. That case
            // becomes a CryptographicException naming the cipher, so the failure shows up here and
            // not at the first transform call. The MAC is not created when this throws.
            if(cipher == null) {
                throw new CryptographicException("Cipher Algorithm '" +
                    cipherName + "' not supported");
            }

            // CBC mode
            if(!IsAead()) {
                // IsAead inspects the cipher object just assigned, so this test has to follow the
                // creation above. Non-AEAD ciphers get CBC with no padding, so EncryptData and
                // DecryptData expect input already padded to whole blocks.
                CryptoFactory.SetSymmetricMode(cipher, CipherMode.CBC);
                CryptoFactory.SetSymmetricPadding(cipher, PaddingMode.None);
            } else {
                // make sure ChaCha20 does not use the set IV
                ChaCha20Cipher chaCha = cipher as ChaCha20Cipher;
                // The as-cast gives null for an AEAD cipher of any other type, so only
                // ChaCha20Cipher instances receive UsePerRecordNonce(true). Every AEAD suite still
                // gets its per-record nonce through InitAead.
                if(chaCha != null) {
                    chaCha.UsePerRecordNonce(true);
                }
            }
    
            // hmac
            mac = CreateMac();
        }
    
        public string CipherName() {
            return cipherName;
        }
    
        /// <summary>
        /// Null until Initialize runs. Callers receive the live object, so any change they make
        /// affects this suite's records.
        /// </summary>
        public SymmetricAlgorithm GetCipher() {
            return cipher;
        }
    
        /// <summary>
        /// Converts the MAC's hash size from bits to bytes: hash id 3 (SHA256) gives 32 and hash id
        /// 4 gives 48. It needs the mac created by Initialize.
        /// </summary>
        public int GetHashSize() {
            return CryptoFactory.GetHashSize(mac) / 8;
        }
    
        /// <summary>
        /// Returns the cipher's BlockSize in bits, for example 128 for AES and 64 for DES and 3DES
        /// in .NET. GetKeyLength and GetHashSize, by contrast, return bytes.
        /// </summary>
        public int GetBlockSize() {
            return cipher.BlockSize;
        }

        public int GetKeyLength() {
            return keyLength;
        }

        /// <summary>
        /// Export suites return 8 when the cipher is "DES" and 16 otherwise, and every export suite
        /// here uses "DES". Other suites return the key length: 16 for AES-128, 32 for AES-256 and
        /// 24 for 3DES.
        /// </summary>
        public int GetFixedIvLength() {
            if(IsExportGrade()) {
                if(!cipherName.Equals("DES")) {
                    return AesBlockSize16;
                }
                return 8;
            }
            return GetKeyLength();
        }
    
        /// <summary>
        /// The three TLS 1.3 ids get a fixed 12 without touching the cipher. Every other suite
        /// divides the block size by 8, which needs Initialize first. A TLS 1.2 GCM suite such as
        /// 0x9C is not in the list, so it gets 128/8 = 16.
        /// </summary>
        public int GetIvSize() {
            if(suiteId == TlsAes128GcmSha256Id || suiteId == TlsAes256GcmSha384Id || suiteId == TlsChaCha20Poly1305Sha256Id) {
                return 12;
            } 
            return GetBlockSize() / 8;
        }
    
        public int GetKeyExchange() {
            return keyExchange;
        }

        /// <summary>
        /// Groups the codes into display names. KeyExchangeNone, used by the TLS 1.3 suites,
        /// matches no case and yields null, as does any unlisted code.
        /// </summary>
        public string GetKeyExchangeName() {
            switch(GetKeyExchange()) {
                case KeyExchangeRsa:
                case KeyExchangeRsaExport:
                    return "RSA";
                case KeyExchangeDh:
                case KeyExchangeDhFixed:
                    return "DH";
                case KeyExchangeEcdhEcdsa:
                case KeyExchangeEcdhRsa:
                    return "ECDH";
                case KeyExchangeDheDss:
                case KeyExchangeDheDssExport:
                case KeyExchangeDheRsa:
                case KeyExchangeDheRsaExport:
                    return "DH Ephemeral";
                case KeyExchangeEcdheEcdsa:
                    return "ECDH Ephemeral ECDSA";
                case KeyExchangeEcdheRsa:
                    return "ECDH Ephemeral RSA";
                case KeyExchangeDhAnon:
                case KeyExchangeDhAnonExport:
                    return "DH Anonymous";
                case KeyExchangeEcdhAnon:
                    return "ECDH Anonymous";
            }
            return null;
        }
    
        /// <summary>
        /// A null or empty iv leaves the cipher's IV unchanged, so AEAD suites can pass no IV and
        /// supply nonces per record through InitAead. For a standard .NET SymmetricAlgorithm,
        /// CreateEncryptor and CreateDecryptor take the Key and IV current at that moment. This
        /// call therefore has to come before the first GetEncryptor or GetDecryptor.
        /// </summary>
        public void SetKeyAndIv(byte[] key, byte[] iv) {
            if(iv != null && iv.Length > 0) {
                CryptoFactory.SetSymmetricIV(cipher, iv);
            }
            CryptoFactory.SetSymmetricKey(cipher, key);
        }
    
        public byte[] GetKey() {
            return CryptoFactory.GetSymmetricKey(cipher);
        }
    
        /// <summary>
        /// Keys the HMAC that Initialize created and keeps the same array for GetMacKey. Initialize
        /// must come first so that mac exists.
        /// </summary>
        public void SetMacKey(byte[] key) {			// master secret
            CryptoFactory.SetKeyedHashKey(mac, key);
            macKey = key;
        }

        public void SetIvBuffer(byte[] iv) {
            ivBuffer = iv;
        }
    
        public byte[] GetIvBuffer() {
            return ivBuffer;
        }
    
        /// <summary>
        /// Returns 16 (AesBlockSize16) for AEAD suites and 0 for CBC and stream suites. The result
        /// depends on the cipher object, so before Initialize it is 0.
        /// </summary>
        public int GetExplicitNonceLength() {
            return !IsAead() ? 0 : AesBlockSize16;
        }
    
        public byte[] GetMacKey() {
            return macKey;
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison with "RC4"; only the three RC4 suites have that
        /// cipher name.
        /// </summary>
        public bool IsStreamCipher() {          // boolean for if it uses a stream cipher
            return CipherName().Equals("RC4");
        }

        /// <summary>
        /// Decided by the runtime type of the cipher, not by cipherName. While cipher is still null
        /// (before Initialize) the is-test is false, so the suite is treated as non-AEAD.
        /// </summary>
        public bool IsAead() { // boolean for if it uses an authenticated mode suite
            return cipher is AeadCipher;
        }

        /// <summary>
        /// This class creates the encryptor once and does not replace it. Key or IV changes made
        /// after the first call are not passed to it by this method.
        /// </summary>
        public ICryptoTransform GetEncryptor() { // encryptor
            if(encryptor == null) {
                encryptor = cipher.CreateEncryptor();
            }
            return encryptor;
        }
    
        /// <summary>
        /// Cached in the same way as the encryptor. InitAead casts it to AeadDecryptor for AEAD
        /// suites.
        /// </summary>
        public ICryptoTransform GetDecryptor() { // decryptor
            if(decryptor == null) {
                decryptor = cipher.CreateDecryptor();
            }
            return decryptor;
        }
    
        /// <summary>
        /// Hash id 1 gets 48 bytes and any other id gets 40. The shared static array itself is
        /// returned, so writing into it changes it for every suite.
        /// </summary>
        public byte[] GetInnerPad() {
            return hashId==1?InnerPad:InnerPadShort;
        }

        /// <summary>
        /// Uses the same selection as GetInnerPad and also returns the shared array.
        /// </summary>
        public byte[] GetOuterPad() {
            return hashId==1?OuterPad:OuterPadShort;
        }

        /// <summary>
        /// Names hash ids 1–5, with null for any other id. Id 5 has a name here but no HMAC in
        /// GetHmacName.
        /// </summary>
        public string GetHashName() {
            switch(hashId) {
                case 1:
                    return "MD5";
                case 2:
                    return "SHA1";
                case 3:
                    return "SHA256";
                case 4:
                    return "SHA384";
                case 5:
                    return "SHA512";
            }
            return null;
        }
    
        public int GetProtocolVersion() {
            return protocolVersion;
        }
    
        public int GetHashId() {
            return hashId;
        }
    
        /// <summary>
        /// Returns the algorithm name CryptoFactory uses to build the HMAC. Any id outside 1–4,
        /// including 5, gives an empty string, and CreateHmac checks that before creating anything.
        /// </summary>
        public static string GetHmacName(int hash) {
            switch(hash) {
                case 1:
                    return "HMACMD5";
                case 2:
                    return "HMACSHA1";
                case 3:
                    return "HMACSHA256";
                case 4:
                    return "HMACSHA384";
                default:
                    return "";
            }
        }
    
        /// <summary>
        /// Hashes the whole array as one message with the MAC keyed by SetMacKey.
        /// </summary>
        public byte[] ComputeMac(byte[] data) {				// produce a MAC
            return mac.ComputeHash(data);
        }
    
        // GCM and ChaCha20 add-associated-data
        public void InitAead(byte[] nonce, byte[] associatedData, byte[] tag) {
            // For AEAD suites this must run before each EncryptData or DecryptData, to load that
            // record's nonce, associated data and, for decryption, the expected tag. Non-AEAD
            // suites return at once, so callers may call it unconditionally.
            if(!IsAead()) {
                return;
            }
            // The presence of a tag picks the direction: a non-empty tag routes to the decryptor,
            // and a null or empty one to the encryptor. Passing a tag while sealing would
            // therefore start a decryption record.
            if(tag != null && tag.Length > 0) {
                AeadDecryptor aeadDecryptor = (AeadDecryptor)GetDecryptor();
                // The tag size is fixed at 16 * 8 = 128 bits on both paths.
                aeadDecryptor.BeginRecord(nonce, associatedData, tag, 16 * 8);
            } else {
                AeadEncryptor aeadEncryptor = (AeadEncryptor) GetEncryptor();
                aeadEncryptor.BeginRecord(nonce, associatedData, 16 * 8);
            }
        }

        public byte[] EncryptData(byte[] data) {       // encrypt
            ICryptoTransform transform = GetEncryptor();
            byte[] dest = data;
            // The AEAD result is a new array holding the TransformFinalBlock output followed by
            // the tag read from the same transform.
            if(IsAead()) {
                byte[] encrypted = transform.TransformFinalBlock(data, 0, data.Length);
                dest = MacUtils.Concat(encrypted, ((IAuthenticatedTransform)transform).ReadTag());
            } else {
                // CBC and stream output is written back into data, so the caller's plaintext
                // buffer is overwritten and the same array is returned.
                transform.TransformBlock(data, 0, data.Length, dest, 0);
            }
            return dest;
        }

        public byte[] DecryptData(byte[] data) {		// decrypt
            ICryptoTransform transform = GetDecryptor();
            byte[] dest = data;
            if(IsAead()) {
                // The expected tag was handed over in InitAead, so the input here is ciphertext
                // without a tag. The result is the array TransformFinalBlock returns.
                dest = transform.TransformFinalBlock(data, 0, data.Length);             // authenticate
            } else {
                // As in EncryptData, the non-AEAD result overwrites the input array in place.
                transform.TransformBlock(data, 0, data.Length, dest, 0);
            }
            return dest;
        }

        public string GetSuiteName() {
            return suiteName;
        }
    
        public int GetId() {
            return suiteId;
        }
    
        /// <summary>
        /// Only the three anonymous codes count. The static constructor uses this to keep these
        /// suites out of registeredSuites.
        /// </summary>
        public bool IsAnonymous() {
            return (keyExchange==KeyExchangeDhAnon || keyExchange==KeyExchangeDhAnonExport
                || keyExchange==KeyExchangeEcdhAnon);
        }
    
        /// <summary>
        /// Counts KeyExchangeDhFixed (the DH_RSA suites) together with the RSA, DHE-RSA and
        /// ECDHE-RSA codes. Static ECDH-RSA is not included; it is matched through
        /// IsEcdhKeyExchange.
        /// </summary>
        public bool IsRsaKeyExchange() {
            return (keyExchange==KeyExchangeRsa || keyExchange==KeyExchangeRsaExport
                || keyExchange==KeyExchangeDhFixed || keyExchange==KeyExchangeDheRsa
                || keyExchange==KeyExchangeDheRsaExport || keyExchange==KeyExchangeEcdheRsa);
        }
    
        /// <summary>
        /// Counts KeyExchangeDh and the DHE-DSS codes. DhFixed counts as RSA instead, and the
        /// anonymous DH codes fall in neither group.
        /// </summary>
        public bool IsDhKeyExchange() {
            return (keyExchange==KeyExchangeDh || keyExchange==KeyExchangeDheDss || keyExchange==KeyExchangeDheDssExport);
        }
    
        /// <summary>
        /// Counts the four export codes. GetFixedIvLength, FilterSuites and SelectSuite all branch
        /// on it.
        /// </summary>
        public bool IsExportGrade() {
            return (keyExchange==KeyExchangeRsaExport || keyExchange==KeyExchangeDheRsaExport
                || keyExchange==KeyExchangeDheDssExport || keyExchange==KeyExchangeDhAnonExport);
        }

        /// <summary>
        /// Covers both ephemeral and static ECDH. SelectSuite then uses IsEcdhStatic to decide
        /// whether the certificate's curve must also have been offered.
        /// </summary>
        public bool IsEcdhKeyExchange() {
            return IsEcdheKeyExchange() || IsEcdhStatic();
        }

        /// <summary>
        /// Includes KeyExchangeEcdhAnon, so anonymous ECDH counts as static here.
        /// </summary>
        public bool IsEcdhStatic() {
            return (keyExchange==KeyExchangeEcdhEcdsa || keyExchange==KeyExchangeEcdhRsa
                || keyExchange==KeyExchangeEcdhAnon);
        }
    
        public bool IsEcdheKeyExchange() {
            return (keyExchange==KeyExchangeEcdheEcdsa || keyExchange==KeyExchangeEcdheRsa);
        }

        /// <summary>
        /// Performs an ordinal substring search for the upper-cased suite name inside names.
        /// Because it is a substring test, a list containing "TLS_RSA_WITH_AES_128_CBC_SHA256" also
        /// matches the suite "TLS_RSA_WITH_AES_128_CBC_SHA". A list written entirely in lower case
        /// matches nothing.
        /// </summary>
        public bool MatchesName(string names) {		// bulkalg
            return names.IndexOf(suiteName.ToUpper(CultureInfo.InvariantCulture), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The masked version is cast to short for the TLS 1.3 check. Version 0x0303 returns
        /// signatureHash, while 0x0301 or 0x0300 return 0.
        /// </summary>
        public int GetSignatureHash(int version) {
            if(version == 0x0303 || ExtensionRegistry.IsTls13Version((short)(version & 0xFFFF))
                || (version & 0xFFFF) == 0xFEFD) {
                return signatureHash;
            } else {
                return 0;
            }
        }

        public int GetMaxVersion() {
            return maxVersion;
        }

        /// <summary>
        /// With recommendedOnly, only the upper-cased form has to be in the recommended list; the
        /// search below passes the name unchanged to EqualsOrdinal. Only registered suites are
        /// searched, so anonymous suite names give -1.
        /// </summary>
        public static int GetIdByName(string name, bool recommendedOnly) {		// name
            if(recommendedOnly && !recommendedSuiteNames.Contains(name.ToUpper(CultureInfo.InvariantCulture))) {
                return -1;
            }

            for(int c = 0; c < registeredSuites.Count; c++) {
                if(StringHelper.EqualsOrdinal(((CipherSuite)registeredSuites[c]).suiteName, name)) {
                    return ((CipherSuite)registeredSuites[c]).suiteId;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds the id list a caller may offer. It starts from the registered suites, or from the
        /// ';'-separated names when no "*" is present. Export suites are then dropped unless
        /// allowed, version limits are applied, and the recommended filter runs if requested. With
        /// "*" the order follows the registry; otherwise it follows the names list.
        /// </summary>
        public static int[] FilterSuites(string names, int maxProtocol, bool allowExport, int minProtocol, bool recommendedOnly) {
            ObjectList temp;
            int j;

            ObjectList suites = new ObjectList();
            for(j = 0; j < registeredSuites.Count; j++) {
                suites.Add(registeredSuites[j]);
            }

            // Without "*", the names list replaces the registry start. Each part must match
            // exactly through FindByName, and unknown or anonymous names are dropped silently. A
            // name listed twice appears twice, and a list of only unknown names gives an empty
            // array.
            if(names.IndexOf("*", StringComparison.Ordinal) == -1) {
                string[] parts = StringHelper.Split(names, ";", true);
                suites = new ObjectList();
                for(int i = 0; i < parts.Length; i++) {
                    CipherSuite named = FindByName(parts[i]);
                    if(named != null) {
                        suites.Add(named);
                    } 
                }
            }
    
            // Copies only the non-export suites into a new list, leaving the earlier list
            // untouched.
            if(!allowExport) {
                temp = suites;
                suites = new ObjectList();
                for(j = 0; j < temp.Count; j++) {
                    CipherSuite candidate = (CipherSuite)temp[j];
                    if(!candidate.IsExportGrade()) {
                        suites.Add(candidate);
                    }
                }
            }

            // Walks backwards so that RemoveAt does not shift entries not yet visited. With
            // maxProtocol 0x0303, for example, the three TLS 1.3 suites (0x0304) are removed and
            // the 0x0301 ECDHE suites stay.
            for(j = suites.Count - 1; j >= 0; j--) {
                CipherSuite versioned = (CipherSuite)suites[j];
                if(versioned.protocolVersion > maxProtocol) {
                    suites.RemoveAt(j);
                } else if(minProtocol == 0x3000 && versioned.protocolVersion < 0x0304) {
                    suites.RemoveAt(j);
                }
            }
            
            // Compares each stored suite name exactly against the recommended list, without
            // upper-casing.
            if(recommendedOnly) {
                for(j = suites.Count - 1; j >= 0; j--) {
                    CipherSuite listed = (CipherSuite)suites[j];
                    if(!recommendedSuiteNames.Contains(listed.suiteName)) {
                        suites.RemoveAt(j);
                    }
                }
            }
             
            // The ids keep the order of the surviving list.
            int[] ids = new int[suites.Count];
            for(int j2 = 0; j2 < ids.Length; j2++) {
                ids[j2] = ((CipherSuite)suites[j2]).suiteId;
            }
            return ids;
        }

        /// <summary>
        /// Looks up the shared template in suitesById, which includes anonymous suites, and returns
        /// a new initialized copy. Each caller thus gets its own cipher, MAC and cached transforms.
        /// A null lookup returns null, and Initialize can throw CryptographicException for an
        /// unsupported cipher.
        /// </summary>
        public static CipherSuite GetSuite(int id, bool preferProvider) {
            CipherSuite suite = (CipherSuite)CollectionHelper.SyncedGet(suitesById, id);
            if(suite != null) {
                return suite.CreateInitialized(preferProvider);
            }
            return null;
        }

        /// <summary>
        /// Chooses from the peer's offered ids. Each id found in suitesById must pass the export,
        /// name and key checks, and candidates keep the offered order. If allowTls13 is set, the
        /// first TLS 1.3 candidate wins; otherwise the first within maxProtocol. The result is the
        /// shared, uninitialized registry instance (or null), so it needs GetSuite or
        /// CreateInitialized before carrying records.
        /// </summary>
        public static CipherSuite SelectSuite(int[] offered, ConnectionContext context, ObjectList curves, string names, bool excludeAnonymous,
            bool allowExport, bool allowTls13, int maxProtocol) {
    
            // A "*" anywhere in names admits every suite; otherwise MatchesName's substring test
            // decides.
            bool anyName = names.IndexOf("*", StringComparison.Ordinal) >= 0;
            ObjectList candidates = new ObjectList();
            int p;
            // Stays -1 when context is null or its key algorithm id is neither 3 nor 4. Only for
            // ids 3 and 4 is a curve read from the certificate.
            int certificateCurve = -1;
            if(context != null && context.GetKeyAlgorithmId() == 3) {
                certificateCurve = CurveRegistry.CurveIdFromIndex(CertificateHelper.GetEcCurveInfo(context).CurveIndex);
            } else if(context != null && context.GetKeyAlgorithmId() == 4) {
                certificateCurve = CurveRegistry.CurveIdFromIndex(CertificateHelper.GetEdCurveInfo(context).CurveIndex);
            }
            bool curveSupported = false;
            bool certificateCurveOffered = false;
            // One pass over the peer's curves sets two flags: whether any curve is a group
            // SuiteRegistry supports, and whether the certificate's curve was offered. A null list
            // leaves both false, which rules out every ECDH suite.
            for(p = 0; curves != null && p < curves.Count; p++) {
                int curve = (int)curves[p];
                if(SuiteRegistry.IsSupportedEcGroup(curve)) {
                    curveSupported = true;
                }
                if(curve == certificateCurve) {
                    certificateCurveOffered = true;
                }
            }

            for(p = 0; p < offered.Length; p++) {
                // Ids with no suite object are skipped. Anonymous suites are reachable here even
                // though they are not registered.
                CipherSuite suite = (CipherSuite)CollectionHelper.SyncedGet(suitesById, offered[p]);
                if(suite != null) {
                    if(allowExport || !suite.IsExportGrade()) {
                        if(anyName || suite.MatchesName(names)) {
                            // Anonymous suites are accepted without a certificate, even when
                            // context is null, unless excludeAnonymous is set. Every other suite
                            // needs a non-null context.
                            if(suite.IsAnonymous() && !excludeAnonymous) {
                                candidates.Add(suite);
                            } else if(context != null) {
                                // With allowTls13, a TLS 1.3 suite is accepted whatever the
                                // certificate's key type. Without it, those suites carry
                                // KeyExchangeNone, match none of the checks below and are dropped.
                                if(allowTls13 && suite.protocolVersion == 0x0304) {
                                    candidates.Add(suite);
                                } else if(context.GetKeyAlgorithmId() == 1 && suite.IsRsaKeyExchange()) {
                                    candidates.Add(suite);
                                } else if(context.GetKeyAlgorithmId() == 2 && suite.IsDhKeyExchange()) {
                                    candidates.Add(suite);
                                } else if(context.GetKeyAlgorithmId() == 3 
                                    || context.GetKeyAlgorithmId() == 4) {
                                    // For ids 3 and 4, an ECDH suite needs some supported offered
                                    // curve. A static ECDH suite additionally needs the
                                    // certificate's curve among the offered ones, while an ECDHE
                                    // suite does not.
                                    if(suite.IsEcdhKeyExchange()) {
                                        if(curveSupported) {
                                            if(!suite.IsEcdhStatic() || certificateCurveOffered) {
                                                candidates.Add(suite);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if(candidates.Count > 0) {
                // The first TLS 1.3 candidate in the peer's order is returned without being
                // compared to maxProtocol.
                if(allowTls13) {
                    for(p = 0; p < candidates.Count; p++) {
                        CipherSuite tls13 = (CipherSuite)candidates[p];
                        if(tls13.protocolVersion == 0x0304) {
                            return tls13;
                        }
                    }
                }
                // Otherwise the first candidate within maxProtocol wins. If the peer lists 0xC02F
                // (version 0x0303) first and maxProtocol is 0x0301, it is passed over for a later
                // 0x0301 or 0x0300 suite.
                for(p = 0; p < candidates.Count; p++) {
                    CipherSuite chosen = (CipherSuite)candidates[p];
                    if(chosen.protocolVersion <= maxProtocol) {
                        return chosen;
                    }
                }
            }
            return null;
        }
    
        public override string ToString() {
             return suiteName + " (0x" + StringHelper._kuB(suiteId, 2, false) + ")";
        }
    
        /// <summary>
        /// Rebuilds the suite from its specification fields; keyLength * 8 restores the bit count,
        /// so 32 becomes 256. Keys, the cipher, the MAC and the cached transforms are not carried
        /// over; Initialize creates fresh ones.
        /// </summary>
        public CipherSuite CreateInitialized(bool preferProvider) {
            CipherSuite copy = new CipherSuite(suiteName, suiteId, keyExchange, hashId, cipherName, keyLength * 8, signatureHash, maxVersion, protocolVersion);
            copy.Initialize(preferProvider);
            return copy;
        }

        /// <summary>
        /// Delegates to CreateHmac, so every call returns a new, unkeyed HMAC for this suite's
        /// hashId.
        /// </summary>
        public KeyedHashAlgorithm CreateMac() {
            return CreateHmac(hashId);
        }

        /// <summary>
        /// Each call yields a new object, and Prf and ComputeHmac rely on that to key a fresh
        /// instance each time. For ids that GetHmacName cannot name, the check returns before
        /// CryptoFactory is called.
        /// </summary>
        private static KeyedHashAlgorithm CreateHmac(int hash) {
            string hmacName = GetHmacName(hash);
            if(StringHelper._c7c(hmacName)) {
                return null;
            }
            return CreateHmacByName(hmacName);
        }
    
        /// <summary>
        /// In FIPS mode, as PlatformInfo reports it, the FIPS variant is tried first. An exception
        /// from that attempt, or from the mode check itself, is swallowed and the default factory
        /// call below runs. Outside FIPS mode only the default call runs.
        /// </summary>
        private static KeyedHashAlgorithm CreateHmacByName(string name) {
            try {
                if(PlatformInfo.IsFipsMode()) {
                    return CryptoFactory.CreateKeyedHashForVariant(name, true);
                }
            } catch {
                //Do nothing
            }
            return CryptoFactory.CreateKeyedHashAlgorithm(name);
        }
    
        /// <summary>
        /// With preferProvider, provider-based creation is tried first, and an exception or a null
        /// result falls through to the default factory. A null from both paths reaches Initialize,
        /// which throws.
        /// </summary>
        private static SymmetricAlgorithm CreateCipherAlgorithm(string name, bool preferProvider) {
            SymmetricAlgorithm algorithm = null;
            if(preferProvider) {
                try {
                    algorithm = CryptoFactory.CreateSymmetricAlgorithmWithProvider(name, 2);
                } catch (Exception) {
                    //Do nothing - fall through to the default creation below
                }
            }
            if(algorithm == null) {
                algorithm = CryptoFactory.CreateSymmetricAlgorithm(name);
            }
            return algorithm;
        }

        /// <summary>
        /// Compares registered suites in registry order with case-sensitive String.Equals.
        /// Anonymous suites are not found, and a null name throws at the Equals call.
        /// </summary>
        private static CipherSuite FindByName(string name) {
            for(int p = 0; p < registeredSuites.Count; p++) {
                CipherSuite suite = (CipherSuite)registeredSuites[p];
                if(name.Equals(suite.suiteName)) {
                    return suite;
                }
            }
            return null;
        }

        /// <summary>
        /// Keys a fresh HMAC per call, so it never touches any suite's own mac or mac key.
        /// </summary>
        public static byte[] ComputeHmac(int hash, byte[] key, byte[] data) {
            KeyedHashAlgorithm hmac = CreateHmac(hash);
            CryptoFactory.SetKeyedHashKey(hmac, key);
            return hmac.ComputeHash(data);
        }
        
        // take the prf function
        public static byte[] Prf(int hash, byte[] secret, byte[] seed, int length) {
            // Expands secret into length bytes by chained HMACs: block i is HMAC(secret, previous
            // block, seed, byte i), starting from an empty previous block, the same chaining as
            // HKDF-Expand. With hash 3 (32 bytes) and length 42, two blocks give 64 bytes and the
            // first 42 are returned.
            try {
                KeyedHashAlgorithm hmac = CreateHmac(hash);
                // rounds is only an upper bound on iterations, because the break below ends the
                // loop once enough bytes exist. A length of 0 or less is replaced by the hash
                // size, so a SHA256 request for 0 returns 32 bytes.
                int rounds = length;
                if(CryptoFactory.GetHashSize(hmac)/8 > rounds) {
                    rounds = CryptoFactory.GetHashSize(hmac)/8;
                }
                if(length <= 0) {
                    length = rounds;
                }
                ByteBuffer output = new ByteBuffer();
                byte[] previous = new byte[0];
                for(int i = 1; i <= rounds; i++) {
                    // A new HMAC is created and keyed for each block, so the only state carried
                    // between blocks is the previous output placed in the input.
                    hmac = CreateHmac(hash);
                    CryptoFactory.SetKeyedHashKey(hmac, secret);
                    ByteBuffer input = new ByteBuffer(previous);
                    input.Write(seed);
                    // The counter is masked to one byte, so it runs from 1 and its values repeat
                    // after block 255, which is past 8160 bytes of output for a 32-byte hash.
                    input.AddByte((byte)(i & 0xFF));
                    byte[] block = hmac.ComputeHash( input._su());
                    output.Write(block);
                    if(output.GetLength() >= length) {
                        break;
                    }
                    previous = block;
                } // end for
                // The last block is cut so the result is exactly length bytes.
                return output.Slice(0, length);
            } catch(Exception e1) {
                // Any exception raised during the expansion reaches the caller wrapped in
                // TlsException.
                throw new TlsException(e1);
            }
        }

        /// <summary>
        /// Writes, in order, the output length in two bytes, one byte for the prefix-plus-label
        /// length, the prefix, the label, one byte for the context length, and the context. A
        /// 6-byte prefix, 3-byte label and 32-byte context give 2 + 1 + 9 + 1 + 32 = 45 bytes. The
        /// one-byte fields only hold lengths below 256.
        /// </summary>
        public static byte[] EncodePrfSeed(byte[] label, int length, byte[] context, byte[] prefix) {
            ByteWriter writer = new ByteWriter();
            writer.WriteUInt16(length);
            writer.WriteUInt8(prefix.Length + label.Length);
            writer.WriteBytes(prefix);
            writer.WriteBytes(label);
            writer.WriteUInt8(context.Length);
            writer.WriteBytes(context);
            return writer.ToArray();
        }

        public static byte[] ExpandKeyBlock(int hash, byte[] secret, byte[] label, byte[] context, int length,
            byte[] prefix) {

            // The requested length goes into the seed and also bounds the output, so the same
            // label and context with different lengths yield different outputs rather than
            // prefixes of one another.
            byte[] seed = EncodePrfSeed(label, length, context, prefix);
            return Prf(hash, secret, seed, length);
        }

        public static byte[] ComputeFinishedHash(int hash, byte[] secret, byte[] label, byte[] context,
            byte[] prefix) {

            // The output length is the HMAC size in bytes, read from a throwaway HMAC: 32 for hash
            // id 3 and 48 for hash id 4.
            return ExpandKeyBlock(hash, secret, label, context, CryptoFactory.GetHashSize(CreateHmac(hash))/8, prefix);
        }

        /// <summary>
        /// Checks two ranges and skips the 0xC01A–0xC022 ids between them. For example, 0xC02F
        /// gives true, while 0xC01D and 0xC033 give false.
        /// </summary>
        public static bool IsEcdhSuiteId(int id) {
            return (id >= 0xC001 && id <= 0xC019)
                || (id >= 0xC023 && id <= 0xC032);
        }

        /// <summary>
        /// Returns true at the first ECDH id it finds. An empty array gives false.
        /// </summary>
        public static bool ContainsEcdhSuite(int[] ids) {
            for(int i=0; i<ids.Length; i++) {
                if(IsEcdhSuiteId(ids[i])) {
                    return true;
                }
            }
            return false;
        }
    }
}
