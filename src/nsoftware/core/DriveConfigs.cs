using System;
using System.Security.Cryptography;
using BlockCiphers;
using System.ComponentModel;
using System.IO;

namespace nsoftware.core {
    /// <summary>
    /// Every property below except Status keeps its value in the named store inherited from
    /// SettingsBase, under the quoted key string. Renaming a property is harmless, but changing a
    /// key string means values written earlier under the old key are no longer found.
    /// </summary>
    [Serializable]
    internal class DriveConfigs : SettingsBase {

        /// <summary>
        /// Gets/Sets the value of the Status property.
        /// </summary>
        public int Status = 0;

        /// <summary>
        /// Gets/Sets the value of the Protocol property.
        /// </summary>
        public DriveProtocol Protocol {
            // The enum is stored as its underlying int, so the stored number must match the enum
            // member. Reordering or renumbering DriveProtocol members changes what existing stored
            // values mean.
            set { this.set("Protocol", (int) value); }
            // Casting an int that matches no member does not throw in C#. An unknown stored number
            // comes back as an undefined DriveProtocol value, so callers switching on it need a
            // default branch.
            get { return (DriveProtocol) this.getInt("Protocol"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Name property.
        /// </summary>
        public string Name {
            set { this.set("Name", value); }
            get { return this.getString("Name"); }
        }

        /// <summary>
        /// Gets/Sets the value of the DriveLetter property.
        /// </summary>
        public string DriveLetter {
            set { this.set("DriveLetter", value); }
            get { return this.getString("DriveLetter"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Host property.
        /// </summary>
        public string Host {
            set { this.set("Host", value); }
            get { return this.getString("Host"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Port property.
        /// </summary>
        public int Port {
            // Port is stored as a plain int with no range check here. Any value, including 0 or a
            // negative number, is kept as given.
            set { this.set("Port", value); }
            get { return this.getInt("Port"); }
        }

        /// <summary>
        /// Gets/Sets the value of the AuthType property.
        /// </summary>
        public int AuthType {
            // AuthType is a raw int rather than an enum. Its meaning depends on the code that
            // reads it.
            set { this.set("AuthType", value); }
            get { return this.getInt("AuthType"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Username property.
        /// </summary>
        public string Username {
            set { this.set("Username", value); }
            get { return this.getString("Username"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Password property.
        /// </summary>
        public string Password {
            set { this.set("Password", value); }
            get { return this.getString("Password"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SecurityKeyAccount property.
        /// </summary>
        public string SecurityKeyAccount {
            set { this.set("SecurityKeyAccount", value); }
            get { return this.getString("SecurityKeyAccount"); }
        }

        /// <summary>
        /// Gets/Sets the value of the RemoteRootType property.
        /// </summary>
        public int RemoteRootType {
            // RemoteRootType is a raw int with no enum or range check in this class.
            set { this.set("RemoteRootType", value); }
            get { return this.getInt("RemoteRootType"); }
        }

        /// <summary>
        /// Gets/Sets the value of the RemoteRoot property.
        /// </summary>
        public string RemoteRoot {
            get { return this.getString("RemoteRoot"); }
            set { this.set("RemoteRoot", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the CertStoreType property.
        /// </summary>
        public int CertStoreType {
            set { this.set("CertStoreType", value); }
            get { return this.getInt("CertStoreType"); }
        }

        /// <summary>
        /// Gets/Sets the value of the CertStore property.
        /// </summary>
        public string CertStore {
            set { this.set("CertStore", value); }
            get { return this.getString("CertStore"); }
        }

        /// <summary>
        /// Gets/Sets the value of the CertStorePassword property.
        /// </summary>
        public string CertStorePassword {
            set { this.set("CertStorePassword", value); }
            get { return this.getString("CertStorePassword"); }
        }

        /// <summary>
        /// Gets/Sets the value of the CertSubject property.
        /// </summary>
        public string CertSubject {
            set { this.set("CertSubject", value); }
            get { return this.getString("CertSubject"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SecurityKeyPKCS11LibPath property.
        /// </summary>
        public string SecurityKeyPKCS11LibPath {
            set { this.set("SecurityKeyPKCS11LibPath", value); }
            get { return this.getString("SecurityKeyPKCS11LibPath"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SecurityKeyName property.
        /// </summary>
        public string SecurityKeyName {
            set { this.set("SecurityKeyName", value); }
            get { return this.getString("SecurityKeyName"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SecurityKeyPin property.
        /// </summary>
        public string SecurityKeyPin {
            // The property is spelled "Pin", but the store key is "SecurityKeyPIN". Code that
            // reads the store directly by key must use the upper-case spelling.
            get { return this.getString("SecurityKeyPIN"); }
            set { this.set("SecurityKeyPIN", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SecurityKeySavePin property.
        /// </summary>
        public bool SecurityKeySavePin {
            // The store key is "SecurityKeySavePIN", not the property name. The same key spelling
            // applies to any direct store access.
            get { return this.getBool("SecurityKeySavePIN"); }
            set { this.set("SecurityKeySavePIN", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the OpenSpecifiedFolder property.
        /// </summary>
        public string OpenSpecifiedFolder {
            set { this.set("OpenSpecifiedFolder", value); }
            get { return this.getString("OpenSpecifiedFolder"); }
        }

        /// <summary>
        /// Gets/Sets the value of the OpenRemoteFolder property.
        /// </summary>
        public bool OpenRemoteFolder {
            set { this.set("OpenRemoteFolder", value); }
            get { return this.getBool("OpenRemoteFolder"); }
        }

        /// <summary>
        /// Gets/Sets the value of the ReadOnly property.
        /// </summary>
        public bool ReadOnly {
            set { this.set("ReadOnly", value); }
            get { return this.getBool("ReadOnly"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Enabled property.
        /// </summary>
        public bool Enabled {
            set { this.set("Enabled", value); }
            get { return this.getBool("Enabled"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Shared property.
        /// </summary>
        public bool Shared {
            set { this.set("Shared", value); }
            get { return this.getBool("Shared"); }
        }

        /// <summary>
        /// Gets/Sets the value of the DriveType property.
        /// </summary>
        public int DriveType {
            set { this.set("DriveType", value); }
            get { return this.getInt("DriveType"); }
        }

        /// <summary>
        /// Gets/Sets the value of the UseIPv6 property.
        /// </summary>
        public int UseIPv6 {
            // UseIPv6 is an int, not a bool, so it can hold more than two states. Do not read it
            // as true/false.
            set { this.set("UseIPv6", value); }
            get { return this.getInt("UseIPv6"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Index property.
        /// </summary>
        public int Index {
            // Index is stored with the other drive values, so it is kept with this drive's
            // settings rather than derived from its position in a list.
            set { this.set("Index", value); }
            get { return this.getInt("Index"); }
        }

        /// <summary>
        /// Gets/Sets the value of the QueryAvailableSpace property.
        /// </summary>
        public bool QueryAvailableSpace {
            set { this.set("QueryAvailableSpace", value); }
            get { return this.getBool("QueryAvailableSpace"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SignedSSHCert property.
        /// </summary>
        public string SignedSSHCert {
            set { this.set("SignedSSHCert", value); }
            get { return this.getString("SignedSSHCert"); }
        }

        /// <summary>
        /// Gets/Sets the value of the ConfirmPermissions property.
        /// </summary>
        public bool ConfirmPermissions {
            set { this.set("ConfirmPermissions", value); }
            get { return this.getBool("ConfirmPermissions"); }
        }

        /// <summary>
        /// Gets/Sets the value of the CaseSensitiveNames property.
        /// </summary>
        public bool CaseSensitiveNames {
            set { this.set("CaseSensitiveNames", value); }
            get { return this.getBool("CaseSensitiveNames"); }
        }

        /// <summary>
        /// Gets/Sets the value of the ForceRename property.
        /// </summary>
        public bool ForceRename {
            set { this.set("ForceRename", value); }
            get { return this.getBool("ForceRename"); }
        }

        /// <summary>
        /// Gets/Sets the value of the CacheInfoValidityTime property.
        /// </summary>
        public int CacheInfoValidityTime {
            set { this.set("CacheInfoValidityTime", value); }
            get { return this.getInt("CacheInfoValidityTime"); }
        }

        /// <summary>
        /// Gets/Sets the value of the UseSingleChannel property.
        /// </summary>
        public bool UseSingleChannel {
            get { return this.getBool("UseSingleChannel"); }
            set { this.set("UseSingleChannel", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the ServerProfile property.
        /// </summary>
        public string ServerProfile {
            set { this.set("ServerProfile", value); }
            get { return this.getString("ServerProfile"); }
        }

        /// <summary>
        /// Gets/Sets the value of the Charset property.
        /// </summary>
        public string Charset {
            set { this.set("Charset", value); }
            get { return this.getString("Charset"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SSHEncryptionAlgorithms property.
        /// </summary>
        public string SSHEncryptionAlgorithms {
            set { this.set("SSHEncryptionAlgorithms", value); }
            get { return this.getString("SSHEncryptionAlgorithms"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SSHMacAlgorithms property.
        /// </summary>
        public string SSHMacAlgorithms {
            set { this.set("SSHMacAlgorithms", value); }
            get { return this.getString("SSHMacAlgorithms"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SSHKeyExchangeAlgorithms property.
        /// </summary>
        public string SSHKeyExchangeAlgorithms {
            set { this.set("SSHKeyExchangeAlgorithms", value); }
            get { return this.getString("SSHKeyExchangeAlgorithms"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SSHPubKeyAuthSigAlgorithms property.
        /// </summary>
        public string SSHPubKeyAuthSigAlgorithms {
            set { this.set("SSHPubKeyAuthSigAlgorithms", value); }
            get { return this.getString("SSHPubKeyAuthSigAlgorithms"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SshKeepAliveInterval property.
        /// </summary>
        public int SshKeepAliveInterval {
            // The key uses upper-case "SSH" ("SSHKeepAliveInterval") while the property uses
            // "Ssh". Direct store lookups must use the key spelling.
            get { return this.getInt("SSHKeepAliveInterval"); }
            set { this.set("SSHKeepAliveInterval", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SshKeepAliveCountMax property.
        /// </summary>
        public int SshKeepAliveCountMax {
            // The key is "SSHKeepAliveCountMax", with upper-case "SSH", unlike the property name.
            get { return this.getInt("SSHKeepAliveCountMax"); }
            set { this.set("SSHKeepAliveCountMax", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the KeyRenegotiationThreshold property.
        /// </summary>
        public long KeyRenegotiationThreshold {
            // This is the only long-valued entry here and goes through getLong. Reading it with
            // getInt would use a different accessor for the same key.
            get { return this.getLong("KeyRenegotiationThreshold"); }
            set { this.set("KeyRenegotiationThreshold", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the DefaultFilePermissions property.
        /// </summary>
        public string DefaultFilePermissions {
            get { return this.getString("DefaultFilePermissions"); }
            set { this.set("DefaultFilePermissions", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpServerExec property.
        /// </summary>
        public string SftpServerExec {
            set { this.set("SftpServerExec", value); }
            get { return this.getString("SftpServerExec"); }
        }

        /// <summary>
        /// Gets/Sets the value of the UseFIPSCompliantAPI property.
        /// </summary>
        public bool UseFIPSCompliantAPI {
            set { this.set("UseFIPSCompliantAPI", value); }
            get { return this.getBool("UseFIPSCompliantAPI"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCacheEnable property.
        /// </summary>
        public bool SftpCacheEnable {
            // The key carries the "SFTP_" prefix with an underscore, "SFTP_CacheEnable", while the
            // property is named SftpCacheEnable. SFTP cache keys share this prefix whatever the
            // property is called.
            get { return this.getBool("SFTP_CacheEnable"); }
            set { this.set("SFTP_CacheEnable", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SFTP_CacheDirectory property.
        /// </summary>
        public string SFTP_CacheDirectory {
            set { this.set("SFTP_CacheDirectory", value); }
            get { return this.getString("SFTP_CacheDirectory"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCacheConcurrentUploadFilesMax property.
        /// </summary>
        public int SftpCacheConcurrentUploadFilesMax {
            // The SFTP cache upload and download limits are separate keys, so changing one never
            // changes the other.
            get { return this.getInt("SFTP_CacheConcurrentUploadFilesMax"); }
            set { this.set("SFTP_CacheConcurrentUploadFilesMax", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCacheConcurrentDownloadFilesMax property.
        /// </summary>
        public int SftpCacheConcurrentDownloadFilesMax {
            get { return this.getInt("SFTP_CacheConcurrentDownloadFilesMax"); }
            set { this.set("SFTP_CacheConcurrentDownloadFilesMax", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCacheEnabledForRead property.
        /// </summary>
        public bool SftpCacheEnabledForRead {
            // The stored key is spelled "SFTP_CacheEnbledForRead" and both accessors use that
            // exact string. Changing it in one accessor only would write one key and read another.
            set { this.set("SFTP_CacheEnbledForRead", value); }
            get { return this.getBool("SFTP_CacheEnbledForRead"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SFTP_CacheFileUploadDelay property.
        /// </summary>
        public int SFTP_CacheFileUploadDelay {
            set { this.set("SFTP_CacheFileUploadDelay", value); }
            get { return this.getInt("SFTP_CacheFileUploadDelay"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCacheMaxUploadRetries property.
        /// </summary>
        public int SftpCacheMaxUploadRetries {
            set { this.set("SFTP_CacheMaxUploadRetries", value); }
            get { return this.getInt("SFTP_CacheMaxUploadRetries"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SFTP_CacheFileUploadDelayThreshold property.
        /// </summary>
        public int SFTP_CacheFileUploadDelayThreshold {
            set { this.set("SFTP_CacheFileUploadDelayThreshold", value); }
            get { return this.getInt("SFTP_CacheFileUploadDelayThreshold"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCacheConcurrentUploadThreadsPerFile property.
        /// </summary>
        public int SftpCacheConcurrentUploadThreadsPerFile {
            set { this.set("SFTP_CacheConcurrentUploadThreadsPerFile", value); }
            get { return this.getInt("SFTP_CacheConcurrentUploadThreadsPerFile"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SFTP_CacheConcurrentDownloadThreadsPerFile property.
        /// </summary>
        public int SFTP_CacheConcurrentDownloadThreadsPerFile {
            set { this.set("SFTP_CacheConcurrentDownloadThreadsPerFile", value); }
            get { return this.getInt("SFTP_CacheConcurrentDownloadThreadsPerFile"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SFTP_CacheFileDeleteDelay property.
        /// </summary>
        public int SFTP_CacheFileDeleteDelay {
            set { this.set("SFTP_CacheFileDeleteDelay", value); }
            get { return this.getInt("SFTP_CacheFileDeleteDelay"); }
        }

        /// <summary>
        /// Gets/Sets the value of the SftpCachePreDownloadSmallFileCount property.
        /// </summary>
        public int SftpCachePreDownloadSmallFileCount {
            get { return this.getInt("SFTP_CachePreDownloadSmallFileCount"); }
            set { this.set("SFTP_CachePreDownloadSmallFileCount", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the SFTP_CachePreDownloadSmallFileSizeLimit property.
        /// </summary>
        public int SFTP_CachePreDownloadSmallFileSizeLimit {
            set { this.set("SFTP_CachePreDownloadSmallFileSizeLimit", value); }
            get { return this.getInt("SFTP_CachePreDownloadSmallFileSizeLimit"); }
        }

        /// <summary>
        /// Gets/Sets the value of the HdfsUrl property.
        /// </summary>
        public string HdfsUrl {
            // The key is "HDFS_URL", all upper case, unlike the property name HdfsUrl.
            set { this.set("HDFS_URL", value); }
            get { return this.getString("HDFS_URL"); }
        }

        /// <summary>
        /// Gets/Sets the value of the HdfsAuthorization property.
        /// </summary>
        public string HdfsAuthorization {
            // The key is "HDFS_Authorization". The prefix is upper case while the rest follows the
            // property name.
            set { this.set("HDFS_Authorization", value); }
            get { return this.getString("HDFS_Authorization"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_UseSSL property.
        /// </summary>
        public bool S3_UseSSL {
            set { this.set("S3_UseSSL", value); }
            get { return this.getBool("S3_UseSSL"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3UseVirtualHosting property.
        /// </summary>
        public bool S3UseVirtualHosting {
            // S3 properties are named both with and without an underscore (S3UseVirtualHosting,
            // S3_UseSSL). Every S3 key, though, is written with the "S3_" prefix.
            get { return this.getBool("S3_UseVirtualHosting"); }
            set { this.set("S3_UseVirtualHosting", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3Url property.
        /// </summary>
        public string S3Url {
            get { return this.getString("S3_URL"); }
            set { this.set("S3_URL", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3AccessKey property.
        /// </summary>
        public string S3AccessKey {
            get { return this.getString("S3_AccessKey"); }
            set { this.set("S3_AccessKey", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3SecretKey property.
        /// </summary>
        public string S3SecretKey {
            get { return this.getString("S3_SecretKey"); }
            set { this.set("S3_SecretKey", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3Region property.
        /// </summary>
        public string S3Region {
            get { return this.getString("S3_Region"); }
            set { this.set("S3_Region", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3Provider property.
        /// </summary>
        public string S3Provider {
            get { return this.getString("S3_Provider"); }
            set { this.set("S3_Provider", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3Namespace property.
        /// </summary>
        public string S3Namespace {
            get { return this.getString("S3_Namespace"); }
            set { this.set("S3_Namespace", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_ObjectLockEnabled property.
        /// </summary>
        public bool S3_ObjectLockEnabled {
            set { this.set("S3_ObjectLockEnabled", value); }
            get { return this.getBool("S3_ObjectLockEnabled"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3SignatureVersion property.
        /// </summary>
        public string S3SignatureVersion {
            get { return this.getString("S3_SignatureVersion"); }
            set { this.set("S3_SignatureVersion", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3AwsProfile property.
        /// </summary>
        public string S3AwsProfile {
            // The key spells "AWS" in upper case ("S3_AWSProfile"), unlike the property name.
            get { return this.getString("S3_AWSProfile"); }
            set { this.set("S3_AWSProfile", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3AwsProfileDir property.
        /// </summary>
        public string S3AwsProfileDir {
            get { return this.getString("S3_AWSProfileDir"); }
            set { this.set("S3_AWSProfileDir", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3UseEc2RoleCredentials property.
        /// </summary>
        public bool S3UseEc2RoleCredentials {
            // The key is "S3_UseEC2RoleCredentials", with upper-case "EC2".
            set { this.set("S3_UseEC2RoleCredentials", value); }
            get { return this.getBool("S3_UseEC2RoleCredentials"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_UseECSInternalEndpoint property.
        /// </summary>
        public bool S3_UseECSInternalEndpoint {
            set { this.set("S3_UseECSInternalEndpoint", value); }
            get { return this.getBool("S3_UseECSInternalEndpoint"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3UseAnonymousAuthentication property.
        /// </summary>
        public bool S3UseAnonymousAuthentication {
            get { return this.getBool("S3_UseAnonymousAuthentication"); }
            set { this.set("S3_UseAnonymousAuthentication", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3ImdsVersion property.
        /// </summary>
        public int S3ImdsVersion {
            // The key is "S3_IMDSVersion". It is stored as an int with no range check here.
            set { this.set("S3_IMDSVersion", value); }
            get { return this.getInt("S3_IMDSVersion"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3ImdsSessionDuration property.
        /// </summary>
        public int S3ImdsSessionDuration {
            set { this.set("S3_IMDSSessionDuration", value); }
            get { return this.getInt("S3_IMDSSessionDuration"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_UseServerEncryption property.
        /// </summary>
        public bool S3_UseServerEncryption {
            set { this.set("S3_UseServerEncryption", value); }
            get { return this.getBool("S3_UseServerEncryption"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_EnableWriteConflictDetection property.
        /// </summary>
        public bool S3_EnableWriteConflictDetection {
            set { this.set("S3_EnableWriteConflictDetection", value); }
            get { return this.getBool("S3_EnableWriteConflictDetection"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3EnableReadConflictDetection property.
        /// </summary>
        public bool S3EnableReadConflictDetection {
            get { return this.getBool("S3_EnableReadConflictDetection"); }
            set { this.set("S3_EnableReadConflictDetection", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_UseTransferAcceleration property.
        /// </summary>
        public bool S3_UseTransferAcceleration {
            set { this.set("S3_UseTransferAcceleration", value); }
            get { return this.getBool("S3_UseTransferAcceleration"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheDir property.
        /// </summary>
        public string S3CacheDir {
            get { return this.getString("S3_CacheDir"); }
            set { this.set("S3_CacheDir", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheFileUploadDelay property.
        /// </summary>
        public int S3CacheFileUploadDelay {
            // S3 cache timing and concurrency values are kept under their own "S3_" keys, separate
            // from the SFTP cache values of the same meaning.
            get { return this.getInt("S3_CacheFileUploadDelay"); }
            set { this.set("S3_CacheFileUploadDelay", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_CacheFileUploadDelayThreshold property.
        /// </summary>
        public int S3_CacheFileUploadDelayThreshold {
            set { this.set("S3_CacheFileUploadDelayThreshold", value); }
            get { return this.getInt("S3_CacheFileUploadDelayThreshold"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_CacheConcurrentUploadFilesMax property.
        /// </summary>
        public int S3_CacheConcurrentUploadFilesMax {
            set { this.set("S3_CacheConcurrentUploadFilesMax", value); }
            get { return this.getInt("S3_CacheConcurrentUploadFilesMax"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3_CacheConcurrentUploadThreadsPerFile property.
        /// </summary>
        public int S3_CacheConcurrentUploadThreadsPerFile {
            set { this.set("S3_CacheConcurrentUploadThreadsPerFile", value); }
            get { return this.getInt("S3_CacheConcurrentUploadThreadsPerFile"); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheConcurrentDownloadFilesMax property.
        /// </summary>
        public int S3CacheConcurrentDownloadFilesMax {
            get { return this.getInt("S3_CacheConcurrentDownloadFilesMax"); }
            set { this.set("S3_CacheConcurrentDownloadFilesMax", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheConcurrentDownloadThreadsPerFile property.
        /// </summary>
        public int S3CacheConcurrentDownloadThreadsPerFile {
            get { return this.getInt("S3_CacheConcurrentDownloadThreadsPerFile"); }
            set { this.set("S3_CacheConcurrentDownloadThreadsPerFile", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheMaxUploadRetries property.
        /// </summary>
        public int S3CacheMaxUploadRetries {
            get { return this.getInt("S3_CacheMaxUploadRetries"); }
            set { this.set("S3_CacheMaxUploadRetries", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheEnabledForRead property.
        /// </summary>
        public bool S3CacheEnabledForRead {
            // The stored key is spelled "S3_CacheEnbledForRead", matching the SFTP key's spelling.
            // Both accessors must keep the identical string.
            get { return this.getBool("S3_CacheEnbledForRead"); }
            set { this.set("S3_CacheEnbledForRead", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CacheFileDeleteDelay property.
        /// </summary>
        public int S3CacheFileDeleteDelay {
            get { return this.getInt("S3_CacheFileDeleteDelay"); }
            set { this.set("S3_CacheFileDeleteDelay", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CachePreDownloadSmallFileCount property.
        /// </summary>
        public int S3CachePreDownloadSmallFileCount {
            get { return this.getInt("S3_CachePreDownloadSmallFileCount"); }
            set { this.set("S3_CachePreDownloadSmallFileCount", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the S3CachePreDownloadSmallFileSizeLimit property.
        /// </summary>
        public int S3CachePreDownloadSmallFileSizeLimit {
            get { return this.getInt("S3_CachePreDownloadSmallFileSizeLimit"); }
            set { this.set("S3_CachePreDownloadSmallFileSizeLimit", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the AesLocation property.
        /// </summary>
        public string AesLocation {
            // AES settings use the "AES_" key prefix, upper case, while the properties use "Aes".
            get { return this.getString("AES_Location"); }
            set { this.set("AES_Location", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the AesObscureFilename property.
        /// </summary>
        public int AesObscureFilename {
            // AesObscureFilename is an int rather than a bool, so it may encode more than an
            // on/off choice.
            get { return this.getInt("AES_ObscureFilename"); }
            set { this.set("AES_ObscureFilename", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the AesPasswordVerifier property.
        /// </summary>
        public string AesPasswordVerifier {
            // The verifier and the salt (next property) are stored as strings. Both must stay
            // paired with the same drive's settings for a later password check to line up.
            get { return this.getString("AES_PasswordVerifier"); }
            set { this.set("AES_PasswordVerifier", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the AesSalt property.
        /// </summary>
        public string AesSalt {
            get { return this.getString("AES_Salt"); }
            set { this.set("AES_Salt", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the VaultPath property.
        /// </summary>
        public string VaultPath {
            // Vault settings use the upper-case "VAULT_" key prefix, while several property names
            // use "Vault".
            get { return this.getString("VAULT_Path"); }
            set { this.set("VAULT_Path", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the VaultAutoCompactDelay property.
        /// </summary>
        public int VaultAutoCompactDelay {
            // VaultAutoCompactDelay is stored as a raw int with no unit or range enforced here.
            get { return this.getInt("VAULT_AutoCompactDelay"); }
            set { this.set("VAULT_AutoCompactDelay", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the VAULT_UseJournaling property.
        /// </summary>
        public bool VAULT_UseJournaling {
            set { this.set("VAULT_UseJournaling", value); }
            get { return this.getBool("VAULT_UseJournaling"); }
        }

        /// <summary>
        /// Gets/Sets the value of the VaultPasswordVerifier property.
        /// </summary>
        public string VaultPasswordVerifier {
            get { return this.getString("VAULT_PasswordVerifier"); }
            set { this.set("VAULT_PasswordVerifier", value); }
        }

        /// <summary>
        /// Gets/Sets the value of the VaultSalt property.
        /// </summary>
        public string VaultSalt {
            get { return this.getString("VAULT_Salt"); }
            set { this.set("VAULT_Salt", value); }
        }

        /// <summary>
        /// Gets the default data folder path.
        /// </summary>
        public static string GetDefaultDataFolder() {
            // Path.Combine only joins strings. It does not create the folder or check that it
            // exists, so callers must create it before writing. The method is static and does not
            // depend on any drive's settings.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SFTPDrive");
        }
    }
}
