/*
 * Holds one connection profile's settings as keyed values in the ProfileBase store, and exposes
 * each key as a typed property that reads and writes it through GetString, GetInt, GetLong,
 * GetBool and SetValue. The constructor seeds defaults chosen by protocol. MatchesProfile compares
 * two profiles field by field: first the common settings, then the remote root, then the group for
 * the shared protocol. Clone rebuilds a profile for the same protocol before copying values over
 * it. Several properties map to one stored key, so writing one changes the other. Small helpers
 * derive an endpoint, host or label from the protocol.
 */
using System;

namespace Certificates {
    /// <summary>
    /// Instance state is the Status field plus what ProfileBase holds, since every property here
    /// goes through the base class store.
    /// </summary>
    [Serializable]
    public class SessionProfile : ProfileBase {
        /// <summary>
        /// A plain field, not written through SetValue and not compared by MatchesProfile.
        /// </summary>
        public int Status;

        /// <summary>
        /// Only SFTP, CALLBACK, S3 and AES have a branch here. For any other protocol, such as
        /// CLOUD, the constructor never assigns Protocol and writes only the shared defaults.
        /// </summary>
        public SessionProfile(ProtocolType2 protocol) {
            // CertStoreType 99 and CertSubject "*" equal what those getters return for a missing
            // key, so writing them stores the keys explicitly without changing what a reader sees.
            CacheInfoValidityTime = 30;
            CertStoreType = 99;
            CertSubject = "*";
            // Goes through the MountPoint setter, which always writes DriveLetter and writes
            // MountPoint only if that key already holds text.
            MountPoint = "Last available";
            if (protocol == ProtocolType2.SFTP) {
                // Same as the Port getter's fallback for a missing key, now stored explicitly.
                Port = 22;
                RemoteRoot = "/";
                OpenRemoteFolder = true;
                OpenSpecifiedFolder = ".";
                Enabled = true;
                Shared = true;
                QueryAvailableSpace = true;
                Protocol = ProtocolType2.SFTP;
                // RemoteRootType 1 makes MatchesProfile skip the RemoteRoot comparison for these
                // profiles while it stays 1.
                RemoteRootType = 1;
                SshKeepAliveInterval = -1;
                SshKeepAliveCountMax = -1;
                KeyRenegotiationThreshold = -1L;
                CacheEnable = true;
                // GetDefaultValue returns empty text, so the SFTP cache directory starts empty.
                CacheDirectory = GetDefaultValue();
                CacheEnabledForRead = true;
                CacheFileUploadDelay = 5;
                // These Cache* setters write the same keys the S3Cache* properties use, so reading
                // this profile through the S3 names shows these numbers.
                CacheFileUploadDelayThreshold = 1048576;
                CacheConcurrentUploadFilesMax = 4;
                CacheConcurrentUploadThreadsPerFile = 4;
                CacheConcurrentDownloadFilesMax = 4;
                CacheConcurrentDownloadThreadsPerFile = 4;
                CacheFileDeleteDelay = 5;
                CachePreDownloadSmallFileCount = 4;
                CachePreDownloadSmallFileSizeLimit = 1048576;
                CacheMaxUploadRetries = 3;
                EnableReadConflictDetection = true;
                EnableWriteConflictDetection = true;
            }
            else if (protocol == ProtocolType2.CALLBACK) {
                RemoteRoot = "/";
                OpenRemoteFolder = true;
                OpenSpecifiedFolder = ".";
                Enabled = true;
                Shared = true;
                QueryAvailableSpace = true;
                Protocol = ProtocolType2.CALLBACK;
            }
            else if (protocol == ProtocolType2.S3) {
                // The RemoteRoot setter prefixes a slash, so assigning "" stores "/". The AES
                // branch behaves the same way.
                RemoteRoot = "";
                OpenSpecifiedFolder = "/";
                OpenRemoteFolder = true;
                Enabled = true;
                Shared = true;
                QueryAvailableSpace = true;
                UseSsl = true;
                UseVirtualHosting = true;
                Region = "";
                Provider = "Amazon S3";
                SignatureVersion = "";
                // The S3Cache* setters write the same keys as the SFTP branch's Cache* setters, so
                // an S3 profile reads 8 upload and download files and threads through either set
                // of names, where SFTP gets 4.
                S3CacheEnabledForRead = true;
                S3CacheFileUploadDelay = 5;
                S3CacheFileUploadDelayThreshold = 1048576;
                S3CacheConcurrentUploadFilesMax = 8;
                S3CacheConcurrentUploadThreadsPerFile = 8;
                S3CacheConcurrentDownloadFilesMax = 8;
                S3CacheConcurrentDownloadThreadsPerFile = 8;
                S3CacheFileDeleteDelay = 5;
                S3CachePreDownloadSmallFileCount = 4;
                S3CachePreDownloadSmallFileSizeLimit = 1048576;
                CacheLargeFileSizeMinimum = 5;
                S3CacheMaxUploadRetries = 3;
                EnableReadConflictDetection = true;
                EnableWriteConflictDetection = true;
                FragmentSize = 5242880;
                UseTransferAcceleration = false;
                AdfsAuthScheme = 5;
                ImdsSessionDuration = 21600;
                ImdsVersion = 2;
                UseLegacyListObjectsApi = false;
                Protocol = ProtocolType2.S3;
            }
            else if (protocol == ProtocolType2.AES) {
                // RemoteRootType 2 keeps RemoteRoot in MatchesProfile's comparison, unlike the
                // SFTP value 1.
                RemoteRootType = 2;
                RemoteRoot = "";
                OpenSpecifiedFolder = "/";
                // AES is the only branch that sets OpenRemoteFolder false.
                OpenRemoteFolder = false;
                Enabled = true;
                Shared = false;
                QueryAvailableSpace = true;
                AesObscureFilename = 0;
                Protocol = ProtocolType2.AES;
            }
            // Runs after every branch, so each new profile starts with Shared false, replacing the
            // true set in the SFTP, CALLBACK and S3 branches.
            Shared = false;
        }

        /// <summary>
        /// Returns true only when both profiles agree on the common settings, on RemoteRoot unless
        /// RemoteRootType is 1, and on the group of settings for their protocol. String checks use
        /// C#'s ordinal, case-sensitive !=, and a null other throws NullReferenceException at the
        /// first member access. Index, Status and UseFipsCompliantApi are never compared.
        /// </summary>
        public bool MatchesProfile(SessionProfile other) {
            // Protocol is checked first, so past this test both profiles share a protocol, and the
            // branches below test other.Protocol to pick the group for both.
            if (Protocol != other.Protocol || Name != other.Name || MountPoint != other.MountPoint
                || AuthType != other.AuthType || Username != other.Username || Password != other.Password
                || RemoteRootType != other.RemoteRootType || CertStoreType != other.CertStoreType
                || CertStore != other.CertStore || CertStorePassword != other.CertStorePassword
                || CertSubject != other.CertSubject || OpenSpecifiedFolder != other.OpenSpecifiedFolder
                || OpenRemoteFolder != other.OpenRemoteFolder || ReadOnly != other.ReadOnly
                || Enabled != other.Enabled || Shared != other.Shared || DriveType != other.DriveType
                || UseIPv6 != other.UseIPv6 || QueryAvailableSpace != other.QueryAvailableSpace
                || CaseSensitiveNames != other.CaseSensitiveNames
                || CacheInfoValidityTime != other.CacheInfoValidityTime || Charset != other.Charset
                || ProxyType != other.ProxyType || ProxyHost != other.ProxyHost || ProxyPort != other.ProxyPort
                || ProxyUsername != other.ProxyUsername || ProxyPassword != other.ProxyPassword
                || PromptForProxyPassword != other.PromptForProxyPassword || AutoFixCase != other.AutoFixCase) {
                // A single mismatch among the common settings ends the check before the root or
                // any protocol group is examined.
                return false;
            }
            // RemoteRootType is already known to be equal here. For any value but 1, roots compare
            // case-insensitively after a trailing slash is added: "/Data" and "/data/" become
            // "/Data/" and "/data/" and match, while "/data" and "/data2" do not.
            if (RemoteRootType != 1) {
                string ownRoot = RemoteRoot.EndsWith("/") ? RemoteRoot : RemoteRoot + "/";
                string otherRoot = other.RemoteRoot.EndsWith("/") ? other.RemoteRoot : other.RemoteRoot + "/";
                if (string.Compare(ownRoot, otherRoot, true) != 0) {
                    return false;
                }
            }
            // The SFTP group covers host, port, security key, SSH algorithm and Cache* settings.
            // Host and Port take part only here, so non-SFTP profiles with different hosts can
            // still match.
            if (other.Protocol == ProtocolType2.SFTP) {
                if (Host != other.Host || Port != other.Port
                    || SecurityKeyPkcs11LibPath != other.SecurityKeyPkcs11LibPath
                    || SecurityKeyName != other.SecurityKeyName || SecurityKeyPin != other.SecurityKeyPin
                    || SecurityKeySavePin != other.SecurityKeySavePin || SignedSshCert != other.SignedSshCert
                    || SecurityKeyAccount != other.SecurityKeyAccount
                    || ConfirmPermissions != other.ConfirmPermissions || ForceRename != other.ForceRename
                    || UseSingleChannel != other.UseSingleChannel || ServerProfile != other.ServerProfile
                    || SshEncryptionAlgorithms != other.SshEncryptionAlgorithms
                    || SshMacAlgorithms != other.SshMacAlgorithms
                    || SshKeyExchangeAlgorithms != other.SshKeyExchangeAlgorithms
                    || SshKeepAliveInterval != other.SshKeepAliveInterval
                    || SshKeepAliveCountMax != other.SshKeepAliveCountMax
                    || SshPubKeyAuthSigAlgorithms != other.SshPubKeyAuthSigAlgorithms
                    || KeyRenegotiationThreshold != other.KeyRenegotiationThreshold
                    || DefaultFilePermissions != other.DefaultFilePermissions
                    || DefaultFolderPermissions != other.DefaultFolderPermissions
                    || SftpServerExec != other.SftpServerExec || CacheEnable != other.CacheEnable
                    || CacheDirectory != other.CacheDirectory || CacheEnabledForRead != other.CacheEnabledForRead
                    || CacheFileUploadDelay != other.CacheFileUploadDelay
                    || CacheMaxUploadRetries != other.CacheMaxUploadRetries
                    || CacheConcurrentUploadFilesMax != other.CacheConcurrentUploadFilesMax
                    || CacheConcurrentDownloadFilesMax != other.CacheConcurrentDownloadFilesMax
                    || CacheFileUploadDelayThreshold != other.CacheFileUploadDelayThreshold
                    || CacheConcurrentUploadThreadsPerFile != other.CacheConcurrentUploadThreadsPerFile
                    || CacheConcurrentDownloadThreadsPerFile != other.CacheConcurrentDownloadThreadsPerFile
                    || CacheFileDeleteDelay != other.CacheFileDeleteDelay
                    || CachePreDownloadSmallFileCount != other.CachePreDownloadSmallFileCount
                    || CachePreDownloadSmallFileSizeLimit != other.CachePreDownloadSmallFileSizeLimit
                    || CacheOnlyFiles != other.CacheOnlyFiles || UseStrictKeyExchange != other.UseStrictKeyExchange) {
                    return false;
                }
            }
            else if (other.Protocol == ProtocolType2.CALLBACK) {
                // Two CALLBACK profiles match when, beyond the common fields, their HDFS URL and
                // authorization text are identical.
                if (HdfsUrl != other.HdfsUrl || HdfsAuthorization != other.HdfsAuthorization) {
                    return false;
                }
            }
            else if (other.Protocol == ProtocolType2.S3) {
                // Besides the S3 settings, this group covers both conflict-detection flags and
                // FragmentSize. Its S3Cache* checks read the same keys the SFTP group reads as
                // Cache*. Provider is compared as text here, while the CLOUD branch compares the
                // same key as an int.
                if (UseSsl != other.UseSsl || UseVirtualHosting != other.UseVirtualHosting || Url != other.Url
                    || AccessKey != other.AccessKey || SecretKey != other.SecretKey || Region != other.Region
                    || Provider != other.Provider || UseAwsProfile != other.UseAwsProfile
                    || AwsProfile != other.AwsProfile || AwsProfileDir != other.AwsProfileDir
                    || UseEc2RoleCredentials != other.UseEc2RoleCredentials
                    || UseEcsInternalEndpoint != other.UseEcsInternalEndpoint
                    || UseAnonymousAuthentication != other.UseAnonymousAuthentication
                    || ImdsVersion != other.ImdsVersion || ImdsSessionDuration != other.ImdsSessionDuration
                    || UseServerSideEncryption != other.UseServerSideEncryption
                    || ObjectNamespace != other.ObjectNamespace || AccountId != other.AccountId
                    || ObjectLockEnabled != other.ObjectLockEnabled || SignatureVersion != other.SignatureVersion
                    || CacheDir != other.CacheDir || S3CacheFileUploadDelay != other.S3CacheFileUploadDelay
                    || S3CacheMaxUploadRetries != other.S3CacheMaxUploadRetries
                    || S3CacheEnabledForRead != other.S3CacheEnabledForRead
                    || EnableWriteConflictDetection != other.EnableWriteConflictDetection
                    || EnableReadConflictDetection != other.EnableReadConflictDetection
                    || S3CacheFileUploadDelayThreshold != other.S3CacheFileUploadDelayThreshold
                    || S3CacheConcurrentUploadFilesMax != other.S3CacheConcurrentUploadFilesMax
                    || S3CacheConcurrentDownloadFilesMax != other.S3CacheConcurrentDownloadFilesMax
                    || S3CacheConcurrentUploadThreadsPerFile != other.S3CacheConcurrentUploadThreadsPerFile
                    || S3CacheConcurrentDownloadThreadsPerFile != other.S3CacheConcurrentDownloadThreadsPerFile
                    || S3CacheFileDeleteDelay != other.S3CacheFileDeleteDelay
                    || S3CachePreDownloadSmallFileCount != other.S3CachePreDownloadSmallFileCount
                    || S3CachePreDownloadSmallFileSizeLimit != other.S3CachePreDownloadSmallFileSizeLimit
                    || CacheLargeFileSizeMinimum != other.CacheLargeFileSizeMinimum
                    || S3CacheOnlyFiles != other.S3CacheOnlyFiles || FragmentSize != other.FragmentSize
                    || UseLegacyListObjectsApi != other.UseLegacyListObjectsApi
                    || UseTransferAcceleration != other.UseTransferAcceleration
                    || AdfsStsEndpoint != other.AdfsStsEndpoint || AdfsRelyingParty != other.AdfsRelyingParty
                    || AdfsAuthScheme != other.AdfsAuthScheme || AdfsUser != other.AdfsUser
                    || AdfsPassword != other.AdfsPassword || AssumeRoleArn != other.AssumeRoleArn
                    || AssumeRolePrincipalArn != other.AssumeRolePrincipalArn
                    || AssumeRoleDuration != other.AssumeRoleDuration) {
                    return false;
                }
            }
            else if (other.Protocol == ProtocolType2.AES) {
                // AES profiles differ if the salt, verifier or master key text differs, even when
                // the location is the same.
                if (AesLocation != other.AesLocation || AesObscureFilename != other.AesObscureFilename
                    || AesPasswordVerifier != other.AesPasswordVerifier || AesSalt != other.AesSalt
                    || AesMasterKey != other.AesMasterKey) {
                    return false;
                }
            }
            else if (other.Protocol == ProtocolType2.CLOUD && ProviderKind != other.ProviderKind) {
                // CLOUD profiles need only a matching ProviderKind beyond the common fields and
                // root.
                return false;
            }
            // Reached when every check that applies has passed. A protocol with no group of its
            // own matches on the common settings and root alone.
            return true;
        }

        /// <summary>
        /// Builds through the constructor for the same protocol, so that protocol's defaults are
        /// written first, then CopyFrom from the base class brings this profile's values across.
        /// </summary>
        public override object Clone() {
            SessionProfile copy = new SessionProfile(Protocol);
            copy.CopyFrom(this);
            return copy;
        }

        public ProtocolType2 Protocol {
            // Stored as an int and cast back, so a stored number that names no ProtocolType2
            // member still casts without error.
            get { return (ProtocolType2)GetInt("Protocol"); }
            set { SetValue("Protocol", (int)value); }
        }

        public string Name {
            get { return GetString("Name"); }
            set { SetValue("Name", value); }
        }

        /// <summary>
        /// Reads "MountPoint" first and writes "DriveLetter", and also "MountPoint" when that key
        /// holds text, so the property returns the value last set.
        /// </summary>
        public string MountPoint {
            // An empty MountPoint falls back to DriveLetter. For example, MountPoint "" with
            // DriveLetter "Z:" reads as "Z:".
            get {
                string mountPoint = GetString("MountPoint");
                if (mountPoint.Length > 0) {
                    return mountPoint;
                }
                return GetString("DriveLetter");
            }
            set {
                // A profile whose MountPoint key is empty keeps writing only DriveLetter, and the
                // getter finds it there.
                SetValue("DriveLetter", value);
                if (GetString("MountPoint").Length > 0) SetValue("MountPoint", value);
            }
        }

        public string Host {
            get { return GetString("Host"); }
            set { SetValue("Host", value); }
        }

        public int Port {
            get {
                // A missing key reads as 22 for every protocol, not just SFTP, until Port is set.
                if (!HasValue("Port")) {
                    return 22;
                }
                return GetInt("Port");
            }
            set { SetValue("Port", value); }
        }

        public int AuthType {
            get { return GetInt("AuthType"); }
            set { SetValue("AuthType", value); }
        }

        public string Username {
            get { return GetString("Username"); }
            set { SetValue("Username", value); }
        }

        public string Password {
            get { return GetString("Password"); }
            set { SetValue("Password", value); }
        }

        public string SecurityKeyAccount {
            get { return GetString("SecurityKeyAccount"); }
            set { SetValue("SecurityKeyAccount", value); }
        }

        /// <summary>
        /// Decides in MatchesProfile whether RemoteRoot takes part; the value 1 skips that
        /// comparison.
        /// </summary>
        public int RemoteRootType {
            get { return GetInt("RemoteRootType"); }
            set { SetValue("RemoteRootType", value); }
        }

        public string RemoteRoot {
            get { return GetString("RemoteRoot"); }
            set {
                // Forces a leading slash: "data" is stored as "/data", "" as "/", and "/data"
                // unchanged. A null value throws at StartsWith.
                if (!value.StartsWith("/")) {
                    value = "/" + value;
                }
                SetValue("RemoteRoot", value);
            }
        }

        public int CertStoreType {
            get {
                // A missing key reads as 99, the same value the constructor stores.
                if (!HasValue("CertStoreType")) {
                    return 99;
                }
                return GetInt("CertStoreType");
            }
            set { SetValue("CertStoreType", value); }
        }

        public string CertStore {
            get { return GetString("CertStore"); }
            set { SetValue("CertStore", value); }
        }

        public string CertStorePassword {
            get { return GetString("CertStorePassword"); }
            set { SetValue("CertStorePassword", value); }
        }

        public string CertSubject {
            get {
                // A missing key reads as "*", matching the constructor default.
                if (!HasValue("CertSubject")) {
                    return "*";
                }
                return GetString("CertSubject");
            }
            set { SetValue("CertSubject", value); }
        }

        public string SecurityKeyPkcs11LibPath {
            // The stored key spells PKCS11 in capitals, and the PIN properties below use "PIN".
            // Code that uses the key text directly must match these spellings, not the property
            // names.
            get { return GetString("SecurityKeyPKCS11LibPath"); }
            set { SetValue("SecurityKeyPKCS11LibPath", value); }
        }

        public string SecurityKeyName {
            get { return GetString("SecurityKeyName"); }
            set { SetValue("SecurityKeyName", value); }
        }

        public string SecurityKeyPin {
            get { return GetString("SecurityKeyPIN"); }
            set { SetValue("SecurityKeyPIN", value); }
        }

        public bool SecurityKeySavePin {
            get { return GetBool("SecurityKeySavePIN"); }
            set { SetValue("SecurityKeySavePIN", value); }
        }

        public string OpenSpecifiedFolder {
            get { return GetString("OpenSpecifiedFolder"); }
            set { SetValue("OpenSpecifiedFolder", value); }
        }

        public bool OpenRemoteFolder {
            get { return GetBool("OpenRemoteFolder"); }
            set { SetValue("OpenRemoteFolder", value); }
        }

        public bool ReadOnly {
            get { return GetBool("ReadOnly"); }
            set { SetValue("ReadOnly", value); }
        }

        public bool Enabled {
            get {
                // Tests Values.ContainsKey rather than HasValue. Only an absent key reads as true;
                // a stored false stays false.
                if (!Values.ContainsKey("Enabled")) {
                    return true;
                }
                return GetBool("Enabled");
            }
            set { SetValue("Enabled", value); }
        }

        public bool Shared {
            get { return GetBool("Shared"); }
            set { SetValue("Shared", value); }
        }

        public int DriveType {
            get { return GetInt("DriveType"); }
            set { SetValue("DriveType", value); }
        }

        public int UseIPv6 {
            get { return GetInt("UseIPv6"); }
            set { SetValue("UseIPv6", value); }
        }

        /// <summary>
        /// Not compared by MatchesProfile, so profiles that differ only in Index still match.
        /// </summary>
        public int Index {
            get { return GetInt("Index"); }
            set { SetValue("Index", value); }
        }

        public bool QueryAvailableSpace {
            get { return GetBool("QueryAvailableSpace"); }
            set { SetValue("QueryAvailableSpace", value); }
        }

        public string SignedSshCert {
            get { return GetString("SignedSSHCert"); }
            set { SetValue("SignedSSHCert", value); }
        }

        public bool ConfirmPermissions {
            get { return GetBool("ConfirmPermissions"); }
            set { SetValue("ConfirmPermissions", value); }
        }

        public bool CaseSensitiveNames {
            get { return GetBool("CaseSensitiveNames"); }
            set { SetValue("CaseSensitiveNames", value); }
        }

        public bool ForceRename {
            get { return GetBool("ForceRename"); }
            set { SetValue("ForceRename", value); }
        }

        public int CacheInfoValidityTime {
            get { return GetInt("CacheInfoValidityTime"); }
            set { SetValue("CacheInfoValidityTime", value); }
        }

        public bool UseSingleChannel {
            get { return GetBool("UseSingleChannel"); }
            set { SetValue("UseSingleChannel", value); }
        }

        public string ServerProfile {
            get { return GetString("ServerProfile"); }
            set { SetValue("ServerProfile", value); }
        }

        public string Charset {
            get { return GetString("Charset"); }
            set { SetValue("Charset", value); }
        }

        public bool IsMoveItServer() {
            // An exact, case-sensitive comparison with a fixed lower-case name, so differently
            // cased text gives false.
            return ServerProfile.Equals("moveit");
        }

        public string ProxyUsername {
            get { return GetString("ProxyUsername"); }
            set { SetValue("ProxyUsername", value); }
        }

        public string ProxyHost {
            get { return GetString("ProxyHost"); }
            set { SetValue("ProxyHost", value); }
        }

        public string ProxyPassword {
            get { return GetString("ProxyPassword"); }
            set { SetValue("ProxyPassword", value); }
        }

        public int ProxyPort {
            get { return GetInt("ProxyPort"); }
            set { SetValue("ProxyPort", value); }
        }

        public int ProxyType {
            get { return GetInt("ProxyType"); }
            set { SetValue("ProxyType", value); }
        }

        public bool PromptForProxyPassword {
            get { return GetBool("PromptForProxyPassword"); }
            set { SetValue("PromptForProxyPassword", value); }
        }

        public bool AutoFixCase {
            get { return GetBool("AutoFixCase"); }
            set { SetValue("AutoFixCase", value); }
        }

        public string SshEncryptionAlgorithms {
            get { return GetString("SSHEncryptionAlgorithms"); }
            set { SetValue("SSHEncryptionAlgorithms", value); }
        }

        public string SshMacAlgorithms {
            get { return GetString("SSHMacAlgorithms"); }
            set { SetValue("SSHMacAlgorithms", value); }
        }

        public string SshKeyExchangeAlgorithms {
            get { return GetString("SSHKeyExchangeAlgorithms"); }
            set { SetValue("SSHKeyExchangeAlgorithms", value); }
        }

        public string SshPubKeyAuthSigAlgorithms {
            get { return GetString("SSHPubKeyAuthSigAlgorithms"); }
            set { SetValue("SSHPubKeyAuthSigAlgorithms", value); }
        }

        public int SshKeepAliveInterval {
            get { return GetInt("SSHKeepAliveInterval"); }
            set { SetValue("SSHKeepAliveInterval", value); }
        }

        public int SshKeepAliveCountMax {
            get { return GetInt("SSHKeepAliveCountMax"); }
            set { SetValue("SSHKeepAliveCountMax", value); }
        }

        public long KeyRenegotiationThreshold {
            // Read with GetLong, as the constructor writes the long literal -1L.
            get { return GetLong("KeyRenegotiationThreshold"); }
            set { SetValue("KeyRenegotiationThreshold", value); }
        }

        public string DefaultFilePermissions {
            get { return GetString("DefaultFilePermissions"); }
            set { SetValue("DefaultFilePermissions", value); }
        }

        public string DefaultFolderPermissions {
            get { return GetString("DefaultFolderPermissions"); }
            set { SetValue("DefaultFolderPermissions", value); }
        }

        public string SftpServerExec {
            get { return GetString("SftpServerExec"); }
            set { SetValue("SftpServerExec", value); }
        }

        /// <summary>
        /// Left out of MatchesProfile, so profiles that differ only in this flag still match.
        /// </summary>
        public bool UseFipsCompliantApi {
            get { return GetBool("UseFIPSCompliantAPI"); }
            set { SetValue("UseFIPSCompliantAPI", value); }
        }

        public bool CacheEnable {
            get { return GetBool("CacheEnable"); }
            set { SetValue("CacheEnable", value); }
        }

        public string CacheDirectory {
            get { return GetString("CacheDirectory"); }
            set { SetValue("CacheDirectory", value); }
        }

        public int CacheConcurrentUploadFilesMax {
            get { return GetInt("CacheConcurrentUploadFilesMax"); }
            set { SetValue("CacheConcurrentUploadFilesMax", value); }
        }

        public int CacheConcurrentDownloadFilesMax {
            get { return GetInt("CacheConcurrentDownloadFilesMax"); }
            set { SetValue("CacheConcurrentDownloadFilesMax", value); }
        }

        public bool CacheEnabledForRead {
            // Stored under the key "CacheEnbledForRead" as spelled, the same key
            // S3CacheEnabledForRead uses, so the two properties always read the same value.
            get { return GetBool("CacheEnbledForRead"); }
            set { SetValue("CacheEnbledForRead", value); }
        }

        public int CacheFileUploadDelay {
            get { return GetInt("CacheFileUploadDelay"); }
            set { SetValue("CacheFileUploadDelay", value); }
        }

        public int CacheMaxUploadRetries {
            get { return GetInt("CacheMaxUploadRetries"); }
            set { SetValue("CacheMaxUploadRetries", value); }
        }

        public int CacheFileUploadDelayThreshold {
            get { return GetInt("CacheFileUploadDelayThreshold"); }
            set { SetValue("CacheFileUploadDelayThreshold", value); }
        }

        public int CacheConcurrentUploadThreadsPerFile {
            get { return GetInt("CacheConcurrentUploadThreadsPerFile"); }
            set { SetValue("CacheConcurrentUploadThreadsPerFile", value); }
        }

        public int CacheConcurrentDownloadThreadsPerFile {
            get { return GetInt("CacheConcurrentDownloadThreadsPerFile"); }
            set { SetValue("CacheConcurrentDownloadThreadsPerFile", value); }
        }

        public int CacheFileDeleteDelay {
            get { return GetInt("CacheFileDeleteDelay"); }
            set { SetValue("CacheFileDeleteDelay", value); }
        }

        public int CachePreDownloadSmallFileCount {
            get { return GetInt("CachePreDownloadSmallFileCount"); }
            set { SetValue("CachePreDownloadSmallFileCount", value); }
        }

        public int CachePreDownloadSmallFileSizeLimit {
            get { return GetInt("CachePreDownloadSmallFileSizeLimit"); }
            set { SetValue("CachePreDownloadSmallFileSizeLimit", value); }
        }

        public string CacheOnlyFiles {
            get { return GetString("CacheOnlyFiles"); }
            set { SetValue("CacheOnlyFiles", value); }
        }

        /// <summary>
        /// An int rather than a bool, compared as an int in the SFTP group.
        /// </summary>
        public int UseStrictKeyExchange {
            get { return GetInt("UseStrictKeyExchange"); }
            set { SetValue("UseStrictKeyExchange", value); }
        }

        public string HdfsUrl {
            get { return GetString("HDFS_URL"); }
            set { SetValue("HDFS_URL", value); }
        }

        public string HdfsAuthorization {
            get { return GetString("HDFS_Authorization"); }
            set { SetValue("HDFS_Authorization", value); }
        }

        public bool UseSsl {
            get { return GetBool("UseSSL"); }
            set { SetValue("UseSSL", value); }
        }

        public bool UseVirtualHosting {
            get { return GetBool("UseVirtualHosting"); }
            set { SetValue("UseVirtualHosting", value); }
        }

        public string Url {
            get { return GetString("URL"); }
            set { SetValue("URL", value); }
        }

        public string AccessKey {
            get { return GetString("AccessKey"); }
            set { SetValue("AccessKey", value); }
        }

        public string SecretKey {
            get { return GetString("SecretKey"); }
            set { SetValue("SecretKey", value); }
        }

        public string Region {
            get { return GetString("Region"); }
            set { SetValue("Region", value); }
        }

        public string Provider {
            // Shares the "Provider" key with ProviderKind, which reads it as an int. The S3 branch
            // stores provider text here.
            get { return GetString("Provider"); }
            set { SetValue("Provider", value); }
        }

        public string ObjectNamespace {
            // Stored under "Namespace", not under the property name.
            get { return GetString("Namespace"); }
            set { SetValue("Namespace", value); }
        }

        public string AccountId {
            get { return GetString("AccountID"); }
            set { SetValue("AccountID", value); }
        }

        public bool ObjectLockEnabled {
            get { return GetBool("ObjectLockEnabled"); }
            set { SetValue("ObjectLockEnabled", value); }
        }

        public string SignatureVersion {
            get { return GetString("SignatureVersion"); }
            set { SetValue("SignatureVersion", value); }
        }

        public bool UseAwsProfile {
            get { return GetBool("UseAWSProfile"); }
            set { SetValue("UseAWSProfile", value); }
        }

        public string AwsProfile {
            get { return GetString("AWSProfile"); }
            set { SetValue("AWSProfile", value); }
        }

        public string AwsProfileDir {
            get { return GetString("AWSProfileDir"); }
            set { SetValue("AWSProfileDir", value); }
        }

        public bool UseEc2RoleCredentials {
            get { return GetBool("UseEC2RoleCredentials"); }
            set { SetValue("UseEC2RoleCredentials", value); }
        }

        public bool UseEcsInternalEndpoint {
            get { return GetBool("UseECSInternalEndpoint"); }
            set { SetValue("UseECSInternalEndpoint", value); }
        }

        public bool UseAnonymousAuthentication {
            get { return GetBool("UseAnonymousAuthentication"); }
            set { SetValue("UseAnonymousAuthentication", value); }
        }

        public int ImdsVersion {
            get { return GetInt("IMDSVersion"); }
            set { SetValue("IMDSVersion", value); }
        }

        public int ImdsSessionDuration {
            get { return GetInt("IMDSSessionDuration"); }
            set { SetValue("IMDSSessionDuration", value); }
        }

        public bool UseServerSideEncryption {
            get { return GetBool("UseServerSideEncryption"); }
            set { SetValue("UseServerSideEncryption", value); }
        }

        public bool EnableWriteConflictDetection {
            get { return GetBool("EnableWriteConflictDetection"); }
            set { SetValue("EnableWriteConflictDetection", value); }
        }

        public bool EnableReadConflictDetection {
            get { return GetBool("EnableReadConflictDetection"); }
            set { SetValue("EnableReadConflictDetection", value); }
        }

        public bool UseTransferAcceleration {
            get { return GetBool("UseTransferAcceleration"); }
            set { SetValue("UseTransferAcceleration", value); }
        }

        public string AdfsStsEndpoint {
            get { return GetString("ADFSSTSEndpoint"); }
            set { SetValue("ADFSSTSEndpoint", value); }
        }

        public string AdfsRelyingParty {
            get { return GetString("ADFSRelyingParty"); }
            set { SetValue("ADFSRelyingParty", value); }
        }

        public int AdfsAuthScheme {
            get { return GetInt("ADFSAuthScheme"); }
            set { SetValue("ADFSAuthScheme", value); }
        }

        public string AdfsUser {
            get { return GetString("ADFSUser"); }
            set { SetValue("ADFSUser", value); }
        }

        public string AdfsPassword {
            get { return GetString("ADFSPassword"); }
            set { SetValue("ADFSPassword", value); }
        }

        public string AssumeRoleArn {
            get { return GetString("AssumeRoleARN"); }
            set { SetValue("AssumeRoleARN", value); }
        }

        public string AssumeRolePrincipalArn {
            get { return GetString("AssumeRolePrincipalARN"); }
            set { SetValue("AssumeRolePrincipalARN", value); }
        }

        public int AssumeRoleDuration {
            get { return GetInt("AssumeRoleDuration"); }
            set { SetValue("AssumeRoleDuration", value); }
        }

        public string CacheDir {
            // A separate key from CacheDirectory: the SFTP group compares CacheDirectory, and the
            // S3 group compares CacheDir.
            get { return GetString("CacheDir"); }
            set { SetValue("CacheDir", value); }
        }

        public int S3CacheFileUploadDelay {
            // Each S3Cache* property below reads and writes the same key as the Cache* property
            // with the same suffix, so setting either changes both.
            get { return GetInt("CacheFileUploadDelay"); }
            set { SetValue("CacheFileUploadDelay", value); }
        }

        public int S3CacheFileUploadDelayThreshold {
            get { return GetInt("CacheFileUploadDelayThreshold"); }
            set { SetValue("CacheFileUploadDelayThreshold", value); }
        }

        public int S3CacheConcurrentUploadFilesMax {
            get { return GetInt("CacheConcurrentUploadFilesMax"); }
            set { SetValue("CacheConcurrentUploadFilesMax", value); }
        }

        public int S3CacheConcurrentUploadThreadsPerFile {
            get { return GetInt("CacheConcurrentUploadThreadsPerFile"); }
            set { SetValue("CacheConcurrentUploadThreadsPerFile", value); }
        }

        public int S3CacheConcurrentDownloadFilesMax {
            get { return GetInt("CacheConcurrentDownloadFilesMax"); }
            set { SetValue("CacheConcurrentDownloadFilesMax", value); }
        }

        public int S3CacheConcurrentDownloadThreadsPerFile {
            get { return GetInt("CacheConcurrentDownloadThreadsPerFile"); }
            set { SetValue("CacheConcurrentDownloadThreadsPerFile", value); }
        }

        public int S3CacheMaxUploadRetries {
            get { return GetInt("CacheMaxUploadRetries"); }
            set { SetValue("CacheMaxUploadRetries", value); }
        }

        public bool S3CacheEnabledForRead {
            get { return GetBool("CacheEnbledForRead"); }
            set { SetValue("CacheEnbledForRead", value); }
        }

        public int S3CacheFileDeleteDelay {
            get { return GetInt("CacheFileDeleteDelay"); }
            set { SetValue("CacheFileDeleteDelay", value); }
        }

        public int S3CachePreDownloadSmallFileCount {
            get { return GetInt("CachePreDownloadSmallFileCount"); }
            set { SetValue("CachePreDownloadSmallFileCount", value); }
        }

        public int S3CachePreDownloadSmallFileSizeLimit {
            get { return GetInt("CachePreDownloadSmallFileSizeLimit"); }
            set { SetValue("CachePreDownloadSmallFileSizeLimit", value); }
        }

        public int CacheLargeFileSizeMinimum {
            // Set to 5 only by the S3 branch and compared only in the S3 group.
            get { return GetInt("CacheLargeFileSizeMinimum"); }
            set { SetValue("CacheLargeFileSizeMinimum", value); }
        }

        public string S3CacheOnlyFiles {
            // Shares the "CacheOnlyFiles" key with CacheOnlyFiles, so both groups in
            // MatchesProfile check the same stored text.
            get { return GetString("CacheOnlyFiles"); }
            set { SetValue("CacheOnlyFiles", value); }
        }

        public int FragmentSize {
            get { return GetInt("FragmentSize"); }
            set { SetValue("FragmentSize", value); }
        }

        public bool UseLegacyListObjectsApi {
            get { return GetBool("UseLegacyListObjectsAPI"); }
            set { SetValue("UseLegacyListObjectsAPI", value); }
        }

        public string AesLocation {
            get { return GetString("AES_Location"); }
            set { SetValue("AES_Location", value); }
        }

        public int AesObscureFilename {
            // Stored as an int; the AES constructor branch sets it to 0.
            get { return GetInt("AES_ObscureFilename"); }
            set { SetValue("AES_ObscureFilename", value); }
        }

        public string AesPasswordVerifier {
            get { return GetString("AES_PasswordVerifier"); }
            set { SetValue("AES_PasswordVerifier", value); }
        }

        public string AesSalt {
            get { return GetString("AES_Salt"); }
            set { SetValue("AES_Salt", value); }
        }

        public string AesMasterKey {
            get { return GetString("AES_MasterKey"); }
            set { SetValue("AES_MasterKey", value); }
        }

        public int ProviderKind {
            // Reads the "Provider" key through GetInt. For an S3 profile that key holds text, so
            // what this returns there depends on how ProfileBase converts it.
            get { return GetInt("Provider"); }
            set { SetValue("Provider", value); }
        }

        /// <summary>
        /// Returns the raw address setting for the protocol: Host for SFTP, the URL for S3, and the
        /// HDFS URL for CALLBACK. AES, CLOUD and any other protocol give empty text.
        /// </summary>
        public string GetEndpoint() {
            if (Protocol == ProtocolType2.SFTP) {
                return Host;
            }
            if (Protocol == ProtocolType2.S3) {
                return Url;
            }
            if (Protocol == ProtocolType2.CALLBACK) {
                return HdfsUrl;
            }
            return "";
        }

        /// <summary>
        /// For S3 and CALLBACK, the stored URL is parsed with System.Uri and only its host name is
        /// returned, without scheme, port or path. An empty or relative URL makes the Uri
        /// constructor throw UriFormatException.
        /// </summary>
        public string GetEndpointHost() {
            if (Protocol == ProtocolType2.SFTP) {
                return Host;
            }
            if (Protocol == ProtocolType2.S3) {
                return new Uri(Url).Host;
            }
            if (Protocol == ProtocolType2.CALLBACK) {
                return new Uri(HdfsUrl).Host;
            }
            return "";
        }

        /// <summary>
        /// SFTP is labelled "SSH". Protocols without a label here, such as AES and CLOUD, give
        /// empty text.
        /// </summary>
        public string GetProtocolLabel() {
            if (Protocol == ProtocolType2.SFTP) {
                return "SSH";
            }
            if (Protocol == ProtocolType2.S3) {
                return "S3";
            }
            if (Protocol == ProtocolType2.CALLBACK) {
                return "Callback";
            }
            return "";
        }

        /// <summary>
        /// Always returns empty text; the SFTP constructor branch uses it as the initial cache
        /// directory.
        /// </summary>
        public static string GetDefaultValue() {
            return "";
        }
    }
}
